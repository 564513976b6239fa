using System.IO;

namespace WelvoVan.Services.RenderPipeline.Stages;

/// <summary>
/// Collects the renderable clips and rasterizes their still masks to PNG mattes, so the filter
/// chains can use them (keyframed masks are left to the per-frame path).
/// </summary>
public sealed class MaskingStage
{
    public Task ibe(RenderJob job)
    {
        var state = RenderJobState.Of(job);
        Directory.CreateDirectory(state.TempDirectory);
        state.VisualContexts = RenderPipelineOrchestrator.CollectRenderableClips(job);
        RenderPipelineOrchestrator.PreRenderMaskPngsForAllClips(state.VisualContexts, job.CanvasWidth, job.CanvasHeight, state.TempDirectory);
        return Task.CompletedTask;
    }
}
