// Readable string table FrontendStrings: the render progress texts that its callers use.
namespace WelvoVan.Services.RenderPipeline;

/// <summary>
/// Values with {0}, {1} and {2} are composite format strings; WireRed1FrameCounterFps with 12, 300
/// and 29.97 gives "Frame 12 of 300 (29.97 fps)".
/// </summary>
public static class FrontendStrings
{
    public const string WireRed1DecoderIndexing = "Decoder Indexing";
    /// <summary>
    /// string.Format throws a FormatException if it gets fewer arguments than the highest
    /// placeholder needs.
    /// </summary>
    public const string WireRed1FfmpegExitedPrematurely = "FFmpeg exited early (code {0}).";
    public const string WireRed1FfmpegFailuresReturnedExitCode = "FFmpeg failed with exit code {0}.";
    public const string WireRed1FfmpegStartFailed = "Ffmpeg Start Failed";
    public const string WireRed1FinalizingMp4 = "Finalizing Mp 4";
    public const string WireRed1FrameCounterFps = "Frame {0} of {1} ({2} fps)";
    public const string WireRed1Preparing = "Preparing";
}
