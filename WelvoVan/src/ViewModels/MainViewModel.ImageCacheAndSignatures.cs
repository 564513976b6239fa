/*
 * Builds diagnostic playhead summaries, keeps a process-wide bitmap cache of up to 64 decoded
 * images, chooses the video path to decode per clip, and computes equality checks and signatures
 * for effects and motion keyframes. The logging methods share one layout: each walks up to
 * MaxPreviewLayers tracks, uses VisibleClipAt to find the clip under the playhead, and describes
 * it with DeepClipDesc. Image loads go through LoadBitmapNoLock and CacheBitmap, either
 * synchronously or on a background task whose callback returns to the UI dispatcher. BitmapCache,
 * BitmapCacheOrder and BitmapsLoading are static, so every MainViewModel instance shares them.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Services.AudioEngine;
using Microsoft.Web.WebView2.Wpf;

namespace WelvoVan.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Deep playback / temporal logging (not state-change diagnostics alone).
    /// </summary>
    private void LogPlaybackDeepTick(TimeSpan pos, string origin, double deltaMs)
    {
        // Both switches must be on; with either off, no string is built and
        // _lastDescribedTopClipId further down is left unchanged.
        if (!AppLogger.DeepPlaybackLoggingEnabled || !TimelineDebugLogger.Enabled)
            return;

        var line = new StringBuilder();
        line.Append($"[TIMELINE] [PLAYBACK_TICK] origin={origin} playheadMs={pos.TotalMilliseconds:0.000} " +
                    $"timelineDurationMs={Timeline.TimelineDuration.TotalMilliseconds:0.000} " +
                    $"timelineDeriv={GetEffectivePlaybackSpeedAt(pos):0.###} deltaMs={deltaMs:0.000} layersActive=");
        // Tracks beyond MaxPreviewLayers are not described, and a timeline with no tracks leaves
        // "layersActive=" empty.
        var layerCount = Math.Min(MaxPreviewLayers, Timeline.Tracks.Count);
        for (var i = 0; i < layerCount; i++)
        {
            var track = Timeline.Tracks[i];
            TimelineClip? clip = null;
            var mutedAdj = "";
            // A muted track always reports no clip and gets no grace fallback, so its entry shows
            // the DeepClipDesc output for null.
            if (!track.IsMuted)
            {
                clip = VisibleClipAt(track, pos);
                if (clip == null)
                {
                    // This runs only when nothing is visible. It catches a clip whose end lies
                    // within 50 ms after the playhead, for example a clip ending at 1030 ms while
                    // the playhead is at 1000 ms, and tags it "(last-grace)".
                    clip = ClipEndedWithinGrace(track, pos, 50);
                    if (clip != null)
                        mutedAdj = "(last-grace)";
                }
            }

            if (i > 0)
                line.Append(' ');
            line.Append($"V{i}={DeepClipDesc(clip, pos)}{mutedAdj}");

            // The next clip is the one with the earliest start strictly after the playhead,
            // whatever its ZIndex. A clip starting exactly at the playhead counts as visible, not
            // as next.
            var next = track.IsMuted
                ? null
                : track.Clips
                    .Where(c => c.StartTime > pos)
                    .OrderBy(c => c.StartTime)
                    .FirstOrDefault();
            var nextDesc = next == null
                ? "none"
                : $"{next.Name}@{next.StartTime.TotalMilliseconds:0.000}ms";
            line.Append($" next={nextDesc}");
        }

        line.Append("; previewHost=");
        string host;
        // Video takes precedence over audio when both are active, so only one seek offset is
        // reported.
        if (Preview.HasActiveVideo)
            host = $"video:{Preview.ActiveClipName} seekMs={Preview.VideoSeekOffset.TotalMilliseconds:0.000}";
        else if (Preview.HasActiveAudio)
            host = $"audio:{Preview.ActiveClipName} seekMs={Preview.AudioSeekOffset.TotalMilliseconds:0.000}";
        else
            host = "none";
        line.Append(host);

        line.Append($"; nativeOverlay={IsActiveVideoClipUnderCursor()} nativeEng={Preview.UseNativeEngine}/avail{Preview.NativeEngineAvailable}/engaged{Preview.NativeEngineEngaged}/segs={Preview.NativeSegments?.Count ?? 0}");
        line.Append($"; scrub={Preview.IsUserScrubPending} isPlaying={Preview.IsPlaying}");

        // This is a side effect of logging. The field is updated only on ticks where both logging
        // switches are on, and it holds the top track's visible clip id or null.
        _lastDescribedTopClipId = Timeline.Tracks.Count > 0 ? VisibleClipAt(Timeline.Tracks[0], pos)?.Id : null;

        if (_audioMixerEngine.IsAudioPlaying)
        {
            var audioSec = _audioMixerEngine.GetPlaybackPositionSeconds();
            // A positive value means the mixer runs ahead of the playhead. For example, a mixer at
            // 10.020 s against a playhead at 10.000 s gives mixMinusVideoMs=20.000.
            var audioDeltaMs = (audioSec - pos.TotalSeconds) * 1000;
            line.Append($"; mixerWallSec={audioSec:0.###} mixMinusVideoMs={audioDeltaMs:0.000}");
        }
        else
            line.Append("; mixer=idle");

        // The text is materialized before the call, so the lambda only returns a finished string
        // and does not read timeline state later.
        var text = line.ToString();
        TimelineDebugLogger.LogThrottled(
            "LOGPB_DEEP",
            "Playback",
            100,
            () => text);
    }

    /// <summary>
    /// Temporal PlayHead truth at a log origin.
    /// Enable with AppLogger.DeepPlaybackLoggingEnabled.
    /// </summary>
    private void LogPlaybackDeepState(TimeSpan position, string origin)
    {
        // Only the deep-playback switch is checked here. TimelineDebugLogger.Enabled is not
        // required, unlike in LogPlaybackDeepTick.
        if (!AppLogger.DeepPlaybackLoggingEnabled)
            return;

        var line = new StringBuilder();
        line.Append($"[PLAYDEEP] origin={origin} playheadMs={position.TotalMilliseconds:0.000} " +
                    $"timelineDurationMs={Timeline.TimelineDuration.TotalMilliseconds:0.000} " +
                    $"isPlaying={Preview.IsPlaying} layersActive=");
        var layerCount = Math.Min(MaxPreviewLayers, Timeline.Tracks.Count);
        for (var i = 0; i < layerCount; i++)
        {
            var track = Timeline.Tracks[i];
            // No grace lookup is done here, so a clip that has just ended shows as no clip.
            var clip = track.IsMuted ? null : VisibleClipAt(track, position);
            if (i > 0)
                line.Append(' ');
            line.Append($"V{i}={DeepClipDesc(clip, position)}");
        }

        line.Append($"; nativeEng={Preview.UseNativeEngine}/avail{Preview.NativeEngineAvailable}/engaged{Preview.NativeEngineEngaged}/segs={Preview.NativeSegments?.Count ?? 0}");
        line.Append($"; scrub={Preview.IsUserScrubPending}");
    }

    /// <summary>
    /// Compact playhead + active-overlay summary for regression logs (same format as ticker, single shot).
    /// </summary>
    private string DescribePlayheadContext(TimeSpan position)
    {
        // No logging switch is checked, so the summary is always built and returned to the caller.
        var line = new StringBuilder();
        line.Append($"[TIMELINE] playheadMs={position.TotalMilliseconds:0.000} " +
                    $"timelineDurationMs={Timeline.TimelineDuration.TotalMilliseconds:0.000} " +
                    $"isPlaying={Preview.IsPlaying} layersActive=");
        var layerCount = Math.Min(MaxPreviewLayers, Timeline.Tracks.Count);
        for (var i = 0; i < layerCount; i++)
        {
            var track = Timeline.Tracks[i];
            var clip = track.IsMuted ? null : VisibleClipAt(track, position);
            if (i > 0)
                line.Append(' ');
            line.Append($"V{i}={DeepClipDesc(clip, position)}");
        }

        line.Append($"; nativeEng={Preview.UseNativeEngine}/avail{Preview.NativeEngineAvailable}/engaged{Preview.NativeEngineEngaged}/segs={Preview.NativeSegments?.Count ?? 0}");
        return line.ToString();
    }

    /// <summary>
    /// Keeps the maxToKeep most recently written project files in autoSaveDir and deletes the rest.
    /// With maxToKeep of 0, every matching file is removed.
    /// </summary>
    private static void PruneAutoSaveBackups(string autoSaveDir, int maxToKeep)
    {
        try
        {
            // ToList materializes the stale list before any deletion starts. Files are ranked by
            // LastWriteTimeUtc, newest first.
            foreach (var stale in Directory.GetFiles(autoSaveDir, "*" + WelvoVan.Localization.AppResources.ProjectFileExtension)
                         .Select(f => new FileInfo(f))
                         .OrderByDescending(f => f.LastWriteTimeUtc)
                         .Skip(maxToKeep)
                         .ToList())
            {
                // A file that cannot be deleted is skipped silently so that the remaining stale
                // files are still attempted.
                try { stale.Delete(); } catch { }
            }
        }
        catch (Exception ex)
        {
            // A failure here, for example a missing directory, is only logged as a warning and
            // never reaches the caller.
            AppLogger.LogWarning("Auto-save prune failed: " + ex.Message, "MainViewModel");
        }
    }

    /// <summary>
    /// Stores the bitmap and records the path in insertion order, then evicts from the front of the
    /// queue until at most 64 entries remain. For example, 65 entries give toRemove of 1, so the
    /// oldest queued path is dropped.
    /// </summary>
    private static void CacheBitmap(string path, BitmapImage bitmap)
    {
        BitmapCache[path] = bitmap;
        BitmapCacheOrder.Enqueue(path);
        var toRemove = BitmapCache.Count - 64;
        while (toRemove > 0 && BitmapCacheOrder.TryDequeue(out var oldest))
        {
            // The counter drops only when a dequeued path was actually removed, so queue entries
            // whose key is already gone do not count toward the eviction.
            if (BitmapCache.TryRemove(oldest, out _)) toRemove--;
        }
    }

    public static void ClearBitmapCache()
    {
        try
        {
            // Clearing both collections together keeps the order queue from naming paths that are
            // no longer cached.
            BitmapCache.Clear();
            while (BitmapCacheOrder.TryDequeue(out _)) { }
        }
        catch { }
    }

    /// <summary>
    /// Loads an image off the UI thread and deduplicates concurrent requests for the same path.
    /// </summary>
    public static void PreloadImageAsync(string path, Action<BitmapImage>? onLoaded = null)
    {
        if (string.IsNullOrEmpty(path)) return;

        // On a cache hit, the callback runs synchronously on the calling thread, not through the
        // dispatcher.
        if (BitmapCache.TryGetValue(path, out var cached))
        {
            onLoaded?.Invoke(cached);
            return;
        }

        lock (BitmapsLoadingLock)
        {
            // If a load for this path is already in flight, the call returns at once and this
            // request's callback is not invoked.
            if (!BitmapsLoading.Add(path))
                return;
        }

        Task.Run(() =>
        {
            try
            {
                // A null result, such as a missing or undecodable file, is neither cached nor
                // reported to the callback.
                var bitmap = LoadBitmapNoLock(path);
                if (bitmap != null)
                {
                    CacheBitmap(path, bitmap);
                    var cb = onLoaded;
                    if (cb != null)
                        Application.Current.Dispatcher.BeginInvoke(new Action(() => cb(bitmap)));
                }
            }
            finally
            {
                // The path is removed from the in-flight set in the finally block, so a failed
                // load does not block later attempts.
                lock (BitmapsLoadingLock)
                {
                    BitmapsLoading.Remove(path);
                }
            }
        });
    }

    /// <summary>
    /// Uses the path chosen by MediaSourceResolver under the preview policy. When that path is the
    /// active proxy file, it swaps in the image-specific preview proxy if one exists, and falls
    /// back to FilePath when the resolver returns null.
    /// </summary>
    private static string ResolveImagePreviewSource(MediaItem item)
    {
        var candidate = MediaSourceResolver.Resolve(item, MediaItem.PreviewSourcePolicy);
        if (item.IsProxyActive && candidate != null && string.Equals(candidate, item.ProxyFilePath, StringComparison.OrdinalIgnoreCase))
            candidate = ProxyService.GetPreviewImageProxyPath(item) ?? candidate;
        return candidate ?? item.FilePath;
    }

    /// <summary>
    /// Returns a cached image immediately. Otherwise the behavior depends on context: during
    /// playback updates it never blocks, and outside playback it decodes synchronously.
    /// </summary>
    private BitmapImage? GetOrLoadImage(string path, bool isPlayingUpdate, PreviewVisualLayer? layer)
    {
        if (string.IsNullOrEmpty(path)) return null;

        if (BitmapCache.TryGetValue(path, out var cached))
        {
            return cached;
        }

        if (isPlayingUpdate)
        {
            // While playing, the method returns null and the image arrives later by assigning it
            // to the layer's KeyFillImage on the UI thread.
            PreloadImageAsync(path, loaded => layer!.KeyFillImage = loaded);
            return null;
        }

        var bitmap = LoadBitmapNoLock(path);
        if (bitmap != null)
        {
            CacheBitmap(path, bitmap);
        }
        return bitmap;
    }

    /// <summary>
    /// Decodes a frozen BitmapImage, or returns null when the file is missing or both decode
    /// attempts fail.
    /// </summary>
    private static BitmapImage? LoadBitmapNoLock(string path, int maxDimension = 2560)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so no file handle stays open after this
            // method returns.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            if (maxDimension > 0)
                bitmap.DecodePixelWidth = maxDimension;
            bitmap.UriSource = new Uri(Path.GetFullPath(path));
            bitmap.EndInit();
            // Freezing makes the bitmap read-only and usable from threads other than the one that
            // created it, which the background loader needs.
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            // The second attempt repeats the decode without a DecodePixelWidth limit.
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(Path.GetFullPath(path));
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Drops cached MP4 proxy path for a clip so playback and Preview 1 edits re-read
    /// <see cref="MediaItem.GetPreferredVideoSourcePath"/>.
    /// </summary>
    public void InvalidateEffectiveVideoSource(Guid clipId)
    {
        // Removing the entry makes the next GetEffectiveVideoSource call re-derive the path from
        // the media item.
        _effectiveVideoSources.Remove(clipId);
        AlphaVideoPreviewService.InvalidateClip(clipId);
    }

    /// <summary>
    /// Path Media Engine should decode for this clip. Caches the proxy decision per clip so small
    /// property edits (brightness, contrast, …) do not churn the native container source.
    /// </summary>
    private string GetEffectiveVideoSource(TimelineClip? clip)
    {
        // A clip without a media item or file path yields an empty string, and nothing is cached
        // for it.
        var item = clip?.MediaItem;
        if (item == null || string.IsNullOrEmpty(item.FilePath))
            return string.Empty;

        var decision = item.EffectiveVideoSourcePath;
        string source;
        if (!string.IsNullOrEmpty(decision)
            && string.Equals(decision, item.ProxyFilePath, StringComparison.OrdinalIgnoreCase))
        {
            // When the item's decision is its proxy file, the preview proxy path is used instead,
            // falling back to the original file when ProxyService returns null.
            source = ProxyService.GetPreviewProxyPath(item) ?? item.FilePath;
        }
        else
        {
            source = decision;
        }

        // When the stored value matches the new source ignoring case, the stored string is
        // returned, so the string handed out for this clip does not change with casing alone.
        if (_effectiveVideoSources.TryGetValue(clip!.Id, out var cached)
            && !string.IsNullOrEmpty(cached)
            && string.Equals(cached, source, StringComparison.OrdinalIgnoreCase))
        {
            return cached;
        }

        _effectiveVideoSources[clip.Id] = source;
        return source;
    }

    /// <summary>
    /// A clip covers the half-open range [StartTime, StartTime + Duration). For example, a clip at
    /// 1 s lasting 2 s is visible from 1.000 s up to but not including 3.000 s. When clips overlap,
    /// the earliest start wins, then the highest ZIndex.
    /// </summary>
    private TimelineClip? VisibleClipAt(TimelineLayer track, TimeSpan time) =>
        track.Clips
            .Where(c => time >= c.StartTime && time < c.StartTime + c.Duration)
            .OrderBy(c => c.StartTime)
            .ThenByDescending(c => c.ZIndex)
            .FirstOrDefault();

    /// <summary>
    /// A clip whose timeline end falls in [playhead, playhead+graceMs) for Track JSON metrics at pause.
    /// </summary>
    private TimelineClip? ClipEndedWithinGrace(TimelineLayer track, TimeSpan playhead, double graceMs)
    {
        // In the code, the selected end time lies in (playhead, playhead + graceMs]. A clip ending
        // exactly at the playhead is excluded, while one ending exactly at graceEnd is included.
        var graceEnd = playhead + TimeSpan.FromMilliseconds(graceMs);
        return track.Clips
            .Where(c => c.StartTime + c.Duration > playhead && c.StartTime + c.Duration <= graceEnd)
            .OrderBy(c => c.StartTime)
            .ThenByDescending(c => c.ZIndex)
            .FirstOrDefault();
    }

    /// <summary>
    /// Reports whether the flat effect list current still matches what the clip and adjustment
    /// target would produce. Any difference in count, order, parameters or masks gives false. The
    /// expected order is the clip's enabled effects first, then every adjustment effect, enabled or
    /// not. For example, clip effects [A on, B off] and adjustment [C] expect current to be [A, C].
    /// </summary>
    private static bool AreEffectsEqual(List<ClipEffect>? current, TimelineClip clip, AdjustmentTargetData? adj)
    {
        // A null list never counts as equal, even when zero effects are expected.
        if (current == null) return false;
        
        // Check if either has keyframes (different structures)
        bool currentHasKeyframes = (clip.Effects != null && clip.Effects.Any(e => e.IsEnabled && e.KeyframeTrack != null && e.KeyframeTrack.HasKeyframes && e.KeyframeTrack.Enabled)) ||
                                    (adj?.Effects != null && adj.Effects.Any(e => e.IsEnabled && e.KeyframeTrack != null && e.KeyframeTrack.HasKeyframes && e.KeyframeTrack.Enabled));
        
        // Whenever an enabled, active keyframe track exists on either side, the lists are reported
        // as different without comparing values.
        if (currentHasKeyframes)
        {
            return false;
        }
        
        int expected = 0;
        if (clip.Effects != null)
        {
            for (int i = 0; i < clip.Effects.Count; i++)
                if (clip.Effects[i].IsEnabled) expected++;
        }
        // Adjustment effects are counted without an IsEnabled filter, unlike the clip's own
        // effects.
        expected += adj?.Effects?.Count ?? 0;
        
        if (current.Count != expected) return false;
        if (expected == 0) return true;

        int idx = 0;
        if (clip.Effects != null)
        {
            for (int i = 0; i < clip.Effects.Count; i++)
            {
                var e = clip.Effects[i];
                if (!e.IsEnabled) continue;
                
                if (idx >= current.Count) return false;
                var ce = current[idx++];
                
                // Parameters are matched by position, not by name, so the same values in a
                // different order compare as unequal.
                if (ce.Id != e.Id || ce.Parameters.Count != e.Parameters.Count) return false;
                for (int j = 0; j < e.Parameters.Count; j++)
                {
                    // Numeric values within 0.001 of each other count as equal.
                    if (Math.Abs(ce.Parameters[j].Value - e.Parameters[j].Value) > 0.001) return false;
                    if (!string.Equals(ce.Parameters[j].ColorHex, e.Parameters[j].ColorHex, StringComparison.OrdinalIgnoreCase)) return false;
                    if (ce.Parameters[j].SelectedOptionIndex != e.Parameters[j].SelectedOptionIndex) return false;
                }

                if (e.IsMask || ce.IsMask)
                {
                    // These calls run on both effects before comparison, so this equality check
                    // can load mask data as a side effect.
                    e.InitOrLoadMasks(false);
                    ce.InitOrLoadMasks(false);
                    if (e.Masks.Count != ce.Masks.Count) return false;
                    for (int m = 0; m < e.Masks.Count; m++)
                    {
                        var mask1 = e.Masks[m];
                        var mask2 = ce.Masks[m];
                        if (mask1.ShapeType != mask2.ShapeType || mask1.IsInverted != mask2.IsInverted ||
                            Math.Abs(mask1.X - mask2.X) > 0.001 || Math.Abs(mask1.Y - mask2.Y) > 0.001 ||
                            Math.Abs(mask1.Width - mask2.Width) > 0.001 || Math.Abs(mask1.Height - mask2.Height) > 0.001 ||
                            Math.Abs(mask1.Rotation - mask2.Rotation) > 0.001 || Math.Abs(mask1.Feather - mask2.Feather) > 0.001)
                            return false;

                        if (mask1.ShapeType == MaskShapeType.Freeform)
                        {
                            // A null point list is treated like an empty one, so null and zero
                            // points compare equal.
                            if ((mask1.Points?.Count ?? 0) != (mask2.Points?.Count ?? 0)) return false;
                            if (mask1.Points != null && mask2.Points != null)
                            {
                                for (int p = 0; p < mask1.Points.Count; p++)
                                {
                                    var pt1 = mask1.Points[p];
                                    var pt2 = mask2.Points[p];
                                    if (Math.Abs(pt1.X - pt2.X) > 0.001 || Math.Abs(pt1.Y - pt2.Y) > 0.001 ||
                                        pt1.HasControlPoint != pt2.HasControlPoint ||
                                        Math.Abs(pt1.ControlX - pt2.ControlX) > 0.001 || Math.Abs(pt1.ControlY - pt2.ControlY) > 0.001)
                                        return false;
                                }
                            }
                        }
                    }
                }
            }
        }
        if (adj?.Effects != null)
        {
            for (int i = 0; i < adj.Effects.Count; i++)
            {
                var e = adj.Effects[i];
                // Running past the end of current means the layouts differ.
                if (idx >= current.Count) return false;
                var ce = current[idx++];
                
                if (ce.Id != e.Id || ce.Parameters.Count != e.Parameters.Count) return false;
                for (int j = 0; j < e.Parameters.Count; j++)
                {
                    if (Math.Abs(ce.Parameters[j].Value - e.Parameters[j].Value) > 0.001) return false;
                    if (!string.Equals(ce.Parameters[j].ColorHex, e.Parameters[j].ColorHex, StringComparison.OrdinalIgnoreCase)) return false;
                    if (ce.Parameters[j].SelectedOptionIndex != e.Parameters[j].SelectedOptionIndex) return false;
                }
                
                if (e.IsMask || ce.IsMask)
                {
                    e.InitOrLoadMasks(false);
                    ce.InitOrLoadMasks(false);
                    if (e.Masks.Count != ce.Masks.Count) return false;
                    for (int m = 0; m < e.Masks.Count; m++)
                    {
                        var mask1 = e.Masks[m];
                        var mask2 = ce.Masks[m];
                        if (mask1.ShapeType != mask2.ShapeType || mask1.IsInverted != mask2.IsInverted ||
                            Math.Abs(mask1.X - mask2.X) > 0.001 || Math.Abs(mask1.Y - mask2.Y) > 0.001 ||
                            Math.Abs(mask1.Width - mask2.Width) > 0.001 || Math.Abs(mask1.Height - mask2.Height) > 0.001 ||
                            Math.Abs(mask1.Rotation - mask2.Rotation) > 0.001 || Math.Abs(mask1.Feather - mask2.Feather) > 0.001)
                            return false;

                        if (mask1.ShapeType == MaskShapeType.Freeform)
                        {
                            if ((mask1.Points?.Count ?? 0) != (mask2.Points?.Count ?? 0)) return false;
                            if (mask1.Points != null && mask2.Points != null)
                            {
                                for (int p = 0; p < mask1.Points.Count; p++)
                                {
                                    var pt1 = mask1.Points[p];
                                    var pt2 = mask2.Points[p];
                                    if (Math.Abs(pt1.X - pt2.X) > 0.001 || Math.Abs(pt1.Y - pt2.Y) > 0.001 ||
                                        pt1.HasControlPoint != pt2.HasControlPoint ||
                                        Math.Abs(pt1.ControlX - pt2.ControlX) > 0.001 || Math.Abs(pt1.ControlY - pt2.ControlY) > 0.001)
                                        return false;
                                }
                            }
                        }
                    }
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Folds every keyframe of the track into a hex string for cheap change detection. A null
    /// track, or one with no keyframes, gives "0".
    /// </summary>
    private static string MotionKeyframeSignature(MotionKeyframeTrack? track)
    {
        if (track == null || track.Keyframes.Count == 0)
            return "0";
        unchecked
        {
            // Different seeds for enabled and disabled tracks make toggling Enabled change the
            // signature even when the keyframes are identical.
            long h = track.Enabled ? 17L : 19L;
            foreach (var kf in track.Keyframes)
            {
                // Each value is rounded after scaling, so changes below the scale's step do not
                // alter the signature. For example, PositionX values 1.004 and 1.001 both round to
                // 100. Unchecked arithmetic lets the running product wrap around instead of
                // throwing.
                h = h * 31 + (long)Math.Round(kf.Time * 1000);
                h = h * 31 + (long)Math.Round(kf.PositionX * 100);
                h = h * 31 + (long)Math.Round(kf.PositionY * 100);
                h = h * 31 + (long)Math.Round(kf.Scale * 10000);
                h = h * 31 + (long)Math.Round(kf.ScaleX * 10000);
                h = h * 31 + (long)Math.Round(kf.ScaleY * 10000);
                h = h * 31 + (long)Math.Round(kf.Rotation * 100);
                h = h * 31 + (kf.Easing?.GetHashCode() ?? 0);
            }
            return h.ToString("x");
        }
    }
}
