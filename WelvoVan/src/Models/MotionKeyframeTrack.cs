using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.ViewModels;
using Q = WelvoVan.Localization.Strings;
namespace WelvoVan.Models;
public partial class MotionKeyframeTrack : ObservableObject
{
    /// <summary>
    /// Seconds within which AddOrUpdate and RemoveNear treat a time as hitting an existing
    /// keyframe. SeedFromClip also uses it as the minimum end time.
    /// </summary>
    public const double MergeTolerance = 0.02;
    [ObservableProperty] private bool _enabled = true;
    private readonly ObservableCollection<MotionKeyframe> _keyframes = [];
    /// <summary>
    /// Guards SortInPlace against re-entry from its own Clear and Add notifications.
    /// </summary>
    private bool _isSorting;

    public ObservableCollection<MotionKeyframe> Keyframes => _keyframes;

    public bool HasKeyframes => _keyframes.Count > 0;

    /// <summary>True when the track has more than one keyframe, meaning motion
    /// will be applied dynamically.</summary>
    public bool IsAnimated => _keyframes.Count > 1;

    /// <summary>The earliest keyframe's time in seconds.</summary>
    public double FirstKeyframeTime => _keyframes.Count > 0 ? _keyframes.Min(k => k.Time) : 0;

    /// <summary>The latest keyframe's time in seconds.</summary>
    public double LastKeyframeTime => _keyframes.Count > 0 ? _keyframes.Max(k => k.Time) : 0;

    public MotionKeyframeTrack()
    {
        _keyframes.CollectionChanged += OnKeyframesCollectionChanged;
    }

    /// <summary>
    /// Re-sorts the keyframes collection so it stays ordered by time. Called whenever the
    /// keyframes collection changes, ensuring <see cref="Sample"/>
    /// always sees a chronologically ordered list.
    /// </summary>
    private void SortInPlace()
    {
        if (_isSorting || _keyframes.Count < 2) return;
        _isSorting = true;
        try
        {
            var sorted = _keyframes.OrderBy(k => k.Time).ToList();
            // If sorting actually changed the order, rebuild deterministically (not by
            // move operations that would cascade more change notifications).
            for (var i = 0; i < sorted.Count; i++)
            {
                if (!ReferenceEquals(sorted[i], _keyframes[i]))
                {
                    _keyframes.Clear();
                    foreach (var k in sorted) _keyframes.Add(k);
                    return;
                }
            }
        }
        finally
        {
            _isSorting = false;
        }
    }

    /// <summary>
    /// Returns the first match in list order, not the nearest. Overlapping tolerance windows
    /// resolve to the earlier keyframe.
    /// </summary>
    public MotionKeyframe? KeyframeNear(double time, double tolerance = MergeTolerance)
    {
        return _keyframes.FirstOrDefault(k => Math.Abs(k.Time - time) <= tolerance);
    }

    public MotionKeyframe AddOrUpdate(double time, double x, double y, double scale, double rotation,
                                      string? easing = null)
    {
        // 2D overload. 3D rotation, depth and pivot are set to neutral: ScaleZ 1, everything else
        // 0.
        return AddOrUpdate(time, x, y, scale, rotation, 0, 0, 0, 1, 0, easing, 0, 0);
    }

    /// <summary>
    /// Overload which also stores 3D rotation (rotX/Y/Z), Z scale and position depth.
    /// </summary>
    public MotionKeyframe AddOrUpdate(double time, double posX, double posY, double scale, double rotation,
                                      double rotationX, double rotationY, double rotationZ,
                                      double scaleZ = 1, double posZ = 0,
                                      string? easing = null)
    {
        return AddOrUpdate(time, posX, posY, scale, rotation, rotationX, rotationY, rotationZ, scaleZ, posZ, easing, 0, 0);
    }

    /// <summary>
    /// Full overload. A keyframe within MergeTolerance is overwritten in every field, including 3D
    /// and pivot values, so shorter overloads reset those fields to neutral. Easing changes only
    /// when it is non-null.
    /// </summary>
    public MotionKeyframe AddOrUpdate(double time, double posX, double posY, double scale, double rotation,
                                      double rotationX, double rotationY, double rotationZ,
                                      double scaleZ, double posZ, string? easing,
                                      double centerPointX, double centerPointY,
                                      double scaleX = 1, double scaleY = 1)
    {
        var existing = KeyframeNear(time);
        if (existing != null)
        {
            existing.PositionX = posX;
            existing.PositionY = posY;
            existing.Scale = scale;
            // A zero or negative per-axis scale falls back to the uniform scale. For example, with
            // scaleX 0 and scale 1.5, ScaleX becomes 1.5.
            existing.ScaleX = scaleX > 0 ? scaleX : scale;
            existing.ScaleY = scaleY > 0 ? scaleY : scale;
            existing.Rotation = rotation;
            existing.RotationX = rotationX;
            existing.RotationY = rotationY;
            existing.RotationZ = rotationZ;
            existing.ScaleZ = scaleZ;
            existing.PositionZ = posZ;
            existing.CenterPointX = centerPointX;
            existing.CenterPointY = centerPointY;
            if (easing != null) existing.Easing = easing;
            return existing;
        }

        // Time is clamped to zero or later. Only the first keyframe of an empty track gets instant
        // easing.
        var mk = new MotionKeyframe
        {
            Time = Math.Max(0, time),
            PositionX = posX,
            PositionY = posY,
            Scale = scale,
            ScaleX = scaleX > 0 ? scaleX : scale,
            ScaleY = scaleY > 0 ? scaleY : scale,
            Rotation = rotation,
            RotationX = rotationX,
            RotationY = rotationY,
            RotationZ = rotationZ,
            ScaleZ = scaleZ,
            PositionZ = posZ,
            CenterPointX = centerPointX,
            CenterPointY = centerPointY,
            Easing = easing ?? (_keyframes.Count > 0 ? Q.EasingSmooth : Q.EasingInstant)
        };
        var index = 0;
        while (index < _keyframes.Count && _keyframes[index].Time <= mk.Time) index++;
        _keyframes.Insert(index, mk);
        return mk;
    }

    /// <summary>
    /// User-initiated removal of a keyframe near the given time.
    /// </summary>
    public bool RemoveNear(double time, double tolerance = MergeTolerance)
    {
        var existing = KeyframeNear(time, tolerance);
        if (existing == null) return false;
        _keyframes.Remove(existing);
        return true;
    }

    /// <summary>
    /// Samples the animated transform at a given time. If the track is empty, returns
    /// a neutral transform (caller is expected to use the clip's base values instead).
    /// </summary>
    public MotionTransformSample Sample(double time)
    {
        int count = _keyframes.Count;
        switch (count)
        {
            case 0:
                return MotionTransformSample.Identity;
            case 1:
                return ToSample(_keyframes[0]);
            default:
                if (time <= _keyframes[0].Time)
                {
                    return ToSample(_keyframes[0]);
                }
                if (time >= _keyframes[^1].Time)
                {
                    return ToSample(_keyframes[^1]);
                }

                int start = 0;
                while (start < count - 2 && time > _keyframes[start + 1].Time) start++;

                var from = _keyframes[start];
                var to = _keyframes[start + 1];
                var span = to.Time - from.Time;
                // Spans under 0.0001 s jump straight to the later keyframe. Otherwise the fraction
                // is clamped to 0 through 1 before easing.
                var easing = span <= 0.0001 ? 1 : Math.Clamp((time - from.Time) / span, 0, 1);
                // The earlier keyframe's easing shapes the segment that follows it.
                var t = MainViewModel.EvaluateEasing(easing, from.Easing);
                // All fields are interpolated linearly, rotations included, so there is no
                // shortest-path wrap. For example, 350 to 10 degrees turns back through 180.
                return new MotionTransformSample(
                    Lerp(from.PositionX, to.PositionX, t),
                    Lerp(from.PositionY, to.PositionY, t),
                    Lerp(from.Scale, to.Scale, t),
                    Lerp(from.Rotation, to.Rotation, t),
                    Lerp(from.RotationX, to.RotationX, t),
                    Lerp(from.RotationY, to.RotationY, t),
                    Lerp(from.RotationZ, to.RotationZ, t),
                    Lerp(from.ScaleZ, to.ScaleZ, t),
                    Lerp(from.PositionZ, to.PositionZ, t),
                    Lerp(from.CenterPointX, to.CenterPointX, t),
                    Lerp(from.CenterPointY, to.CenterPointY, t),
                    Lerp(from.ScaleX, to.ScaleX, t),
                    Lerp(from.ScaleY, to.ScaleY, t));
        }
    }

    /// <summary>
    /// Reads ScaleX and ScaleY through their getters, so unset axes sample as the uniform scale.
    /// </summary>
    private static MotionTransformSample ToSample(MotionKeyframe k) =>
        new(k.PositionX, k.PositionY, k.Scale, k.Rotation, k.RotationX, k.RotationY, k.RotationZ, k.ScaleZ, k.PositionZ, k.CenterPointX, k.CenterPointY, k.ScaleX, k.ScaleY);

    private static double Lerp(double a, double b, double t) => a + (b - a) * t;

    /// <summary>
    /// Seeds the track with two keyframes: clip start and clip end, both holding the
    /// clip's current base transform, so the user immediately has an editable track
    /// instead of an empty one.
    /// </summary>
    public void SeedFromClip(TimelineClip clip)
    {
        // Any existing keyframes are discarded.
        _keyframes.Clear();
        _keyframes.Add(new MotionKeyframe
        {
            Time = 0,
            PositionX = clip.PositionX,
            PositionY = clip.PositionY,
            Scale = clip.Scale,
            ScaleX = clip.ScaleX,
            ScaleY = clip.ScaleY,
            Rotation = clip.Rotation,
            RotationX = clip.RotationX,
            RotationY = clip.RotationY,
            RotationZ = clip.RotationZ,
            ScaleZ = clip.ScaleZ,
            PositionZ = clip.PositionZ,
            CenterPointX = clip.CenterPointX,
            CenterPointY = clip.CenterPointY,
            Easing = Q.EasingInstant
        });
        // The end time is at least MergeTolerance, so a zero-length clip still gets two distinct
        // keyframes that RemoveNear can tell apart. For example, a 0 s clip puts the second
        // keyframe at 0.02.
        _keyframes.Add(new MotionKeyframe
        {
            Time = Math.Max(MergeTolerance, clip.Duration.TotalSeconds),
            PositionX = clip.PositionX,
            PositionY = clip.PositionY,
            Scale = clip.Scale,
            ScaleX = clip.ScaleX,
            ScaleY = clip.ScaleY,
            Rotation = clip.Rotation,
            RotationX = clip.RotationX,
            RotationY = clip.RotationY,
            RotationZ = clip.RotationZ,
            ScaleZ = clip.ScaleZ,
            PositionZ = clip.PositionZ,
            CenterPointX = clip.CenterPointX,
            CenterPointY = clip.CenterPointY,
            Easing = Q.EasingSmooth
        });
    }

    public MotionKeyframeTrack Clone()
    {
        var clone = new MotionKeyframeTrack
        {
            Enabled = Enabled
        };
        foreach (var k in _keyframes)
        {
            clone.Keyframes.Add(k.Clone());
        }
        return clone;
    }

    /// <summary>
    /// Returns cloned keyframes, so the caller can change them without affecting the track.
    /// </summary>
    public List<MotionKeyframe> ToList() => _keyframes.Select(k => k.Clone()).ToList();

    /// <summary>
    /// Same snapshot as <see cref="ToList"/> but as <see cref="ProjectMotionKeyframe"/>
    /// objects suitable for serialization as the per-clip motion "preset".
    /// </summary>
    public List<ProjectMotionKeyframe> ToProjectList() => _keyframes.Select(k => new ProjectMotionKeyframe
    {
        Time = k.Time,
        PositionX = k.PositionX,
        PositionY = k.PositionY,
        Scale = k.Scale,
        ScaleX = k.ScaleX,
        ScaleY = k.ScaleY,
        Rotation = k.Rotation,
        RotationX = k.RotationX,
        RotationY = k.RotationY,
        RotationZ = k.RotationZ,
        ScaleZ = k.ScaleZ,
        PositionZ = k.PositionZ,
        CenterPointX = k.CenterPointX,
        CenterPointY = k.CenterPointY,
        Easing = k.Easing
    }).ToList();

    /// <summary>
    /// Replaces the current keyframes with clones of the preset values and toggles
    /// whether animation is active. A preset stores the complete authored motion
    /// (all keyframes, easing, 3D rotations, positions) and applying it to another
    /// clip gives that clip an identical but independent keyframe set. Times are in
    /// clip-local seconds, same convention as the rest of the app's keyframe model.
    /// </summary>
    public void LoadFrom(IEnumerable<MotionKeyframe>? source, bool enabled = true)
    {
        // Clearing before loading means a null source leaves the track empty and not unchanged.
        _keyframes.Clear();
        if (source != null)
        {
            foreach (var k in source.OrderBy(m => m.Time))
            {
                // Cloning keeps the preset's keyframes independent of this track. The keyframes
                // are added in time order whatever their order in the source.
                _keyframes.Add(k.Clone());
            }
        }
        Enabled = enabled;
    }

    private void OnKeyframesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Sorts before raising the derived properties, so listeners see the final state.
        SortInPlace();
        OnPropertyChanged(nameof(HasKeyframes));
        OnPropertyChanged(nameof(IsAnimated));
        OnPropertyChanged(nameof(FirstKeyframeTime));
        OnPropertyChanged(nameof(LastKeyframeTime));
    }
}
