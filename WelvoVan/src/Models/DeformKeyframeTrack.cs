/*
 * Models an animation track of deformation parameters: an ordered, observable list of keyframes
 * that can be asked for the blended parameter set at any playback time. DeformSample is an
 * immutable value holding the eighteen parameters. It is built from the identity defaults, copied
 * from one keyframe, or produced by Sample interpolating two neighbouring keyframes. Keyframes
 * stay in ascending time order because the backing collection places each inserted key by time,
 * and each CollectionChanged event also runs a reorder check and raises notifications for the
 * derived properties. Sample reads the list by position, and the first match that KeyframeNear and
 * RemoveNear find depends on that ordering.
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
    /// <summary>A fully-resolved deformation state at a point in time, or the identity value.</summary>
    public readonly struct DeformSample : IEquatable<DeformSample>
    {
        /// <summary>
        /// Parameters are taken positionally in the same order as the properties, which is also the
        /// order used by Equals, GetHashCode, ToString and Deconstruct. Sample passes its
        /// interpolated values positionally, so reordering this list would silently swap parameters
        /// there.
        /// </summary>
        public DeformSample(
            double SkewX,
            double SkewY,
            double Pinch,
            double PinchRadius,
            double ScaleWidth,
            double ScaleHeight,
            double EdgeLeft,
            double EdgeRight,
            double EdgeTop,
            double EdgeBottom,
            double CurveTop,
            double CurveBottom,
            double CurveLeft,
            double CurveRight,
            double RadiusTopLeft,
            double RadiusTopRight,
            double RadiusBottomRight,
            double RadiusBottomLeft)
        {
            this.SkewX = SkewX;
            this.SkewY = SkewY;
            this.Pinch = Pinch;
            this.PinchRadius = PinchRadius;
            this.ScaleWidth = ScaleWidth;
            this.ScaleHeight = ScaleHeight;
            this.EdgeLeft = EdgeLeft;
            this.EdgeRight = EdgeRight;
            this.EdgeTop = EdgeTop;
            this.EdgeBottom = EdgeBottom;
            this.CurveTop = CurveTop;
            this.CurveBottom = CurveBottom;
            this.CurveLeft = CurveLeft;
            this.CurveRight = CurveRight;
            this.RadiusTopLeft = RadiusTopLeft;
            this.RadiusTopRight = RadiusTopRight;
            this.RadiusBottomRight = RadiusBottomRight;
            this.RadiusBottomLeft = RadiusBottomLeft;
        }
        /// <summary>
        /// Init-only, so a sample's values are fixed once construction or an object initializer has
        /// set them.
        /// </summary>
        public double SkewX { get; init; }
        public double SkewY { get; init; }
        public double Pinch { get; init; }
        public double PinchRadius { get; init; }
        public double ScaleWidth { get; init; }
        public double ScaleHeight { get; init; }
        public double EdgeLeft { get; init; }
        public double EdgeRight { get; init; }
        public double EdgeTop { get; init; }
        public double EdgeBottom { get; init; }
        public double CurveTop { get; init; }
        public double CurveBottom { get; init; }
        public double CurveLeft { get; init; }
        public double CurveRight { get; init; }
        public double RadiusTopLeft { get; init; }
        public double RadiusTopRight { get; init; }
        public double RadiusBottomRight { get; init; }
        public double RadiusBottomLeft { get; init; }

        /// <summary>The value returned when a track has no keyframes.</summary>
        public static DeformSample Identity
            => new DeformSample(
                SkewX: 0,
                SkewY: 0,
                Pinch: 0,
                PinchRadius: 50,
                ScaleWidth: 100,
                ScaleHeight: 100,
                EdgeLeft: 100,
                EdgeRight: 100,
                EdgeTop: 100,
                EdgeBottom: 100,
                CurveTop: 0,
                CurveBottom: 0,
                CurveLeft: 0,
                CurveRight: 0,
                RadiusTopLeft: 0,
                RadiusTopRight: 0,
                RadiusBottomRight: 0,
                RadiusBottomLeft: 0);

        /// <summary>Captures the parameters stored on <paramref name="k"/> as a sample.</summary>
        public static DeformSample FromKeyframe(DeformKeyframe k)
            => new DeformSample(
                SkewX: k.SkewX,
                SkewY: k.SkewY,
                Pinch: k.Pinch,
                PinchRadius: k.PinchRadius,
                ScaleWidth: k.ScaleWidth,
                ScaleHeight: k.ScaleHeight,
                EdgeLeft: k.EdgeLeft,
                EdgeRight: k.EdgeRight,
                EdgeTop: k.EdgeTop,
                EdgeBottom: k.EdgeBottom,
                CurveTop: k.CurveTop,
                CurveBottom: k.CurveBottom,
                CurveLeft: k.CurveLeft,
                CurveRight: k.CurveRight,
                RadiusTopLeft: k.RadiusTopLeft,
                RadiusTopRight: k.RadiusTopRight,
                RadiusBottomRight: k.RadiusBottomRight,
                RadiusBottomLeft: k.RadiusBottomLeft);

        /// <summary>
        /// Produces text of the form "DeformSample { SkewX = 0, SkewY = 0, ... RadiusBottomLeft = 0
        /// }", with each parameter formatted by double.ToString under the current culture.
        /// </summary>
        public override string ToString()
        {
            var stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append("DeformSample");
            stringBuilder.Append(" { ");
            // PrintMembers always returns true, so the space before the closing brace is always
            // added.
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }

            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Appends each parameter as "Name = value" in constructor order, separated by ", " with
        /// none after the last one. The true result tells ToString that members were written.
        /// </summary>
        private bool PrintMembers(System.Text.StringBuilder stringBuilder)
        {
            stringBuilder.Append("SkewX");
            stringBuilder.Append(" = ");
            stringBuilder.Append((SkewX).ToString());
            stringBuilder.Append(", ");
            stringBuilder.Append("SkewY");
            stringBuilder.Append(" = ");
            stringBuilder.Append((SkewY).ToString());
            stringBuilder.Append(", ");
            stringBuilder.Append("Pinch");
            stringBuilder.Append(" = ");
            stringBuilder.Append((Pinch).ToString());
            stringBuilder.Append(", ");
            stringBuilder.Append("PinchRadius");
            stringBuilder.Append(" = ");
            stringBuilder.Append((PinchRadius).ToString());
            stringBuilder.Append(", ");
            stringBuilder.Append("ScaleWidth");
            stringBuilder.Append(" = ");
            stringBuilder.Append((ScaleWidth).ToString());
            stringBuilder.Append(", ");
            stringBuilder.Append("ScaleHeight");
            stringBuilder.Append(" = ");
            stringBuilder.Append((ScaleHeight).ToString());
            stringBuilder.Append(", ");
            stringBuilder.Append("EdgeLeft");
            stringBuilder.Append(" = ");
            stringBuilder.Append((EdgeLeft).ToString());
            stringBuilder.Append(", ");
            stringBuilder.Append("EdgeRight");
            stringBuilder.Append(" = ");
            stringBuilder.Append((EdgeRight).ToString());
            stringBuilder.Append(", ");
            stringBuilder.Append("EdgeTop");
            stringBuilder.Append(" = ");
            stringBuilder.Append((EdgeTop).ToString());
            stringBuilder.Append(", ");
            stringBuilder.Append("EdgeBottom");
            stringBuilder.Append(" = ");
            stringBuilder.Append((EdgeBottom).ToString());
            stringBuilder.Append(", ");
            stringBuilder.Append("CurveTop");
            stringBuilder.Append(" = ");
            stringBuilder.Append((CurveTop).ToString());
            stringBuilder.Append(", ");
            stringBuilder.Append("CurveBottom");
            stringBuilder.Append(" = ");
            stringBuilder.Append((CurveBottom).ToString());
            stringBuilder.Append(", ");
            stringBuilder.Append("CurveLeft");
            stringBuilder.Append(" = ");
            stringBuilder.Append((CurveLeft).ToString());
            stringBuilder.Append(", ");
            stringBuilder.Append("CurveRight");
            stringBuilder.Append(" = ");
            stringBuilder.Append((CurveRight).ToString());
            stringBuilder.Append(", ");
            stringBuilder.Append("RadiusTopLeft");
            stringBuilder.Append(" = ");
            stringBuilder.Append((RadiusTopLeft).ToString());
            stringBuilder.Append(", ");
            stringBuilder.Append("RadiusTopRight");
            stringBuilder.Append(" = ");
            stringBuilder.Append((RadiusTopRight).ToString());
            stringBuilder.Append(", ");
            stringBuilder.Append("RadiusBottomRight");
            stringBuilder.Append(" = ");
            stringBuilder.Append((RadiusBottomRight).ToString());
            stringBuilder.Append(", ");
            stringBuilder.Append("RadiusBottomLeft");
            stringBuilder.Append(" = ");
            stringBuilder.Append((RadiusBottomLeft).ToString());
            return true;
        }

        /// <summary>
        /// Delegates through == to Equals(DeformSample), so the comparison is exact on all eighteen
        /// parameters with no tolerance; values that differ only by rounding compare unequal.
        /// </summary>
        public static bool operator !=(DeformSample left, DeformSample right) => !(left == right);

        public static bool operator ==(DeformSample left, DeformSample right) => left.Equals(right);

        /// <summary>
        /// Folds the eighteen member hashes, in declaration order, into one value by repeated
        /// multiply-and-add with a fixed multiplier. Overflow wraps in the default unchecked
        /// context. It uses the same comparer as Equals, so equal samples give equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            return ((((((((((((((((EqualityComparer<double>.Default.GetHashCode(SkewX)
                * -1521134295 + EqualityComparer<double>.Default.GetHashCode(SkewY)) * -1521134295
                + EqualityComparer<double>.Default.GetHashCode(Pinch)) * -1521134295
                + EqualityComparer<double>.Default.GetHashCode(PinchRadius)) * -1521134295
                + EqualityComparer<double>.Default.GetHashCode(ScaleWidth)) * -1521134295
                + EqualityComparer<double>.Default.GetHashCode(ScaleHeight)) * -1521134295
                + EqualityComparer<double>.Default.GetHashCode(EdgeLeft)) * -1521134295
                + EqualityComparer<double>.Default.GetHashCode(EdgeRight)) * -1521134295
                + EqualityComparer<double>.Default.GetHashCode(EdgeTop)) * -1521134295
                + EqualityComparer<double>.Default.GetHashCode(EdgeBottom)) * -1521134295
                + EqualityComparer<double>.Default.GetHashCode(CurveTop)) * -1521134295
                + EqualityComparer<double>.Default.GetHashCode(CurveBottom)) * -1521134295
                + EqualityComparer<double>.Default.GetHashCode(CurveLeft)) * -1521134295
                + EqualityComparer<double>.Default.GetHashCode(CurveRight)) * -1521134295
                + EqualityComparer<double>.Default.GetHashCode(RadiusTopLeft)) * -1521134295
                + EqualityComparer<double>.Default.GetHashCode(RadiusTopRight)) * -1521134295
                + EqualityComparer<double>.Default.GetHashCode(RadiusBottomRight)) * -1521134295
                + EqualityComparer<double>.Default.GetHashCode(RadiusBottomLeft);
        }

        /// <summary>
        /// Only a boxed DeformSample can compare equal; any other object, including null, yields
        /// false.
        /// </summary>
        public override bool Equals(object obj) => obj is DeformSample && Equals((DeformSample)obj);
        public bool Equals(DeformSample other)
        {
            // EqualityComparer<double>.Default compares with double.Equals, so a NaN parameter
            // equals NaN here, unlike == on doubles, and 0.0 equals -0.0. All eighteen parameters
            // must match for the result to be true.
            return EqualityComparer<double>.Default.Equals(SkewX, other.SkewX) && EqualityComparer<double>.Default.Equals(SkewY, other.SkewY) && EqualityComparer<double>.Default.Equals(Pinch, other.Pinch) && EqualityComparer<double>.Default.Equals(PinchRadius, other.PinchRadius) && EqualityComparer<double>.Default.Equals(ScaleWidth, other.ScaleWidth) && EqualityComparer<double>.Default.Equals(ScaleHeight, other.ScaleHeight) && EqualityComparer<double>.Default.Equals(EdgeLeft, other.EdgeLeft) && EqualityComparer<double>.Default.Equals(EdgeRight, other.EdgeRight) && EqualityComparer<double>.Default.Equals(EdgeTop, other.EdgeTop) && EqualityComparer<double>.Default.Equals(EdgeBottom, other.EdgeBottom) && EqualityComparer<double>.Default.Equals(CurveTop, other.CurveTop) && EqualityComparer<double>.Default.Equals(CurveBottom, other.CurveBottom) && EqualityComparer<double>.Default.Equals(CurveLeft, other.CurveLeft) && EqualityComparer<double>.Default.Equals(CurveRight, other.CurveRight) && EqualityComparer<double>.Default.Equals(RadiusTopLeft, other.RadiusTopLeft) && EqualityComparer<double>.Default.Equals(RadiusTopRight, other.RadiusTopRight) && EqualityComparer<double>.Default.Equals(RadiusBottomRight, other.RadiusBottomRight) && EqualityComparer<double>.Default.Equals(RadiusBottomLeft, other.RadiusBottomLeft);
        }
        /// <summary>
        /// Enables positional deconstruction into eighteen variables in constructor order.
        /// </summary>
        public void Deconstruct(out double SkewX, out double SkewY, out double Pinch, out double PinchRadius, out double ScaleWidth, out double ScaleHeight, out double EdgeLeft, out double EdgeRight, out double EdgeTop, out double EdgeBottom, out double CurveTop, out double CurveBottom, out double CurveLeft, out double CurveRight, out double RadiusTopLeft, out double RadiusTopRight, out double RadiusBottomRight, out double RadiusBottomLeft)
        {
            SkewX = this.SkewX;
            SkewY = this.SkewY;
            Pinch = this.Pinch;
            PinchRadius = this.PinchRadius;
            ScaleWidth = this.ScaleWidth;
            ScaleHeight = this.ScaleHeight;
            EdgeLeft = this.EdgeLeft;
            EdgeRight = this.EdgeRight;
            EdgeTop = this.EdgeTop;
            EdgeBottom = this.EdgeBottom;
            CurveTop = this.CurveTop;
            CurveBottom = this.CurveBottom;
            CurveLeft = this.CurveLeft;
            CurveRight = this.CurveRight;
            RadiusTopLeft = this.RadiusTopLeft;
            RadiusTopRight = this.RadiusTopRight;
            RadiusBottomRight = this.RadiusBottomRight;
            RadiusBottomLeft = this.RadiusBottomLeft;
        }
    }

    /// <summary>
    /// A keyframed animation track of deformation parameters.
    /// <para>An empty track means "no deformation": the sample is identity. A track
    /// with exactly one keyframe has that deformation constant. Two or more make
    /// the parameters interpolate over time.</para>
    /// </summary>
    public class DeformKeyframeTrack : ObservableObject
    {
        /// <summary>Keyframes within this distance in time of an existing key are treated as the same key.</summary>
        public const double MergeTolerance = 0.02;

        /// <summary>
        /// Exposes the sorted collection itself. Callers may add or remove keys through it
        /// directly, and those changes still go through the time-ordered insert and
        /// OnKeyframesChanged.
        /// </summary>
        public ObservableCollection<DeformKeyframe> Keyframes => keyframes;
        /// <summary>
        /// Recomputed on each read; its change notification is raised from OnKeyframesChanged.
        /// </summary>
        public bool HasKeyframes => Keyframes.Count > 0;

        // True when two or more keyframes make the parameters change over time
        public bool IsAnimated => Keyframes.Count > 1;
        // The time the first keyframe is located at
        public double FirstKeyframeTime => Keyframes.Count > 0 ? Keyframes.Min(k => k.Time) : 0d;
        // The time the last keyframe is located at
        public double LastKeyframeTime => Keyframes.Count > 0 ? Keyframes.Max(k => k.Time) : 0d;
        // Whether this track is enabled
        public bool Enabled
        {
            get => enabled;
            // SetProperty raises PropertyChanged only when the value actually changes, so
            // reassigning the same value, as LoadFrom may do, is silent.
            set => SetProperty(ref enabled, value, "Enabled");
        }

        /// <summary>
        /// New tracks start enabled; Clone copies this flag and LoadFrom overwrites it.
        /// </summary>
        private bool enabled = true;
        /// <summary>
        /// Declared as the sorting subclass so that every Add or Insert, including those made by
        /// outside callers through Keyframes, lands in time order.
        /// </summary>
        private readonly ObservableCollection<DeformKeyframe> keyframes = new SortedKeyframeCollection();
        /// <summary>Guards against re-entering the sort while it rebuilds the collection.</summary>
        private bool isSorting;

        /// <summary>Places each inserted key at its time-ordered position before any listener is notified.</summary>
        private sealed class SortedKeyframeCollection : ObservableCollection<DeformKeyframe>
        {
            /// <summary>
            /// Uses the requested position only as a starting point. It walks left past keys later
            /// than the new one, then right past keys at or before its time, so keys with equal
            /// times keep insertion order with the newest last. Example: times [0, 1, 2] and Add at
            /// 1 start at index 3. The walk moves to 2 because 2 &gt; 1, stops because 1 is not
            /// &gt; 1, and inserts there, giving [0, 1, 1 (new), 2].
            /// </summary>
            protected override void InsertItem(int index, DeformKeyframe item)
            {
                while (index > 0 && this[index - 1].Time > item.Time)
                {
                    index--;
                }
                // Handles an Insert at an index that is too early: Insert(0, key at 5) over [1, 3]
                // walks right to index 2, giving [1, 3, 5].
                while (index < Count && this[index].Time <= item.Time)
                {
                    index++;
                }
                base.InsertItem(index, item);
            }
        }

        public DeformKeyframeTrack()
        {
            // Subscribed once for the track's lifetime, so every collection change, including
            // Clear, runs the reorder check and the property notifications.
            Keyframes.CollectionChanged += OnKeyframesChanged;
        }

        /// <summary>
        /// Reorders the list by time if any position differs from a stable sort of it. An example
        /// is a Move or an indexer replacement, because neither goes through InsertItem.
        /// </summary>
        private void SortKeyframes()
        {
            // Lists of zero or one key are trivially ordered. The guard also skips calls made
            // during a rebuild: Clear and each Add below raise CollectionChanged, which re-enters
            // this method through OnKeyframesChanged.
            if (isSorting || Keyframes.Count < 2)
            {
                return;
            }

            isSorting = true;
            try
            {
                // OrderBy is stable, so keys with equal times keep their current relative order
                // and do not count as out of place.
                var sorted = Keyframes.OrderBy(k => k.Time).ToList();
                for (int i = 0; i < sorted.Count; i++)
                {
                    // Compares by reference, so only a real position change triggers a rebuild; an
                    // already ordered list costs one pass and raises no events.
                    if (!ReferenceEquals(sorted[i], Keyframes[i]))
                    {
                        // Rebuilds by clearing and re-adding rather than moving items. Listeners
                        // see a Reset followed by one Add per key, and InsertItem places each
                        // re-added key by time again.
                        Keyframes.Clear();
                        foreach (var k in sorted)
                        {
                            Keyframes.Add(k);
                        }
                        // Stops after the first rebuild, since the whole list is then ordered; the
                        // finally block still clears the guard.
                        return;
                    }
                }
            }
            finally
            {
                // Runs on every exit, including an exception thrown by a listener during the
                // rebuild, so the flag cannot stay set and block later sorting.
                isSorting = false;
            }
        }

        /// <summary>The keyframe whose time is within <paramref name="tolerance"/> of <paramref name="time"/>, or null.</summary>
        public DeformKeyframe KeyframeNear(double time, double tolerance = MergeTolerance)
        {
            // Scans in list order and returns the first match, not the nearest one. With keys at
            // 1.00 and 1.03 and a query at 1.015, both lie within 0.02, and the key at 1.00 is
            // returned. The bound is inclusive.
            return Keyframes.FirstOrDefault(k => Math.Abs(k.Time - time) <= tolerance);
        }

        /// <summary>
        /// Adds a keyframe at <paramref name="time"/>, or overwrites the values of an
        /// existing keyframe within <see cref="MergeTolerance"/>.
        /// </summary>
        public DeformKeyframe AddOrUpdate(
            double time,
            double skewX,
            double skewY,
            double pinch,
            double pinchRadius,
            double scaleWidth,
            double scaleHeight,
            double edgeLeft,
            double edgeRight,
            double edgeTop,
            double edgeBottom,
            double curveTop,
            double curveBottom,
            double curveLeft,
            double curveRight,
            double radiusTopLeft,
            double radiusTopRight,
            double radiusBottomRight,
            double radiusBottomLeft,
            string easing = null)
        {
            // A merge match is updated in place and keeps its own time. Adding at 2.01 onto a key
            // at 2.00 leaves it at 2.00 and leaves the collection order untouched.
            var existing = KeyframeNear(time);
            if (existing != null)
            {
                existing.SkewX = skewX;
                existing.SkewY = skewY;
                existing.Pinch = pinch;
                existing.PinchRadius = pinchRadius;
                existing.ScaleWidth = scaleWidth;
                existing.ScaleHeight = scaleHeight;
                existing.EdgeLeft = edgeLeft;
                existing.EdgeRight = edgeRight;
                existing.EdgeTop = edgeTop;
                existing.EdgeBottom = edgeBottom;
                existing.CurveTop = curveTop;
                existing.CurveBottom = curveBottom;
                existing.CurveLeft = curveLeft;
                existing.CurveRight = curveRight;
                existing.RadiusTopLeft = radiusTopLeft;
                existing.RadiusTopRight = radiusTopRight;
                existing.RadiusBottomRight = radiusBottomRight;
                existing.RadiusBottomLeft = radiusBottomLeft;
                // Only a non-empty easing overrides, so null or "" keeps the key's current easing.
                if (!string.IsNullOrEmpty(easing))
                {
                    existing.Easing = easing;
                }
                // Returns the matched key itself, so the caller gets the live keyframe in both
                // branches.
                return existing;
            }

            // New keys never get a time below 0. When no easing is given, the first key of an
            // empty track gets the constant easing and each later key gets linear. An empty string
            // is not null, so it is passed on as given.
            var k = new DeformKeyframe
            {
                Time = Math.Max(0, time),
                Easing = easing ?? (Keyframes.Count > 0 ? MainViewModel.EasingLinear : MainViewModel.EasingConstant),
                SkewX = skewX,
                SkewY = skewY,
                Pinch = pinch,
                PinchRadius = pinchRadius,
                ScaleWidth = scaleWidth,
                ScaleHeight = scaleHeight,
                EdgeLeft = edgeLeft,
                EdgeRight = edgeRight,
                EdgeTop = edgeTop,
                EdgeBottom = edgeBottom,
                CurveTop = curveTop,
                CurveBottom = curveBottom,
                CurveLeft = curveLeft,
                CurveRight = curveRight,
                RadiusTopLeft = radiusTopLeft,
                RadiusTopRight = radiusTopRight,
                RadiusBottomRight = radiusBottomRight,
                RadiusBottomLeft = radiusBottomLeft
            };
            // The add places the key at its time position, so it may end up at any index.
            Keyframes.Add(k);
            // The returned key may sit at any index after the sorted insert.
            return k;
        }

        /// <summary>Removes the keyframe near <paramref name="time"/>. Returns false if there was none.</summary>
        public bool RemoveNear(double time, double tolerance = MergeTolerance)
        {
            // Removes only the first key within tolerance; a second key in the same window stays.
            var k = KeyframeNear(time, tolerance);
            if (k == null)
            {
                return false;
            }
            // Remove raises CollectionChanged, which refreshes the HasKeyframes, IsAnimated and
            // first/last time notifications.
            Keyframes.Remove(k);
            return true;
        }

        /// <summary>
        /// The deformation parameters at a playback time. Interpolates between the two
        /// keyframes surrounding <paramref name="time"/> using the earlier keyframe's easing,
        /// clamps to the first / last keyframe outside the animated range, and returns
        /// <see cref="DeformSample.Identity"/> when the track is empty.
        /// </summary>
        public DeformSample Sample(double time)
        {
            // Relies on Keyframes being ascending by time: it takes the first and last entries as
            // the range ends rather than searching for the minimum and maximum.
            int count = Keyframes.Count;
            if (count == 0)
            {
                // Identity sets the pinch radius to 50 and the scale and edge parameters to 100,
                // with all others at 0.
                return DeformSample.Identity;
            }
            if (count == 1)
            {
                // A single key holds its values at every time.
                return DeformSample.FromKeyframe(Keyframes[0]);
            }
            // Times at or before the first key, and at or after the last, hold that key's values
            // with no extrapolation.
            if (time <= Keyframes[0].Time)
            {
                return DeformSample.FromKeyframe(Keyframes[0]);
            }
            if (time >= Keyframes[count - 1].Time)
            {
                return DeformSample.FromKeyframe(Keyframes[count - 1]);
            }

            int i = 0;
            // Advances while the time lies beyond the next key, stopping at count - 2 so that b is
            // always a valid index. Example: keys at 0, 2, 5 and time 3. Since 3 > 2, i moves to
            // 1, and the limit stops it there, so a is the key at 2 and b the key at 5.
            for (i = 0; i < count - 2 && time > Keyframes[i + 1].Time; i++)
            {
                // Keep searching
            }
            var a = Keyframes[i];
            var b = Keyframes[i + 1];

            double span = b.Time - a.Time;
            // Continuing the example, t = (3 - 2) / 3 ≈ 0.333 before easing. Keys less than 0.0001
            // apart take b's values outright rather than dividing by a near-zero span.
            double t = span <= 0.0001 ? 1.0 : Math.Clamp((time - a.Time) / span, 0.0, 1.0);
            // The earlier key's easing shapes the whole segment up to the next key; the blends
            // below use the eased value as returned, with no further clamping.
            t = MainViewModel.EvaluateEasing(t, a.Easing);

            return new DeformSample(
                Lerp(a.SkewX, b.SkewX, t),
                Lerp(a.SkewY, b.SkewY, t),
                Lerp(a.Pinch, b.Pinch, t),
                Lerp(a.PinchRadius, b.PinchRadius, t),
                Lerp(a.ScaleWidth, b.ScaleWidth, t),
                Lerp(a.ScaleHeight, b.ScaleHeight, t),
                Lerp(a.EdgeLeft, b.EdgeLeft, t),
                Lerp(a.EdgeRight, b.EdgeRight, t),
                Lerp(a.EdgeTop, b.EdgeTop, t),
                Lerp(a.EdgeBottom, b.EdgeBottom, t),
                Lerp(a.CurveTop, b.CurveTop, t),
                Lerp(a.CurveBottom, b.CurveBottom, t),
                Lerp(a.CurveLeft, b.CurveLeft, t),
                Lerp(a.CurveRight, b.CurveRight, t),
                Lerp(a.RadiusTopLeft, b.RadiusTopLeft, t),
                Lerp(a.RadiusTopRight, b.RadiusTopRight, t),
                Lerp(a.RadiusBottomRight, b.RadiusBottomRight, t),
                Lerp(a.RadiusBottomLeft, b.RadiusBottomLeft, t));
        }

        /// <summary>
        /// Gives a at t = 0 and b at t = 1; values of t outside 0..1 extrapolate beyond the two
        /// keys.
        /// </summary>
        private static double Lerp(double a, double b, double t) => a + (b - a) * t;

        /// <summary>
        /// The copy gets its own collection and change handler, filled with each key's Clone()
        /// result in the same time order, so adding or removing keys on the copy leaves this
        /// track's collection as it was.
        /// </summary>
        public DeformKeyframeTrack Clone()
        {
            var track = new DeformKeyframeTrack { Enabled = Enabled };
            foreach (var k in Keyframes)
            {
                // Adding into the new track runs its own sorted insert and change handler.
                track.Keyframes.Add(k.Clone());
            }
            return track;
        }

        /// <summary>
        /// Returns clones of the keys in time order, in a plain list detached from the observable
        /// collection.
        /// </summary>
        public List<DeformKeyframe> ToList() => Keyframes.Select(k => k.Clone()).ToList();

        /// <summary>Snapshot as project-file records.</summary>
        public List<ProjectDeformKeyframe> ToProjectList()
            => Keyframes.Select(k => new ProjectDeformKeyframe
            {
                Time = k.Time,
                Easing = k.Easing,
                SkewX = k.SkewX,
                SkewY = k.SkewY,
                Pinch = k.Pinch,
                PinchRadius = k.PinchRadius,
                ScaleWidth = k.ScaleWidth,
                ScaleHeight = k.ScaleHeight,
                EdgeLeft = k.EdgeLeft,
                EdgeRight = k.EdgeRight,
                EdgeTop = k.EdgeTop,
                EdgeBottom = k.EdgeBottom,
                CurveTop = k.CurveTop,
                CurveBottom = k.CurveBottom,
                CurveLeft = k.CurveLeft,
                CurveRight = k.CurveRight,
                RadiusTopLeft = k.RadiusTopLeft,
                RadiusTopRight = k.RadiusTopRight,
                RadiusBottomRight = k.RadiusBottomRight,
                RadiusBottomLeft = k.RadiusBottomLeft
            }).ToList();

        /// <summary>
        /// Replaces the track's contents and enabled flag. A null source leaves the track empty,
        /// yet Enabled is still set.
        /// </summary>
        public void LoadFrom(IEnumerable<DeformKeyframe> source, bool enabled = true)
        {
            // Clear raises a Reset through OnKeyframesChanged before anything is added, so
            // listeners briefly see an empty track.
            Keyframes.Clear();
            Enabled = enabled;
            if (source != null)
            {
                foreach (var k in source)
                {
                    // Each add is placed by time, so the source need not be ordered.
                    Keyframes.Add(k.Clone());
                }
            }
        }

        /// <summary>
        /// Keeps the keyframes sorted by time and notifies the properties derived from them.
        /// </summary>
        private void OnKeyframesChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // Sorting runs before the notifications so listeners reading the derived values see
            // the reordered list. This handler also runs for each Clear and Add inside a rebuild,
            // so these four notifications fire at every step of one.
            SortKeyframes();
            OnPropertyChanged(nameof(HasKeyframes));
            OnPropertyChanged(nameof(IsAnimated));
            OnPropertyChanged(nameof(FirstKeyframeTime));
            OnPropertyChanged(nameof(LastKeyframeTime));
        }
    }
}
