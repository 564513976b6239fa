using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.ViewModels;

/// <summary>The inspector's stabiliser settings for one run.</summary>
public sealed record StabilizeSettings(double ShakeTolerance, double SmoothLevel, double StabilizeSpeed,
    double Crop, double Zoom, double CheerDepth, double ThinningConcentration);

public partial class MediaPoolViewModel : ObservableObject
{
    /// <summary>
    /// Stabilises a pool item (vidstab, two ffmpeg passes) and adds the result to the pool; the
    /// caller swaps it into the clip. Failures come back as the error text.
    /// </summary>
    public async Task<(bool Success, string? Error, MediaItem? NewMediaItem)> StabilizeVideoAsync(
        MediaItem media, StabilizeSettings settings, IProgress<double>? progress = null)
    {
        try
        {
            StabilizationResult result = await new VideoStabilizerService().StabilizeVideoAsync(media.FilePath, null,
                (int)Math.Clamp(settings.ShakeTolerance, 1, 10), (int)Math.Clamp(settings.StabilizeSpeed, 1, 15),
                (int)Math.Clamp(settings.SmoothLevel, 1, 100), Math.Clamp(settings.Zoom, 0, 20),
                new Progress<StabilizationProgress>(p => progress?.Report(p.Percent)));
            await AddFilesAsync(new[] { result.OutputPath });
            return (true, null, MediaItems.FirstOrDefault(m => m.FilePath == result.OutputPath));
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Stabilization failed", "MediaPool", ex);
            return (false, ex.Message, null);
        }
    }
}
