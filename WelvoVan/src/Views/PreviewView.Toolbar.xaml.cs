/*
 * Handles the preview toolbar: most buttons forward straight to the view model, and the 2D/3D
 * buttons set the space mode before resyncing the native engine and refreshing the preview.
 * ClearVisualPreviewToBlack drops the cached frame and hides the image host, unless a visual is
 * active or the timeline is batch-modifying. A 250 ms dispatcher timer drives an optional debug
 * heartbeat, which is started and stopped in pairs.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.ViewModels;
using WelvoVan.Resources;
using System.Windows.Controls.Primitives;

namespace WelvoVan.Views
{
    public partial class PreviewView : UserControl
    {
        /// <summary>
        /// Raised with empty arguments; the view does not open any settings itself.
        /// </summary>
        public event EventHandler ProjectSettingsRequested;

        #region Project settings / preview toolbar
        private void OnProjectSettingsClicked(object sender, RoutedEventArgs e)
        {
            // Nothing happens when no handler is attached.
            ProjectSettingsRequested?.Invoke(this, EventArgs.Empty);
        }

        private void OnPreviewQualityButtonClick(object sender, RoutedEventArgs e)
        {
            _viewModel?.TogglePreviewQuality();
        }

        private void OnPreviewZoomInClicked(object sender, RoutedEventArgs e)
        {
            _viewModel?.ZoomPreviewIn();
        }

        private void OnPreviewZoomOutClicked(object sender, RoutedEventArgs e)
        {
            _viewModel?.ZoomPreviewOut();
        }

        private void OnPreviewFitClicked(object sender, RoutedEventArgs e)
        {
            _viewModel?.FitPreviewZoom();
        }

        /// <summary>
        /// The flag is set before the resync calls, so each of them sees the 2D mode.
        /// </summary>
        private void On2DButtonClick(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null)
            {
                // Basic toggle: set Space 3D Active to false
                _viewModel.IsSpace3DActive = false;
                
                // Re-trigger preview update
                SyncNativeEngine();
                // The source/seek handling and the overlay refresh run before the main view model
                // is asked for a new preview frame.
                HandleSourceOrSeekChanged();
                UpdateGraphicOverlay(false);
                _viewModel.MainViewModel?.RequestPreviewUpdate();
            }
        }

        private void On3DButtonClick(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null)
            {
                // Set active
                _viewModel.IsSpace3DActive = true;
                // Entering 3D resets the view mode to the XZ view on every click, replacing any
                // earlier choice.
                _viewModel.Space3DViewMode = KnownViewModes.XZViewModeGuid;

                SyncNativeEngine();
                HandleSourceOrSeekChanged();
                UpdateGraphicOverlay(false);
                _viewModel.MainViewModel?.RequestPreviewUpdate();
            }
        }

        private void OnPreviewQualityBadgeMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button press toggles the preview quality. Marking the event handled
            // stops it from bubbling to parent elements.
            if (_viewModel != null && e.LeftButton == MouseButtonState.Pressed)
            {
                _viewModel.TogglePreviewQuality();
                e.Handled = true;
            }
        }
        #endregion

        #region Visual cache helpers
        /// <summary>
        /// When no reason is given, CallerMemberName fills in the calling method's name for the log
        /// line.
        /// </summary>
        public void ClearVisualPreviewToBlack([CallerMemberName] string reason = "")
        {
            // Clearing is skipped while a visual is active or the timeline is batch-modifying, so
            // the current frame stays on screen in those cases.
            if (_viewModel != null && _viewModel.HasActiveVisual)
            {
                return;
            }

            if (_viewModel?.Timeline?.IsBatchModifying == true)
            {
                return;
            }

            if (TimelineDebugLogger.Enabled)
            {
                TimelineDebugLogger.Log(
                    "PREVIEW.ClearVisual",
                    $"ClearVisualPreviewToBlack reason={reason} loc={_viewModel?.CurrentTime.TotalSeconds:0.00}s playing={_viewModel?.IsPlaying} scrub={_viewModel?.IsUserScrubPending} hasVisual={_viewModel?.HasActiveVisual} session={_viewModel?.NativeEngineEngaged} host={PreviewImageHost.Visibility}");
            }

            // The state resets run before the host is hidden, and they run even when the host is
            // already collapsed.
            _demandQueued = false;
            _activeVisualGeneration++;
            _cachedPreview.Clear();
            // The visibility is written only when it would change.
            if (PreviewImageHost.Visibility != Visibility.Collapsed)
                PreviewImageHost.Visibility = Visibility.Collapsed;
        }
        #endregion

        #region Debug heartbeat and monitor
        /// <summary>
        /// A second start while the timer exists does nothing. The 250 ms interval gives four ticks
        /// per second.
        /// </summary>
        private void StartDebugHeartbeat()
        {
            if (_debugTimer != null)
                return;

            _debugTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            _debugTimer.Tick += OnDebugHeartbeatTick;
            _debugTimer.Start();

            TimelineDebugLogger.Log("PREVIEW.Monitor", "Debug heartbeat started. " + BuildMonitorSnapshot());
        }

        private void StopDebugHeartbeat()
        {
            if (_debugTimer == null)
                return;

            _debugTimer.Stop();
            // The Tick handler is detached before the field is cleared, so the stopped timer keeps
            // no reference to this view and a later start builds a fresh one.
            _debugTimer.Tick -= OnDebugHeartbeatTick;
            _debugTimer = null;

            TimelineDebugLogger.Log("PREVIEW.Monitor", "Debug heartbeat stopped.");
        }
        #endregion
    }
}
