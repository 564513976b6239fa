using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;

namespace WelvoVan.Services
{
    /// <summary>
    /// Handles video stabilization utilizing vidstab.
    /// </summary>
    public class VideoStabilizerService
    {
        /// <summary>
        /// Escapes a file path for FFmpeg filter arguments (e.g. vidstab's libtransitions=path=...).
        /// Backslashes are often misparsed by libavfilter; forward slashes plus optional quoting are safer on Windows.
        /// </summary>
        public static string EscapeFilterPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            // Backslashes are converted first, then ':' and quotes are escaped for both levels that
            // ffmpeg unescapes (the filtergraph, then the filter's options); C:\a\b.trf becomes C\\:/a/b.trf.
            return path.Replace('\\', '/').Replace(":", "\\\\:").Replace("'", "\\\\\\'");
        }

        /// <summary>
        /// Finds the ffmpeg executable. Checks (in order): bundled next to the app (two common layouts),
        /// project-root fallback via ..\..\..\, then PATH.
        /// </summary>
        public static string FindFfmpeg()
        {
            // Candidates are probed in array order and the first existing file wins, so a bundled
            // copy is preferred over one on PATH.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;

            // Layout A: ffmpeg.exe next to the running exe (copy-to-output root).
            string sameDir = Path.Combine(baseDir, "ffmpeg.exe");

            // Layout B: ffmpeg provided under ffmpeg\bin\ beneath the exe folder or the working directory.
            string[] bundleCandidates = new[]
            {
                sameDir,
                Path.Combine(baseDir, "ffmpeg", "bin", "ffmpeg.exe"),
                Path.Combine(Directory.GetCurrentDirectory(), "ffmpeg.exe"),
                Path.Combine(Directory.GetCurrentDirectory(), "ffmpeg", "bin", "ffmpeg.exe"),
                Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "ffmpeg", "bin", "ffmpeg.exe")),
            };

            foreach (string candidate in bundleCandidates)
            {
                if (File.Exists(candidate))
                    return candidate;
            }

            // Fallback: scan PATH so `ffmpeg` works when the user installed globally and did not bundle.
            string pathVar = Environment.GetEnvironmentVariable("PATH");
            if (!string.IsNullOrEmpty(pathVar))
            {
                foreach (string dir in pathVar.Split(Path.PathSeparator))
                {
                    // A malformed PATH entry can throw in Path.Combine; it is skipped so the scan
                    // continues.
                    try
                    {
                        string candidate = Path.Combine(dir.Trim(), "ffmpeg.exe");
                        if (File.Exists(candidate))
                            return candidate;
                    }
                    catch { /* ignore invalid PATH entries */ }
                }
            }
            // The bare name leaves resolution to the process launcher when no file was found.
            return "ffmpeg.exe"; // Return a relative path even if not found to help create_process resolve it
        }

        /// <summary>
        /// Run Pass 1: Generate the motion profile (vidstabdetect).
        /// </summary>
        public async Task RunStabilizationAnalysisAsync(string inputVideoPath, string outputTrfPath, int shakiness = 5, int accuracy = 15, IProgress<double>? progress = null, CancellationToken ct = default)
        {
            string escapedTrf = EscapeFilterPath(outputTrfPath);
            // The detect pass only writes the transform file; video output is discarded through
            // the null muxer.
            string args = $"-y -i \"{inputVideoPath}\" -vf vidstabdetect=shakiness={shakiness}:accuracy={accuracy}:result=\"{escapedTrf}\" -f null -";
            
            // We don't know duration easily without ffprobe, so pass 0.
            await RunFfmpegProcessAsync(args, 0, progress, ct);
        }

        /// <summary>
        /// Run Pass 2: Apply stabilization using the generated profile (vidstabtransform).
        /// </summary>
        public async Task RunStabilizationTransformAsync(string inputVideoPath, string inputTrfPath, string outputVideoPath, int smoothing = 30, double zoom = 5.0, IProgress<double>? progress = null, CancellationToken ct = default)
        {
            string escapedTrf = EscapeFilterPath(inputTrfPath);
            // Invariant culture keeps 5.5 from being written as "5,5", which would break the
            // filter option list.
            string zoomStr = zoom.ToString(CultureInfo.InvariantCulture);
            string args = $"-y -i \"{inputVideoPath}\" -vf vidstabtransform=input=\"{escapedTrf}\":smoothing={smoothing}:zoom={zoomStr},unsharp=5:5:0.8:3:3:0.4 -c:v libx264 -preset fast -crf 17 -pix_fmt yuv420p10le -movflags +faststart -c:a copy \"{outputVideoPath}\"";

            await RunFfmpegProcessAsync(args, 0, progress, ct);
        }

        /// <summary>
        /// Core execution logic for spawning FFmpeg and parsing "time=HH:MM:SS.ms" from stderr to report true percentages.
        /// </summary>
        public Task RunFfmpegProcessAsync(string arguments, double totalDurationSeconds = 0, IProgress<double>? progress = null, CancellationToken ct = default)
        {
            // Try*/TrySet* are no-ops if another path already completed the task.
            var tcs = new TaskCompletionSource<bool>();
            var process = new Process();
            
            string ffmpegPath = FindFfmpeg() ?? "ffmpeg.exe";
            process.StartInfo.FileName = ffmpegPath;
            process.StartInfo.Arguments = arguments;
            process.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.EnableRaisingEvents = true;

            StringBuilder stderrLog = new StringBuilder();

            // FFmpeg outputs progress to stderr. We must read it continuously to prevent buffer deadlocks.
            process.ErrorDataReceived += (sender, e) =>
            {
                // Null data marks the end of the stream and carries no text.
                if (string.IsNullOrEmpty(e.Data)) return;
                
                lock (stderrLog)
                {
                    // The log stops growing at about 100000 characters; later lines are dropped,
                    // not earlier ones.
                    if (stderrLog.Length < 100000) // Prevent massive memory bloat
                        stderrLog.AppendLine(e.Data);
                }

                if (progress != null)
                {
                    var match = FfmpegTimeRegex.Match(e.Data);
                    if (match.Success && int.TryParse(match.Groups[1].Value, out int hours) &&
                        int.TryParse(match.Groups[2].Value, out int mins) &&
                        double.TryParse(match.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double secs))
                    {
                        // 00:01:12.50 gives 1*60 + 12.5 = 72.5 seconds.
                        double currentSec = (hours * 3600) + (mins * 60) + secs;
                        // A percentage is only reported when a total duration above zero is known.
                        if (totalDurationSeconds > 0)
                        {
                            double percent = Math.Clamp((currentSec / totalDurationSeconds) * 100.0, 0, 100);
                            progress.Report(percent);
                        }
                    }
                }
            };

            process.Exited += (sender, e) =>
            {
                // The handler runs once after exit, reads the captured stderr under the lock, and
                // disposes the process, so nothing may touch it afterwards.
                int exitCode = process.ExitCode;
                string capturedLogs;
                lock (stderrLog) { capturedLogs = stderrLog.ToString(); }

                if (exitCode == 0)
                    tcs.TrySetResult(true);
                else
                {
                    AppLogger.LogError(
                        $"FFmpeg Stabilization Error Logs (Exit {exitCode}):{Environment.NewLine}{capturedLogs}",
                        "VideoStabilizerService");
                    tcs.TrySetException(new InvalidOperationException(
                        $"FFmpeg process failed with exit code {exitCode}.{Environment.NewLine}FFmpeg Error Detail: {capturedLogs}"));
                }
                process.Dispose();
            };

            // The handlers are attached before Start so that early output and a fast exit are not
            // missed.
            if (!process.Start())
            {
                throw new InvalidOperationException("Failed to start FFmpeg process.");
            }

            // Both streams are drained asynchronously; a full pipe would otherwise block FFmpeg.
            process.BeginErrorReadLine();
            process.BeginOutputReadLine(); // Required so stdout buffer doesn't lock either

            // Register cancellation
            if (ct.CanBeCanceled)
            {
                // The process tree is killed, then the task is cancelled; because every completion
                // uses TrySet, the later Exited handler cannot replace the cancelled state.
                ct.Register(() =>
                {
                    try
                    {
                        if (!process.HasExited)
                            process.Kill(entireProcessTree: true);
                    }
                    catch { /* already exited */ }
                    tcs.TrySetCanceled(ct);
                });
            }

            return tcs.Task;
        }

        /// <summary>
        /// Orchestrates the entire stabilization process.
        /// </summary>
        public async Task<StabilizationResult> StabilizeVideoAsync(
            string inputVideoPath, 
            string? outputVideoPath = null, 
            int shakiness = 5, 
            int accuracy = 15, 
            int smoothing = 30, 
            double zoom = 5.0, 
            IProgress<StabilizationProgress>? progress = null, 
            CancellationToken ct = default)
        {
            if (string.IsNullOrEmpty(inputVideoPath) || !File.Exists(inputVideoPath))
                throw new FileNotFoundException("Input video not found.", inputVideoPath);

            // A GUID name keeps concurrent runs from sharing one transform file.
            string tempTrfPath = Path.Combine(Path.GetTempPath(), $"stab_{Guid.NewGuid():N}.trf");

            if (string.IsNullOrEmpty(outputVideoPath))
            {
                // Without an explicit output, the file goes into a "Stabilized" folder beside the
                // input, and a seconds-resolution timestamp keeps repeat runs from overwriting
                // each other.
                string outDir = Path.Combine(Path.GetDirectoryName(inputVideoPath) ?? FLEXStorageService.RootDirectory, "Stabilized");
                FLEXStorageService.EnsureDirectory(outDir);
                string baseName = Path.GetFileNameWithoutExtension(inputVideoPath);
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                outputVideoPath = Path.Combine(outDir, $"{baseName}_stabilized_{timestamp}.mp4");
            }
            else
            {
                string? outDir = Path.GetDirectoryName(outputVideoPath);
                if (!string.IsNullOrEmpty(outDir)) FLEXStorageService.EnsureDirectory(outDir);
            }

            try
            {
                progress?.Report(new StabilizationProgress("Analyzing Motion...", 10));
                
                // Pass 1: Analysis
                AppLogger.LogInfo($"Pass 1 (Detect) Input: {inputVideoPath}, TRF: {tempTrfPath}", "VideoStabilizerService");
                // Pass 1 progress is scaled into 0–50.
                await RunStabilizationAnalysisAsync(inputVideoPath, tempTrfPath, shakiness, accuracy, 
                    new Progress<double>(p => progress?.Report(new StabilizationProgress("Analyzing Motion...", p * 0.5))), 
                    ct);

                // An empty or absent transform file means pass 2 has nothing to apply, even if
                // FFmpeg exited with 0.
                if (!File.Exists(tempTrfPath) || new FileInfo(tempTrfPath).Length == 0)
                    throw new InvalidOperationException("Pass 1 failed to generate transform data.");

                progress?.Report(new StabilizationProgress("Stabilizing...", 50));

                // Pass 2: Transform
                AppLogger.LogInfo($"Pass 2 (Transform) Output: {outputVideoPath}", "VideoStabilizerService");
                // Pass 2 is scaled into 50–100; a pass value of 40 reports 70.
                await RunStabilizationTransformAsync(inputVideoPath, tempTrfPath, outputVideoPath, smoothing, zoom,
                    new Progress<double>(p => progress?.Report(new StabilizationProgress("Stabilizing...", 50 + (p * 0.5)))),
                    ct);

                progress?.Report(new StabilizationProgress("Complete", 100));
                
                AppLogger.LogInfo($"Stabilization Success -> {outputVideoPath}", "VideoStabilizerService");
                // The duration in the result is always 0 here.
                return new StabilizationResult(outputVideoPath, 0);
            }
            finally
            {
                // The finally block removes the transform file after success, failure or
                // cancellation; delete errors are ignored so they cannot hide the original
                // exception.
                try
                {
                    if (File.Exists(tempTrfPath)) File.Delete(tempTrfPath);
                }
                catch { /* ignore */ }
            }
        }

        // Extracts time=00:00:12.34 from ffmpeg output
        private static readonly Regex FfmpegTimeRegex = new Regex(@"time=(\d+):(\d+):(\d+\.\d+)", RegexOptions.Compiled);
    }

    public record StabilizationProgress(string Stage, double Percent);
    public record StabilizationResult(string OutputPath, double DurationSeconds);
}
