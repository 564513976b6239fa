/*
 * Immutable export settings set only at initialization; unset values default to a 1920x1080 canvas
 * at 25 fps, high quality, with audio and loop region on.
 */
using System.Runtime.CompilerServices;

namespace WelvoVan.Services.RenderPipeline;

public sealed record ExportSettings
{
    /// <summary>
    /// With no initializer, this and GpuMode take their enum's zero value when not set.
    /// </summary>
    public RenderOutputFormat Format { get; init; }
    public int CanvasWidth { get; init; } = 1920;
    public int CanvasHeight { get; init; } = 1080;
    public double FrameRate { get; init; } = 25.0;
    public RenderQuality Quality { get; init; } = RenderQuality.High;
    public RenderGpuMode GpuMode { get; init; }
    public bool IncludeAudio { get; init; } = true;
    public bool UseLoopRegion { get; init; } = true;
    public bool AudioOnly { get; init; }
}
