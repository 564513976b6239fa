using System.Windows;
using WelvoVan.Models;

namespace WelvoVan.ViewModels;

/// <summary>
/// Files dropped from Explorer straight onto the timeline: their media items join the media pool
/// before the clips are added, because a saved project keeps a clip's media through the pool,
/// and their waveform peaks are queued as the pool import queues them.
/// </summary>
public sealed class TimelineHistory
{
    public static TimelineHistory Instance { get; } = new();

    public void QueueClips(IEnumerable<MediaItem> mediaItems)
    {
        if (Application.Current?.MainWindow?.DataContext is not MainViewModel main) return;
        foreach (var item in mediaItems)
        {
            if (!main.MediaPool.MediaItems.Contains(item)) main.MediaPool.MediaItems.Add(item);
            if (item.Type == MediaType.Audio || item.HasAudioStream)
                _ = Task.Run(() => Services.MediaWaveformService.EnsureWaveformAsync(item));
        }
    }
}
