/*
 * Handles pointer release, capture loss, mouse wheel and keyboard input on the preview viewport.
 * Each handler checks its cases in a fixed order and stops at the first that applies. Mask and
 * transform edits are wrapped in the inspector's RecordSnapshotBeforeEdit/CommitSnapshotAfterEdit
 * calls under an undo category, and a finished drag is committed under its category. The wheel
 * either cycles the selected mask while a mask editor is active, or changes rotation, X/Y position
 * or scale of a transformation effect depending on the modifier keys held. The file also holds
 * pipeline teardown and small helpers for 3D start-up, speed reset and diagnostics text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using WelvoVan.ViewModels;
using WelvoVan.Models;
using WelvoVan.Services;
using PixelFormat = System.Windows.Media.PixelFormats;
using Brushes = System.Windows.Media.Brushes;
using Vector = System.Windows.Vector;
using System.Threading.Tasks;
using System.Windows.Shapes;
using Microsoft.Web.WebView2.Wpf;
using WpfCanvasImage = System.Windows.Controls.Image;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfLine = System.Windows.Shapes.Line;
using WpfEllipse = System.Windows.Shapes.Ellipse;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfBinding = System.Windows.Data.Binding;
using MediaVectorDictionary = System.Collections.Generic.Dictionary<string, float[]>;
using AvaColorDictionary = System.Collections.Generic.Dictionary<string, float[]>;
using AvaPointKind = WelvoVan.Media.Services.PointKind;
using WpfBorder = System.Windows.Controls.Border;
using WpfCanvas = System.Windows.Controls.Canvas;
using WpfCanvasItem = System.Windows.Controls.ItemsControl;
using System.Windows.Data;
using System.Runtime.CompilerServices;

namespace WelvoVan.Views
{
    /// <summary>
    /// Interaction logic for PreviewView.xaml
    /// </summary>
    public partial class PreviewView : UserControl
    {
        /// <summary>
        /// Ends at most one gesture per release, in priority order: panning, then the active
        /// non-selection canvas tool, then a mask point drag, a transform drag, and finally a
        /// transform rotation.
        /// </summary>
        private void OnPreviewViewportMouseUp(object sender, MouseButtonEventArgs e)
        {
            // 1. Pan state lifecycle teardown to prevent stuck hand state
            if (_isPanning)
            {
                // Because the left-button state is also tested, a pan is ended by a left-button
                // release as well as by a middle-button one. Panning only restores the cursor and
                // releases capture; no undo snapshot is committed.
                if (e.ChangedButton == MouseButton.Middle || e.MiddleButton == MouseButtonState.Released || e.LeftButton == MouseButtonState.Released)
                {
                    _isPanning = false;
                    PreviewViewport.ReleaseMouseCapture();
                    PreviewViewport.Cursor = Cursors.Arrow;
                    e.Handled = true;
                    return;
                }
            }

            // 2. Let the active canvas tool handle the release first
            if (_currentCanvasTool != CanvasTool.Selection)
            {
                // When the mask tool reports it consumed the release, the drag flags below are
                // left untouched for this event.
                if (HandleMaskMouseUp())
                {
                    e.Handled = true;
                    return;
                }
            }

            if (_pointDragKind != null)
            {
                // The category is read before _pointDragKind is cleared, since clearing it first
                // would lose which kind was dragged. A Vertex uses the mask-point category and any
                // other kind uses the tangent category.
                string dragCategory = _pointDragKind == AvaPointKind.Vertex ? MediaViewModel.UndoCategory_MaskPoint : MediaViewModel.UndoCategory_MaskTangent;
                // The flag is cleared before ReleaseMouseCapture, so the LostMouseCapture event
                // this triggers finds no active drag and does not commit a second time.
                _pointDragKind = null;
                PreviewViewport.ReleaseMouseCapture();
                PreviewViewport.Cursor = Cursors.Arrow;
                _viewModel?.Inspector?.CommitSnapshotAfterEdit(dragCategory);
                e.Handled = true;
                return;
            }
            else if (_isTransformDragging)
            {
                // As with point drags, the flag is cleared before capture is released so
                // OnPreviewViewportLostMouseCapture does not commit this drag again.
                _isTransformDragging = false;
                PreviewViewport.ReleaseMouseCapture();
                PreviewViewport.Cursor = Cursors.Arrow;
                _viewModel?.Inspector?.CommitSnapshotAfterEdit(MediaViewModel.UndoCategory_TransformDrag);
                e.Handled = true;
                return;
            }
            else if (_isTransformRotating)
            {
                _isTransformRotating = false;
                PreviewViewport.ReleaseMouseCapture();
                PreviewViewport.Cursor = Cursors.Arrow;
                _viewModel?.Inspector?.CommitSnapshotAfterEdit(MediaViewModel.UndoCategory_TransformRotate);
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Finishes a drag whose capture was lost without a normal mouse-up, committing it under
        /// the same categories as OnPreviewViewportMouseUp. Panning is not reset here.
        /// </summary>
        private void OnPreviewViewportLostMouseCapture(object sender, MouseEventArgs e)
        {
            if (_pointDragKind != null)
            {
                string dragCategory = _pointDragKind == AvaPointKind.Vertex ? MediaViewModel.UndoCategory_MaskPoint : MediaViewModel.UndoCategory_MaskTangent;
                _pointDragKind = null;
                PreviewViewport.ReleaseMouseCapture();
                PreviewViewport.Cursor = Cursors.Arrow;
                _viewModel?.Inspector?.CommitSnapshotAfterEdit(dragCategory);
                e.Handled = true;
            }
            else if (_isTransformDragging)
            {
                // Unlike the point-drag branch, the transform branches do not call
                // ReleaseMouseCapture, because capture is already gone.
                _isTransformDragging = false;
                PreviewViewport.Cursor = Cursors.Arrow;
                _viewModel?.Inspector?.CommitSnapshotAfterEdit(MediaViewModel.UndoCategory_TransformDrag);
            }
            else if (_isTransformRotating)
            {
                _isTransformRotating = false;
                PreviewViewport.Cursor = Cursors.Arrow;
                _viewModel?.Inspector?.CommitSnapshotAfterEdit(MediaViewModel.UndoCategory_TransformRotate);
            }
        }
        /// <summary>
        /// Handles mouse wheel combos for changing tool sizes dynamically.
        /// </summary>
        private void OnPreviewViewportMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // During playback or in 3D mode the wheel is ignored and left unhandled, so it can
            // continue routing.
            if (_viewModel == null || _viewModel.IsPlaying || _viewModel.IsSpace3DActive) return;

            // 1. Check if mask pen/ellipse tools are currently active for property number changes (CycleSelectedMask)
            if (IsMaskEditorActive())
            {
                var activeMask = GetActiveMaskEffect();
                if (activeMask != null && activeMask.Masks.Count > 0)
                {
                    // A positive Delta (wheel away from the user) steps -1 through the masks and a
                    // negative one steps +1.
                    activeMask.CycleSelectedMask(e.Delta > 0 ? -1 : 1);
                    RenderMaskOverlay();
                    e.Handled = true;
                    return;
                }
            }

            // 2. Shift Wheel (Rotate Angle)
            var inspector = _viewModel.Inspector;
            if (inspector != null && inspector.IsTransformationEffectActive)
            {
                // The inspector's target clip is preferred over the timeline selection.
                var selClip = inspector.TargetClip ?? _viewModel.Timeline?.SelectedClip;

                if (selClip == null && _viewModel.Timeline != null)
                {
                    var time = _viewModel.Timeline.PlayheadPosition;
                    // Fallback: the clip under the playhead on unmuted tracks, highest TrackIndex
                    // first, with both ends inclusive. For example, a clip starting at 2 s lasting
                    // 3 s matches a playhead at 5 s.
                    var clip = _viewModel.Timeline.Tracks
                        .Where(t => !t.IsMuted)
                        .OrderByDescending(t => t.TrackIndex)
                        .SelectMany(t => t.Clips)
                        .FirstOrDefault(c => time.TotalSeconds >= c.StartTime.TotalSeconds && time.TotalSeconds <= (c.StartTime.TotalSeconds + c.Duration.TotalSeconds));
                    if (clip != null)
                    {
                        _viewModel.Timeline.SelectClip(clip);
                        selClip = clip;
                    }
                }

                if (selClip != null)
                {
                    // With no inspector target, the chosen clip is selected on the timeline. A
                    // clip just found under the playhead is therefore selected twice.
                    if (inspector.TargetClip == null)
                    {
                        _viewModel.Timeline?.SelectClip(selClip);
                    }

                    // Calculate scroll delta steps (standard mousewheel incremental clicks: 120)
                    int deltaSteps = e.Delta / 120;
                    // Integer division truncates smaller deltas to zero, so these are forced to
                    // one step. For example, 240 gives 2, 60 gives 1 and -30 gives -1.
                    if (deltaSteps == 0) deltaSteps = e.Delta > 0 ? 1 : -1;

                    bool isCtrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
                    bool isShift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                    bool isAlt = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;

                    // Each branch needs exactly one modifier, or none for zoom. A combination such
                    // as Ctrl+Shift matches no branch and only reaches the final e.Handled.
                    if (isShift && !isCtrl && !isAlt)
                    {
                        // Rotate
                        inspector.RecordSnapshotBeforeEdit();
                        double rotMul = 2.0;
                        // Two degrees per step, rounded to 0.1. For example, 359 plus one step
                        // gives 361.
                        double newRot = Math.Round(inspector.ActiveTransformRotation + (deltaSteps * rotMul), 1);
                        if (inspector.SelectedBrokenComponent == null && Math.Abs(newRot) > inspector.RotationRangeLimit)
                        {
                            // The slider limit grows to the next multiple of 360 above the value,
                            // for example 361 gives ceil(1.003) * 360 = 720. It grows only while
                            // no broken component is selected.
                            inspector.RotationRangeLimit = Math.Ceiling(Math.Abs(newRot) / 360.0) * 360.0;
                        }
                        inspector.ActiveTransformRotation = newRot;
                        inspector.CommitSnapshotAfterEdit(MediaViewModel.UndoCategory_WheelRotate);
                        e.Handled = true;
                        return;
                    }
                    else if (isCtrl && !isShift && !isAlt)
                    {
                        // Drag Horizontal
                        inspector.RecordSnapshotBeforeEdit();
                        double posMul = 10.0;
                        // Ten units per step. A value of 505 raises the limit to ceil(505 / 500) *
                        // 500 = 1000.
                        double newPosX = Math.Round(inspector.ActiveTransformPosX + (deltaSteps * posMul), 1);
                        if (inspector.SelectedBrokenComponent == null && Math.Abs(newPosX) > inspector.PositionXRangeLimit)
                        {
                            inspector.PositionXRangeLimit = Math.Ceiling(Math.Abs(newPosX) / 500.0) * 500.0;
                        }
                        inspector.ActiveTransformPosX = newPosX;
                        inspector.CommitSnapshotAfterEdit(MediaViewModel.UndoCategory_WheelDragX);
                        e.Handled = true;
                        return;
                    }
                    else if (isAlt && !isCtrl && !isShift)
                    {
                        // Drag Vertical
                        inspector.RecordSnapshotBeforeEdit();
                        double posMul = 10.0;
                        // The steps are subtracted, so wheeling up lowers PosY and wheeling down
                        // raises it.
                        double newPosY = Math.Round(inspector.ActiveTransformPosY - (deltaSteps * posMul), 1);
                        if (inspector.SelectedBrokenComponent == null && Math.Abs(newPosY) > inspector.PositionYRangeLimit)
                        {
                            inspector.PositionYRangeLimit = Math.Ceiling(Math.Abs(newPosY) / 500.0) * 500.0;
                        }
                        inspector.ActiveTransformPosY = newPosY;
                        inspector.CommitSnapshotAfterEdit(MediaViewModel.UndoCategory_WheelDragY);
                        e.Handled = true;
                        return;
                    }
                    else if (!isCtrl && !isShift && !isAlt)
                    {
                        // Magnifier Zoom
                        double zoomFactor = Math.Pow(1.05, deltaSteps);
                        inspector.RecordSnapshotBeforeEdit();

                        if (inspector.SelectedBrokenComponent != null)
                        {
                            double currScale = inspector.ActiveTransformScale;
                            // A scale at or below 0.0001 is treated as 1.0 before multiplying, and
                            // the result is clamped to 0.1 to 10.
                            double newScale = Math.Clamp(Math.Round((currScale > 0.0001 ? currScale : 1.0) * zoomFactor, 3), 0.1, 10.0);
                            inspector.ActiveTransformScale = newScale;
                        }
                        else
                        {
                            double currBase = inspector.Scale;
                            double newBase = Math.Round((currBase > 0.0001 ? currBase : 1.0) * zoomFactor, 3);
                            // There is a floor of 0.01 but no upper clamp. The range limit grows
                            // in multiples of 5 instead, for example 5.2 raises it to 10.
                            if (newBase < 0.01) newBase = 0.01;
                            if (newBase > inspector.ScaleRangeLimit) inspector.ScaleRangeLimit = Math.Ceiling(newBase / 5.0) * 5.0;

                            if (inspector.IsUniformScale)
                            {
                                inspector.Scale = newBase;
                                inspector.ScaleX = newBase;
                                inspector.ScaleY = newBase;
                            }
                            else
                            {
                                // Each axis is scaled by the same factor, so the X/Y ratio is kept
                                // up to the 3-decimal rounding. Scale is written last, after both
                                // axes.
                                double currX = inspector.ScaleX > 0.0001 ? inspector.ScaleX : 1.0;
                                double currY = inspector.ScaleY > 0.0001 ? inspector.ScaleY : 1.0;
                                double newX = Math.Round((currX) * zoomFactor, 3);
                                double newY = Math.Round((currY) * zoomFactor, 3);
                                if (newX < 0.01) newX = 0.01;
                                if (newY < 0.01) newY = 0.01;
                                if (newX > inspector.ScaleXRangeLimit) inspector.ScaleXRangeLimit = Math.Ceiling(newX / 5.0) * 5.0;
                                if (newY > inspector.ScaleYRangeLimit) inspector.ScaleYRangeLimit = Math.Ceiling(newY / 5.0) * 5.0;

                                inspector.ScaleX = newX;
                                inspector.ScaleY = newY;
                                inspector.Scale = newBase;
                            }
                        }

                        inspector.CommitSnapshotAfterEdit(MediaViewModel.UndoCategory_WheelZoom);
                        // Refreshes the on-screen transform bounding box after the zoom is
                        // committed.
                        UpdateTextTransformBoundingBox();
                        e.Handled = true;
                        return;
                    }
                }
            }

            // Any wheel event reaching this point is marked handled, even when no clip or
            // transform effect applied.
            e.Handled = true;
        }

        private void OnPreviewViewKeyDown(object sender, KeyEventArgs e)
        {
            // Key events after disposal are ignored.
            if (_isDisposed) return;

            // Live-refresh the cursor display if the drawing modifiers are pressed/released while hovering
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                // There is no return here, so a Ctrl press still goes through the later checks.
                RefreshMaskCursorUnderMouse();
            }

            // Ctrl + Shift + D : Toggle diagnostics
            if (e.Key == Key.D && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                PreviewTelemetry.Instance.ToggleDiagnostics();
                e.Handled = true;
                return;
            }

            // Press Escape to Cancel active eyedropper sampling
            if (e.Key == Key.Escape && _viewModel?.Inspector?.IsEyedropperActive == true)
            {
                _viewModel.Inspector.CancelEyedropper();
                PreviewViewport.Cursor = Cursors.Arrow;
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape && _viewModel?.Inspector?.IsGenericEyedropperActive == true)
            {
                HideEyedropMagnifier();
                // The generic eyedropper clears the application-wide override cursor rather than
                // the viewport cursor.
                System.Windows.Input.Mouse.OverrideCursor = null;
                _viewModel.Inspector.CancelGenericEyedropper();
                e.Handled = true;
                return;
            }

            // Escape to close active mask editing
            if (e.Key == Key.Escape && IsMaskEditorActive())
            {
                CancelFreeformDrawing();
                PreviewViewport.Cursor = Cursors.Arrow;
                e.Handled = true;
                return;
            }

            // Delete to erase selected/last mask
            if ((e.Key == Key.Delete || e.Key == Key.Back) && IsMaskEditorActive())
            {
                var activeMask = GetActiveMaskEffect();
                // Deletion runs only when a mask is selected or exactly one mask exists. Otherwise
                // the key falls through unhandled.
                if (activeMask != null && (activeMask.SelectedMaskItem != null || activeMask.Masks.Count == 1))
                {
                    // The snapshot is taken before deletion and committed after the clip, overlay
                    // and mask list are refreshed, so the deletion becomes one undo step.
                    _viewModel?.Inspector?.RecordSnapshotBeforeEdit();
                    activeMask.DeleteSelectedMask();
                    _viewModel?.Inspector?.TargetClip?.NotifyEffectsChanged();
                    RenderMaskOverlay();
                    _viewModel?.RefreshMasks();
                    _viewModel?.Inspector?.CommitSnapshotAfterEdit(MediaViewModel.UndoCategory_MaskItemLifecycle);
                    e.Handled = true;
                    return;
                }
            }
        }

        private void OnPreviewViewKeyUp(object sender, KeyEventArgs e)
        {
            // Releasing Ctrl refreshes the mask cursor just as pressing it does.
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                RefreshMaskCursorUnderMouse();
            }
        }
        /// <summary>
        /// Re-evaluates the mouse position relative to the preview canvas to instantly update the Dotter cursor
        /// when modifier keys (Ctrl) are pressed or released without mouse movement.
        /// </summary>
        private void RefreshMaskCursorUnderMouse()
        {
            if (!IsMaskEditorActive()) return;
            // Any exception from reading or mapping the position, or from updating the cursor, is
            // swallowed so key handling carries on.
            try
            {
                var pt = Mouse.GetPosition(_overlayCursorCanvas);
                // Maps the point through the inverse of the canvas's RenderTransform into its
                // untransformed coordinates. Inverse is null when the transform cannot be
                // inverted, and the raw point is used then.
                var transform = _overlayCursorCanvas.RenderTransform.Inverse;
                if (transform != null)
                {
                    pt = transform.Transform(pt);
                }
                UpdateMaskHoverCursor(pt);
            }
            catch { }
        }
        /// <summary>
        /// Exposes the 3D readiness check and returns its result unchanged.
        /// </summary>
        public async Task<bool> EnsureSpace3DInitializedAsync()
        {
            return await EnsureSpace3DReadyAsync();
        }
        /// <summary>
        /// Teardown steps sit in separate try blocks so a failure in one does not skip the rest.
        /// The frame handler is detached before the native bridge is disposed, and the 3D service
        /// is shut down last.
        /// </summary>
        public void DisposePipeline()
        {
            try { _playbackSyncTimer.Stop(); } catch { }
            try
            {
                StopNativeRenderLoop();
                _nativeBridge.FrameProduced -= OnNativeFrameProduced;
                _nativeBridge.Dispose();
            }
            catch { }
            try { _renderer.Dispose(); } catch { }
            try { Space3DService.Instance.Shutdown(); } catch { }
        }

        /// <summary>
        /// Holds only a read-only layer index fixed at construction.
        /// </summary>
        private sealed class DualBufferSlot
        {
            public int LayerIndex
            {
                get;
            }

            public DualBufferSlot(int index)
            {
                LayerIndex = index;
            }
        }

        /// <summary>
        /// A click on the speed control restores normal playback speed of 1.0. It does nothing
        /// without a view model.
        /// </summary>
        private void OnSpeedResetClicked(object sender, MouseButtonEventArgs e)
        {
            if (_viewModel != null)
            {
                _viewModel.PlaybackSpeed = 1.0;
            }
        }

        private string BuildNativePreviewDiagnosticLine()
        {
            // Builds one status line from the playback label, the surface frame count, whether the
            // native engine is engaged (blank without a view model) and the monitor snapshot.
            return $"{_playbackProofLabel} | surface {_nativePreviewFrameCount} | engaged {_viewModel?.NativeEngineEngaged} | " + BuildMonitorSnapshot();
        }
    }
}
