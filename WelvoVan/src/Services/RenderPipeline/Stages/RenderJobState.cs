using System.IO;
using System.Runtime.CompilerServices;

namespace WelvoVan.Services.RenderPipeline.Stages;

/// <summary>
/// What the stages of one pipeline run hand on to each other. It belongs to the job instance
/// that ExecuteAsync runs, so a <c>with</c> copy of the job (a requeue) starts afresh.
/// </summary>
internal sealed class RenderJobState
{
    private static readonly ConditionalWeakTable<RenderJob, RenderJobState> States = new();

    public static RenderJobState Of(RenderJob job) => States.GetValue(job, j => new RenderJobState(j));

    private RenderJobState(RenderJob job) =>
        TempDirectory = Path.Combine(Path.GetTempPath(), "WelvoVan", "render_" + job.Id.ToString("N"));

    public string TempDirectory { get; }
    public string FFmpegPath { get; set; } = "ffmpeg";
    public List<ClipRenderContext> VisualContexts { get; set; } = [];
    public List<ClipRenderContext> AudioContexts { get; set; } = [];
    public DetectedEncoder? Encoder { get; set; }
    /// <summary>The queue's progress reporter, handed to the encode runs (set by ExecuteAsync).</summary>
    public IProgress<RenderProgressInfo>? Progress { get; set; }
    /// <summary>True when the frame server (001's compositor) renders the picture, false for the ffmpeg filter graph.</summary>
    public bool UseFrameServer { get; set; }
    public List<string> TempFiles { get; } = [];

    public void DeleteTempDirectory()
    {
        try { if (Directory.Exists(TempDirectory)) Directory.Delete(TempDirectory, true); }
        catch (Exception ex) { AppLogger.LogWarning($"[RenderPipeline] Temp folder kept: {ex.Message}", "Render"); }
    }
}
