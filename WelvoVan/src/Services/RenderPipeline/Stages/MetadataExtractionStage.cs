namespace WelvoVan.Services.RenderPipeline.Stages;

/// <summary>
/// Reads what the machine and the job's media offer: the encoders that ffmpeg can use here, and
/// from them the encoder for the job's format and GPU mode.
/// </summary>
public sealed class MetadataExtractionStage
{
    public async Task ibe(RenderJob job)
    {
        var state = RenderJobState.Of(job);
        if (job.IsAudioOnly) return;
        var encoders = await HardwareEncoderDetector.GetAllAsync(state.FFmpegPath);
        state.Encoder = HardwareEncoderDetector.SelectFor(job, encoders);
    }
}
