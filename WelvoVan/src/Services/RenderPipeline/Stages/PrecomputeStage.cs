namespace WelvoVan.Services.RenderPipeline.Stages;

/// <summary>
/// Chooses the back-end once the inputs are known: the frame server (001's compositor, raw frames
/// into ffmpeg) when the job asks for it and its clips need nothing that only the filter graph
/// does; the ffmpeg filter graph otherwise.
/// </summary>
public sealed class PrecomputeStage
{
    public Task ibe(RenderJob job)
    {
        var state = RenderJobState.Of(job);
        state.UseFrameServer = job.UseUnifiedRenderer
            && !job.IsAudioOnly && !job.IsImageSequence
            && job.Format is not (RenderOutputFormat.GifAnimation or RenderOutputFormat.ApngAnimation)
            // The frame server writes AAC audio and knows the arguments of these encoders only
            // (its ProRes arguments are 4444, not the 422 of MovProRes422).
            && state.Encoder?.Name is "libx264" or "libx265" or "h264_nvenc" or "h264_qsv" or "h264_amf"
            && ClipMotionEvaluator.CanUseUnifiedGpuPipeline(job, state.VisualContexts);
        AppLogger.LogInfo($"[RenderPipeline] Back-end: {(state.UseFrameServer ? "frame server" : "ffmpeg filter graph")}", "Render");
        return Task.CompletedTask;
    }
}
