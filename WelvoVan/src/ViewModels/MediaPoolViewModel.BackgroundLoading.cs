/*
 * Enriches media-pool items after import and manages their proxies and waveform peaks. For each
 * item, the background loader starts first-frame thumbnail extraction for videos without blocking
 * and probes the file. It copies the probed stream details onto the item, then decides on proxy
 * generation and waveform building. The unsupported-codec check runs before proxy and waveform
 * work, and the type correction runs before the waveform check. Separate helpers rebuild waveform
 * peaks for every audible item one at a time, and re-enable proxies for a batch while recording a
 * single undo step.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Views;
using Microsoft.Win32;

namespace WelvoVan.ViewModels;

public partial class MediaPoolViewModel : ObservableObject
{
    /// <summary>
    /// Every failure inside is caught and logged rather than thrown. Proxy, thumbnail and waveform
    /// work is started on the thread pool and not awaited, so this method can finish before that
    /// work does.
    /// </summary>
    async Task LoadMediaInfoInBackgroundAsync(MediaItem item, CancellationToken cancellationToken)
    {
        try
        {
            if (cancellationToken.IsCancellationRequested)
                return;

            // A video gets a thumbnail job only when it has no thumbnail path or the file at that
            // path is gone. Probing below goes ahead at the same time as extraction.
            if (item.Type == MediaType.Video)
            {
                // Video: use thumbnail service
                if (string.IsNullOrEmpty(item.ThumbnailPath) || !File.Exists(item.ThumbnailPath))
                {
                    // Fire-and-forget thumbnail generation
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            string? thumbnailPath = await Services.VideoThumbnailService.FrameExtractor.ExtractFirstFrameAsync(
                                item.FilePath, cancellationToken);

                            // The path is assigned only if the run was not cancelled and the
                            // extracted file exists. Every other outcome, including an exception,
                            // marks the thumbnail Failed at progress 100 so the item stops showing
                            // generation.
                            if (!cancellationToken.IsCancellationRequested && thumbnailPath != null && File.Exists(thumbnailPath))
                            {
                                item.ThumbnailPath = thumbnailPath;
                            }
                            else
                            {
                                item.IsThumbnailGenerating = false;
                                item.ThumbnailStatus = ThumbnailStatus.Failed;
                                item.ThumbnailGenerationProgress = 100;
                            }
                        }
                        catch
                        {
                            item.IsThumbnailGenerating = false;
                            item.ThumbnailStatus = ThumbnailStatus.Failed;
                            item.ThumbnailGenerationProgress = 100;
                        }
                    }, cancellationToken);
                }
            }
            else
            {
                // Images and audio: no thumbnail, clear spinner
                item.IsThumbnailGenerating = false;
                // Images and audio never get an extracted thumbnail, so they go straight to the
                // Failed/100 state.
                item.ThumbnailStatus = ThumbnailStatus.Failed;
                item.ThumbnailGenerationProgress = 100;
            }

            // The probe is not given the token, so cancellation is checked once it returns and a
            // cancelled item receives none of the probed fields.
            var enrichedInfo = await _mediaInfoService.ProbeMediaAsync(item.FilePath);
            if (cancellationToken.IsCancellationRequested)
                return;

            // A zero or negative probed duration keeps whatever duration the item already had.
            if (enrichedInfo.Duration > TimeSpan.Zero)
                item.Duration = enrichedInfo.Duration;
            item.HasVideoStream = enrichedInfo.HasVideoStream;
            item.HasAudioStream = enrichedInfo.HasAudioStream;
            item.VideoCodec = enrichedInfo.VideoCodec;
            item.AudioCodec = enrichedInfo.AudioCodec;
            item.FrameRate = enrichedInfo.FrameRate;
            item.Width = enrichedInfo.Width;
            item.Height = enrichedInfo.Height;
            item.Rotation = enrichedInfo.Rotation;
            item.FileSizeBytes = enrichedInfo.FileSizeBytes;
            item.PixelFormat = enrichedInfo.PixelFormat;
            item.BitDepth = enrichedInfo.BitDepth;

            // An unsupported item is logged and the dialog is opened on the UI thread without
            // waiting for it to close. The early return skips proxy generation, the type
            // correction and waveform building for that item.
            if (UnsupportedCodecService.IsUnsupported(item))
            {
                AppLogger.LogWarning($"Unsupported media detected — {item.FileName}. Skipped automatic proxy generation.", "VideoThumbnailService");
                await InvokeOnUiAsync(() =>
                {
                    _ = UnsupportedMediaDialog.ShowAsync();
                });
                return;
            }
            else
            {
                bool isProxyEligible = item.Type == MediaType.Video || item.Type == MediaType.Image;
                if (isProxyEligible)
                {
                    // HEVC video is proxied even when the create-proxies setting is off.
                    bool shouldProxy = IsCreateProxiesEnabled
                        || UnsupportedCodecService.IsHevcCodec(item.VideoCodec);
                    if (shouldProxy && !cancellationToken.IsCancellationRequested && ProxyService.NeedsProxy(item))
                    {
                        // When a proxy that already exists can be attached, no generation job is
                        // started.
                        if (ProxyService.TryAttachExistingProxy(item))
                        {
                            AppLogger.LogInfo($"Attached existing proxy for {item.FileName}.", "ProxyService");
                        }
                        else
                        {
                            ProxyService.UpdateProxyResolutionLabel(item);
                            // The flag is raised before the job starts, and the finally block
                            // clears it on the UI thread whether generation succeeded, threw or
                            // was cancelled.
                            item.IsProxyGenerating = true;
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    await ProxyService.EnsureProxyForItemAsync(item, cancellationToken);
                                }
                                catch (Exception proxyEx)
                                {
                                    AppLogger.LogWarning($"Batch proxy generation failed for {item.FileName}: {proxyEx.Message}", "ProxyService");
                                }
                                finally
                                {
                                    await InvokeOnUiAsync(() => item.IsProxyGenerating = false);
                                }
                            });
                        }
                    }
                }
            }

            // An item imported as Video whose probe reports Audio becomes Audio. This happens
            // before the waveform check, so the corrected type decides whether peaks are built.
            // Image items keep their type.
            if (enrichedInfo.Type != item.Type && item.Type != MediaType.Image)
            {
                // Preserve Image type for imported still photos; for Image items the
                // enriched info only fills in dimensions / fps.
                item.Type = enrichedInfo.Type;
            }

            // Keep the waveform peaks in sync with the clip's enriched duration.
            if (item.Type == MediaType.Audio || item.HasAudioStream)
                _ = Task.Run(() => MediaWaveformService.EnsureWaveformAsync(item), cancellationToken);
        }
        catch (Exception ex)
        {
            // Thumbnail state is reset only if it still shows generating, so a thumbnail job
            // already finished is not overwritten.
            AppLogger.LogWarning($"Background media info failed for {item.FileName}: {ex.Message}", "VideoThumbnailService");
            if (item.IsThumbnailGenerating)
            {
                // Clear the generation state even on failure so the thumbnail shows its error/placeholder state
                item.ThumbnailStatus = ThumbnailStatus.Failed;
                item.IsThumbnailGenerating = false;
                item.ThumbnailGenerationProgress = 100;
            }
        }
    }

    /// <summary>
    /// Rebuilds peaks for present, audible items that have a path, one after another, reporting
    /// progress in the status bar.
    /// </summary>
    async Task RebuildWaveformPeaksAsync()
    {
        var items = MediaItems
            .Where(m => !m.IsMissing &&
                        (m.Type == MediaType.Audio || m.HasAudioStream) &&
                        !string.IsNullOrEmpty(m.FilePath))
            .ToList();

        if (items.Count == 0)
        {
            StatusMessage = "No media to (re)generate waveform peaks for.";
            return;
        }

        StatusMessage = $"Rebuilding waveform peaks for {items.Count} item(s)...";

        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            StatusMessage = $"Rebuilding waveform peaks {i + 1}/{items.Count}: {item.FileName}";
            try
            {
                // A failure on one item is logged and the loop moves on. The final message still
                // counts all items; with 3 items and a failure on the second, it reads "Rebuilt
                // waveform peaks for 3 item(s)."
                await AudioPeakService.Instance.RebuildPeaksAsync(
                    item.FilePath, item, item.Duration.TotalSeconds);
            }
            catch (Exception ex)
            {
                AppLogger.LogWarning($"Rebuild waveform failed for {item.FileName}: {ex.Message}", "VideoThumbnailService");
            }
        }

        StatusMessage = $"Rebuilt waveform peaks for {items.Count} item(s).";
        AppLogger.LogInfo($"Rebuilt waveform peaks for {items.Count} media item(s).", "VideoThumbnailService");
    }

    /// <summary>
    /// Only present video and image items whose proxy is not suppressed are handled. Distinct
    /// ensures each item gets only one undo entry.
    /// </summary>
    async Task EnableProxyForItemsAsync(IEnumerable<MediaItem> items)
    {
        var toEnable = items
            .Where(m => m != null && !m.IsMissing && !m.ProxySuppressed &&
                        (m.Type == MediaType.Video || m.Type == MediaType.Image))
            .Distinct()
            .ToList();

        if (toEnable.Count == 0)
            return;

        // The prior proxy state is captured before ActivateProxy changes it, so undo can restore
        // it.
        var origDisabled = toEnable.ToDictionary(m => m, m => (m.ProxyDisabled, m.IsProxyActive, m.ProxyFilePath));

        var needsResume = new List<MediaItem>();
        foreach (var item in toEnable)
        {
            // When activation fails, the item is resumed if it still needs a proxy or a proxy file
            // is already on disk. Otherwise it stays inactive.
            if (!ProxyService.ActivateProxy(item))
            {
                // No active proxy — resume when one is needed or a proxy file already exists.
                if (ProxyService.NeedsProxy(item) || (!string.IsNullOrEmpty(item.ProxyFilePath) && File.Exists(item.ProxyFilePath)))
                    needsResume.Add(item);
            }
        }

        if (needsResume.Count > 0)
        {
            StatusMessage = needsResume.Count == 1
                ? $"Resuming proxy for {needsResume[0].FileName}..."
                : $"Resuming proxies for {needsResume.Count} item(s)...";
            // The resumes run concurrently. An exception from any of them propagates out of this
            // method before the undo step is recorded.
            await Task.WhenAll(needsResume.Select(ProxyService.ResumeProxyForItemAsync));
        }

        var actions = toEnable.Select(m =>
        {
            var orig = origDisabled[m];
            return (IUndoableAction)new ProxyToggleUndoAction(this, m,
                orig.ProxyDisabled, orig.IsProxyActive, orig.ProxyFilePath);
        }).ToList();
        // All items in the batch share one composite undo step. If no undo service is set, nothing
        // is recorded.
        UndoRedoService?.Record(new CompositeUndoableAction(
            "Enable Proxy", actions!));

        // The count uses the state after the resumes. With 4 items of which 3 end up active, the
        // message is "Proxy enabled for 3/4 item(s)."
        var attached = toEnable.Count(m => m.IsProxyActive);
        StatusMessage = attached == toEnable.Count
            ? $"Proxy enabled for {toEnable.Count} item(s)."
            : $"Proxy enabled for {attached}/{toEnable.Count} item(s).";
    }

    /// <summary>Timeline "Switch back to proxies": re-enables the items' proxies, resuming those not yet built.</summary>
    public Task SwitchBackToProxiesAsync(IEnumerable<MediaItem> items, ProjectSettings settings) => EnableProxyForItemsAsync(items);

    /// <summary>A finished proxy: the item stops showing generation and the timeline graph refreshes.</summary>
    public Task HandleProxyCompletedAsync(MediaItem item)
    {
        // The work is synchronous. The method returns an already completed task.
        item.IsProxyGenerating = false;
        OnTimelineGraphChanged?.Invoke();
        return Task.CompletedTask;
    }
}
