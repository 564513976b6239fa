/*
 * Turns a playhead time on a timeline of segments, each mapping a source file range onto a
 * timeline range, into decoded frames. The frame-serving calls take _lock and keep a held frame
 * plus a queue of upcoming frames from the active one of two decoders. Process may start a
 * background task that pre-rolls the next segment on the free decoder into a staging queue;
 * entering that segment swaps the queues and the decoders' roles. The worker coordinates only
 * through a generation counter, a cancellation token and a published ready index. Reversed
 * segments are served from a bounded window of forward-decoded frames.
 */
using System.Collections.Concurrent;

namespace WelvoVan.Media;

public sealed class TimelineClipScheduler : IDisposable
{
    /// <summary>
    /// Bounds for FrameStepSeconds, which is half a frame interval: 30 fps gives about 0.0167 s, 10
    /// fps gives 0.05 s, and 200 fps would give 0.0025 s, which is raised to 0.004 s.
    /// </summary>
    private const double MinFrameStepSec = 0.004;
    private const double MaxFrameStepSec = 0.05;

    private readonly object _lock = new();
    /// <summary>
    /// The constructor keeps this in ascending TimelineInSeconds order, and the binary search in
    /// FindSegmentIndex relies on that order.
    /// </summary>
    private TimelineSegment[] _segments;
    private readonly double _lookaheadSeconds;
    private readonly int _prerollFrameCount;

    private readonly VideoClipDecoder _decoderA = new();
    private readonly VideoClipDecoder _decoderB = new();
    /// <summary>
    /// Selects which of _decoderA and _decoderB is active; flipping it swaps the roles reported by
    /// _activeDecoder and _freeDecoder.
    /// </summary>
    private bool _decoderAActive = true;
    /// <summary>
    /// Holds frames of the current segment awaiting display, in decode order. _preRollQueue is the
    /// staging queue the pre-roll worker fills for the next segment, and it becomes _currentQueue
    /// when that segment is adopted.
    /// </summary>
    private ConcurrentQueue<DecodedFrame> _currentQueue = new();
    private ConcurrentQueue<DecodedFrame> _preRollQueue = new();
    private int _currentSegmentIndex = -1;
    private TimelineSegment? _currentSegment;
    /// <summary>
    /// The frame currently presented. It may be a reference into _reverseCache, in which case the
    /// cache, not DisposeHeldFrameLocked, disposes it.
    /// </summary>
    private DecodedFrame? _heldFrame;
    private Task? _preRollTask;
    private CancellationTokenSource? _preRollCts;
    /// <summary>
    /// Bumped on every pre-roll start and cancel; a worker compares it with the value it captured
    /// and stops staging once they differ.
    /// </summary>
    private long _preRollGeneration;
    private string? _preRollFilePath;
    /// <summary>
    /// Segment index whose staging queue the worker has finished, or -1; the worker writes it with
    /// Volatile.Write after its last enqueue.
    /// </summary>
    private int _preRollReadyForSegmentIndex = -1;
    private bool _disposed;
    private long _framesProduced;
    private long _framesConsumed;
    private int _decoderOpenCount;
    private int _nextSegmentToPreRoll = -1;
    private double _lastProcessedTimelineSeconds = double.NaN;

    // Reverse segment cache: a bounded window of decoded source frames.
    private const int ReverseWindowFrameCount = 45;
    /// <summary>
    /// A window rebuild decodes the seek frame plus at most ReverseWindowFrameCount following
    /// frames. It stops earlier once a frame is more than this many seconds past the target or
    /// reaches the segment's source end.
    /// </summary>
    private const double ReverseWindowLookaheadSeconds = 0.2;
    private readonly List<DecodedFrame> _reverseCache = new();
    private double _reverseCacheMinTs = double.MaxValue;
    private double _reverseCacheMaxTs = double.MinValue;
    private string? _reverseCacheFilePath;

    /// <summary>
    /// Example: lookaheadSeconds 0.01 is raised to 0.05 and prerollFrameCount 0 is raised to 1.
    /// Segments are sorted here, so callers may pass them in any order.
    /// </summary>
    public TimelineClipScheduler(IEnumerable<TimelineSegment> segments, double lookaheadSeconds = 0.5, int prerollFrameCount = 10)
    {
        _segments = segments.OrderBy(static s => s.TimelineInSeconds).ToArray();
        if (_segments.Length == 0)
            throw new ArgumentException("No segments.", nameof(segments));
        // Any segment with an empty or inverted source or timeline range rejects the whole set.
        if (_segments.Any(static s => s.SourceInSeconds >= s.SourceOutSeconds || s.TimelineInSeconds >= s.TimelineOutSeconds))
            throw new ArgumentException("Invalid timeline segment.", nameof(segments));
        _lookaheadSeconds = Math.Max(MaxFrameStepSec, lookaheadSeconds);
        _prerollFrameCount = Math.Max(1, prerollFrameCount);
    }

    /// <summary>
    /// These counters are read atomically because the pre-roll worker increments them outside
    /// _lock. IsPrerolling and the properties below also read without the lock.
    /// </summary>
    public long FramesProduced => Interlocked.Read(ref _framesProduced);
    public long FramesConsumed => Interlocked.Read(ref _framesConsumed);
    public int DecoderOpenCount => Volatile.Read(ref _decoderOpenCount);
    public bool IsPrerolling => _preRollTask is { IsCompleted: false };

    public double SegmentsMaxEnd =>
        _segments.Length == 0 ? 0 : _segments.Max(static s => s.TimelineOutSeconds);

    /// <summary>
    /// Scans every segment's start and end in turn. Example: with tolerance 0.02, time 4.99 is near
    /// a segment ending at 5.0, but time 4.9 is not.
    /// </summary>
    public bool IsNearSegmentBoundary(double timelineSeconds, double toleranceSec)
    {
        for (int i = 0; i < _segments.Length; i++)
        {
            if (Math.Abs(timelineSeconds - _segments[i].TimelineInSeconds) <= toleranceSec)
                return true;
            if (Math.Abs(timelineSeconds - _segments[i].TimelineOutSeconds) <= toleranceSec)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Replaces the scheduler's segments without tearing down the decoders.
    /// The current segment is resolved again on the next frame request.
    /// </summary>
    public void UpdateSegments(TimelineSegment[] newSegments)
    {
        lock (_lock)
        {
            // Null or empty input is ignored, so _segments never becomes empty.
            if (_disposed || newSegments is null || newSegments.Length == 0)
                return;

            CancelPreRollLocked();
            _segments = newSegments;

            // Invalidate segment and pre-roll state so it gets recalculated with the new segments
            _currentSegmentIndex = -1;
            // The decoders stay open. Queued and held frames of the old segment are discarded when
            // the next call resolves a segment, since a null _currentSegment forces that path.
            _currentSegment = null;
            _nextSegmentToPreRoll = -1;
            _preRollReadyForSegmentIndex = -1;
            _preRollFilePath = null;
        }
    }

    /// <summary>
    /// Repositions playback: cancels pre-roll, flushes the held frame, both queues and the reverse
    /// window, then refills _currentQueue for the target position and records the segment as
    /// current.
    /// </summary>
    public void Seek(double timelineSeconds)
    {
        lock (_lock)
        {
            ThrowIfDisposed();
            CancelPreRollLocked();
            int index = FindSegmentIndex(timelineSeconds);
            TimelineSegment segment = _segments[index];

            // Together these two calls reuse a decoder already open on the file. The string
            // overload only swaps roles when the free decoder has the file and the active one does
            // not; the second call opens the active decoder otherwise.
            EnsureOpenLocked(segment.FilePath);
            EnsureOpenLocked(_activeDecoder, segment.FilePath);
            DisposeHeldFrameLocked();
            DrainQueue(_currentQueue);
            DrainQueue(_preRollQueue);
            ResetReverseCacheLocked();
            // BitDecrement keeps the position strictly below SourceOutSeconds. Example: for
            // timeline 10–12 over source 3–5, time 11 maps to 4, while time 13 maps to 5 and is
            // clamped to just below it.
            double sourceTimelineSeconds = Clamp(MapToSource(segment, timelineSeconds), segment.SourceInSeconds, Math.BitDecrement(segment.SourceOutSeconds));

            // Check pre-decode cache first — it was filled while we were at the segment boundary
            List<DecodedFrame>? preCached;
            // The pre-decode cache is consulted only within 120 ms after the segment's source
            // start. The frames it returns become owned by this queue and are disposed when it is
            // drained.
            if (sourceTimelineSeconds <= segment.SourceInSeconds + 0.120
                && TimelinePreDecodeCache.Instance.TryGetClonedFrames(segment, out preCached)
                && preCached.Count > 0)
            {
                foreach (var cached in preCached)
                {
                    _currentQueue.Enqueue(cached);
                    Interlocked.Increment(ref _framesProduced);
                }
                // Show the first cached frame immediately
                if (_currentQueue.TryDequeue(out var first))
                    _heldFrame = first;
                // Position the decoder right after the cached frames
                double afterCached = preCached[^1].TimestampSeconds + FrameStepSeconds();
                // Skipped when the cached frames already reach the segment end, leaving the
                // decoder unmoved.
                if (afterCached < segment.SourceOutSeconds)
                    _activeDecoder.SeekToTime(TimeSpan.FromSeconds(afterCached));
            }
            else
            {
                PrimeSegmentLocked(segment, sourceTimelineSeconds);
            }

            _currentSegmentIndex = index;
            _currentSegment = segment;
            _nextSegmentToPreRoll = index + 1;
            _preRollReadyForSegmentIndex = -1;
            _preRollFilePath = null;
            _lastProcessedTimelineSeconds = sourceTimelineSeconds;
        }
    }

    /// <summary>
    /// This is the only caller of TryStartPreRollLocked, so pre-roll of the next segment begins
    /// only when Process is called.
    /// </summary>
    public void Process(double timelineSeconds)
    {
        lock (_lock)
        {
            ThrowIfDisposed();
            UpdateCurrentSegmentLocked(timelineSeconds);
            TryStartPreRollLocked(timelineSeconds);
        }
    }

    /// <summary>
    /// Returns a clone, so the caller owns a frame that stays valid after the scheduler disposes or
    /// replaces its held frame.
    /// </summary>
    public DecodedFrame? GetFrame(double timelineSeconds)
    {
        lock (_lock)
        {
            ThrowIfDisposed();
            DecodedFrame? frame = GetStageFrameLocked(timelineSeconds);
            if (frame is null)
                return null;

            Interlocked.Increment(ref _framesConsumed);
            return frame.Clone();
        }
    }

    /// <summary>
    /// Returns the scheduler-owned staging frame without cloning.
    /// The returned reference remains valid until the next decode/Process/Seek call.
    /// Caller MUST upload to GPU before any scheduler call.
    /// </summary>
    public DecodedFrame? BorrowCurrentStage(double timelineSeconds)
    {
        lock (_lock)
        {
            ThrowIfDisposed();
            DecodedFrame? frame = GetStageFrameLocked(timelineSeconds);
            if (frame is null)
                return null;

            Interlocked.Increment(ref _framesConsumed);
            return frame;
        }
    }

    /// <summary>
    /// Shared by GetFrame and BorrowCurrentStage. It resolves the segment, then advances _heldFrame
    /// to the last frame whose timeline position is before the requested time plus one frame step,
    /// re-priming the decoder on jumps or starvation.
    /// </summary>
    private DecodedFrame? GetStageFrameLocked(double timelineSeconds)
    {
        UpdateCurrentSegmentLocked(timelineSeconds);
        TimelineSegment segment = _currentSegment!;
        double frameStep = FrameStepSeconds();

        // Reversed segments keep no queue: each call drops the previous frame and picks the
        // nearest cached source frame for the mapped position.
        if (segment.IsReversed)
        {
            DrainQueue(_currentQueue);
            DisposeHeldFrameLocked();
            double positionInSource = Clamp(MapToSource(segment, timelineSeconds), segment.SourceInSeconds, Math.BitDecrement(segment.SourceOutSeconds));
            DecodedFrame? rf = FindReverseFrameLocked(segment, positionInSource);
            if (rf is null)
                return null;
            if (rf.TimestampSeconds >= segment.SourceOutSeconds)
                return null;
            rf.TimelinePositionSeconds = MapToTimeline(segment, rf);
            _heldFrame = rf;
            Interlocked.Increment(ref _framesProduced);
            return _heldFrame;
        }

        double timelineDuration = segment.TimelineOutSeconds - segment.TimelineInSeconds;
        double sourceDuration = segment.SourceOutSeconds - segment.SourceInSeconds;
        double speedRatio = sourceDuration > 0.0 ? timelineDuration / sourceDuration : 1.0;
        // Both windows scale with the timeline-per-source speed ratio. Example: 2 s of timeline
        // over 4 s of source gives ratio 0.5, a lookahead of 0.125 s and a tolerance of 0.02 s; at
        // ratio 1 they are 0.25 s and 0.04 s.
        double lookahead = Math.Clamp(0.25 * speedRatio, 0.08, 0.35);
        double tolerance = Math.Clamp(0.04 * speedRatio, 0.010, 0.04);
        // A request more than tolerance behind, or more than lookahead ahead of, the held frame
        // counts as a jump. In that case the decoder is re-primed instead of decoding forward
        // frame by frame.
        bool timelineLooksLikePositionSeek = timelineSeconds >= segment.TimelineInSeconds
            && _heldFrame is not null
            && (timelineSeconds < _heldFrame.TimelinePositionSeconds - tolerance
                || timelineSeconds > _heldFrame.TimelinePositionSeconds + lookahead);

        if (timelineLooksLikePositionSeek)
        {
            DrainQueue(_currentQueue);
            DisposeHeldFrameLocked();
            double positionInSource = Clamp(MapToSource(segment, timelineSeconds), segment.SourceInSeconds, Math.BitDecrement(segment.SourceOutSeconds));
            PrimeSegmentLocked(segment, positionInSource);
            _lastProcessedTimelineSeconds = positionInSource;
        }

        // Example at 30 fps, with a step of about 0.0167 s and a requested time of 1.0: queued
        // frames at 0.967 and 1.0 are promoted in turn, while 1.033 stays queued because it is not
        // below 1.0167.
        while (true)
        {
            if (!_currentQueue.TryPeek(out DecodedFrame? next))
            {
                next = ProduceNextFrameLocked(segment);
                if (next is null)
                    break;
                _currentQueue.Enqueue(next);
            }

            if (_heldFrame is null && next is not null)
            {
                _currentQueue.TryDequeue(out _);
                DisposeHeldFrameLocked();
                _heldFrame = next;
                continue;
            }

            if (next is null || next.TimelinePositionSeconds >= timelineSeconds + frameStep)
                break;

            _currentQueue.TryDequeue(out _);
            DisposeHeldFrameLocked();
            _heldFrame = next;
        }

        if (_heldFrame is null && _currentQueue.IsEmpty)
        {
            // Queue starved: check pre-decode cache first (instant), else seek decoder
            if (Clamp(MapToSource(segment, timelineSeconds), segment.SourceInSeconds, Math.BitDecrement(segment.SourceOutSeconds)) <= segment.SourceInSeconds + 0.120
                && TimelinePreDecodeCache.Instance.TryGetClonedFrames(segment, out List<DecodedFrame>? cached2) && cached2.Count > 0)
            {
                foreach (var f in cached2)
                {
                    _currentQueue.Enqueue(f);
                    Interlocked.Increment(ref _framesProduced);
                }
                if (_currentQueue.TryDequeue(out var first2))
                    _heldFrame = first2;
                double cacheRefEnd = cached2[^1].TimestampSeconds + FrameStepSeconds();
                if (cacheRefEnd < segment.SourceOutSeconds)
                    _activeDecoder.SeekToTime(TimeSpan.FromSeconds(cacheRefEnd));
            }
            else
            {
                // If the decoder yields nothing at this position, PrimeSegmentLocked falls back to
                // frames just before the segment end.
                double durationSecondsScoped = Clamp(MapToSource(segment, timelineSeconds), segment.SourceInSeconds, Math.BitDecrement(segment.SourceOutSeconds));
                PrimeSegmentLocked(segment, durationSecondsScoped);
                if (_currentQueue.TryDequeue(out DecodedFrame? recovered))
                    _heldFrame = recovered;
            }
        }

        return _heldFrame;
    }

    /// <summary>
    /// Pulls frames from the active decoder, dropping those more than 1 ms before the source start.
    /// It returns null at the first frame at or past the source end, which ends the segment's
    /// forward playback. Dropped frames are still counted in _framesProduced.
    /// </summary>
    private DecodedFrame? ProduceNextFrameLocked(TimelineSegment segment)
    {
        while (true)
        {
            DecodedFrame? frame = _activeDecoder.GetNextFrame();
            if (frame is null)
                return null;

            Interlocked.Increment(ref _framesProduced);

            if (frame.TimestampSeconds < segment.SourceInSeconds - 0.001)
            {
                frame.Dispose();
                continue;
            }

            if (frame.TimestampSeconds >= segment.SourceOutSeconds)
            {
                frame.Dispose();
                return null;
            }

            frame.TimelinePositionSeconds = MapToTimeline(segment, frame);
            return frame;
        }
    }

    /// <summary>
    /// Returns half a frame interval, assuming 25 fps when the decoder reports no usable rate. The
    /// result serves both as the promotion margin in GetStageFrameLocked and as the gap used after
    /// cached frames.
    /// </summary>
    private double FrameStepSeconds()
    {
        double fps = _activeDecoder.FramesPerSecond;
        if (fps <= 0 || double.IsNaN(fps) || double.IsInfinity(fps))
            fps = 25.0;
        return Math.Clamp(0.5 / fps, MinFrameStepSec, MaxFrameStepSec);
    }

    /// <summary>
    /// Only swaps decoder roles and never opens a file: the free decoder becomes active when it
    /// already holds filePath and the active one does not.
    /// </summary>
    private void EnsureOpenLocked(string filePath)
    {
        VideoClipDecoder decoder = _activeDecoder;
        if (!string.Equals(decoder.SourcePath, filePath, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(_freeDecoder.SourcePath, filePath, StringComparison.OrdinalIgnoreCase))
        {
            decoder = _freeDecoder;
        }

        if (ReferenceEquals(decoder, _freeDecoder))
            _decoderAActive = !_decoderAActive;
    }

    /// <summary>
    /// Callers pass a clamped source position. If the seek yields no frame before the source end,
    /// it retries up to three times, stepping back one frame interval from the end each time: at 25
    /// fps and an end of 5.0, the targets are 4.96, 4.92 and 4.88. It stops early if a target falls
    /// below the source start.
    /// </summary>
    private void PrimeSegmentLocked(TimelineSegment segment, double timelineSeconds)
    {
        DecodedFrame? frame = _activeDecoder.SeekToTime(TimeSpan.FromSeconds(timelineSeconds));
        if (frame is not null && frame.TimestampSeconds >= segment.SourceOutSeconds)
        {
            frame.Dispose();
            frame = null;
        }

        if (frame is null)
        {
            double step = _activeDecoder.FramesPerSecond > 0 ? 1.0 / _activeDecoder.FramesPerSecond : _activeDecoder.TimeBaseSeconds;
            for (int retry = 1; retry <= 3; retry++)
            {
                double retryTimestamp = segment.SourceOutSeconds - (retry * step);
                if (retryTimestamp < segment.SourceInSeconds)
                    break;

                DecodedFrame? retryFrame = _activeDecoder.SeekToTime(TimeSpan.FromSeconds(retryTimestamp));
                if (retryFrame is not null && retryFrame.TimestampSeconds < segment.SourceOutSeconds)
                {
                    frame = retryFrame;
                    break;
                }

                retryFrame?.Dispose();
            }

            if (frame is null)
                return;
        }

        frame.TimelinePositionSeconds = MapToTimeline(segment, frame);
        if (frame.TimestampSeconds < segment.SourceOutSeconds)
        {
            _currentQueue.Enqueue(frame);
            Interlocked.Increment(ref _framesProduced);
        }
        else
            frame.Dispose();
    }

    /// <summary>
    /// Does nothing while the time stays in the current segment. On a change, it adopts a finished
    /// pre-roll made for exactly that index and file; otherwise it cancels pre-roll, flushes both
    /// queues and primes the segment as Seek does.
    /// </summary>
    private void UpdateCurrentSegmentLocked(double timelineSeconds)
    {
        int index = FindSegmentIndex(timelineSeconds);
        if (index == _currentSegmentIndex && _currentSegment is not null)
            return;

        TimelineSegment nextSegment = _segments[index];
        _lastProcessedTimelineSeconds = double.NaN;
        DisposeHeldFrameLocked();
        if (_preRollFilePath == nextSegment.FilePath &&
            Volatile.Read(ref _preRollReadyForSegmentIndex) == index)
        {
            // The worker has already published readiness, so cancelling waits for it and releases
            // its token source before the decoders trade roles.
            CancelPreRollLocked();
            // The decoder that pre-rolled this segment's opening frames becomes active, and the
            // previously active one becomes free for the next pre-roll.
            _decoderAActive = !_decoderAActive;
            DrainQueue(_currentQueue);
            _currentQueue = _preRollQueue;
            _preRollQueue = new ConcurrentQueue<DecodedFrame>();
            _currentSegmentIndex = index;
            _currentSegment = nextSegment;
            _nextSegmentToPreRoll = index + 1;
            _preRollReadyForSegmentIndex = -1;
            _preRollFilePath = null;
            return;
        }

        CancelPreRollLocked();
        DrainQueue(_preRollQueue);
        EnsureOpenLocked(nextSegment.FilePath);
        EnsureOpenLocked(_activeDecoder, nextSegment.FilePath);
        DrainQueue(_currentQueue);
        double sourceTimelineSeconds = Clamp(MapToSource(nextSegment, timelineSeconds), nextSegment.SourceInSeconds, Math.BitDecrement(nextSegment.SourceOutSeconds));

        // Use pre-decoded cache if available (zero decode latency for the first frames)
        List<DecodedFrame>? preCached;
        if (sourceTimelineSeconds <= nextSegment.SourceInSeconds + 0.120
            && TimelinePreDecodeCache.Instance.TryGetClonedFrames(nextSegment, out preCached)
            && preCached.Count > 0)
        {
            foreach (var cached in preCached)
            {
                _currentQueue.Enqueue(cached);
                Interlocked.Increment(ref _framesProduced);
            }
            if (_currentQueue.TryDequeue(out var first))
                _heldFrame = first;
            // Position the decoder right after the last cached frame
            double cachedEnd = preCached[^1].TimestampSeconds + FrameStepSeconds();
            if (cachedEnd < nextSegment.SourceOutSeconds)
                _activeDecoder.SeekToTime(TimeSpan.FromSeconds(cachedEnd));
        }
        else
        {
            PrimeSegmentLocked(nextSegment, sourceTimelineSeconds);
        }

        _currentSegmentIndex = index;
        _currentSegment = nextSegment;
        _nextSegmentToPreRoll = index + 1;
        _preRollReadyForSegmentIndex = -1;
        _preRollFilePath = null;
        _lastProcessedTimelineSeconds = sourceTimelineSeconds;
    }

    /// <summary>
    /// Starts a worker only when none is running, the next index is valid, no staging is already
    /// ready, the next segment starts within the lookahead, and that segment is not reversed.
    /// Example: with a lookahead of 0.5 and a next start of 10.0, nothing starts at 9.4, but a
    /// worker starts at 9.6.
    /// </summary>
    private void TryStartPreRollLocked(double timelineSeconds)
    {
        if (_preRollTask is { IsCompleted: false })
            return;
        if (_nextSegmentToPreRoll < 0 || _nextSegmentToPreRoll >= _segments.Length)
            return;
        if (Volatile.Read(ref _preRollReadyForSegmentIndex) >= 0)
            return;

        TimelineSegment nextSegment = _segments[_nextSegmentToPreRoll];
        if (nextSegment.TimelineInSeconds - timelineSeconds > _lookaheadSeconds)
            return;
        if (nextSegment.IsReversed)
            return;
        // Once the playhead has passed the next segment's start, UpdateCurrentSegmentLocked
        // handles that segment synchronously instead.
        if (nextSegment.TimelineInSeconds <= timelineSeconds && _currentSegmentIndex != _nextSegmentToPreRoll)
            return;

        var stagingQueue = new ConcurrentQueue<DecodedFrame>();
        DrainQueue(_preRollQueue);
        _preRollQueue = stagingQueue;
        _preRollFilePath = nextSegment.FilePath;
        _preRollReadyForSegmentIndex = -1;
        int targetSegmentIndex = _nextSegmentToPreRoll;
        // Role flips elsewhere happen only after CancelPreRollLocked has waited for the worker, so
        // playback does not use this decoder while the task runs.
        VideoClipDecoder worker = _freeDecoder;
        long generation = Interlocked.Increment(ref _preRollGeneration);
        var cts = new CancellationTokenSource();
        _preRollCts = cts;
        CancellationToken ct = cts.Token;

        _preRollTask = Task.Factory.StartNew(
            () => PreRollSegment(worker, nextSegment, targetSegmentIndex, generation, stagingQueue, ct),
            ct,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Runs on the worker without _lock. It opens the file, stages frames from the pre-decode cache
    /// or from a seek to the source start, and decodes until _prerollFrameCount frames are staged.
    /// It then publishes the ready index if its generation is still current. Any exception leaves
    /// the index at -1, so entering the segment takes the synchronous path.
    /// </summary>
    private void PreRollSegment(
        VideoClipDecoder worker,
        TimelineSegment segment,
        int targetSegmentIndex,
        long generation,
        ConcurrentQueue<DecodedFrame> stagingQueue,
        CancellationToken ct)
    {
        try
        {
            EnsureOpenLocked(worker, segment.FilePath);

            if (ct.IsCancellationRequested || Volatile.Read(ref _preRollGeneration) != generation)
                return;

            int produced = 0;
            
            // Seed from pre-decode cache if available — this gives an immediate frame
            if (TimelinePreDecodeCache.Instance.TryGetClonedFrames(segment, out List<DecodedFrame>? cached) && cached.Count > 0)
            {
                double lastCachedTs = segment.SourceInSeconds;
                bool cancelled = false;
                foreach (var cf in cached)
                {
                    // Once cancellation is seen, the remaining cached frames are disposed rather
                    // than staged, because they are owned here.
                    if (cancelled || ct.IsCancellationRequested || Volatile.Read(ref _preRollGeneration) != generation)
                    {
                        cancelled = true;
                        cf.Dispose();
                        continue;
                    }
                    lastCachedTs = cf.TimestampSeconds;
                    stagingQueue.Enqueue(cf);
                    Interlocked.Increment(ref _framesProduced);
                    produced++;
                }
                // Position decoder after the last cached frame
                double afterCache = lastCachedTs + 0.02;
                if (afterCache < segment.SourceOutSeconds)
                    worker.SeekToTime(TimeSpan.FromSeconds(afterCache));
            }
            else
            {
                DecodedFrame? first = worker.SeekToTime(TimeSpan.FromSeconds(segment.SourceInSeconds));
                if (first is not null)
                {
                    if (first.TimestampSeconds < segment.SourceOutSeconds &&
                        Volatile.Read(ref _preRollGeneration) == generation &&
                        !ct.IsCancellationRequested)
                    {
                        first.TimelinePositionSeconds = MapToTimeline(segment, first);
                        stagingQueue.Enqueue(first);
                        Interlocked.Increment(ref _framesProduced);
                        produced = 1;
                    }
                    else
                    {
                        first.Dispose();
                    }
                }
            }

            // Cached frames count toward produced: with 10 frames to pre-roll and 6 cached, at
            // most 4 more are decoded here.
            while (produced < _prerollFrameCount && !ct.IsCancellationRequested && Volatile.Read(ref _preRollGeneration) == generation)
            {
                DecodedFrame? frame = worker.GetNextFrame();
                if (frame is null)
                    break;
                if (frame.TimestampSeconds >= segment.SourceOutSeconds ||
                    Volatile.Read(ref _preRollGeneration) != generation ||
                    ct.IsCancellationRequested)
                {
                    frame.Dispose();
                    break;
                }

                frame.TimelinePositionSeconds = MapToTimeline(segment, frame);
                stagingQueue.Enqueue(frame);
                Interlocked.Increment(ref _framesProduced);
                produced++;
            }

            if (Volatile.Read(ref _preRollGeneration) == generation && !ct.IsCancellationRequested)
            {
                // Written last, after every enqueue, so a reader that sees the index finds a
                // complete staging queue.
                Volatile.Write(ref _preRollReadyForSegmentIndex, targetSegmentIndex);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// When a worker was started, this blocks while holding _lock until that task returns, so
    /// callers can reuse the free decoder and staging queue afterwards.
    /// </summary>
    private void CancelPreRollLocked()
    {
        // Increment generation FIRST so background thread sees mismatch immediately
        Interlocked.Increment(ref _preRollGeneration);

        if (_preRollCts is { } cts)
        {
            try { cts.Cancel(); }
            catch (ObjectDisposedException) { /* already disposed */ }

            // Capture local refs before clearing — avoid disposing in-flight task
            var pendingCts = cts;
            var pendingTask = _preRollTask;
            _preRollCts = null;
            _preRollTask = null;

            // Wait for old task to finish, then release CTS asynchronously
            // once the task has ended.
            if (pendingTask is not null)
            {
                // The worker may still be using the free decoder, so the wait runs until it ends.
                // The token source is disposed only after the task ends, since the task may still
                // observe it.
                try { pendingTask.Wait(); } catch { }
                // The task has already finished, so the continuation disposes the token source
                // promptly.
                pendingTask.ContinueWith(static (t, state) =>
                {
                    ((CancellationTokenSource)state!).Dispose();
                }, pendingCts, TaskScheduler.Default);
            }
            else
            {
                pendingCts.Dispose();
            }
            return;
        }

        // No CTS — just clear the task reference if completed
        if (_preRollTask is not null)
        {
            try { _preRollTask.Wait(50); } catch { }
            _preRollTask = null;
        }
    }

    /// <summary>
    /// Opens only when the decoder is closed or holds a different path, compared
    /// case-insensitively; each open is counted in DecoderOpenCount.
    /// </summary>
    private void EnsureOpenLocked(VideoClipDecoder decoder, string filePath)
    {
        if (decoder.IsOpen && string.Equals(decoder.SourcePath, filePath, StringComparison.OrdinalIgnoreCase))
            return;

        decoder.Open(filePath);
        Interlocked.Increment(ref _decoderOpenCount);
    }

    /// <summary>
    /// Frames owned by the cache are left for ResetReverseCacheLocked to dispose, so they are never
    /// disposed twice.
    /// </summary>
    private void DisposeHeldFrameLocked()
    {
        if (_heldFrame is not null && !_reverseCache.Exists(f => ReferenceEquals(f, _heldFrame)))
            _heldFrame.Dispose();
        _heldFrame = null;
    }

    private static void DrainQueue(ConcurrentQueue<DecodedFrame> queue)
    {
        while (queue.TryDequeue(out DecodedFrame? frame))
            frame.Dispose();
    }

    /// <summary>
    /// Example: for timeline 10–12 over source 3–7, the ratio is 0.5. Forward, source 5 maps to 11;
    /// reversed, source 6 maps to 10 + (7 − 6) × 0.5 = 10.5.
    /// </summary>
    private static double MapToTimeline(TimelineSegment segment, DecodedFrame frame)
    {
        double timelineDuration = segment.TimelineOutSeconds - segment.TimelineInSeconds;
        double sourceDuration = segment.SourceOutSeconds - segment.SourceInSeconds;
        double speedRatio = sourceDuration > 0.0 ? timelineDuration / sourceDuration : 1.0;
        if (segment.IsReversed)
            return segment.TimelineInSeconds + (segment.SourceOutSeconds - frame.TimestampSeconds) * speedRatio;
        return segment.TimelineInSeconds + (frame.TimestampSeconds - segment.SourceInSeconds) * speedRatio;
    }

    /// <summary>
    /// The inverse of MapToTimeline, using source over timeline as the ratio. For the same segment
    /// the ratio is 2: timeline 10.5 maps to 4 forward and to 6 reversed.
    /// </summary>
    private static double MapToSource(TimelineSegment segment, double timelineSeconds)
    {
        double timelineDuration = segment.TimelineOutSeconds - segment.TimelineInSeconds;
        double sourceDuration = segment.SourceOutSeconds - segment.SourceInSeconds;
        double speedRatio = timelineDuration > 0.0 && sourceDuration > 0.0 ? sourceDuration / timelineDuration : 1.0;
        if (segment.IsReversed)
            return segment.SourceOutSeconds - (timelineSeconds - segment.TimelineInSeconds) * speedRatio;
        return segment.SourceInSeconds + (timelineSeconds - segment.TimelineInSeconds) * speedRatio;
    }

    /// <summary>
    /// Returns the last segment starting at or before the time. Earlier times give 0, and gaps or
    /// times past the end give the preceding segment. Example with starts 0, 5, 9 and time 7: mid 1
    /// gives lo 1, then mid 2 gives hi 1, so the result is 1. Rounding mid up lets lo advance.
    /// </summary>
    private int FindSegmentIndex(double timelineSeconds)
    {
        int lo = 0, hi = _segments.Length - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (_segments[mid].TimelineInSeconds <= timelineSeconds)
                lo = mid;
            else
                hi = mid - 1;
        }
        return lo;
    }

    private VideoClipDecoder _activeDecoder => _decoderAActive ? _decoderA : _decoderB;
    private VideoClipDecoder _freeDecoder => _decoderAActive ? _decoderB : _decoderA;
    private static double Clamp(double value, double min, double max) => Math.Min(Math.Max(value, min), max);

    // ──────────────────────────────────────────────
    // Reverse segment support
    // ──────────────────────────────────────────────
    //
    // Reverse segments need random access to the source video.
    // Cache a bounded source window around the playhead, then serve
    // subsequent timeline frames from that window.

    private void ResetReverseCacheLocked()
    {
        // Clears _heldFrame first when it points into the cache, so it does not refer to a
        // disposed frame.
        if (_heldFrame is not null && _reverseCache.Exists(f => ReferenceEquals(f, _heldFrame)))
            _heldFrame = null;
        foreach (DecodedFrame f in _reverseCache) f.Dispose();
        _reverseCache.Clear();
        _reverseCacheMinTs = double.MaxValue;
        _reverseCacheMaxTs = double.MinValue;
        _reverseCacheFilePath = null;
    }

    /// <summary>
    /// Serves a position from the window when it is for the same file and within the window's
    /// timestamp range plus 1 ms, picking the nearest frame below the source end. Otherwise it
    /// rebuilds the window by seeking and decoding forward. As reversed playback moves the position
    /// down past the window's minimum, each step out of range causes a rebuild.
    /// </summary>
    private DecodedFrame? FindReverseFrameLocked(TimelineSegment segment, double sourceSeconds)
    {
        if (_reverseCache.Count > 0 &&
            _reverseCacheFilePath == segment.FilePath &&
            sourceSeconds >= _reverseCacheMinTs - 0.001 &&
            sourceSeconds <= _reverseCacheMaxTs + 0.001)
        {
            DecodedFrame? best = null;
            double bestDist = double.MaxValue;
            for (int ci = 0; ci < _reverseCache.Count; ci++)
            {
                DecodedFrame cached = _reverseCache[ci];
                double dist = Math.Abs(cached.TimestampSeconds - sourceSeconds);
                if (dist < bestDist && cached.TimestampSeconds < segment.SourceOutSeconds)
                {
                    bestDist = dist;
                    best = cached;
                }
            }
            return best;
        }

        ResetReverseCacheLocked();
        _reverseCacheFilePath = segment.FilePath;

        // The seek lands on the first frame at or after its target, so it aims one frame (two half
        // steps) early: the frame just before the target is in the window, and the nearest frame
        // of the segment can be picked.
        DecodedFrame? first = _activeDecoder.SeekToTime(TimeSpan.FromSeconds(sourceSeconds - 2 * FrameStepSeconds()));
        if (first is null)
            return null;

        _reverseCache.Add(first);
        _reverseCacheMinTs = first.TimestampSeconds;
        _reverseCacheMaxTs = first.TimestampSeconds;

        for (int i = 0; i < ReverseWindowFrameCount; i++)
        {
            DecodedFrame? next = _activeDecoder.GetNextFrame();
            if (next is null)
                break;

            _reverseCache.Add(next);
            if (next.TimestampSeconds < _reverseCacheMinTs) _reverseCacheMinTs = next.TimestampSeconds;
            if (next.TimestampSeconds > _reverseCacheMaxTs) _reverseCacheMaxTs = next.TimestampSeconds;
            if (next.TimestampSeconds > sourceSeconds + ReverseWindowLookaheadSeconds ||
                next.TimestampSeconds >= segment.SourceOutSeconds)
            {
                break;
            }
        }

        DecodedFrame? bestMatch = null;
        double matchDist = double.MaxValue;
        for (int ci = 0; ci < _reverseCache.Count; ci++)
        {
            DecodedFrame cached = _reverseCache[ci];
            double dist = Math.Abs(cached.TimestampSeconds - sourceSeconds);
            if (dist < matchDist && cached.TimestampSeconds < segment.SourceOutSeconds)
            {
                matchDist = dist;
                bestMatch = cached;
            }
        }
        return bestMatch;
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// Repeated calls return early. Pre-roll is cancelled first so the worker stops using a decoder
    /// before both decoders are disposed. The reverse window is cleared before the held frame so a
    /// cached frame is not disposed twice.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
                return;

            _disposed = true;
            CancelPreRollLocked();
            ResetReverseCacheLocked();
            DrainQueue(_currentQueue);
            DrainQueue(_preRollQueue);
            DisposeHeldFrameLocked();
            _decoderA.Dispose();
            _decoderB.Dispose();
        }
    }
}
