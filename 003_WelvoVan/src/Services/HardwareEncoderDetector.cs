using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace WelvoVan.Services.RenderPipeline;

/// <summary>One video encoder that the ffmpeg build offers and that works on this machine.</summary>
public sealed class DetectedEncoder
{
    public DetectedEncoder(string name, string displayName, RenderGpuMode gpuMode)
    {
        Name = name;
        DisplayName = displayName;
        GpuMode = gpuMode;
    }

    /// <summary>The ffmpeg encoder name, e.g. h264_nvenc.</summary>
    public string Name { get; }
    public string DisplayName { get; }
    public RenderGpuMode GpuMode { get; }
    public bool IsHardware => GpuMode != RenderGpuMode.CpuOnly;
    public override string ToString() => DisplayName;
}

/// <summary>
/// Lists the encoders of an ffmpeg build (<c>ffmpeg -encoders</c>). Hardware encoders count only
/// when a one-frame test encode succeeds, because a build lists them whether or not the GPU and
/// its driver are there.
/// </summary>
public static class HardwareEncoderDetector
{
    private static readonly (string Name, string Display, RenderGpuMode Mode)[] Known =
    {
        ("h264_nvenc", "NVIDIA NVENC H.264", RenderGpuMode.Nvidia),
        ("hevc_nvenc", "NVIDIA NVENC HEVC", RenderGpuMode.Nvidia),
        ("av1_nvenc", "NVIDIA NVENC AV1", RenderGpuMode.Nvidia),
        ("h264_amf", "AMD AMF H.264", RenderGpuMode.Amd),
        ("hevc_amf", "AMD AMF HEVC", RenderGpuMode.Amd),
        ("av1_amf", "AMD AMF AV1", RenderGpuMode.Amd),
        ("h264_qsv", "Intel Quick Sync H.264", RenderGpuMode.Intel),
        ("hevc_qsv", "Intel Quick Sync HEVC", RenderGpuMode.Intel),
        ("av1_qsv", "Intel Quick Sync AV1", RenderGpuMode.Intel),
        ("libx264", "x264 (CPU)", RenderGpuMode.CpuOnly),
        ("libx265", "x265 (CPU)", RenderGpuMode.CpuOnly),
        ("libsvtav1", "SVT-AV1 (CPU)", RenderGpuMode.CpuOnly),
        ("libaom-av1", "AOM AV1 (CPU)", RenderGpuMode.CpuOnly),
        ("libvpx", "VP8 (CPU)", RenderGpuMode.CpuOnly),
        ("libvpx-vp9", "VP9 (CPU)", RenderGpuMode.CpuOnly),
        ("prores_ks", "ProRes (CPU)", RenderGpuMode.CpuOnly),
    };

    private static readonly Dictionary<string, Task<List<DetectedEncoder>>> _cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>All usable encoders of the given ffmpeg; probed once per path.</summary>
    public static Task<List<DetectedEncoder>> GetAllAsync(string ffmpegPath)
    {
        lock (_cache)
        {
            if (!_cache.TryGetValue(ffmpegPath ?? string.Empty, out var task))
                _cache[ffmpegPath ?? string.Empty] = task = ProbeAsync(ffmpegPath);
            return task;
        }
    }

    private static async Task<List<DetectedEncoder>> ProbeAsync(string ffmpegPath)
    {
        var found = new List<DetectedEncoder>();
        if (string.IsNullOrEmpty(ffmpegPath)) return found;
        var listing = await FFmpegService.RunAsync(ffmpegPath, new[] { "-hide_banner", "-encoders" });
        if (listing.ExitCode != 0) return found;
        // Lines look like " V....D h264_nvenc           NVIDIA NVENC H.264 encoder".
        var names = new HashSet<string>(listing.StdOut.Split('\n')
            .Select(l => l.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length >= 2 && p[0].Length == 6 && p[0][0] == 'V')
            .Select(p => p[1]), StringComparer.Ordinal);

        var checks = Known.Where(k => names.Contains(k.Name)).Select(async k =>
        {
            if (k.Mode == RenderGpuMode.CpuOnly) return new DetectedEncoder(k.Name, k.Display, k.Mode);
            var test = await FFmpegService.RunAsync(ffmpegPath, new[] { "-hide_banner", "-v", "error", "-f", "lavfi", "-i",
                "color=c=black:s=256x256:d=0.1", "-frames:v", "1", "-c:v", k.Name, "-f", "null", "-" });
            return test.ExitCode == 0 ? new DetectedEncoder(k.Name, k.Display, k.Mode) : null;
        });
        foreach (var e in await Task.WhenAll(checks))
            if (e != null) found.Add(e);
        return found;
    }
}
