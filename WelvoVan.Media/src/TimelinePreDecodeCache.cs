/*
 * Keeps a process-wide, lock-guarded store of a few decoded frames per timeline segment, keyed by
 * path, source in and out points and direction. PreDecodeSegments cancels any earlier run and
 * starts a long-running background worker. That worker opens each distinct file once, seeks to
 * each segment's entry point and stores the frames that fall inside the segment's source range.
 * TryGetClonedFrames hands callers clones with timeline positions mapped from source time, so the
 * cache keeps owning the originals. After a run ends uncancelled, entries whose keys are absent
 * from that run's segments are disposed, at most once per eviction interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelvoVan.Media;

/// <summary>Pre-decodes the first frames of each clip on the timeline so playback
/// starts instantly when the playhead reaches the clip. Caches decoded frames
/// in memory and hands out clones of them on request.
/// Uses a single VideoClipDecoder per file.</summary>
public sealed class TimelinePreDecodeCache : IDisposable
{
    /// <summary>
    /// Reversed segments seek this far before the out point, clamped to the in point: in 2.0, out
    /// 5.0 seeks to 4.96; in 2.0, out 2.03 seeks to 2.0.
    /// </summary>
    private const double ReverseSeekOffsetSeconds = 0.04;
    /// <summary>
    /// Upper bound on frames stored per segment, counting the first frame returned by the seek.
    /// </summary>
    private const int PreDecodeFrameCount = 5;
    /// <summary>
    /// Minimum gap between eviction passes, so back-to-back runs don't keep purging entries.
    /// </summary>
    private const double EvictionIntervalSeconds = 5.0;

    /// <summary>
    /// Lazy's default thread-safe mode builds the single shared instance once, on first access.
    /// </summary>
    private static readonly Lazy<TimelinePreDecodeCache> LazyInstance =
        new(static () => new TimelinePreDecodeCache());

    private readonly object _lock = new();
    private readonly Dictionary<string, CacheEntry> _entries =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Replaced on every PreDecodeSegments call; each worker keeps its own token, so cancelling
    /// this source stops only the run that owns it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _preDecodeTask;
    private bool _disposed;
    /// <summary>
    /// MinValue makes the first eviction check pass immediately.
    /// </summary>
    private DateTime _lastEviction = DateTime.MinValue;

    public static TimelinePreDecodeCache Instance => LazyInstance.Value;

    /// <summary>Generate a cache key for a given segment, including source in and out points and direction.</summary>
    public static string MakeKey(string filePath, double sourceInSeconds, double sourceOutSeconds, bool isReversed)
    {
        // The in and out points are rounded to three decimals, so points that differ by less than a
        // millisecond share one entry. Paths compare case-insensitively, matching the dictionary
        // comparer.
        return FormattableString.Invariant($"{filePath}|{sourceInSeconds:0.###}|{sourceOutSeconds:0.###}|{(isReversed ? "r" : "f")}");
    }

    /// <summary>
    /// Try to retrieve pre-decoded frames for a segment. Returns cloned
    /// frames with timeline coordinates set. Returns empty list if no cached
    /// data exists.
    /// </summary>
    public bool TryGetClonedFrames(TimelineSegment segment, out List<DecodedFrame> clonedFrames)
    {
        // The out list is always non-null, even when the method returns false.
        clonedFrames = new List<DecodedFrame>();

        if (string.IsNullOrEmpty(segment.FilePath))
        {
            return false;
        }

        string key = MakeKey(segment.FilePath, segment.SourceInSeconds, segment.SourceOutSeconds, segment.IsReversed);

        lock (_lock)
        {
            // An entry with no frames is treated the same as a missing one.
            if (_disposed || !_entries.TryGetValue(key, out CacheEntry? item) || item.Frames.Count == 0)
            {
                return false;
            }

            foreach (DecodedFrame frame in item.Frames)
            {
                // Cloning happens under the lock so a worker can't dispose the entry's frames
                // midway; the caller owns and must dispose the clones.
                DecodedFrame clone = frame.Clone();
                clone.TimelinePositionSeconds = ComputeTimelinePosition(segment, clone);
                clonedFrames.Add(clone);
            }
        }

        return clonedFrames.Count > 0;
    }

    /// <summary>Kick off background pre-decode for the given segments.</summary>
    public void PreDecodeSegments(IReadOnlyList<TimelineSegment> segments)
    {
        if (segments == null || segments.Count == 0)
        {
            return;
        }

        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            // The previous run is cancelled before its source is disposed, so its worker sees
            // cancellation and discards whatever it decodes.
            try
            {
                _cts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            try
            {
                _cts?.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }

            CancellationTokenSource ct = new();
            _cts = ct;

            // Snapshotting into a list keeps the worker independent of later changes to the
            // caller's collection; segments without a path are dropped.
            List<TimelineSegment> decodeable = segments
                .Where(static s => !string.IsNullOrEmpty(s.FilePath))
                .ToList();

            // Passing the token means a run cancelled before it starts never executes; LongRunning
            // asks for a dedicated thread because decoding blocks.
            _preDecodeTask = Task.Factory.StartNew(
                () => PreDecodeWorker(decodeable, ct.Token),
                ct.Token,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
        }
    }

    private void PreDecodeWorker(List<TimelineSegment> segments, CancellationToken ct)
    {
        if (segments.Count == 0 || ct.IsCancellationRequested)
        {
            return;
        }

        // Group by file path so we only open each file once
        foreach (var fileGroup in segments.GroupBy(static s => s.FilePath, StringComparer.OrdinalIgnoreCase).ToList())
        {
            if (ct.IsCancellationRequested)
            {
                break;
            }

            string filePath = fileGroup.Key;
            using VideoClipDecoder decoder = new();

            try
            {
                // A file that fails to open is skipped along with all its segments.
                decoder.Open(filePath);
            }
            catch
            {
                continue;
            }

            if (!decoder.IsOpen)
            {
                continue;
            }

            foreach (TimelineSegment segment in fileGroup)
            {
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                string key = MakeKey(segment.FilePath, segment.SourceInSeconds, segment.SourceOutSeconds, segment.IsReversed);

                // The lock is released before decoding, so another run may still store this key
                // meanwhile; that case is handled where the entry is written.
                lock (_lock)
                {
                    if (_entries.ContainsKey(key))
                    {
                        continue;
                    }
                }

                List<DecodedFrame> frames = new();

                double seekTime = segment.IsReversed
                    ? Math.Max(segment.SourceInSeconds, segment.SourceOutSeconds - ReverseSeekOffsetSeconds)
                    : segment.SourceInSeconds;

                try
                {
                    DecodedFrame? first = decoder.SeekToTime(TimeSpan.FromSeconds(seekTime));
                    if (first != null)
                    {
                        // The first frame must lie within [SourceIn, SourceOut); otherwise it is
                        // disposed and the segment stays uncached. For reversed segments the
                        // frames collected run forward from near the out point.
                        if (first.TimestampSeconds >= segment.SourceInSeconds &&
                            first.TimestampSeconds < segment.SourceOutSeconds)
                        {
                            frames.Add(first);

                            for (int i = 1; i < PreDecodeFrameCount && !ct.IsCancellationRequested; i++)
                            {
                                DecodedFrame? next = decoder.GetNextFrame();
                                if (next == null)
                                {
                                    break;
                                }

                                // Decoding stops at the first frame outside the source range, so
                                // stored frames are contiguous.
                                if (next.TimestampSeconds < segment.SourceInSeconds ||
                                    next.TimestampSeconds >= segment.SourceOutSeconds)
                                {
                                    next.Dispose();
                                    break;
                                }

                                frames.Add(next);
                            }
                        }
                        else
                        {
                            first.Dispose();
                        }
                    }
                }
                catch
                {
                    foreach (var f in frames)
                    {
                        f.Dispose();
                    }
                    frames.Clear();
                    continue;
                }

                if (frames.Count > 0)
                {
                    lock (_lock)
                    {
                        // A cancelled or disposed state means this run is stale, so its frames are
                        // disposed rather than stored.
                        if (!ct.IsCancellationRequested && !_disposed)
                        {
                            // A concurrent run may have stored the same key; its frames are
                            // disposed before being replaced.
                            if (_entries.TryGetValue(key, out CacheEntry? oldItem))
                            {
                                oldItem.Dispose();
                            }

                            _entries[key] = new CacheEntry(segment.FilePath, segment.SourceInSeconds, frames);
                        }
                        else
                        {
                            foreach (var f in frames)
                            {
                                f.Dispose();
                            }
                        }
                    }
                }
            }
        }

        // Evict old entries
        lock (_lock)
        {
            // Only this run's segments count as active, so entries cached for segments absent from
            // the latest list are disposed here.
            if (!ct.IsCancellationRequested && !_disposed &&
                (DateTime.UtcNow - _lastEviction).TotalSeconds >= EvictionIntervalSeconds)
            {
                _lastEviction = DateTime.UtcNow;
                var activeKeys = new HashSet<string>(segments.Select(static s => MakeKey(s.FilePath, s.SourceInSeconds, s.SourceOutSeconds, s.IsReversed)), StringComparer.OrdinalIgnoreCase);
                var toRemove = _entries.Keys.Where(k => !activeKeys.Contains(k)).ToList();
                foreach (var k in toRemove)
                {
                    if (_entries.TryGetValue(k, out CacheEntry? item))
                    {
                        item.Dispose();
                        _entries.Remove(k);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Maps a source timestamp onto the timeline by the segment's stretch. Timeline 10–12 and
    /// source 4–8 give scale 0.5; forward, a frame at 5.0 lands at 10.5; reversed, a frame at 7.96
    /// lands at 10.02. A zero or negative source duration falls back to scale 1.
    /// </summary>
    private static double ComputeTimelinePosition(TimelineSegment segment, DecodedFrame frame)
    {
        double timelineDuration = segment.TimelineOutSeconds - segment.TimelineInSeconds;
        double sourceDuration = segment.SourceOutSeconds - segment.SourceInSeconds;
        double scale = sourceDuration > 0 ? timelineDuration / sourceDuration : 1.0;

        if (segment.IsReversed)
        {
            return segment.TimelineInSeconds + ((segment.SourceOutSeconds - frame.TimestampSeconds) * scale);
        }

        return segment.TimelineInSeconds + ((frame.TimestampSeconds - segment.SourceInSeconds) * scale);
    }

    /// <summary>Cancel pending pre-decoding and clear all cached frames.</summary>
    public void Clear()
    {
        // Clear leaves _disposed unset, so PreDecodeSegments can still start new runs afterwards.
        lock (_lock)
        {
            try
            {
                _cts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            try
            {
                _cts?.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }
            // Nulling the field keeps a later PreDecodeSegments from cancelling or disposing this
            // source again.
            _cts = null;

            foreach (var kvp in _entries)
            {
                kvp.Value.Dispose();
            }

            _entries.Clear();
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Clear takes _lock again; C# lock is re-entrant for the same thread, so this nested
            // call doesn't deadlock.
            Clear();
        }
    }

    /// <summary>
    /// Owns its frame list; Dispose disposes every frame and empties the list, so a second Dispose
    /// finds nothing left to release.
    /// </summary>
    private sealed class CacheEntry : IDisposable
    {
        private readonly List<DecodedFrame> _frames;
        private readonly string _filePath;
        private readonly double _sourceInSeconds;

        /// <summary>
        /// Exposes the live list rather than a copy; readers must hold the cache lock while
        /// iterating it.
        /// </summary>
        public List<DecodedFrame> Frames => _frames;

        public string FilePath => _filePath;

        public double SourceInSeconds => _sourceInSeconds;

        public CacheEntry(string filePath, double sourceInSeconds, List<DecodedFrame> frames)
        {
            _filePath = filePath;
            _sourceInSeconds = sourceInSeconds;
            _frames = frames;
        }

        public void Dispose()
        {
            foreach (DecodedFrame frame in Frames)
            {
                frame.Dispose();
            }

            Frames.Clear();
        }
    }
}
