/*
 * Turns mouse presses, moves and releases on the preview's mask canvas into edits of the active
 * effect's masks. HandleMaskMouseDown picks one action through a fixed order of tests and stores
 * it in maskDragMode, along with the mask's starting geometry. HandleMaskMouseMove recomputes the
 * selected mask from those start values and the pointer offset. HandleMaskMouseUp usually saves
 * the masks and commits a labelled undo snapshot, then resets the shared drag fields and releases
 * mouse capture, so a drag needs mouse-down to run before move and up. One-click edits such as
 * toggling inversion, centering, inserting a node or selecting finish inside mouse-down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using WelvoVan.Media;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Views;

/// <summary>
/// Interaction logic for PreviewView.xaml
/// </summary>
public partial class PreviewView : UserControl
{
    /// <summary>
    /// Tries cases in a fixed order so earlier ones win: invert button, double-click centering,
    /// rotation brackets, Ctrl freeform handles or Ctrl move, double-click selection, resize
    /// handles, plain move, then drawing a new mask. Returns false only when the mask editor is off
    /// or no mask effect is active; every other path returns true. Drag cases only record start
    /// state here and leave the geometry change to HandleMaskMouseMove.
    /// </summary>
    private bool HandleMaskMouseDown(Point mouseCanvasPos, int clickCount)
    {
        // Outside mask editing the press is left unhandled here.
        if (!IsMaskEditorActive())
        {
            return false;
        }

        var effect = GetActiveMaskEffect();
        if (effect == null) return false;

        // Check selected mask handling first!
        var selectedMask = effect.SelectedMaskItem;
        // The invert button is tested before anything else, so a press on it never starts a drag
        // even where it lies over a mask or handle. While cachedInvertRect is empty, no button
        // area is known and the test is skipped.
        if (selectedMask != null && !cachedInvertRect.IsEmpty && cachedInvertRect.Contains(mouseCanvasPos))
        {
            // The snapshot recorded before the change and the commit after it, with a label,
            // bracket the edit as one undoable step; the same pairing recurs throughout.
            Preview?.Inspector?.RecordSnapshotBeforeEdit();
            // Toggle inversion of the selected mask
            selectedMask.IsInverted = !selectedMask.IsInverted;
            // The effect-level flag is kept equal to the selected mask's flag after the toggle.
            effect.IsMaskInverted = selectedMask.IsInverted;
            effect.SaveMasksData();
            effect.NotifyMasksChanged();
            Preview?.Inspector?.TargetClip?.NotifyEffectsChanged();
            Preview?.Inspector?.CommitSnapshotAfterEdit(Strings.Mask_ToggleInvert(), false);
            Preview?.RefreshMasks();
            RenderMaskOverlay();
            return true;
        }

        // A double-click near the selected mask's center recenters it on the canvas; a
        // double-click farther out falls through to the later cases.
        if (selectedMask != null && clickCount >= 2)
        {
            GetMaskCenterAndExtents(selectedMask, out Point center, out double extentWidth, out double extentHeight);
            var vec = mouseCanvasPos - center;
            double d = vec.Length;
            // Example: extents 200 by 100 give min 100 × 0.45 = 45, so clicks within 45 units of
            // the center count. For a 60 by 60 mask, 27 is raised to the 35 floor.
            double innerRadius = Math.Max(35.0, Math.Min(extentWidth, extentHeight) * 0.45);

            if (d <= innerRadius)
            {
                // Double-click INSIDE: Snap the mask directly to the exact center of the canvas
                Preview?.Inspector?.RecordSnapshotBeforeEdit();
                // Without a positive canvas size from Preview, 1920 by 1080 is used, so the target
                // center is (960, 540) and a 200 by 100 geometric mask ends up with X 860 and Y
                // 490.
                double canvasW = Preview?.CanvasWidth > 0 ? Preview.CanvasWidth : 1920;
                double canvasH = Preview?.CanvasHeight > 0 ? Preview.CanvasHeight : 1080;

                // Use the precise center of the container
                double centerX = canvasW / 2.0;
                double centerY = canvasH / 2.0;

                // Calculate how much to shift the original center by
                double deltaX = centerX - center.X;
                double deltaY = centerY - center.Y;

                // Freeform masks are moved by shifting every node and its control point by the
                // same delta, so the shape keeps its form. UpdateBoundsFromPoints then recomputes
                // X, Y, Width and Height from the moved nodes; other masks just get a new top-left
                // corner.
                if (selectedMask.ShapeType == MaskShapeType.Freeform && selectedMask.Points != null && selectedMask.Points.Count > 0)
                {
                    // Shift all freeform points
                    for (int i = 0; i < selectedMask.Points.Count; i++)
                    {
                        selectedMask.Points[i].X = Math.Round(selectedMask.Points[i].X + deltaX, 1);
                        selectedMask.Points[i].Y = Math.Round(selectedMask.Points[i].Y + deltaY, 1);
                        if (selectedMask.Points[i].HasControlPoint)
                        {
                            selectedMask.Points[i].ControlX = Math.Round(selectedMask.Points[i].ControlX + deltaX, 1);
                            selectedMask.Points[i].ControlY = Math.Round(selectedMask.Points[i].ControlY + deltaY, 1);
                        }
                    }
                    selectedMask.UpdateBoundsFromPoints();
                }
                else
                {
                    // Move rectangle geometry
                    selectedMask.X = Math.Round(centerX - selectedMask.Width / 2.0, 1);
                    selectedMask.Y = Math.Round(centerY - selectedMask.Height / 2.0, 1);
                }

                // The moved geometry is saved first, then the effect's parameters are synced from
                // the selected mask, then listeners are notified; HandleMaskMouseUp does the same
                // after a drag.
                effect.SaveMasksData();
                effect.SyncParametersFromSelectedMask();
                effect.NotifyMasksChanged();
                Preview?.Inspector?.CommitSnapshotAfterEdit(Strings.Mask_Center(), false);
                Preview?.RefreshMasks();
                RenderMaskOverlay();
                return true;
            }
        }

        // 0. Check if hovering over Rotation Brackets (works for both standard & freeform)
        if (selectedMask != null && HitTestRotationBrackets(mouseCanvasPos, out _))
        {
            // Rotation brackets are tested before Ctrl handling and resizing, so they win where
            // they overlap. The start pointer angle and the mask's rotation are stored, and
            // mouse-move adds the change in pointer angle around this center to that rotation.
            GetMaskCenterAndExtents(selectedMask, out Point center, out _, out _);
            maskDragMode = MaskDragMode.Rotate;
            maskDragCenterCanvas = center;
            maskDragInitialRotation = selectedMask.Rotation;
            maskDragInitialAngle = Math.Atan2(mouseCanvasPos.Y - center.Y, mouseCanvasPos.X - center.X);

            // IsMaskInteracting and effect.IsInteracting stay set until HandleMaskMouseUp or
            // CancelFreeformDrawing clears them.
            if (Preview != null) Preview.IsMaskInteracting = true;
            effect.IsInteracting = true;
            Preview?.Inspector?.RecordSnapshotBeforeEdit();
            // Capturing keeps move and up events coming to MaskCanvas even when the pointer leaves
            // it; HandleMaskMouseUp releases it.
            MaskCanvas.CaptureMouse();
            return true;
        }

        // 1. If Ctrl is held, we check for Freeform shape start/segment handles on selected mask
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && selectedMask != null)
        {
            // Holding Ctrl on a geometric mask converts it to freeform before the handle test. The
            // conversion stays even if the press then misses every handle.
            if (selectedMask.ShapeType != MaskShapeType.Freeform)
            {
                ConvertToFreeformIfGeometric(selectedMask);
            }

            // The code treats a non-negative pIndex as a node hit and a non-negative sIndex as a
            // segment hit. sPoint and sT are the point and parameter on the hit segment, used when
            // a node is inserted.
            if (HitTestFreeformHandles(selectedMask, mouseCanvasPos, out int pIndex, out int sIndex, out Point sPoint, out double sT, 14.0))
            {
                if (pIndex >= 0)
                {
                    // Dragging a node moves only that node; mouse-move checks the index against
                    // the point count again each time.
                    maskDragMode = MaskDragMode.FreeformMovePoint;
                    maskDragPointIndex = pIndex;
                    if (Preview != null) Preview.IsMaskInteracting = true;
                    Preview?.Inspector?.RecordSnapshotBeforeEdit();
                    MaskCanvas.CaptureMouse();
                    return true;
                }
                else if (sIndex >= 0 && clickCount >= 2)
                {
                    // Double-clicking on a line segment inserts a new node
                    Preview?.Inspector?.RecordSnapshotBeforeEdit();

                    // Segment sIndex runs from node sIndex to the next node. The modulo wraps the
                    // last node's segment back to node 0, closing the shape.
                    Point p1 = new Point(selectedMask.Points![sIndex].X, selectedMask.Points[sIndex].Y);
                    Point p2 = new Point(selectedMask.Points[(sIndex + 1) % selectedMask.Points.Count].X, selectedMask.Points[(sIndex + 1) % selectedMask.Points.Count].Y);

                    // A node's control point shapes the segment leaving it as a quadratic Bézier
                    // from p1 through C to p2. Clamping t to 0.05–0.95 keeps the new node from
                    // landing on either end node.
                    if (selectedMask.Points[sIndex].HasControlPoint)
                    {
                        // Split existing Bézier segment using de Casteljau's algorithm
                        double t = Math.Clamp(sT, 0.05, 0.95);
                        Point C = new Point(selectedMask.Points[sIndex].ControlX, selectedMask.Points[sIndex].ControlY);

                        // Original control point C is split exactly at parameter t!
                        Point A = new Point((1.0 - t) * p1.X + t * C.X, (1.0 - t) * p1.Y + t * C.Y);
                        Point B = new Point((1.0 - t) * C.X + t * p2.X, (1.0 - t) * C.Y + t * p2.Y);
                        // Example: p1 (0, 0), C (100, 100), p2 (200, 0) and t 0.5 give A (50, 50),
                        // B (150, 50) and M (100, 50). The curves p1–A–M and M–B–p2 together trace
                        // the same path as the original segment.
                        Point M = new Point((1.0 - t) * A.X + t * B.X, (1.0 - t) * A.Y + t * B.Y);

                        // Create new point at M with B as its exit control point
                        WelvoVan.Models.MaskPoint mNode = new WelvoVan.Models.MaskPoint(Math.Round(M.X, 1), Math.Round(M.Y, 1))
                        {
                            HasControlPoint = true,
                            ControlX = Math.Round(B.X, 1),
                            ControlY = Math.Round(B.Y, 1)
                        };

                        // Update the starting point of the segment to have exit control point at A
                        selectedMask.Points[sIndex].ControlX = Math.Round(A.X, 1);
                        selectedMask.Points[sIndex].ControlY = Math.Round(A.Y, 1);

                        // Insert our new Bézier node
                        selectedMask.Points.Insert(sIndex + 1, mNode);
                    }
                    else
                    {
                        // Split straight segment
                        WelvoVan.Models.MaskPoint newPoint = new WelvoVan.Models.MaskPoint(Math.Round(sPoint.X, 1), Math.Round(sPoint.Y, 1));
                        // A segment without a control point is straight, so the new node goes at
                        // the hit point sPoint and neither half needs a control point.
                        selectedMask.Points.Insert(sIndex + 1, newPoint);
                    }

                    selectedMask.UpdateBoundsFromPoints();
                    effect.SaveMasksData();
                    Preview?.Inspector?.CommitSnapshotAfterEdit(Strings.Mask_FreeformAddPoint(), false);
                    Preview?.RefreshMasks();
                    RenderMaskOverlay();
                    return true;
                }
                else if (sIndex >= 0 && clickCount == 1)
                {
                    // Single drag on a line segment creates a curved Bézier line!
                    maskDragMode = MaskDragMode.FreeformCurveSide;
                    // A single press on a segment starts bending it; mouse-move places the
                    // segment's control point relative to the start control stored here.
                    maskDragSegmentIndex = sIndex;
                    maskDragStart = mouseCanvasPos;

                    var p0 = selectedMask.Points[sIndex];
                    var p1 = selectedMask.Points[(sIndex + 1) % selectedMask.Points.Count];

                    maskDragHadControlPoint = p0.HasControlPoint;
                    // A straight segment starts with its control at the segment's midpoint, so the
                    // curve only bends once the pointer moves.
                    maskDragInitialControlActual = p0.HasControlPoint
                        ? new Point(p0.ControlX, p0.ControlY)
                        : new Point((p0.X + p1.X) / 2.0, (p0.Y + p1.Y) / 2.0);

                    if (Preview != null) Preview.IsMaskInteracting = true;
                    Preview?.Inspector?.RecordSnapshotBeforeEdit();
                    MaskCanvas.CaptureMouse();
                    return true;
                }
            }

            // Ctrl + Click inside selected mask moves the mask!
            if (IsPointInsideMask(mouseCanvasPos, selectedMask))
            {
                // Ctrl-press inside the selected mask, away from handles, starts a move that can
                // become a duplicate. isMaskPendingDuplicate lets mouse-move clone the mask while
                // Ctrl stays held, not only with Alt.
                MaskCanvas.Cursor = Cursors.Arrow;
                maskDragMode = MaskDragMode.Move;
                maskDragStart = mouseCanvasPos;
                maskDragCenterCanvas = new Point(selectedMask.X + selectedMask.Width / 2.0, selectedMask.Y + selectedMask.Height / 2.0);
                maskDragInitialX = selectedMask.X;
                maskDragInitialY = selectedMask.Y;
                maskDragInitialWidth = selectedMask.Width;
                maskDragInitialHeight = selectedMask.Height;
                isMaskPendingDuplicate = true;
                isMaskPendingDuplicateCreated = false;
                // Copies of the nodes let mouse-move place each node at its start position plus
                // the total pointer offset, instead of adding each small step.
                maskDragInitialPoints = selectedMask.Points?.Select(p => p.Clone()).ToList();

                if (Preview != null) Preview.IsMaskInteracting = true;
                effect.IsInteracting = true;
                Preview?.Inspector?.RecordSnapshotBeforeEdit();
                MaskCanvas.CaptureMouse();
                RenderMaskOverlay();
                Preview?.RefreshMasks();
                return true;
            }
        }

        // Check for double click to select another mask or deselect the current mask
        if (clickCount >= 2)
        {
            // A double-click first picks a mask whose edge is near the press, then one that
            // contains it. When nothing is hit, the press falls through to the later cases.
            var hitMask = HitTestMaskEdge(effect, mouseCanvasPos, 14.0);
            if (hitMask == null)
            {
                // Check if hit inside any mask
                for (int i = effect.Masks.Count - 1; i >= 0; i--)
                {
                    // Scanning from the end makes the mask latest in the list win when several
                    // overlap.
                    if (IsPointInsideMask(mouseCanvasPos, effect.Masks[i]))
                    {
                        hitMask = effect.Masks[i];
                        break;
                    }
                }
            }

            if (hitMask != null)
            {
                // Selecting ends the press here, with no drag and no snapshot.
                effect.SelectMask(hitMask);
                RenderMaskOverlay();
                Preview?.RefreshMasks();
                return true;
            }
        }

        // 2. Standard handling for standard geometric shapes resizing
        if (selectedMask != null && selectedMask.ShapeType != MaskShapeType.Freeform && HitTestMaskHandles(mouseCanvasPos, out MaskInteractionCorner hitCorner, out MaskInteractionSide hitSide))
        {
            // Resize handles apply only to geometric masks; freeform nodes are edited through the
            // Ctrl path.
            maskDragStart = mouseCanvasPos;
            maskDragCenterCanvas = new Point(selectedMask.X + selectedMask.Width / 2.0, selectedMask.Y + selectedMask.Height / 2.0);
            maskDragInitialWidth = selectedMask.Width;
            maskDragInitialHeight = selectedMask.Height;
            maskDragInitialRotation = selectedMask.Rotation;
            maskDragInitialFeather = selectedMask.Feather;

            // The start point is converted into the mask's unrotated local frame around its
            // center, so mouse-move can measure the drag along the mask's own axes even when it is
            // rotated.
            Point localStart = CanvasToMaskLocal(mouseCanvasPos, maskDragCenterCanvas, maskDragInitialRotation);
            maskDragLocalXStart = localStart.X;
            maskDragLocalYStart = localStart.Y;

            // A corner hit takes precedence when both a corner and a side are reported.
            if (hitCorner != MaskInteractionCorner.None)
            {
                maskDragMode = MaskDragMode.CornerResize;
                maskDragCorner = hitCorner;
            }
            else if (hitSide != MaskInteractionSide.None)
            {
                maskDragMode = MaskDragMode.SideResize;
                maskDragSide = hitSide;
            }

            if (Preview != null) Preview.IsMaskInteracting = true;
            effect.IsInteracting = true;
            Preview?.Inspector?.RecordSnapshotBeforeEdit();
            MaskCanvas.CaptureMouse();
            return true;
        }

        // 3. Check if user clicked inside currently selected mask to drag/move it
        if (selectedMask != null && IsPointInsideMask(mouseCanvasPos, selectedMask))
        {
            // Unlike the Ctrl path, a plain move sets isMaskPendingDuplicate false, so only Alt
            // can turn it into a duplicate.
            maskDragMode = MaskDragMode.Move;
            maskDragStart = mouseCanvasPos;
            maskDragCenterCanvas = new Point(selectedMask.X + selectedMask.Width / 2.0, selectedMask.Y + selectedMask.Height / 2.0);
            maskDragInitialX = selectedMask.X;
            maskDragInitialY = selectedMask.Y;
            maskDragInitialWidth = selectedMask.Width;
            maskDragInitialHeight = selectedMask.Height;
            isMaskPendingDuplicate = false;
            isMaskPendingDuplicateCreated = false;
            maskDragInitialPoints = selectedMask.Points?.Select(p => p.Clone()).ToList();

            if (Preview != null) Preview.IsMaskInteracting = true;
            effect.IsInteracting = true;
            Preview?.Inspector?.RecordSnapshotBeforeEdit();
            MaskCanvas.CaptureMouse();
            RenderMaskOverlay();
            Preview?.RefreshMasks();
            return true;
        }

        // 4. Default fallback: Click + drag elsewhere creates a new mask
        {
            // Click outside existing masks deselects the current mask first
            if (selectedMask != null)
            {
                // A press on empty canvas first drops the selection, so the new rect is drawn with
                // nothing selected.
                effect.SelectMask(null);
                Preview?.RefreshMasks();
                RenderMaskOverlay();
            }

            // The draw starts as a zero-size rect at the press point. HandleMaskMouseUp creates a
            // mask only if the drag grew it enough; otherwise the press acts as a deselect.
            maskDragMode = MaskDragMode.DrawNew;
            maskDragStart = mouseCanvasPos;
            maskDrawRect = new Rect(mouseCanvasPos, new Size(0, 0));
            maskHasMovedDrawRect = false;

            if (Preview != null) Preview.IsMaskInteracting = true;
            effect.IsInteracting = true;
            MaskCanvas.CaptureMouse();
            return true;
        }
    }

    /// <summary>
    /// Applies the drag chosen by HandleMaskMouseDown to the current pointer position. Each case
    /// computes geometry from values stored at the press plus the total offset, so repeated moves
    /// do not pile up rounding. Returns false when no drag is active, no effect is active, or the
    /// selected mask needed by the mode is missing or its stored index no longer fits.
    /// </summary>
    private bool HandleMaskMouseMove(Point mouseCanvasPos)
    {
        if (maskDragMode == MaskDragMode.None)
        {
            return false;
        }

        var effect = GetActiveMaskEffect();
        if (effect == null) return false;

        var selectedMask = effect.SelectedMaskItem;

        // Handle Freeform point dragging
        if (maskDragMode == MaskDragMode.FreeformMovePoint)
        {
            // When the stored index no longer fits the point list, nothing is moved and the method
            // ends up returning false.
            if (selectedMask != null && selectedMask.Points != null && maskDragPointIndex >= 0 && maskDragPointIndex < selectedMask.Points.Count)
            {
                MaskCanvas.Cursor = Cursors.Pen;
                // The node follows the pointer absolutely; its control point stays where it was.
                selectedMask.Points[maskDragPointIndex].X = Math.Round(mouseCanvasPos.X, 1);
                selectedMask.Points[maskDragPointIndex].Y = Math.Round(mouseCanvasPos.Y, 1);
                selectedMask.UpdateBoundsFromPoints();
                RenderMaskOverlay();
                Preview?.RefreshMasks();
                return true;
            }
        }
        else if (maskDragMode == MaskDragMode.FreeformCurveSide)
        {
            if (selectedMask != null && selectedMask.Points != null && maskDragSegmentIndex >= 0 && maskDragSegmentIndex < selectedMask.Points.Count)
            {
                MaskCanvas.Cursor = Cursors.Pen;

                double dx = mouseCanvasPos.X - maskDragStart.X;
                double dy = mouseCanvasPos.Y - maskDragStart.Y;

                var p0 = selectedMask.Points[maskDragSegmentIndex];

                p0.HasControlPoint = true;
                // The control moves twice the pointer offset because a quadratic Bézier's middle
                // is (p0 + 2C + p2) / 4, so shifting C by 2d moves the curve's middle by d.
                // Example: dragging 10 units right moves the control 20 right and the curve's
                // middle 10 right.
                p0.ControlX = Math.Round(maskDragInitialControlActual.X + 2.0 * dx, 1);
                p0.ControlY = Math.Round(maskDragInitialControlActual.Y + 2.0 * dy, 1);

                selectedMask.UpdateBoundsFromPoints();
                RenderMaskOverlay();
                Preview?.RefreshMasks();
                return true;
            }
        }

        if (maskDragMode == MaskDragMode.DrawNew)
        {
            MaskCanvas.Cursor = MaskCursorHelper.GetMaskDrawCursor();
            // Taking the minimum of start and pointer lets the drag go in any direction and still
            // give a rect with non-negative width and height.
            double drawX = Math.Min(maskDragStart.X, mouseCanvasPos.X);
            double drawY = Math.Min(maskDragStart.Y, mouseCanvasPos.Y);

            double drawWidth = Math.Abs(mouseCanvasPos.X - maskDragStart.X);
            double drawHeight = Math.Abs(mouseCanvasPos.Y - maskDragStart.Y);

            // Keep perfect proportions (squares/circles) when holding Shift during drawing
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                // Example: start (100, 100) and pointer (40, 130) give width 60 and height 30, so
                // size is 60. The pointer is left of the start, so x is 100 − 60 = 40; it is
                // below, so y stays 100, giving a 60 by 60 square at (40, 100).
                double size = Math.Max(drawWidth, drawHeight);
                drawWidth = size;
                drawHeight = size;

                drawX = mouseCanvasPos.X >= maskDragStart.X ? maskDragStart.X : maskDragStart.X - size;
                drawY = mouseCanvasPos.Y >= maskDragStart.Y ? maskDragStart.Y : maskDragStart.Y - size;
            }

            maskDrawRect = new Rect(drawX, drawY, drawWidth, drawHeight);

            // Consider moved if dragged by 10+ pixels
            if (drawWidth > 10.0 || drawHeight > 10.0)
            {
                // Once set, the flag stays on for the rest of this drag. HandleMaskMouseUp also
                // requires both sides to be at least 16 before it creates a mask.
                maskHasMovedDrawRect = true;
            }

            if (Preview != null)
            {
                // LiveDrawingMask only previews the rect being drawn, with sides raised to at
                // least 1. It is not added to the effect's masks, and HandleMaskMouseUp clears it.
                Preview.LiveDrawingMask = new WelvoVan.Models.MaskItem
                {
                    X = drawX,
                    Y = drawY,
                    Width = Math.Max(1.0, drawWidth),
                    Height = Math.Max(1.0, drawHeight),
                    ShapeType = effect.SelectedShapeType,
                    IsInverted = false
                };
                Preview.RefreshMasks();
            }

            RenderMaskOverlay();
            return true;
        }

        // The remaining modes all change the selected mask, so without one there is nothing to
        // update.
        if (selectedMask == null) return false;

        if (maskDragMode == MaskDragMode.Move)
        {
            bool ctrlHeld = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            // Ctrl counts toward duplicating only when the move itself began with Ctrl.
            bool pendingDuplicateHeld = isMaskPendingDuplicate && ctrlHeld;

            MaskCanvas.Cursor = pendingDuplicateHeld || isMaskPendingDuplicateCreated ? Cursors.Arrow : Cursors.SizeAll;

            double dx = mouseCanvasPos.X - maskDragStart.X;
            double dy = mouseCanvasPos.Y - maskDragStart.Y;

            bool altHeld = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;

            // Duplication happens at most once per drag, after the pointer is more than 15 units
            // from the start, with Alt held or with Ctrl held in a Ctrl-started move. Example: an
            // offset of (9, 12) is exactly 15 and does not duplicate; (9, 13) does.
            if (!isMaskPendingDuplicateCreated && (altHeld || pendingDuplicateHeld))
            {
                double distToStart = Math.Sqrt(Math.Pow(mouseCanvasPos.X - maskDragStart.X, 2) + Math.Pow(mouseCanvasPos.Y - maskDragStart.Y, 2));
                if (distToStart > 15.0)
                {
                    // The original goes back to where the drag began; the clone takes over the move.
                    if (selectedMask.ShapeType == MaskShapeType.Freeform && selectedMask.Points != null && maskDragInitialPoints != null && maskDragInitialPoints.Count == selectedMask.Points.Count)
                    {
                        for (int i = 0; i < selectedMask.Points.Count; i++)
                        {
                            selectedMask.Points[i].X = maskDragInitialPoints[i].X;
                            selectedMask.Points[i].Y = maskDragInitialPoints[i].Y;
                            selectedMask.Points[i].ControlX = maskDragInitialPoints[i].ControlX;
                            selectedMask.Points[i].ControlY = maskDragInitialPoints[i].ControlY;
                        }
                        selectedMask.UpdateBoundsFromPoints();
                    }
                    else
                    {
                        selectedMask.X = maskDragInitialX;
                        selectedMask.Y = maskDragInitialY;
                    }

                    Preview?.Inspector?.RecordSnapshotBeforeEdit();
                    // Duplicate the mask!
                    var cloned = new WelvoVan.Models.MaskItem
                    {
                        Name = $"Mask {effect.Masks.Count + 1}",
                        ShapeType = selectedMask.ShapeType,
                        X = maskDragInitialX,
                        Y = maskDragInitialY,
                        Width = maskDragInitialWidth,
                        Height = maskDragInitialHeight,
                        Rotation = selectedMask.Rotation,
                        Feather = selectedMask.Feather,
                        CornerRadius = selectedMask.CornerRadius,
                        IsInverted = selectedMask.IsInverted,
                        Points = selectedMask.Points?.Select(p => p.Clone()).ToList() ?? new List<WelvoVan.Models.MaskPoint>()
                    };
                    // The clone is hooked to the effect's property handler, as drawn masks are in
                    // HandleMaskMouseUp, then added and selected. From here on the drag moves the
                    // clone while the original stays at its start. The name uses the count before
                    // adding, so with three masks it is Mask 4.
                    cloned.PropertyChanged += effect.OnMaskItemPropertyChanged;
                    effect.Masks.Add(cloned);
                    effect.SelectMask(cloned);
                    selectedMask = cloned;

                    // The saved points are reset to the clone's points so the offsets below apply
                    // to the clone. The clone's points equal the originals at this moment, since
                    // the original was put back to its starting points above.
                    maskDragInitialPoints = selectedMask.Points?.Select(p => p.Clone()).ToList();
                    isMaskPendingDuplicateCreated = true;
                }
            }

            // Freeform masks move by offsetting each stored start node. If the point count no
            // longer matches the stored copy, X and Y are moved instead.
            if (selectedMask.ShapeType == MaskShapeType.Freeform && selectedMask.Points != null && maskDragInitialPoints != null && maskDragInitialPoints.Count == selectedMask.Points.Count)
            {
                for (int i = 0; i < selectedMask.Points.Count; i++)
                {
                    selectedMask.Points[i].X = Math.Round(maskDragInitialPoints[i].X + dx, 1);
                    selectedMask.Points[i].Y = Math.Round(maskDragInitialPoints[i].Y + dy, 1);
                    if (maskDragInitialPoints[i].HasControlPoint)
                    {
                        selectedMask.Points[i].ControlX = Math.Round(maskDragInitialPoints[i].ControlX + dx, 1);
                        selectedMask.Points[i].ControlY = Math.Round(maskDragInitialPoints[i].ControlY + dy, 1);
                    }
                }
                selectedMask.UpdateBoundsFromPoints();
            }
            else
            {
                // Geometric masks move by their top-left corner; width and height are kept.
                selectedMask.X = Math.Round(maskDragInitialX + dx, 1);
                selectedMask.Y = Math.Round(maskDragInitialY + dy, 1);
            }

            RenderMaskOverlay();
            Preview?.RefreshMasks();
            return true;
        }

        if (maskDragMode == MaskDragMode.Rotate)
        {
            // Atan2 gives the pointer's angle around the stored center in radians. The difference
            // from the start angle is turned into degrees and added to the rotation the mask had
            // at the press.
            double currentAngle = Math.Atan2(mouseCanvasPos.Y - maskDragCenterCanvas.Y, mouseCanvasPos.X - maskDragCenterCanvas.X);
            double deltaAngle = (currentAngle - maskDragInitialAngle) * 180.0 / Math.PI;
            double newRotation = maskDragInitialRotation + deltaAngle;

            // Snap to 15-degree increments if Ctrl is held
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                // Example: a raw 37 degrees gives 37 / 15 ≈ 2.47, rounded to 2, so 30 degrees.
                // Snapping applies to the total rotation, not to the change.
                newRotation = Math.Round(newRotation / 15.0) * 15.0;
            }

            selectedMask.Rotation = Math.Round(newRotation, 1);
            RenderMaskOverlay();
            Preview?.RefreshMasks();
            return true;
        }

        if (maskDragMode == MaskDragMode.SideResize || maskDragMode == MaskDragMode.CornerResize)
        {
            // The pointer goes into the same local frame as the start point, using the start
            // center and rotation, so dx and dy lie along the mask's own width and height axes.
            Point localCurr = CanvasToMaskLocal(mouseCanvasPos, maskDragCenterCanvas, maskDragInitialRotation);
            double dx = localCurr.X - maskDragLocalXStart;
            double dy = localCurr.Y - maskDragLocalYStart;

            if (maskDragMode == MaskDragMode.SideResize)
            {
                // The dragged side moves while the opposite side stays fixed. The size changes by
                // the local offset, with a 10-unit minimum, and the center shifts by half the
                // change toward the dragged side. Example: width 200 dragged Right by dx 40
                // becomes 240 and the center shifts 20 right, so the left edge stays put.
                double newWidth = maskDragInitialWidth;
                double newHeight = maskDragInitialHeight;
                double localShiftX = 0;
                double localShiftY = 0;
                switch (maskDragSide)
                {
                    case MaskInteractionSide.Top:
                        newHeight = Math.Max(10.0, maskDragInitialHeight - dy);
                        localShiftY = -(newHeight - maskDragInitialHeight) / 2.0;
                        break;
                    case MaskInteractionSide.Bottom:
                        newHeight = Math.Max(10.0, maskDragInitialHeight + dy);
                        localShiftY = (newHeight - maskDragInitialHeight) / 2.0;
                        break;
                    case MaskInteractionSide.Left:
                        newWidth = Math.Max(10.0, maskDragInitialWidth - dx);
                        localShiftX = -(newWidth - maskDragInitialWidth) / 2.0;
                        break;
                    case MaskInteractionSide.Right:
                        newWidth = Math.Max(10.0, maskDragInitialWidth + dx);
                        localShiftX = (newWidth - maskDragInitialWidth) / 2.0;
                        break;
                }

                selectedMask.Width = Math.Round(newWidth, 1);
                selectedMask.Height = Math.Round(newHeight, 1);

                // The local shift is turned back into canvas coordinates around the start center.
                // The result is used as the new center, and X and Y are set so the box sits
                // centered on it.
                Point worldShift = MaskLocalToCanvas(new Point(localShiftX, localShiftY), maskDragCenterCanvas, maskDragInitialRotation);
                selectedMask.X = Math.Round(worldShift.X - selectedMask.Width / 2.0, 1);
                selectedMask.Y = Math.Round(worldShift.Y - selectedMask.Height / 2.0, 1);
            }
            else if (maskDragMode == MaskDragMode.CornerResize)
            {
                // A corner changes both sides at once and shifts the center by half of each
                // change, keeping the opposite corner fixed. Signs follow the corner: for TopLeft,
                // negative dx and dy enlarge the mask. Clamp example: TopLeft with dx 250 on width
                // 200 gives max(10, −50) = 10, and the center shifts 95 right.
                double newWidth = maskDragInitialWidth;
                double newHeight = maskDragInitialHeight;
                double localShiftX = 0;
                double localShiftY = 0;
                switch (maskDragCorner)
                {
                    case MaskInteractionCorner.TopLeft:
                        newWidth = Math.Max(10.0, maskDragInitialWidth - dx);
                        localShiftX = -(newWidth - maskDragInitialWidth) / 2.0;
                        newHeight = Math.Max(10.0, maskDragInitialHeight - dy);
                        localShiftY = -(newHeight - maskDragInitialHeight) / 2.0;
                        break;
                    case MaskInteractionCorner.TopRight:
                        newWidth = Math.Max(10.0, maskDragInitialWidth + dx);
                        localShiftX = (newWidth - maskDragInitialWidth) / 2.0;
                        newHeight = Math.Max(10.0, maskDragInitialHeight - dy);
                        localShiftY = -(newHeight - maskDragInitialHeight) / 2.0;
                        break;
                    case MaskInteractionCorner.BottomRight:
                        newWidth = Math.Max(10.0, maskDragInitialWidth + dx);
                        localShiftX = (newWidth - maskDragInitialWidth) / 2.0;
                        newHeight = Math.Max(10.0, maskDragInitialHeight + dy);
                        localShiftY = (newHeight - maskDragInitialHeight) / 2.0;
                        break;
                    case MaskInteractionCorner.BottomLeft:
                        newWidth = Math.Max(10.0, maskDragInitialWidth - dx);
                        localShiftX = -(newWidth - maskDragInitialWidth) / 2.0;
                        newHeight = Math.Max(10.0, maskDragInitialHeight + dy);
                        localShiftY = (newHeight - maskDragInitialHeight) / 2.0;
                        break;
                }

                // If Shift is held, proportionally scale/fix aspect ratio!
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                {
                    // Shift makes the mask square using the larger side and recomputes the shifts
                    // from that size, so the opposite corner still stays fixed. Example: 200 by
                    // 100 dragged BottomRight by (20, 10) gives 220 by 110, so maxDim is 220 and
                    // the shifts are 10 and 60.
                    double maxDim = Math.Max(newWidth, newHeight);
                    switch (maskDragCorner)
                    {
                        case MaskInteractionCorner.TopLeft:
                            localShiftX = -(maxDim - maskDragInitialWidth) / 2.0;
                            localShiftY = -(maxDim - maskDragInitialHeight) / 2.0;
                            break;
                        case MaskInteractionCorner.TopRight:
                            localShiftX = (maxDim - maskDragInitialWidth) / 2.0;
                            localShiftY = -(maxDim - maskDragInitialHeight) / 2.0;
                            break;
                        case MaskInteractionCorner.BottomRight:
                            localShiftX = (maxDim - maskDragInitialWidth) / 2.0;
                            localShiftY = (maxDim - maskDragInitialHeight) / 2.0;
                            break;
                        case MaskInteractionCorner.BottomLeft:
                            localShiftX = -(maxDim - maskDragInitialWidth) / 2.0;
                            localShiftY = (maxDim - maskDragInitialHeight) / 2.0;
                            break;
                    }
                    newWidth = maxDim;
                    newHeight = maxDim;
                }

                selectedMask.Width = Math.Round(newWidth, 1);
                selectedMask.Height = Math.Round(newHeight, 1);

                Point worldShift = MaskLocalToCanvas(new Point(localShiftX, localShiftY), maskDragCenterCanvas, maskDragInitialRotation);
                selectedMask.X = Math.Round(worldShift.X - selectedMask.Width / 2.0, 1);
                selectedMask.Y = Math.Round(worldShift.Y - selectedMask.Height / 2.0, 1);
            }

            RenderMaskOverlay();
            Preview?.RefreshMasks();
            return true;
        }

        // Reached when no case above applied, such as a freeform mode whose stored index no longer
        // fits.
        return false;
    }

    /// <summary>
    /// Ends the drag started in HandleMaskMouseDown. It saves and commits a labelled snapshot for
    /// the mode, except for a draw too small to become a mask. It then resets the drag fields,
    /// clears the interacting flags, syncs and notifies the effect, and releases capture. Returns
    /// false only when no drag was active.
    /// </summary>
    private bool HandleMaskMouseUp()
    {
        if (maskDragMode == MaskDragMode.None)
        {
            return false;
        }

        var effect = GetActiveMaskEffect();
        if (effect != null)
        {
            // The effect's interacting flag is cleared before any mode-specific saving.
            effect.IsInteracting = false;
        }

        if (maskDragMode == MaskDragMode.FreeformMovePoint)
        {
            if (effect != null)
            {
                effect.SaveMasksData();
                Preview?.Inspector?.CommitSnapshotAfterEdit(Strings.Mask_FreeformMove(), false);
                Preview?.RefreshMasks();
            }
        }
        else if (maskDragMode == MaskDragMode.FreeformCurveSide)
        {
            if (effect != null)
            {
                effect.SaveMasksData();
                Preview?.Inspector?.CommitSnapshotAfterEdit(Strings.Mask_FreeformCurve(), false);
                Preview?.RefreshMasks();
            }
        }
        else if (maskDragMode == MaskDragMode.DrawNew)
        {
            if (effect != null)
            {
                if (Preview != null) Preview.LiveDrawingMask = null;

                // A mask is created only when the drag passed the 10-unit move test and the rect
                // is at least 16 by 16. A 40 by 12 drag or a plain click deselects and creates
                // nothing.
                if (!maskHasMovedDrawRect || maskDrawRect.Width < 16 || maskDrawRect.Height < 16)
                {
                    // Single click deselects instead of creating
                    effect.SelectMask(null);
                    Preview?.RefreshMasks();
                }
                else
                {
                    var newMask = new WelvoVan.Models.MaskItem
                    {
                        Name = $"Mask {effect.Masks.Count + 1}",
                        ShapeType = effect.SelectedShapeType,
                        X = maskDrawRect.X,
                        Y = maskDrawRect.Y,
                        Width = maskDrawRect.Width,
                        Height = maskDrawRect.Height,
                        Rotation = 0,
                        Feather = 0,
                        IsInverted = false
                    };
                    // The new mask's property changes are routed to the effect's handler. It is
                    // then added, selected and saved before the snapshot is committed.
                    newMask.PropertyChanged += effect.OnMaskItemPropertyChanged;
                    effect.Masks.Add(newMask);
                    effect.SelectMask(newMask);
                    effect.SaveMasksData();
                    Preview?.Inspector?.CommitSnapshotAfterEdit(Strings.Mask_Add(), false);
                    Preview?.RefreshMasks();
                }

                maskDrawRect = new Rect(0, 0, 0, 0);
            }
        }
        else if (maskDragMode == MaskDragMode.Move)
        {
            if (effect != null)
            {
                effect.SaveMasksData();
                // The undo label depends on whether the move turned into a duplicate.
                Preview?.Inspector?.CommitSnapshotAfterEdit(isMaskPendingDuplicateCreated ? Strings.Mask_Duplicate() : Strings.Mask_Move(), false);
                Preview?.RefreshMasks();
            }
        }
        else if (maskDragMode == MaskDragMode.Rotate)
        {
            if (effect != null)
            {
                effect.SaveMasksData();
                Preview?.Inspector?.CommitSnapshotAfterEdit(Strings.Mask_Rotate(), false);
                Preview?.RefreshMasks();
            }
        }
        else if (maskDragMode != MaskDragMode.DrawNew && maskDragMode != MaskDragMode.None)
        {
            if (effect != null)
            {
                effect.SaveMasksData();
                Preview?.Inspector?.CommitSnapshotAfterEdit(Strings.Mask_Resize(), false);
                Preview?.RefreshMasks();
            }
        }

        // The drag fields go back to idle whether or not an effect was found, so the next press
        // starts from a clean state; −1 marks no node or segment and fails the index checks.
        maskDragMode = MaskDragMode.None;
        maskDragCorner = MaskInteractionCorner.None;
        maskDragSide = MaskInteractionSide.None;
        maskDragPointIndex = -1;
        maskDragSegmentIndex = -1;
        maskDragInitialPoints = null;
        isMaskPendingDuplicate = false;
        isMaskPendingDuplicateCreated = false;

        if (Preview != null) Preview.IsMaskInteracting = false;

        if (effect != null)
        {
            // Syncing parameters and notifying listeners happen once here, after the drag. During
            // moves only the overlay and preview are refreshed.
            effect.SyncParametersFromSelectedMask();
            effect.NotifyMasksChanged();
            Preview?.Inspector?.TargetClip?.NotifyEffectsChanged();
        }

        // Releases the capture taken at mouse-down.
        MaskCanvas.ReleaseMouseCapture();
        RenderMaskOverlay();
        Preview?.RefreshMasks();
        return true;
    }

    /// <summary>
    /// Stops the current mask interaction without finishing it. The mode returns to None and the
    /// interacting flags are cleared, but unlike HandleMaskMouseUp nothing is saved, no snapshot is
    /// committed and the other drag fields keep their values.
    /// </summary>
    public void CancelFreeformDrawing()
    {
        maskDragMode = MaskDragMode.None;
        var effect = GetActiveMaskEffect();
        if (effect != null) effect.IsInteracting = false;
        if (Preview != null) Preview.IsMaskInteracting = false;
        RenderMaskOverlay();
    }
}
