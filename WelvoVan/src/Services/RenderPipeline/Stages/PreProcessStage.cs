using System.IO;

namespace WelvoVan.Services.RenderPipeline.Stages;

/// <summary>
/// Prepares the inputs: the audio clips to mix (the video clips that carry sound plus the audio
/// clips) and the job's temporary folder.
/// </summary>
public sealed class PreProcessStage
{
    public Task ibe(RenderJob job)
    {
        var state = RenderJobState.Of(job);
        Directory.CreateDirectory(state.TempDirectory);
        state.AudioContexts = RenderPipelineOrchestrator.CollectAudioContexts(job, state.VisualContexts);
        return Task.CompletedTask;
    }
}
