/*
 * Appends timestamped, category-tagged lines to one 3D-space debug log file while the timeline
 * debug switch is on. The first Log after startup runs Initialize, which overwrites the file with
 * a session header. The same happens on the first Log after the switch goes off and back on. File
 * access shares one lock, and I/O errors are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace WelvoVan.Services
{
    /// <summary>
    /// Dedie 3D space debug loglama servisi.
    /// Log dosyasi `FLEXStorageService.DebuggingDirectory` altina yazilir.
    ///
    /// Fallback: `DebuggingDirectory` erisilemezse
    /// `Documents/WelvoVan/temelDebug/` yoluna duser.
    /// </summary>
    public static class Space3DLogger
    {
        private static readonly object _lock = new object();
        private static string? _logPath;
        private static bool _initialized;

        static Space3DLogger()
        {
            // Turning debug logging off clears the initialized flag, so a later re-enable starts a
            // fresh, truncated session file.
            TimelineDebugLogger.ActiveChanged += enabled =>
            {
                if (!enabled) lock (_lock) { _initialized = false; }
            };
        }

        public static string LogPath
        {
            get
            {
                // The path is resolved once and cached. If DebuggingDirectory throws, the
                // Documents fallback stays in use for the rest of the process.
                if (_logPath == null)
                {
                    // Tercih: aktif debug klasoru.
                    // FLEXStorageService henuz erisilebilir degilken
                    // Documents altindaki fallback kullanilir.
                    try
                    {
                        _logPath = Path.Combine(FLEXStorageService.DebuggingDirectory, "3DSpace_Debug.log");
                    }
                    catch
                    {
                        _logPath = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                            "WelvoVan", "temelDebug", "3DSpace_Debug.log");
                    }
                }
                return _logPath;
            }
        }

        /// <summary>Birincil <see cref="LogPath"/>.</summary>
        public static string PrimaryLogPath => LogPath;

        /// <summary>
        /// Yazilacak log dosyalari; yalniz <see cref="LogPath"/> icerir.
        /// </summary>
        public static IReadOnlyList<string> TargetPaths => new[] { LogPath };

        public static void Initialize()
        {
            lock (_lock)
            {
                if (_initialized) return;
                // The flag is set before the write attempt, so a failed directory or file write is
                // not retried on each Log call.
                _initialized = true;

                try
                {
                    string path = LogPath;
                    string? dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        Directory.CreateDirectory(dir);

                    string header = $"=== 3D Space Debug Session Started: {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===\r\nLog file: {path}\r\n\r\n";
                    // WriteAllText replaces any earlier content, so each session file begins with
                    // only this header.
                    File.WriteAllText(path, header, Encoding.UTF8);
                }
                catch { }
            }
        }

        public static void Log(string category, string message)
        {
            if (!TimelineDebugLogger.Enabled) return;
            // The flag is read without the lock. Initialize rechecks it under the lock, so
            // concurrent first calls write the header once.
            if (!_initialized) Initialize();

            string ts = DateTime.Now.ToString("HH:mm:ss.fff");
            string text = $"{ts} [{category.ToUpperInvariant()}] {message}{Environment.NewLine}";

            lock (_lock)
            {
                try { File.AppendAllText(LogPath, text, Encoding.UTF8); }
                catch { }
            }
        }
    }
}
