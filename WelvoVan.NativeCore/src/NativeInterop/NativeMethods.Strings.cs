using System.Runtime.InteropServices;

namespace NativeInterop;

/// <summary>
/// The string and out overloads that the wrappers call. Their parameters follow what
/// NativeImageTools and NativeAudioEngine pass: paths are UTF-8 strings, and the thumbnail calls
/// take a JPEG quality and write their images to the given file or folder. Where they disagree with
/// the pointer forms in NativeMethods.cs (RGBA buffers, end time, sampleEvery, channels, outOffset),
/// these win: they are what the wrappers call and what NativeCore exports.
/// </summary>
internal static partial class NativeMethods
{
    // ---- Thumbnails ----
    [DllImport(LibraryName, EntryPoint = "nc_thumb_extract", ExactSpelling = true)]
    internal static extern int ThumbExtract([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        double seconds, int maxWidth, int quality, [MarshalAs(UnmanagedType.LPUTF8Str)] string outPath);

    [DllImport(LibraryName, EntryPoint = "nc_thumb_extract_first_non_black", ExactSpelling = true)]
    internal static extern int ThumbExtractFirstNonBlack([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        int maxWidth, int quality, [MarshalAs(UnmanagedType.LPUTF8Str)] string outPath);

    [DllImport(LibraryName, EntryPoint = "nc_thumb_filmstrip", ExactSpelling = true)]
    internal static extern int ThumbFilmstrip([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        double startSeconds, double durationSeconds, int columnCount, int frameWidth, int frameHeight, int quality,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string outPath);

    /// <summary>
    /// Writes sliceCount images as {dirPath}/{baseName}01.jpg and on (.png when the source has alpha).
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "nc_thumb_hover_slices", ExactSpelling = true)]
    internal static extern int ThumbHoverSlices([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        int sliceCount, int width, int height, int quality,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string dirPath, [MarshalAs(UnmanagedType.LPUTF8Str)] string baseName);

    [DllImport(LibraryName, EntryPoint = "nc_thumb_audio_waveform", ExactSpelling = true)]
    internal static extern int ThumbAudioWaveform([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        int width, int height, int rgbColor, [MarshalAs(UnmanagedType.LPUTF8Str)] string outPath);

    // ---- Audio Peaks ----
    [DllImport(LibraryName, EntryPoint = "nc_audio_peaks_query", ExactSpelling = true)]
    internal static extern int AudioPeaksQuery([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        int peaksPerSecond, out int outCount);

    [DllImport(LibraryName, EntryPoint = "nc_audio_peaks_compute", ExactSpelling = true)]
    internal static extern int AudioPeaksCompute([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        int peaksPerSecond, int capacity, IntPtr outData, out int outCount, out float outMaxPeak);

    // ---- Audio Mixer ----
    [DllImport(LibraryName, EntryPoint = "nc_audio_mixer_add_source", ExactSpelling = true)]
    internal static extern int AudioMixerAddSource(IntPtr mixer, [MarshalAs(UnmanagedType.LPUTF8Str)] string filePath,
        double sourceOffset, double volume, double pan, float speed, int isReversed, out int sourceId);
}
