using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace WelvoVan.Services
{
    /// <summary>
    /// Runs the ffmpeg and ffprobe executables for probing, thumbnails, filmstrips, waveforms and
    /// the simple composition export. The executables are looked up beside the program, in its
    /// ffmpeg/bin folder, then on PATH.
    /// </summary>
    public partial class FFmpegService
    {
        private static readonly string ExeSuffix = OperatingSystem.IsWindows() ? ".exe" : string.Empty;
        private static string? _ffmpegPath;

        /// <summary>The most recently created service, for callers that have no instance at hand.</summary>
        public static FFmpegService? Instance { get; private set; }

        /// <summary>Full path of ffmpeg, or an empty string when it is not found.</summary>
        public static string FFmpegExecutablePath => _ffmpegPath ??= FindExecutable("ffmpeg") ?? string.Empty;

        public FFmpegService()
        {
            Instance = this;
        }

        public bool IsAvailable => File.Exists(FFmpegPath);
        public string FFmpegPath => FFmpegExecutablePath;
        public string FFprobePath => FindExecutable("ffprobe") ?? string.Empty;

        private static string? FindExecutable(string name)
        {
            string file = name + ExeSuffix;
            string baseDir = AppContext.BaseDirectory;
            foreach (string candidate in new[] { Path.Combine(baseDir, file), Path.Combine(baseDir, "ffmpeg", "bin", file) })
            {
                if (File.Exists(candidate)) return candidate;
            }
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator))
            {
                try
                {
                    if (dir.Length == 0) continue;
                    string candidate = Path.Combine(dir.Trim(), file);
                    if (File.Exists(candidate)) return candidate;
                }
                catch { /* malformed PATH entry */ }
            }
            return null;
        }

        /// <summary>Runs a process to its end and returns its exit code, stdout and stderr.</summary>
        internal static async Task<(int ExitCode, string StdOut, string StdErr)> RunAsync(string exe, IEnumerable<string> args, CancellationToken ct = default)
        {
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi) ?? throw new InvalidOperationException($"Could not start {exe}");
            var stdout = p.StandardOutput.ReadToEndAsync(ct);
            var stderr = p.StandardError.ReadToEndAsync(ct);
            try
            {
                await p.WaitForExitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                try { p.Kill(true); } catch { }
                throw;
            }
            return (p.ExitCode, await stdout, await stderr);
        }
    }
}
