namespace WelvoVan.Services.RenderPipeline.Stages;

/// <summary>
/// Stand-in. By its name this stage hands the timeline's structure to an outside AI service; such
/// a service is not rebuilt here, so the stage passes the job on unchanged and the pipeline runs
/// without it.
/// </summary>
public sealed class GeminiStructuralStage
{
    public Task ibe(RenderJob job) => Task.CompletedTask;
}
