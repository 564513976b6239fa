/*
 * Declares the media operations the editor asks of ffmpeg and ffprobe. These cover probing a file
 * into a MediaItem, single and batched thumbnail extraction, waveform samples, and exporting video
 * and audio clips over a time range. Several of the asynchronous methods take a CancellationToken.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WelvoVan.Models;
using WelvoVan.Services.RenderPipeline;

namespace WelvoVan.Services
{
    public interface IFFmpegService
    {
        /// <summary>
        /// In FFmpegService this is true only when the resolved ffmpeg file exists; an unresolved
        /// path is an empty string, which gives false.
        /// </summary>
        bool IsAvailable { get; }
        string FFmpegPath { get; }
        string FFprobePath { get; }

        Task<MediaItem> ProbeMediaAsync(string filePath);
        Task<string> GenerateThumbnailAsync(string filePath, TimeSpan position, MediaType mediaType);
        Task<string> GenerateFastMediaPoolThumbnailAsync(string filePath, MediaType mediaType);
        Task<string> ExtractFrameThumbnailAsync(string filePath, TimeSpan position, MediaType mediaType);
        object? LastMotionMetadata { get; }
        Task<ThumbnailInfo> ExtractThumbnailAndInfoAsync(string filePath, double seconds, int droppedFrames,
            bool showScopes, bool enableGrading, bool agxTone, GradingParameters grading, CancellationToken ct = default);
        /// <summary>
        /// Both the list and its entries are nullable, so callers must handle a null result as well
        /// as null frames.
        /// </summary>
        Task<List<System.Windows.Media.Imaging.BitmapSource?>?> ExtractThumbnailsAsync(string filePath, IList<double> times, int droppedFrames, CancellationToken ct = default);
        Task<float[]> ExtractWaveformDataAsync(
            string filePath,
            double knownDurationSeconds = 0,
            CancellationToken cancellationToken = default);
        /// <summary>
        /// The range from rangeStart to rangeEnd bounds the exported span, and progress receives
        /// double values as the export advances.
        /// </summary>
        Task ExportCompositionAsync(List<TimelineClip> videoClips, List<TimelineClip> audioClips, string outputPath,
            TimeSpan rangeStart, TimeSpan rangeEnd, string resolution, string fps, string bitrate, bool includeAudio,
            IProgress<double> progress, System.Threading.CancellationToken cancellationToken);
    }
}
