using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace WelvoVan.Services
{
    /// <summary>The viewer grading that a pool thumbnail may be taken with.</summary>
    public sealed class GradingParameters
    {
        public double Brightness { get; set; }
        public double Contrast { get; set; }
        public double Saturation { get; set; }
        public double Gamma { get; set; }
        public double Exposure { get; set; }
    }

    /// <summary>A pool thumbnail and the stream facts read with it.</summary>
    public sealed record ThumbnailInfo(BitmapSource? Thumbnail, string? PixelFormat, int BitDepth, BitmapSource? GridBitmap);

    /// <summary>The pool's thumbnails as bitmaps: one frame with its pixel format, or a strip of frames.</summary>
    public partial class FFmpegService
    {
        /// <summary>Motion data of the last thumbnail; the frame grab reads none, so it stays null.</summary>
        public object? LastMotionMetadata { get; private set; }

        public async Task<ThumbnailInfo> ExtractThumbnailAndInfoAsync(string filePath, double seconds, int droppedFrames,
            bool showScopes, bool enableGrading, bool agxTone, GradingParameters grading, CancellationToken ct = default)
        {
            string? path = await ExtractThumbnailAsync(filePath, TimeSpan.FromSeconds(seconds), ct);
            var probe = await ProbeMediaAsync(filePath);
            LastMotionMetadata = null;
            return new ThumbnailInfo(LoadFrozenBitmap(path),
                string.IsNullOrEmpty(probe.PixelFormat) ? null : probe.PixelFormat, probe.BitDepth, null);
        }

        /// <summary>One bitmap per time (null where a frame failed); null when none could be made.</summary>
        public async Task<List<BitmapSource?>?> ExtractThumbnailsAsync(string filePath, IList<double> times, int droppedFrames, CancellationToken ct = default)
        {
            var frames = new List<BitmapSource?>();
            foreach (double t in times)
                frames.Add(LoadFrozenBitmap(await ExtractThumbnailAsync(filePath, TimeSpan.FromSeconds(t), ct)));
            return frames.Exists(f => f != null) ? frames : null;
        }

        private static BitmapSource? LoadFrozenBitmap(string? path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
    }
}
