/*
 * Buffers produced frames in order of timeline position and hands one to a consumer, either the
 * frame nearest a target time or the newest. Keys are positions in 100 ns ticks, held in a
 * SortedList guarded by _syncRoot. Every frame the pipe removes without serving goes back to the
 * pool and counts as dropped. A served frame leaves the list and belongs to the caller until
 * ReleaseConsumed. _lastServedKey remembers the last served position, so a target that drifts
 * slightly backward does not serve older frames again.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace WelvoVan.Media.Wpf;
public sealed class SurfacePipe : IDisposable
{
    public const double DefaultToleranceSeconds = 0.040;
    /// <summary>
    /// Ten million ticks per second, so the default 0.040 s tolerance becomes 400,000 ticks.
    /// </summary>
    private const double ToleranceTicksPerSecond = 10_000_000.0;

    private readonly object _syncRoot = new();
    private readonly FrameSurfacePool _pool;
    private readonly int _maxFrames;

    private readonly SortedList<long, FrameSurface> _frames = new();

    private long _dropCount;
    private long _serveCount;
    private long _lastServedKey = -1;
    private bool _disposed;

    public SurfacePipe(int maxCapacity, FrameSurfacePool pool)
    {
        // At least two frames are kept even when a smaller capacity is passed.
        _maxFrames = Math.Max(2, maxCapacity);
        _pool = pool ?? throw new ArgumentNullException(nameof(pool));
    }

    public int Count
    {
        get
        {
            lock (_syncRoot) return _frames.Count;
        }
    }

    public int Capacity => _maxFrames;
    public long DroppedFramesCount => Interlocked.Read(ref _dropCount);
    public long ServedFramesCount => Interlocked.Read(ref _serveCount);

    public bool TryProduce(FrameSurface surface)
    {
        if (surface == null)
            return false;

        lock (_syncRoot)
        {
            if (_disposed)
            {
                _pool.Return(surface);
                return false;
            }

            long key = (long)(surface.TimelinePositionSeconds * ToleranceTicksPerSecond);

            // Frames at the same position get distinct keys by moving up one tick at a time, so
            // neither overwrites the other.
            while (_frames.ContainsKey(key))
                key++;

            _frames.Add(key, surface);

            // Overflow evicts the earliest positions first.
            while (_frames.Count > _maxFrames)
            {
                var oldestSurface = _frames.Values[0];
                _frames.RemoveAt(0);
                _pool.Return(oldestSurface);
                Interlocked.Increment(ref _dropCount);
            }

            return true;
        }
    }

    public FrameSurface? AcquireClosestFrame(double targetTimeSeconds, double toleranceSeconds = DefaultToleranceSeconds)
    {
        lock (_syncRoot)
        {
            if (_disposed || _frames.Count == 0)
                return null;

            long targetKey = (long)(targetTimeSeconds * ToleranceTicksPerSecond);
            long toleranceTicks = (long)(toleranceSeconds * ToleranceTicksPerSecond);

            int candidateIndex = -1;

            // Finds the last frame at or before the target; with keys 10, 20 and 30 and a target
            // of 25, index 1 (key 20) is chosen.
            for (int i = 0; i < _frames.Count; i++)
            {
                long key = _frames.Keys[i];

                if (key > targetKey)
                    break;

                candidateIndex = i;
            }

            // Reached only when every queued frame lies after the target.
            if (candidateIndex < 0)
            {
                if (_lastServedKey >= 0)
                {
                    // A target more than the tolerance behind the last served frame counts as a
                    // seek and clears the history. A target that is behind it but within the
                    // tolerance gets nothing, so an older frame is not shown.
                    if (_lastServedKey - targetKey > toleranceTicks)
                        _lastServedKey = -1;
                    else if (targetKey <= _lastServedKey)
                        return null;
                }

                // With history kept, the earliest queued frame is served only if it is closer to
                // the target than the last served frame and within the tolerance.
                if (_lastServedKey >= 0)
                {
                    if (_frames.Count > 0)
                    {
                        long aheadDelta = Math.Abs(_frames.Keys[0] - targetKey);
                        long lastServedDelta = Math.Abs(_lastServedKey - targetKey);

                        if (aheadDelta < lastServedDelta && aheadDelta <= toleranceTicks)
                        {
                            candidateIndex = 0;
                        }
                    }

                    if (candidateIndex < 0)
                        return null;
                }
                else
                {
                    // Without history, the earliest frame is served if it is at most four
                    // tolerances ahead, which is 1,600,000 ticks (0.16 s) by default.
                    if (_frames.Keys[0] - targetKey > toleranceTicks * 4)
                        return null;

                    candidateIndex = 0;
                }
            }

            var candidateSurface = _frames.Values[candidateIndex];
            long candidateKey = _frames.Keys[candidateIndex];

            // Frames before the candidate go back to the pool as drops. The candidate and all
            // frames before it are then removed from index 0.
            for (int i = candidateIndex - 1; i >= 0; i--)
            {
                _pool.Return(_frames.Values[i]);
                Interlocked.Increment(ref _dropCount);
            }

            for (int i = candidateIndex; i >= 0; i--)
            {
                _frames.RemoveAt(0);
            }

            Interlocked.Increment(ref _serveCount);
            _lastServedKey = candidateKey; // Записываем

            return candidateSurface;
        }
    }

    public FrameSurface? AcquireFreshestFrame()
    {
        lock (_syncRoot)
        {
            if (_disposed || _frames.Count == 0)
                return null;

            // The newest frame is served, and every older frame is dropped regardless of any
            // target time.
            int lastIndex = _frames.Count - 1;
            var surface = _frames.Values[lastIndex];
            long key = _frames.Keys[lastIndex];

            for (int i = 0; i < lastIndex; i++)
            {
                _pool.Return(_frames.Values[i]);
                Interlocked.Increment(ref _dropCount);
            }

            _frames.Clear();

            Interlocked.Increment(ref _serveCount);
            _lastServedKey = key;
            return surface;
        }
    }

    /// <summary>A consumed frame goes back to the pool once the consumer has presented it.</summary>
    public void ReleaseConsumed(FrameSurface surface) => _pool.Return(surface);

    /// <summary>
    /// Queued frames are returned without being counted as drops. The last served position is
    /// forgotten, so the next closest-frame request behaves as after a seek.
    /// </summary>
    public void Clear()
    {
        lock (_syncRoot)
        {
            foreach (var surface in _frames.Values)
                _pool.Return(surface);

            _frames.Clear();
            _lastServedKey = -1;
        }
    }

    public void ResetLastServed()
    {
        lock (_syncRoot)
        {
            _lastServedKey = -1;
        }
    }

    /// <summary>
    /// After disposal, TryProduce sends surfaces straight back to the pool and both acquire methods
    /// return null.
    /// </summary>
    public void Dispose()
    {
        lock (_syncRoot)
        {
            if (_disposed)
                return;

            _disposed = true;

            foreach (var surface in _frames.Values)
                _pool.Return(surface);

            _frames.Clear();
        }
    }
}
