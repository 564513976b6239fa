/*
 * Writes each log message, with the user name and profile path redacted, to a dated daily file in
 * the storage service's logs folder and to an appended per-session debug file. It also keeps the
 * newest 2000 entries in memory and raises EntryLogged for listeners. Initialize prepares storage,
 * prunes old logs, opens both writers, logs startup diagnostics and hooks the process, dispatcher
 * and task exception events. Every helper funnels into Log, which serializes file writes, size
 * rotation and history updates on one lock and raises the event after releasing it. Before
 * Initialize or after Shutdown, Log still fills the history and raises the event; only the file
 * writes are skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Linq;
using System.Diagnostics;
using WelvoVan.ViewModels;
using WelvoVan.Models;

namespace WelvoVan.Services
{
    /// <summary>
    /// Centralized logging service for WelvoVan.
    /// Captures exceptions, startup diagnostics and application messages into
    /// the application's log directory and a per-session debug log.
    /// </summary>
    public static class AppLogger
    {
        /// <summary>Category names passed to the Log methods.</summary>
        public static class Category
        {
            /// <summary>
            /// Log falls back to the upper-cased level name when no category is given, so this
            /// constant is one explicit choice among free-form strings.
            /// </summary>
            public const string General = "GENERAL";
        }

        /// <summary>
        /// Immutable record of one message as held in RecentHistory and passed to EntryLogged; the
        /// message is already redacted and the category already trimmed and upper-cased.
        /// </summary>
        public sealed class LogEntry
        {
            public LogEntry(DateTime timestamp, string category, string message, LogLevel level)
            {
                Timestamp = timestamp;
                Category = category;
                Message = message;
                Level = level;
            }

            public DateTime Timestamp { get; }
            public string Category { get; }
            public string Message { get; }
            public LogLevel Level { get; }
            /// <summary>
            /// Shorter than the file line: it has only the time of day to milliseconds, with no
            /// date, thread id, level or exception text.
            /// </summary>
            public string Display => $"[{Timestamp:HH:mm:ss.fff}] [{Category}] {Message}";
        }

        /// <summary>
        /// Guards the writers, the rotation state and _recentHistory; Log, Flush, Shutdown and
        /// RecentHistory all take it.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Oldest entries sit at index 0, so trimming removes from the front.
        /// </summary>
        private static readonly List<LogEntry> _recentHistory = new();

        private const int _maxRecentHistory = 2000;
        /// <summary>
        /// Compared against _currentLogFileSize, which Log grows by the character count of each
        /// line plus the newline.
        /// </summary>
        private const long _maxLogFileSizeBytes = 8 * 1024 * 1024;
        /// <summary>
        /// Number of newest daily logs, and separately of rotated (.old) and of crash logs, that survive
        /// CleanupOldLogs.
        /// </summary>
        private const int _maxRotatedFiles = 5;

        private static string? _logFilePath;
        private static string? _logDirectory;
        private static StreamWriter? _writer;
        private static string? _debugLogPath;
        private static StreamWriter? _debugWriter;
        /// <summary>
        /// Reset to 0 when the file is replaced after rotation; the rotation check in Log reads it
        /// before every write.
        /// </summary>
        private static long _currentLogFileSize;
        /// <summary>
        /// Set only after both writers have been attempted, and cleared again by Shutdown.
        /// </summary>
        private static bool _isInitialized;
        /// <summary>
        /// Raised by Log outside the lock, so handlers may call back into the logger without
        /// blocking other threads.
        /// </summary>
        private static event EventHandler<LogEntry>? _entryLogged;

        public static event EventHandler<LogEntry>? EntryLogged
        {
            add => _entryLogged += value;
            remove => _entryLogged -= value;
        }

        public static IReadOnlyList<LogEntry> RecentHistory
        {
            get
            {
                lock (_lock)
                {
                    // Returns a copied array, so callers can enumerate it while other threads keep
                    // logging.
                    return _recentHistory.ToArray();
                }
            }
        }

        /// <summary>
        /// Gets or sets whether high-level playback transition logging is enabled.
        /// Defaults to false.
        /// </summary>
        public static bool PlaybackLoggingEnabled { get; set; } = false;

        /// <summary>
        /// Gets or sets whether extremely deep per-frame or per-call playback loop logging is enabled.
        /// Defaults to false.
        /// </summary>
        public static bool DeepPlaybackLoggingEnabled { get; set; } = false;

        /// <summary>
        /// The directory path where the dated daily session logs are written.
        /// </summary>
        public static string LogDirectory => _logDirectory ?? string.Empty;

        /// <summary>
        /// The absolute file path to the active dated daily log.
        /// </summary>
        public static string CurrentLogFilePath => _logFilePath ?? string.Empty;

        /// <summary>
        /// The absolute file path to the per-session debug log.
        /// </summary>
        public static string DebugLogFilePath => _debugLogPath ?? string.Empty;

        /// <summary>
        /// The absolute directory path containing the per-session debug logs.
        /// </summary>
        public static string DebuggingDirectory => FLEXStorageService.DebuggingDirectory;

        /// <summary>
        /// Initializes the logging service, creating the log directory and opening the session log.
        /// </summary>
        public static void Initialize()
        {
            // A second call is ignored until Shutdown clears the flag, so the writers are not
            // reopened over the open ones.
            if (_isInitialized) return;

            try
            {
                FLEXStorageService.InitializeAndMigrate();
                _logDirectory = FLEXStorageService.LogsDirectory;

                // The file name carries only the date, so every launch on the same day appends to
                // the same daily file.
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd");
                _logFilePath = Path.Combine(_logDirectory, "WelvoVan_Log_" + timestamp + ".txt");

                // Pruning runs before the writer opens the file for today.
                CleanupOldLogs(_logDirectory);

                _writer = new StreamWriter(_logFilePath, append: true, Encoding.UTF8) { AutoFlush = true };

                // Open the per-session debug log
                try
                {
                    // A failure here only leaves _debugWriter null; the daily log and the
                    // exception hooks still get set up.
                    string debugDir = FLEXStorageService.DebuggingDirectory;
                    FLEXStorageService.EnsureDirectory(debugDir);

                    _debugLogPath = Path.Combine(debugDir, "WelvoVan_SessionDebug.txt");
                    _debugWriter = new StreamWriter(_debugLogPath, append: true, Encoding.UTF8) { AutoFlush = true };

                    _debugWriter.WriteLine(new string('=', 80));
                    _debugWriter.WriteLine("WelvoVan Session Debug Log (Active)");
                    _debugWriter.WriteLine($"Session Started: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
                    _debugWriter.WriteLine($"Session Log Path: {_debugLogPath}");
                    _debugWriter.WriteLine(new string('=', 80));
                }
                catch { }

                // Set before the diagnostics, so a Shutdown-and-Initialize cycle sees a consistent
                // flag even while startup lines are written.
                _isInitialized = true;

                WriteStartupDiagnostics();
                // If anything earlier throws, the outer catch swallows it, these hooks are never
                // installed and Log works with only the history and event.
                SetupGlobalExceptionHandlers();
            }
            catch (Exception)
            {
                // Ignore catastrophic storage failures
            }
        }

        private static void CleanupOldLogs(string dir)
        {
            try
            {
                var di = new DirectoryInfo(dir);
                if (!di.Exists) return;

                // Removes crash files whose names do not follow the WelvoVan_Crash_Log_ pattern;
                // files named that way are kept here and pruned by count below.
                foreach (var file in di.GetFiles("WelvoVan_Crash_*.txt"))
                {
                    if (!file.Name.StartsWith("WelvoVan_Log_", StringComparison.OrdinalIgnoreCase) &&
                        !file.Name.StartsWith("WelvoVan_Crash_Log_", StringComparison.OrdinalIgnoreCase))
                    {
                        try { file.Delete(); } catch { }
                    }
                }

                // Newest first by last write time, so indexes 0 to 4 survive and every later file
                // is deleted; with 7 daily logs, the two oldest go.
                var dailyFiles = di.GetFiles("WelvoVan_Log_*.txt")
                                   .OrderByDescending(f => f.LastWriteTime)
                                   .ToList();
                for (int i = _maxRotatedFiles; i < dailyFiles.Count; i++)
                {
                    try { dailyFiles[i].Delete(); } catch { }
                }

                // Size rotation renames a full daily log to ".old"; those are kept the same way.
                var rotatedFiles = di.GetFiles("WelvoVan_Log_*.old")
                                     .OrderByDescending(f => f.LastWriteTime)
                                     .ToList();
                // The same 5-file limit applies to .old files, counted separately from the .txt
                // daily logs.
                for (int i = _maxRotatedFiles; i < rotatedFiles.Count; i++)
                {
                    try { rotatedFiles[i].Delete(); } catch { }
                }

                var crashFiles = di.GetFiles("WelvoVan_Crash_Log_*.txt")
                                   .OrderByDescending(f => f.LastWriteTime)
                                   .ToList();
                // Crash logs have their own 5-file limit; each single delete failure is ignored so
                // one locked file does not stop the rest.
                for (int i = _maxRotatedFiles; i < crashFiles.Count; i++)
                {
                    try { crashFiles[i].Delete(); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs after the writers are open, so these lines reach both files as well as the history.
        /// </summary>
        private static void WriteStartupDiagnostics()
        {
            Log(LogLevel.Info, "========================================================================================", "STARTUP");
            Log(LogLevel.Info, "NEW EDITOR SESSION HAS STARTED", "STARTUP");
            Log(LogLevel.Info, "========================================================================================", "STARTUP");
            Log(LogLevel.Info, $"Session Timestamp:  {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}", "STARTUP");
            Log(LogLevel.Info, $"Operating System:   {Environment.OSVersion}", "STARTUP");
            Log(LogLevel.Info, $"64-Bit OS:          {Environment.Is64BitOperatingSystem}", "STARTUP");
            Log(LogLevel.Info, $"64-Bit App:         {Environment.Is64BitProcess}", "STARTUP");
            Log(LogLevel.Info, $".NET CLR Version:   {Environment.Version}", "STARTUP");
            Log(LogLevel.Info, $"Logical Cores:      {Environment.ProcessorCount}", "STARTUP");
            Log(LogLevel.Info, "Runtime Paths:", "STARTUP");
            Log(LogLevel.Info, $"Working Directory:  {Environment.CurrentDirectory}", "STARTUP");
            Log(LogLevel.Info, $"Log File Path:      {_logFilePath}", "STARTUP");
            Log(LogLevel.Info, "Logging Initialized.", "STARTUP");
            Log(LogLevel.Info, "========================================================================================", "STARTUP");
        }

        public static string Redact(string message)
        {
            // A null message comes back as an empty string and an empty one comes back unchanged,
            // with no regex work.
            if (string.IsNullOrEmpty(message)) return message ?? string.Empty;
            string redacted = message;

            string username = Environment.UserName;
            if (!string.IsNullOrEmpty(username))
            {
                // The \b word boundaries replace only whole-word matches; for a user name "ann",
                // "ann" becomes "[USER]" but "annual" stays as it is. Escape keeps names with
                // regex characters literal.
                redacted = System.Text.RegularExpressions.Regex.Replace(
                    redacted,
                    $@"\b{System.Text.RegularExpressions.Regex.Escape(username)}\b",
                    "[USER]");
            }

            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(userProfile))
            {
                // The profile path is matched ignoring case, so a differently cased path is still
                // replaced with "%USERPROFILE%".
                redacted = redacted.Replace(userProfile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
            }

            return redacted;
        }

        private static void SetupGlobalExceptionHandlers()
        {
            // Flush after logging, so the crash lines reach disk before a terminating exception
            // ends the process.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                var ex = e.ExceptionObject as Exception;
                Log(LogLevel.Fatal, $"STACKTRACE CRASH OR EXCEPTION - UnhandledException, IsTerminating: {e.IsTerminating}", "CRASH", ex);
                Log(LogLevel.Fatal, "========================================================================================", "CRASH");
                Flush();
            };

            // Only hooked when a WPF Application already exists at Initialize time; otherwise
            // UI-thread exceptions are not caught here.
            if (Application.Current != null)
            {
                Application.Current.DispatcherUnhandledException += (s, e) =>
                {
                    Log(LogLevel.Fatal, "STACKTRACE CRASH OR EXCEPTION on UI thread: " + e.Exception.Message, "CRASH", e.Exception);
                    Log(LogLevel.Fatal, "========================================================================================", "CRASH");
                    Flush();
                    // Marks the exception handled, so WPF keeps the application running instead of
                    // shutting it down.
                    e.Handled = true;
                };
            }

            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                Log(LogLevel.Error, "UnobservedTask Exception: " + e.Exception.Message, "UNOBSERVED_TASK", e.Exception);
                Log(LogLevel.Error, "========================================================================================", "CRASH");
                // SetObserved stops the unobserved task exception from being escalated any
                // further.
                e.SetObserved();
                Flush();
            };
        }

        public static void LogDebug(string message, string category = "DEBUG")
        {
            Log(LogLevel.Debug, message, category);
        }

        public static void LogInfo(string message, string category = "INFO")
        {
            Log(LogLevel.Info, message, category);
        }

        public static void LogWarning(string message, string category = "WARNING", Exception? ex = null)
        {
            Log(LogLevel.Warning, message, category, ex);
        }

        public static void LogError(string message, string category = "ERROR", Exception? ex = null)
        {
            Log(LogLevel.Error, message, category, ex);
        }

        public static void LogFatal(string message, string category = "CRASH", Exception? ex = null)
        {
            Log(LogLevel.Fatal, message, category, ex);
        }

        /// <summary>
        /// Builds one formatted line, writes it to both files under the lock, records a history
        /// entry, and raises EntryLogged outside the lock. All exceptions are swallowed, so logging
        /// never throws to the caller.
        /// </summary>
        public static void Log(LogLevel level, string message, string? category = null, Exception? exception = null)
        {
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            int threadId = Thread.CurrentThread.ManagedThreadId;

            // A blank or null category falls back to the level's name in upper case; " ui "
            // becomes "UI", and a null category at Warning level becomes "WARNING".
            string safeCategory = string.IsNullOrWhiteSpace(category) ? level.ToString().ToUpperInvariant() : category.Trim().ToUpperInvariant();

            // Thread id is zero-padded to four digits (thread 7 gives "T0007") and the level is
            // left-aligned in a five-character field.
            string logLine = $"[{timestamp}] [T{threadId:D4}] [{level,-5}] [{safeCategory}] {Redact(message)}";

            // Only the first level of InnerException is appended; deeper inner exceptions are not
            // expanded.
            if (exception != null)
            {
                logLine += Environment.NewLine + "  Exception Type:   " + exception.GetType().FullName +
                           ": " + exception.Message +
                           Environment.NewLine + "  Stack Trace:" + exception.StackTrace;

                if (exception.InnerException != null)
                {
                    logLine += Environment.NewLine + "  Inner Exception Type:   " + exception.InnerException.GetType().FullName +
                               ": " + exception.InnerException.Message +
                               Environment.NewLine + "  Inner Stack Trace:" + exception.InnerException.StackTrace;
                }
            }

            // Rotation, both writes and the history update happen under one lock so lines from
            // different threads stay whole and in order.
            lock (_lock)
            {
                try
                {
                    // Size-based rotation
                    if (_writer != null && _currentLogFileSize > _maxLogFileSizeBytes)
                    {
                        try
                        {
                            _writer.Flush();
                            _writer.Dispose();
                        }
                        catch { }
                        _writer = null;

                        // Rotate old log
                        try
                        {
                            string oldPath = _logFilePath ?? string.Empty;
                            if (!string.IsNullOrEmpty(oldPath) && File.Exists(oldPath))
                            {
                                // The daily file is moved to the same name with ".old",
                                // overwriting an existing one, and a fresh file with today's date
                                // is then opened.
                                File.Move(oldPath, Path.ChangeExtension(oldPath, ".old"), true);
                            }
                        }
                        catch { }

                        string ts = DateTime.Now.ToString("yyyy-MM-dd");
                        _logFilePath = Path.Combine(_logDirectory ?? string.Empty, "WelvoVan_Log_" + ts + ".txt");
                        _writer = new StreamWriter(_logFilePath, append: true, Encoding.UTF8) { AutoFlush = true };
                        // Zeroing the size before the nested Log call means that call does not
                        // rotate again; lock is re-entrant, so the same thread re-enters it
                        // without deadlock.
                        _currentLogFileSize = 0;

                        Log(LogLevel.Warning, "Log File Size Limit Exceeded. Rotated to fresh daily log file.", "STARTUP");
                    }

                    if (_writer != null)
                    {
                        _writer.WriteLine(logLine);
                        // Counts characters rather than encoded bytes, so non-ASCII text can make
                        // the file larger than this figure.
                        _currentLogFileSize += logLine.Length + Environment.NewLine.Length;
                    }

                    if (_debugWriter != null)
                    {
                        // A failure on the debug file is swallowed on its own, so it never stops
                        // the daily log write or the history update.
                        try { _debugWriter.WriteLine(logLine); } catch { }
                    }
                }
                catch { }

                try
                {
                    string safeCategoryEntry = string.IsNullOrWhiteSpace(category) ? level.ToString().ToUpperInvariant() : category.Trim().ToUpperInvariant();
                    // History keeps the redacted message without the exception text or thread id
                    // that the file line carries.
                    _recentHistory.Add(new LogEntry(DateTime.Now, safeCategoryEntry, Redact(message), level));
                    if (_recentHistory.Count > _maxRecentHistory)
                    {
                        // Trims from the front down to 2000; at 2001 entries, one entry at index 0
                        // is removed.
                        _recentHistory.RemoveRange(0, _recentHistory.Count - _maxRecentHistory);
                    }
                }
                catch { }
            }

            try
            {
                string safeCategoryEntry = string.IsNullOrWhiteSpace(category) ? level.ToString().ToUpperInvariant() : category.Trim().ToUpperInvariant();
                // A fresh LogEntry with its own timestamp is built for listeners, so it can differ
                // by a few ticks from the history copy.
                _entryLogged?.Invoke(null, new LogEntry(DateTime.Now, safeCategoryEntry, Redact(message), level));
            }
            catch { }
        }

        /// <summary>
        /// Comprehensive state snapshot dumping Window layout, resolution settings, 
        /// Project configuration, and the complete Timeline composition tree.
        /// </summary>
        public static void LogUiLayoutAndSettings(Window? window, MainViewModel? vm, string context = "Snapshot")
        {
            // Builds two separate multi-line entries, UI_SNAPSHOT then DEBUG_SNAPSHOT, so a
            // failure in the second still leaves the first logged.
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("--- UI, LAYOUT & SETTINGS SNAPSHOT ---");
                sb.AppendLine($"Snapshot Context:   {context}");

                sb.AppendLine("--- PREVIEW RESOLUTION INDICATOR SETTINGS ---");
                double physWidth = SystemParameters.PrimaryScreenWidth;
                double physHeight = SystemParameters.PrimaryScreenHeight;
                double visWidth = SystemParameters.VirtualScreenWidth;
                double visHeight = SystemParameters.VirtualScreenHeight;
                sb.AppendLine($"Physical Desktop:   {physWidth:F0} x {physHeight:F0}");
                sb.AppendLine($"Virtual Resolution: {visWidth:F0} x {visHeight:F0}");

                if (window != null)
                {
                    sb.AppendLine($"Window State:       {window.WindowState}");
                    sb.AppendLine($"Window Dimensions:  ActualWidth={window.ActualWidth:F1} ({window.Width:F1}), ActualHeight={window.ActualHeight:F1} ({window.Height:F1})");
                    sb.AppendLine($"Window Position:    Left={window.Left:F1}, Top={window.Top:F1}");
                }

                if (vm != null)
                {
                    // Rounds the project rate for timecode formatting and forces it to at least 1;
                    // 29.97 becomes 30, and 0 becomes 1.
                    int fps = (int)Math.Max(1, Math.Round(vm.ProjectFps));
                    // Falls back to 1.777 when the height is zero or negative, which avoids a
                    // division by zero; 1920x1080 gives 1.7778.
                    double aspect = vm.ProjectHeight > 0 ? (double)vm.ProjectWidth / vm.ProjectHeight : 1.777;

                    sb.AppendLine($"Current Orientation: {(vm.IsLandscapeMode ? "Landscape" : "Portrait")}");
                    sb.AppendLine($"Project Dimensions:  {vm.ProjectWidth}x{vm.ProjectHeight} @ {vm.ProjectFps:F2}fps ({aspect:F4} AR)");
                    sb.AppendLine($"Preview Viewport:    Width={vm.Preview.CanvasCenterX:F1}, Height={vm.Preview.CanvasCenterY:F1}");

                    sb.AppendLine("--- TIMELINE SETTINGS ---");
                    sb.AppendLine($"Current PixelsPerSec: {vm.Timeline.PixelsPerSecond:F2}");
                    sb.AppendLine($"Timeline Duration:   {Timecode.FromTimeSpan(vm.Timeline.TimelineDuration, fps)} ({vm.Timeline.TimelineDuration.TotalSeconds:F3}s)");
                    sb.AppendLine($"Playhead Position:   {Timecode.FromTimeSpan(vm.Timeline.PlayheadPosition, fps)} ({vm.Timeline.PlayheadPosition.TotalMilliseconds:F1}ms)");

                    sb.AppendLine("--- TIMELINE COMPOSITION & CLIP CHAIN ---");
                    // Total clips is summed over every track's Clips collection.
                    sb.AppendLine($"Video/Audio Tracks:  {vm.Timeline.Tracks.Count} (Total Clips: {vm.Timeline.Tracks.Sum(t => t.Clips.Count)})");

                    for (int i = 0; i < vm.Timeline.Tracks.Count; i++)
                    {
                        var track = vm.Timeline.Tracks[i];
                        sb.AppendLine($"  Layer {i}: {track.Name,-12} | Height: {track.Height,5:F1} | Clips: {track.Clips.Count,2} | Muted: {track.IsMuted} | Locked: {track.IsLocked}");
                    }
                }
                sb.AppendLine("--------------------------------------");
                // TrimEnd removes the trailing newline that AppendLine leaves, so the entry
                // doesn't end with a blank line.
                Log(LogLevel.Info, sb.ToString().TrimEnd(), "UI_SNAPSHOT");

                // Also log the project and selection state
                try
                {
                    var dbg = new StringBuilder();
                    dbg.AppendLine("--- UI & SETTINGS SNAPSHOT HANDOFF ---");
                    dbg.AppendLine($"Snapshot Context:   {context}");

                    if (vm != null)
                    {
                        // Computed again here because the fps from the first block is scoped
                        // inside that block.
                        int fps = (int)Math.Max(1, Math.Round(vm.ProjectFps));
                        dbg.AppendLine($"Project Title:      {vm.ProjectName} (Modified: {vm.IsProjectModified})");
                        dbg.AppendLine("--- TIMELINE SETTINGS ---");
                        dbg.AppendLine($"Snap to Grid:       {(vm.Timeline.SnapToGrid ? "Enabled" : "Disabled")}");
                        dbg.AppendLine($"Active Panel:       {vm.LastActiveSelectionPanel}");
                        dbg.AppendLine("--- PROJECT ASSET POOL ---");
                        dbg.AppendLine($"Total Media Assets: {vm.MediaPool.MediaItems.Count}");
                        // Shows "None" when nothing is selected; otherwise the clip's name, id,
                        // track index and duration as timecode.
                        dbg.AppendLine($"Active Selected Clip: {(vm.Timeline.SelectedClip != null ? $"\"{vm.Timeline.SelectedClip.Name}\" (ID={vm.Timeline.SelectedClip.Id}, Layer={vm.Timeline.SelectedClip.TrackIndex}, Duration={Timecode.FromTimeSpan(vm.Timeline.SelectedClip.Duration, fps)})" : "None")}");
                    }
                    dbg.AppendLine("-------------------------------------");
                    Log(LogLevel.Info, dbg.ToString().TrimEnd(), "DEBUG_SNAPSHOT");
                }
                catch (Exception dbgEx)
                {
                    // Logged through LogError, so the failure gets its own entry with the
                    // exception details and the earlier snapshot stays valid.
                    LogError("Failed to log debug UI snapshot: " + dbgEx.Message, "DEBUG_SNAPSHOT", dbgEx);
                }
            }
            catch (Exception ex)
            {
                LogError("Failed to log UI & Layout Snapshot.", "UI_SNAPSHOT", ex);
            }
        }

        /// <summary>
        /// Logs one Info line under NCS_TRANSITION with the cut point as both timecode and
        /// milliseconds to three decimals.
        /// </summary>
        public static void LogPlaybackTransition(string fromClip, string toClip, TimeSpan cutPoint, string details)
        {
            // No frame rate is passed here, unlike the snapshot code, which passes the project
            // fps.
            string cutTimecode = Timecode.FromTimeSpan(cutPoint);
            string message = $"NCS Preloader Transition Cut Point: {cutTimecode} ({cutPoint.TotalMilliseconds:F3}ms) | Outgoing='{fromClip}' -> Incoming='{toClip}' | Details: {details}";
            Log(LogLevel.Info, message, "NCS_TRANSITION");
        }

        public static void Flush()
        {
            // Taken under the lock, so a flush never interleaves with a write or a rotation in
            // Log.
            lock (_lock)
            {
                try
                {
                    _writer?.Flush();
                    _debugWriter?.Flush();
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes the closing lines before disposing, then nulls both writers so later Log calls
        /// skip the files, and clears the flag so Initialize can reopen them.
        /// </summary>
        public static void Shutdown()
        {
            lock (_lock)
            {
                try
                {
                    // Called while already holding the lock; Log re-enters it on the same thread,
                    // so this does not deadlock.
                    Log(LogLevel.Info, "Editor Application Exiting safely.", "STARTUP");
                    Log(LogLevel.Info, "========================================================================================", "CRASH");
                    _writer?.Flush();
                    _writer?.Dispose();
                    _writer = null;

                    _debugWriter?.Flush();
                    _debugWriter?.Dispose();
                    _debugWriter = null;

                    _isInitialized = false;
                }
                catch { }
            }
        }
    }
}
