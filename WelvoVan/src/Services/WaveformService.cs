using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using WelvoVan.Models;

namespace WelvoVan.Services
{
    /// <summary>Waveform pictures of audio, drawn by ffmpeg's showwavespic into a cache folder.</summary>
    public static class WaveformService
    {
        private static string CacheDirectory => Path.Combine(FLEXStorageService.AudioPeaksDirectory, "Images");

        public static void ClearCache()
        {
            try { if (Directory.Exists(CacheDirectory)) Directory.Delete(CacheDirectory, true); }
            catch (Exception ex) { AppLogger.LogWarning($"Waveform cache not cleared: {ex.Message}", "WaveformService"); }
        }

        /// <summary>
        /// A PNG of the file's audio, 100 pixels per second at the given frame rate's resolution
        /// at most 8000 wide; null when there is no audio or no ffmpeg.
        /// </summary>
        public static string? ComputeAudioPeaks(string filePath, double durationSeconds, double fps, IDialogService? dialogService = null)
        {
            string ffmpeg = FFmpegService.FFmpegExecutablePath;
            if (string.IsNullOrEmpty(ffmpeg) || !File.Exists(filePath) || durationSeconds <= 0) return null;
            Directory.CreateDirectory(CacheDirectory);
            var fi = new FileInfo(filePath);
            string target = Path.Combine(CacheDirectory, $"{Path.GetFileNameWithoutExtension(filePath)}_{fi.Length:x}_{fi.LastWriteTimeUtc.Ticks:x}.png");
            if (File.Exists(target)) return target;
            int width = (int)Math.Clamp(durationSeconds * Math.Max(25, Math.Min(100, fps * 4)), 64, 8000);
            var r = FFmpegService.RunAsync(ffmpeg, new[] { "-y", "-v", "error", "-i", filePath, "-filter_complex",
                $"aformat=channel_layouts=mono,showwavespic=s={width.ToString(CultureInfo.InvariantCulture)}x64:colors=white", "-frames:v", "1", target })
                .GetAwaiter().GetResult();
            return r.ExitCode == 0 && File.Exists(target) ? target : null;
        }
    }

    /// <summary>Keeps a pool item's waveform peaks current through <see cref="AudioPeakService"/>.</summary>
    public static class MediaWaveformService
    {
        public static async Task EnsureWaveformAsync(MediaItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.FilePath)) return;
            var peaks = await AudioPeakService.Instance.GetOrQueuePeaksAsync(item.FilePath, item.Duration.TotalSeconds);
            if (peaks != null) item.WaveformData = peaks;
        }
    }
}
