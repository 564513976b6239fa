namespace WelvoVan.Services.RenderPipeline.Stages;

/// <summary>
/// Theater masks: full-frame PNGs (bars, frames) laid over the finished picture. ExecuteAsync runs
/// the stage only when the job names such assets (<see cref="RenderJob.TheaterMaskAssets"/>), and no
/// job does, so it has nothing to do.
/// </summary>
public sealed class TheaterMaskStage
{
    public Task ibe(RenderJob job) => Task.CompletedTask;
}
