/*
 * Drives pointer interaction over the preview. A mouse-down handler decides which gesture a press
 * starts and stores its start values in shared fields. A mouse-move handler checks the same flags
 * in a fixed priority order to apply the gesture or pick a cursor: panning, the two eyedroppers,
 * the mask editor, anchor drag, bounding-box scale or rotate, clip move, then the hover cursor.
 * The generic eyedropper's magnifier samples either the native engine's readback bitmap or a
 * rendered snapshot of the preview, and draws a 15 × 15 pixel neighbourhood enlarged 13 times into
 * a reused bitmap. Smaller helpers read a screen pixel through GDI, map a corner's angle to a
 * resize cursor, combine clip and layer rotation for the anchor handle, and keep a film-grain
 * timer ticking only while an active layer has grain.
 */
using System;
using System.Linq;
using WelvoVan.ViewModels;
using WelvoVan.Models;
using WelvoVan.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Imaging;

namespace WelvoVan.Views
{
    public partial class PreviewView : UserControl
    {
        /// <summary>Positions and updates the magnifier overlay at <paramref name="vpPos"/> (a point in the Preview viewport).</summary>
        private void UpdateEyedropMagnifier(Point vpPos)
        {
            // Any exception from layout, snapshot rendering or pixel copying is swallowed here, so
            // the mouse-move handler that calls this never sees it.
            try
            {
                // Without the overlay or the viewport there is nowhere to place the panel, so
                // nothing happens.
                if (_eyedropMagnifierOverlay == null || _previewViewport == null) return;
                _eyedropMagnifierOverlay.Visibility = Visibility.Visible;

                // These fixed sizes only feed the edge-flip tests below.
                const double overlayWidth = 200;
                const double overlayHeight = 168;
                double viewportWidth = _previewViewport.ActualWidth;
                double viewportHeight = _previewViewport.ActualHeight;
                // By default the panel sits 20 px right of the pointer, with its bottom 10 px
                // above it. Example: viewport 800 wide, pointer at (700, 100). Left becomes 720,
                // and 720 + 200 > 800 flips it to 700 − 220 = 480. Top is 100 − 178 = −78, which
                // is negative, so the panel moves to 120, below the pointer.
                double left = vpPos.X + 20;
                double top = vpPos.Y - overlayHeight - 10;
                if (left + overlayWidth > viewportWidth) left = vpPos.X - overlayWidth - 20;
                if (top < 0) top = vpPos.Y + 20;
                Canvas.SetLeft(_eyedropMagnifierPanel, left);
                Canvas.SetTop(_eyedropMagnifierPanel, top);

                // Ensure the magnifier bitmap is allocated (13 × 13 px per cell, 15 × 15 grid = 195 px square).
                if (_eyedropMagnifierBitmap == null ||
                    _eyedropMagnifierBitmap.PixelWidth != 195 ||
                    _eyedropMagnifierBitmap.PixelHeight != 195)
                {
                    // The bitmap is created once and reused across moves. HideEyedropMagnifier
                    // clears it, so the next hover allocates a fresh one and points the image at
                    // it again.
                    _eyedropMagnifierBitmap = new System.Windows.Media.Imaging.WriteableBitmap(
                        195, 195, 96, 96,
                        System.Windows.Media.PixelFormats.Bgra32, null);
                    _eyedropMagnifierImage.Source = _eyedropMagnifierBitmap;
                }

                // --- Source: prefer the native engine's readback bitmap when it is engaged ---
                System.Windows.Media.Imaging.BitmapSource renderBitmap;

                // The readback bitmap is used only when the view model reports the native engine
                // engaged and the host actually has a bitmap. Otherwise the CPU path below runs.
                var nativeVm = _vm?.NativeEngineEngaged == true ? _nativeHost?.CpuReadbackBitmap : null;
                if (nativeVm != null)
                {
                    renderBitmap = nativeVm;
                    // Map mouse position to bitmap pixel coordinates.
                    Point gpuPt = _previewViewport.TransformToDescendant(_dynamicCanvasHost)?.Transform(vpPos) ?? vpPos;
                    // A zero-size host falls back to the bitmap's own size. This makes the scale 1
                    // and avoids dividing by zero.
                    double gW = _dynamicCanvasHost.ActualWidth > 0 ? _dynamicCanvasHost.ActualWidth : nativeVm.PixelWidth;
                    double gH = _dynamicCanvasHost.ActualHeight > 0 ? _dynamicCanvasHost.ActualHeight : nativeVm.PixelHeight;
                    // Clamping keeps the centre inside the bitmap, so a pointer past any edge
                    // samples the nearest edge pixel.
                    int gcx = (int)Math.Clamp((gpuPt.X / gW) * nativeVm.PixelWidth, 0, nativeVm.PixelWidth - 1);
                    int gcy = (int)Math.Clamp((gpuPt.Y / gH) * nativeVm.PixelHeight, 0, nativeVm.PixelHeight - 1);
                    PreviewView_EyedropMagnifier_Setup(renderBitmap, gcx, gcy, true);
                    return;
                }

                // CPU fallback: render-to-bitmap the preview panel and sample its pixels.
                FrameworkElement pv = (FrameworkElement?)_previewScrollViewer ?? _previewViewport;
                // RenderTargetBitmap needs a positive size, so an element without a layout size
                // skips sampling for this move.
                if (pv.ActualWidth <= 0 || pv.ActualHeight <= 0) return;
                // At 96 DPI one bitmap pixel equals one device-independent unit, so the clamped
                // viewport point is used directly as the pixel index.
                var snapshot = new RenderTargetBitmap(
                    Math.Max(1, (int)pv.ActualWidth),
                    Math.Max(1, (int)pv.ActualHeight),
                    96, 96, PixelFormats.Pbgra32);
                // The snapshot is rendered anew on every mouse move, so its cost grows with the
                // size of the preview.
                snapshot.Render(pv);
                renderBitmap = snapshot;
                int cpuCx = (int)Math.Clamp(vpPos.X, 0, snapshot.PixelWidth - 1);
                int cpuCy = (int)Math.Clamp(vpPos.Y, 0, snapshot.PixelHeight - 1);
                PreviewView_EyedropMagnifier_Setup(renderBitmap, cpuCx, cpuCy, false);
            }
            catch
            {
                // Ignore magnifier rendering errors.
            }
        }

        /// <summary>
        /// Copies the neighbourhood around (cx, cy) out of renderBitmap and shows the centre pixel
        /// as a swatch, hex text and RGB text. It then paints each of the 15 × 15 samples as a 13 ×
        /// 13 block into the cached magnifier bitmap. cx and cy must already lie inside the bitmap;
        /// both callers clamp them.
        /// </summary>
        private void PreviewView_EyedropMagnifier_Setup(System.Windows.Media.Imaging.BitmapSource renderBitmap, int cx, int cy, bool isNativeHost)
        {
            const int gridSize = 15;                   // odd — includes the centre sample pixel
            const int half     = gridSize / 2;         // 7
            const int cell     = 13;                   // screen pixels per sampled pixel
            const int strip    = cell * gridSize;      // 195 × 195 final image

            // The copied region is cut at the bitmap edges rather than padded. Example: cx = 2 in
            // a 100-wide bitmap gives startX 0, endX 9 and regionW 10, so the copy never reads
            // outside the source.
            int startX = Math.Max(0, cx - half);
            int startY = Math.Max(0, cy - half);
            int endX   = Math.Min(renderBitmap.PixelWidth  - 1, cx + half);
            int endY   = Math.Min(renderBitmap.PixelHeight - 1, cy + half);
            int regionW = Math.Max(1, endX - startX + 1);
            int regionH = Math.Max(1, endY - startY + 1);
            int stride  = regionW * 4;
            // Four bytes per pixel, read as blue, green, red, alpha, which is the byte order of
            // the Pbgra32 snapshot.
            byte[] region = new byte[regionH * stride];
            renderBitmap.CopyPixels(
                new System.Windows.Int32Rect(startX, startY, regionW, regionH),
                region, stride, 0);

            // Centre pixel for the hex/RGB readout.
            int centreIdx = ((cy - startY) * regionW + (cx - startX)) * 4;
            byte cb = region[centreIdx], cg = region[centreIdx + 1], cr = region[centreIdx + 2];
            // Alpha is dropped, so the readout is always an opaque colour. Premultiplied pixels
            // from partly transparent areas read darker.
            var centreColor = System.Windows.Media.Color.FromRgb(cr, cg, cb);

            _eyedropMagnifierColorPreview.Background = new System.Windows.Media.SolidColorBrush(centreColor);
            // Two uppercase hex digits per channel: red 255, green 128, blue 0 gives #FF8000.
            _eyedropMagnifierHexLabel.Text = $"#{cr:X2}{cg:X2}{cb:X2}";
            _eyedropMagnifierRgbLabel.Text = $"{cr}, {cg}, {cb}";

            // Build the 195 × 195 magnified grid.
            int strip195 = strip;
            byte[] magBuf = new byte[strip195 * strip195 * 4];
            for (int gRow = 0; gRow < gridSize; gRow++)
            {
                // Grid positions outside the copied region are clamped to its edge, so near a
                // border the outermost pixel repeats across the missing cells. Subtracting startY
                // then indexes into the region. Example: cy = 2 makes grid rows 0 to 5 all sample
                // source row 0.
                int sRow = Math.Clamp(cy + gRow - half, startY, endY) - startY;
                // This evaluates to gRow × cell, the top output row of this grid row.
                int gOff = (gRow - half + half) * cell;
                for (int gCol = 0; gCol < gridSize; gCol++)
                {
                    int sCol  = Math.Clamp(cx + gCol - half, startX, endX) - startX;
                    int sIdx  = (sRow * regionW + sCol) * 4;
                    byte sr = region[sIdx], sg = region[sIdx + 1], sb = region[sIdx + 2];
                    // This is the left output column of the block. Since 15 × 13 = 195, the blocks
                    // tile the output exactly with no gaps.
                    int dx = gCol * cell;
                    for (int py = 0; py < cell; py++)
                    {
                        int rowOff = (gOff + py) * strip195;
                        for (int px = 0; px < cell; px++)
                        {
                            // Output uses the same blue, green, red order with alpha forced to
                            // 255, so the magnifier is fully opaque.
                            int pix = (rowOff + dx + px) * 4;
                            magBuf[pix]     = sr;
                            magBuf[pix + 1] = sg;
                            magBuf[pix + 2] = sb;
                            magBuf[pix + 3] = 255;
                        }
                    }
                }
            }
            // Each call overwrites the whole bitmap. UpdateEyedropMagnifier sizes it to 195 × 195
            // before calling here, which the null-forgiving operator relies on.
            _eyedropMagnifierBitmap!.WritePixels(
                new System.Windows.Int32Rect(0, 0, strip195, strip195),
                magBuf, strip195 * 4, 0);
        }

        /// <summary>Hides the magnifier overlay.</summary>
        private void HideEyedropMagnifier()
        {
            if (_eyedropMagnifierOverlay != null)
                _eyedropMagnifierOverlay.Visibility = Visibility.Collapsed;
            // Dropping the bitmap makes UpdateEyedropMagnifier allocate a new one and reassign the
            // image source on the next hover.
            _eyedropMagnifierBitmap = null;
        }

        /// <summary>
        /// Keeps the grain animation ticking only while an active layer has grain opacity above
        /// 0.001. Otherwise the timer is stopped and stays stopped until something starts it again.
        /// </summary>
        private void OnFilmGrainTimerTick(object? sender, EventArgs e)
        {
            if (_vm == null) return;
            bool hasActiveGrain = false;
            var layers = _vm.VisualLayers;
            for (int i = 0; i < layers.Count; i++)
            {
                if (layers[i].IsActive && layers[i].NoiseGrainOpacity > 0.001)
                {
                    hasActiveGrain = true;
                    break;
                }
            }
            if (hasActiveGrain)
            {
                // If the timer is not running when this is called, it is started here.
                if (!_filmGrainTimer.IsEnabled)
                    _filmGrainTimer.Start();
                // Advances the shared grain animation once per tick, then notifies only the layers
                // showing grain, so other layers are not refreshed.
                PreviewVisualLayer.AdvanceFilmGrainAnimation();
                for (int i = 0; i < layers.Count; i++)
                {
                    if (layers[i].IsActive && layers[i].NoiseGrainOpacity > 0.001)
                        layers[i].NotifyGrainAnimationChanged();
                }
            }
            else
            {
                _filmGrainTimer.Stop();
            }
        }

        /// <summary>
        /// Samples the color of the absolute screen pixel at the given location.
        /// </summary>
        private static string SampleScreenPixel(int screenX, int screenY)
        {
            // Uses Win32 GDI: a device context for the whole screen (null window handle) is read
            // with GetPixel and released in the finally block. When no context can be obtained,
            // this returns black.
            IntPtr hdc = GetDC(IntPtr.Zero);
            if (hdc == IntPtr.Zero) return "#FF000000";
            try
            {
                uint color = GetPixel(hdc, screenX, screenY);
                // GetPixel returns a COLORREF laid out as 0x00BBGGRR, so red is the low byte.
                // Example: 0x0000FF80 gives red 0x80, green 0xFF, blue 0x00 and "#80FF00".
                byte r = (byte)(color & 0x000000FF);
                byte g = (byte)((color & 0x0000FF00) >> 8);
                byte b = (byte)((color & 0x00FF0000) >> 16);
                return $"#{r:X2}{g:X2}{b:X2}";
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, hdc);
            }
        }

        /// <summary>
        /// Returns the render rotation used by the Anchor Point handle inside the bounding box hierarchy.
        /// </summary>
        private static double GetAnchorRenderRotationDegrees(InspectorViewModel inspector)
        {
            // Without a target clip only the inspector's rotation counts. With one, the clip's
            // SourceRotation is added, e.g. 30 + 15 = 45 degrees.
            var tc = inspector.TargetClip;
            return tc == null ? inspector.Rotation : inspector.Rotation + tc.SourceRotation;
        }

        /// <summary>
        /// Returns the resize cursor that matches the given corner's angle relative to its pivot.
        /// </summary>
        private static Cursor GetCornerCursor(Point corner, double pivotX, double pivotY)
        {
            // Computes the corner's angle from the pivot in degrees, with y pointing down as in
            // WPF. It is normalised to 0–360, then folded to 0–180 because opposite corners share
            // a cursor. Example: corner at (+10, +10) gives 45 and SizeNWSE; (+10, −10) gives −45,
            // then 315, then 135 and SizeNESW.
            double angle = Math.Atan2(corner.Y - pivotY, corner.X - pivotX) * 180.0 / Math.PI;
            if (angle < 0) angle += 360.0;
            double angle180 = angle % 180.0;
            if (angle180 >= 22.5 && angle180 < 67.5) return Cursors.SizeNWSE;
            if (angle180 >= 67.5 && angle180 < 112.5) return Cursors.SizeNS;
            if (angle180 >= 112.5 && angle180 < 157.5) return Cursors.SizeNESW;
            // Angles within 22.5 degrees of horizontal, at either end, land here.
            return Cursors.SizeWE;
        }

        /// <summary>
        /// Handles mouse movement over the viewport canvas for both the dragging gesture and the dynamic hover cursor reset.
        /// </summary>
        private void OnPreviewViewportMouseMove(object sender, MouseEventArgs e)
        {
            // 1) Handle Viewport Panning (Pan active takes highest priority)
            if (_isPanning && _previewScrollViewer != null)
            {
                // The offset is computed from the position and offsets stored at mouse-down, not
                // from the previous move. Subtracting the delta makes the content follow the
                // pointer. Example: dragging 50 right from horizontal offset 300 scrolls to 250.
                var currentPos = e.GetPosition(_previewViewport);
                double deltaX = currentPos.X - _panMouseDownPos.X;
                double deltaY = currentPos.Y - _panMouseDownPos.Y;

                _previewScrollViewer.ScrollToHorizontalOffset(_panInitialHorizontalOffset - deltaX);
                _previewScrollViewer.ScrollToVerticalOffset(_panInitialVerticalOffset - deltaY);
                e.Handled = true;
                return;
            }

            // 2) Handle Eyedropper Tool Hover (cursor change only; sampling is deferred to single left-click)
            if (_vm?.Inspector?.IsEyedropperActive == true)
            {
                // Only the cursor changes; all later branches are skipped while this tool is on.
                _previewViewport.Cursor = Cursors.Pen;
                return;
            }

            // 2c) Generic container eyedropper: show magnifier on hover
            if (_vm?.Inspector?.IsGenericEyedropperActive == true)
            {
                // OverrideCursor applies to the whole application, so the mouse-down handler
                // resets it to null when the pick ends or is cancelled.
                Mouse.OverrideCursor = Cursors.Cross;
                var vpPos2 = e.GetPosition(_previewViewport);
                UpdateEyedropMagnifier(vpPos2);
                return;
            }

            // 2b) Handle Mask Editor Preview Area multi-role hits
            var inspector = _vm?.Inspector;
            if (IsMaskEditorActive())
            {
                var mousePos = e.GetPosition(_dynamicCanvasHost);
                // The point is mapped back through the inverse of the clip's post-mask transform,
                // so the mask code works in untransformed coordinates. Identity or non-invertible
                // matrices leave the point as is.
                var xformForMove = _vm?.ActiveClipPostMaskTransformMatrix ?? Matrix.Identity;
                if (!xformForMove.IsIdentity && xformForMove.HasInverse)
                {
                    var inv = xformForMove;
                    inv.Invert();
                    mousePos = inv.Transform(mousePos);
                }
                // During a mask drag the move goes to the drag; otherwise only the hover cursor
                // updates. In both cases the later branches are skipped.
                if (_maskDragMode != MaskDragMode.None)
                {
                    HandleMaskMouseMove(mousePos);
                    e.Handled = true;
                    return;
                }
                UpdateMaskHoverCursor(mousePos);
                return;
            }

            // 3) Handle Dynamic Anchor Point dragging
            if (_isAnchorDragging)
            {
                // If the inspector is null, the anchor flag stays set and the move falls through
                // to the later branches.
                var inspector2 = _vm?.Inspector;
                if (inspector2 != null)
                {
                    // Deltas are measured from the mouse-down point and applied to values saved
                    // then, so rounding does not accumulate across moves.
                    var currentPos = e.GetPosition(_dynamicCanvasHost);
                    double deltaX = currentPos.X - _anchorDownPos.X;
                    double deltaY = currentPos.Y - _anchorDownPos.Y;

                    double unrotDeltaX = deltaX;
                    double unrotDeltaY = deltaY;

                    // Combined AE-style inverse rotation delta: render = Rz(Rotation + SourceRotation)
                    double renderRot = GetAnchorRenderRotationDegrees(inspector2);
                    // The screen delta is rotated by minus the render rotation to express it in
                    // the layer's unrotated frame. Example: rotation 90 and a 10-unit drag right
                    // give c = 0 and s = −1, so the unrotated delta is (0, −10).
                    if (Math.Abs(renderRot) > 0.0001)
                    {
                        double rad = -renderRot * Math.PI / 180.0;
                        double c = Math.Cos(rad);
                        double s = Math.Sin(rad);
                        unrotDeltaX = c * deltaX - s * deltaY;
                        unrotDeltaY = s * deltaX + c * deltaY;
                    }

                    // Update CenterPoint by unrotated local delta, and Position by local minus unrotated delta
                    double nextCenterX = Math.Round(_initialCenterX + unrotDeltaX, 1);
                    double nextCenterY = Math.Round(_initialCenterY + unrotDeltaY, 1);
                    double nextPosX = Math.Round(_initialPosAnchorX + deltaX - unrotDeltaX, 1);
                    double nextPosY = Math.Round(_initialPosAnchorY + deltaY - unrotDeltaY, 1);

                    // Only assign when the value actually changed so the UI doesn't tug
                    // on the inspector's TwoWay text boxes (which fights with Undo/Redo snapshots).
                    if (inspector2.CenterPointX != nextCenterX) inspector2.CenterPointX = nextCenterX;
                    if (inspector2.CenterPointY != nextCenterY) inspector2.CenterPointY = nextCenterY;
                    if (inspector2.PositionX != nextPosX) inspector2.PositionX = nextPosX;
                    if (inspector2.PositionY != nextPosY) inspector2.PositionY = nextPosY;

                    _previewViewport.Cursor = Cursors.Hand;
                    e.Handled = true;
                    return;
                }
            }

            // 3.5) Handle Bounding Box Dragging (scale corner / midpoint or rotation handle)
            if (_boundingBoxEditMode != null && inspector != null)
            {
                var currentPos = e.GetPosition(_dynamicCanvasHost);

                // The edit mode holds the name of the inspector property being dragged and is
                // compared here with nameof.
                if (_boundingBoxEditMode == nameof(ViewModels.InspectorViewModel.ActiveTransformScale))
                {
                    // Scale follows the ratio of the current pointer-to-pivot distance to the
                    // starting distance. It is clamped to 0.1–10 and rounded to three decimals.
                    // Example: start scale 1.0 at distance 100 and the pointer now 150 away give
                    // 1.5. The 4-unit floor keeps the scale from collapsing near the pivot.
                    double currentDistance = Math.Max(4.0, (currentPos - _boundingBoxPivotWorld).Length);
                    double newScale = Math.Clamp(_bbStartScale * (currentDistance / _bbStartDistance), 0.1, 10.0);
                    inspector.ActiveTransformScale = Math.Round(newScale, 3);
                }
                else if (_boundingBoxEditMode == nameof(ViewModels.InspectorViewModel.ActiveTransformRotation))
                {
                    // Rotation adds the change in pointer angle around the pivot to the starting
                    // value. Example: start angle 30, current angle 75 and start value 10 give 55.
                    double currentAngle = Math.Atan2(currentPos.Y - _boundingBoxPivotWorld.Y, currentPos.X - _boundingBoxPivotWorld.X) * 180.0 / Math.PI;
                    double deltaAngle = currentAngle - _bbStartAngle;
                    double newRot = _bbStartValue + deltaAngle;
                    inspector.ActiveTransformRotation = Math.Round(newRot, 1);
                }

                // Redraws the bounding box so it tracks the new value during the drag.
                UpdateTextTransformBoundingBox();
                e.Handled = true;
                return;
            }

            // 4) Handle Transformation Click & Drag
            if (_isMouseDown && inspector != null)
            {
                var currentPos = e.GetPosition(_dynamicCanvasHost);
                double deltaX = currentPos.X - _mouseDownPos.X;
                double deltaY = currentPos.Y - _mouseDownPos.Y;

                // A broken text component moves in the layer's local frame. The screen delta is
                // rotated by minus the layer rotation and divided by its scale, floored at 0.05.
                // Example: scale 2 and rotation 0 make a 20-unit drag move the component 10.
                if (inspector.SelectedBrokenComponent is not null)
                {
                    double gS = Math.Max(0.05, inspector.Scale);
                    double r = -inspector.Rotation * Math.PI / 180.0;
                    double cRot = Math.Cos(r), sRot = Math.Sin(r);
                    double rdx = (cRot * deltaX - sRot * deltaY) / gS;
                    double rdy = (sRot * deltaX + cRot * deltaY) / gS;
                    deltaX = rdx; deltaY = rdy;
                }

                double nextPosX = Math.Round(_initialPosX + deltaX, 1);
                double nextPosY = Math.Round(_initialPosY + deltaY, 1);

                // For whole clips, the inspector's position range widens to the next multiple of
                // 500 once the drag passes it. Example: limit 1000 and x = 1234 give ceil(2.468) ×
                // 500 = 1500.
                if (inspector.SelectedBrokenComponent is null)
                {
                    if (Math.Abs(nextPosX) > inspector.PositionXRangeLimit)
                        inspector.PositionXRangeLimit = Math.Ceiling(Math.Abs(nextPosX) / 500.0) * 500.0;
                    if (Math.Abs(nextPosY) > inspector.PositionYRangeLimit)
                        inspector.PositionYRangeLimit = Math.Ceiling(Math.Abs(nextPosY) / 500.0) * 500.0;
                }

                inspector.ActiveTransformPosX = nextPosX;
                inspector.ActiveTransformPosY = nextPosY;
                UpdateTextTransformBoundingBox();

                _previewViewport.Cursor = Cursors.SizeAll;
                e.Handled = true;
                return;
            }

            // With no gesture running, the hover cursor depends on the transformation effect being
            // active and playback stopped. It is Hand within 28 units of the anchor (784 is 28
            // squared), Arrow over text clips and SizeAll otherwise.
            if (_vm?.Inspector?.IsTransformationEffectActive == true && _vm.IsPlaying == false)
            {
                if (_vm.AnchorPointVisibility == Visibility.Visible)
                {
                    Point mousePos = e.GetPosition(_dynamicCanvasHost);
                    double dx = mousePos.X - _vm.AnchorPointX;
                    double dy = mousePos.Y - _vm.AnchorPointY;
                    if (dx * dx + dy * dy <= 784)
                    {
                        _previewViewport.Cursor = Cursors.Hand;
                        return;
                    }
                }

                if (_vm.Inspector.IsTextClipSelected)
                {
                    _previewViewport.Cursor = Cursors.Arrow;
                }
                else
                {
                    _previewViewport.Cursor = Cursors.SizeAll;
                }
            }
            else
            {
                _previewViewport.Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Holds the left-button-down gesture anchor and captures the mouse cursor.
        /// </summary>
        private void OnPreviewViewportMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Commit any active inline text edit when clicking elsewhere on the preview.
            if (_isEditingInline)
            {
                // Clicks inside the editor return unhandled so the TextBox keeps them. Any other
                // click commits the edit and is consumed, so it does not also start a preview
                // gesture.
                var editSrc = e.OriginalSource as DependencyObject;
                if (editSrc != null)
                {
                    // Only commit if clicking outside the inline editor TextBox
                    if (editSrc == _inlineTextEditor || SliderBehaviors.FindVisualParent<TextBox>(editSrc) == _inlineTextEditor)
                        return;
                }
                CommitInlineTextEdit();
                e.Handled = true;
                return;
            }

            // Prevent preview drag gestures when interacting with the zoom slider or scrollbar
            var src = e.OriginalSource as DependencyObject;
            if (src != null && SliderBehaviors.FindVisualParent<ScrollBar>(src) != null)
                return; // let the scrollbar / slider handle its own interaction

            // 1) Viewport Panning (Middle Click or Space + Left Click)
            if (e.ChangedButton == MouseButton.Middle || e.MiddleButton == MouseButtonState.Pressed ||
                (Keyboard.IsKeyDown(Key.Space) && e.LeftButton == MouseButtonState.Pressed))
            {
                // Stores the pointer and scroll offsets the move handler works from. Capturing the
                // mouse keeps move events coming when the pointer leaves the viewport.
                _isPanning = true;
                _panMouseDownPos = e.GetPosition(_previewViewport);
                _panInitialHorizontalOffset = _previewScrollViewer?.HorizontalOffset ?? 0;
                _panInitialVerticalOffset = _previewScrollViewer?.VerticalOffset ?? 0;
                _previewViewport.CaptureMouse();
                _previewViewport.Cursor = Cursors.SizeAll;
                e.Handled = true;
                return;
            }

            // 2) Eyedropper Tool (Sampled on Left Click to avoid focus loss)
            var inspector = _vm?.Inspector;
            if (inspector?.IsEyedropperActive == true && e.LeftButton == MouseButtonState.Pressed)
            {
                // The sample is the screen pixel under the cursor, so it reads whatever is drawn
                // there, overlays included. If GetCursorPos fails nothing is applied, but the
                // click is still consumed.
                if (GetCursorPos(out POINT pos))
                {
                    string sampledHex = SampleScreenPixel(pos.X, pos.Y);
                    _vm.Inspector.ApplySampledColor(sampledHex);
                }
                _previewViewport.Cursor = Cursors.Arrow;
                e.Handled = true;
                return;
            }

            // 2c) Generic container eyedropper: sample on left-click, cancel on right-click
            if (inspector?.IsGenericEyedropperActive == true)
            {
                if (e.ChangedButton == MouseButton.Right)
                {
                    // Cancel the pick and restore the cursor
                    HideEyedropMagnifier();
                    Mouse.OverrideCursor = null;
                    _vm.Inspector.CancelGenericEyedropper();
                    e.Handled = true;
                    return;
                }
                // If PickColorFromViewport returns null, the click is consumed and the picker
                // stays active with the magnifier still shown.
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    var vpMouse = e.GetPosition(_previewViewport);
                    var sampled = PickColorFromViewport(vpMouse);
                    if (sampled != null)
                    {
                        HideEyedropMagnifier();
                        Mouse.OverrideCursor = null;
                        _vm.Inspector.ApplyGenericSampledColor(sampled, hex => GenericEyedropRichTextCallback?.Invoke(hex));
                    }
                    e.Handled = true;
                    return;
                }
            }

            // 2b) Handle Mask Editor mouse down
            if (e.LeftButton == MouseButtonState.Pressed && IsMaskEditorActive())
            {
                var mousePos = e.GetPosition(_dynamicCanvasHost);
                var xformM = _vm?.ActiveClipPostMaskTransformMatrix ?? Matrix.Identity;
                if (!xformM.IsIdentity && xformM.HasInverse)
                {
                    var inv = xformM;
                    inv.Invert();
                    mousePos = inv.Transform(mousePos);
                }
                // When HandleMaskMouseDown does not claim the click, handling falls through to the
                // transformation steps below.
                if (HandleMaskMouseDown(mousePos, e.ClickCount))
                {
                    e.Handled = true;
                    return;
                }
            }

            // 3) Handle Transformation Eyedropper Keyframing
            if (e.LeftButton == MouseButtonState.Pressed && _vm != null && !_vm.IsPlaying && !_vm.IsSpace3DActive)
            {
                // Left clicks reach this block only when playback is stopped and the 3D space is
                // inactive.
                var vmInspector = _vm.Inspector;

                // Without an active transformation effect, only a double-click acts here. It adds
                // a text clip and positions it by the click's offset from the canvas centre.
                // Example: a click at (1200, 300) on a 1920 × 1080 canvas gives (240, −240).
                if (vmInspector == null || !vmInspector.IsTransformationEffectActive)
                {
                    // Double-click on the preview adds a text clip centred on the clicked spot
                    if (e.ClickCount == 2 && _vm.Timeline != null && _dynamicCanvasHost != null)
                    {
                        var clickPos = e.GetPosition(_dynamicCanvasHost);
                        // The new clip is read back as the timeline's selected clip. Its position
                        // is set only when that clip is a text graphic with graphic data.
                        _vm.Timeline.AddTextClip();
                        var newClip = _vm.Timeline.SelectedClip;
                        if (newClip != null && newClip.IsTextGraphic && newClip.GraphicData != null)
                        {
                            newClip.PositionX = Math.Round(clickPos.X - _dynamicCanvasHost.ActualWidth / 2.0, 1);
                            newClip.PositionY = Math.Round(clickPos.Y - _dynamicCanvasHost.ActualHeight / 2.0, 1);
                            if (vmInspector != null)
                            {
                                vmInspector.PositionX = newClip.PositionX;
                                vmInspector.PositionY = newClip.PositionY;
                                vmInspector.SwitchToTextTab();
                            }
                        }
                        e.Handled = true;
                    }
                    return;
                }

                if (vmInspector != null && vmInspector.IsTransformationEffectActive)
                {
                    // Check if clicking on the Anchor Point handle
                    if (_vm.AnchorPointVisibility == Visibility.Visible)
                    {
                        var mousePos = e.GetPosition(_dynamicCanvasHost);
                        double dx = mousePos.X - _vm.AnchorPointX;
                        double dy = mousePos.Y - _vm.AnchorPointY;
                        // Same 28-unit hit radius as the hover cursor uses.
                        if (dx * dx + dy * dy <= 784)
                        {
                            if (e.ClickCount == 2)
                            {
                                // Double-click the Anchor Point handle to end any active bounding box or anchor drag gesture.
                                if (_boundingBoxEditMode != null)
                                {
                                    // A double-click here also ends a running bounding-box drag,
                                    // committing it under a reset label, or ends an anchor drag.
                                    string cmdLbl = _boundingBoxEditMode == nameof(ViewModels.InspectorViewModel.ActiveTransformRotation) ? "Reset Rotation" : "Reset Scale";
                                    _boundingBoxEditMode = null;
                                    _previewViewport.ReleaseMouseCapture();
                                    _previewViewport.Cursor = Cursors.Arrow;
                                    _vm?.Inspector?.CommitSnapshotAfterEdit(cmdLbl, false);
                                    e.Handled = true;
                                }
                                else if (_isAnchorDragging)
                                {
                                    _isAnchorDragging = false;
                                    _previewViewport.ReleaseMouseCapture();
                                }

                                // Instantly center the anchor point and compensate position,
                                // reflecting the current render rotation.
                                double cX = vmInspector.CenterPointX;
                                double cY = vmInspector.CenterPointY;
                                // Centring adds the centre offset minus its rotated form to
                                // position. Example: rotation 90 and centre (10, 0) rotate to (0,
                                // 10), so (10, −10) is added. At zero rotation nothing is added.
                                if (Math.Abs(cX) > 0.001 || Math.Abs(cY) > 0.001)
                                {
                                    double renderRotDblClick = GetAnchorRenderRotationDegrees(vmInspector);
                                    double unrotX = 0.0;
                                    double unrotY = 0.0;
                                    if (Math.Abs(renderRotDblClick) > 0.0001)
                                    {
                                        double rad = renderRotDblClick * Math.PI / 180.0;
                                        double c = Math.Cos(rad);
                                        double s = Math.Sin(rad);
                                        unrotX = cX - (c * cX - s * cY);
                                        unrotY = cY - (s * cX + c * cY);
                                    }
                                    vmInspector.PositionX = Math.Round(vmInspector.PositionX + unrotX, 1);
                                    vmInspector.PositionY = Math.Round(vmInspector.PositionY + unrotY, 1);
                                }

                                vmInspector.CenterPointX = 0.0;
                                vmInspector.CenterPointY = 0.0;
                                vmInspector.CommitSnapshotAfterEdit("Anchor Point Center", false);
                                e.Handled = true;
                                return;
                            }

                            // Saves the start values the move handler adds deltas to. Capture
                            // keeps moves arriving, and the snapshot taken here is the
                            // before-state for this edit.
                            _isAnchorDragging = true;
                            _anchorDownPos = mousePos;
                            _initialCenterX = vmInspector.CenterPointX;
                            _initialCenterY = vmInspector.CenterPointY;
                            _initialPosAnchorX = vmInspector.PositionX;
                            _initialPosAnchorY = vmInspector.PositionY;

                            _previewViewport.CaptureMouse();
                            _previewViewport.Cursor = Cursors.Hand;
                            vmInspector.RecordSnapshotBeforeEdit();
                            e.Handled = true;
                            return;
                        }
                    }

                }

                // Resolve the clip to act on
                var tc = vmInspector.TargetClip ?? _vm.Timeline?.SelectedClip;
                TimelineClip? selClip = tc;

                // --- BROKEN COMPONENT DRAG LOGIC ---
                TextComponent? clickedComponent = null;
                // Only on the Text tab, the click is traced up from its original source toward the
                // canvas host, looking for an element whose Tag is a TextComponent.
                if (vmInspector.SelectedTab == InspectorTab.Text)
                {
                    var originalSrc = e.OriginalSource as DependencyObject;
                    if (originalSrc != null)
                    {
                        DependencyObject? v = originalSrc;
                        while (v != null && v != _dynamicCanvasHost)
                        {
                            if (v is FrameworkElement fe && fe.Tag is TextComponent comp)
                            {
                                clickedComponent = comp;
                                break;
                            }
                            // Visual parents are followed for visuals. Other nodes, such as text
                            // content elements, have no visual parent, so the logical parent is
                            // used instead.
                            v = v is Visual || v is Visual3D ? 
                                VisualTreeHelper.GetParent(v) : 
                                LogicalTreeHelper.GetParent(v);
                        }
                    }
                }

                if (clickedComponent != null)
                {
                    // Arms the component drag before the double-click test, which disarms it again
                    // if this press is a double-click.
                    _isMouseDown = true;
                    vmInspector.SelectBrokenComponent(clickedComponent.Id);
                }

                // --- Gesture-level double-click detection ---
                // Besides e.ClickCount, two consecutive MouseDown events within a 450 ms / 8 px
                // window are treated as a double-click gesture.
                var downPos = e.GetPosition(_dynamicCanvasHost);
                bool inspectorDblClick = e.ClickCount == 2;
                // Example: two presses 300 ms and 5 units apart count as a double-click even with
                // ClickCount 1. Presses 500 ms or 10 units apart do not.
                bool timerDblClick = (DateTime.UtcNow - _lastMouseDownTime).TotalMilliseconds <= 450
                                     && (downPos - _lastMouseDownPos).Length <= 8.0;
                bool isGestureDoubleClick = inspectorDblClick || timerDblClick;

                // Reset the tracker so quick triple-clicks don't chain further double-clicks.
                _lastMouseDownTime = isGestureDoubleClick ? DateTime.MinValue : DateTime.UtcNow;
                _lastMouseDownPos  = downPos;

                if (isGestureDoubleClick)
                {
                    // Reset the component drag state that may have just been armed by
                    // this MouseDown — the double-click is not a drag intent.
                    if (_isMouseDown)
                    {
                        _isMouseDown = false;
                        _previewViewport.ReleaseMouseCapture();
                        _previewViewport.Cursor = Cursors.Arrow;
                    }

                    // Check if the selected clip is a text/title clip and switch to text tab
                    if (selClip != null && selClip.IsTextGraphic)
                    {
                        vmInspector.SwitchToTextTab();
                        e.Handled = true;
                        return;
                    }

                    // Check if the selected clip is a shape clip and switch to the Shape tab
                    if (selClip != null && selClip.IsShapeGraphic)
                    {
                        vmInspector.SwitchToShapeTab();
                        e.Handled = true;
                        return;
                    }


                    // Reset transformation at current key / remove keyframe for image, video, and shape clips
                    vmInspector.ResetTransformationAtCurrentKey();
                    e.Handled = true;
                    return;
                }

                // Select clip under mouse if nothing selected (including text clips)
                if (selClip == null && _vm.Timeline != null)
                {
                    // With nothing selected, this picks the first clip whose start-to-end range
                    // contains the playhead, inclusive. It scans unmuted tracks from the highest
                    // TrackIndex down.
                    var pos = _vm.Timeline.PlayheadPosition;
                    var targetClip = _vm.Timeline.Tracks
                        .Where(t => !t.IsMuted)
                        .OrderByDescending(t => t.TrackIndex)
                        .SelectMany(t => t.Clips)
                        .FirstOrDefault(c => pos >= c.StartTime && pos <= c.EndTime);

                    if (targetClip != null)
                    {
                        _vm.Timeline.SelectClip(targetClip);
                        selClip = targetClip;
                    }
                }

                // GEOMETRY & TRANSFORMATION GESTURES
                if (selClip != null)
                {
                    // When the inspector has no target clip, the chosen clip is selected through
                    // the timeline before the drag starts.
                    if (vmInspector.TargetClip == null)
                    {
                        _vm.Timeline?.SelectClip(selClip);
                    }

                    // Stores the drag origin and starting position the move handler offsets,
                    // captures the mouse and takes the before-edit snapshot.
                    _isMouseDown = true;
                    _mouseDownPos = e.GetPosition(_dynamicCanvasHost);
                    _initialPosX = vmInspector.ActiveTransformPosX;
                    _initialPosY = vmInspector.ActiveTransformPosY;

                    _previewViewport.CaptureMouse();
                    _previewViewport.Cursor = Cursors.SizeAll;
                    vmInspector.RecordSnapshotBeforeEdit();
                    e.Handled = true;
                }
            }
        }
    }
}
