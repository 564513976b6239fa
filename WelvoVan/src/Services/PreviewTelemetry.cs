/*
 * Holds live preview playback metrics as observable properties for the UI to bind to, reached
 * through a shared instance created on first access. Playback code reports presented and dropped
 * frames, drift, clock and resolution changes, and periodic pipeline stats. RecordPresent turns
 * the counts gathered since the last window into frame and drop rates once at least half a second
 * has passed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;

namespace WelvoVan.Services
{
    /// <summary>
    /// Singleton telemetry engine tracking real-time media pipeline performance metrics.
    /// Tracks Display FPS, dropped frames, AV synchronization drift, and active clock master.
    /// </summary>
    public partial class PreviewTelemetry : ObservableObject
    {
        private static PreviewTelemetry? _instance;
        public static PreviewTelemetry Instance => _instance ??= new PreviewTelemetry();

        [ObservableProperty]
        private double _displayFps = 25.0;

        [ObservableProperty]
        private double _targetFps = 25.0;

        [ObservableProperty]
        private long _totalDroppedFrames;

        [ObservableProperty]
        private double _dropsPerSecond;

        [ObservableProperty]
        private double _avDriftMs;

        [ObservableProperty]
        private string _activeClockMaster = "SystemClock (MediaEngine)";

        [ObservableProperty]
        private double _decodeLatencyMs;

        [ObservableProperty]
        private double _compositorLatencyMs;

        [ObservableProperty]
        private double _cacheHitRatePercent = 100.0;

        [ObservableProperty]
        private string _playbackResolution = "Full (1.0x)";

        [ObservableProperty]
        private bool _isDiagnosticsVisible;

        private readonly object _metricsLock = new();
        private long _presentedFramesInWindow;
        private long _droppedFramesInWindow;
        private long _windowStartTimestamp;
        private int _currentWindowPresents;
        private int _currentWindowDrops;

        public PreviewTelemetry()
        {
            _windowStartTimestamp = Stopwatch.GetTimestamp();
        }

        public void ToggleDiagnostics()
        {
            IsDiagnosticsVisible = !IsDiagnosticsVisible;
        }

        public void SetPipelineStats(long totalDroppedFrames, double cacheHitRatePercent, double decodeLatencyMs)
        {
            // Both this method and RecordDrop write TotalDroppedFrames, so the value shown is
            // whichever reported last.
            TotalDroppedFrames = totalDroppedFrames;
            // Cache hit rate is clamped to 0–100 and rounded to one decimal, so 104.37 shows 100
            // and 87.46 shows 87.5. A negative decode latency shows 0.
            CacheHitRatePercent = Math.Round(Math.Clamp(cacheHitRatePercent, 0, 100), 1);
            DecodeLatencyMs = Math.Round(Math.Max(0, decodeLatencyMs), 2);
        }

        public void RecordPresent(double videoPtsSeconds = -1)
        {
            Interlocked.Increment(ref _presentedFramesInWindow);
            Interlocked.Increment(ref _currentWindowPresents);

            long now = Stopwatch.GetTimestamp();
            double elapsedSeconds = (double)(now - _windowStartTimestamp) / Stopwatch.Frequency;

            // Rates are computed only when a present arrives after the window has reached 0.5 s;
            // for example, 15 presents over 0.6 s give 25.0 fps. Drops recorded while no frames
            // are presented do not become a rate until the next present.
            if (elapsedSeconds >= 0.5)
            {
                lock (_metricsLock)
                {
                    DisplayFps = Math.Round(_currentWindowPresents / elapsedSeconds, 1);
                    DropsPerSecond = Math.Round(_currentWindowDrops / elapsedSeconds, 1);
                    
                    // Both counters and the window start are reset together under the lock, so the
                    // next half-second window starts at now.
                    _currentWindowPresents = 0;
                    _currentWindowDrops = 0;
                    _windowStartTimestamp = now;
                }
            }
        }

        public void RecordDrop()
        {
            Interlocked.Increment(ref _droppedFramesInWindow);
            Interlocked.Increment(ref _currentWindowDrops);
            // This counter is never reset, so the property counts every drop recorded since the
            // instance was created.
            TotalDroppedFrames = Interlocked.Read(ref _droppedFramesInWindow);
        }

        public void UpdateDrift(double driftMilliseconds)
        {
            AvDriftMs = Math.Round(driftMilliseconds, 1);
        }

        public void UpdateClockMaster(string clockName)
        {
            if (ActiveClockMaster != clockName)
            {
                ActiveClockMaster = clockName;
            }
        }

        public void UpdatePlaybackResolution(string resolutionName)
        {
            PlaybackResolution = resolutionName;
        }
    }
}
