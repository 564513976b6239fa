/*
 * Exposes thumbnail, filmstrip, hover-slice, probe and audio-peak operations of the native library
 * as bool-returning static methods. A zero status from the native side means success, and a
 * missing DLL or missing export becomes false rather than an exception, so an absent or older
 * library shows up as a failed result. The audio thumbnail path uses a fixed 320×180 size and a
 * fixed constant, and it ignores timeSec, maxWidth and quality. Peaks take two calls:
 * TryPeaksQuery reports the count so the caller can size a float array, then TryPeaksCompute fills
 * that array.
 */
using NativeInterop;

namespace WelvoVan.NativeCore;

/// <summary>
/// NativeImageTools — thin P/Invoke wrapper around NativeCore.dll image & probe exports.
/// </summary>
public static class NativeImageTools
{
    /// <summary>Heterogeneous call guard — DLL missing / older export → false.</summary>
    private static bool TryNative(Func<int> call)
    {
        // Only the two load failures are mapped to false. Any other exception thrown by the call
        // propagates to the caller.
        try { return call() == 0; }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    }

    // ---- Thumbnail -----------------------------------------------------------

    /// <summary>
    /// Video frame thumbnail, or an audio waveform preview when isAudio is set.
    /// </summary>
    public static bool TryGenerateThumbnail(string filePath, double timeSec, int maxWidth, int quality, bool isAudio, string outPath) =>
        isAudio
            ? TryNative(() => NativeMethods.ThumbAudioWaveform(filePath, 320, 180, 0xA3FF, outPath))
            : TryNative(() => NativeMethods.ThumbExtract(filePath, timeSec, maxWidth, quality, outPath));

    /// <summary>
    /// Takes no time argument, so which frame is chosen is decided on the native side.
    /// </summary>
    public static bool TryGenerateFirstNonBlack(string filePath, int maxWidth, int quality, string outPath) =>
        TryNative(() => NativeMethods.ThumbExtractFirstNonBlack(filePath, maxWidth, quality, outPath));

    // ---- Image ----------------------------------------------------------------

    public static bool TryGenerateFilmstrip(string filePath, double startSec, double durationSec,
        int colCount, int frameWidth, int frameHeight, int quality, string outPath) =>
        TryNative(() => NativeMethods.ThumbFilmstrip(filePath, startSec, durationSec, colCount,
            frameWidth, frameHeight, quality, outPath));

    /// <summary>Hover-scrub slices written to dirPath under baseName.</summary>
    public static bool TryGenerateHoverSlices(string filePath, int sliceCount,
        int targetWidth, int targetHeight, int quality, string dirPath, string baseName) =>
        TryNative(() => NativeMethods.ThumbHoverSlices(filePath, sliceCount, targetWidth, targetHeight,
            quality, dirPath, baseName));

    // ---- Probe ----------------------------------------------------------------

    public static bool TryProbe(string filePath, out NativeMediaInfo info)
    {
        // Set before the call so that info is defined even when loading the library throws.
        info = default;
        // A non-zero status yields false, but info still carries whatever the native call wrote
        // into it.
        try { return NativeMethods.MediaProbe(filePath, out info) == 0; }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    }

    // ---- Peaks ----------------------------------------------------------------

    /// <summary>Count-only peaks query, so the caller can allocate the exact buffer.</summary>
    public static bool TryPeaksQuery(string filePath, int peaksPerSecond, out int count)
    {
        count = 0;
        // A successful call that reports zero peaks still returns false, so a true result always
        // comes with a positive count to allocate.
        try { return NativeMethods.AudioPeaksQuery(filePath, peaksPerSecond, out count) == 0 && count > 0; }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>Fills a caller-provided exact-size float[] with the peaks.</summary>
    public static unsafe bool TryPeaksCompute(string filePath, int peaksPerSecond,
        float[] buffer, out int count, out float maxPeak)
    {
        count = 0; maxPeak = 0f;
        try
        {
            // The array is pinned for the duration of the native call, and buffer.Length is passed
            // as its capacity. The method also returns false when the native side reports a zero
            // count.
            fixed (float* p = buffer)
                return NativeMethods.AudioPeaksCompute(filePath, peaksPerSecond, buffer.Length, (nint)p, out count, out maxPeak) == 0 && count > 0;
        }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    }
}
