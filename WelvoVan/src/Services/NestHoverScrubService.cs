/*
 * Builds, caches and reuses, for each nest media item, a fixed-length strip of frame image paths
 * sampled across the nested sequence, and uses it for hover scrubbing and a horizontal montage
 * thumbnail. UpdateHover maps a 0–1 hover position to a time and timecode and picks a strip entry
 * through GetStrip, which returns the cached strip or flattens synchronously. It then starts
 * EnsureFramesExtracted, which in the background asks HoverScrubService for missing video slices
 * and flattens again. Each flatten stores the strip and queues a montage build on an STA thread,
 * and the montage path is copied onto every clip that references the item. Three concurrent
 * dictionaries are shared across threads: the strip cache keyed by item Id, and two in-flight
 * guards against duplicate extraction or montage work per item.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WelvoVan.Models;

namespace WelvoVan.Services;

/// <summary>
/// Flattened nest strip + hover-scrub, cached per nest MediaItem for the session.
/// </summary>
public static class NestHoverScrubService
{
    /// <summary>Number of sampled filmstrip frames per nest.</summary>
    public const int StripLength = 20;

    /// <summary>
    /// With the 16:9 aspect below, a full tile is round(90 * 16/9) = 160 pixels wide.
    /// </summary>
    private const int MontageTileHeight = 90;
    private const double MontageTileAspect = 16.0 / 9.0;
    private const int MontageMaxTiles = 6;

    /// <summary>
    /// Strips keyed by nest item Id; an entry is replaced by each later flatten and removed only by
    /// Invalidate or the reflatten step after extraction.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, string[]> StripCache = new();
    /// <summary>
    /// Holds an Id while its background extraction runs; only presence matters, and the byte value
    /// is ignored.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, byte> PendingExtraction = new();
    /// <summary>
    /// Holds the Id string while a montage thread runs for that item, so a second request for the
    /// same item is dropped rather than queued.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> FlattenPending = new(StringComparer.Ordinal);

    /// <summary>Drop cached strips.</summary>
    public static void Invalidate() => StripCache.Clear();

    /// <summary>
    /// Update hover-scrub state from a thumbnail hover event.
    /// Picks the representative thumbnail from the flat strip at the hover position (0–1).
    /// </summary>
    public static void UpdateHover(
        MediaItem item,
        double progress,
        TimelineSequence sequence,
        IReadOnlyList<TimelineSequence> sequences,
        double fps)
    {
        // Non-nest items and a missing sequence leave all hover state untouched.
        if (item == null || !item.IsNest || sequence == null)
            return;

        progress = Math.Clamp(progress, 0.0, 1.0);
        var content = NestedTimelineResolver.ContentEnd(sequence);
        // Hover time is a fraction of the content length: for 10 s of content, progress 0.25 gives
        // 2.5 s.
        var time = TimeSpan.FromTicks((long)(content.Ticks * progress));

        item.HoverScrubProgress = progress;
        item.HoverScrubTime = time;
        // A fps value that is zero or negative falls back to 30.
        item.HoverScrubTimecode = Timecode.FromTimeSpan(time, fps > 0 ? fps : 30.0);
        item.IsHoverScrubbing = true;

        // Fast path: cached strip → set representative image immediately.
        var strip = GetStrip(item, sequence, sequences);
        if (strip != null && strip.Length > 0)
        {
            // With 20 entries, progress 0.5 gives index 10; progress 1.0 gives 20, which the clamp
            // turns into 19.
            var idx = (int)Math.Clamp(Math.Floor(progress * strip.Length), 0, strip.Length - 1);
            var path = strip[idx];
            // An empty entry, meaning no frame and no fallback artwork, keeps the previous hover
            // thumbnail.
            if (!string.IsNullOrEmpty(path))
                item.HoverThumbnailPath = path;
        }

        // Called on every hover; the pending guard turns repeated calls into no-ops while
        // extraction runs.
        EnsureFramesExtracted(item, sequence, sequences);
    }

    /// <summary>
    /// Clears only the scrubbing flag and thumbnail; progress, time and timecode keep their last
    /// values.
    /// </summary>
    public static void ClearHover(MediaItem item)
    {
        if (item == null || !item.IsNest) return;
        item.IsHoverScrubbing = false;
        item.HoverThumbnailPath = null;
    }

    /// <summary>Return cached strip or flatten synchronously.</summary>
    public static string[]? GetStrip(MediaItem item, TimelineSequence sequence, IReadOnlyList<TimelineSequence>? sequences)
    {
        if (item == null || sequence == null)
            return null;

        if (StripCache.TryGetValue(item.Id, out var cached) && cached.Length > 0)
        {
            // The montage is queued even on a cache hit; an unchanged frame set reuses the
            // existing montage file.
            QueueStripMontage(item, cached, sequences);
            return cached;
        }

        // Runs on the caller's thread using only the slices cached so far, so some entries may
        // fall back to thumbnails until extraction finishes.
        var flattened = FlattenStrip(item, sequence, sequences);
        StripCache[item.Id] = flattened;
        QueueStripMontage(item, flattened, sequences);
        return flattened;
    }

    /// <summary>Copy the nest item's artwork onto every timeline clip that references it.</summary>
    public static void ApplyArtworkToNestClips(
        MediaItem item,
        IReadOnlyList<TimelineSequence>? sequences)
    {
        if (item == null || sequences == null)
            return;

        foreach (var seq in sequences)
        {
            foreach (var track in seq.Tracks)
            {
                foreach (var clip in track.Clips)
                {
                    // Clips are matched by media Id; clips with no media item are skipped through
                    // the null-conditional.
                    if (clip.MediaItem?.Id != item.Id)
                        continue;
                    clip.ClipFilmstripPath = item.FilmstripPath;
                    clip.ClipThumbnailPath = item.ThumbnailPath;
                }
            }
        }
    }

    /// <summary>Extract leaf filmstrips only, then rebuild a fresh flat strip from cache.</summary>
    public static void EnsureFramesExtracted(
        MediaItem item,
        TimelineSequence sequence,
        IReadOnlyList<TimelineSequence> sequences)
    {
        if (item == null || sequence == null)
            return;
        // Fails when extraction is already pending for this item.
        if (!PendingExtraction.TryAdd(item.Id, 0))
            return;

        // Not awaited; every failure inside is caught and logged.
        _ = Task.Run(async () =>
        {
            try
            {
                var leaves = new List<MediaItem>();
                foreach (var clip in NestedTimelineResolver.CollectMediaClips(sequences, sequence))
                {
                    var media = clip.MediaItem;
                    if (media == null || media.Type != MediaType.Video) continue;
                    if (string.IsNullOrEmpty(media.FilePath) || !File.Exists(media.FilePath)) continue;
                    var slices = HoverScrubService.GetCachedSlices(media.FilePath);
                    // A video needs extraction when fewer than two slices are cached for its file.
                    if (slices == null || slices.Length < 2)
                        leaves.Add(media);
                }

                if (leaves.Count == 0)
                {
                    // Nothing to extract: flatten only when no strip is cached, so repeated hovers
                    // do not rebuild it each time.
                    if (!StripCache.ContainsKey(item.Id))
                        FlattenAndStore(item, sequence, sequences);
                    return;
                }

                var tasks = leaves.Select(media => HoverScrubService.EnsureHoverSlicesAsync(media)).ToList();
                await Task.WhenAll(tasks).ConfigureAwait(false);

                // Dropping the stale strip makes a GetStrip call that arrives before the
                // dispatched flatten rebuild from the new slices.
                StripCache.TryRemove(item.Id, out _);
                FlattenAndStore(item, sequence, sequences);
            }
            catch (Exception ex)
            {
                AppLogger.LogWarning("Nest scrub extraction failed: " + ex.Message);
            }
            finally
            {
                // Released in finally so a later hover can retry after a failure.
                PendingExtraction.TryRemove(item.Id, out _);
            }
        });
    }

    private static void FlattenAndStore(
        MediaItem item,
        TimelineSequence sequence,
        IReadOnlyList<TimelineSequence> sequences)
    {
        // Uses the WPF dispatcher when an application exists; otherwise the flatten runs inline on
        // this background thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            FlattenAndApply(item, sequence, sequences);
            return;
        }

        // BeginInvoke only queues the work, so the background task finishes before the strip is
        // rebuilt.
        dispatcher.BeginInvoke(new Action(() =>
        {
            FlattenAndApply(item, sequence, sequences);
        }));
    }

    private static void FlattenAndApply(
        MediaItem item,
        TimelineSequence sequence,
        IReadOnlyList<TimelineSequence> sequences)
    {
        var strip = FlattenStrip(item, sequence, sequences);
        StripCache[item.Id] = strip;
        QueueStripMontage(item, strip, sequences);
        // Clips get the item's current artwork now; the montage thread copies it again once the
        // new filmstrip path is set.
        ApplyArtworkToNestClips(item, sequences);
    }

    private static void QueueStripMontage(
        MediaItem item,
        string[] strip,
        IReadOnlyList<TimelineSequence>? sequences)
    {
        var key = item.Id.ToString();
        // A request skipped here is not retried, even if its strip differs from the one being
        // rendered.
        if (!FlattenPending.TryAdd(key, 0)) return;
        var thread = new System.Threading.Thread(() =>
        {
            string? path = null;
            try
            {
                path = BuildStripMontagePath(item, strip);
            }
            catch (Exception ex)
            {
                AppLogger.LogWarning($"Nest thumbnail montage failed: {ex.Message}");
            }
            finally
            {
                // The guard is released before the result is applied, so a new montage may start
                // while this one is still being dispatched.
                FlattenPending.TryRemove(key, out _);
            }
            // A null path, from no usable frames or a failed build, leaves FilmstripPath
            // unchanged.
            if (string.IsNullOrEmpty(path))
                return;

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null)
            {
                dispatcher.BeginInvoke(new Action(() =>
                {
                    item.FilmstripPath = path;
                    ApplyArtworkToNestClips(item, sequences);
                }));
                return;
            }

            item.FilmstripPath = path;
            ApplyArtworkToNestClips(item, sequences);
        });
        // WPF visuals and render targets are created on this thread, and they need an STA
        // apartment.
        thread.SetApartmentState(System.Threading.ApartmentState.STA);
        // A background thread does not keep the process alive at exit.
        thread.IsBackground = true;
        thread.Start();
    }

    private static string? BuildStripMontagePath(MediaItem item, string[] strip)
    {
        const int tileHeight = MontageTileHeight;
        // Filters out empty and missing paths only; repeated paths stay in the list.
        var distinct = strip
            .Where(p => !string.IsNullOrEmpty(p) && File.Exists(p))
            .ToList();
        if (distinct.Count == 0)
            return null;

        var unique = new List<string>();
        var take = Math.Min(MontageMaxTiles, distinct.Count);
        for (var i = 0; i < take; i++)
        {
            // Spreads picks evenly, ends included: with 20 files and 6 tiles, round(i*19/5) gives
            // 0, 4, 8, 11, 15, 19. The take == 1 case avoids dividing by zero.
            var idx = take == 1 ? 0 : (int)Math.Round((double)i * (distinct.Count - 1) / (take - 1));
            unique.Add(distinct[idx]);
        }

        try
        {
            var cacheDir = HoverScrubService.GetHoverDirectory();
            // Combining the item Id with a hash of the chosen paths gives a new file name when the
            // frame set changes and reuses the file when it does not.
            var combinedHash = string.Join("|", unique).GetHashCode();
            var outPath = Path.Combine(
                cacheDir,
                $"{item.Id:N}_{combinedHash:X8}_v1_montage.jpg");
            // A non-empty existing file is returned without rendering.
            if (File.Exists(outPath) && new FileInfo(outPath).Length > 0)
                return outPath;

            var thumbs = new List<BitmapSource>();
            var tileWidth = 0;
            foreach (var p in unique)
            {
                var bmp = LoadAndDownsample(p, tileHeight);
                if (bmp == null) continue;
                // Slots are spaced by the widest tile, so narrower, uncropped images leave black
                // gaps from the background fill.
                tileWidth = Math.Max(tileWidth, bmp.PixelWidth);
                thumbs.Add(bmp);
            }
            if (thumbs.Count == 0)
                return null;

            var totalWidth = tileWidth * thumbs.Count;
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, totalWidth, tileHeight));
                var x = 0;
                foreach (var bmp in thumbs)
                {
                    dc.DrawImage(bmp, new Rect(x, 0, bmp.PixelWidth, tileHeight));
                    x += tileWidth;
                }
            }

            // At 96 DPI, device-independent units equal pixels, so the drawing rectangles map
            // one-to-one.
            var rtb = new RenderTargetBitmap(totalWidth, tileHeight, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(visual);
            var encoder = new JpegBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(rtb));
            using (var fs = File.Create(outPath))
            {
                encoder.Save(fs);
            }
            return outPath;
        }
        catch (Exception ex)
        {
            AppLogger.LogWarning($"Nest thumbnail montage failed: {ex.Message}");
            return null;
        }
    }

    private static BitmapSource? LoadAndDownsample(string path, int tileHeight)
    {
        try
        {
            var full = new BitmapImage();
            full.BeginInit();
            full.UriSource = new Uri(path, UriKind.Absolute);
            // OnLoad decodes fully during EndInit so the file is not held open; IgnoreImageCache
            // forces a fresh decode of the same URI.
            full.CacheOption = BitmapCacheOption.OnLoad;
            full.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            full.EndInit();
            // Freezing is required because this runs on a background thread and the bitmap is
            // later drawn elsewhere.
            full.Freeze();
            if (full.PixelHeight <= 0 || full.PixelWidth <= 0)
                return null;

            // A 1920x1080 frame scales by 90/1080 to 160x90.
            var scale = (double)tileHeight / full.PixelHeight;
            var scaled = new TransformedBitmap(full, new ScaleTransform(scale, scale));
            scaled.Freeze();

            // Center-crop to a 16:9 tile.
            var neededWidth = (int)Math.Round(tileHeight * MontageTileAspect);
            // Images no wider than the 160-pixel tile after scaling are returned uncropped.
            if (neededWidth >= scaled.PixelWidth)
                return scaled;

            // A scaled width of 213 gives an offset of (213-160)/2 = 26.
            var x = (scaled.PixelWidth - neededWidth) / 2;
            var cropped = new CroppedBitmap(scaled, new Int32Rect(x, 0, neededWidth, scaled.PixelHeight));
            cropped.Freeze();
            return cropped;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Samples StripLength evenly spaced times from zero to just before the content end; the 20th
    /// of 20 slots over 10 s lands at 9.5 s. Each slot takes the frame of the top clip at that
    /// time, else the first clip thumbnail found, else an empty string, so the array always has
    /// StripLength entries.
    /// </summary>
    private static string[] FlattenStrip(
        MediaItem item,
        TimelineSequence sequence,
        IReadOnlyList<TimelineSequence>? sequences)
    {
        var strip = new string[StripLength];
        var contentEnd = NestedTimelineResolver.ContentEnd(sequence);
        var firstArtwork = NestedTimelineResolver.CollectMediaClips(sequences, sequence)
            .Select(c => c.MediaItem?.ThumbnailPath)
            .FirstOrDefault(p => !string.IsNullOrEmpty(p));

        for (var i = 0; i < StripLength; i++)
        {
            var time = TimeSpan.FromTicks(contentEnd.Ticks * i / StripLength);
            var top = NestedTimelineResolver.FindTopFrameSourceAt(sequences, sequence, time, out var sourceTime);
            var picked = top != null ? PickStripFrame(top, sourceTime) : null;
            strip[i] = !string.IsNullOrEmpty(picked) ? picked : (firstArtwork ?? string.Empty);
        }

        return strip;
    }

    /// <summary>
    /// Images use their file if it exists, else their thumbnail; videos use a cached slice; other
    /// types yield null.
    /// </summary>
    private static string? PickStripFrame(TimelineClip clip, TimeSpan sourceTime)
    {
        var media = clip.MediaItem;
        if (media == null)
            return null;

        if (media.Type == MediaType.Image)
            return File.Exists(media.FilePath) ? media.FilePath : media.ThumbnailPath;

        if (media.Type != MediaType.Video || string.IsNullOrEmpty(media.FilePath))
            return null;

        var slices = HoverScrubService.GetCachedSlices(media.FilePath);
        if (slices == null || slices.Length == 0)
            return media.ThumbnailPath;

        // Fraction of the way into the clip; a zero duration gives 0.
        var clipT = clip.Duration > TimeSpan.Zero
            ? Math.Clamp((sourceTime - clip.StartTime).TotalSeconds / clip.Duration.TotalSeconds, 0, 1)
            : 0;
        var speed = clip.Speed > 0 ? clip.Speed : 1.0;
        // Source start plus elapsed clip time times speed: start 5 s, duration 4 s, speed 2, clipT
        // 0.5 gives 5 + 0.5*4*2 = 9 s. A speed that is not positive counts as 1.
        var sourceSeconds = clip.SourceStartTime.TotalSeconds + clipT * clip.Duration.TotalSeconds * speed;
        var totalSeconds = media.Duration > TimeSpan.Zero ? media.Duration.TotalSeconds : 0;
        // 9 s of a 30 s file normalizes to 0.3, which is index 6 of 20 slices. With no known media
        // duration, the clip fraction is used instead.
        var normalized = totalSeconds > 0
            ? Math.Clamp(sourceSeconds / totalSeconds, 0, 1)
            : clipT;
        var index = (int)Math.Clamp(Math.Floor(normalized * slices.Length), 0, slices.Length - 1);
        // A slice file missing from disk falls back to the media thumbnail.
        return File.Exists(slices[index]) ? slices[index] : media.ThumbnailPath;
    }
}
