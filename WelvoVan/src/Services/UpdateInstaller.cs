using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using WelvoVan.Models;

namespace WelvoVan.Services
{
    /// <summary>
    /// Reads the latest version from the update address, downloads the installer and starts it.
    /// The addresses come from <see cref="AppVersionInfo"/>; a test may point them elsewhere.
    /// </summary>
    public class UpdateService
    {
        private static readonly Lazy<UpdateService> _instance = new(() => new UpdateService());
        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

        public static UpdateService Instance => _instance.Value;

        public string UpdateUrl { get; set; } = AppVersionInfo.UpdateUrl;
        public string InstallerUrl { get; set; } = AppVersionInfo.InstallerUrl;
        public string CurrentVersionRaw { get; set; } = AppVersionInfo.CurrentVersion;

        /// <summary>Folder the installer is downloaded to (%LOCALAPPDATA%\app\updates).</summary>
        private static string UpdatesDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Views.MelsanexProfilerStrings.AppName,
            Views.MelsanexProfilerStrings.UpdatesFolder);

        /// <summary>The version text as given when it carries more than Version prints, else the version.</summary>
        public static string FormatVersion(Version? version, string? raw)
        {
            if (!string.IsNullOrWhiteSpace(raw)) return raw.Trim();
            return version?.ToString() ?? string.Empty;
        }

        /// <summary>Compares the current version with the first line of the update address.</summary>
        public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken ct = default)
        {
            var result = new UpdateCheckResult { CurrentVersionRaw = CurrentVersionRaw };
            try
            {
                Version.TryParse(CurrentVersionRaw, out var current);
                result.CurrentVersion = current;
                string text = await _http.GetStringAsync(UpdateUrl, ct);
                string latestRaw = text.Split('\n', 2)[0].Trim().TrimStart('v', 'V');
                if (!Version.TryParse(latestRaw, out var latest))
                {
                    result.ErrorMessage = $"Unreadable version: {latestRaw}";
                    return result;
                }
                result.LatestVersion = latest;
                result.LatestVersionRaw = latestRaw;
                // Missing parts count as 0, so "2027.3.65.0" on the server is not newer than "2027.3.65".
                static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
                result.IsUpdateAvailable = current != null && Full(latest) > Full(current);
                result.Success = current != null;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
            {
                result.ErrorMessage = ex.Message;
            }
            return result;
        }

        /// <summary>Streams the installer to the path, reporting bytes, percent and speed.</summary>
        public async Task DownloadInstallerAsync(string targetPath, IProgress<UpdateDownloadProgress>? progress, CancellationToken ct)
        {
            using var response = await _http.GetAsync(InstallerUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            long? total = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync(ct);
            await using var target = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);
            var buffer = new byte[81920];
            long done = 0;
            var clock = Stopwatch.StartNew();
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                double seconds = Math.Max(0.001, clock.Elapsed.TotalSeconds);
                progress?.Report(new UpdateDownloadProgress
                {
                    BytesDownloaded = done,
                    TotalBytes = total,
                    ProgressPercent = total > 0 ? done * 100.0 / total.Value : 0,
                    SpeedKbps = done / 1024.0 / seconds,
                });
            }
            if (total.HasValue && done != total.Value)
                throw new IOException($"Download incomplete: {done} of {total.Value} bytes");
            // The detached signature is stored beside the installer, where the check looks for it.
            string signature = await _http.GetStringAsync(InstallerSignature.SignaturePathFor(InstallerUrl), ct);
            await File.WriteAllTextAsync(InstallerSignature.SignaturePathFor(targetPath), signature, ct);
        }

        /// <summary>Checks the installer's signature, starts it and closes the editor so it can be replaced.</summary>
        public void InstallUpdateAndRestart(string installerPath)
        {
            // An installer the publisher did not sign is never started; the reason the check logged is thrown.
            if (!InstallerSignature.Verify(installerPath, AppVersionInfo.PublisherPublicKey))
                throw new InvalidOperationException(AppLogger.RecentHistory.LastOrDefault(entry => entry.Category == nameof(InstallerSignature).ToUpperInvariant())?.Message);
            Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
            System.Windows.Application.Current?.Shutdown();
        }

        /// <summary>Deletes installers and their signatures left in the updates folder by earlier downloads.</summary>
        public static void CleanExistingSetupFiles()
        {
            try
            {
                if (!Directory.Exists(UpdatesDirectory)) return;
                foreach (var file in Directory.EnumerateFiles(UpdatesDirectory, "*Setup_*.*"))
                {
                    try
                    {
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }
                    catch { /* still running or locked; a later pass retries */ }
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogWarning($"Setup cleanup failed: {ex.Message}", "UpdateService");
            }
        }
    }
}
