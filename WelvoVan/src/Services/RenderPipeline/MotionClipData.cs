using WelvoVan.Models;

namespace WelvoVan.Services.RenderPipeline;

/// <summary>
/// A motion effect of an adjustment clip, copied when a job is queued. It moves the clips on the
/// tracks above its own (see RenderPipelineOrchestrator.orp).
/// </summary>
public sealed class MotionClipData
{
    public int SourceMotionTrackIndex { get; init; }
    public TimeSpan StartTime { get; init; }
    public TimeSpan Duration { get; init; }
    public string EffectName { get; init; } = string.Empty;
    /// <summary>Zoom intensity in percent.</summary>
    public double ZoomIntensity { get; init; }
    /// <summary>Centre in percent of half the frame.</summary>
    public double CenterX { get; init; }
    public double CenterY { get; init; }
    /// <summary>Percent of the duration during which the effect is active.</summary>
    public double EffectiveArea { get; init; }
    public string? Curve { get; init; }
    public ClipEffect? Effect { get; init; }
}
