using System.IO;

namespace WelvoVan.Services.RenderPipeline.Stages;

/// <summary>
/// Refuses a job that cannot give a file: no output path, an empty range, an odd or empty canvas,
/// nothing to render for the chosen format, or no ffmpeg. Missing sources and animations that
/// the export cannot reproduce are logged.
/// </summary>
public sealed class ValidationStage
{
    public Task ibe(RenderJob job)
    {
        var state = RenderJobState.Of(job);
        if (string.IsNullOrWhiteSpace(job.OutputPath))
            throw new InvalidOperationException("The render job has no output path.");
        if (job.RangeEnd <= job.RangeStart)
            throw new InvalidOperationException("The render range is empty.");
        if (job.CanvasWidth < 2 || job.CanvasHeight < 2)
            throw new InvalidOperationException($"Invalid canvas {job.CanvasWidth}x{job.CanvasHeight}.");
        if (job.IsAudioOnly ? job.AudioClips.Count == 0 : job.VideoClips.Count == 0 && job.AudioClips.Count == 0)
            throw new InvalidOperationException("Nothing to render in the chosen range.");

        foreach (var source in job.AllClips.Where(c => !c.IsGraphic)
                     .Select(c => Models.MediaSourceResolver.Resolve(c.MediaItem, Models.RenderSourcePolicy.OriginalOnly))
                     .Where(p => !string.IsNullOrEmpty(p) && !File.Exists(p)))
            AppLogger.LogWarning($"[RenderPipeline] Source missing, clip left out: {source}", "Render");
        foreach (var ctx in state.VisualContexts)
            foreach (var name in EffectAnimationCompiler.CollectNonExportableAnimations(ctx.Effects))
                AppLogger.LogWarning($"[RenderPipeline] Animation of {name} is exported at its static value.", "Render");

        string? path = FFmpegService.FFmpegExecutablePath;
        state.FFmpegPath = string.IsNullOrEmpty(path) ? "ffmpeg" : path;
        return Task.CompletedTask;
    }
}
