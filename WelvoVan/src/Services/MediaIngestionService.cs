using System.IO;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services;

/// <summary>
/// Brings a picked file into the project for "replace clip from file": the media pool's item for
/// the file (imported when the pool has none) and the length a clip of it takes.
/// </summary>
public static class MediaIngestionService
{
    public sealed class MediaIngestionResult
    {
        public MediaItem Media { get; init; } = null!;
        public double NetDurationSeconds { get; init; }
        public bool IsStaticImage { get; init; }
        public bool IsAudioOnly { get; init; }
    }

    /// <summary>The media kind by extension; null for a file import does not accept.</summary>
    public static MediaType? ClassifyExtension(string filePath) =>
        MediaItem.SupportedExtensions.Contains(Path.GetExtension(filePath)) ? MediaItem.GetMediaType(filePath) : null;

    /// <summary>Video goes through the pool's full import (progress window, bin, background work).</summary>
    public static async Task<MediaIngestionResult> IngestVideoAsync(string filePath, MainViewModel vm)
    {
        var media = FindInPool(filePath, vm);
        if (media == null)
        {
            await vm.MediaPool.AddFilesAsync(new[] { filePath });
            media = FindInPool(filePath, vm);
        }
        return Result(media ?? throw new InvalidOperationException("Import failed: " + filePath));
    }

    public static MediaIngestionResult IngestAudio(string filePath, MainViewModel vm) => Result(FindOrProbe(filePath, vm));

    public static MediaIngestionResult IngestImage(string filePath, MainViewModel vm) => Result(FindOrProbe(filePath, vm));

    private static MediaItem? FindInPool(string filePath, MainViewModel vm) =>
        vm.MediaPool.MediaItems.FirstOrDefault(m => string.Equals(m.FilePath, filePath, StringComparison.OrdinalIgnoreCase));

    private static MediaItem FindOrProbe(string filePath, MainViewModel vm)
    {
        var media = FindInPool(filePath, vm);
        if (media != null) return media;
        media = FFmpegService.CreateMediaItemsFromFiles(new[] { filePath }).FirstOrDefault() ?? new MediaItem(filePath);
        vm.MediaPool.MediaItems.Add(media);
        return media;
    }

    /// <summary>A still takes the default still length, as an imported sequence gives it.</summary>
    private static MediaIngestionResult Result(MediaItem media) => new()
    {
        Media = media,
        IsStaticImage = media.Type == MediaType.Image,
        IsAudioOnly = media.Type == MediaType.Audio,
        NetDurationSeconds = media.Type == MediaType.Image || media.Duration <= TimeSpan.Zero
            ? XmemlImportService.DefaultStillDurationSeconds
            : media.Duration.TotalSeconds,
    };
}
