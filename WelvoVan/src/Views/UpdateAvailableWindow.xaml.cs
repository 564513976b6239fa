/*
 * Offers an update from the current to the latest version and, on request, downloads the installer
 * through the shared UpdateService into a per-user updates folder under a unique name. It shows
 * progress while downloading, then hands the file to InstallUpdateAndRestart. One
 * CancellationTokenSource, created per download, is cancelled by the cancel button, by the
 * external-download path and when the window closes. Cancellation returns to the prompt, while
 * other failures delete the partial file and offer the releases page in a browser.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;

using WelvoVan.Services;

namespace WelvoVan.Views
{
    public partial class UpdateAvailableWindow : Window
    {
        private readonly Version _currentVersion;
        private readonly Version _latestVersion;
        private readonly UpdateService _service;
        private CancellationTokenSource? _cts;

        public UpdateAvailableWindow(Version currentVersion, Version latestVersion, string? currentVersionRaw = null, string? latestVersionRaw = null)
        {
            InitializeComponent();
            _currentVersion = currentVersion;
            _latestVersion  = latestVersion;
            _service        = UpdateService.Instance;

            // The optional raw strings are passed through to FormatVersion alongside the parsed
            // versions.
            CurrentVersionText.Text = MelsanexProfilerStrings.UpdateVersionPrefix
                + UpdateService.FormatVersion(_currentVersion, currentVersionRaw);
            LatestVersionText.Text  = MelsanexProfilerStrings.UpdateVersionPrefix
                + UpdateService.FormatVersion(_latestVersion, latestVersionRaw);

            Closed += OnWindowClosed;
            KeyDown += (s, e) => { if (e.Key == Key.Escape) { DialogResult = false;
             Close(); } };
        }

        private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void OnLaterClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// This is an async void event handler, so every failure is caught inside; an escaping
        /// exception would not reach any caller.
        /// </summary>
        private async void OnUpdateNowClicked(object sender, RoutedEventArgs e)
        {
            PromptPanel.Visibility    = Visibility.Collapsed;
            ProgressPanel.Visibility  = Visibility.Visible;

            _cts = new CancellationTokenSource();

            // Leftover setup files are cleaned before each download.
            UpdateService.CleanExistingSetupFiles();

            var appDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                MelsanexProfilerStrings.AppName,
                MelsanexProfilerStrings.UpdatesFolder);
            try
            {
                Directory.CreateDirectory(appDataDir);
            }
            catch
            {
                // If the per-user folder cannot be created, the system temp folder is used
                // instead.
                appDataDir = Path.GetTempPath();
            }

            // A GUID in the file name keeps each download from colliding with earlier or leftover
            // files.
            var tempPath = Path.Combine(appDataDir, $"MelsanexProfilerSetup_{Guid.NewGuid()}.exe");

            try
            {
                // A Progress created on the UI thread posts callbacks back to it, so the controls
                // can be updated directly. For example, 5242880 of 10485760 bytes shows as "5.0 /
                // 10.0 MB".
                var progress = new Progress<UpdateDownloadProgress>(p =>
                {
                    DownloadProgressBar.Value = p.ProgressPercent;
                    DownloadPercentText.Text  = $"{(int)p.ProgressPercent}%";
                    var sizeText = p.TotalBytes.HasValue
                        ? $"{p.BytesDownloaded / 1048576.0:F1} / {p.TotalBytes.Value / 1048576.0:F1} MB"
                        : $"{p.BytesDownloaded / 1048576.0:F1} MB";
                    DownloadStatusText.Text = $"{sizeText} · {p.SpeedKbps:F1} KB/s";
                });

                await _service.DownloadInstallerAsync(tempPath, progress, _cts.Token);

                // Best-effort: mark the downloaded installer as hidden.
                try
                {
                    if (File.Exists(tempPath))
                    {
                        var attrs = File.GetAttributes(tempPath);
                        File.SetAttributes(tempPath, attrs | FileAttributes.Hidden);
                    }
                }
                catch
                {
                }

                AppLogger.LogInfo(MelsanexProfilerStrings.DownloadedUpdateLogPrefix + tempPath + MelsanexProfilerStrings.DownloadedUpdateLogSuffix, "UpdateUI");
                _service.InstallUpdateAndRestart(tempPath);
            }
            catch (OperationCanceledException)
            {
                // A cancelled download removes its partial file and returns to the prompt so the
                // user can retry or choose later.
                TryDeleteFile(tempPath);
                UpdateService.CleanExistingSetupFiles();
                ProgressPanel.Visibility = Visibility.Collapsed;
                PromptPanel.Visibility   = Visibility.Visible;
            }
            catch (Exception ex)
            {
                TryDeleteFile(tempPath);
                UpdateService.CleanExistingSetupFiles();
                // Choosing Yes opens the releases page and closes this window; choosing No returns
                // to the prompt.
                var result = AppDialog.Show(this,
                    MelsanexProfilerStrings.UpdateDownloadFailedPrefix + ex.Message + MelsanexProfilerStrings.UpdateOpenBrowserSuffix,
                    MelsanexProfilerStrings.UpdateErrorTitle,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    OnExternalDownloadClicked(this, new RoutedEventArgs());
                }
                else
                {
                    ProgressPanel.Visibility = Visibility.Collapsed;
                    PromptPanel.Visibility   = Visibility.Visible;
                }
            }
        }

        private void OnCancelDownloadClicked(object sender, RoutedEventArgs e)
        {
            // The try guards against calling Cancel on a source already disposed by
            // OnWindowClosed.
            try { _cts?.Cancel(); } catch { }
        }

        private void OnExternalDownloadClicked(object sender, RoutedEventArgs e)
        {
            // Any running download is cancelled first. The window then closes whether or not the
            // browser could be opened.
            try { _cts?.Cancel(); } catch { }
            try
            {
                Process.Start(new ProcessStartInfo(MelsanexProfilerStrings.GitHubReleasesUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppDialog.Show(this,
                    MelsanexProfilerStrings.FullInstallerOpenFailedPrefix + ex.Message,
                    MelsanexProfilerStrings.UpdateErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Attributes are reset to Normal before deleting, clearing the Hidden flag added after
        /// download and any read-only flag, which would make File.Delete throw. Failures are
        /// ignored.
        /// </summary>
        private void TryDeleteFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.SetAttributes(filePath, FileAttributes.Normal);
                    File.Delete(filePath);
                }
            }
            catch { }
        }

        private void OnWindowClosed(object? sender, EventArgs e)
        {
            // Closing cancels any download still running and disposes the source.
            try { _cts?.Cancel(); _cts?.Dispose(); } catch { }
        }
    }
}
