/*
 * Writes timestamped diagnostic lines to a single UTF-8 log file that is truncated once per
 * process and then only appended to. Plain Log calls write whenever they run, while LogThrottled
 * and LogChanged do nothing unless IsActive is set, and cut per-frame noise by key.
 * LogSessionStart turns logging on, clears the per-key bookkeeping, appends a snapshot of the
 * timeline and preview, and raises ActiveChanged. LogSessionStop does the reverse. One lock object
 * guards initialization, every file write and both per-key dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WelvoVan.ViewModels;

namespace WelvoVan.Services;

public static class TimelineDebugLogger
{
    /// <summary>The category of the preview composition entries.</summary>
    public const string Previewing = "PREVIEW";

    /// <summary>
    /// Shared by Initialize, every file append and both throttle dictionaries, so entries from
    /// different threads never interleave mid-line.
    /// </summary>
    private static readonly object _lockObject = new object();
    private static bool _initialized = false;
    private static string LogFilePath;
    /// <summary>
    /// Volatile so the unlocked checks at the top of LogThrottled and LogChanged see a toggle made
    /// on another thread.
    /// </summary>
    private static volatile bool _isActive = false;

    // Throttle bookkeeping for per-frame logging (LogThrottled).
    private sealed class ThrottleState
    {
        /// <summary>
        /// UTC time of the last entry actually emitted for this key.
        /// </summary>
        public DateTime LastLog;
        /// <summary>
        /// Number of calls skipped since LastLog; reported and reset on the next emitted entry.
        /// </summary>
        public int Suppressed;
    }
    private static readonly Dictionary<string, ThrottleState> _throttleStates = new();

    // Last emitted state per key for change-only logging (LogChanged).
    private static readonly Dictionary<string, string> _lastSignatures = new();

    public static bool IsActive
    {
        get => _isActive;
        set => _isActive = value;
    }

    /// <summary>
    /// Whether diagnostic logging is enabled.
    /// </summary>
    public static bool Enabled => _isActive;

    /// <summary>
    /// Fires whenever diagnostic logging is switched on or off.
    /// </summary>
    public static event Action<bool> ActiveChanged;

    public static string LogPath
    {
        get
        {
            // Resolved lazily on first use; if the storage service's directory lookup throws, the
            // bare file name is used instead, which resolves against the current working
            // directory.
            if (LogFilePath is null)
            {
                try
                {
                    LogFilePath = Path.Combine(FLEXStorageService.DebuggingDirectory, "WelvoVan_Debug.log");
                }
                catch
                {
                    LogFilePath = "WelvoVan_Debug.log";
                }
            }
            return LogFilePath;
        }
    }

    /// <summary>
    /// Runs its body once per process. File.WriteAllText truncates any previous log, so each run
    /// starts with a fresh header. The flag is set before the write, so a failed write is not
    /// retried.
    /// </summary>
    public static void Initialize()
    {
        lock (_lockObject)
        {
            if (_initialized)
                return;
            _initialized = true;

            try
            {
                var path = LogPath;
                var header = $"=== WelvoVan Debug Log - Started at {DateTime.Now:yyyy-MM-dd HH:mm:ss} ==={Environment.NewLine}" +
                            $"Log file location: {path}{Environment.NewLine}{Environment.NewLine}";
                File.WriteAllText(path, header, Encoding.UTF8);
            }
            catch
            {
                // Silently fail if we can't write the log file
            }
        }
    }

    /// <summary>
    /// Log does not check IsActive. For example, category "seek" and message "done" produce
    /// "[12:03:04.567] [SEEK] done". A null category throws inside the try, so that entry is
    /// silently dropped.
    /// </summary>
    public static void Log(string category, string message)
    {
        try
        {
            if (!_initialized)
                Initialize();

            var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
            // The entry is formatted outside the lock; only the file append is serialized.
            var logEntry = $"[{timestamp}] [{category.ToUpperInvariant()}] {message}{Environment.NewLine}";

            lock (_lockObject)
            {
                File.AppendAllText(LogPath, logEntry, Encoding.UTF8);
            }
        }
        catch
        {
            // Silently fail if we can't write to the log file
        }
    }

    /// <summary>
    /// Logs at most once per <paramref name="minIntervalMs"/> for a given <paramref name="key"/>,
    /// suffixing how many entries were suppressed since the last emitted one. Use this for
    /// high-frequency transition points (per-frame redundant paths) so the log stays readable
    /// while still recording that the path was hit.
    /// </summary>
    public static void LogThrottled(string category, string key, int minIntervalMs, Func<string> message)
    {
        // Checked before taking the lock, so inactive per-frame callers pay almost nothing and
        // leave no throttle state behind.
        if (!_isActive)
            return;
        int suppressed;
        string formatted;
        lock (_lockObject)
        {
            var now = DateTime.UtcNow;
            // Example with minIntervalMs 500 and calls at 0, 100, 300 and 600 ms: the first emits,
            // the next two only raise Suppressed to 2, and the fourth emits with " (+2
            // suppressed)".
            if (_throttleStates.TryGetValue(key, out var state))
            {
                if ((now - state.LastLog).TotalMilliseconds < minIntervalMs)
                {
                    state.Suppressed++;
                    return;
                }
                suppressed = state.Suppressed;
                state.Suppressed = 0;
                state.LastLog = now;
            }
            else
            {
                suppressed = 0;
                // The first call for a key always emits and starts its interval window.
                _throttleStates[key] = new ThrottleState { LastLog = now };
            }
        }

        try
        {
            // The message delegate runs outside the lock, so slow formatting does not block other
            // loggers. If it throws, nothing is written, but the window has already advanced and
            // the suppressed count is already cleared.
            formatted = message();
        }
        catch
        {
            return;
        }
        if (suppressed > 0)
            formatted += $" (+{suppressed} suppressed)";
        Log(category, formatted);
    }

    /// <summary>
    /// Logs only when <paramref name="signature"/> differs from the last emitted signature for this
    /// <paramref name="key"/>; otherwise falls back to throttled logging. <paramref name="signature"/>
    /// should contain every field of interest so genuine changes are detected.
    /// </summary>
    public static void LogChanged(string category, string key, string signature, int minIntervalMs, Func<string> message)
    {
        if (!_isActive)
            return;
        bool changed;
        lock (_lockObject)
        {
            // A key with no stored signature counts as changed, so the first call per key always
            // emits.
            changed = !_lastSignatures.TryGetValue(key, out var prev) || prev != signature;
            if (changed)
                _lastSignatures[key] = signature;
        }
        if (changed)
        {
            string formatted;
            try
            {
                formatted = message();
            }
            catch
            {
                return;
            }
            // Changed entries bypass throttling and do not touch the throttle state. Because
            // LogThrottled is called with the same key, unchanged calls share a throttle window
            // with any direct LogThrottled calls that use that key.
            Log(category, formatted + " (CHANGED)");
            return;
        }
        LogThrottled(category, key, minIntervalMs, message);
    }

    /// <summary>
    /// Clearing both dictionaries means that after a start or stop, the first call for every key
    /// emits again.
    /// </summary>
    private static void ResetThrottleState()
    {
        lock (_lockObject)
        {
            _throttleStates.Clear();
            _lastSignatures.Clear();
        }
    }

    /// <summary>
    /// The order is activate, clear bookkeeping, then Initialize. Initialize only writes the header
    /// on the first call in a process, so later sessions append below earlier ones.
    /// </summary>
    public static void LogSessionStart(MainViewModel vm)
    {
        IsActive = true;
        ResetThrottleState();
        Initialize();

        // Log user session information
        var sb = new StringBuilder();
        sb.AppendLine($"========================================");
        sb.AppendLine($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Log file: {LogPath}");
        sb.AppendLine($"========================================");

        if (vm != null)
        {
            var timeline = vm.Timeline;
            var preview = vm.Preview;

            // A null timeline reports a zero playhead, and that zero is also used for the clip
            // markers below.
            var playheadPos = timeline?.PlayheadPosition ?? TimeSpan.Zero;
            var playheadSeconds = playheadPos.TotalSeconds;

            sb.AppendLine($"Current Playhead: {playheadSeconds:F2}s ({playheadPos})");
            sb.AppendLine($"Max Clip End Time: {(timeline?.MaxClipEndTime.TotalSeconds ?? 0):F2}s");
            sb.AppendLine($"Total Tracks: {timeline?.Tracks.Count ?? 0}");

            // Log preview state
            sb.AppendLine($"Preview.IsPlaying: {preview?.IsPlaying ?? false}");
            sb.AppendLine($"Preview.IsUserScrubPending: {preview?.IsUserScrubPending ?? false}");
            sb.AppendLine($"Preview.HasActiveVisual: {preview?.HasActiveVisual ?? false}");
            sb.AppendLine($"Preview.PreviewQuality: {preview?.PreviewQuality}");
            sb.AppendLine($"Preview.UseNativeEngine: {preview?.UseNativeEngine ?? false}, Available: {preview?.NativeEngineAvailable ?? false}, Engaged: {preview?.NativeEngineEngaged ?? false}, Segments: {preview?.NativeSegments?.Count ?? 0}");

            // Log all tracks and clips
            if (timeline != null)
            {
                int trackIdx = 0;
                foreach (var track in timeline.Tracks)
                {
                    sb.AppendLine($"  Track {trackIdx}: '{track.Name}' Muted={track.IsMuted} Locked={track.IsLocked} Clips={track.Clips.Count}");
                    foreach (var clip in track.Clips)
                    {
                        // Flags each clip whose range contains the playhead, to make the active
                        // clip easy to find in the dump.
                        var isAtPlayhead = clip.ContainsTime(playheadPos) ? "<<< AT PLAYHEAD >>>" : "";
                        sb.AppendLine($"    - '{clip.Name}' Track={clip.TrackIndex} {isAtPlayhead}");
                        sb.AppendLine($"      Start={clip.StartTime.TotalSeconds:F2}s Duration={clip.Duration.TotalSeconds:F2}s End={clip.EndTime.TotalSeconds:F2}s");
                        sb.AppendLine($"      SourceStart={clip.SourceStartTime.TotalSeconds:F2}s File={clip.MediaItem?.FilePath ?? clip.Name}");
                        sb.AppendLine($"      FadeIn={clip.FadeInDuration.TotalSeconds:F2}s({clip.FadeInTransition})  FadeOut={clip.FadeOutDuration.TotalSeconds:F2}s({clip.FadeOutTransition})  Overlap={clip.HeadOverlapSpan.TotalSeconds:F2}s({clip.HeadCrossfadeTransition})");
                        if (clip.Effects.Count > 0)
                        {
                            sb.AppendLine($"      Effects ({clip.Effects.Count}): {string.Join(", ", clip.Effects.Select(e => e.Name))}");
                        }
                    }
                    trackIdx++;
                }
            }
        }

        sb.AppendLine($"========================================");
        sb.AppendLine($"HOW TO USE THIS LOG:");
        sb.AppendLine($"1. Check if there is a 'TRANSITION' during 'SEEK_COMPLETE'");
        sb.AppendLine($"2. Verify which clip is being REQUESTED vs what is being SELECTED");
        sb.AppendLine($"3. Check if 'PRELOAD' decisions match the 'SEEK_RESULT'");
        sb.AppendLine($"    - FadeOut at end bleeding into next clip while seeking)");
        sb.AppendLine($"    - Preload decisions not matching seek results)");
        sb.AppendLine($"========================================");
        sb.AppendLine($"=== TIMELINE DEBUG SESSION STARTED ===");
        sb.AppendLine($"========================================");

        // The whole snapshot goes out in one append under the lock, so concurrent Log calls cannot
        // split it.
        lock (_lockObject)
        {
            try
            {
                File.AppendAllText(LogPath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        // Exceptions from subscribers are swallowed so a faulty handler cannot break session
        // start.
        try { ActiveChanged?.Invoke(true); } catch { }
    }

    public static void LogSessionStop()
    {
        // Deactivating first makes concurrent LogThrottled and LogChanged calls return early
        // before the bookkeeping is cleared.
        IsActive = false;
        ResetThrottleState();
        var logEntry = $"[{DateTime.Now:HH:mm:ss.fff}] === SESSION STOPPED ==={Environment.NewLine}";
        lock (_lockObject)
        {
            try
            {
                File.AppendAllText(LogPath, logEntry, Encoding.UTF8);
            }
            catch { }
        }

        // Subscribers are told logging is off. Any exception they throw is ignored, as on start.
        try { ActiveChanged?.Invoke(false); } catch { }
    }
}
