/*
 * Supplies timeline preview frames for alpha video clips, keeping one AlphaPlaybackSession per
 * clip Id in a static dictionary. Each session runs a long-running DecodeLoop that opens the
 * decoder, carries out seek requests and keeps about six converted, frozen Bgra32 bitmaps queued
 * with their timestamps. GetFrame maps the playhead to a source time, drops queued frames that are
 * behind it, and takes one that matches. Otherwise it asks the worker to seek or wakes it, and
 * falls back to the last frame shown. A session is replaced when the clip's source path changes,
 * and is disposed through InvalidateClip or Clear.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WelvoVan.Media;
using WelvoVan.Models;

namespace WelvoVan.Services;

/// <summary>
/// Streams alpha-video timeline preview frames (WebM/VP9 etc.) as BGRA 32 <see cref="BitmapSource"/>.
///
/// Each open clip has its own <see cref="VideoClipDecoder"/> plus a small read-ahead queue
/// decoded on a background thread. Callers pick frames from the queue by matching timestamp,
/// so decoding does not happen on the caller's thread.
/// </summary>
public static class AlphaVideoPreviewService
{
    /// <summary>
    /// Keyed by TimelineClip.Id; an entry lives until InvalidateClip or Clear removes and disposes
    /// it.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, AlphaPlaybackSession> _sessions = new();

    /// <summary>
    /// Lock guards Decoder and the pending seek pair. Converter, PixelBuffer and the last decoded
    /// time are touched only by the worker in DecodeAndPublish and by Dispose. CurrentFrame and
    /// CurrentTimestampSeconds are written by GetFrame callers.
    /// </summary>
    private sealed class AlphaPlaybackSession : IDisposable
    {
        private readonly ConcurrentQueue<CachedFrame> _queue = new();
        /// <summary>
        /// _wakeReader wakes the worker thread and _drainDone tells a waiter that a frame was
        /// queued. Because these are AutoResetEvents, several Sets with no waiter collapse into one
        /// signal, so a Set left over from an earlier publish can let the next WaitForReady return
        /// at once.
        /// </summary>
        private readonly AutoResetEvent _wakeReader = new(false);
        private readonly AutoResetEvent _drainDone = new(false);
        private readonly CancellationTokenSource _cts = new();
        private Task? _decodeTask;
        private volatile bool _disposed;
        private volatile bool _seekRequested;

        public readonly object Lock = new();
        public VideoClipDecoder? Decoder;
        public FrameConverter? Converter;
        public byte[]? PixelBuffer;

        /// <summary>
        /// -1 means no frame has been shown yet, which GetFrame treats as a reason to seek.
        /// </summary>
        public double CurrentTimestampSeconds = -1;
        /// <summary>
        /// The 0.033 s fallback (about 30 fps) is replaced in DecodeLoop when the decoder reports a
        /// positive frame rate.
        /// </summary>
        public double FrameInterval = 0.033;
        public string DecoderSourcePath = string.Empty;
        public BitmapSource? CurrentFrame;
        public volatile bool Failed;

        public ConcurrentQueue<CachedFrame> Queue => _queue;

        public void StartDecoder(string path)
        {
            DecoderSourcePath = path;
            // The decoder is opened on the worker rather than here, so the caller never waits for
            // the container to open. LongRunning hints at a dedicated thread, because the loop
            // blocks on event waits.
            _decodeTask = Task.Factory.StartNew(DecodeLoop, _cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>Request a seek to the given timestamp; decoder will drain the queue first.</summary>
        public void RequestSeek(double timestampSeconds)
        {
            lock (Lock)
            {
                // The time and the flag are written together under Lock so the worker reads a
                // matching pair. A newer request overwrites one the worker has not taken yet, so
                // only the latest seek is carried out.
                _pendingSeekSeconds = timestampSeconds;
                _seekRequested = true;
            }
            _wakeReader.Set();
        }

        /// <summary>Wake the decoder when the queue has dropped below depth.</summary>
        public void NotifyConsume()
        {
            _wakeReader.Set();
        }

        /// <summary>Wait up to <paramref name="timeoutMs"/> for the decoder to publish a frame.</summary>
        public bool WaitForReady(int timeoutMs)
        {
            try
            {
                // WaitOne on a disposed event throws, which this reports as false.
                return _drainDone.WaitOne(timeoutMs);
            }
            catch
            {
                return false;
            }
        }

        private double _pendingSeekSeconds = -1;
        private double _lastDecodedSeconds = -1;

        private void DecodeLoop()
        {
            try
            {
                // An open failure throws into the outer catch, which sets Failed and ends the loop
                // for good.
                lock (Lock)
                {
                    if (Decoder == null)
                    {
                        Decoder = new VideoClipDecoder();
                        Decoder.Open(DecoderSourcePath);

                        // For example, 25 fps gives an interval of 0.04 s.
                        FrameInterval = Decoder.FramesPerSecond > 0
                            ? 1.0 / Decoder.FramesPerSecond
                            : 0.033;
                    }
                }

                while (!_disposed && !_cts.Token.IsCancellationRequested)
                {
                    double seekTo = -1;
                    lock (Lock)
                    {
                        if (_seekRequested)
                        {
                            _seekRequested = false;
                            seekTo = _pendingSeekSeconds;
                        }
                    }

                    // Only non-negative times count as requests; GetFrame clamps its targets to
                    // zero or more.
                    if (seekTo >= 0)
                    {
                        // Drain the stale queue so the UI picker stops seeing pre-seek frames.
                        while (_queue.TryDequeue(out _)) { }

                        DecodedFrame? frame;
                        lock (Lock)
                        {
                            frame = Decoder?.SeekToTime(TimeSpan.FromSeconds(seekTo));
                        }

                        if (frame != null)
                        {
                            // The frame is published with the requested time rather than its own
                            // timestamp, so GetFrame's window check matches the time it asked for.
                            DecodeAndPublish(frame, seekTo);
                            _drainDone.Set();
                        }
                    }

                    // Keep a handful of frames ready but don't run too far ahead of the UI
                    // (the consumer calls NotifyConsume() after each successful pick and
                    // we wake up here promptly). 6 frames ≈ 200ms at 30fps.
                    const int targetReadAhead = 6;
                    // With the queue full, the worker sleeps up to 30 ms or until woken, then
                    // loops to check for a seek before decoding more.
                    if (_queue.Count >= targetReadAhead)
                    {
                        _wakeReader.WaitOne(30);
                        continue;
                    }

                    DecodedFrame? next;
                    lock (Lock)
                    {
                        // A pending seek skips GetNextFrame so the next pass handles the seek
                        // first. When no frame comes back, the worker sleeps up to 30 ms and polls
                        // again.
                        next = (_seekRequested || Decoder == null)
                            ? null
                            : Decoder.GetNextFrame();
                    }

                    if (next != null)
                    {
                        DecodeAndPublish(next, -1);
                        _drainDone.Set();
                    }
                    else
                    {
                        _wakeReader.WaitOne(30);
                    }
                }
            }
            catch (Exception ex)
            {
                Failed = true;
                AppLogger.LogWarning($"Alpha preview decode loop failed for '{DecoderSourcePath}': {ex.Message}", "AlphaPreview");
            }
        }

        private void DecodeAndPublish(DecodedFrame frame, double publishedTimestamp)
        {
            try
            {
                var srcW = frame.Width;
                var srcH = frame.Height;
                if (srcW <= 0 || srcH <= 0) return;

                // The converter outputs at source size, so it is rebuilt only when the frame size
                // changes. PixelBuffer is reused and only grows.
                if (Converter == null || Converter.OutputWidth != srcW || Converter.OutputHeight != srcH)
                {
                    Converter?.Dispose();
                    Converter = new FrameConverter(srcW, srcH, (FFmpeg.AutoGen.AVPixelFormat)frame.PixelFormat, srcW, srcH);
                }

                var stride = srcW * 4;
                var bufSize = srcH * stride;
                if (PixelBuffer == null || PixelBuffer.Length < bufSize)
                {
                    PixelBuffer = new byte[bufSize];
                }

                Converter.ConvertToBgra(frame, PixelBuffer);

                var bitmap = BitmapSource.Create(
                    srcW, srcH,
                    96, 96,
                    System.Windows.Media.PixelFormats.Bgra32,
                    null,
                    PixelBuffer,
                    stride);
                bitmap.Freeze();

                // For a sequential frame without a timestamp, the previous time plus the interval
                // is used. For example, 2.00 plus 0.04 gives 2.04.
                var ts = publishedTimestamp >= 0
                    ? publishedTimestamp
                    : (frame.TimestampSeconds >= 0 ? frame.TimestampSeconds : _lastDecodedSeconds + FrameInterval);
                _lastDecodedSeconds = ts;

                _queue.Enqueue(new CachedFrame(ts, FrameInterval, bitmap));
            }
            finally
            {
                frame.Dispose();
            }
        }

        public void Dispose()
        {
            // Shutdown order: set the flag, cancel, wake the worker out of its wait, and give it
            // up to 150 ms to exit. The decoder is then disposed under Lock, so a worker still
            // inside a locked decoder call finishes first. Each step swallows its own exception,
            // so Dispose does not throw.
            _disposed = true;
            try { _cts.Cancel(); } catch { }
            try { _wakeReader.Set(); } catch { }
            try { _decodeTask?.Wait(150); } catch { }
            while (_queue.TryDequeue(out _)) { }

            lock (Lock)
            {
                try { Decoder?.Dispose(); } catch { }
                Decoder = null;
                try { Converter?.Dispose(); } catch { }
                Converter = null;
                PixelBuffer = null;
                CurrentFrame = null;
                CurrentTimestampSeconds = -1;
            }

            try { _wakeReader.Dispose(); } catch { }
            try { _drainDone.Dispose(); } catch { }
            try { _cts.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Holds a frozen bitmap with its timestamp and the frame interval in force when it was queued.
    /// </summary>
    private sealed class CachedFrame
    {
        public readonly double TimestampSeconds;
        public readonly double Interval;
        public readonly BitmapSource Bitmap;

        public CachedFrame(double timestampSeconds, double interval, BitmapSource bitmap)
        {
            TimestampSeconds = timestampSeconds;
            Interval = interval;
            Bitmap = bitmap;
        }
    }

    /// <summary>
    /// Returns null when the clip has no media or the source file is missing. Otherwise it returns
    /// the newest picked frame, which stays null until one arrives. The FilePath check gates the
    /// call, but the file actually decoded is EffectiveVideoSourcePath.
    /// </summary>
    public static BitmapSource? GetFrame(TimelineClip clip, TimeSpan playhead)
    {
        if (clip.MediaItem == null || string.IsNullOrEmpty(clip.MediaItem.FilePath))
        {
            return null;
        }

        var sourcePath = clip.MediaItem.EffectiveVideoSourcePath;
        if (!File.Exists(sourcePath))
        {
            return null;
        }

        var sourceOffset = clip.GetSourceOffset(playhead);
        // A negative source offset is clamped to 0 s.
        var targetTimestamp = Math.Max(0, sourceOffset.TotalSeconds);

        var session = _sessions.GetOrAdd(clip.Id, _ =>
        {
            var s = new AlphaPlaybackSession();
            s.StartDecoder(sourcePath);
            return s;
        });

        // The path comparison ignores case. On a change, the old session is disposed and a new one
        // decodes the new path under the same clip Id.
        if (!string.Equals(session.DecoderSourcePath, sourcePath, StringComparison.OrdinalIgnoreCase))
        {
            InvalidateClip(clip.Id);
            session = new AlphaPlaybackSession();
            session.StartDecoder(sourcePath);
            _sessions[clip.Id] = session;
        }

        // A session whose worker has stopped on an error cannot produce frames.
        if (session.Failed)
        {
            // A failed session keeps returning its last frame, which may be null, until it is
            // invalidated.
            return session.CurrentFrame;
        }

        // Fast path: current frame still satisfies the timestamp.
        if (session.CurrentFrame != null &&
            session.CurrentTimestampSeconds >= 0 &&
            targetTimestamp >= session.CurrentTimestampSeconds &&
            targetTimestamp < session.CurrentTimestampSeconds + session.FrameInterval)
        {
            // For example, with the current frame at 2.00 s and an interval of 0.04 s, any target
            // from 2.00 up to 2.04 returns the same bitmap without touching the queue.
            return session.CurrentFrame;
        }

        // Drop anything behind the playhead and pick the best match.
        while (session.Queue.TryPeek(out var head) && (head.TimestampSeconds + head.Interval) < targetTimestamp - 0.005)
        {
            // A frame is dropped when its end is more than 5 ms before the target. For example, at
            // a target of 3.0 a head at 2.90 ending at 2.94 is dropped. Each drop wakes the worker
            // to refill the queue.
            session.Queue.TryDequeue(out _);
            session.NotifyConsume();
        }

        // Only the head is tested, with a window from 10 ms before its start to 20 ms after its
        // end. For example, a head at 3.00 with interval 0.04 accepts targets from 2.99 up to
        // 3.06; a head further ahead stays queued.
        if (session.Queue.TryPeek(out var best))
        {
            var within = targetTimestamp >= best.TimestampSeconds - 0.01 &&
                         targetTimestamp < best.TimestampSeconds + best.Interval + 0.02;

            if (within && session.Queue.TryDequeue(out var frame) && frame != null)
            {
                session.CurrentFrame = frame.Bitmap;
                session.CurrentTimestampSeconds = frame.TimestampSeconds;
                session.NotifyConsume();
                return session.CurrentFrame;
            }
        }

        // If the playhead jumped, ask the worker to seek; with no frame shown yet, wait briefly
        // for the seek result. Otherwise just wake the worker.
        var diff = targetTimestamp - session.CurrentTimestampSeconds;
        // A seek is requested when nothing has been shown, when the target is more than 50 ms
        // behind, or when it is more than 0.4 s ahead. From 5.0 s, a target of 4.9 or 5.5 seeks,
        // while 5.3 only wakes the worker.
        if (session.CurrentTimestampSeconds < 0 || diff < -0.05 || diff > 0.4)
        {
            session.RequestSeek(targetTimestamp);
            if (session.CurrentFrame == null)
            {
                // This blocks the caller for up to 40 ms, and only while no frame has been shown.
                // It then takes the queue head without checking its timestamp.
                session.WaitForReady(40);
                if (session.Queue.TryDequeue(out var after) && after != null)
                {
                    session.CurrentFrame = after.Bitmap;
                    session.CurrentTimestampSeconds = after.TimestampSeconds;
                    session.NotifyConsume();
                    return session.CurrentFrame;
                }
            }
        }
        else
        {
            session.NotifyConsume();
        }

        // While the worker catches up, the previous frame, possibly null, is returned.
        return session.CurrentFrame;
    }

    public static void InvalidateClip(Guid clipId)
    {
        // The session is removed before it is disposed, so a later GetFrame for this Id builds a
        // new one instead of using the disposed one; an unknown Id does nothing.
        if (_sessions.TryRemove(clipId, out var session))
        {
            session.Dispose();
        }
    }

    public static void Clear()
    {
        // Each Dispose can block for up to 150 ms while its worker stops, so clearing many
        // sessions can take a noticeable time.
        foreach (var kvp in _sessions)
        {
            kvp.Value.Dispose();
        }

        _sessions.Clear();
    }
}
