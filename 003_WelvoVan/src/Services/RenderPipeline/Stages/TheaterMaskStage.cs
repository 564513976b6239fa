using System.IO;

namespace WelvoVan.Services.RenderPipeline.Stages;

/// <summary>
/// Theater masks: full-frame PNGs (bars, frames) laid over the finished picture. The stage checks
/// the job's assets; <see cref="ApplyAsync"/> overlays them once the video is composed.
/// </summary>
public sealed class TheaterMaskStage
{
    public Task ibe(RenderJob job)
    {
        var state = RenderJobState.Of(job);
        foreach (var asset in job.TheaterMaskAssets)
        {
            if (File.Exists(asset)) state.TheaterMasks.Add(asset);
            else AppLogger.LogWarning($"[RenderPipeline] Theater mask not found: {asset}", "Render");
        }
        return Task.CompletedTask;
    }

    internal static async Task ApplyAsync(RenderJob job, RenderJobState state)
    {
        if (state.TheaterMasks.Count == 0 || job.IsAudioOnly || job.IsImageSequence) return;
        string composed = Path.Combine(state.TempDirectory, "premask" + Path.GetExtension(job.OutputPath));
        File.Move(job.OutputPath, composed, true);
        state.TempFiles.Add(composed);
        var inputs = string.Join(" ", state.TheaterMasks.Select(m => $"-i \"{m}\""));
        var graph = new List<string>();
        string last = "[0:v]";
        for (int i = 0; i < state.TheaterMasks.Count; i++)
        {
            graph.Add($"[{i + 1}:v]scale={job.CanvasWidth}:{job.CanvasHeight}[m{i}]");
            graph.Add($"{last}[m{i}]overlay=0:0:format=auto[v{i}]");
            last = $"[v{i}]";
        }
        string codec = RenderPipelineOrchestrator.BuildNativeCodecArgs(job, state.Encoder ?? HardwareEncoderDetector.SelectFor(job, []), true);
        string args = $"-y -i \"{composed}\" {inputs} -filter_complex \"{string.Join(";", graph)}\" -map \"{last}\" -map 0:a? {codec} \"{job.OutputPath}\"";
        await FFmpegRunner.RunWithProgressAsync(state.FFmpegPath, args, job.TotalSeconds, null, 0, 100, job.CancellationToken, job.FrameRate, "theater mask");
    }
}
