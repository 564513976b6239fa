/*
 * CameraSample holds one evaluated camera state, and CameraKeyframeTrack keeps a time-ordered,
 * observable list of keyframes and interpolates between them. Every collection change re-sorts the
 * list and raises notifications for the derived count and time properties. AddOrUpdate either
 * overwrites a keyframe within MergeTolerance or inserts a new one in order. Sample finds the
 * surrounding pair by binary search and blends numeric channels with the first keyframe's easing.
 * Clone, ToList and ToProjectList copy the keyframes out, while LoadFrom replaces the contents.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Resources;
using WelvoVan.ViewModels;

namespace WelvoVan.Models;

/// <summary>Snapshot of player POV + all animated camera channels at one time.</summary>
public record struct CameraSample(
    double PosX,
    double PosY,
    double PosZ,
    double Pitch,
    double Yaw,
    double Roll,
    double Fov,
    double AnchorPoint,
    bool AutoCenter,
    bool DofEnabled,
    double FocusDistance,
    double BlurAmount,
    double FocalLength = 50,
    bool ChangeBlur = true,
    bool ChangeLight = true,
    double ScenePitch = 0,
    double SceneYaw = 0,
    double SceneRoll = 0)
{
    /// <summary>
    /// FocalLength takes its parameter default of 50, so every field matches a freshly constructed
    /// CameraKeyframe.
    /// </summary>
    public static CameraSample Default { get; } = new(0, 800, 0, 0, 0, 0, 68, 0, false, false, CameraKeyframe.DefaultFocusDistance, CameraKeyframe.DefaultAperture, ChangeBlur: true, ChangeLight: true, ScenePitch: 0, SceneYaw: 0, SceneRoll: 0);

    /// <summary>
    /// Values are read through the keyframe getters, so a non-positive stored focal length arrives
    /// here as 50.
    /// </summary>
    public static CameraSample FromKeyframe(CameraKeyframe k) => new(
        k.PosX, k.PosY, k.PosZ, k.Pitch, k.Yaw, k.Roll, k.Fov, k.AnchorPoint, k.AutoCenter, k.DofEnabled, k.FocusDistance, k.BlurAmount, k.FocalLength, k.ChangeBlur, k.ChangeLight, k.ScenePitch, k.SceneYaw, k.SceneRoll);
}

/// <summary>
/// Editable camera track of keyframes sampled at wall-clock time.
/// </summary>
public class CameraKeyframeTrack : ObservableObject
{
    /// <summary>Keyframes within this many seconds merge on insert (same spot = update).</summary>
    public const double MergeTolerance = 0.02;

    /// <summary>
    /// The collection is never replaced, so the single CollectionChanged subscription made in the
    /// constructor stays attached for the track's lifetime.
    /// </summary>
    readonly ObservableCollection<CameraKeyframe> _keyframes = new();
    bool _enabled = true;
    /// <summary>
    /// Set while Sort is moving items, so the CollectionChanged raised by each Move does not start
    /// a nested Sort.
    /// </summary>
    bool _suppressSortAndNotify;

    public ObservableCollection<CameraKeyframe> Keyframes => _keyframes;
    public bool HasKeyframes => Keyframes.Count > 0;
    public bool IsAnimated => Keyframes.Count > 1;
    /// <summary>
    /// These read the ends of the collection, which is correct only because every collection change
    /// re-sorts by Time. Both report 0 when the track is empty.
    /// </summary>
    public double FirstKeyframeTime => Keyframes.Count > 0 ? Keyframes[0].Time : 0;
    public double LastKeyframeTime => Keyframes.Count > 0 ? Keyframes[^1].Time : 0;

    public bool Enabled
    {
        get => _enabled;
        set => SetProperty(ref _enabled, value);
    }

    public CameraKeyframeTrack()
    {
        // Every Add, Insert, Remove, Move or Clear therefore re-sorts and refreshes the derived
        // properties.
        Keyframes.CollectionChanged += OnKeyframesCollectionChanged;
    }

    public void Sort()
    {
        // Editing a keyframe's Time in place raises no collection change, so order is restored
        // only the next time Sort runs.
        if (_suppressSortAndNotify || Keyframes.Count < 2) return;
        _suppressSortAndNotify = true;
        try
        {
            // This is an insertion sort: j stops at the last earlier key whose Time is not greater
            // than the pivot, so equal times never move. For times [1, 3, 2], i=2 gives j=0, and
            // Move(2, 1) yields [1, 2, 3].
            for (int i = 1; i < Keyframes.Count; i++)
            {
                var pivot = Keyframes[i].Time;
                int j = i - 1;
                while (j >= 0 && Keyframes[j].Time > pivot) j--;
                if (j < i - 1)
                    Keyframes.Move(i, j + 1);
            }
        }
        finally
        {
            _suppressSortAndNotify = false;
        }
    }

    /// <summary>
    /// Returns the first match in list order, so with tolerance 0.02, a query at 1.01 finds a key
    /// at 1.0.
    /// </summary>
    public CameraKeyframe? KeyframeNear(double time, double tolerance = MergeTolerance)
        => Keyframes.FirstOrDefault(k => Math.Abs(k.Time - time) <= tolerance);

    public CameraKeyframe AddOrUpdate(
        double time,
        double posX,
        double posY = 800,
        double posZ = 0,
        double pitch = 0,
        double yaw = 0,
        double roll = 0,
        double fov = 68,
        double anchorPoint = 0,
        bool autoCenter = false,
        bool dofEnabled = false,
        double focusDistance = CameraKeyframe.DefaultFocusDistance,
        double blurAmount = CameraKeyframe.DefaultAperture,
        double focalLength = 50,
        bool changeBlur = true,
        bool changeLight = true,
        double scenePitch = 0,
        double sceneYaw = 0,
        double sceneRoll = 0,
        string? easing = null)
    {
        // The lookup uses the unclamped time, so -0.01 still merges with a key at 0.
        var existing = KeyframeNear(time);
        if (existing != null)
        {
            existing.PosX = posX;
            existing.PosY = posY;
            existing.PosZ = posZ;
            existing.Pitch = pitch;
            existing.Yaw = yaw;
            existing.Roll = roll;
            existing.ScenePitch = scenePitch;
            existing.SceneYaw = sceneYaw;
            existing.SceneRoll = sceneRoll;
            existing.Fov = fov;
            existing.FocalLength = focalLength;
            existing.AnchorPoint = anchorPoint;
            existing.AutoCenter = autoCenter;
            existing.DofEnabled = dofEnabled;
            existing.FocusDistance = focusDistance;
            existing.BlurAmount = blurAmount;
            existing.ChangeBlur = changeBlur;
            existing.ChangeLight = changeLight;
            // A merged key keeps its Time and, when easing is null or empty, its current easing.
            if (!string.IsNullOrEmpty(easing))
                existing.Easing = easing;
            return existing;
        }

        // When no easing is given, the first key of an empty track gets Easing_Objed and later
        // keys get Easing_Liner. An empty string passes the null check and then becomes
        // Easing_Liner in the setter.
        var key = new CameraKeyframe
        {
            Time = Math.Max(0, time),
            PosX = posX,
            PosY = posY,
            PosZ = posZ,
            Pitch = pitch,
            Yaw = yaw,
            Roll = roll,
            ScenePitch = scenePitch,
            SceneYaw = sceneYaw,
            SceneRoll = sceneRoll,
            Fov = fov,
            FocalLength = focalLength,
            AnchorPoint = anchorPoint,
            AutoCenter = autoCenter,
            DofEnabled = dofEnabled,
            FocusDistance = focusDistance,
            BlurAmount = blurAmount,
            ChangeBlur = changeBlur,
            ChangeLight = changeLight,
            Easing = easing ?? (Keyframes.Count > 0 ? Lang.Default.Easing_Liner : Lang.Default.Easing_Objed)
        };
        // The key is inserted at its sorted position, so it may not end up at the last index.
        InsertSorted(key);
        return key;
    }

    /// <summary>
    /// Inserts after the last key whose Time is not greater, so equal Times keep insertion order.
    /// </summary>
    void InsertSorted(CameraKeyframe key)
    {
        // Sorting first makes sure that a key whose Time was edited in place does not disturb the
        // backward scan.
        Sort();
        // This scans back from the end past greater times. Inserting 1 into [0, 1, 1, 2] stops at
        // index 3.
        int i = Keyframes.Count;
        while (i > 0 && Keyframes[i - 1].Time > key.Time) i--;
        Keyframes.Insert(i, key);
    }

    public bool RemoveNear(double time, double tolerance = MergeTolerance)
    {
        var k = KeyframeNear(time, tolerance);
        // Only the first keyframe within tolerance is removed, even if several match.
        if (k == null) return false;
        Keyframes.Remove(k);
        return true;
    }

    /// <summary>Eased interpolation between neighbouring keyframes at wall-clock time.</summary>
    public CameraSample Sample(double time)
    {
        int n = Keyframes.Count;
        if (n == 0) return CameraSample.Default;
        if (n == 1) return CameraSample.FromKeyframe(Keyframes[0]);

        // Times outside the keyed range hold the nearest end keyframe unchanged.
        if (time <= Keyframes[0].Time) return CameraSample.FromKeyframe(Keyframes[0]);
        if (time >= Keyframes[n - 1].Time) return CameraSample.FromKeyframe(Keyframes[n - 1]);

        int segment = FindSegmentIndex(time, n);
        var a = Keyframes[segment];
        var b = Keyframes[segment + 1];

        double span = b.Time - a.Time;
        // Segments of 0.0001 s or shorter jump straight to b. Otherwise, with a at 1 s and b at 3
        // s, time 2 gives u = 0.5 before easing.
        double u = span <= 0.0001 ? 1.0 : Math.Clamp((time - a.Time) / span, 0, 1);
        // The easing stored on the segment's starting keyframe shapes the whole segment up to b.
        double eased = MainViewModel.EvaluateEasing(u, a.Easing);

        return new CameraSample(
            a.PosX + (b.PosX - a.PosX) * eased,
            a.PosY + (b.PosY - a.PosY) * eased,
            a.PosZ + (b.PosZ - a.PosZ) * eased,
            a.Pitch + (b.Pitch - a.Pitch) * eased,
            a.Yaw + (b.Yaw - a.Yaw) * eased,
            a.Roll + (b.Roll - a.Roll) * eased,
            a.Fov + (b.Fov - a.Fov) * eased,
            a.AnchorPoint + (b.AnchorPoint - a.AnchorPoint) * eased,
            Boole(a.AutoCenter, b.AutoCenter, u),
            Boole(a.DofEnabled, b.DofEnabled, u),
            a.FocusDistance + (b.FocusDistance - a.FocusDistance) * eased,
            a.BlurAmount + (b.BlurAmount - a.BlurAmount) * eased,
            a.FocalLength + (b.FocalLength - a.FocalLength) * eased,
            Boole(a.ChangeBlur, b.ChangeBlur, u),
            Boole(a.ChangeLight, b.ChangeLight, u),
            a.ScenePitch + (b.ScenePitch - a.ScenePitch) * eased,
            a.SceneYaw + (b.SceneYaw - a.SceneYaw) * eased,
            a.SceneRoll + (b.SceneRoll - a.SceneRoll) * eased);
    }

    /// <summary>
    /// This is an upper-biased binary search for the last index whose Time is not greater than
    /// time. Rounding mid up guarantees that lo = mid makes progress.
    /// </summary>
    int FindSegmentIndex(double time, int count)
    {
        int lo = 0;
        int hi = count - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (Keyframes[mid].Time <= time) lo = mid;
            else hi = mid - 1;
        }
        // The result is capped at count - 2 so that segment + 1 is valid. For times [0, 2, 5] and
        // time 3 it returns 1, the 2–5 segment.
        return Math.Min(lo, count - 2);
    }

    /// <summary>
    /// Booleans use raw u, not the eased value, and keep a's value until the very end of a segment.
    /// </summary>
    static bool Boole(bool a, bool b, double u) => u >= 0.999999999 ? b : a;

    public CameraKeyframeTrack Clone()
    {
        // Each keyframe is cloned, so edits to the copy never reach this track. Each Add triggers
        // the usual re-sort.
        var t = new CameraKeyframeTrack { Enabled = Enabled };
        foreach (var k in Keyframes)
            t.Keyframes.Add(k.Clone());
        return t;
    }

    public List<CameraKeyframe> ToList() => Keyframes.Select(k => k.Clone()).ToList();

    /// <summary>
    /// The values are copied field by field, so FocalLength is written as read through its getter.
    /// </summary>
    public List<ProjectCameraKeyframe> ToProjectList() => Keyframes.Select(k => new ProjectCameraKeyframe
    {
        Time = k.Time,
        PosX = k.PosX,
        PosY = k.PosY,
        PosZ = k.PosZ,
        Pitch = k.Pitch,
        Yaw = k.Yaw,
        Roll = k.Roll,
        ScenePitch = k.ScenePitch,
        SceneYaw = k.SceneYaw,
        SceneRoll = k.SceneRoll,
        Fov = k.Fov,
        FocalLength = k.FocalLength,
        AnchorPoint = k.AnchorPoint,
        AutoCenter = k.AutoCenter,
        DofEnabled = k.DofEnabled,
        FocusDistance = k.FocusDistance,
        BlurAmount = k.BlurAmount,
        ChangeBlur = k.ChangeBlur,
        ChangeLight = k.ChangeLight,
        Easing = k.Easing
    }).ToList();

    /// <summary>
    /// Adds the given instances themselves, not clones. Each key is inserted at its sorted
    /// position, so input order does not matter.
    /// </summary>
    public void LoadFrom(IEnumerable<CameraKeyframe> keys, bool enabled = true)
    {
        Enabled = enabled;
        // Clear raises a reset change, which also refreshes the derived properties when the track
        // was already empty.
        Keyframes.Clear();
        foreach (var k in keys)
            InsertSorted(k);
    }

    void OnKeyframesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // During a Sort this call returns at once, but the four notifications are still raised for
        // every Move.
        Sort();
        OnPropertyChanged(nameof(HasKeyframes));
        OnPropertyChanged(nameof(IsAnimated));
        OnPropertyChanged(nameof(FirstKeyframeTime));
        OnPropertyChanged(nameof(LastKeyframeTime));
    }
}
