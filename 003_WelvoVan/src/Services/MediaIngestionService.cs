using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services;

/// <summary>
/// Brings one file into the media pool for a clip replacement: the pool's item for that path, or a
/// new probed one, with the length the replacing clip takes.
/// </summary>
public static class MediaIngestionService
{
    public sealed record MediaIngestionResult(MediaItem Media, double NetDurationSeconds, bool IsStaticImage, bool IsAudioOnly);

    /// <summary>The media kind by extension; an extension the pool does not take gives Text (not ingested).</summary>
    public static MediaType ClassifyExtension(string filePath) =>
        MediaItem.SupportedExtensions.Contains(Path.GetExtension(filePath)) ? MediaItem.GetMediaType(filePath) : MediaType.Text;

    public static async Task<MediaIngestionResult> IngestVideoAsync(string filePath, MainViewModel mainVm)
    {
        var media = await Task.Run(() => Ingest(filePath, mainVm, probe: true));
        return new MediaIngestionResult(media, media.Duration.TotalSeconds, false, false);
    }

    public static MediaIngestionResult IngestAudio(string filePath, MainViewModel mainVm)
    {
        var media = Ingest(filePath, mainVm, probe: true);
        return new MediaIngestionResult(media, media.Duration.TotalSeconds, false, true);
    }

    /// <summary>An image has no length of its own; it takes the pool's three seconds.</summary>
    public static MediaIngestionResult IngestImage(string filePath, MainViewModel mainVm)
    {
        var media = Ingest(filePath, mainVm, probe: false);
        if (media.Duration <= TimeSpan.Zero) media.Duration = TimeSpan.FromSeconds(3);
        return new MediaIngestionResult(media, media.Duration.TotalSeconds, true, false);
    }

    private static MediaItem Ingest(string filePath, MainViewModel mainVm, bool probe)
    {
        var pool = mainVm.MediaPool;
        var existing = pool?.MediaItems.FirstOrDefault(m => string.Equals(m.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
        if (existing != null) return existing;
        var media = new MediaItem(filePath);
        if (probe) MediaProbeService.FillFromProbe(media);
        System.Windows.Application.Current?.Dispatcher.Invoke(() => pool?.MediaItems.Add(media));
        return media;
    }
}
