/*
 * WPF binding converters that turn clip state on a timeline into visuals: margins for an edge
 * handle, stroked envelope paths for clip opacity and audio volume, visibility for handles and
 * animation markers, a selection border brush and spectrum bar heights. Each converter keeps no
 * state and reads its bound values by position, treating a missing or wrongly typed slot as a
 * default, so the order of bindings in the markup must match the indices used here. The two path
 * converters share one layout: time maps to X through pixels per second, the level maps to Y
 * inside the clip's height, and edge ramps are shrunk proportionally when they would not fit.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace WelvoVan.Converters
{
    /// <summary>
    /// Converts clip opacity (0.0-1.0) into a Margin for the edge handle. Fully opaque
    /// clips keep the handle on the baseline, nearly transparent clips shift it up the
    /// most, and everything in between shifts it by a small fixed amount.
    /// </summary>
    public class ClipOpacityToHandleMarginConverter : IMultiValueConverter, IValueConverter
    {
        /// <summary>
        /// Multi-value: the first value is the opacity.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // An empty array or a non-double first value counts as fully opaque, which yields a
            // zero margin.
            double opacity = values.Length > 0 && values[0] is double d ? d : 1.0;
            return MarginForOpacity(opacity);
        }

        /// <summary>
        /// Single-value fallback: plain opacity double.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed double is accepted; a float or a string falls through to the middle
            // offset below.
            if (value is double opacity)
            {
                return MarginForOpacity(opacity);
            }

            // Same offset as the in-between band of MarginForOpacity, so an unreadable value
            // places the handle as for partial opacity.
            return new Thickness(0, -4, 0, 0);
        }

        /// <summary>
        /// Three bands with fixed negative top margins: 1.0 gives 0, 0.5 gives -4, 0.03 gives -8.
        /// The thresholds leave slack near both ends so values just short of 1 or just above 0
        /// count as the extremes, and a NaN opacity fails both tests and lands in the middle band.
        /// </summary>
        private static Thickness MarginForOpacity(double opacity)
        {
            if (opacity >= 0.995)
            {
                return new Thickness(0, 0, 0, 0);
            }

            if (opacity <= 0.06)
            {
                return new Thickness(0, -8, 0, 0);
            }

            return new Thickness(0, -4, 0, 0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }

    /// <summary>
    /// Converts clip envelope values into a PathGeometry for the clip's opacity line.
    /// Overlapped edges use the overlap durations; otherwise the in/out animation
    /// durations shape the ramps.
    /// </summary>
    public class ClipEnvelopePathConverter : IMultiValueConverter
    {
        /// <summary>
        /// Multi-value: immutable clip layout plus live durations, edge geometry, and
        /// letter-animation blocking.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Slots 0 through 8 are required; slots 9 to 17 are optional and each is read only
            // when the array is long enough, so shorter bindings keep working.
            if (values.Length < 9)
            {
                return Geometry.Empty;
            }

            // A zero or negative duration gives no width to map onto, so no line is drawn.
            if (values[0] is not TimeSpan clipDuration || clipDuration <= TimeSpan.Zero)
            {
                return Geometry.Empty;
            }

            // Missing slots fall back to full opacity, zero-length ramps and no overlap, which
            // together lead to the empty early return further down.
            double opacity = values[1] is double opacityValue ? opacityValue : 1.0;
            TimeSpan inDuration = values[2] is TimeSpan inValue ? inValue : TimeSpan.Zero;
            TimeSpan outDuration = values[3] is TimeSpan outValue ? outValue : TimeSpan.Zero;
            Models.OverlapEdge overlapEdge = values[4] is Models.OverlapEdge edgeValue
                ? edgeValue
                : Models.OverlapEdge.None;
            TimeSpan leftDuration = values[5] is TimeSpan leftValue ? leftValue : TimeSpan.Zero;
            TimeSpan rightDuration = values[6] is TimeSpan rightValue ? rightValue : TimeSpan.Zero;
            // This slot sets the vertical extent: pathHeight below is derived from it with one
            // pixel kept free top and bottom, so a value of 2 or less leaves no room.
            if (values[7] is not double clipWidth || clipWidth <= 2)
            {
                return Geometry.Empty;
            }

            if (values[8] is not double pixelsPerSecond || pixelsPerSecond <= 0)
            {
                return Geometry.Empty;
            }

            // A true flag in slot 9 suppresses the whole line.
            if (values.Length > 9 && values[9] is bool teAnimationBlocksFade && teAnimationBlocksFade)
            {
                return Geometry.Empty;
            }

            // Slot 17 hides the line only when present and explicitly false; a missing or non-bool
            // value leaves it drawn.
            if (values.Length > 17 && values[17] is bool showsWave && !showsWave)
            {
                return Geometry.Empty;
            }

            // Horizontal extent in pixels, floored at 1; for example a 4 s clip at 50 px/s is 200
            // px wide.
            double pathWidth = Math.Max(1, clipDuration.TotalSeconds * pixelsPerSecond);
            double pathHeight = Math.Max(1, clipWidth - 2);
            double opacityClamped = Math.Clamp(opacity, 0, 1);
            // WPF Y grows downward, so full opacity puts the baseline near the top (Y = 1) and
            // zero opacity at the bottom. Example: height 40, opacity 0.75 gives Y = 0.25 * 40 + 1
            // = 11.
            double baselineY = (1.0 - opacityClamped) * pathHeight + 1.0;
            // Bottom of the drawable band; ramps start or end here to show the level rising from
            // or falling to nothing.
            double minBaselineY = pathHeight + 1.0;

            // Slots 10 to 12 and 15 to 16 hold animation type names; slots 13 and 14 are doubles
            // read later inside the drawing block.
            string? entryAnimationTypeNs =
                values.Length > 10 ? values[10] as string : null;
            string? entryAnimationTypeTe =
                values.Length > 11 ? values[11] as string : null;
            string? exitAnimationTypeNs =
                values.Length > 12 ? values[12] as string : null;
            string? overflowExitAnimationTypeNs =
                values.Length > 15 ? values[15] as string : null;
            string? overflowExitAnimationTypeTe =
                values.Length > 16 ? values[16] as string : null;
            // When no overflow type is bound for an edge, the exit type from slot 12 is used for
            // it instead.
            if (overflowExitAnimationTypeTe == null)
            {
                overflowExitAnimationTypeTe = exitAnimationTypeNs;
            }
            if (overflowExitAnimationTypeNs == null)
            {
                overflowExitAnimationTypeNs = exitAnimationTypeNs;
            }

            // An edge takes the overlap duration only when the overlap flag covers it, that
            // overlap has length, and the relevant type is not the None constant (any case); a
            // null type counts as not None here.
            bool clearIn = (overlapEdge & Models.OverlapEdge.Start) != 0
                && leftDuration > TimeSpan.Zero
                && !string.Equals(overflowExitAnimationTypeNs, FLAC.Core.NLE.AnimationTypes.None, StringComparison.OrdinalIgnoreCase);
            bool clearOut = (overlapEdge & Models.OverlapEdge.End) != 0
                && rightDuration > TimeSpan.Zero
                && !string.Equals(overflowExitAnimationTypeTe, FLAC.Core.NLE.AnimationTypes.None, StringComparison.OrdinalIgnoreCase);
            // Animation ramps likewise need a positive duration and a type other than None; null
            // types pass this test.
            bool textIn = inDuration > TimeSpan.Zero
                && !string.Equals(entryAnimationTypeNs, FLAC.Core.NLE.AnimationTypes.None, StringComparison.OrdinalIgnoreCase);
            bool textOut = outDuration > TimeSpan.Zero
                && !string.Equals(entryAnimationTypeTe, FLAC.Core.NLE.AnimationTypes.None, StringComparison.OrdinalIgnoreCase);

            // Overlap wins over the animation duration, and with neither the ramp is zero. Despite
            // the name the result is a pixel length, e.g. 0.5 s at 50 px/s gives 25.
            TimeSpan effectiveInDuration = clearIn
                ? leftDuration
                : textIn ? inDuration : TimeSpan.Zero;
            double inSeconds = Math.Max(
                0,
                effectiveInDuration.TotalSeconds * pixelsPerSecond);
            TimeSpan effectiveOutDuration = clearOut
                ? rightDuration
                : textOut ? outDuration : TimeSpan.Zero;
            double outSeconds = Math.Max(
                0,
                effectiveOutDuration.TotalSeconds * pixelsPerSecond);

            // StatusClears cancels a ramp when its type is set to anything other than None or the
            // two hard-cut types. The overflow checks apply only to an edge already chosen for
            // overlap, and also clear that flag so the mirrored line below is skipped.
            if (StatusClears(entryAnimationTypeNs))
            {
                inSeconds = 0;
                textIn = false;
            }
            if (StatusClears(entryAnimationTypeTe))
            {
                outSeconds = 0;
                textOut = false;
            }
            if (StatusClears(overflowExitAnimationTypeNs) && clearIn)
            {
                inSeconds = 0;
                clearIn = false;
            }
            if (StatusClears(overflowExitAnimationTypeTe) && clearOut)
            {
                outSeconds = 0;
                clearOut = false;
            }

            // Ramps that together exceed the path shrink by one shared factor, keeping their
            // ratio: width 100 with ramps 80 and 40 scales by 100/120, giving about 66.7 and 33.3.
            if (inSeconds + outSeconds > pathWidth)
            {
                double scale = pathWidth / (inSeconds + outSeconds);
                inSeconds *= scale;
                outSeconds *= scale;
            }

            // At full opacity with ramps of at most one pixel the line would sit on the top edge
            // with nothing to show, so no geometry is built.
            if (opacityClamped >= 0.995 && inSeconds <= 1 && outSeconds <= 1)
            {
                return Geometry.Empty;
            }

            // Figures are appended in order; each BeginFigure starts a segment that is not joined
            // to the previous one.
            StreamGeometry geometry = new();
            using (StreamGeometryContext context = geometry.Open())
            {
                // A ramp of one pixel or less is treated as absent, and the figure starts directly
                // on the baseline.
                if (inSeconds > 1)
                {
                    Point start = new(0, minBaselineY);
                    context.BeginFigure(start, isFilled: false, isClosed: false);
                    Point end = new(inSeconds, baselineY);
                    context.LineTo(end, isStroked: true, isSmoothJoin: false);
                }
                else
                {
                    Point start = new(0, baselineY);
                    context.BeginFigure(start, isFilled: false, isClosed: false);
                }

                // Where the outgoing ramp begins, clamped to the end of the incoming ramp so the
                // two never cross.
                double startOfOut = Math.Max(inSeconds, pathWidth - outSeconds);
                // X reached by the current figure so far; the flat segment is added only if it
                // moves forward from here.
                double lowerBaselineOffset = inSeconds > 1 ? inSeconds : 0;
                if (startOfOut > lowerBaselineOffset)
                {
                    Point baselineEnd = new(startOfOut, baselineY);
                    // At full opacity the flat part is added unstroked so only the ramps are
                    // visible.
                    context.LineTo(baselineEnd, isStroked: opacityClamped < 0.995, isSmoothJoin: true);
                }

                // Continues the same figure from the baseline end down to the bottom-right corner.
                if (outSeconds > 1)
                {
                    Point end = new(pathWidth, minBaselineY);
                    context.LineTo(end, isStroked: true, isSmoothJoin: false);
                }

                bool drawClearIn = clearIn;
                bool drawClearOut = clearOut;
                // Slots 13 and 14 set where the mirrored overlap ramps meet the clip edges; absent
                // values mean fully opaque, i.e. the top of the band.
                double textInOpacity = values.Length > 13 && values[13] is double textInValue
                    ? Math.Clamp(textInValue, 0, 1)
                    : 1.0;
                double textOutOpacity = values.Length > 14 && values[14] is double textOutValue
                    ? Math.Clamp(textOutValue, 0, 1)
                    : 1.0;

                // For an overlapped start, a second figure runs from the slot 13 level at the left
                // edge down to the bottom at the ramp end, crossing the main ramp.
                if (drawClearIn && inSeconds > 1)
                {
                    double textInBaselineY = (1.0 - textInOpacity) * pathHeight + 1.0;
                    context.BeginFigure(new Point(0, textInBaselineY), isFilled: false, isClosed: false);
                    context.LineTo(new Point(inSeconds, minBaselineY), isStroked: true, isSmoothJoin: false);
                }

                // The end edge mirrors this, rising from the bottom at the ramp start to the slot
                // 14 level at the right edge.
                if (drawClearOut && outSeconds > 1)
                {
                    double textOutBaselineY = (1.0 - textOutOpacity) * pathHeight + 1.0;
                    context.BeginFigure(new Point(pathWidth - outSeconds, minBaselineY), isFilled: false, isClosed: false);
                    context.LineTo(new Point(pathWidth, textOutBaselineY), isStroked: true, isSmoothJoin: false);
                }
            }

            // Freezing makes the geometry immutable, so WPF can share it without change tracking
            // and use it on other threads.
            geometry.Freeze();
            return geometry;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotImplementedException();

        /// <summary>
        /// True when the animation type is set and is none of the types that leave the edge ramp in place.
        /// </summary>
        private static bool StatusClears(string? animationType)
            => !string.IsNullOrWhiteSpace(animationType)
               && !animationType.Equals(FLAC.Core.NLE.AnimationTypes.None, StringComparison.OrdinalIgnoreCase)
               && !animationType.Equals(FLAC.Core.NLE.AnimationTypes.HardCutAudio, StringComparison.OrdinalIgnoreCase)
               && !animationType.Equals(FLAC.Core.NLE.AnimationTypes.HardCutVideo, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Visibility converter for clip audio volume envelope.
    /// Shows only when the volume envelope exists and the clip is neither an image nor a video's audio.
    /// </summary>
    public class AudioVolumeEnvelopeVisibilityConverter : IMultiValueConverter
    {
        /// <summary>
        /// Multi-value: (AudioVolumeEnvelope, IsImageClip, IsVideoAudio)
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Each slot must be an explicit true to count; missing or non-bool values count as
            // false, so the envelope stays hidden by default.
            bool hasEnvelope = values.Length > 0 && values[0] is bool envVal && envVal;
            bool isImage = values.Length > 1 && values[1] is bool imgVal && imgVal;
            bool isVideoAudio = values.Length > 2 && values[2] is bool vidVal && vidVal;

            // Hide for image clips and video audio even if data exists
            if (hasEnvelope && !isImage && !isVideoAudio)
                return Visibility.Visible;

            return Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }

    /// <summary>
    /// Converts clip audio volume envelope into a PathGeometry.
    /// See <see cref="ClipEnvelopePathConverter"/> for the general structure.
    /// </summary>
    public class ClipAudioVolumeEnvelopeConverter : IMultiValueConverter
    {
        /// <summary>
        /// Multi-value: immutable layout, animated durations, animated edge geometry.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Slots 0 to 8 follow the same layout as ClipEnvelopePathConverter; slots 9 to 11 are
            // the show, video-audio and waveform flags.
            if (values.Length < 9)
            {
                return Geometry.Empty;
            }

            // Only draw when the envelope line is enabled for this clip
            if (!(values.Length > 9 && values[9] is bool showEnvelope && showEnvelope))
            {
                return Geometry.Empty;
            }

            // If it's a video's audio track, hide the manual envelope line (audio fade is driven by effects)
            if (values.Length > 10 && values[10] is bool isVideoAudio && isVideoAudio)
            {
                return Geometry.Empty;
            }

            // If it's the waveform placeholder, hide the manual envelope line
            if (values.Length > 11 && values[11] is bool isWaveform && isWaveform)
            {
                return Geometry.Empty;
            }

            if (values[0] is not TimeSpan clipDuration || clipDuration <= TimeSpan.Zero)
            {
                return Geometry.Empty;
            }

            // Volume is clamped here, so baselineY below always lies between 1 and pathHeight + 1.
            double volume = values[1] is double d ? Math.Clamp(d, 0, 1) : 1.0;
            TimeSpan inDuration = values[2] is TimeSpan inVal ? inVal : TimeSpan.Zero;
            TimeSpan outDuration = values[3] is TimeSpan outVal ? outVal : TimeSpan.Zero;
            Models.OverlapEdge overlapEdge = values[4] is Models.OverlapEdge edgeValue
                ? edgeValue
                : Models.OverlapEdge.None;
            TimeSpan leftDuration = values[5] is TimeSpan lVal ? lVal : TimeSpan.Zero;
            TimeSpan rightDuration = values[6] is TimeSpan rVal ? rVal : TimeSpan.Zero;
            if (values[7] is not double clipWidth || clipWidth <= 2)
            {
                return Geometry.Empty;
            }

            if (values[8] is not double pixelsPerSecond || pixelsPerSecond <= 0)
            {
                return Geometry.Empty;
            }

            double pathWidth = Math.Max(1, clipDuration.TotalSeconds * pixelsPerSecond);
            double pathHeight = Math.Max(1, clipWidth - 2);
            double baselineY = (1.0 - volume) * pathHeight + 1.0;
            double minBaselineY = pathHeight + 1.0;

            // Unlike the opacity path, overlap alone picks the duration here; no animation type is
            // consulted, and without overlap the plain in and out durations are used.
            bool clearIn = (overlapEdge & Models.OverlapEdge.Start) != 0
                && leftDuration > TimeSpan.Zero;
            bool clearOut = (overlapEdge & Models.OverlapEdge.End) != 0
                && rightDuration > TimeSpan.Zero;
            TimeSpan effectiveInDuration = clearIn ? leftDuration : inDuration;
            TimeSpan effectiveOutDuration = clearOut ? rightDuration : outDuration;
            double inSeconds = Math.Max(
                0,
                effectiveInDuration.TotalSeconds * pixelsPerSecond);
            double outSeconds = Math.Max(
                0,
                effectiveOutDuration.TotalSeconds * pixelsPerSecond);

            // Same proportional shrink as the opacity path, so in plus out never exceeds pathWidth
            // afterwards.
            if (inSeconds + outSeconds > pathWidth)
            {
                double scale = pathWidth / (inSeconds + outSeconds);
                inSeconds *= scale;
                outSeconds *= scale;
            }

            if (volume >= 0.995 && inSeconds <= 1 && outSeconds <= 1)
            {
                return Geometry.Empty;
            }
            // A silent clip with no ramps is also skipped, since its line would lie on the bottom
            // edge.
            if (volume <= 0.005 && inSeconds <= 1 && outSeconds <= 1)
            {
                return Geometry.Empty;
            }

            StreamGeometry geometry = new();
            using (StreamGeometryContext context = geometry.Open())
            {
                // Main audio envelope
                if (inSeconds > 1)
                {
                    context.BeginFigure(new Point(0, minBaselineY), isFilled: false, isClosed: false);
                    context.LineTo(new Point(inSeconds, baselineY), isStroked: true, isSmoothJoin: false);
                }
                else
                {
                    context.BeginFigure(new Point(0, baselineY), isFilled: false, isClosed: false);
                }

                // The flat baseline is stroked even at full volume, unlike the opacity path.
                double startOfOut = Math.Max(inSeconds, pathWidth - outSeconds);
                double currentX = inSeconds > 1 ? inSeconds : 0;
                if (startOfOut > currentX)
                {
                    context.LineTo(new Point(startOfOut, baselineY), isStroked: true, isSmoothJoin: true);
                }

                if (outSeconds > 1)
                {
                    // The out ramp starts its own figure; because in plus out never exceeds
                    // pathWidth after scaling, this X equals startOfOut and the ramp meets the
                    // flat segment.
                    context.BeginFigure(new Point(pathWidth - outSeconds, baselineY), isFilled: false, isClosed: false);
                    context.LineTo(new Point(pathWidth, minBaselineY), isStroked: true, isSmoothJoin: false);
                }

                // Mirrored ramp for an overlapped start edge
                if (clearIn && inSeconds > 1)
                {
                    // Mirrored ramps reuse the main volume level rather than separate edge levels
                    // as in the opacity path.
                    context.BeginFigure(new Point(0, baselineY), isFilled: false, isClosed: false);
                    context.LineTo(new Point(inSeconds, minBaselineY), isStroked: true, isSmoothJoin: false);
                }

                // Mirrored ramp for an overlapped end edge
                if (clearOut && outSeconds > 1)
                {
                    context.BeginFigure(new Point(pathWidth - outSeconds, minBaselineY), isFilled: false, isClosed: false);
                    context.LineTo(new Point(pathWidth, baselineY), isStroked: true, isSmoothJoin: false);
                }
            }

            geometry.Freeze();
            return geometry;
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }

    /// <summary>
    /// Decides whether the fade handle on one clip edge is shown; slot 0 is not read.
    /// </summary>
    public class FadeHandleVisibilityConverter : IMultiValueConverter
    {
        /// <summary>
        /// Parameter: "Start" for LeftHandle, "End" for RightHandle.
        /// Shows only when that edge is NOT covered by an overlap.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The slot 1 flag and the slot 3 waveform flag hide either handle before any edge is
            // checked.
            if (values.Length > 1 && values[1] is bool isTextAnim && isTextAnim)
            {
                return Visibility.Collapsed;
            }

            if (values.Length > 3 && values[3] is bool isWaveform && isWaveform)
            {
                return Visibility.Collapsed;
            }

            // Without a readable overlap value in slot 2 the handle stays visible.
            if (values.Length > 2 && values[2] is Models.OverlapEdge edge)
            {
                // Any parameter other than the exact string End, including null, is treated as the
                // start edge.
                string edgeName = parameter as string ?? string.Empty;
                bool covered = edgeName == "End"
                    ? (edge & Models.OverlapEdge.End) != 0
                    : (edge & Models.OverlapEdge.Start) != 0;
                if (covered) return Visibility.Collapsed;
            }

            return Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }

    public class OpacityHandleVisibilityConverter : IMultiValueConverter
    {
        /// <summary>
        /// Shows the opacity handle only when it is enabled and the clip is neither an
        /// image nor a waveform, and hides it when the left and right overlap zones
        /// leave less than 20 pixels of the clip free.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The enabled flag must be an explicit true; anything else hides the handle before
            // other checks.
            if (!(values.Length > 0 && values[0] is bool isEnabled && isEnabled))
            {
                return Visibility.Collapsed;
            }

            if (values.Length > 1 && values[1] is bool isImage && isImage)
            {
                return Visibility.Collapsed;
            }

            if (values.Length > 6 && values[6] is bool isWaveform && isWaveform)
            {
                return Visibility.Collapsed;
            }

            // All four size slots must be present with the right types and a positive rate;
            // otherwise the free-space check is skipped and the handle stays visible.
            if (values.Length > 5
                && values[2] is TimeSpan leftDuration
                && values[3] is TimeSpan rightDuration
                && values[4] is TimeSpan currentWidth
                && values[5] is double pixelsPerSecond
                && pixelsPerSecond > 0)
            {
                double overlapPx = (leftDuration.TotalSeconds + rightDuration.TotalSeconds) * pixelsPerSecond;
                double clipWidthPx = currentWidth.TotalSeconds * pixelsPerSecond;
                // Example at 50 px/s: 1 s plus 1 s of overlap is 100 px; a 4 s clip (200 px)
                // leaves room, while a 2.3 s clip (115 px) gives 100 >= 95 and hides the handle.
                if (overlapPx >= clipWidthPx - 20)
                {
                    return Visibility.Collapsed;
                }
            }

            return Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }

    public class BoolToSelectionBrushConverter : System.Windows.Data.IValueConverter
    {
        // Fallbacks used when the theme brushes cannot be found.
        private static readonly SolidColorBrush LightSelectedFallback = new(Color.FromRgb(0xFF, 0xFF, 0xFF));
        private static readonly SolidColorBrush LightUnselectedFallback = new(Color.FromRgb(0x44, 0x44, 0x44));

        /// <summary>
        /// Freezing the shared static fallbacks makes them immutable, so the same instance can be
        /// returned to every binding.
        /// </summary>
        static BoolToSelectionBrushConverter()
        {
            LightSelectedFallback.Freeze();
            LightUnselectedFallback.Freeze();
        }

        /// <summary>
        /// Resolves the theme's selected or default border brush for the given
        /// selection state. The lookup runs on every Convert pass, so a later
        /// theme change is picked up the next time the binding re-evaluates.
        /// The SolidColorBrush fallbacks keep this from returning null when the
        /// brush is absent.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-bool value counts as unselected.
            bool isSelected = value is bool b && b;
            if (isSelected)
            {
                // With no Application, or a resource that is missing or not a Brush, the as-cast
                // yields null and the fallback is returned.
                return Application.Current?.TryFindResource(WelvoVan.Resources.ThemeColorKeys.BorderSelectedBrush)
                       as Brush ?? LightSelectedFallback;
            }

            return Application.Current?.TryFindResource(WelvoVan.Resources.ThemeColorKeys.BorderDefaultBrush)
                   as Brush ?? LightUnselectedFallback;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }

    /// <summary>
    /// Visibility converter for clip end-of-clip animations.
    /// Shows only when HasAnimationExit is true AND EndVisibleFrac is less than ~100%
    /// (i.e., the animation actually ends somewhere in the middle of the clip).
    /// </summary>
    public class AnimationEndVisibilityConverter : IMultiValueConverter
    {
        /// <summary>
        /// Multi-value: (HasAnimationExit, EndVisibleFrac)
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            bool hasExit = values.Length > 0 && values[0] is bool exitVal && exitVal;
            // A missing fraction defaults to 100, which fails the < 99.5 test, so the marker stays
            // hidden.
            double endFrac = values.Length > 1 && values[1] is double endVal ? endVal : 100.0;

            if (hasExit && endFrac < 99.5)
                return Visibility.Visible;

            return Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }

    /// <summary>
    /// Visibility converter for clip start-of-clip animations (exit can occur at start).
    /// Shows only when HasAnimationExit is true, an exit animation type is set, and EndVisibleFrac is between 0.5 and 99.5 (exclusive).
    /// </summary>
    public class AnimationExitStartVisibilityConverter : IMultiValueConverter
    {
        /// <summary>
        /// Multi-value: (HasAnimationExit, EndVisibleFrac, ExitAnimationType)
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            bool hasExit = values.Length > 0 && values[0] is bool exitVal && exitVal;
            // Here the default is 75, inside the visible window, so with a set exit type a missing
            // fraction still shows the marker.
            double endFrac = values.Length > 1 && values[1] is double endVal ? endVal : 75.0;
            string? exitType = values.Length > 2 ? values[2] as string : null;

            // Null, blank or the None constant in any case count as unset.
            bool typeIsSet = !string.IsNullOrWhiteSpace(exitType) && !exitType.Equals(FLAC.Core.NLE.AnimationTypes.None, StringComparison.OrdinalIgnoreCase);
            // Both bounds are exclusive: a fraction of exactly 0.5 or 99.5 hides the marker.
            if (hasExit && typeIsSet && endFrac > 0.5 && endFrac < 99.5)
                return Visibility.Visible;

            return Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }

    /// <summary>
    /// Linearly maps a normalized spectrum magnitude (0..1) into a bar height in pixels, for the
    /// spectrum view's bar template. Takes the maximum height as ConverterParameter (a plain string,
    /// since XAML converter parameters are strings here).
    /// </summary>
    public class LevelToHeightConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Accepts a boxed double or float; anything else is 0. Clamping to 0..1 keeps a level
            // outside that range from giving a negative or oversized bar.
            double level = value is double d ? d : (value is float f ? f : 0d);
            if (level < 0) level = 0;
            if (level > 1) level = 1;

            // Default maximum when no parameter parses; a level of 0.5 gives 7 px here, or 10 px
            // with parameter 20.
            double maxHeight = 14d;
            // Invariant culture reads the parameter with a dot decimal whatever the UI culture;
            // NumberStyles.Any also allows signs and thousands separators.
            if (parameter is string p && double.TryParse(p, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double mh))
            {
                maxHeight = mh;
            }

            return level * maxHeight;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
