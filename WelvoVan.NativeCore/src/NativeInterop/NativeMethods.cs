/*
 * Declares the native media library's entry points: runtime setup, a frame decoder, a frame ring
 * buffer, media probing, thumbnails, audio peaks, and an audio mixer with per-source reads. The
 * decoder, ring and mixer are opaque IntPtr handles. A create or open call hands each one back
 * through an out or pointer parameter, and the calls on that object take it as their first
 * argument until the matching close or destroy. Many calls return an int status from the codes
 * below, and the mixer wrapper treats any non-zero value as failure. Pointer signatures use
 * DllImport with unsafe parameters. The rest use source-generated LibraryImport, which needs this
 * class to be partial.
 */
using System;
using System.Runtime.InteropServices;
using WelvoVan.NativeCore;

namespace NativeInterop;

internal static partial class NativeMethods
{
    /// <summary>
    /// Every entry below binds to this one library name, so renaming the native binary means
    /// changing only this constant.
    /// </summary>
    private const string LibraryName = "NativeCore.dll";

    // Error codes
    public const int Ok                   = 0;
    /// <summary>
    /// Zero is success and every failure code is negative, so either rc != 0 or rc &lt; 0 catches
    /// all of them.
    /// </summary>
    public const int ErrorFailed          = -1;
    public const int ErrorInvalidArgument = -2;
    public const int ErrorNotFound        = -3;
    public const int ErrorOutOfMemory     = -4;
    public const int ErrorNotOpen         = -5;
    public const int ErrorEndOfFile       = -6;
    public const int ErrorUnsupported     = -7;
    public const int ErrorIo              = -8;
    public const int ErrorInternal        = -9;

    // ---- Runtime ----
    [DllImport(LibraryName, EntryPoint = "nc_video_init", ExactSpelling = true)]
    internal static extern unsafe int VideoInit(byte* logPath);

    /// <summary>
    /// Neither runtime call takes a handle. VideoInit above receives its log path as raw bytes, so
    /// the caller encodes and pins the string itself.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "nc_video_shutdown")]
    public static partial int VideoShutdown();

    // ---- Decoder ----
    [DllImport(LibraryName, EntryPoint = "nc_decoder_open", ExactSpelling = true)]
    internal static extern unsafe int DecoderOpen(byte* path, IntPtr* ppDecoder);

    /// <summary>
    /// DecoderOpen above writes the new decoder handle through ppDecoder, and that handle is what
    /// DecoderClose and every decoder getter take.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "nc_decoder_close")]
    public static partial int DecoderClose(IntPtr decoder);

    [LibraryImport(LibraryName, EntryPoint = "nc_decoder_get_width")]
    public static partial int DecoderGetWidth(IntPtr decoder);

    [LibraryImport(LibraryName, EntryPoint = "nc_decoder_get_height")]
    public static partial int DecoderGetHeight(IntPtr decoder);

    /// <summary>
    /// Fps, duration and time base come back directly as doubles, unlike the calls that return a
    /// status.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "nc_decoder_get_fps")]
    public static partial double DecoderGetFps(IntPtr decoder);

    [LibraryImport(LibraryName, EntryPoint = "nc_decoder_get_duration")]
    public static partial double DecoderGetDuration(IntPtr decoder);

    [LibraryImport(LibraryName, EntryPoint = "nc_decoder_get_time_base")]
    public static partial double DecoderGetTimeBase(IntPtr decoder);

    /// <summary>
    /// Returns an int used as a flag rather than a bool, which keeps the signature blittable.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "nc_decoder_is_open")]
    public static partial int DecoderIsOpen(IntPtr decoder);

    /// <summary>
    /// Seek and Next fill a NativeFrameInfo through out. FrameRelease below takes the same struct
    /// type by ref, so the native side can change the caller's copy.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "nc_decoder_seek")]
    public static partial int DecoderSeek(IntPtr decoder, double seconds, out NativeFrameInfo outFrame);

    [LibraryImport(LibraryName, EntryPoint = "nc_decoder_next")]
    public static partial int DecoderNext(IntPtr decoder, out NativeFrameInfo outFrame);

    [LibraryImport(LibraryName, EntryPoint = "nc_frame_release")]
    public static partial int FrameRelease(ref NativeFrameInfo frame);

    // ---- Ring buffer ----
    [LibraryImport(LibraryName, EntryPoint = "nc_ring_create")]
    public static partial int RingCreate(int capacity, out IntPtr ring);

    /// <summary>
    /// RingCreate hands the ring back through out, and destroy and the other ring calls take that
    /// handle.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "nc_ring_destroy")]
    public static partial int RingDestroy(IntPtr ring);

    /// <summary>
    /// Push takes the frame by ref while Pop and PeekFreshest fill one through out, so frames cross
    /// in both directions as NativeFrameInfo values.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "nc_ring_push")]
    public static partial int RingPush(IntPtr ring, ref NativeFrameInfo frame);

    [LibraryImport(LibraryName, EntryPoint = "nc_ring_pop")]
    public static partial int RingPop(IntPtr ring, out NativeFrameInfo outFrame);

    [LibraryImport(LibraryName, EntryPoint = "nc_ring_peek_freshest")]
    public static partial int RingPeekFreshest(IntPtr ring, out NativeFrameInfo outFrame);

    /// <summary>
    /// Count and Capacity return their value as the result, not as a status.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "nc_ring_count")]
    public static partial int RingCount(IntPtr ring);

    [LibraryImport(LibraryName, EntryPoint = "nc_ring_capacity")]
    public static partial int RingCapacity(IntPtr ring);

    [LibraryImport(LibraryName, EntryPoint = "nc_ring_clear")]
    public static partial int RingClear(IntPtr ring);

    // ---- Probe ----
    [DllImport(LibraryName, EntryPoint = "nc_media_probe", CharSet = CharSet.Ansi)]
    public static extern int MediaProbe([MarshalAs(UnmanagedType.LPUTF8Str)] string path, out NativeMediaInfo outInfo);

    // ---- Thumbnails ----
    // The thumbnail and peaks pointer forms below disagree with the string forms in
    // NativeMethods.Strings.cs, which the wrappers call; NativeCore follows the string forms.
    [DllImport(LibraryName, EntryPoint = "nc_thumb_extract", ExactSpelling = true)]
    internal static extern unsafe int ThumbExtract(byte* path, double seconds, int width, int height, byte* outRgba);

    /// <summary>
    /// Each thumbnail call writes into output buffers that the caller supplies and keeps fixed in
    /// memory for the call. Nothing here allocates them.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "nc_thumb_extract_first_non_black", ExactSpelling = true)]
    internal static extern unsafe int ThumbExtractFirstNonBlack(byte* path, int width, int height, byte* outRgba);

    /// <summary>
    /// Takes a time range in seconds, a tile count and tile size, and a sampleEvery step, and
    /// writes everything into one output buffer.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "nc_thumb_filmstrip", ExactSpelling = true)]
    internal static extern unsafe int ThumbFilmstrip(byte* path,
        double startSeconds, double endSeconds, int tileCount, int tileWidth, int tileHeight, int sampleEvery, byte* outRgba);

    /// <summary>
    /// Has two separate output buffers, outSlices and outHoverRgba, alongside the slice count,
    /// slice size and a frame index.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "nc_thumb_hover_slices", ExactSpelling = true)]
    internal static extern unsafe int ThumbHoverSlices(byte* path,
        int sliceCount, int sliceWidth, int height, int frameIndex, byte* outSlices, byte* outHoverRgba);

    [DllImport(LibraryName, EntryPoint = "nc_thumb_audio_waveform", ExactSpelling = true)]
    internal static extern unsafe int ThumbAudioWaveform(byte* path, int sampleCount, int channels, int samplesPerCluster, byte* outSamples);

    // ---- Audio Peaks ----
    [DllImport(LibraryName, EntryPoint = "nc_audio_peaks_query", ExactSpelling = true)]
    internal static extern unsafe int AudioPeaksQuery(byte* path, int samplesPerCluster, int* outCount);

    /// <summary>
    /// Query reports a count through outCount and takes no data buffer. Compute takes the
    /// destination as an IntPtr with the same samplesPerCluster, and reports both a count and a
    /// float offset through pointers.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "nc_audio_peaks_compute", ExactSpelling = true)]
    internal static extern unsafe int AudioPeaksCompute(byte* path, int samplesPerCluster, int channels, IntPtr outData, int* outCount, float* outOffset);

    // ---- Audio Mixer ----
    [LibraryImport(LibraryName, EntryPoint = "nc_audio_mixer_create")]
    public static partial int AudioMixerCreate(int sampleRate, int channels, out IntPtr mixer);

    /// <summary>
    /// AudioMixerCreate hands back the mixer handle through out. The wrapper throws on a non-zero
    /// status and otherwise passes that handle to each mixer call until AudioMixerDestroy.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "nc_audio_mixer_destroy")]
    public static partial int AudioMixerDestroy(IntPtr mixer);

    /// <summary>
    /// Volume, pan and offset are doubles but speed is a float, and isReversed is an int flag. The
    /// new source's id is written through sourceId and keys every per-source call.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "nc_audio_mixer_add_source", ExactSpelling = true)]
    internal static extern unsafe int AudioMixerAddSource(IntPtr mixer, byte* filePath,
        double sourceOffset, double volume, double pan, float speed, int isReversed, int* sourceId);

    [LibraryImport(LibraryName, EntryPoint = "nc_audio_mixer_remove_source")]
    public static partial int AudioMixerRemoveSource(IntPtr mixer, int sourceId);

    /// <summary>
    /// maxSamples bounds how much is written into destBuffer, and the int result is what the
    /// wrapper's Read returns to its caller.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "nc_audio_mixer_read")]
    public static partial int AudioMixerRead(IntPtr mixer, IntPtr destBuffer, int maxSamples);

    [LibraryImport(LibraryName, EntryPoint = "nc_audio_mixer_seek")]
    public static partial int AudioMixerSeek(IntPtr mixer, double timelineSeconds);

    /// <summary>
    /// Takes no speed or reverse flag, so those are set only when a source is added.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "nc_audio_mixer_update_source")]
    public static partial int AudioMixerUpdateSource(IntPtr mixer, int sourceId,
        double volume, double pan, double sourceOffset);

    [LibraryImport(LibraryName, EntryPoint = "nc_audio_mixer_source_count")]
    public static partial int AudioMixerSourceCount(IntPtr mixer);

    /// <summary>
    /// Per-source calls take the mixer handle plus a source id. Read and seek here work in source
    /// seconds, while AudioMixerSeek takes timeline seconds.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "nc_audio_source_read")]
    public static partial int AudioSourceRead(IntPtr mixer, int sourceId, IntPtr destBuffer, int maxSamples);

    [LibraryImport(LibraryName, EntryPoint = "nc_audio_source_seek")]
    public static partial int AudioSourceSeek(IntPtr mixer, int sourceId, double sourceSeconds);

    /// <summary>
    /// Both queries return int flags, which the wrapper turns into bools by comparing with zero.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "nc_audio_source_is_eof")]
    public static partial int AudioSourceIsEof(IntPtr mixer, int sourceId);

    [LibraryImport(LibraryName, EntryPoint = "nc_audio_source_is_running")]
    public static partial int AudioSourceIsRunning(IntPtr mixer, int sourceId);
}
