using System.IO;
using WelvoVan.Models;

namespace WelvoVan.Services
{
    /// <summary>Fills size, rate, codecs and duration of a pool item from ffprobe.</summary>
    public static class MediaProbeService
    {
        public static void FillFromProbe(MediaItem media)
        {
            if (media == null || !File.Exists(media.FilePath)) return;
            var ffmpeg = FFmpegService.Instance ?? new FFmpegService();
            var info = ffmpeg.ProbeAsync(media.FilePath).GetAwaiter().GetResult();
            if (info != null) FFmpegService.ApplyProbe(media, info.Value);
            media.FileSizeBytes = new FileInfo(media.FilePath).Length;
        }
    }

    public static class MediaProxyService
    {
        /// <summary>
        /// Reads the codecs inside the container and true when one of them is not supported, so the
        /// item is rejected before a proxy is made.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> ProbeForContainerCodecsAsync(MediaItem media)
        {
            if (media == null || !File.Exists(media.FilePath)) return false;
            var ffmpeg = FFmpegService.Instance ?? new FFmpegService();
            var info = await ffmpeg.ProbeAsync(media.FilePath);
            if (info != null) FFmpegService.ApplyProbe(media, info.Value);
            return UnsupportedCodecService.IsUnsupported(media);
        }
    }

    public static class VideoThumbnailService
    {
        public static class FrameExtractor
        {
            /// <summary>Thumbnail of the first frame, cached; null when ffmpeg gives none.</summary>
            public static System.Threading.Tasks.Task<string?> ExtractFirstFrameAsync(string filePath, System.Threading.CancellationToken ct) =>
                FFmpegService.ExtractThumbnailAsync(filePath, System.TimeSpan.Zero, ct);
        }
    }
}
