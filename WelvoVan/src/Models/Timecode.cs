using System;

namespace WelvoVan.Models;

/// <summary>
/// Time to timecode conversions that follow the project's frame rate.
///
/// <para>Drop-frame NTSC rates (29.97 and 59.94) skip named frame numbers so the
/// timecode stays close to wall-clock time.</para>
/// </summary>
public static class Timecode
{
    public readonly struct Rate
    {
        public int NominalFps { get; init; }
        public int DropFrames { get; init; }
        public int Numerator { get; init; }
        public int Denominator { get; init; }

        public double ExactFps => Denominator > 0
            ? (double)Numerator / Denominator
            : NominalFps;

        public bool IsDropFrame => DropFrames > 0;
    }

    /// <summary>
    /// The frame rate used for timecode conversion when none is given. Defaults to 25 fps.
    /// </summary>
    public static double DefaultFps { get; set; } = 25;

    public static Rate DescribeRate(double fps)
    {
        if (fps <= 0)
            fps = DefaultFps > 0 ? DefaultFps : 25;

        // Within 0.02 of 30000/1001 is treated as 29.97 drop-frame, dropping 2 frame numbers per
        // minute; 29.97 itself is 0.00003 away.
        if (Math.Abs(fps - (30.0 * 1000.0 / 1001.0)) < 0.02)
            return new Rate { NominalFps = 30, DropFrames = 2, Numerator = 30000, Denominator = 1001 };
        if (Math.Abs(fps - (60.0 * 1000.0 / 1001.0)) < 0.02)
            return new Rate { NominalFps = 60, DropFrames = 4, Numerator = 60000, Denominator = 1001 };
        // 23.976 has a 1001 denominator but no drop frames, so its timecode drifts from wall-clock
        // time.
        if (Math.Abs(fps - (24.0 * 1000.0 / 1001.0)) < 0.02)
            return new Rate { NominalFps = 24, DropFrames = 0, Numerator = 24000, Denominator = 1001 };

        var nominal = (int)Math.Round(fps);
        // Rates rounding below 1, e.g. 0.3, fall back to 25 fps.
        return nominal >= 1
            ? new Rate { NominalFps = nominal, DropFrames = 0, Numerator = nominal, Denominator = 1 }
            : new Rate { NominalFps = 25, DropFrames = 0, Numerator = 25, Denominator = 1 };
    }

    /// <summary>Convert a time to a frame-rate-aware HH:MM:SS:FF timecode string.</summary>
    public static string FromTimeSpan(TimeSpan time, double fps = -1)
    {
        if (fps <= 0)
            fps = DefaultFps > 0 ? DefaultFps : 25;
        if (time < TimeSpan.Zero)
            time = TimeSpan.Zero;

        var rate = DescribeRate(fps);
        // Frames are counted at the exact rate but labelled at the nominal rate; 60 s at 29.97
        // gives round(1798.2) = 1798 frames.
        long displayFrames = (long)Math.Round(time.TotalSeconds * rate.ExactFps);
        // Kept as a guard even though time was already clamped to zero.
        if (displayFrames < 0)
            displayFrames = 0;

        long frames = rate.IsDropFrame
            ? DisplayFramesToDropFrameTimecodeFrames(displayFrames, rate)
            : displayFrames;
        int framesPerSecond = rate.NominalFps;
        long frameNumber = frames % framesPerSecond;
        long totalSeconds = frames / framesPerSecond;
        long secondNumber = totalSeconds % 60;
        long totalMinutes = totalSeconds / 60;
        long minuteNumber = totalMinutes % 60;
        long hourNumber = totalMinutes / 60;
        return $"{hourNumber:00}:{minuteNumber:00}:{secondNumber:00}:{frameNumber:00}";
    }

    /// <summary>
    /// Converts a contiguous frame count at <paramref name="rate"/> into the drop-frame
    /// timecode frame number: frame numbers 0..DropFrames-1 are skipped at the start of
    /// every minute except each tenth minute. No-op for non-drop-frame rates.
    /// </summary>
    private static long DisplayFramesToDropFrameTimecodeFrames(long displayFrames, Rate rate)
    {
        int framesPerSecond = rate.NominalFps;
        int dropFrames = rate.DropFrames;
        if (framesPerSecond <= 0 || dropFrames <= 0)
            return displayFrames;

        long framesPerMinute = framesPerSecond * 60L;
        // At 29.97: 1800 * 10 - 2 * 9 = 17982 real frames per ten minutes, because nine of the ten
        // minutes drop 2 numbers.
        long framesPerTenMinutes = framesPerMinute * 10 - dropFrames * 9L;
        long framesPerDroppingMinute = framesPerMinute - dropFrames;
        if (framesPerTenMinutes <= 0 || framesPerDroppingMinute <= 0)
            return displayFrames;

        long tenMinuteBlocks = displayFrames / framesPerTenMinutes;
        long frameInBlock = displayFrames % framesPerTenMinutes;
        long frameInMinute;

        // The first minute of each ten-minute block keeps all its frame numbers.
        if (frameInBlock < framesPerMinute)
        {
            frameInMinute = frameInBlock;
        }
        else
        {
            long afterFirstMinute = frameInBlock - framesPerMinute;
            long droppedMinutes = 1 + afterFirstMinute / framesPerDroppingMinute;
            long frameInDroppingMinute = afterFirstMinute % framesPerDroppingMinute;
            // Adds back the numbers skipped so far. Example: display frame 1800 gives
            // afterFirstMinute 0, one dropped minute, so 1800 + 2 = 1802, shown as 00:01:00:02.
            frameInMinute = framesPerMinute * droppedMinutes + dropFrames + frameInDroppingMinute;
        }

        // The result counts nominal numbered frames, 18000 per block, for the HH:MM:SS:FF split.
        return tenMinuteBlocks * (framesPerMinute * 10) + frameInMinute;
    }

    /// <summary>Convert a time to a compact MM:SS.cc string (used in status bars).</summary>
    public static string ToShortTimeString(TimeSpan time)
    {
        // Truncates toward zero, so negative times give negative fields, and the hundredths come
        // from milliseconds rather than frames.
        int totalMinutes = (int)time.TotalMinutes;
        int seconds = time.Seconds;
        int frames = time.Milliseconds / 10;
        return $"{totalMinutes:00}:{seconds:00}.{frames:00}";
    }

    /// <summary>
    /// Negative seconds clamp to zero; NaN is passed through unchanged.
    /// </summary>
    public static TimeSpan FromSeconds(double seconds) => TimeSpan.FromSeconds(Math.Max(0, seconds));
}
