using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WelvoVan.Models;

namespace WelvoVan.Services
{
    /// <summary>
    /// Low-resolution stand-ins for large media, encoded with ffmpeg into the project's "proxies"
    /// folder (or Documents\WelvoVan\Proxies while no project is saved). A proxy is written to a
    /// ".part" file and renamed when complete, so a finished name always means a whole file.
    /// </summary>
    public static class ProxyService
    {
        private const string PartExtension = ".part";
        private static readonly ConcurrentDictionary<MediaItem, CancellationTokenSource> _running = new(ReferenceEqualityComparer.Instance);
        private static readonly ConcurrentDictionary<string, byte> _pinned = new(StringComparer.OrdinalIgnoreCase);
        private static string? _projectRoot;

        /// <summary>Media taller than this many pixels gets a proxy; proxies are this tall at most.</summary>
        public static int ResolutionThreshold { get; set; } = 1080;

        /// <summary>Raised after a proxy was written and attached to its item.</summary>
        public static event Action<MediaItem>? ProxyCompleted;

        /// <summary>Proxies go beside the project file from now on; null returns to the shared cache.</summary>
        public static void SetProjectRoot(string? projectFilePath)
        {
            string? dir = string.IsNullOrWhiteSpace(projectFilePath) ? null : Path.GetDirectoryName(Path.GetFullPath(projectFilePath));
            _projectRoot = dir == null ? null : Path.Combine(dir, "proxies");
        }

        private static string ProxyRoot => _projectRoot ?? FLEXStorageService.ProxiesDirectory;

        /// <summary>True when ffmpeg can be found for proxy encoding.</summary>
        public static bool AutoDetectFFmpegPath(ProjectSettings settings) =>
            !string.IsNullOrEmpty(FFmpegService.FFmpegExecutablePath) && File.Exists(FFmpegService.FFmpegExecutablePath);

        /// <summary>Points proxies at the saved project and creates its folder; false for an unsaved project.</summary>
        public static bool EnsureProxyRoot(string? projectFilePath, ProjectSettings settings)
        {
            if (string.IsNullOrWhiteSpace(projectFilePath)) return false;
            SetProjectRoot(projectFilePath);
            try
            {
                Directory.CreateDirectory(ProxyRoot);
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.LogWarning($"Proxy folder could not be created: {ex.Message}", "ProxyService");
                return false;
            }
        }

        private static bool IsProxyType(MediaItem item) => item.Type == MediaType.Video || item.Type == MediaType.Image;

        /// <summary>A video or image larger than the threshold whose proxy was not turned off.</summary>
        public static bool NeedsProxy(MediaItem item) =>
            item != null && IsProxyType(item) && !item.ProxySuppressed && !item.ProxyDisabled
            && !string.IsNullOrEmpty(item.FilePath) && File.Exists(item.FilePath)
            && Math.Min(item.Width, item.Height) > ResolutionThreshold;

        /// <summary>Where the proxy of an item lives: name and a hash of path, size and date.</summary>
        internal static string GetProxyPath(MediaItem item)
        {
            var fi = new FileInfo(item.FilePath);
            string key = $"{fi.FullName}|{(fi.Exists ? fi.Length : 0)}|{(fi.Exists ? fi.LastWriteTimeUtc.Ticks : 0)}|{ResolutionThreshold}";
            string hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(key)))[..12].ToLowerInvariant();
            string ext = item.Type == MediaType.Image ? ".jpg" : ".mp4";
            return Path.Combine(ProxyRoot, $"{Path.GetFileNameWithoutExtension(item.FilePath)}_{hash}.proxy{ext}");
        }

        public static bool HasUsableProxy(MediaItem item) =>
            item.IsProxyActive && !string.IsNullOrEmpty(item.ProxyFilePath) && File.Exists(item.ProxyFilePath);

        /// <summary>Attaches a proxy that a previous session left on disk.</summary>
        public static bool TryAttachExistingProxy(MediaItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.FilePath) || !IsProxyType(item)) return false;
            string path = !string.IsNullOrEmpty(item.ProxyFilePath) && File.Exists(item.ProxyFilePath) ? item.ProxyFilePath! : GetProxyPath(item);
            if (!File.Exists(path) || new FileInfo(path).Length == 0) return false;
            item.ProxyFilePath = path;
            item.IsProxyActive = !item.ProxyDisabled && !item.ProxySuppressed;
            _pinned[path] = 0;
            return true;
        }

        /// <summary>Keeps the item's proxy file from the cache cleanup, whether or not it is active.</summary>
        public static void PinExistingProxy(MediaItem item)
        {
            if (item == null) return;
            string? path = !string.IsNullOrEmpty(item.ProxyFilePath) ? item.ProxyFilePath
                : !string.IsNullOrEmpty(item.FilePath) ? GetProxyPath(item) : null;
            if (path != null && File.Exists(path)) _pinned[path] = 0;
        }

        public static void ReleasePinnedProxies() => _pinned.Clear();

        /// <summary>Logs the size the proxy of this item will be encoded at.</summary>
        public static void UpdateProxyResolutionLabel(MediaItem item)
        {
            var (w, h) = ProxySize(item);
            AppLogger.LogInfo($"Proxy for {item.FileName}: {item.Width}x{item.Height} -> {w}x{h}", "ProxyService");
        }

        private static (int W, int H) ProxySize(MediaItem item)
        {
            int shortSide = Math.Min(item.Width, item.Height);
            if (shortSide <= 0) return (item.Width, item.Height);
            double f = Math.Min(1.0, ResolutionThreshold / 2.0 / shortSide);
            return ((int)(item.Width * f) / 2 * 2, (int)(item.Height * f) / 2 * 2);
        }

        /// <summary>True when a partial proxy has bytes on disk for the given proxy path.</summary>
        public static bool FileHasExtractedFrames(string? proxyFilePath)
        {
            if (string.IsNullOrEmpty(proxyFilePath)) return false;
            foreach (var p in new[] { proxyFilePath + PartExtension, proxyFilePath })
                if (File.Exists(p) && new FileInfo(p).Length > 0) return true;
            return false;
        }

        /// <summary>Stops a running generation for the item; false when none was running.</summary>
        public static bool CancelProxy(MediaItem item)
        {
            if (item == null) return false;
            bool canceled = false;
            if (_running.TryRemove(item, out var cts)) { try { cts.Cancel(); } catch { } canceled = true; }
            if (item.ProxyCts != null && !item.ProxyCts.IsCancellationRequested) { try { item.ProxyCts.Cancel(); } catch { } canceled = true; }
            item.IsProxyGenerating = false;
            return canceled;
        }

        /// <summary>Never use a proxy for this item: generation stops and the original is used.</summary>
        public static void KeepOriginalMedia(MediaItem item)
        {
            CancelProxy(item);
            item.ProxySuppressed = true;
            item.IsProxyActive = false;
        }

        /// <summary>Stops and deletes the proxy file and detaches it.</summary>
        public static void DeleteProxy(MediaItem item)
        {
            CancelProxy(item);
            string? path = item.ProxyFilePath ?? (string.IsNullOrEmpty(item.FilePath) ? null : GetProxyPath(item));
            if (path != null)
            {
                _pinned.TryRemove(path, out _);
                foreach (var p in new[] { path, path + PartExtension })
                    try { if (File.Exists(p)) File.Delete(p); } catch (Exception ex) { AppLogger.LogWarning($"Proxy not deleted: {ex.Message}", "ProxyService"); }
            }
            item.ProxyFilePath = null;
            item.IsProxyActive = false;
        }

        public static void DeactivateProxy(MediaItem item)
        {
            item.ProxyDisabled = true;
            item.IsProxyActive = false;
        }

        /// <summary>Switches to the item's proxy when its file is there; false otherwise.</summary>
        public static bool ActivateProxy(MediaItem item)
        {
            item.ProxyDisabled = false;
            item.ProxySuppressed = false;
            if (!TryAttachExistingProxy(item)) return false;
            item.IsProxyActive = true;
            return true;
        }

        public static string? GetPreviewProxyPath(MediaItem item) =>
            HasUsableProxy(item) ? item.ProxyFilePath : null;

        public static string? GetPreviewImageProxyPath(MediaItem item) =>
            HasUsableProxy(item) && item.Type == MediaType.Image ? item.ProxyFilePath : null;

        /// <summary>Turns proxies back on for the item: attach the existing file or encode one.</summary>
        public static async Task ResumeProxyForItemAsync(MediaItem item)
        {
            item.ProxyDisabled = false;
            item.ProxySuppressed = false;
            if (TryAttachExistingProxy(item)) return;
            await GenerateProxyAsync(item, CancellationToken.None);
        }

        public static Task EnsureProxyForItemAsync(MediaItem item, CancellationToken ct) =>
            TryAttachExistingProxy(item) ? Task.CompletedTask : GenerateProxyAsync(item, ct);

        public static Task GenerateProxyIfNeededAsync(MediaItem item) =>
            !NeedsProxy(item) || TryAttachExistingProxy(item) ? ClearGenerating(item) : GenerateProxyAsync(item, CancellationToken.None);

        private static Task ClearGenerating(MediaItem item)
        {
            item.IsProxyGenerating = false;
            return Task.CompletedTask;
        }

        /// <summary>Encodes the proxy of a file, then calls back with the item it belongs to.</summary>
        public static async Task CreateProxyAsync(string filePath, Action<MediaItem>? onCompleted = null, MediaItem? model = null)
        {
            var item = model ?? new MediaItem(filePath);
            await GenerateProxyAsync(item, CancellationToken.None);
            if (!string.IsNullOrEmpty(item.ProxyFilePath) && File.Exists(item.ProxyFilePath)) onCompleted?.Invoke(item);
        }

        /// <summary>
        /// Encodes the proxy (H.264 at half the threshold height for video, a JPEG for images),
        /// reporting ProxyProgress 0..100, attaches it and raises ProxyCompleted.
        /// </summary>
        public static async Task GenerateProxyAsync(MediaItem item, CancellationToken ct)
        {
            string ffmpeg = FFmpegService.FFmpegExecutablePath;
            if (item == null || string.IsNullOrEmpty(ffmpeg) || !File.Exists(item.FilePath) || !IsProxyType(item))
            {
                if (item != null) item.IsProxyGenerating = false;
                return;
            }
            var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            if (_running.TryRemove(item, out var previous)) { try { previous.Cancel(); } catch { } }
            _running[item] = cts;
            string target = GetProxyPath(item);
            string part = target + PartExtension;
            item.IsProxyGenerating = true;
            item.ProxyProgress = 0;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                var (w, h) = ProxySize(item);
                string scale = w > 0 && h > 0 ? $"scale={w}:{h}" : $"scale=-2:{ResolutionThreshold / 2}";
                var args = new List<string> { "-y", "-v", "error", "-progress", "pipe:1", "-noautorotate", "-i", item.FilePath, "-vf", scale };
                if (item.Type == MediaType.Image) args.AddRange(new[] { "-frames:v", "1", "-q:v", "3", "-f", "image2" });
                else args.AddRange(new[] { "-c:v", "libx264", "-preset", "veryfast", "-crf", "23", "-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", "128k", "-movflags", "+faststart", "-f", "mp4" });
                args.Add(part);

                var psi = new ProcessStartInfo(ffmpeg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (var a in args) psi.ArgumentList.Add(a);
                using var p = Process.Start(psi)!;
                var err = p.StandardError.ReadToEndAsync(cts.Token);
                double total = Math.Max(0.001, item.Duration.TotalSeconds);
                try
                {
                    string? line;
                    while ((line = await p.StandardOutput.ReadLineAsync(cts.Token)) != null)
                    {
                        if (line.StartsWith("out_time_us=", StringComparison.Ordinal) && long.TryParse(line.AsSpan(12), NumberStyles.Integer, CultureInfo.InvariantCulture, out long us))
                            item.ProxyProgress = Math.Clamp(us / 1_000_000.0 / total * 100.0, 0, 99);
                    }
                    await p.WaitForExitAsync(cts.Token);
                }
                catch (OperationCanceledException)
                {
                    try { p.Kill(true); } catch { }
                    throw;
                }
                if (p.ExitCode != 0 || !File.Exists(part))
                {
                    AppLogger.LogWarning($"Proxy encoding failed for {item.FileName}: {await err}", "ProxyService");
                    return;
                }
                File.Move(part, target, true);
                _pinned[target] = 0;
                item.ProxyFilePath = target;
                item.ProxyProgress = 100;
                item.IsProxyActive = !item.ProxyDisabled && !item.ProxySuppressed;
                item.IsProxyGenerating = false;
                ProxyCompleted?.Invoke(item);
            }
            catch (OperationCanceledException)
            {
                AppLogger.LogInfo($"Proxy generation canceled for {item.FileName}", "ProxyService");
            }
            catch (Exception ex)
            {
                AppLogger.LogWarning($"Proxy generation failed for {item.FileName}: {ex.Message}", "ProxyService");
            }
            finally
            {
                _running.TryRemove(new KeyValuePair<MediaItem, CancellationTokenSource>(item, cts));
                cts.Dispose();
                item.IsProxyGenerating = false;
                if (File.Exists(part) && !_running.ContainsKey(item)) { try { File.Delete(part); } catch { } }
            }
        }

        /// <summary>
        /// Clears the shared proxy cache of files no item pinned and of partial files a crashed
        /// session left, so each session starts fresh.
        /// </summary>
        public static Task CheckAndCleanProxyCacheAsync() => Task.Run(() =>
        {
            var folders = new[] { FLEXStorageService.ProxiesDirectory, _projectRoot }.Where(d => d != null && Directory.Exists(d)).Distinct();
            var busy = _running.Keys.Where(i => !string.IsNullOrEmpty(i.FilePath)).Select(i => GetProxyPath(i) + PartExtension).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var dir in folders)
            {
                bool shared = string.Equals(dir, FLEXStorageService.ProxiesDirectory, StringComparison.OrdinalIgnoreCase);
                foreach (var file in Directory.EnumerateFiles(dir!))
                {
                    bool partial = file.EndsWith(PartExtension, StringComparison.OrdinalIgnoreCase);
                    if ((partial && !busy.Contains(file)) || (shared && !partial && !_pinned.ContainsKey(file)))
                        try { File.Delete(file); } catch { /* in use */ }
                }
            }
        });
    }
}
