/*
 * Keeps a playhead position in 100-ns ticks behind one lock. While paused, the position is the
 * stored offset. While playing, it comes from the audio hardware clock when that source is active
 * and the device is stable and reports a non-negative position; otherwise it is the offset plus
 * Stopwatch time elapsed since an anchor, scaled by speed and a temporary drain multiplier. Play,
 * Seek, Speed and Synchronize reset the offset and restart the anchor, so a change applies only
 * from that moment. Synchronize absorbs small drift by briefly changing the multiplier and jumps
 * on large drift.
 */
using System.Diagnostics;

namespace WelvoVan.Media;

public sealed class TimelineClock
{
    /// <summary>
    /// One tick is 100 ns, the same unit as TimeSpan ticks.
    /// </summary>
    public const double TicksPerSecond = 10_000_000.0;

    private readonly object _lock = new();
    private long _offsetTicks;
    private long _monotonicAnchorTicks;
    private double _speed = 1.0;
    private bool _isPlaying;
    private IAudioHardwareClock? _audioProvider;
    private ClockSource _requestedSource = ClockSource.AudioHardware;
    private ClockSource _activeSource = ClockSource.MonotonicSystem;
    private double _driftSeconds;
    private long _syncAnchorTicks;
    /// <summary>
    /// Rate factor set by Synchronize; GetPositionTicksLocked returns it to 1.0 once 0.5 s have
    /// passed since _syncAnchorTicks.
    /// </summary>
    private double _drainMultiplier = 1.0;

    private const double DriftHardSeekThresholdSec = 0.060;
    private const double DriftSoftAdjustThresholdSec = 0.015;

    public double PositionSeconds
    {
        get
        {
            lock (_lock)
                return GetPositionTicksLocked() / TicksPerSecond;
        }
    }

    public bool IsPlaying
    {
        get
        {
            lock (_lock)
                return _isPlaying;
        }
    }

    public ClockSource ActiveSource
    {
        get
        {
            lock (_lock)
                return _activeSource;
        }
    }

    public double DriftMilliseconds
    {
        get
        {
            lock (_lock)
                return _driftSeconds * 1000.0;
        }
    }

    public double Speed
    {
        get
        {
            lock (_lock)
                return _speed;
        }
        set
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new ArgumentOutOfRangeException(nameof(value), "Speed must be a finite number.");

            lock (_lock)
            {
                // Rebased before the change so time already elapsed is counted at the old speed
                // and the position does not jump.
                _offsetTicks = GetPositionTicksLocked();
                _speed = value;
                _monotonicAnchorTicks = Stopwatch.GetTimestamp();
                _drainMultiplier = 1.0;
                ResolveActiveSourceLocked();
            }
        }
    }

    public void SetAudioClockProvider(IAudioHardwareClock? provider)
    {
        lock (_lock)
        {
            _audioProvider = provider;
            ResolveActiveSourceLocked();
        }
    }

    public void RequestSource(ClockSource source)
    {
        lock (_lock)
        {
            _requestedSource = source;
            ResolveActiveSourceLocked();
        }
    }

    public void Play()
    {
        lock (_lock)
        {
            if (_isPlaying)
                return;

            _offsetTicks = GetPositionTicksLocked();
            _monotonicAnchorTicks = Stopwatch.GetTimestamp();
            _syncAnchorTicks = _monotonicAnchorTicks;
            _drainMultiplier = 1.0;
            _isPlaying = true;
            _driftSeconds = 0;
            ResolveActiveSourceLocked();
        }
    }

    public void Pause()
    {
        lock (_lock)
        {
            if (!_isPlaying)
                return;

            _offsetTicks = GetPositionTicksLocked();
            _isPlaying = false;
            _drainMultiplier = 1.0;
            _driftSeconds = 0;
            // While paused, the monotonic source is reported; Play resolves the source again.
            _activeSource = ClockSource.MonotonicSystem;
        }
    }

    public void Seek(double seconds)
    {
        if (double.IsNaN(seconds) || double.IsInfinity(seconds))
            throw new ArgumentOutOfRangeException(nameof(seconds));

        lock (_lock)
        {
            // Negative targets clamp to 0.
            _offsetTicks = (long)Math.Max(0, seconds * TicksPerSecond);
            _monotonicAnchorTicks = Stopwatch.GetTimestamp();
            _syncAnchorTicks = _monotonicAnchorTicks;
            _drainMultiplier = 1.0;
            _driftSeconds = 0;
            ResolveActiveSourceLocked();
        }
    }

    /// <summary>
    /// Soft-syncs the timeline to a reference clock.
    /// Drift beyond 60 ms hard-seeks; smaller drift is absorbed with a speed nudge.
    /// </summary>
    public void Synchronize(double referenceSeconds, ClockSource source)
    {
        lock (_lock)
        {
            if (!_isPlaying)
                return;

            _offsetTicks = GetPositionTicksLocked();
            _monotonicAnchorTicks = Stopwatch.GetTimestamp();
            // Rebasing first means drift is measured against the position at this instant.
            double localSeconds = _offsetTicks / TicksPerSecond;
            double drift = referenceSeconds - localSeconds;
            _driftSeconds = drift;

            double absDrift = Math.Abs(drift);
            // Example: a drift of +0.010 s sets 1.02, +0.030 s sets 1.08, and −0.100 s jumps
            // straight to the reference; exactly 0.060 s still only nudges.
            if (absDrift < DriftSoftAdjustThresholdSec)
            {
                _drainMultiplier = drift > 0 ? 1.02 : 0.98;
            }
            else if (absDrift <= DriftHardSeekThresholdSec)
            {
                // Faster or slower drain to gently converge to the master clock.
                _drainMultiplier = drift > 0 ? 1.08 : 0.92;
            }
            else
            {
                _offsetTicks = (long)Math.Max(0, referenceSeconds * TicksPerSecond);
                _monotonicAnchorTicks = Stopwatch.GetTimestamp();
                _drainMultiplier = 1.0;
            }

            _syncAnchorTicks = Stopwatch.GetTimestamp();
        }
    }

    /// <summary>
    /// Records the offset between the presentation timestamp of the video frame
    /// currently displayed and the clock position, exposed through
    /// <see cref="DriftMilliseconds"/>.
    /// </summary>
    public void ReportVideoPts(double videoPtsSeconds)
    {
        lock (_lock)
        {
            if (!_isPlaying)
                return;

            // Positive drift means the reported video frame is ahead of the clock position.
            // Synchronize later overwrites the same field with reference minus clock.
            double audioPosSeconds = GetPositionTicksLocked() / TicksPerSecond;
            _driftSeconds = videoPtsSeconds - audioPosSeconds;
        }
    }

    private long GetPositionTicksLocked()
    {
        if (!_isPlaying)
            return _offsetTicks;

        // The audio position is used only while it is the active source, the device is stable, and
        // it reports a non-negative value; otherwise the monotonic path below applies.
        if (_activeSource == ClockSource.AudioHardware &&
            _audioProvider is { IsAudioDeviceStable: true })
        {
            double audio = _audioProvider.GetAudioPositionSeconds();
            if (audio >= 0.0)
                return (long)Math.Max(0.0, audio * TicksPerSecond);
        }

        long now = Stopwatch.GetTimestamp();
        // Example: 0.2 s since the anchor at speed 1 and multiplier 1.08 gives 0.216 s, or
        // 2,160,000 ticks.
        long elapsedTicks = (long)(((now - _monotonicAnchorTicks) / (double)Stopwatch.Frequency) * _speed * _drainMultiplier * TicksPerSecond);

        // Decay speedup/slowdown to unity after ~500 ms to avoid perpetual micro-rate error.
        if (_drainMultiplier != 1.0 && ((now - _syncAnchorTicks) / (double)Stopwatch.Frequency) > 0.5)
        {
            // Folds the elapsed time, counted at the adjusted rate, into the offset before the
            // multiplier resets, so the position does not step back.
            _offsetTicks += elapsedTicks;
            _monotonicAnchorTicks = now;
            elapsedTicks = 0;
            _drainMultiplier = 1.0;
        }

        return Math.Max(0, _offsetTicks + elapsedTicks);
    }

    private void ResolveActiveSourceLocked()
    {
        if (!_isPlaying)
        {
            _activeSource = ClockSource.MonotonicSystem;
            return;
        }

        // Audio drives the clock only at a speed within 0.001 of 1.0. Other speeds, or an unstable
        // or missing provider, use the monotonic clock.
        if (_requestedSource == ClockSource.AudioHardware &&
            Math.Abs(_speed - 1.0) < 0.001 &&
            _audioProvider is { IsAudioDeviceStable: true })
        {
            _activeSource = ClockSource.AudioHardware;
            return;
        }

        _activeSource = ClockSource.MonotonicSystem;
    }
}
