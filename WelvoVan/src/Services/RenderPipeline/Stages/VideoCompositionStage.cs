using System.Globalization;
using System.IO;

namespace WelvoVan.Services.RenderPipeline.Stages;

/// <summary>
/// The last stage: composes the picture and sound into the output. Audio-only formats are mixed
/// by RenderAudioAsync; GIF, APNG and image sequences go through RenderVisualElementsAsync; video
/// goes through the frame server (UnifiedFrameServer) or the ffmpeg filter graph, as
/// PrecomputeStage chose.
/// </summary>
public sealed class VideoCompositionStage
{
    public sealed record Result(string OutputPath, List<string> TempFiles);

    private readonly Action<int>? _trackProgress;

    /// <param name="trackProgress">Called with the count of video tracks composed so far.</param>
    public VideoCompositionStage(Action<int>? trackProgress) => _trackProgress = trackProgress;

    public async Task<Result> ComposeAsync(RenderJob job)
    {
        var state = RenderJobState.Of(job);
        var ct = job.CancellationToken;
        string ffmpeg = state.FFmpegPath;
        string temp = state.TempDirectory;
        int tracks = state.VisualContexts.Select(c => c.TrackIndex).Distinct().Count();

        if (job.IsAudioOnly)
        {
            await RenderPipelineOrchestrator.RenderAudioAsync(job, ffmpeg, temp, null, state.Progress);
        }
        else if (job.IsImageSequence || job.Format is RenderOutputFormat.GifAnimation or RenderOutputFormat.ApngAnimation)
        {
            await RenderPipelineOrchestrator.RenderVisualElementsAsync(job, state.VisualContexts, ffmpeg, temp, null, state.Progress);
        }
        else if (state.UseFrameServer)
        {
            await UnifiedFrameServer.ExecuteAsync(job, state.VisualContexts, state.AudioContexts, state.Encoder!,
                ffmpeg, temp, state.Progress, null, ct);
        }
        else
        {
            var (inputs, filters, outputMap, audioMap) =
                RenderPipelineOrchestrator.BuildFFmpegFilters(job, state.VisualContexts, state.AudioContexts, temp);
            string script = Path.Combine(temp, "filter.txt");
            await File.WriteAllTextAsync(script, string.Join(";\n", filters), ct);
            bool hasAudio = !string.IsNullOrEmpty(audioMap);
            string codec = RenderPipelineOrchestrator.BuildNativeCodecArgs(job, state.Encoder!, hasAudio);
            string args = $"-y {string.Join(" ", inputs)} -filter_complex_script \"{script}\" {outputMap} {(hasAudio ? audioMap : string.Empty)} {codec} " +
                          $"-r {job.FrameRateStr} -t {job.GridDuration.ToString("0.000000", CultureInfo.InvariantCulture)} \"{job.OutputPath}\"";
            await FFmpegRunner.RunWithProgressAsync(ffmpeg, args, job.TotalSeconds, state.Progress, 0, 100, ct, job.FrameRate, "render");
        }
        _trackProgress?.Invoke(tracks);
        return new Result(job.OutputPath, state.TempFiles);
    }
}
