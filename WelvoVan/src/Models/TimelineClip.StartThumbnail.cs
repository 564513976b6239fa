/*
 * Produces a still image for the clip's starting frame and stores its path in ClipThumbnailPath.
 * When the clip starts at zero and the media item's own thumbnail file exists, that file is
 * reused; otherwise a frame is extracted through FFmpegService. A counter bumped on each call,
 * together with the captured start time, lets an older call that finishes late drop its result.
 * The final assignment is marshalled to the application dispatcher when one exists and the caller
 * is on another thread.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Services;

namespace WelvoVan.Models;
/// <summary>
/// Represents a clip on the timeline
/// </summary>
public partial class TimelineClip : ObservableObject, IDisposable
{
    public async Task EnsureThumbnailAsync()
    {
        if (!CanGenerateStartThumbnail) return;

        // Each call takes a fresh token, so if another call starts or the start time changes while
        // extraction is awaited, the check after it discards this result.
        var expectedToken = ++_ensureThumbnailToken;
        var expectedSourceTime = SourceStartTime;

        // A zero start samples one third of a second in, not the very first frame.
        TimeSpan frameTime = SourceStartTime == TimeSpan.Zero
            ? TimeSpan.FromSeconds(1.0 / 3.0)
            : SourceStartTime;

        var videoPath = MediaItem?.EffectiveVideoSourcePath;
        if (string.IsNullOrEmpty(videoPath)) return;

        // Clamps a time at or past the end to 0.05 s before it, floored at zero; e.g. a 10 s item
        // with start 12 s samples at 9.95 s.
        if (MediaItem != null && MediaItem.Duration > TimeSpan.Zero && frameTime >= MediaItem.Duration)
        {
            frameTime = MediaItem.Duration - TimeSpan.FromSeconds(0.05);
            if (frameTime < TimeSpan.Zero) frameTime = TimeSpan.Zero;
        }

        string? generatedPath = null;

        if (SourceStartTime == TimeSpan.Zero)
        {
            var imageThumb = MediaItem?.ThumbnailPath;
            if (!string.IsNullOrEmpty(imageThumb) && System.IO.File.Exists(imageThumb))
            {
                generatedPath = imageThumb;
            }
        }

        if (generatedPath == null)
        {
            try
            {
                generatedPath = await WelvoVan.Services.FFmpegService.ExtractFrameThumbnailForClipAsync(
                    videoPath,
                    frameTime,
                    MediaItem!.Type);
            }
            catch
            {
                // An extraction failure leaves the existing thumbnail path unchanged.
                return;
            }
        }

        if (generatedPath == null ||
            _ensureThumbnailToken != expectedToken ||
            SourceStartTime != expectedSourceTime)
        {
            return;
        }

        var app = Application.Current;
        var dispatcher = app?.Dispatcher;

        if (dispatcher == null || dispatcher.CheckAccess())
        {
            ClipThumbnailPath = generatedPath;
        }
        else
        {
            await dispatcher.InvokeAsync(() =>
            {
                ClipThumbnailPath = generatedPath;
            });
        }
    }
}
