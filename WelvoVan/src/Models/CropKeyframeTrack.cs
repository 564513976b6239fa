/*
 * Models a clip's animated crop as observable keyframes, each holding four edge fractions, a
 * corner radius, rotation, feather and an easing name, in a collection that the track re-sorts by
 * Time whenever it changes. AddOrUpdate and RemoveNear find keyframes by time within a tolerance.
 * Sample reads the sorted list and builds an immutable CropSample by easing between the two
 * keyframes around the requested time. ToList, ToProjectList, LoadFrom and Clone copy keyframes in
 * and out as new objects rather than shared instances. Every collection change also raises change
 * notifications for the count- and time-derived properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.ViewModels;

namespace WelvoVan.Models
{
    /// <summary>
    /// Crop keyframe model.
    ///
    /// Each keyframe stores the FOUR per-edge crop fractions
    /// (Left / Top / Right / Bottom), the corner radius, the rotation
    /// angle and the feather amount.
    ///
    /// Crop is interpolated between keyframes using the easing of the
    /// earlier keyframe of each segment.
    /// </summary>
    public class CropKeyframe : ObservableObject
    {
        private double _time;

        /// <summary>
        /// Changing Time on a keyframe already in a track does not reorder it, because the track
        /// re-sorts only on collection changes, and Sample assumes the collection is in Time order.
        /// </summary>
        public double Time
        {
            get => _time;
            set => SetProperty(ref _time, value);
        }

        // ---- Per-edge crop fractions ----

        private double _left;
        public double Left
        {
            get => _left;
            set => SetProperty(ref _left, value);
        }

        private double _top;
        public double Top
        {
            get => _top;
            set => SetProperty(ref _top, value);
        }

        private double _right;
        public double Right
        {
            get => _right;
            set => SetProperty(ref _right, value);
        }

        private double _bottom;
        public double Bottom
        {
            get => _bottom;
            set => SetProperty(ref _bottom, value);
        }

        private double _cornerRadius;
        public double CornerRadius
        {
            get => _cornerRadius;
            set => SetProperty(ref _cornerRadius, value);
        }

        private double _rotation;
        public double Rotation
        {
            get => _rotation;
            set => SetProperty(ref _rotation, value);
        }

        private double _feather;
        public double Feather
        {
            get => _feather;
            set => SetProperty(ref _feather, value);
        }

        /// <summary>Easing preset used for motion from this keyframe toward the next;
        /// null or whitespace falls back to the default preset.</summary>
        private string _easing = Constants.EASING_PRESET_LINEAR;
        public string Easing
        {
            get => _easing;
            set => SetProperty(
                ref _easing,
                string.IsNullOrWhiteSpace(value) ? Constants.EASING_PRESET_LINEAR : value);
        }

        /// <summary>
        /// Copies every field, so the clone can be edited or added to another track without
        /// affecting this keyframe; Easing passes through its setter again, which leaves an
        /// already-normalized value unchanged.
        /// </summary>
        public CropKeyframe Clone()
        {
            return new CropKeyframe
            {
                Time = Time,
                Left = Left,
                Top = Top,
                Right = Right,
                Bottom = Bottom,
                CornerRadius = CornerRadius,
                Rotation = Rotation,
                Feather = Feather,
                Easing = Easing
            };
        }
    }

    /// <summary>
    /// Lightweight immutable struct holding the four crop fractions plus the
    /// corner radius, rotation and feather sampled from a crop track.
    /// </summary>
    public readonly struct CropSample : IEquatable<CropSample>
    {
        /// <summary>
        /// Feather defaults to 0, so callers that pass only edges, corner radius and rotation get
        /// an unfeathered sample.
        /// </summary>
        public CropSample(double Left, double Top, double Right, double Bottom, double CornerRadius, double Rotation, double Feather = 0d)
        {
            this.Left = Left;
            this.Top = Top;
            this.Right = Right;
            this.Bottom = Bottom;
            this.CornerRadius = CornerRadius;
            this.Rotation = Rotation;
            this.Feather = Feather;
        }

        public double Left { get; init; }
        public double Top { get; init; }
        public double Right { get; init; }
        public double Bottom { get; init; }
        public double CornerRadius { get; init; }
        public double Rotation { get; init; }
        public double Feather { get; init; }

        /// <summary>
        /// All-zero sample that Sample returns for a track with no keyframes.
        /// </summary>
        public static CropSample Identity => new(0, 0, 0, 0, 0, 0, 0);

        public static CropSample FromKeyframe(CropKeyframe k)
            => new(k.Left, k.Top, k.Right, k.Bottom, k.CornerRadius, k.Rotation, k.Feather);

        public override string ToString()
            => $"{{ Left = {Left}, Top = {Top}, Right = {Right}, Bottom = {Bottom}, " +
               $"CornerRadius = {CornerRadius}, Rotation = {Rotation}, Feather = {Feather} }}";

        public static bool operator !=(CropSample left, CropSample right) => !(left == right);
        /// <summary>
        /// Equality compares all seven fields exactly, with no tolerance; through
        /// EqualityComparer&lt;double&gt;.Default, NaN counts as equal to NaN.
        /// </summary>
        public static bool operator ==(CropSample left, CropSample right) => left.Equals(right);

        /// <summary>
        /// Folds the seven field hashes in the same order as Equals, multiplying by a fixed
        /// constant at each step; overflow wraps silently under C#'s default unchecked arithmetic.
        /// </summary>
        public override int GetHashCode() =>
                  ((((((EqualityComparer<double>.Default.GetHashCode(Left) * -1521134295
                      + EqualityComparer<double>.Default.GetHashCode(Top)) * -1521134295
                      + EqualityComparer<double>.Default.GetHashCode(Right)) * -1521134295
                      + EqualityComparer<double>.Default.GetHashCode(Bottom)) * -1521134295
                      + EqualityComparer<double>.Default.GetHashCode(CornerRadius)) * -1521134295
                      + EqualityComparer<double>.Default.GetHashCode(Rotation)) * -1521134295
                      + EqualityComparer<double>.Default.GetHashCode(Feather));

        public override bool Equals(object? obj) => obj is CropSample s && Equals(s);

        public bool Equals(CropSample other) =>
                      EqualityComparer<double>.Default.Equals(Left, other.Left) &&
                      EqualityComparer<double>.Default.Equals(Top, other.Top) &&
                      EqualityComparer<double>.Default.Equals(Right, other.Right) &&
                      EqualityComparer<double>.Default.Equals(Bottom, other.Bottom) &&
                      EqualityComparer<double>.Default.Equals(CornerRadius, other.CornerRadius) &&
                      EqualityComparer<double>.Default.Equals(Rotation, other.Rotation) &&
                      EqualityComparer<double>.Default.Equals(Feather, other.Feather);

        /// <summary>
        /// Lets a sample be unpacked into seven variables with tuple syntax, in constructor order.
        /// </summary>
        public void Deconstruct(out double Left, out double Top, out double Right, out double Bottom, out double CornerRadius, out double Rotation, out double Feather)
        {
            Left = this.Left;
            Top = this.Top;
            Right = this.Right;
            Bottom = this.Bottom;
            CornerRadius = this.CornerRadius;
            Rotation = this.Rotation;
            Feather = this.Feather;
        }
    }

    /// <summary>
    /// Per-clip crop track. Holds keyframes + an "enabled" flag.
    /// </summary>
    public class CropKeyframeTrack : ObservableObject
    {
        /// <summary>
        /// Default window for treating two times as the same keyframe: KeyframeNear, AddOrUpdate
        /// and RemoveNear match any keyframe whose Time is within 0.020 of the requested time,
        /// inclusive.
        /// </summary>
        public const double MergeTolerance = 0.020;

        private bool _enabled = true;
        public bool Enabled
        {
            get => _enabled;
            set => SetProperty(ref _enabled, value);
        }

        private readonly ObservableCollection<CropKeyframe> _keyframes = new();
        public ObservableCollection<CropKeyframe> Keyframes => _keyframes;

        public bool HasKeyframes => Keyframes.Count > 0;
        public bool IsAnimated => Keyframes.Count > 1;

        /// <summary>
        /// Uses Min and Max over all keyframes instead of the first and last items, and reports 0
        /// for an empty track.
        /// </summary>
        public double FirstKeyframeTime => Keyframes.Count > 0
            ? Keyframes.Min(k => k.Time)
            : 0;

        public double LastKeyframeTime => Keyframes.Count > 0
            ? Keyframes.Max(k => k.Time)
            : 0;

        /// <summary>
        /// Subscribing here ties the Time ordering and the derived-property notifications to every
        /// insert, remove, clear or replace on Keyframes.
        /// </summary>
        public CropKeyframeTrack()
        {
            Keyframes.CollectionChanged += OnKeyframesCollectionChanged;
        }

        /// <summary>
        /// Set while the re-sort rewrites Keyframes, so the CollectionChanged events raised by its
        /// own Clear and Add calls don't start another re-sort.
        /// </summary>
        private bool _suppressInvalidation;

        /// <summary>
        /// Keeps Keyframes in ascending Time order by building a sorted copy. At the first position
        /// where the copy and the collection hold different instances, it clears the collection and
        /// re-adds the sorted copy. OrderBy is stable, so keyframes with equal Time keep their
        /// relative order. A collection already in order is left untouched, which is the usual case
        /// after AddOrUpdate.
        /// </summary>
        private void OnKeyframesCollectionChanged()
        {
            if (_suppressInvalidation) return;
            // Zero or one keyframe is always in order.
            if (Keyframes.Count < 2) return;

            _suppressInvalidation = true;
            try
            {
                var ordered = Keyframes.OrderBy(k => k.Time).ToList();
                for (int i = 0; i < ordered.Count; i++)
                {
                    if (!ReferenceEquals(ordered[i], Keyframes[i]))
                    {
                        Keyframes.Clear();
                        foreach (var k in ordered)
                            Keyframes.Add(k);
                        // The rebuilt collection is already sorted, so the rest of the comparison
                        // is skipped.
                        return;
                    }
                }
            }
            finally
            {
                // Reset in finally so an exception mid-rebuild cannot leave the track ignoring
                // later changes.
                _suppressInvalidation = false;
            }
        }

        /// <summary>
        /// Returns the first match in collection order, not the closest one: with keyframes at 1.00
        /// and 1.03 and time 1.015, both are 0.015 away and the one at 1.00 is returned.
        /// </summary>
        public CropKeyframe? KeyframeNear(double time, double tolerance = MergeTolerance)
            => Keyframes.FirstOrDefault(k => Math.Abs(k.Time - time) <= tolerance);

        /// <summary>
        /// Add a new keyframe at <paramref name="time"/> with no feather, OR
        /// replace the existing one if a keyframe is within <see cref="MergeTolerance"/>.
        /// </summary>
        public CropKeyframe AddOrUpdate(double time, double left, double top,
                                       double right, double bottom,
                                       double cornerRadius, double rotation,
                                       string? easing = null)
        {
            return AddOrUpdate(time, left, top, right, bottom, cornerRadius, rotation, 0d, easing);
        }

        /// <summary>
        /// Add a new keyframe at <paramref name="time"/>, OR replace the
        /// existing one if a keyframe is within <see cref="MergeTolerance"/>.
        /// All four edges + corner radius + rotation + feather are stored as
        /// raw values.
        /// </summary>
        public CropKeyframe AddOrUpdate(double time, double left, double top,
                                       double right, double bottom,
                                       double cornerRadius, double rotation,
                                       double feather, string? easing = null)
        {
            // A hit within tolerance is edited in place and keeps its own Time, so repeated edits
            // near one time never add near-duplicate keyframes.
            var existing = KeyframeNear(time);
            if (existing is not null)
            {
                existing.Left = left;
                existing.Top = top;
                existing.Right = right;
                existing.Bottom = bottom;
                existing.CornerRadius = cornerRadius;
                existing.Rotation = rotation;
                existing.Feather = feather;
                // A null or empty easing keeps the existing preset; a whitespace easing passes
                // this check, and the Easing setter then turns it into the linear preset.
                if (!string.IsNullOrEmpty(easing)) existing.Easing = easing;
                return existing;
            }

            // New keyframes are never placed before time 0, and a null easing gives the linear
            // preset.
            var kf = new CropKeyframe
            {
                Time = Math.Max(0, time),
                Left = left,
                Top = top,
                Right = right,
                Bottom = bottom,
                CornerRadius = cornerRadius,
                Rotation = rotation,
                Feather = feather,
                Easing = easing ?? (Keyframes.Count > 0 ? Constants.EASING_PRESET_LINEAR : Constants.EASING_PRESET_LINEAR)
            };
            // Inserted at its time-ordered position, not at the end, so the re-sort has nothing
            // to move.
            int index = Keyframes.Count(k => k.Time <= kf.Time);
            Keyframes.Insert(index, kf);
            return kf;
        }

        /// <summary>
        /// Removes at most one keyframe, the same one KeyframeNear would return, and reports
        /// whether anything was removed.
        /// </summary>
        public bool RemoveNear(double time, double tolerance = MergeTolerance)
        {
            var kf = KeyframeNear(time, tolerance);
            if (kf is null) return false;
            Keyframes.Remove(kf);
            return true;
        }

        /// <summary>
        /// Eased interpolation between the surrounding keyframes; falls
        /// back to the first / last value outside the span.
        /// </summary>
        public CropSample Sample(double time)
        {
            // Relies on Keyframes being in ascending Time order, which the collection-change
            // re-sort maintains.
            int n = Keyframes.Count;
            if (n == 0) return CropSample.Identity;
            if (n == 1) return CropSample.FromKeyframe(Keyframes[0]);

            // Outside the keyframed span the value holds at the nearest end instead of
            // extrapolating.
            if (time <= Keyframes[0].Time) return CropSample.FromKeyframe(Keyframes[0]);
            if (time >= Keyframes[n - 1].Time) return CropSample.FromKeyframe(Keyframes[n - 1]);

            // Finds the first segment whose end time is at or after time; the loop stops at n - 2
            // so idx + 1 is always a valid index. With times 0, 1, 3 and time 2, the check fails
            // at idx 0 and the loop ends with idx 1, giving the segment from 1 to 3.
            int idx = 0;
            for (idx = 0; idx < n - 2; idx++)
            {
                if (time <= Keyframes[idx + 1].Time) break;
            }

            var a = Keyframes[idx];
            var b = Keyframes[idx + 1];
            double segDuration = b.Time - a.Time;
            // Keyframes 0.0001 apart or less, including equal Times, would mean dividing by nearly
            // zero, so the segment jumps straight to b. In the 1-to-3 example, time 2 gives rawT =
            // (2 - 1) / 2 = 0.5.
            double rawT = segDuration <= 0.0001
                ? 1.0
                : Math.Clamp((time - a.Time) / segDuration, 0.0, 1.0);
            // The earlier keyframe's easing shapes the whole segment; b's easing only applies to
            // the segment that follows it.
            double t = MainViewModel.EvaluateEasing(rawT, a.Easing);

            // Every field, rotation included, is a plain blend by the eased t: Left going from 0.1
            // to 0.3 at t = 0.5 gives 0.2.
            return new CropSample(
                a.Left + (b.Left - a.Left) * t,
                a.Top + (b.Top - a.Top) * t,
                a.Right + (b.Right - a.Right) * t,
                a.Bottom + (b.Bottom - a.Bottom) * t,
                a.CornerRadius + (b.CornerRadius - a.CornerRadius) * t,
                a.Rotation + (b.Rotation - a.Rotation) * t,
                a.Feather + (b.Feather - a.Feather) * t
            );
        }

        /// <summary>Snapshot the track as a list of project keyframes.</summary>
        public System.Collections.Generic.List<ProjectCropKeyframe> ToProjectList()
        {
            // Copies fields into new project objects in current collection order, so later edits
            // to the track don't change the snapshot.
            return Keyframes.Select(k => new ProjectCropKeyframe
            {
                Time = k.Time,
                Easing = k.Easing,
                Left = k.Left,
                Top = k.Top,
                Right = k.Right,
                Bottom = k.Bottom,
                CornerRadius = k.CornerRadius,
                Rotation = k.Rotation,
                Feather = k.Feather
            }).ToList();
        }

        /// <summary>Snapshot as a list of <see cref="CropKeyframe"/> clones,
        /// suitable for cross-clip paste / multi-select setters.</summary>
        public System.Collections.Generic.List<CropKeyframe> ToList()
        {
            return Keyframes.Select(k => k.Clone()).ToList();
        }

        /// <summary>Replace the track's keyframes with the given list
        /// (used by paste / undo restore paths).</summary>
        public void LoadFrom(System.Collections.Generic.IEnumerable<CropKeyframe> source, bool enabled = true)
        {
            // Because the collection is cleared first and Enabled is set regardless, a null source
            // leaves an empty track with the given Enabled flag.
            Keyframes.Clear();
            Enabled = enabled;
            if (source != null)
            {
                // Each keyframe is cloned so the caller's instances never become live members of
                // this track; they are added in Time order.
                foreach (var k in source.OrderBy(k => k.Time)) Keyframes.Add(k.Clone());
            }
        }

        /// <summary>Deep clone for copying keyframes to another clip or
        /// snapshot. The cloned track is enabled iff the source was.</summary>
        public CropKeyframeTrack Clone()
        {
            // Adds the clones one by one, and the new track's own handler keeps them sorted.
            var result = new CropKeyframeTrack { Enabled = Enabled };
            foreach (var k in Keyframes)
                result.Keyframes.Add(k.Clone());
            return result;
        }

        /// <summary>
        /// Runs the re-sort before notifying, so these notifications reflect the sorted collection.
        /// During a rebuild this handler also fires for each Clear and Add, raising the
        /// notifications each time while the nested re-sort returns early.
        /// </summary>
        private void OnKeyframesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            OnKeyframesCollectionChanged();
            OnPropertyChanged(nameof(HasKeyframes));
            OnPropertyChanged(nameof(IsAnimated));
            OnPropertyChanged(nameof(FirstKeyframeTime));
            OnPropertyChanged(nameof(LastKeyframeTime));
        }
    }
}
