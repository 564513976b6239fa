/*
 * Turns a clip's timing, zoom and peak array, passed by position through a multi-binding, into a
 * frozen StreamGeometry of vertical bars centred on the lane. Convert first reads the inputs and
 * returns Geometry.Empty when they are missing or degenerate. It then works out the peak rate and
 * speed, and narrows drawing to a window around the viewport when the last three values are given.
 * Finally it walks that window in pixel steps, maps each step to a range of source time, takes the
 * largest peak in that range and draws one bar per step.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace WelvoVan.Converters;

/// <summary>
/// Draws audio peak data as vertical bars for the audio bar.
/// Values: [0] clip duration (TimeSpan), [1] pixelsPerSecond (double), [2] source start (TimeSpan),
/// [3] peaks float[] (lane height when only four values are given), [4] lane height, [5] zoom fraction,
/// [6] peaks per second (int), [7] source duration (TimeSpan), [8] speed multiplier,
/// [9] clip start on the timeline (TimeSpan), [10] viewport offset (px), [11] viewport width (px).
/// </summary>
public sealed class AudioWaveformToPathConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Fewer than four values cannot supply the duration, the scale, the source start and a
        // peak-or-height slot, so nothing is drawn.
        if (values.Length < 4)
            return Geometry.Empty;

        if (values[0] is not TimeSpan duration || values[1] is not double pixelsPerSecond
            || values[2] is not TimeSpan sourceStart)
            return Geometry.Empty;

        float[]? peaks = null;
        double laneHeight = 40d;
        double zoom = 1.0;
        // The value count picks the layout. With a double zoom at index 5, peaks and height come
        // from indices 3 and 4. With five values, zoom stays 1. With four values, index 3 is only
        // a height and peaks stays null, so the check below returns Empty.
        if (values.Length >= 6 && values[5] is double zoomValue)
        {
            peaks = values[3] as float[];
            if (values[4] is double height6)
                laneHeight = height6;
            zoom = Math.Clamp(zoomValue, 0d, 1d);
        }
        else if (values.Length >= 5)
        {
            peaks = values[3] as float[];
            if (values[4] is double height5)
                laneHeight = height5;
        }
        else if (values[3] is double height4)
        {
            laneHeight = height4;
        }

        // Zoom scales the lane height; for example, a 40px lane at zoom 0.5 gives 20px, and any
        // result of 4px or less is treated as too small to draw.
        double maxHeight = laneHeight * zoom;

        if (pixelsPerSecond <= 0 || maxHeight <= 4 || duration.TotalSeconds <= 0
            || peaks == null || peaks.Length == 0)
        {
            return Geometry.Empty;
        }

        double clipWidth = Math.Max(2, duration.TotalSeconds * pixelsPerSecond);

        // The peak rate defaults to 250 per second. A positive int at index 6 overrides it;
        // otherwise the rate is derived from the source duration at index 7.
        double peaksPerSecond = 250;
        if (values.Length >= 7 && values[6] is int rate && rate > 0)
            peaksPerSecond = rate;
        else if (values.Length >= 8 && values[7] is TimeSpan sourceDuration && sourceDuration.TotalSeconds > 0)
        {
            peaksPerSecond = peaks.Length / sourceDuration.TotalSeconds;
            // When the array length is a multiple of four and the derived rate is at most 1000,
            // entries are read as groups of four and the rate is divided by 4; for example, 40000
            // floats over 100s gives 400, then 100 groups per second.
            if (peaks.Length % 4 == 0 && peaksPerSecond <= 1000)
                peaksPerSecond /= 4;
        }

        // Speeds within 0.01 of zero are treated as 1. Negative speeds pass through, and the index
        // swap below handles them.
        double speed = values.Length >= 9 && values[8] is double speedValue && Math.Abs(speedValue) > 0.01
            ? speedValue
            : 1.0;

        double sourceStartSeconds = sourceStart.TotalSeconds;
        double durationSeconds = duration.TotalSeconds;
        double centerY = maxHeight * 0.5;
        // Bars use at most 85% of the half height, which leaves a margin above and below.
        double maxAmplitude = centerY * 0.85;

        // Only the part of the clip around the visible viewport is drawn
        double visibleStart = 0;
        double visibleEnd = clipWidth;
        if (values.Length >= 12
            && values[9] is TimeSpan clipStart
            && values[10] is double viewportOffset
            && values[11] is double viewportWidth
            && viewportWidth > 50)
        {
            double clipLeft = clipStart.TotalSeconds * pixelsPerSecond;
            double clipRight = clipLeft + clipWidth;
            // The window extends 400px past each viewport edge, clamped at 0 on the left; a clip
            // lying entirely outside it returns Empty.
            double windowLeft = Math.Max(0, viewportOffset - 400);
            double windowRight = viewportOffset + viewportWidth + 400;
            if (clipRight < windowLeft || clipLeft > windowRight)
                return Geometry.Empty;

            // Window edges become clip-local pixels; for example, a clip starting at 1000px with a
            // window of 600 to 2200 gives 0 to 1200, capped at clipWidth.
            visibleStart = Math.Max(0, windowLeft - clipLeft);
            visibleEnd = Math.Min(clipWidth, windowRight - clipLeft);
            if (visibleEnd <= visibleStart)
                return Geometry.Empty;
        }

        double visibleWidth = visibleEnd - visibleStart;
        if (visibleWidth <= 0)
            return Geometry.Empty;

        // Bar spacing starts at 2.8px and grows by 0.35px per doubling of scale above 60 px/s, up
        // to 4.2; for example, 240 px/s gives 2.8 + 2 × 0.35 = 3.5. Dividing the width by 2500
        // also limits a wide range to about 2500 bars.
        double minStep = 2.8;
        if (pixelsPerSecond > 60)
            minStep = Math.Min(4.2, 2.8 + Math.Log2(pixelsPerSecond / 60) * 0.35);
        double step = Math.Max(minStep, visibleWidth / 2500);

        // Snap the drawn range to the step lattice
        if (visibleStart > 0)
            visibleStart = Math.Floor(visibleStart / step) * step;
        // Rounding the end up to a whole step keeps a final bar, while clamping to clipWidth stops
        // it from passing the clip's right edge.
        visibleEnd = Math.Min(clipWidth, Math.Ceiling(visibleEnd / step) * step);

        // This is the same grouping test as above, and it also applies to an explicit or default
        // rate; in grouped mode, only the fourth float of each group is read as the peak.
        bool packedPeaks = peaks.Length % 4 == 0 && peaksPerSecond <= 1000;

        var pathGeo = new StreamGeometry();
        using (StreamGeometryContext ctx = pathGeo.Open())
        {
            double x = visibleStart;
            // The loop includes x equal to visibleEnd, and px is clamped so that the last bar sits
            // on the clip edge.
            while (x <= visibleEnd)
            {
                double px = Math.Min(x, clipWidth);
                // Each bar covers the clip time from px to px + step, scaled by speed and offset
                // by the source start, then multiplied by the peak rate to give array indices. A
                // reverse speed yields descending indices, which is why they are swapped.
                double clipTime0 = px / clipWidth * durationSeconds;
                double clipTime1 = Math.Min(px + step, clipWidth) / clipWidth * durationSeconds;
                double sourceTime0 = sourceStartSeconds + clipTime0 * speed;
                double sourceTime1 = sourceStartSeconds + clipTime1 * speed;
                int index0 = (int)(sourceTime0 * peaksPerSecond);
                int index1 = (int)(sourceTime1 * peaksPerSecond);
                if (index0 > index1)
                    (index0, index1) = (index1, index0);

                float peak = 0f;
                if (packedPeaks)
                {
                    int count = peaks.Length / 4;
                    // Indices are clamped to the group count, so times before or after the data
                    // reuse the first or last group.
                    int first = Math.Clamp(index0, 0, count - 1);
                    int last = Math.Clamp(index1, 0, count - 1);
                    for (int i = first; i <= last; i++)
                    {
                        float value = peaks[i * 4 + 3];
                        if (value > peak)
                            peak = value;
                    }
                }
                else
                {
                    // Flat mode widens the range to at least 6 entries on either side of its
                    // midpoint and compares absolute values.
                    int mid = (index0 + index1) / 2;
                    int lo = Math.Clamp(Math.Min(index0, mid - 6), 0, peaks.Length - 1);
                    int hi = Math.Clamp(Math.Max(index1, mid + 6), 0, peaks.Length - 1);
                    int span = hi - lo;
                    if (span <= 512)
                    {
                        for (int i = lo; i <= hi; i++)
                        {
                            float value = Math.Abs(peaks[i]);
                            if (value > peak)
                                peak = value;
                        }
                    }
                    else
                    {
                        // Ranges longer than 512 entries are sampled with a stride; for example, a
                        // span of 2048 reads every 4th entry and skips the entries in between.
                        int stride = Math.Max(1, span / 512);
                        for (int i = lo; i <= hi; i += stride)
                        {
                            float value = Math.Abs(peaks[i]);
                            if (value > peak)
                                peak = value;
                        }
                    }
                }

                // Peaks are clamped to 0..1, and each bar reaches at least 1px above and below the
                // centre, so silence still shows a 2px line.
                peak = Math.Clamp(peak, 0f, 1f);
                double half = Math.Clamp(peak * maxAmplitude, 1, maxAmplitude);
                // Each bar is a separate open, unfilled figure holding one stroked vertical line.
                ctx.BeginFigure(new Point(px, centerY - half), false, false);
                ctx.LineTo(new Point(px, centerY + half), true, false);
                x += step;
            }
        }

        // Freezing makes the geometry read-only and usable from threads other than the one that
        // created it.
        pathGeo.Freeze();
        return pathGeo;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
