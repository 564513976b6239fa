/*
 * Builds and runs ffmpeg command lines for two export paths: an audio-only mix and a visual export
 * made in two passes. The audio path turns each sounding clip in the job's range into a seeked,
 * length-limited ffmpeg input with its own filter chain. It mixes those chains into one [aout]
 * stream through a filter script in the temp directory, then encodes the result to the chosen
 * format. The visual path first encodes an all-intra H.264 stem of the overlay clips, then
 * converts that stem into a GIF, an APNG or a numbered image sequence. Both paths get the -hwaccel
 * value from ResolveHardwareAccelerationAsync, which caches it in a shared static field, and both
 * report progress through FFmpegRunner in stage-specific percentage bands.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using WelvoVan.Media;
using WelvoVan.Models;

namespace WelvoVan.Services.RenderPipeline;

public static partial class RenderPipelineOrchestrator
{
    /// <summary>
    /// When no clip qualifies, no ffmpeg process is started. Otherwise the output is exactly
    /// GridDuration seconds long, with each clip placed relative to RangeStart.
    /// </summary>
    public static async Task RenderAudioAsync(RenderJob job, string ffmpegPath, string tempDirectory, IProgress<double> progress = null, IProgress<RenderProgressInfo> rprog = null)
    {
        // When only the plain reporter is given, it is wrapped so that FFmpegRunner's detailed
        // reports reach it as their Percentage. An explicit rprog takes precedence, and the plain
        // reporter is then used only in the empty case below.
        IProgress<RenderProgressInfo> progress2 = rprog ?? ((progress != null) ? new Progress<RenderProgressInfo>(delegate (RenderProgressInfo p)
        {
            progress.Report(p.Percentage);
        }) : null);
        (TimeSpan, TimeSpan) timeSpan = (job.RangeStart, job.RangeEnd);
        TimeSpan timeSpan2 = timeSpan.Item2;
        TimeSpan timeSpan3 = timeSpan.Item1;
        // Clips taken from both lists are deduplicated by Id and sorted by start time. Only those
        // with sound that overlap the range are kept.
        List<ClipRenderContext> list = (from c in (from c in job.AudioClips.Where((TimelineClip c) => !c.EffectiveIsAudioMuted).Concat(job.VideoClips.Where((TimelineClip c) => !c.EffectiveIsAudioMuted)).DistinctBy((TimelineClip c) => c.Id)
                                                    orderby c.StartTime
                                                    select c).Select((TimelineClip audioClip) => new ClipRenderContext
                                                    {
                                                        AudioClip = audioClip
                                                    })
                                        where c.HasAudio && c.EndTime > timeSpan3 && c.StartTime < timeSpan2
                                        select c).ToList();
        if (list.Count == 0)
        {
            // Only the plain percentage reporter is told of completion here.
            progress?.Report(100.0);
            return;
        }
        double gridDuration = job.GridDuration;
        List<string> list2 = new List<string>();
        List<string> list3 = new List<string>();
        List<string> list4 = new List<string>();
        for (int i = 0; i < list.Count; i++)
        {
            job.CancellationToken.ThrowIfCancellationRequested();
            ClipRenderContext s = list[i];
            double speed = s.Speed;
            // These are the seconds cut from the clip's head by the range start and from its tail
            // by the range end. The source length is the visible remainder scaled by speed. For
            // example, a clip at 2–10 s with range 4–12 s and speed 2 has a head cut of 2 and a
            // tail cut of 0. That leaves 6 s visible, so -t is 12 s of source.
            double val = Math.Max(0.0, (timeSpan3 - s.StartTime).TotalSeconds);
            double val2 = Math.Max(0.0, (s.EndTime - timeSpan2).TotalSeconds);
            double val3 = Math.Max(0.01, s.Duration.TotalSeconds - val - val2) * speed;
            // A reversed clip plays its source backwards, so its tail cut maps to the start of the
            // source. In the example above, the seek is SourceStartTime+4 forward but
            // SourceStartTime+0 reversed.
            double val4 = (s.IsReversed ? (s.SourceStartTime.TotalSeconds + val2 * speed) : (s.SourceStartTime.TotalSeconds + val * speed));
            string text = val3.ToString("F6", CultureInfo.InvariantCulture);
            string text2 = val4.ToString("F6", CultureInfo.InvariantCulture);
            // The loop index is also the ffmpeg input index, because inputs are appended to list2
            // in the same order. The [i:a] label below depends on that.
            int num = i;
            // Placing -ss and -t before -i makes them seek and limit the input itself, so only the
            // needed slice is read.
            list2.Add($"-ss {text2} -t {text} -i \"{s.SourcePath}\"");
            // Clips that start before the range get no delay. A clip at 6.5 s with a range start
            // of 4 s gets adelay=2500|2500, one value for each channel.
            double val5 = Math.Max(0.0, (s.StartTime - timeSpan3).TotalSeconds);
            long num2 = (long)Math.Round(val5 * 1000.0);
            List<string> list5 = new List<string>();
            if (s.HasSpeedEffect && job.RetimeAudio)
            {
                // atempo is chained so that each factor stays within 0.5–2.0 while their product
                // equals the speed. Dividing by 0.5 doubles the remainder. A speed of 0.2 becomes
                // 0.5, 0.5, 0.8, and a speed of 5 becomes 2.0, 2.0, 1.25.
                double num3;
                for (num3 = s.Speed; num3 < 0.5; num3 /= 0.5)
                {
                    list5.Add("atempo=0.5");
                }
                for (; num3 > 2.0; num3 /= 2.0)
                {
                    list5.Add("atempo=2.0");
                }
                list5.Add("atempo=" + FormatAudioFilterValue(num3));
            }
            if (s.IsReversed)
            {
                list5.Add("areverse");
            }
            if (s.HasVolume)
            {
                list5.Add("volume=" + FormatVolumeFilterValue(s.Volume));
            }
            if (s.HasPan)
            {
                string item = FFmpegFilterGenerator.BuildAudioPanFilter(s.Pan);
                if (!string.IsNullOrEmpty(item))
                {
                    list5.Add(item);
                }
            }
            foreach (ClipEffect item2 in s.Effects.Where((ClipEffect e) => e.IsEnabled && Constants.EffectToAudioFilter.ContainsKey(e.EffectType)))
            {
                string text3 = BuildAudioFilterString(item2);
                if (!string.IsNullOrEmpty(text3))
                {
                    list5.Add(text3);
                }
            }
            // The fades come before adelay in the chain, so they act on the clip's own timeline
            // rather than on the delayed export timeline. They also receive the head trim in
            // seconds.
            list5.AddRange(BuildClipTimeAudioFades(s, val));
            if (num2 > 0)
            {
                list5.Add($"adelay={num2}|{num2}");
            }
            // Every stream is padded and trimmed to the grid length, so a delayed clip cannot run past
            // the export and a range that ends after the last clip keeps its silent tail.
            list5.Add($"apad=whole_dur={FormatInvariantFloat(gridDuration)},atrim=end={FormatInvariantFloat(gridDuration)}");
            string text4 = $"[a{num}]";
            list3.Add($"[{num}:a]" + string.Join(",", list5) + text4);
            list4.Add(text4);
        }
        // A single stream still passes through anull, so the graph always ends in [aout]. Several
        // streams are summed by amix without dividing their levels, and LimiterFilter is then
        // applied to the sum.
        if (list4.Count == 1)
        {
            list3.Add(list4[0] + "anull[aout]");
        }
        else
        {
            list3.Add($"{string.Join("", list4)}amix=inputs={list4.Count}:duration=longest:dropout_transition=0:normalize=0{FFmpegFilterGenerator.LimiterFilter}[aout]");
        }
        // The graph is written to a script file and passed with -filter_complex_script, which
        // keeps long graphs off the command line. The same file name is overwritten on every call
        // that uses this temp directory.
        string text5 = Path.Combine(tempDirectory, "audiofilter.txt");
        await File.WriteAllTextAsync(text5, string.Join(";\n", list3));
        string arg = string.Join(" ", list2);
        string text6;
        switch (job.Format)
        {
            case RenderOutputFormat.Mp3Audio:
                // libmp3lame takes planar samples only, so the s16 below is overridden with s16p.
                text6 = "-codec:a libmp3lame -b:a 320k -sample_fmt s16p";
                break;
            case RenderOutputFormat.FlacAudio:
                text6 = "-codec:a flac";
                break;
            case RenderOutputFormat.WavAudio:
                text6 = "-codec:a pcm_s16le";
                break;
            default:
                text6 = "-codec:a aac -b:a 384k";
                break;
        }
        string text7 = text6;
        string hardwareAcceleration = await ResolveHardwareAccelerationAsync(ffmpegPath, job.CancellationToken);
        // The mix is resampled to 48 kHz stereo 16-bit and cut to GridDuration. Progress is mapped
        // onto 0–100 against TotalSeconds.
        string arguments = $"-y -hwaccel {hardwareAcceleration} {arg} -filter_complex_script \"{text5}\" -map \"[aout]\" -ar 48000 -ac 2 -sample_fmt s16 {text7} -t {gridDuration.ToString("0.000000", CultureInfo.InvariantCulture)} \"{job.OutputPath}\"";
        await FFmpegRunner.RunWithProgressAsync(ffmpegPath, arguments, job.TotalSeconds, progress2, 0.0, 100.0, job.CancellationToken, job.FrameRate, "audio");
    }

    public static async Task RenderVisualElementsAsync(RenderJob job, List<ClipRenderContext> overlayClips, string ffmpegPath, string tempDirectory, IProgress<double> progress = null, IProgress<RenderProgressInfo> rprog = null)
    {
        // A plain reporter receives the percentage scaled by 10/17, so an 85 from FFmpegRunner
        // arrives as 50.
        IProgress<RenderProgressInfo> progress2 = rprog ?? ((progress != null) ? new Progress<RenderProgressInfo>(delegate (RenderProgressInfo p)
        {
            progress.Report(p.Percentage * (10.0 / 17.0));
        }) : null);
        // The stem is built from the overlay clips only, using a copy of the job with audio
        // excluded and an empty second clip list. The first pass therefore produces video alone.
        string visStemMp4 = Path.Combine(tempDirectory, "vis_stem.mp4");
        (List<string> inputs, List<string> filters, string outputMap, string audioMap) tuple = BuildFFmpegFilters(job with { IncludeAudio = false }, overlayClips, new List<ClipRenderContext>(), tempDirectory);
        List<string> item = tuple.inputs;
        List<string> item2 = tuple.filters;
        string item3 = tuple.outputMap;
        string scriptPath2 = Path.Combine(tempDirectory, "filter.txt");
        await File.WriteAllTextAsync(scriptPath2, string.Join(";\n", item2));
        string text = await ResolveHardwareAccelerationAsync(ffmpegPath, job.CancellationToken);
        // With -g 1, keyint_min 1 and no B-frames, every frame is a keyframe. CRF 16 keeps the
        // quality high for this intermediate, which the second pass re-encodes.
        string arguments = $"-y -hwaccel {text} {string.Join(" ", item)} -filter_complex_script \"{scriptPath2}\" {item3} -an -c:v libx264 -preset fast -crf 16 -pix_fmt yuv420p -g 1 -keyint_min 1 -bf 0 -movflags +faststart -t {job.GridDuration.ToString("0.000000", CultureInfo.InvariantCulture)} \"{visStemMp4}\"";
        await FFmpegRunner.RunWithProgressAsync(ffmpegPath, arguments, job.TotalSeconds, progress2, 10.0, 80.0, job.CancellationToken, job.FrameRate, "render");
        FrameGrid grid = job.Grid;
        // The GIF frame rate is capped at 25 and floored at 1. For example, 29.97 gives 25, 23.976
        // gives 24, and 0.4 rounds to 0 and becomes 1. The other formats keep the stem's rate.
        int fps = (int)Math.Round(Math.Min(grid.ExactFps, 25.0));
        if (fps < 1)
        {
            fps = 1;
        }
        string text2;
        switch (job.Format)
        {
            case RenderOutputFormat.GifAnimation:
                // split sends one copy of the frames to palettegen and the other, together with
                // the generated palette, to paletteuse. The palette is thus built from this
                // render's own frames within one command.
                text2 = $"-i \"{visStemMp4}\" -vf \"fps={fps},scale={job.CanvasWidth}:{job.CanvasHeight}:flags=lanczos,split=[a][b];[a]palettegen=stats_mode=diff[p];[b][p]paletteuse=dither=bayer:bayer_scale=3:diff_mode=rectangle\" -f gif \"{job.OutputPath}\"";
                break;
            case RenderOutputFormat.ApngAnimation:
                // -plays 0 makes the APNG loop forever.
                text2 = $"-i \"{visStemMp4}\" -plays 0 -c:v apng -f apng \"{job.OutputPath}\"";
                break;
            case RenderOutputFormat.PngSequence:
            case RenderOutputFormat.JpegSequence:
            case RenderOutputFormat.TiffSequence:
                // The output path is the sequence's folder; the frames are numbered files inside it
                // (JPEG at high quality).
                Directory.CreateDirectory(job.OutputPath);
                string frames = job.Format switch { RenderOutputFormat.JpegSequence => "frame_%06d.jpg", RenderOutputFormat.TiffSequence => "frame_%06d.tif", _ => "frame_%06d.png" };
                text2 = $"-i \"{visStemMp4}\" -start_number 0 {(job.Format == RenderOutputFormat.JpegSequence ? "-q:v 2 " : "")}\"{Path.Combine(job.OutputPath, frames)}\"";
                break;
            default:
                throw new InvalidOperationException($"RenderVisualElementsAsync called for non-visual format {job.Format}");
        }
        string arguments2 = text2;
        // The second pass reports in the 80–99 band, and nothing in this method reports 100.
        await FFmpegRunner.RunWithProgressAsync(ffmpegPath, arguments2, job.TotalSeconds, progress2, 80.0, 99.0, job.CancellationToken, job.FrameRate, "finalize");
    }

    private static async Task<string> ResolveHardwareAccelerationAsync(string ffmpegPath, CancellationToken cancellationToken = default(CancellationToken))
    {
        // The cached value is static and shared by all calls. ffmpeg is probed and the result
        // logged only on the first call, and later calls return the cached value directly.
        if (_resolvedHardwareAcceleration != null)
        {
            return _resolvedHardwareAcceleration;
        }
        try
        {
            using Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = "-hide_banner -hwaccels",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            process.Start();
            // Standard output is read to the end before waiting for exit, so a full pipe cannot
            // stall the process.
            string text = await process.StandardOutput.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            // The probe lists what ffmpeg was built with, not a working device, so cuda is never
            // forced: auto still takes CUDA where a device answers and decodes in software elsewhere.
            _resolvedHardwareAcceleration = "auto";
        }
        catch
        {
            // Any failure, including cancellation of the probe, also falls back to auto, and that
            // value is cached.
            _resolvedHardwareAcceleration = "auto";
        }
        AppLogger.LogInfo("Hardware acceleration resolved optimally as: " + _resolvedHardwareAcceleration, "FFmpeg");
        return _resolvedHardwareAcceleration;
    }
}
