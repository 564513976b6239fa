namespace WelvoVan.Services.RenderPipeline.Stages;

/// <summary>
/// Turns the sources that ffmpeg cannot read into cached files: graphics (text, shapes) into PNGs
/// or PNG sequences through GraphicsRasterizer, and 3D groups into frame sequences through
/// Space3DRasterizer, which then stand in for the clips they capture.
/// </summary>
public sealed class DecodeAndCacheStage
{
    public async Task ibe(RenderJob job)
    {
        var state = RenderJobState.Of(job);
        if (job.IsAudioOnly) return;
        // Graphics are drawn in project pixels; the export fits them to its own size.
        await GraphicsRasterizer.RasterizeAllAsync(state.VisualContexts, job.ResolvedProjectCanvasWidth, job.ResolvedProjectCanvasHeight,
            job.FrameRate, state.TempDirectory, null, job.CancellationToken);
        if (Space3DRasterizer.HasSpace3DClips(job))
        {
            var captures = await Space3DRasterizer.RasterizeAllAsync(job, state.TempDirectory, null, job.CancellationToken);
            if (captures.Count > 0)
                state.VisualContexts = RenderPipelineOrchestrator.ReplaceSpace3DGroupsWithCaptures(state.VisualContexts, job, captures);
        }
    }
}
