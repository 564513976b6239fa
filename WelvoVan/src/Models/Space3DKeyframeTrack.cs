using System.Collections.ObjectModel;
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.ViewModels;

namespace WelvoVan.Models;

/// <summary>
/// Immutable snapshot of a clip's 3D transform at one instant in its timeline.
/// Mirrors FLEX's &quot;space3d&quot; animation channels: a free 3D position in
/// project-space units, a uniform scale, and three rotation channels in degrees.
/// </summary>
public readonly record struct Space3DSample(
    double PosX,
    double PosY,
    double PosZ,
    double Scale,
    double RotX,
    double RotY,
    double RotZ)
{
    /// <summary>
    /// Identity transform: zero translation, unit scale, zero rotation. Used as
    /// the implicit fallback when a clip has no 3D keyframes.
    /// </summary>
    public static Space3DSample Default { get; } = new(0, 0, 0, 1, 0, 0, 0);

    /// <summary>
    /// Copies only the seven transform values; time and easing are dropped.
    /// </summary>
    public static Space3DSample FromKeyframe(Space3DKeyframe k) =>
        new(k.PosX, k.PosY, k.PosZ, k.Scale, k.RotX, k.RotY, k.RotZ);
}

/// <summary>
/// Ordered keyframe track for a clip's 3D transform. Sampling returns the
/// linearly-interpolated (or eased) transform at any time within (and around) the
/// track. Empty tracks behave like a single identity keyframe so legacy
/// projects and fresh clips don't need to seed anything before playback.
///
/// The track is owned by its <see cref="TimelineClip"/>; runtime playback and
/// the property editor both pull samples directly from this object.
/// </summary>
public partial class Space3DKeyframeTrack : ObservableObject
{
    /// <summary>
    /// Time tolerance inside which two keyframes that are close enough
    /// are treated as the same key. Drag-commit and slider-edit operations use this
    /// to fold near-coincident keyframes together rather than stacking duplicates.
    /// </summary>
    public const double MergeTolerance = 0.02;

    [ObservableProperty]
    public partial bool Enabled { get; set; } = true;

    /// <summary>
    /// Observable bag of keyframes. Always sorted by <see cref="Space3DKeyframe.Time" />
    /// after <see cref="Sort" /> has run; mutation paths normally end with a sort so
    /// sampling can assume the list is pre-sorted.
    /// </summary>
    public ObservableCollection<Space3DKeyframe> Keyframes { get; } = [];

    /// <summary>
    /// Guards against re-entry, because each Move inside Sort raises CollectionChanged, which calls
    /// Sort again.
    /// </summary>
    private bool _sortInProgress;

    public Space3DKeyframeTrack()
    {
        // Every add, remove or move re-sorts and refreshes the derived properties below.
        Keyframes.CollectionChanged += OnKeyframesChanged;
    }

    public bool HasKeyframes => Keyframes.Count > 0;
    public bool IsAnimated => Keyframes.Count > 1;
    /// <summary>
    /// An empty track reports 0 for both the first and last time, so callers cannot tell it apart
    /// from a key at 0 without checking HasKeyframes.
    /// </summary>
    public double FirstKeyframeTime => Keyframes.Count > 0 ? Keyframes[0].Time : 0;
    public double LastKeyframeTime => Keyframes.Count > 0 ? Keyframes[^1].Time : 0;

    /// <summary>
    /// Re-orders <see cref="Keyframes" /> so <see cref="Space3DKeyframe.Time"/> is
    /// monotonically increasing. Uses an in-place insertion sort (which is O(n) for the
    /// already-mostly-ordered case the editor produces) instead of re-sorting the whole
    /// list on every change.
    /// </summary>
    public void Sort()
    {
        // A track with zero or one keyframe is already ordered.
        if (_sortInProgress || Keyframes.Count < 2) return;
        _sortInProgress = true;
        try
        {
            for (var i = 1; i < Keyframes.Count; i++)
            {
                // Changing a keyframe's Time in place raises no collection event, so order is
                // restored only by the next collection change or an explicit call.
                var key = Keyframes[i].Time;
                var j = i - 1;
                while (j >= 0 && Keyframes[j].Time > key) j--;
                // Moves the key just after the last earlier key with time <= key, so equal times
                // keep their insertion order. For example, times 0, 2, 1 become 0, 1, 2 with a
                // single move.
                if (j < i - 1) Keyframes.Move(i, j + 1);
            }
        }
        finally
        {
            _sortInProgress = false;
        }
    }

    /// <summary>
    /// Returns the keyframe whose <see cref="Space3DKeyframe.Time" /> is within
    /// <paramref name="tolerance" /> seconds of <paramref name="time" />, or
    /// <c>null</c> if none exists. Used by timeline drag-handling so users can
    /// pick up and move keyframes by clicking near the marker.
    /// </summary>
    public Space3DKeyframe? KeyframeNear(double time, double tolerance = MergeTolerance) =>
        Keyframes.FirstOrDefault(k => Math.Abs(k.Time - time) <= tolerance);

    /// <summary>
    /// Adds or updates the keyframe at <paramref name="time" />. If a keyframe
    /// already exists within <see cref="MergeTolerance" /> of the requested time
    /// its transform/easing values are replaced in-place rather than producing a
    /// near-duplicate; otherwise a new keyframe is added. Passing
    /// <paramref name="easing"/> = <c>null</c> keeps an existing keyframe's easing;
    /// a new keyframe then gets linear easing, or ease-out when it is the first one.
    /// </summary>
    public Space3DKeyframe AddOrUpdate(
        double time,
        double posX,
        double posY,
        double posZ,
        double scale,
        double rotX,
        double rotY,
        double rotZ,
        string? easing = null)
    {
        // Takes the first match in list order, so when two keys are within tolerance the earlier
        // one is updated.
        if (KeyframeNear(time) is { } existing)
        {
            existing.PosX = posX;
            existing.PosY = posY;
            existing.PosZ = posZ;
            existing.Scale = scale;
            existing.RotX = rotX;
            existing.RotY = rotY;
            existing.RotZ = rotZ;
            if (easing is not null) existing.Easing = easing;
            return existing;
        }

        // Negative times are clamped to 0. An update through the branch above keeps the existing
        // time instead of applying the requested one.
        var keyframe = new Space3DKeyframe
        {
            Time = Math.Max(0, time),
            PosX = posX,
            PosY = posY,
            PosZ = posZ,
            Scale = scale,
            RotX = rotX,
            RotY = rotY,
            RotZ = rotZ,
            Easing = easing ?? (Keyframes.Count > 0 ? "linear" : "easeOut"),
        };
        // Inserted at its time position, so the new keyframe may not end up last.
        Keyframes.Insert(Keyframes.Count(k => k.Time <= keyframe.Time), keyframe);
        return keyframe;
    }

    /// <summary>
    /// Removes at most one keyframe, the first within tolerance.
    /// </summary>
    public bool RemoveNear(double time, double tolerance = MergeTolerance)
    {
        var keyframe = KeyframeNear(time, tolerance);
        if (keyframe is null) return false;
        Keyframes.Remove(keyframe);
        return true;
    }

    /// <summary>
    /// Evaluates the track at the requested timeline position. Single-keyframe tracks
    /// behave like a step (the keyframe's transform everywhere); empty tracks return
    /// <see cref="Space3DSample.Default"/>. Between keyframes the
    /// result lerps each channel by the keyframe's eased fraction so animated clips
    /// match the FLEX runtime's per-element playback (which interpolates each
    /// axis independently with the runtime's easing curves).
    /// </summary>
    public Space3DSample Sample(double time)
    {
        var count = Keyframes.Count;
        // Tracks with fewer than two keys return without interpolating, so at least two keyframes
        // are guaranteed below.
        switch (count)
        {
            case 0:
                return Space3DSample.Default;
            case 1:
                return Space3DSample.FromKeyframe(Keyframes[0]);
        }

        // Outside the keyed range, the end keyframe's values are held.
        if (time <= Keyframes[0].Time) return Space3DSample.FromKeyframe(Keyframes[0]);
        if (time >= Keyframes[^1].Time) return Space3DSample.FromKeyframe(Keyframes[^1]);

        // Linear scan — keyframe counts stay in the low tens for typical 3D
        // motion (a few entrance/exit beats).
        var index = 0;
        while (index < count - 2 && time > Keyframes[index + 1].Time) index++;

        // The scan stops at count - 2, so b always exists. For times 0, 1, 3 at t=2, index is 1,
        // which picks the segment from 1 to 3.
        var a = Keyframes[index];
        var b = Keyframes[index + 1];
        var span = b.Time - a.Time;
        // Near-coincident keys jump straight to b, which avoids dividing by a span of roughly
        // zero.
        var rawT = span <= 0.0001 ? 1 : Math.Clamp((time - a.Time) / span, 0, 1);
        // Uses the outgoing keyframe's easing; b's easing affects only the segment after b.
        var eased = MainViewModel.EvaluateEasing(rawT, a.Easing);

        return new Space3DSample(
            Lerp(a.PosX, b.PosX, eased),
            Lerp(a.PosY, b.PosY, eased),
            Lerp(a.PosZ, b.PosZ, eased),
            Lerp(a.Scale, b.Scale, eased),
            Lerp(a.RotX, b.RotX, eased),
            Lerp(a.RotY, b.RotY, eased),
            Lerp(a.RotZ, b.RotZ, eased));
    }

    /// <summary>
    /// With t outside 0..1, for example from an overshooting ease, the result extrapolates past a
    /// or b.
    /// </summary>
    private static double Lerp(double a, double b, double t) => a + (b - a) * t;

    /// <summary>
    /// Replaces every keyframe with two keyframes holding the clip's current 3D
    /// transform: one at the clip start and one at the clip end. Enables the track.
    /// </summary>
    public void SeedFromClip(TimelineClip clip)
    {
        // Each Clear and Add fires a change event, so observers see the intermediate states.
        Keyframes.Clear();
        Keyframes.Add(new Space3DKeyframe
        {
            Time = 0,
            PosX = clip.Space3DPosX,
            PosY = clip.Space3DPosY,
            PosZ = clip.Space3DPosZ,
            Scale = clip.Space3DScale > 0 ? clip.Space3DScale : 1,
            RotX = clip.Space3DRotationX,
            RotY = clip.Space3DRotationY,
            RotZ = clip.Space3DRotationZ,
            Easing = "easeOut",
        });
        // Second anchor at the clip end so a track seeded from the panel still
        // animates over the full clip duration without further input. The user can
        // re-shape the curve later by toggling keyframes / dragging.
        Keyframes.Add(new Space3DKeyframe
        {
            Time = Math.Max(MergeTolerance, clip.Duration.TotalSeconds),
            PosX = clip.Space3DPosX,
            PosY = clip.Space3DPosY,
            PosZ = clip.Space3DPosZ,
            Scale = clip.Space3DScale > 0 ? clip.Space3DScale : 1,
            RotX = clip.Space3DRotationX,
            RotY = clip.Space3DRotationY,
            RotZ = clip.Space3DRotationZ,
            Easing = "linear",
        });
        // Both keys hold the same values, so the clip looks static until one of them is edited.
        Enabled = true;
    }

    /// <summary>
    /// Creates an independent deep copy of this track for clip-duplication workflows.
    /// </summary>
    public Space3DKeyframeTrack Clone()
    {
        // Assigning Enabled in the initializer runs after the constructor, so the copy has its own
        // CollectionChanged subscription.
        var copy = new Space3DKeyframeTrack
        {
            Enabled = Enabled,
        };

        foreach (var keyframe in Keyframes)
        {
            copy.Keyframes.Add(keyframe.Clone());
        }

        return copy;
    }

    /// <summary>
    /// Converts the observable collection back into a plain list ready to be
    /// serialized into the project file.
    /// </summary>
    public List<ProjectSpace3DKeyframe> ToProjectList() =>
        Keyframes.Select(k => new ProjectSpace3DKeyframe
        {
            Time = k.Time,
            PosX = k.PosX,
            PosY = k.PosY,
            PosZ = k.PosZ,
            Scale = k.Scale,
            RotX = k.RotX,
            RotY = k.RotY,
            RotZ = k.RotZ,
            Easing = k.Easing,
        }).ToList();

    /// <summary>
    /// Replaces every keyframe with the supplied collection (used when loading a
    /// project). Existing collection subscribers stay attached because we mutate
    /// the existing ObservableCollection rather than swapping in a fresh one.
    /// </summary>
    public void LoadFrom(IEnumerable<ProjectSpace3DKeyframe>? items)
    {
        // Existing subscribers receive a Reset and then one Add per item.
        Keyframes.Clear();
        if (items is null) return;
        // Pre-sorting keeps each Add at the end, so Sort moves nothing. Duplicate times are kept
        // rather than merged.
        foreach (var item in items.OrderBy(i => i.Time))
        {
            Keyframes.Add(new Space3DKeyframe
            {
                Time = item.Time,
                PosX = item.PosX,
                PosY = item.PosY,
                PosZ = item.PosZ,
                Scale = item.Scale > 0 ? item.Scale : 1,
                RotX = item.RotX,
                RotY = item.RotY,
                RotZ = item.RotZ,
                Easing = item.Easing ?? "linear",
            });
        }
    }

    private void OnKeyframesChanged(object? _, NotifyCollectionChangedEventArgs __)
    {
        Sort();
        OnPropertyChanged(nameof(HasKeyframes));
        OnPropertyChanged(nameof(IsAnimated));
        OnPropertyChanged(nameof(FirstKeyframeTime));
        OnPropertyChanged(nameof(LastKeyframeTime));
    }
}

/// <summary>
/// Serialized form of a keyframe; its property names and defaults define the saved project format.
/// </summary>
public class ProjectSpace3DKeyframe
{
    public double Time { get; set; }
    public double PosX { get; set; }
    public double PosY { get; set; }
    public double PosZ { get; set; }
    public double Scale { get; set; } = 1;
    public double RotX { get; set; }
    public double RotY { get; set; }
    public double RotZ { get; set; }
    public string Easing { get; set; } = "linear";
}
