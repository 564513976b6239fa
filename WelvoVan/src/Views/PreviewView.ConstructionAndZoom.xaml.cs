/*
 * Drives the preview panel's interactive and housekeeping behaviour: it turns mouse-wheel gestures
 * into clamped camera or 3D-space transform changes on the inspector, builds and schedules a debug
 * heartbeat snapshot, wires the native pipeline, frame presenter, timers and 3D-service events in
 * the constructor, and zooms the preview while keeping the focused point centred. Events from the
 * 3D service are marshalled onto the UI dispatcher before they touch the inspector or view model.
 * Switching the DataContext detaches every handler from the old view model before attaching to the
 * new one, resets the 3D viewport to hidden, and then forces a native-engine sync, a source/seek
 * refresh and a graphic overlay redraw. Layer and inspector property changes are routed to the
 * narrowest refresh that covers them.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using WelvoVan.Models;
using WelvoVan.Services;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using WelvoVan.ViewModels;

namespace WelvoVan.Views
{
    public partial class PreviewView : UserControl
    {
        /// <summary>
        /// Applies one wheel step to the target clip's transform: axis "X", "Y", "Z" or "R" picks
        /// the property, delta (±1) picks direction, isFine picks a small step. It is reached both
        /// from the WPF wheel handler and from the 3D service's wheel event.
        /// </summary>
        private void HandleWheelShortcut(string axis, int delta, bool isFine)
        {
            try
            {
                // Every value written below lives on the inspector, so without one there is
                // nothing to change.
                if (viewModel?.Inspector == null) return;

                var inspector = viewModel.Inspector;
                // Target resolution order is inspector target, then timeline selection, then the
                // first unmuted 3D adjustment clip on any track; if all three are null the wheel
                // does nothing.
                var targetClip = inspector.TargetClip
                                 ?? viewModel.Timeline?.SelectedClip
                                 ?? viewModel.Timeline?.Tracks.SelectMany(t => t.Clips).FirstOrDefault(c => c.IsAdjustmentClip && c.IsSpace3D && !c.IsVideoMuted);

                if (targetClip == null) return;

                // Position moves by 20 units per notch (2 when fine) and rotation by 2 degrees
                // (0.5 when fine); e.g. a coarse notch up on X takes CameraPosX from 100 to 120,
                // clamped to CameraPosXMin..CameraPosXMax.
                double shiftStep = isFine ? 2.0 : 20.0;
                double rotationStep = isFine ? 0.5 : 2.0;

                // Adjustment clips are checked first, so a clip that is both an adjustment clip
                // and 3D moves the camera, not the 3D layer.
                if (targetClip.IsAdjustmentClip)
                {
                    if (axis == "X") inspector.CameraPosX = Math.Clamp(inspector.CameraPosX + (delta * shiftStep), inspector.CameraPosXMin, inspector.CameraPosXMax);
                    else if (axis == "Y") inspector.CameraPosY = Math.Clamp(inspector.CameraPosY + (delta * shiftStep), inspector.CameraPosYMin, inspector.CameraPosYMax);
                    else if (axis == "Z") inspector.CameraPosZ = Math.Clamp(inspector.CameraPosZ + (delta * shiftStep), inspector.CameraPosZMin, inspector.CameraPosZMax);
                    else if (axis == "R") inspector.CameraRoll = Math.Clamp(inspector.CameraRoll + (delta * rotationStep), -inspector.CameraRollRangeLimit, inspector.CameraRollRangeLimit);
                }
                else if (targetClip.IsSpace3D)
                {
                    // For 3D layers each axis is clamped to its own inspector limits, symmetric
                    // ±limit ranges except Y, which uses the depth min/max pair.
                    if (axis == "X") inspector.Space3DPosX = Math.Clamp(inspector.Space3DPosX + (delta * shiftStep), -inspector.PositionXRangeLimit, inspector.PositionXRangeLimit);
                    else if (axis == "Y") inspector.Space3DPosY = Math.Clamp(inspector.Space3DPosY + (delta * shiftStep), inspector.Space3DDepthMin, inspector.Space3DDepthMax);
                    else if (axis == "Z") inspector.Space3DPosZ = Math.Clamp(inspector.Space3DPosZ + (delta * shiftStep), -inspector.PositionYRangeLimit, inspector.PositionYRangeLimit);
                    else if (axis == "R") inspector.Space3DRotationZ = Math.Clamp(inspector.Space3DRotationZ + (delta * rotationStep), -inspector.RotationZRangeLimit, inspector.RotationZRangeLimit);
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError($"HandleWheelShortcut Error: {ex.Message}", "PreviewView.cs", ex);
            }
        }

        /// <summary>
        /// Maps modifier keys to an axis: Ctrl+Shift rotates (R), Ctrl moves X, Shift moves Z, no
        /// modifier moves Y, and Alt on top of any of these switches to fine steps.
        /// </summary>
        private void OnSpace3DContainerPreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // The gesture only applies while the 3D view is active and some clip is targeted or
            // selected; otherwise the event is left unhandled for other listeners.
            if (viewModel == null || !viewModel.IsSpace3DActive) return;
            if (viewModel.Inspector?.TargetClip == null && viewModel.Timeline?.SelectedClip == null) return;

            // Each modifier is tested by masking, so extra held keys do not stop a match;
            // Ctrl+Shift+Alt still yields a fine rotation.
            bool ctrl = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control;
            bool shift = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) == System.Windows.Input.ModifierKeys.Shift;
            bool alt = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Alt) == System.Windows.Input.ModifierKeys.Alt;

            string axis = "Y";
            if (ctrl && shift) axis = "R";
            else if (ctrl) axis = "X";
            else if (shift) axis = "Z";

            // Only the sign of the wheel delta is used, so a 120 notch and a 240 burst both count
            // as one step; a zero delta counts as -1.
            int delta = e.Delta > 0 ? 1 : -1;
            HandleWheelShortcut(axis, delta, alt);

            // Marking the event handled keeps the wheel from also scrolling or zooming the
            // surrounding preview.
            e.Handled = true;
        }

        /// <summary>
        /// Turns the periodic debug monitor on or off when the timeline debug logger changes state,
        /// which may be signalled from any thread.
        /// </summary>
        private void OnTimelineDebugActiveChanged(bool active)
        {
            // Run on UI thread to keep the heartbeat timer on its owning dispatcher.
            if (!Dispatcher.CheckAccess())
            {
                // Re-enters this method on the UI thread, where the check above then passes and
                // the start/stop runs.
                Dispatcher.BeginInvoke(() => OnTimelineDebugActiveChanged(active));
                return;
            }

            if (active) StartDebugHeartbeat();
            else StopDebugHeartbeat();
        }

        /// <summary>
        /// Each heartbeat tick logs one monitor line; if logging was turned off without a change
        /// notification the heartbeat stops itself here.
        /// </summary>
        private void OnDebugHeartbeatTick(object? sender, EventArgs e)
        {
            if (!TimelineDebugLogger.Enabled)
            {
                StopDebugHeartbeat();
                return;
            }
            TimelineDebugLogger.Log("MONITOR", BuildMonitorSnapshot());
        }

        /// <summary>
        /// Builds a single-line text snapshot of playback, pipeline and per-layer state for the
        /// debug log.
        /// </summary>
        private string BuildMonitorSnapshot()
        {
            var vm = viewModel;
            // Returns a marker instead of throwing so the heartbeat can keep logging while no view
            // model is bound.
            if (vm == null) return "vm=null";

            var sb = new System.Text.StringBuilder();
            double posSec = vm.CurrentTime.TotalSeconds;
            sb.Append("Pos=").Append(posSec.ToString("F3")).Append("s");
            sb.Append(" IsPlaying=").Append(vm.IsPlaying);
            sb.Append(" PendingScrub=").Append(vm.IsUserScrubPending);
            sb.Append(" HasActiveVisual=").Append(vm.HasActiveVisual);
            sb.Append(" NativeEngaged=").Append(vm.NativeEngineEngaged);
            sb.Append(" PipelineRunning=").Append(_nativePipeline.IsRunning);
            sb.Append(" ImageVis=").Append(_previewImage.Visibility);
            sb.Append(" CacheQHi=").Append(_isCacheQualityHigh).Append(']');

            // Polling is considered off while the target is negative, which is its -1 start value.
            if (_pollTargetSec >= 0)
            {
                sb.Append(" POLL@").Append(_pollTargetSec.ToString("F3")).Append('s');
                // Delta is target minus current position in milliseconds: target 2.500 s and
                // position 2.480 s give "Δ=20.0ms"; a negative value means playback is already
                // past the target.
                sb.Append(" Δ=").Append(((_pollTargetSec - posSec) * 1000.0).ToString("F1")).Append("ms");
                sb.Append(" elapsed=").Append(_pollStartTimeSec.ToString("F3")).Append('s');
                if (_isVideoSlipping) sb.Append(" KEEPALIVE");
            }
            else sb.Append(" POLL=off");

            // Bounded by both the buffer slot count and the layer count, so with the ten slots
            // made in the constructor at most the first ten layers are reported, and only active
            // ones are printed.
            for (int i = 0, n = Math.Min(_dualBufferLayers.Count, vm.VisualLayers.Count); i < n; i++)
            {
                var layer = vm.VisualLayers[i];
                if (layer.IsActive)
                {
                    sb.Append(" | L").Append(i);
                    sb.Append("[a=").Append(layer.IsActive);
                    sb.Append(" v=").Append(layer.IsVideo);
                    sb.Append(" A=").Append(layer.Opacity.ToString("F2"));
                    // Seek offset is printed only when it is positive, keeping zero-offset layers
                    // short in the log.
                    if (layer.VideoSeekOffset > TimeSpan.Zero) sb.Append(" seek=").Append(layer.VideoSeekOffset.TotalSeconds.ToString("F3")).Append('s');
                    sb.Append(']');
                }
            }
            return sb.ToString();
        }

        private int _presentedAtomId = -1;

        private int _frameCyclesSinceLastFrameCheck = -1;
        /// <summary>
        /// Printed by the monitor snapshot; -1 is the off value that suppresses the poll block
        /// there.
        /// </summary>
        private double _pollTargetSec = -1.0;
        /// <summary>
        /// Printed as "elapsed" alongside the poll target in the monitor snapshot.
        /// </summary>
        private double _pollStartTimeSec = -1.0;

        private System.Windows.Rect _lastGraphicLocalRect = System.Windows.Rect.Empty;
        private TimeSpan _lastGraphicPlaybackTime = TimeSpan.MinValue;
        private DateTime _lastMediaRenderTime = DateTime.MinValue;
        private DateTime _lastGraphicRenderTime = DateTime.MinValue;
        private double _lastRenderedPosSec = -1.0;

        // Dual-buffering state
        private readonly List<DualBufferSlot> _dualBufferLayers = new List<DualBufferSlot>();
        private readonly Dictionary<int, Grid> _layerMaskContainers = new Dictionary<int, Grid>();
        private readonly Dictionary<int, ContentPresenter> _layerMaskContainersCP = new Dictionary<int, ContentPresenter>();
        private readonly Dictionary<int, Grid> _layerSpaceContainers = new Dictionary<int, Grid>();

        // Native playback engine.
        private readonly NativePipeline _nativePipeline = new NativePipeline();
        /// <summary>
        /// Bound to the preview image in the constructor; native frames pulled from the pipeline
        /// are shown through it.
        /// </summary>
        private readonly NativeFramePresenter _nativePresenter = new NativeFramePresenter();

        // Preview zoom
        private double _currentPreviewZoom = 1.0;

        // Scope overlay grid
        private DateTime _lastScopeRedrawTime = DateTime.MinValue;

        private readonly HashSet<GraphicClipData> _drawnGraphicClips = [];


        /// <summary>
        /// Order matters: XAML elements must exist before the presenter binds to the preview image
        /// and before viewport mouse handlers are attached.
        /// </summary>
        public PreviewView()
        {
            InitializeComponent();
            AttachOriginalCopies();

            // Pre-create dual buffer slots.
            for (int i = 0; i < 10; i++)
            {
                // Ten slots are created up front, each tagged with its index; the debug snapshot
                // never reports more layers than this list holds.
                _dualBufferLayers.Add(new DualBufferSlot(i));
            }
            // Wire the native pipeline frame notification.
            _nativePipeline.FrameProduced += OnNativeFrameProduced;
            // The presenter is initialised before binding so the image is attached to a ready
            // presenter; any frame produced afterwards can be shown at once.
            _nativePresenter.TryInitialize();
            _nativePresenter.BindImage(_previewImage);

            AudioLevelMeter.Instance.EnsureRunning();

            // Live film grain ticker
            _filmGrainTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(42.0) };
            // The grain timer ticks every 42 ms, about 24 times a second, and runs for the whole
            // life of the control.
            _filmGrainTimer.Tick += OnFilmGrainTimerTick;
            _filmGrainTimer.Start();


            _previewViewport.PreviewMouseMove += OnPreviewViewportMouseMove;
            _previewViewport.PreviewMouseDown += OnPreviewViewportMouseDown;
            _previewViewport.PreviewMouseUp += OnPreviewViewportMouseUp;
            _previewViewport.PreviewMouseWheel += OnPreviewViewportMouseWheel;
            _previewViewport.MouseLeave += OnPreviewViewportMouseLeave;
            // Swallowing every wheel event at the scroll viewer stops the wheel from scrolling the
            // zoomed surface, leaving the wheel to the viewport and 3D handlers.
            _previewScrollViewer.PreviewMouseWheel += (s, e) => { e.Handled = true; };
            _previewViewport.LostMouseCapture += OnPreviewViewportLostMouseCapture;
            this.PreviewKeyDown += OnPreviewViewKeyDown;
            this.PreviewKeyUp += OnPreviewViewKeyUp;
            // Sizing and cache quality need real ActualWidth/ActualHeight, which only exist once
            // the control is loaded.
            this.Loaded += (s, e) =>
            {
                UpdatePreviewContainerSize();
                UpdateCanvasCacheQuality();
                // Hands the 3D service a way to start this view's 3D initialisation on demand; the
                // call below starts it now if 3D is already wanted.
                Space3DService.EnsureInitializedFunc = () => EnsureSpace3DInitializedAsync();

                if (viewModel != null)
                {
                    // Initialisation is fire-and-forget; the Task is discarded, so failures are
                    // not observed here.
                    if (viewModel.IsSpace3DActive || viewModel.Space3DViewportVisibility == Visibility.Visible)
                    {
                        _ = EnsureSpace3DInitializedAsync();
                    }
                }
            };

            // Subscribe to 3D Layer outbound events
            Space3DService.Instance.LayerGizmoTransformed += (id, px, py, pz, sx, sy, rz) =>
            {
                // Service events are raised outside the UI thread's control, so each is run
                // synchronously on the dispatcher before touching inspector or view-model state;
                // the raising thread waits until the handler finishes.
                Dispatcher.Invoke(() =>
                {
                    HandleGizmoTransformUpdate(id, px, py, pz, sx, sy, rz);
                });
            };

            // Subscribe to 3D Layer selection events
            Space3DService.Instance.LayerSelectedInViewport += (id) =>
            {
                Dispatcher.Invoke(() =>
                {
                    HandleLayerSelectedInViewport(id);
                });
            };

            Space3DService.Instance.WheelShortcutReceived += (axis, delta, isFine) =>
            {
                Dispatcher.Invoke(() =>
                {
                    HandleWheelShortcut(axis, delta, isFine);
                });
            };
            // Subscribe to 3D Camera View outbound event
            Space3DService.Instance.CameraViewTransformed += (px, py, pz, pitch, yaw, roll) =>
            {
                Dispatcher.Invoke(() =>
                {
                    HandleCameraViewUpdate(px, py, pz, pitch, yaw, roll);
                });
            };

            // Subscribe to the 3D FrameRendered event
            Space3DService.Instance.FrameRendered += (t) =>
            {
                Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // The 3D viewport is revealed only once a frame has actually rendered and
                        // only if 3D is still active, since the DataContext handler starts it
                        // collapsed at zero opacity.
                        if (viewModel != null && viewModel.IsSpace3DActive)
                        {
                            viewModel.Space3DViewportOpacity = 1.0;
                            viewModel.Space3DViewportVisibility = Visibility.Visible;
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.LogError($"OnSpace3DFrameRendered Error: {ex.Message}", "PreviewView.cs", ex);
                    }
                });
            };

            // DataContext changes drive every view-model subscription; the constructor itself does
            // not touch the view model.
            this.DataContextChanged += OnDataContextChanged;
            TimelineDebugLogger.ActiveChanged += OnTimelineDebugActiveChanged;

            // Unloading detaches the static logger handler so the static event no longer holds
            // this view, and stops the heartbeat timer.
            this.Unloaded += (s, e) =>
            {
                TimelineDebugLogger.ActiveChanged -= OnTimelineDebugActiveChanged;
                StopDebugHeartbeat();
            };

            // Start heartbeat immediately if debug is already on at construction.
            if (TimelineDebugLogger.Enabled) StartDebugHeartbeat();
        }

        /// <summary>
        /// Swaps the view model: all handlers are removed from the old one first so events from a
        /// detached view model cannot reach this view.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

            // Layer handlers are removed from the old view model's current layer list, so layers
            // it still holds stop calling back into this view.
            if (viewModel != null)
            {
                viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                viewModel.PlayRequested -= OnPlayRequested;
                viewModel.PauseRequested -= OnPauseRequested;
                viewModel.StopRequested -= OnStopRequested;
                viewModel.SeekRequested -= OnSeekRequested;
                viewModel.ScrubEnded -= OnScrubEnded;
                viewModel.LayersUpdated -= OnLayersUpdated;
                viewModel.RequestMaskOverlayUpdate -= RenderMaskOverlay;
                if (viewModel.Inspector != null)
                    viewModel.Inspector.PropertyChanged -= OnInspectorPropertyChanged;
                UnsubscribeTimelineDragEvents(viewModel.Timeline);
                UnsubscribeLayerEvents(viewModel);
            }

            // A DataContext of another type leaves viewModel null, and every handler in this view
            // then returns early.
            viewModel = DataContext as PreviewViewModel;

            if (viewModel != null)
            {
                // Each new view model starts with 3D off and the 3D viewport hidden; it is shown
                // again by the FrameRendered handler.
                viewModel.IsSpace3DActive = false;
                viewModel.Space3DViewMode = "Visual";
                viewModel.Space3DViewportOpacity = 0.0;
                viewModel.Space3DViewportVisibility = Visibility.Collapsed;
                viewModel.PropertyChanged += OnViewModelPropertyChanged;
                viewModel.PlayRequested += OnPlayRequested;
                viewModel.PauseRequested += OnPauseRequested;
                viewModel.StopRequested += OnStopRequested;
                viewModel.SeekRequested += OnSeekRequested;
                viewModel.ScrubEnded += OnScrubEnded;
                viewModel.LayersUpdated += OnLayersUpdated;
                viewModel.RequestMaskOverlayUpdate += RenderMaskOverlay;
                if (viewModel.Inspector != null)
                {
                    // Removing before adding keeps the inspector handler attached exactly once
                    // even if it was already present.
                    viewModel.Inspector.PropertyChanged -= OnInspectorPropertyChanged;
                    viewModel.Inspector.PropertyChanged += OnInspectorPropertyChanged;
                }
                // Re-wire the timeline drag events from scratch.
                SubscribeTimelineDragEvents(viewModel.Timeline);
                // After rewiring, the engine sync, source/seek refresh and overlay render bring
                // the preview in line with the new view model straight away.
                ResubscribeLayerEvents();
                this.SyncNativeEngine();
                HandleSourceOrSeekChanged();
                // Render any graphic/blendmode clips
                UpdateGraphicOverlay();
            }
        }


        /// <summary>
        /// Viewport resizes re-run the zoom fit, since the surface size is derived from the
        /// viewport size.
        /// </summary>
        private void OnPreviewViewportSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdatePreviewContainerSize();
        }
        /// <summary>
        /// Refreshes the preview container size, the graphic overlay and the layer event hooks.
        /// </summary>
        public void RefreshLayerVisuals()
        {
            // Without a view model there is no zoom factor or layer list to apply.
            if (viewModel == null) return;

            // Re-apply container size in case preview geometry changed.
            UpdatePreviewContainerSize();

            // Re-render graphic overlay for foreground graphic clips.
            UpdateGraphicOverlay();

            // Re-bind N-layer event hooks in case effect layers changed.
            ResubscribeLayerEvents();
        }

        /// <summary>
        /// Resizes the preview container to fit within available space.
        /// </summary>
        private void UpdatePreviewContainerSize()
        {
            // Layout elements may not exist yet; with a view model present this re-applies the
            // current zoom so the surface matches the new viewport.
            if (viewModel == null || _previewViewport == null || _previewSurface == null || _previewViewbox == null) return;
            // Re-fit the current zoom factor to the viewport.
            ApplyPreviewZoom(viewModel.PreviewZoom);
        }

        /// <summary>
        /// Resizes the preview surface to viewport size times zoom and scrolls so the point at the
        /// centre before zooming stays at the centre after.
        /// </summary>
        private void ApplyPreviewZoom(double newZoom)
        {
            if (_previewScrollViewer == null || _previewViewport == null || _previewSurface == null || _previewViewbox == null) return;

            double vpWidth = _previewViewport.ActualWidth;
            double vpHeight = _previewViewport.ActualHeight;
            // A viewport not yet measured has zero size; zooming then would produce a zero
            // surface, so the call is skipped.
            if (vpWidth <= 0 || vpHeight <= 0) return;

            // Use actual viewport dimensions if available.
            double scrollViewerWidth = _previewScrollViewer.ViewportWidth > 0 ? _previewScrollViewer.ViewportWidth : vpWidth;
            // The scroll viewer's viewport excludes scroll bars; before layout it reports zero, so
            // the raw viewport size is used instead.
            double scrollViewerHeight = _previewScrollViewer.ViewportHeight > 0 ? _previewScrollViewer.ViewportHeight : vpHeight;

            // Capture Surface-relative center ratio BEFORE the zoom is applied and the surface is resized.
            double currentSurfaceWidth = _previewSurface.ActualWidth > 0 ? _previewSurface.ActualWidth : vpWidth * _currentPreviewZoom;
            double currentSurfaceHeight = _previewSurface.ActualHeight > 0 ? _previewSurface.ActualHeight : vpHeight * _currentPreviewZoom;

            // Centre ratios default to the middle of the surface; they are measured from the
            // scroll position only when the current zoom exceeds 1.
            double centerX = 0.5;
            double centerY = 0.5;
            // Example: viewport 800x450 at zoom 2 gives a 1600x900 surface; with offsets 400,225
            // the view centre is 800,450, so both ratios are 0.5.
            if (_currentPreviewZoom > 1.001 && currentSurfaceWidth > 0 && currentSurfaceHeight > 0)
            {
                // Calculate the center coordinate relative to the surface size
                double viewportCenterX = _previewScrollViewer.HorizontalOffset + (scrollViewerWidth / 2.0);
                double viewportCenterY = _previewScrollViewer.VerticalOffset + (scrollViewerHeight / 2.0);

                centerX = Math.Clamp(viewportCenterX / currentSurfaceWidth, 0.0, 1.0);
                centerY = Math.Clamp(viewportCenterY / currentSurfaceHeight, 0.0, 1.0);
            }

            // Stored before resizing so the next call measures the centre against this zoom.
            _currentPreviewZoom = newZoom;
            double scale = newZoom;

            // Continuing the example, zoom 3 makes the surface 2400x1350; the viewbox matches it
            // and its Uniform stretch keeps the content's aspect ratio.
            double surfaceW = vpWidth * scale;
            double surfaceH = vpHeight * scale;

            // Set both Width and Height explicitly to surfaceW/surfaceH.
            _previewSurface.Width = surfaceW;
            _previewSurface.Height = surfaceH;
            _previewSurface.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            _previewSurface.VerticalAlignment = System.Windows.VerticalAlignment.Center;

            // Ensure the viewbox fills the surface with Uniform stretch and Center alignment.
            _previewViewbox.Width = surfaceW;
            _previewViewbox.Height = surfaceH;
            _previewViewbox.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            _previewViewbox.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            _previewViewbox.Stretch = Stretch.Uniform;

            UpdateCanvasCacheQuality();

            // At zoom 1 or below (with a small tolerance for rounding) the surface fits the
            // viewport, so scrolling simply resets to the origin.
            if (newZoom <= 1.001)
            {
                _previewScrollViewer.ScrollToHorizontalOffset(0);
                _previewScrollViewer.ScrollToVerticalOffset(0);
                return;
            }

            // Compute scroll offsets to center the previously focused relative coordinate.
            double targetCenterX = centerX * surfaceW;
            double targetCenterY = centerY * surfaceH;

            // Continuing the example, the new centre 1200,675 minus half the 800x450 viewport
            // gives offsets 800,450, so the same point stays centred.
            double offsetX = targetCenterX - (scrollViewerWidth / 2.0);
            double offsetY = targetCenterY - (scrollViewerHeight / 2.0);

            // Ensure boundaries are clamped safely to prevent black void drifting.
            offsetX = Math.Max(0, offsetX);
            offsetY = Math.Max(0, offsetY);

            // Scroll extents still reflect the old surface size here, so these offsets can be cut
            // short; the deferred pass below re-applies them.
            _previewScrollViewer.ScrollToHorizontalOffset(offsetX);
            _previewScrollViewer.ScrollToVerticalOffset(offsetY);

            // Ensure scroll offsets are strictly clamped to maximum scrollable bounds once laid out.
            _ = _previewScrollViewer.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Runs at Loaded priority, after layout has applied the new surface size, so the
                // extents are current and offsets are clamped to the real scrollable range.
                double maxScrollX = Math.Max(0, _previewScrollViewer.ExtentWidth - _previewScrollViewer.ViewportWidth);
                double maxScrollY = Math.Max(0, _previewScrollViewer.ExtentHeight - _previewScrollViewer.ViewportHeight);

                double clampedOffsetX = Math.Clamp(offsetX, 0, maxScrollX);
                double clampedOffsetY = Math.Clamp(offsetY, 0, maxScrollY);

                _previewScrollViewer.ScrollToHorizontalOffset(clampedOffsetX);
                _previewScrollViewer.ScrollToVerticalOffset(clampedOffsetY);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Scrolls to the middle of the scrollable range; when content fits the viewport the range
        /// is zero or negative and both offsets become 0.
        /// </summary>
        public void CenterPreviewScroll()
        {
            if (_previewScrollViewer == null)
                return;
            // Example: extent 2400 and viewport 800 give a horizontal offset of (2400 - 800) / 2 =
            // 800.
            _previewScrollViewer.ScrollToHorizontalOffset(Math.Max(0, (_previewScrollViewer.ExtentWidth - _previewScrollViewer.ViewportWidth) / 2.0));
            _previewScrollViewer.ScrollToVerticalOffset(Math.Max(0, (_previewScrollViewer.ExtentHeight - _previewScrollViewer.ViewportHeight) / 2.0));
        }

        // Resolves WPF Stretch from PreviewScaleMode.
        private Stretch ResolvePreviewStretch()
        {
            // With no view model the default Uniform stretch is used, and any scale mode not
            // listed below also maps to Uniform.
            if (viewModel == null) return Stretch.Uniform;
            return viewModel.PreviewScaleMode switch
            {
                WelvoVan.Models.PreviewScaleMode.Fill => Stretch.UniformToFill,
                WelvoVan.Models.PreviewScaleMode.Stretch => Stretch.Fill,
                WelvoVan.Models.PreviewScaleMode.ActualSize => Stretch.None,
                _ => Stretch.Uniform,
            };
        }


        /// <summary>
        /// Removes then re-adds the layer handler on every current layer, so calling this
        /// repeatedly never attaches it twice to the same layer.
        /// </summary>
        private void ResubscribeLayerEvents()
        {
            if (viewModel == null) return;

            // Unsubscribe from any layers we may already hold.
            UnsubscribeLayerEvents(viewModel);

            // Subscribe to every layer's PropertyChanged.
            foreach (var layer in viewModel.VisualLayers)
            {
                layer.PropertyChanged += OnLayerPropertyChanged;
            }
        }

        /// <summary>
        /// Takes the view model explicitly so the old view model's layers can be detached during a
        /// DataContext swap.
        /// </summary>
        private void UnsubscribeLayerEvents(PreviewViewModel vm)
        {
            foreach (var layer in vm.VisualLayers)
            {
                layer.PropertyChanged -= OnLayerPropertyChanged;
            }
        }

        /// <summary>
        /// After a batch layer rebuild the overlay is redrawn; with the native engine engaged the
        /// frame comes from the pipeline, otherwise the source/seek path refreshes the preview.
        /// </summary>
        private void OnLayersUpdated()
        {
            if (viewModel == null) return;
            UpdateGraphicOverlay();
            if (viewModel.NativeEngineEngaged)
            {
                // Pull exactly one frame from the pipeline while scrubbing.
                if (viewModel.IsUserScrubPending && !viewModel.IsPlaying)
                {
                    // Pulls exactly one frame for the current time only while paused and
                    // scrubbing; during playback this handler leaves frame delivery alone.
                    var scrubSurface = _nativePipeline.TryPullFrame(viewModel.CurrentTime.TotalSeconds, isScrubbing: true);
                    if (scrubSurface != null)
                    {
                        _nativePresenter.PresentFrame(scrubSurface);
                        // The frame is handed back to the pipeline right after it is presented.
                        _nativePipeline.ReleaseFrame(scrubSurface);

                        // Ensure image presenter layer is visible if it was waiting for first scrub frame
                        if (_previewImage.Visibility != Visibility.Visible) _previewImage.Visibility = Visibility.Visible;
                    }
                }
            }
            else
            {
                HandleSourceOrSeekChanged();
            }
        }

        /// <summary>
        /// Routes each layer property change to the smallest refresh that covers it: overlay only,
        /// a source/seek refresh, blend-mode re-application, or overlay plus a refresh when paused.
        /// </summary>
        private void OnLayerPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Suppress per-property redraw churn while a batched rebuild is in flight.
            if (viewModel?.IsUpdatingLayers == true) return;

            // Visibility-type changes only affect which graphics are drawn, so the overlay redraw
            // alone covers them.
            if (e.PropertyName == nameof(PreviewVisualLayer.IsActive) ||
                e.PropertyName == nameof(PreviewVisualLayer.IsForegroundGraphic))
            {
                UpdateGraphicOverlay();
                return;
            }

            // Source-identity changes require a fresh decode and pipeline rebind on those boundaries only.
            if (e.PropertyName == nameof(PreviewVisualLayer.SourceClipId) ||
                e.PropertyName == nameof(PreviewVisualLayer.SourceTimelineClipStart) ||
                e.PropertyName == nameof(PreviewVisualLayer.PlaybackRate) ||
                e.PropertyName == nameof(PreviewVisualLayer.IsReversePlayback) ||
                e.PropertyName == nameof(PreviewVisualLayer.ReverseEngineMode))
            {
                // A new source clip may change which graphic belongs to the layer, so the overlay
                // is redrawn too before the source/seek refresh.
                if (e.PropertyName == nameof(PreviewVisualLayer.SourceClipId))
                {
                    UpdateGraphicOverlay();
                }
                HandleSourceOrSeekChanged();
                return;
            }

            // Blend mode changes re-apply the blend modes up to this layer.
            if (e.PropertyName == nameof(PreviewVisualLayer.BlendMode) ||
                e.PropertyName == nameof(PreviewVisualLayer.SourceClipId))
            {
                // Blend modes are re-applied from layer 0 up to the changed layer; for LayerIndex
                // 2 layers 0, 1 and 2 are updated.
                if (sender is PreviewVisualLayer previewLayer)
                {
                    int idx = previewLayer.LayerIndex;
                    UpdateBlendMode(idx);
                    for (int i = 0; i <= idx; i++)
                    {
                        UpdateBlendMode(i);
                    }
                }
            }
            else
            {
                // Re-render overlay and update graph so property slider changes are reflected immediately.
                UpdateGraphicOverlay();

                // During playback only the overlay is refreshed here; when paused the preview
                // frame is also rebuilt so slider edits show at once.
                if (viewModel?.IsPlaying != true)
                {
                    HandleSourceOrSeekChanged();
                }
            }
        }

        /// <summary>
        /// Only transform and text properties of the inspector affect the text bounding box; every
        /// other property change is ignored.
        /// </summary>
        private void OnInspectorPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(InspectorViewModel.ActiveTransformPosX) || 
                e.PropertyName == nameof(InspectorViewModel.ActiveTransformPosY) || 
                e.PropertyName == nameof(InspectorViewModel.ActiveTransformScale) || 
                e.PropertyName == nameof(InspectorViewModel.ActiveTransformRotation) || 
                e.PropertyName == nameof(InspectorViewModel.IsTextClipSelected) ||
                e.PropertyName == nameof(InspectorViewModel.ActiveTextContent))
            {
                // Deferred to Loaded priority so the bounding box is measured after the layout
                // pass that these property changes trigger.
                Dispatcher.InvokeAsync(UpdateTextTransformBoundingBox, System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }




    }
}
