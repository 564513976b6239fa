/*
 * Drives the preview surface from view-model changes, sending playback, seek, scrub, layer and
 * canvas changes either to a native frame pipeline or to the WPF slot path.
 * OnViewModelPropertyChanged is the entry point: play and pause go to their handlers, time changes
 * become seeks or targets, and engine, quality or size changes go through SyncNativeEngine, which
 * starts, updates in place or tears down the pipeline. While the pipeline runs, OnNativeRender is
 * hooked to CompositionTarget.Rendering and pulls, presents and then releases a frame on each
 * render pass. Fields such as _updatingSlots, _scrubActive, _nativeFrameHeld and
 * _lastGoodNativeSeconds carry state between these handlers.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelvoVan.Media;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Media.Wpf;
using WelvoVan.ViewModels;

namespace WelvoVan.Views
{
    public partial class PreviewView : UserControl
    {
        /// <summary>
        /// Dispatches on the changed property name; names not listed below cause no action. The
        /// early null return covers every case, so the later null checks inside cases always pass.
        /// </summary>
        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_viewModel == null)
                return;

            switch (e.PropertyName)
            {
                // Each change of the flag leads to exactly one of the two handlers, chosen by its
                // new value.
                case nameof(PreviewViewModel.IsPlaying):
                    if (_viewModel.IsPlaying)
                        OnPlayRequested();
                    else
                        OnPauseRequested();
                    break;

                case nameof(PreviewViewModel.HasActiveVisual):
                    if (TimelineDebugLogger.Enabled)
                    {
                        TimelineDebugLogger.Log(
                            "PreviewView",
                            $"{e.PropertyName} " +
                            $"hasActiveVisual={_viewModel.HasActiveVisual} " +
                            $"time={_viewModel.CurrentTime.TotalSeconds:F3} " +
                            $"isPlaying={_viewModel.IsPlaying} " +
                            $"scrubPending={_viewModel.IsUserScrubPending} " +
                            $"nativeEngine={_viewModel.NativeEngineEngaged}");
                    }

                    // With no active visual the preview is cleared and nothing else runs for this
                    // change.
                    if (!_viewModel.HasActiveVisual)
                    {
                        ClearVisualPreviewToBlack("propertyChangedNoVisual");
                        break;
                    }

                    // While a user scrub is pending, the slot reload is skipped; the CurrentTime
                    // case drives updates during a scrub.
                    if (_viewModel.IsUserScrubPending)
                        break;

                    HandleSourceOrSeekChanged();
                    break;

                case nameof(PreviewViewModel.CurrentTime):
                    // The animated overlay is refreshed before any other check, so it also updates
                    // when the visual is about to be cleared to black.
                    if (HasAnyAnimatedGraphic())
                        UpdateGraphicOverlay(true);

                    if (_viewModel != null && !_viewModel.HasActiveVisual)
                    {
                        ClearVisualPreviewToBlack("propertyChangedNoVisual");
                        break;
                    }

                    // When paused on the native engine, the time is stored as the last good
                    // position, then sent as a scrub target (seek flag true) while a scrub is
                    // pending, or as an exact seek otherwise. When paused without the native
                    // engine, the slot path reloads instead.
                    if (_viewModel != null && !_viewModel.IsPlaying)
                    {
                        if (_viewModel.NativeEngineEngaged)
                        {
                            _lastGoodNativeSeconds = _viewModel.CurrentTime.TotalSeconds;
                            if (_viewModel.IsUserScrubPending)
                                _nativePipeline.SubmitTarget(_viewModel.CurrentTime.TotalSeconds, true);
                            else
                                _nativePipeline.SubmitSeek(_viewModel.CurrentTime.TotalSeconds);
                            break;
                        }

                        HandleSourceOrSeekChanged();
                        break;
                    }

                    // During playback only the native engine receives the time, as a target whose
                    // seek flag mirrors the scrub state; playback without the native engine does
                    // nothing here.
                    if (_viewModel != null && _viewModel.IsPlaying && _viewModel.NativeEngineEngaged)
                        _nativePipeline.SubmitTarget(_viewModel.CurrentTime.TotalSeconds, _viewModel.IsUserScrubPending);
                    break;

                case nameof(PreviewViewModel.SourcePath):
                case nameof(PreviewViewModel.AudioSourcePath):
                case nameof(PreviewViewModel.AudioCurrentTime):
                    HandleAudioSourceOrSeekChanged();
                    break;

                case nameof(PreviewViewModel.Volume):
                case nameof(PreviewViewModel.IsMuted):
                    UpdateVolume();
                    break;

                // The layer collection was replaced, so layer events are moved to the new layers
                // before the overlay is rebuilt without animation and the slots are reloaded.
                case nameof(PreviewViewModel.VisualLayers):
                    ResubscribeLayerEvents();
                    UpdateGraphicOverlay(false);
                    HandleSourceOrSeekChanged();
                    break;

                case nameof(PreviewViewModel.IsSpace3DActive):
                    // The returned task is discarded, so this handler does not wait for
                    // initialization to finish.
                    if (_viewModel.IsSpace3DActive)
                        _ = EnsureSpace3DInitializedAsync();
                    break;

                case nameof(PreviewViewModel.Space3DViewportVisibility):
                    // Becoming visible also triggers initialization, separately from the
                    // IsSpace3DActive flag.
                    if (_viewModel.Space3DViewportVisibility == Visibility.Visible)
                        _ = EnsureSpace3DInitializedAsync();
                    break;

                case nameof(PreviewViewModel.Timeline):
                    // Detaches from whichever timeline is currently tracked before attaching to
                    // the new one, so only one timeline is observed at a time.
                    UnsubscribeTimelineDragEvents(null);
                    SubscribeTimelineDragEvents(_viewModel.Timeline);
                    break;

                case nameof(PreviewViewModel.NativeEngineEngaged):
                case nameof(PreviewViewModel.NativeEngineAvailable):
                case nameof(PreviewViewModel.NativeSegments):
                case nameof(PreviewViewModel.PreviewQuality):
                    // The pipeline is resynced first so the cache scale below reads the new
                    // engaged state; the resolution label is Original only for that mode and
                    // Optimized for every other value.
                    SyncNativeEngine();
                    UpdateCanvasCacheQuality();
                    PreviewTelemetry.Instance.UpdatePlaybackResolution(
                        _viewModel?.PreviewQuality == PreviewQualityMode.Original ? "Original" : "Optimized");
                    break;

                case nameof(PreviewViewModel.PreviewZoom):
                    ApplyPreviewZoom(_viewModel.PreviewZoom);
                    break;

                case nameof(PreviewViewModel.CanvasWidth):
                case nameof(PreviewViewModel.CanvasHeight):
                    // The container is resized before the resync, which compares the pipeline's
                    // render size against the view model's and restarts it on a mismatch.
                    UpdatePreviewContainerSize();
                    SyncNativeEngine();
                    break;

                case nameof(PreviewViewModel.Space3DCameraMaskText):
                    RenderMaskOverlay();
                    break;
            }
        }

        /// <summary>
        /// In Optimized mode with the native engine engaged, the grid is cached as a bitmap at the
        /// ratio of render height to full canvas height, clamped to 0.1..1.0. Example:
        /// RenderCanvasHeight 540 over CanvasHeight 1080 gives RenderAtScale 0.5; 54 over 1080
        /// gives 0.05, which is raised to 0.1. The CanvasHeight &gt; 0 check keeps the division
        /// from running on a zero height. Original mode removes the cache and uses Fant scaling.
        /// </summary>
        private void UpdateCanvasCacheQuality()
        {
            if (_viewModel == null || CanvasGrid == null) return;
            if (_viewModel.PreviewQuality == PreviewQualityMode.Optimized)
            {
                if (_viewModel.NativeEngineEngaged && _viewModel.CanvasHeight > 0)
                {
                    double scale = Math.Clamp((double)_viewModel.RenderCanvasHeight / _viewModel.CanvasHeight, 0.1, 1.0);
                    CanvasGrid.CacheMode = new System.Windows.Media.BitmapCache
                    {
                        RenderAtScale = scale,
                        EnableClearType = false,
                        SnapsToDevicePixels = false
                    };
                }
                else
                {
                    CanvasGrid.CacheMode = null;
                }
                // Low-quality scaling applies in Optimized mode whether or not a bitmap cache was
                // set.
                RenderOptions.SetBitmapScalingMode(CanvasGrid, BitmapScalingMode.LowQuality);
                return;
            }
            CanvasGrid.CacheMode = null;
            RenderOptions.SetBitmapScalingMode(CanvasGrid, BitmapScalingMode.Fant);
        }

        /// <summary>
        /// Delegates to EnsureVisualSlots with the current layer count.
        /// </summary>
        private void UpdateVolume()
        {
            if (_viewModel == null)
                return;

            EnsureVisualSlots(_viewModel.VisualLayers.Count);
        }

        /// <summary>
        /// The _updatingSlots flag makes nested calls return at once while an update is in
        /// progress, for example if slot changes raise notifications that lead back here. The
        /// finally block resets it on every exit, including the early no-visual return.
        /// </summary>
        private void HandleSourceOrSeekChanged()
        {
            if (_viewModel == null || _updatingSlots)
                return;

            if (TimelineDebugLogger.Enabled)
            {
                TimelineDebugLogger.Log(
                    "Preview",
                    $"HandleSourceOrSeekChanged time={_viewModel.CurrentTime.TotalSeconds:F3} " +
                    $"isPlaying={_viewModel.IsPlaying} scrubPending={_viewModel.IsUserScrubPending} " +
                    $"hasActiveVisual={_viewModel.HasActiveVisual} nativeEngine={_viewModel.NativeEngineEngaged} " +
                    $"layers={_viewModel.VisualLayers.Count}");
            }

            _updatingSlots = true;
            try
            {
                if (!_viewModel.HasActiveVisual)
                {
                    ClearVisualPreviewToBlack("handleSourceOrSeekNoVisual");
                    return;
                }

                // Records the scrub state for the next OnNativeRender, which reads it once to
                // allow a stale frame and then clears it.
                _scrubActive = _viewModel.IsUserScrubPending;

                EnsureVisualSlots(_viewModel.VisualLayers.Count);

                if (_viewModel.NativeEngineEngaged)
                {
                    // Sends the current time to the pipeline first; when paused, a frame is then
                    // pulled at once so the seek shows without waiting for the next render pass.
                    HandleNativeSlot0Tick();

                    if (!_viewModel.IsPlaying)
                    {
                        FrameSurface? synced = _nativePipeline.TryPullFrame(_viewModel.CurrentTime.TotalSeconds);
                        if (synced != null)
                        {
                            // The frame is handed back to the pipeline right after presenting;
                            // every pulled frame in this class is released this way.
                            _framePresenter.PresentFrame(synced);
                            _nativePipeline.ReleaseFrame(synced);
                            if (CanvasImage.Visibility != Visibility.Visible)
                                CanvasImage.Visibility = Visibility.Visible;
                        }
                    }
                }

                if (TimelineDebugLogger.Enabled)
                {
                    TimelineDebugLogger.LogThrottled(
                        "Preview",
                        "handleSourceOrSeek.done",
                        80,
                        () => $"HandleSourceOrSeekChanged done");
                }
            }
            finally
            {
                _updatingSlots = false;
            }
        }

        private void OnPlayRequested()
        {
            // Clears the stored paused position and any frame hold before playback begins;
            // ReleaseNativeFrameHold does nothing while the native engine is engaged.
            _lastGoodNativeSeconds = -1.0;
            ReleaseNativeFrameHold();
            UpdateCanvasCacheQuality();
            if (_viewModel == null)
                return;

            // The cache quality is updated before the null check, so it runs even without a view
            // model.
            _playStartUtc = DateTime.UtcNow;

            if (_viewModel.NativeEngineEngaged)
            {
                // The pipeline is switched to playing before the start time is submitted as a
                // non-seek target.
                _nativePipeline.SetPlaying(true);
                _nativePipeline.SubmitTarget(_viewModel.CurrentTime.TotalSeconds, isSeekOrScrub: false);
            }

            // Slots are ensured for every layer on both the native and the WPF path.
            EnsureVisualSlots(_viewModel.VisualLayers.Count);
        }

        /// <summary>
        /// Resets both time sentinels; the pipeline is told to stop playing only when the native
        /// engine is engaged.
        /// </summary>
        private void OnPauseRequested()
        {
            _playStartUtc = DateTime.MinValue;
            if (_viewModel != null && _viewModel.NativeEngineEngaged)
                _nativePipeline.SetPlaying(false);
            _lastSentTime = TimeSpan.MinValue;
        }

        private void OnStopRequested()
        {
            // On the native path the image stays visible while the pipeline seeks to zero; on the
            // WPF path the image is hidden and the presenter cleared.
            if (_viewModel != null && _viewModel.NativeEngineEngaged)
            {
                _nativePipeline.SetPlaying(false);
                _nativePipeline.SubmitSeek(0);
            }
            else
            {
                CanvasImage.Visibility = Visibility.Collapsed;
                _framePresenter.Clear();
            }
            _lastSentTime = TimeSpan.MinValue;
        }

        private void HandleAudioSourceOrSeekChanged()
        {
        }

        /// <summary>
        /// The seek is handled first (cleared to black or sent to the pipeline), then slots and
        /// audio reload. IsUserScrubPending is cleared last, so HandleSourceOrSeekChanged still
        /// sees the scrub state when it sets _scrubActive.
        /// </summary>
        private void OnSeekRequested(TimeSpan time)
        {
            if (_viewModel != null && !_viewModel.HasActiveVisual)
            {
                ClearVisualPreviewToBlack("seekRequestedNoVisual");
            }
            else if (_viewModel != null && _viewModel.NativeEngineEngaged)
            {
                _nativePipeline.SubmitSeek(time.TotalSeconds);
            }

            HandleSourceOrSeekChanged();
            HandleAudioSourceOrSeekChanged();
            if (_viewModel != null)
                _viewModel.IsUserScrubPending = false;
        }

        /// <summary>
        /// Decides which surface is shown: with Space3D active the native surface is torn down and
        /// hidden; with the engine not engaged it is torn down; when engaged with segments, the
        /// running pipeline is either updated in place or restarted. Engaged with a null or empty
        /// segment list falls through to teardown at the end.
        /// </summary>
        private void SyncNativeEngine()
        {
            if (_viewModel == null) return;

            if (TimelineDebugLogger.Enabled)
            {
                TimelineDebugLogger.LogChanged(
                    "Preview", "syncDecision",
                    $"nativeEngine={_viewModel.NativeEngineEngaged} space3d={_viewModel.IsSpace3DActive} segs={_viewModel.NativeSegments?.Count ?? 0} nativeRunning={_nativePipeline.IsRunning}",
                    500,
                    () => $"SyncNativeEngine decision: time={_viewModel.CurrentTime.TotalSeconds:F3} engineFlag={_viewModel.NativeEngineEngaged} " +
                           $"segs={_viewModel.NativeSegments?.Count ?? 0} nativeRunning={_nativePipeline.IsRunning} " +
                           $"_useNativeEngineCanvas={_viewModel.UseNativeEngine} _nativeEngineAvailable={_viewModel.NativeEngineAvailable} " +
                           $"is3D={_viewModel.IsSpace3DActive}");
            }

            if (_viewModel.IsSpace3DActive)
            {
                // Space3D and native engine are mutually exclusive surfaces.
                if (_nativePipeline.IsRunning || CanvasImage.Visibility == Visibility.Visible)
                    DisengageNative();

                // Hidden unconditionally, even when DisengageNative returned early because nothing
                // was running or visible.
                CanvasImage.Visibility = Visibility.Collapsed;
                return;
            }

            if (!_viewModel.NativeEngineEngaged)
            {
                if (_nativePipeline.IsRunning || CanvasImage.Visibility == Visibility.Visible)
                    DisengageNative();

                // DisengageNative already ends a frame hold when it runs; the image is hidden here
                // only when no hold remains.
                if (!_nativeFrameHeld)
                {
                    CanvasImage.Visibility = Visibility.Collapsed;
                    _framePresenter.Clear();
                }
                return;
            }

            if (_viewModel.NativeEngineEngaged)
            {
                var segs = _viewModel.NativeSegments;
                if (segs != null && segs.Count > 0)
                {
                    int canvasWidth = _viewModel.RenderCanvasWidth;
                    int canvasHeight = _viewModel.RenderCanvasHeight;
                    int fullW = _viewModel.CanvasWidth;
                    int fullH = _viewModel.CanvasHeight;

                    // Fast path: a running pipeline at the same render size and frame rate that
                    // accepts the new segment properties is kept instead of restarted.
                    // TryUpdateVisualProperties runs last, so it is only called once the size and
                    // rate checks have passed.
                    if (_nativePipeline.IsRunning &&
                        _nativePipeline.RenderWidth == canvasWidth &&
                        _nativePipeline.RenderHeight == canvasHeight &&
                        _nativePipeline.MatchesProjectFps(_viewModel.ProjectFps) &&
                        _nativePipeline.TryUpdateVisualProperties(segs, out bool transformChanged))
                    {
                        _framePresenter.InvalidateCache();
                        RenderOptions.SetBitmapScalingMode(CanvasImage,
                            _viewModel.PreviewQuality == PreviewQualityMode.Original
                                ? BitmapScalingMode.Fant
                                : BitmapScalingMode.LowQuality);
                        PreviewTelemetry.Instance.PlaybackResolution =
                            _viewModel.PreviewQuality == PreviewQualityMode.Original ? "Original" : "Optimized";
                        // While paused and no clip drag is in progress, a transform change needs
                        // an exact re-seek, while other property changes only request a lighter
                        // refresh at the same time. During playback or a drag nothing is
                        // resubmitted here; the drag-end handler re-seeks later.
                        if (!_viewModel.IsPlaying &&
                            _viewModel.Timeline?.IsClipDragInProgress != true)
                        {
                            if (transformChanged)
                                _nativePipeline.SubmitSeek(_viewModel.CurrentTime.TotalSeconds);
                            else
                                _nativePipeline.RequestVisualRefresh(_viewModel.CurrentTime.TotalSeconds);
                        }
                        return;
                    }

                    // Reached when no pipeline is running or the fast path was refused; the
                    // pipeline starts at the current time with both render size and full canvas
                    // size.
                    _nativePipeline.Start(segs,
                        _viewModel.CurrentTime.TotalSeconds,
                        canvasWidth, canvasHeight, fullW, fullH,
                        _viewModel.ProjectFps);

                    _nativePipeline.SetPlaying(_viewModel.IsPlaying);

                    // If Start leaves the pipeline stopped while the engine was marked available,
                    // the engine is marked unavailable and disengaged so the WPF path takes over.
                    if (!_nativePipeline.IsRunning &&
                        _viewModel.NativeEngineAvailable)
                    {
                        AppLogger.LogError("Native engine failed to start; using WPF pipeline.",
                            "Preview", null);
                        _viewModel.NativeEngineAvailable = false;
                        _viewModel.NativeEngineEngaged = false;
                    }

                    if (_nativePipeline.IsRunning)
                    {
                        // A fresh start ends any frame hold by clearing the flag and advancing the
                        // hold token, and invalidates the presenter cache before the render loop
                        // is hooked.
                        _nativeFrameHeld = false;
                        _nativeFrameHoldToken++;
                        _framePresenter.InvalidateCache();
                        RenderOptions.SetBitmapScalingMode(CanvasImage,
                            _viewModel.PreviewQuality == PreviewQualityMode.Original
                                ? BitmapScalingMode.Fant
                                : BitmapScalingMode.LowQuality);
                        PreviewTelemetry.Instance.PlaybackResolution =
                            _viewModel.PreviewQuality == PreviewQualityMode.Original ? "Original" : "Optimized";
                        StartNativeRenderLoop();

                        // The image is shown at once only if the presenter already has a bitmap;
                        // otherwise the paused pull below or the render loop makes it visible.
                        if (_framePresenter.PresentBitmap != null && _viewModel.HasActiveVisual)
                            CanvasImage.Visibility = Visibility.Visible;
                        else if (!_viewModel.HasActiveVisual)
                            ClearVisualPreviewToBlack("syncNativeNoVisual");

                        // When paused, an exact seek and an immediate pull show the frame at the
                        // current time without waiting for a render pass.
                        if (!_viewModel.IsPlaying)
                        {
                            if (!_viewModel.HasActiveVisual)
                            {
                                ClearVisualPreviewToBlack("syncNativeNoVisual");
                            }
                            else
                            {
                                _nativePipeline.SubmitSeek(_viewModel.CurrentTime.TotalSeconds);
                                var synced = _nativePipeline.TryPullFrame(_viewModel.CurrentTime.TotalSeconds);
                                if (synced != null)
                                {
                                    _framePresenter.PresentFrame(synced);
                                    _nativePipeline.ReleaseFrame(synced);
                                    CanvasImage.Visibility = Visibility.Visible;
                                }
                            }
                        }
                        else if (_viewModel.HasActiveVisual)
                        {
                            CanvasImage.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            _framePresenter.Clear();
                            CanvasImage.Visibility = Visibility.Collapsed;
                        }
                    }
                    else
                    {
                        // Reached when Start did not leave the pipeline running; clearing the flag
                        // keeps later calls on the WPF path.
                        _viewModel.NativeEngineEngaged = false;
                        if (_nativePipeline.IsRunning || CanvasImage.Visibility == Visibility.Visible)
                            DisengageNative();
                    }

                    UpdateCanvasCacheQuality();
                    return;
                }
            }

            // Reached only when engaged with a null or empty segment list.
            if (_nativePipeline.IsRunning || CanvasImage.Visibility == Visibility.Visible)
                DisengageNative();

            UpdateCanvasCacheQuality();
        }

        /// <summary>
        /// Does nothing when the pipeline is stopped and the image is not visible. The render
        /// handler is removed before the pipeline stops, so no pulls happen against a stopped
        /// pipeline, and the frame hold is released last.
        /// </summary>
        private void DisengageNative()
        {
            if (!_nativePipeline.IsRunning && CanvasImage.Visibility != Visibility.Visible)
                return;
            StopNativeRenderLoop();
            _nativePipeline.Stop();
            ReleaseNativeFrameHold();
        }

        /// <summary>
        /// While the engine is engaged this returns without change, so a held frame stays on
        /// screen. Otherwise it ends the hold, advances the token, hides the image and clears the
        /// presenter, unless nothing is held and the image is already collapsed.
        /// </summary>
        private void ReleaseNativeFrameHold()
        {
            if (_viewModel?.NativeEngineEngaged == true)
                return;
            if (!_nativeFrameHeld && CanvasImage.Visibility == Visibility.Collapsed)
                return;
            _nativeFrameHeld = false;
            _nativeFrameHoldToken++;
            CanvasImage.Visibility = Visibility.Collapsed;
            _framePresenter.Clear();
        }

        /// <summary>
        /// Only the first min(slot count, layer count) layers are checked, so layers without a slot
        /// are ignored; returns true on the first layer that is both active and video.
        /// </summary>
        private bool AnyActiveVideoLayer()
        {
            if (_viewModel == null)
                return false;

            int layerCount = Math.Min(_slots.Count, _viewModel.VisualLayers.Count);
            for (int i = 0; i < layerCount; i++)
            {
                PreviewVisualLayer layer = _viewModel.VisualLayers[i];
                if (layer.IsActive && layer.IsVideo)
                    return true;
            }

            return false;
        }

        private bool HasAnyActiveTransformOrImage()
        {
            return false;
        }

        /// <summary>
        /// The loop is stopped first so OnNativeRender is never attached twice;
        /// CompositionTarget.Rendering then calls it once per WPF render pass on the UI thread.
        /// </summary>
        private void StartNativeRenderLoop()
        {
            StopNativeRenderLoop();
            _nativeRenderCts = new CancellationTokenSource();
            CompositionTarget.Rendering += OnNativeRender;
        }

        /// <summary>
        /// Cancel and Dispose exceptions are swallowed so the handler removal always runs; removing
        /// a handler that is not attached has no effect.
        /// </summary>
        private void StopNativeRenderLoop()
        {
            if (_nativeRenderCts != null)
            {
                try { _nativeRenderCts.Cancel(); } catch { }
                try { _nativeRenderCts.Dispose(); } catch { }
                _nativeRenderCts = null;
            }
            CompositionTarget.Rendering -= OnNativeRender;
        }

        /// <summary>
        /// When paused the time is sent as an exact seek; during playback it is sent as a target
        /// flagged as a seek only while a scrub is pending.
        /// </summary>
        private void HandleNativeSlot0Tick()
        {
            if (_viewModel == null) return;

            if (!_viewModel.IsPlaying)
            {
                _nativePipeline.SubmitSeek(_viewModel.CurrentTime.TotalSeconds);
                return;
            }

            bool seek = _viewModel.IsUserScrubPending;
            _nativePipeline.SubmitTarget(_viewModel.CurrentTime.TotalSeconds, seek);
        }


        /// <summary>
        /// Ignores null and the timeline already tracked, so repeated calls never attach the
        /// handler twice.
        /// </summary>
        private void SubscribeTimelineDragEvents(TimelineViewModel? timeline)
        {
            if (timeline != null && timeline != _subscribedTimeline)
            {
                _subscribedTimeline = timeline;
                timeline.PropertyChanged += OnTimelineDragPropertyChanged;
            }
        }

        /// <summary>
        /// Detaches from the tracked timeline whatever argument is passed.
        /// </summary>
        private void UnsubscribeTimelineDragEvents(TimelineViewModel? previous)
        {
            if (_subscribedTimeline != null)
            {
                _subscribedTimeline.PropertyChanged -= OnTimelineDragPropertyChanged;
                _subscribedTimeline = null;
            }
        }

        /// <summary>
        /// Acts only when IsClipDragInProgress changes to not-in-progress, so a drag start is
        /// ignored. This pairs with SyncNativeEngine skipping re-seeks during a drag: when the drag
        /// ends, a paused preview is refreshed by an exact seek or a slot reload.
        /// </summary>
        private void OnTimelineDragPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(TimelineViewModel.IsClipDragInProgress))
                return;
            if (_viewModel?.Timeline?.IsClipDragInProgress == true)
                return;
            if (_viewModel is { IsPlaying: false })
            {
                if (_viewModel.NativeEngineEngaged)
                    _nativePipeline.SubmitSeek(_viewModel.CurrentTime.TotalSeconds);
                else
                    HandleSourceOrSeekChanged();
            }
        }

        /// <summary>
        /// The pipeline is always told the scrub ended. When paused on the native engine, the
        /// position is stored, seeked exactly and pulled at once; when paused on the WPF path,
        /// slots reload; during playback only the notification happens.
        /// </summary>
        private void OnScrubEnded()
        {
            if (TimelineDebugLogger.Enabled)
            {
                TimelineDebugLogger.Log(
                    "Preview",
                    $"OnScrubEnded time={_viewModel?.CurrentTime.TotalSeconds:F3} nativeEngine={_viewModel?.NativeEngineEngaged} " +
                    $"playing={_viewModel?.IsPlaying} hasActiveVisual={_viewModel?.HasActiveVisual}");
            }

            _nativePipeline.NotifyScrubEnd();
            if (_viewModel != null && _viewModel.NativeEngineEngaged && !_viewModel.IsPlaying)
            {
                _lastGoodNativeSeconds = _viewModel.CurrentTime.TotalSeconds;
                _nativePipeline.SubmitSeek(_viewModel.CurrentTime.TotalSeconds);
                var synced = _nativePipeline.TryPullFrame(_viewModel.CurrentTime.TotalSeconds);
                if (synced != null)
                {
                    _framePresenter.PresentFrame(synced);
                    _nativePipeline.ReleaseFrame(synced);
                    if (CanvasImage.Visibility != Visibility.Visible)
                        CanvasImage.Visibility = Visibility.Visible;
                }
            }
            else if (_viewModel != null && !_viewModel.NativeEngineEngaged && !_viewModel.IsPlaying)
            {
                HandleSourceOrSeekChanged();
            }
        }

        /// <summary>
        /// Runs once per render pass while the loop is hooked, and returns early when the engine is
        /// disengaged or the loop was cancelled.
        /// </summary>
        private void OnNativeRender(object? sender, EventArgs e)
        {
            if (_viewModel == null || !_viewModel.NativeEngineEngaged ||
                _nativeRenderCts?.IsCancellationRequested == true)
                return;

            // Stale frames are allowed when paused or scrubbing; _scrubActive is read once here
            // and cleared, so it affects only the first pass after HandleSourceOrSeekChanged set
            // it. Example: playing with no scrub gives allowStale false.
            bool allowStale = !_viewModel.IsPlaying || _scrubActive || _viewModel.IsUserScrubPending;
            _scrubActive = false;
            FrameSurface? surface = _nativePipeline.TryPullFrame(_viewModel.CurrentTime.TotalSeconds, allowStale);

            if (TimelineDebugLogger.Enabled)
            {
                _debugLastVmTime = _viewModel.CurrentTime.TotalSeconds;
                _debugLastFrameNull = surface == null;
                if (surface != null)
                    _debugLastFrameTime = surface.TimelinePositionSeconds;

                TimelineDebugLogger.LogChanged(
                    "Preview", "renderPull",
                    $"layers={_viewModel.HasActiveVisual} staleAllowed={allowStale} hasFrame={surface != null} present={CanvasImage.Visibility} playing={_viewModel.IsPlaying}",
                    120,
                    () => $"NativeRender.pull layers={_viewModel.HasActiveVisual} staleAllowed={allowStale} hasFrame={surface != null} image={CanvasImage.Visibility} playing={_viewModel.IsPlaying}");
            }

            // Pipeline stats reach telemetry on every pass, whether or not a frame was pulled.
            NativeStats stats = _nativePipeline.Stats;
            PreviewTelemetry.Instance.SetPipelineStats(
                stats.Dropped,
                stats.CacheHitRatePercent,
                stats.LastDecodeLatencyMs);

            if (surface != null)
            {
                // A frame pulled during a gap with no active visual is released unseen and the
                // image hidden.
                if (!_viewModel.HasActiveVisual)
                {
                    _nativePipeline.ReleaseFrame(surface);
                    _framePresenter.Clear();
                    if (CanvasImage.Visibility != Visibility.Collapsed)
                        CanvasImage.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // Presented frames are released right after presenting, and their timeline
                    // position is recorded for telemetry.
                    _framePresenter.PresentFrame(surface);
                    _nativePipeline.ReleaseFrame(surface);
                    if (CanvasImage.Visibility != Visibility.Visible)
                        CanvasImage.Visibility = Visibility.Visible;
                    PreviewTelemetry.Instance.RecordPresent(surface.TimelinePositionSeconds);
                }
            }
            else if (!_viewModel.HasActiveVisual)
            {
                // Gap between clips — no stale frame, no black clear spam.
                _framePresenter.Clear();
                if (CanvasImage.Visibility != Visibility.Collapsed)
                    CanvasImage.Visibility = Visibility.Collapsed;
            }

            // Animated graphics are refreshed on every pass, after the frame is handled.
            if (HasAnyAnimatedGraphic())
                UpdateGraphicOverlay(true);
        }

        /// <summary>
        /// Handles only the paused case; during playback OnNativeRender presents frames. Work is
        /// posted to the dispatcher at Render priority, and the callback checks the engine, play
        /// and visual state again because they can change between posting and running.
        /// </summary>
        private void OnNativeFrameProduced()
        {
            if (_viewModel == null || !_viewModel.NativeEngineEngaged)
                return;

            if (!_viewModel.IsPlaying)
            {
                if (TimelineDebugLogger.Enabled)
                {
                    TimelineDebugLogger.LogThrottled(
                        "Preview",
                        "onNativeFrameProduced",
                        120,
                        () => $"OnNativeFrameProduced scrubSeek time={_viewModel.CurrentTime.TotalSeconds:F3} hasActive={_viewModel.HasActiveVisual}");
                }

                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
                {
                    if (_viewModel == null || !_viewModel.NativeEngineEngaged || _viewModel.IsPlaying)
                        return;

                    if (!_viewModel.HasActiveVisual)
                    {
                        _framePresenter.Clear();
                        if (CanvasImage.Visibility != Visibility.Collapsed)
                            CanvasImage.Visibility = Visibility.Collapsed;
                        return;
                    }

                    // A stale frame is allowed here, matching the paused rule in OnNativeRender;
                    // on a miss nothing changes on screen.
                    var surface = _nativePipeline.TryPullFrame(_viewModel.CurrentTime.TotalSeconds, true);
                    if (surface != null)
                    {
                        _framePresenter.PresentFrame(surface);
                        _nativePipeline.ReleaseFrame(surface);
                        if (CanvasImage.Visibility != Visibility.Visible)
                            CanvasImage.Visibility = Visibility.Visible;

                        if (TimelineDebugLogger.Enabled)
                        {
                            _debugLastFrameTime = surface.TimelinePositionSeconds;
                            TimelineDebugLogger.LogThrottled(
                                "Preview",
                                "scrubFramePresent",
                                120,
                                () => $"Scrub-produced frame presented time={surface.TimelinePositionSeconds:F3}");
                        }
                    }
                    else if (TimelineDebugLogger.Enabled)
                    {
                        TimelineDebugLogger.LogThrottled(
                            "Preview",
                            "scrubFrameMiss",
                            120,
                            () => $"Scrub-produced but no frame at time={_viewModel.CurrentTime.TotalSeconds:F3}");
                    }
                });
            }
        }
    }
}
