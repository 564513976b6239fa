/*
 * Defines the enums for render jobs: job status, export task type, output container and codec,
 * quality level and GPU mode.
 */
using System.Text.Json;
using WelvoVan.Services.BackgroundRemoval;

namespace WelvoVan.Services.RenderPipeline;

public enum RenderJobStatus
{
    Queued,
    Rendering,
    Completed,
    Cancelled,
    Failed
}

public enum ExportTaskType
{
    /// <summary>
    /// MarkInOut is the only export task type.
    /// </summary>
    MarkInOut
}

public enum RenderOutputFormat
{
    Mp4H264,
    Mp4H265,
    Mp4Av1,
    MovH264,
    MovProRes422,
    MovDnxhd,
    WebmVp9,
    WebmAv1,
    Mp3Audio,
    WavAudio,
    FlacAudio,
    GifAnimation,
    ApngAnimation,
    PngSequence,
    VobMpeg2,
    WebmVp8,
    JpegSequence,
    TiffSequence,
    Exr16Sequence
}

public enum RenderQuality
{
    Draft,
    Normal,
    High,
    Lossless
}

public enum RenderGpuMode
{
    /// <summary>
    /// Auto is value 0, so it is the default mode.
    /// </summary>
    Auto,
    CpuOnly,
    Nvidia,
    Amd,
    Intel
}
