/*
 * Finds which ffmpeg video encoders work on this machine and picks one for a render job.
 * GetAllAsync starts one probe under a lock and caches its task, so every caller shares the same
 * result. The probe asks ffmpeg for its encoder listing and keeps the Known entries listed as
 * video encoders. It keeps a hardware entry only after a one-frame test encode exits with 0.
 * SelectFor maps the job's format to a codec family and prefers a working hardware encoder of that
 * family, else the family's CPU entry.
 */
using System.Diagnostics;

namespace WelvoVan.Services.RenderPipeline;

/// <summary>An ffmpeg video encoder that this machine can use.</summary>
public sealed class DetectedEncoder
{
    /// <summary>The ffmpeg encoder name, e.g. <c>h264_nvenc</c> or <c>libx264</c>.</summary>
    public string Name { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    /// <summary>The GPU vendor that runs it; <see cref="RenderGpuMode.CpuOnly"/> for software encoders.</summary>
    public RenderGpuMode GpuMode { get; init; } = RenderGpuMode.CpuOnly;
    /// <summary>
    /// Auto counts as not hardware, like CpuOnly, so only a vendor mode makes an encoder hardware.
    /// </summary>
    public bool IsHardware => GpuMode is not (RenderGpuMode.CpuOnly or RenderGpuMode.Auto);
}

/// <summary>
/// Lists the encoders that the ffmpeg build offers. A hardware encoder counts only when a
/// one-frame test encode succeeds, since builds list them whether or not the GPU is there.
/// The result is probed once per process.
/// </summary>
public static class HardwareEncoderDetector
{
    /// <summary>
    /// Order matters: ProbeAsync adds encoders in this order, so under Auto SelectFor takes NVIDIA
    /// before AMD before Intel. Every family that SelectFor can produce has one CpuOnly entry,
    /// which its First call needs.
    /// </summary>
    private static readonly (string Name, string Family, RenderGpuMode Mode, string Display)[] Known =
    [
        ("h264_nvenc", "h264", RenderGpuMode.Nvidia, "NVIDIA NVENC H.264"),
        ("hevc_nvenc", "hevc", RenderGpuMode.Nvidia, "NVIDIA NVENC HEVC"),
        ("av1_nvenc", "av1", RenderGpuMode.Nvidia, "NVIDIA NVENC AV1"),
        ("h264_amf", "h264", RenderGpuMode.Amd, "AMD AMF H.264"),
        ("hevc_amf", "hevc", RenderGpuMode.Amd, "AMD AMF HEVC"),
        ("h264_qsv", "h264", RenderGpuMode.Intel, "Intel Quick Sync H.264"),
        ("hevc_qsv", "hevc", RenderGpuMode.Intel, "Intel Quick Sync HEVC"),
        ("libx264", "h264", RenderGpuMode.CpuOnly, "x264 (CPU)"),
        ("libx265", "hevc", RenderGpuMode.CpuOnly, "x265 (CPU)"),
        ("libaom-av1", "av1", RenderGpuMode.CpuOnly, "AOM AV1 (CPU)"),
        ("libvpx-vp9", "vp9", RenderGpuMode.CpuOnly, "VP9 (CPU)"),
        ("libvpx", "vp8", RenderGpuMode.CpuOnly, "VP8 (CPU)"),
        ("prores_ks", "prores", RenderGpuMode.CpuOnly, "ProRes (CPU)"),
        ("dnxhd", "dnxhd", RenderGpuMode.CpuOnly, "DNxHD (CPU)"),
        ("mpeg2video", "mpeg2", RenderGpuMode.CpuOnly, "MPEG-2 (CPU)"),
    ];

    private static Task<List<DetectedEncoder>>? _probe;
    private static readonly object _lock = new();

    public static Task<List<DetectedEncoder>> GetAllAsync(string ffmpegPath)
    {
        // The task is cached, not the list, so concurrent callers await one probe. An empty result
        // also stays cached for the process, and the ffmpegPath of later calls is ignored.
        lock (_lock) return _probe ??= ProbeAsync(ffmpegPath);
    }

    /// <summary>
    /// The encoder for a job: a working hardware encoder of the format's codec family when the
    /// GPU mode allows one (Auto takes the first, a vendor mode only its own), else the software
    /// encoder of that family.
    /// </summary>
    public static DetectedEncoder SelectFor(RenderJob job, IReadOnlyList<DetectedEncoder> available)
    {
        // Formats not named here, such as MovH264 or GIF, use the h264 family.
        string family = job.Format switch
        {
            RenderOutputFormat.Mp4H265 => "hevc",
            RenderOutputFormat.Mp4Av1 or RenderOutputFormat.WebmAv1 => "av1",
            RenderOutputFormat.WebmVp9 => "vp9",
            RenderOutputFormat.WebmVp8 => "vp8",
            RenderOutputFormat.MovProRes422 => "prores",
            RenderOutputFormat.MovDnxhd => "dnxhd",
            RenderOutputFormat.VobMpeg2 => "mpeg2",
            _ => "h264",
        };
        if (job.GpuMode != RenderGpuMode.CpuOnly)
        {
            // Encoders whose names are not in Known get a null family and never match.
            var hardware = available.FirstOrDefault(e => e.IsHardware && FamilyOf(e.Name) == family
                && (job.GpuMode == RenderGpuMode.Auto || e.GpuMode == job.GpuMode));
            if (hardware != null) return hardware;
        }
        var known = Known.First(k => k.Family == family && k.Mode == RenderGpuMode.CpuOnly);
        // If ffmpeg did not list the software encoder, one is still built with its name and the
        // default CpuOnly mode.
        return available.FirstOrDefault(e => e.Name == known.Name)
            ?? new DetectedEncoder { Name = known.Name, DisplayName = known.Display };
    }

    /// <summary>
    /// FirstOrDefault on this tuple array yields a default tuple, whose Family is null, when no
    /// name matches.
    /// </summary>
    private static string? FamilyOf(string name) => Known.FirstOrDefault(k => k.Name == name).Family;

    private static async Task<List<DetectedEncoder>> ProbeAsync(string ffmpegPath)
    {
        var found = new List<DetectedEncoder>();
        var (exit, listing) = await RunAsync(ffmpegPath, "-hide_banner -encoders");
        if (exit != 0) return found;
        // Each encoder line holds a flags column whose leading V marks video, then the encoder
        // name. Trim removes a trailing carriage return, and lines with fewer than two parts are
        // dropped.
        var names = new HashSet<string>(listing.Split('\n')
            .Select(l => l.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length >= 2 && p[0].StartsWith('V'))
            .Select(p => p[1]));
        foreach (var k in Known.Where(k => names.Contains(k.Name)))
        {
            if (k.Mode != RenderGpuMode.CpuOnly)
            {
                // Encodes one 256x256 black frame and discards the output. A nonzero exit means
                // the encoder is listed but cannot run here.
                var (testExit, _) = await RunAsync(ffmpegPath,
                    $"-hide_banner -loglevel error -f lavfi -i color=black:s=256x256:d=0.1 -frames:v 1 -c:v {k.Name} -f null -");
                if (testExit != 0) continue;
            }
            found.Add(new DetectedEncoder { Name = k.Name, DisplayName = k.Display, GpuMode = k.Mode });
        }
        AppLogger.LogInfo($"[HardwareEncoderDetector] Encoders: {string.Join(", ", found.Select(e => e.Name))}", "FFmpeg");
        return found;
    }

    private static async Task<(int Exit, string Output)> RunAsync(string ffmpegPath, string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(ffmpegPath, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            })!;
            // Stderr is drained at the same time as stdout, so a full pipe cannot stall ffmpeg.
            var stderr = p.StandardError.ReadToEndAsync();
            string stdout = await p.StandardOutput.ReadToEndAsync();
            await stderr;
            await p.WaitForExitAsync();
            return (p.ExitCode, stdout);
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing executable, returns exit -1, which ProbeAsync treats
            // as no encoders.
            AppLogger.LogWarning($"[HardwareEncoderDetector] {ffmpegPath} {args}: {ex.Message}", "FFmpeg");
            return (-1, string.Empty);
        }
    }
}
