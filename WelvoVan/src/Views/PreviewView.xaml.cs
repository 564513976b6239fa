/*
 * Supplies the mask-editing geometry behind the preview's hover cursor, plus the state fields and
 * Win32 imports that the preview's other interactions use (eyedropper, text, clip drag, storyboard
 * chrome, grid popup). Every hit test works in canvas coordinates: a point is rotated into a
 * mask's local frame, or a mask corner is rotated out to the canvas, so one test works at any
 * rotation. Freeform masks are tested against their point list, where an edge with a control point
 * is a quadratic curve approximated by straight chords. UpdateMaskHoverCursor runs these tests in
 * a fixed order against the mask selected at that moment and takes the first match. That mask is
 * looked up again through the view model on every call, so no mask reference is cached between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Media3D;
using Microsoft.Web.WebView2.Core;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Views
{
    public partial class PreviewView : UserControl
    {
        #region Mask Interaction State

        /// <summary>
        /// These three fields start at None, so no corner, side or drag mode counts as grabbed
        /// until a gesture sets them.
        /// </summary>
        private MaskDragMode          _maskDragMode   = MaskDragMode.None;
        private MaskInteractionCorner _maskDragCorner = MaskInteractionCorner.None;
        private MaskInteractionSide   _maskDragSide   = MaskInteractionSide.None;
        private Point  _maskDragStart;
        private Point  _maskRotateStart;
        private double _maskInitX;
        private double _maskInitY;
        private double _maskInitW;
        private double _maskInitH;
        private double _maskInitAW;
        private double _maskInitAH;
        private double _maskInitAX;
        private double _maskInitAY;
        private double _maskInitRotation;
        private Rect   _maskSelectionBounds;
        private bool   _maskFeatherDragging;
        private bool   _maskFeatherActive;
        private bool   _maskFeatherOutsideEligible;
        /// <summary>
        /// This field has no initializer, so it is null until something assigns a list to it.
        /// </summary>
        private List<MaskPoint> _maskFreeformPoints;
        private System.Windows.Point _maskFreeformOpposite0;
        private bool _spaceNProbeActive;

        #endregion

        // Eyedropper picker state
        private WelvoVan.ViewModels.PreviewViewModel? _previewViewModel => viewModel;
        private bool _isEyedropperActive        = false;
        private System.Windows.Point _eyedropperMouseCanvasPos = new System.Windows.Point();
        /// <summary>
        /// Both zoom factors start at 1.0, meaning no scaling until real values are stored.
        /// </summary>
        private double _eyedropperViewportZoomX  = 1.0;
        private double _eyedropperViewportZoomY  = 1.0;
        private bool _isManipulatingText        = false;
        private System.Windows.Point _textManipulationMouseCanvasPos = new System.Windows.Point();
        private double _textStartX              = 50.0;
        private double _textStartY              = 50.0;
        private double _textCursorOffsetX       = 0.0;
        private double _textCursorOffsetY       = 0.0;
        private bool   _textIsDragging          = false;
        private System.Windows.Point _textDragStartWindow = new System.Windows.Point();
        private double _textPreviewWidth        = 0;
        private double _textPreviewHeight       = 0;

        private bool   _textUiSyncScheduled = false;
        private EventHandler? _textUiSyncHandler;
        private DispatcherTimer? _textUiSyncFallback;

        private System.Threading.CancellationTokenSource? _previewCts;

        // Storyboard (transiciones entre clips): índices fijos en toda la vista previa
        private const int _sbFadeOutIdx   = 7;
        private const int _sbFadeInIdx    = 13;
        private bool _sbContinuityFallbackActive;
        private string _sbContinuityFallbackSig = "";
        /// <summary>
        /// The field is readonly and has no initializer, so only a constructor can assign it.
        /// </summary>
        private readonly DispatcherTimer _sbTransitionChromeTimer;
        private bool _storyboardChromeDesired;
        private int _storyboardChromeLastLayout = -1;
        private bool _storyboardChromeShown;
        private bool _storyboardChromeSuppressed;

        private TimelineViewModel? _timelineViewModel;
        private System.Windows.Point _clipDragStartWindow;
        private double _clipDragStartX;
        private double _clipDragStartY;
        private double _clipDragStartWidth;
        private double _clipDragStartHeight;
        private Guid? _clipDragClipId;
        private bool _isDraggingClip;
        private DateTime _lastClipClickAt;
        private System.Windows.Media.Imaging.WriteableBitmap? _previewSnapshotBitmap;

        #region Grid Size
        private FrameworkElement? _gridSizePopup;
        /// <summary>
        /// Starting at DateTime.MinValue means any time measured from this field is as large as
        /// possible until the first real value is stored.
        /// </summary>
        private DateTime _gridSizeToggleAt = DateTime.MinValue;
        private System.Windows.Point _toolsPanelDragPosition = new System.Windows.Point(-1, -1);
        private Action<string>? _openGridMagnetFromPreview;
        #endregion
        
        #region Native Input

        /// <summary>
        /// GetCursorPos fills the POINT with the pointer position in screen coordinates, not in WPF
        /// device-independent units.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        /// <summary>
        /// GetPixel returns a COLORREF for one pixel of the given device context.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern uint GetPixel(IntPtr hdc, int nXPos, int nYPos);

        /// <summary>
        /// Each DC obtained from GetDC has to be handed back through ReleaseDC with the same window
        /// handle, or the handle leaks.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        #endregion
        
        #region Mask Interaction Helpers
        /// <summary>
        /// A freeform mask with at least three points is left alone. Every other mask, including a
        /// freeform one with fewer than three points, goes to
        /// ClipEffect.ConvertMaskToFreeformPoints.
        /// </summary>
        private static void ConvertToFreeformIfGeometric(MaskItem mask)
        {
            if (mask.ShapeType == MaskShapeType.Freeform && 
                mask.Points != null && mask.Points.Count >= 3)
            {
                return;
            }
            ClipEffect.ConvertMaskToFreeformPoints(mask);
        }

        /// <summary>
        /// Finds the horizontal middle and the lowest edge of a mask's bounding box on the canvas.
        /// For freeform masks, control points are counted too; a quadratic curve stays inside the
        /// triangle formed by its endpoints and control point, so the box encloses the curved
        /// edges. For other shapes, the four corners are rotated and their extremes are taken.
        /// Example: a 100×50 mask rotated 90° has corner (-50,-25) mapped to (cx+25, cy-50), so
        /// maxY becomes cy+50 instead of cy+25.
        /// </summary>
        private static void GetMaskBoundsOnCanvas(MaskItem mask, out double midX, out double maxY)
        {
            if (mask.ShapeType == MaskShapeType.Freeform && mask.Points != null && mask.Points.Count > 0)
            {
                double minX = mask.Points.Min(p => p.HasControlPoint ? Math.Min(p.X, p.ControlX) : p.X);
                double maxX = mask.Points.Max(p => p.HasControlPoint ? Math.Max(p.X, p.ControlX) : p.X);
                maxY = mask.Points.Max(p => p.HasControlPoint ? Math.Max(p.Y, p.ControlY) : p.Y);
                
                midX = (minX + maxX) / 2;
                return;
            }

            var center = new Point(mask.X + mask.Width / 2, mask.Y + mask.Height / 2);
            double ax = mask.Width / 2;
            double ay = mask.Height / 2;
            var p1 = MaskLocalToCanvas(new Point(-ax, -ay), center, mask.Rotation);
            var p2 = MaskLocalToCanvas(new Point(ax, -ay), center, mask.Rotation);
            var p3 = MaskLocalToCanvas(new Point(ax, ay), center, mask.Rotation);
            var p4 = MaskLocalToCanvas(new Point(-ax, ay), center, mask.Rotation);
            
            double minX2 = Math.Min(Math.Min(p1.X, p2.X), Math.Min(p3.X, p4.X));
            double maxX2 = Math.Max(Math.Max(p1.X, p2.X), Math.Max(p3.X, p4.X));
            maxY = Math.Max(Math.Max(p1.Y, p2.Y), Math.Max(p3.Y, p4.Y));
            
            midX = (minX2 + maxX2) / 2;
        }

        /// <summary>
        /// Freeform masks use anchor points only here, so control points are ignored, unlike
        /// GetMaskBoundsOnCanvas. Both half extents are floored at 10: a mask 6 units wide still
        /// reports hw = 10, so handles placed from these values never collapse onto the centre.
        /// </summary>
        private static void GetMaskCenterAndExtents(MaskItem mask,
                                                    out Point center, out double hw, out double hh)
        {
            if (mask.ShapeType == MaskShapeType.Freeform && mask.Points != null && mask.Points.Count > 0)
            {
                double minX = mask.Points.Min(p => p.X);
                double maxX = mask.Points.Max(p => p.X);
                double minY = mask.Points.Min(p => p.Y);
                double maxY = mask.Points.Max(p => p.Y);
                
                center = new Point((minX + maxX) / 2, (minY + maxY) / 2);
                hw = Math.Max(10.0, (maxX - minX) / 2);
                hh = Math.Max(10.0, (maxY - minY) / 2);
                
                return;
            }

            center = new Point(mask.X + mask.Width / 2,
                               mask.Y + mask.Height / 2);
            hw = Math.Max(10.0, mask.Width  / 2);
            hh = Math.Max(10.0, mask.Height / 2);
            }

        /// <summary>
        /// Each bracket sits 22 units past a corner of the half extents in the mask's local frame,
        /// is rotated onto the canvas, and counts as hit within 16 units. The corners are checked
        /// in the order TL, TR, BR, BL, and the first match wins. Example: a 200×100 mask at
        /// (100,100) with no rotation has its centre at (200,150) and its TL bracket at (78,78). A
        /// pointer at (85,85) is about 9.9 away, so it reports TopLeft. Width and Height must be
        /// positive, even for freeform masks.
        /// </summary>
        private bool HitTestRotationBrackets(Point mouseCanvasPos, out MaskInteractionCorner bracketCorner)
        {
            bracketCorner = MaskInteractionCorner.None;
            var m = GetSelectedMaskItem();
            if (m == null || m.Width <= 0 || m.Height <= 0) return false;

            GetMaskCenterAndExtents(m, out var center, out double hw, out double hh);

            Point tlOffset = new Point(-hw - 22, -hh - 22);
            Point trOffset = new Point(hw + 22, -hh - 22);
            Point brOffset = new Point(hw + 22, hh + 22);
            Point blOffset = new Point(-hw - 22, hh + 22);

            Point tlCanvas = MaskLocalToCanvas(tlOffset, center, m.Rotation);
            Point trCanvas = MaskLocalToCanvas(trOffset, center, m.Rotation);
            Point brCanvas = MaskLocalToCanvas(brOffset, center, m.Rotation);
            Point blCanvas = MaskLocalToCanvas(blOffset, center, m.Rotation);

            if ((mouseCanvasPos - tlCanvas).Length <= 16) { bracketCorner = MaskInteractionCorner.TopLeft; return true; }
            if ((mouseCanvasPos - trCanvas).Length <= 16) { bracketCorner = MaskInteractionCorner.TopRight; return true; }
            if ((mouseCanvasPos - brCanvas).Length <= 16) { bracketCorner = MaskInteractionCorner.BottomRight; return true; }
            if ((mouseCanvasPos - blCanvas).Length <= 16) { bracketCorner = MaskInteractionCorner.BottomLeft; return true; }
            
            return false;
        }
        
        /// <summary>
        /// All three conditions must hold. A missing view model or inspector makes the first one
        /// false, so the editor counts as inactive.
        /// </summary>
        private bool IsMaskEditorActive()
        {
            return (_previewViewModel?.Inspector?.IsMaskEffectActive ?? false) 
                && !(_previewViewModel?.IsPlaying ?? false)
                && !(_previewViewModel?.IsSpace3DActive ?? false);
        }

        /// <summary>
        /// The clip comes from the inspector's target first, then from the timeline selection. The
        /// inspector's ActiveMaskEffect is returned only if it is in that clip's Effects. Otherwise
        /// the first effect that is both enabled and a mask is used. The result is null when there
        /// is no clip or the clip's Effects is null.
        /// </summary>
        private ClipEffect? GetActiveMaskEffect()
        {
            var clip = _previewViewModel?.Inspector?.TargetClip
                    ?? _previewViewModel?.Timeline?.SelectedClip;
            if (clip == null) return null;

            var activeMask = _previewViewModel?.Inspector?.ActiveMaskEffect;
            if (activeMask != null && (clip.Effects?.Contains(activeMask) ?? false))
                return activeMask;

            return clip.Effects
                ?.FirstOrDefault(e => e.IsEnabled && e.IsMask);
        }

        private MaskItem? GetSelectedMaskItem()
        {
            return GetActiveMaskEffect()?.SelectedMaskItem;
        }

        /// <summary>
        /// Moves the point to be relative to the centre, then rotates it by the negated angle in
        /// degrees. This is the exact inverse of MaskLocalToCanvas. Example: at 90°, a point 10
        /// right of the centre becomes local (0,-10).
        /// </summary>
        private static Point CanvasToMaskLocal(Point p, Point center, double rotationDeg)
        {
            double dx = p.X - center.X;
            double dy = p.Y - center.Y;
            double rad = -rotationDeg * Math.PI / 180;
            double cos = Math.Cos(rad), sin = Math.Sin(rad);
            return new Point(dx * cos - dy * sin, dx * sin + dy * cos);
        }

        /// <summary>
        /// Rotates by the positive angle, then adds the centre back. At 90°, local (0,-10) returns
        /// to 10 right of the centre.
        /// </summary>
        private static Point MaskLocalToCanvas(Point lp, Point center, double rotationDeg)
        {
            double rad = rotationDeg * Math.PI / 180;
            double cos = Math.Cos(rad), sin = Math.Sin(rad);
            return new Point(center.X + lp.X * cos - lp.Y * sin,
                             center.Y + lp.X * sin + lp.Y * cos);
        }

        /// <summary>
        /// t is the projection of p onto the segment, clamped to [0,1], so the closest point never
        /// leaves the segment. Example: a=(0,0), b=(10,0), p=(15,3) gives t=1.5, clamped to 1,
        /// closest point (10,0), distance about 5.83. A segment with squared length under 1e-6
        /// counts as the single point a, with t=0.
        /// </summary>
        private static double DistanceToSegment(Point p, Point a, Point b, out Point closest, out double t)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double lenSq = dx * dx + dy * dy;
            if (lenSq < 1e-6) { closest = a; t = 0; return (p - a).Length; }
            t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq;
            t = Math.Clamp(t, 0, 1);
            closest = new Point(a.X + t * dx, a.Y + t * dy);
            return (p - closest).Length;
        }

        /// <summary>
        /// The same as above, with the segment parameter thrown away.
        /// </summary>
        private static double DistanceToSegment(Point p, Point a, Point b, out Point closest)
        {
            return DistanceToSegment(p, a, b, out closest, out _);
        }

        /// <summary>
        /// Samples the curve at 20 evenly spaced t values and measures each chord with
        /// DistanceToSegment. tOut maps the best chord back to the curve: chord i covers [(i-1)/20,
        /// i/20]. So a hit halfway along chord 5 gives (4+0.5)/20 = 0.225. The starting values of
        /// closest and tOut are replaced on the first iteration by any finite distance.
        /// </summary>
        private static double DistanceToQuadraticBezier(Point p, Point p0, Point pc, Point p1, out Point closest, out double tOut)
        {
            closest = p0;
            tOut = 0.5;
            double minDist = double.MaxValue;
            
            Point prev = p0;
            int steps = 20;
            for (int i = 1; i <= steps; i++)
            {
                double t = i / (double)steps;
                double x = (1 - t) * (1 - t) * p0.X + 2 * (1 - t) * t * pc.X + t * t * p1.X;
                double y = (1 - t) * (1 - t) * p0.Y + 2 * (1 - t) * t * pc.Y + t * t * p1.Y;
                Point cur = new Point(x, y);
                
                double d = DistanceToSegment(p, prev, cur, out var c, out double localT);
                if (d < minDist)
                {
                    minDist = d;
                    closest = c;
                    tOut = ((i - 1) + localT) / steps;
                }
                prev = cur;
            }
            return minDist;
        }
        /// <summary>
        /// The same as above, with the curve parameter thrown away.
        /// </summary>
        private static double DistanceToQuadraticBezier(Point p, Point p0, Point pc, Point p1, out Point closest)
        {
            return DistanceToQuadraticBezier(p, p0, pc, p1, out closest, out _);
        }

        /// <summary>
        /// Even-odd ray casting over the anchor points only, so curved edges are tested as straight
        /// lines. Each edge that crosses the horizontal line through p, on p's left, flips the
        /// result. j trails i, so the last point closes the polygon back to the first. Fewer than
        /// three points always gives false.
        /// </summary>
        private static bool IsPointInsideFreeform(Point p, List<MaskPoint> points)
        {
            if (points == null || points.Count < 3) return false;
            bool oddNodes = false;
            int j = points.Count - 1;
            for (int i = 0; i < points.Count; i++)
            {
                if ((points[i].Y > p.Y) != (points[j].Y > p.Y) &&
                    (p.X < (points[j].X - points[i].X) * (p.Y - points[i].Y) / (points[j].Y - points[i].Y + 1e-6) + points[i].X))
                {
                    oddNodes = !oddNodes;
                }
                j = i;
            }
            return oddNodes;
        }

        /// <summary>
        /// Edge i runs from point i to point i+1, and the modulo wraps the last edge back to point
        /// 0. A control point on point i turns that edge into a quadratic curve. Returns on the
        /// first edge within tolerance, not the nearest one.
        /// </summary>
        private static bool HitTestFreeformEdge(List<MaskPoint> points, Point mouseCanvasPos, double tolerance = 14)
        {
            if (points == null || points.Count < 3) return false;
            for (int i = 0; i < points.Count; i++)
            {
                Point a = new Point(points[i].X, points[i].Y);
                Point b = new Point(points[(i + 1) % points.Count].X, points[(i + 1) % points.Count].Y);

                double d;
                Point closest;
                if (points[i].HasControlPoint)
                {
                    Point c = new Point(points[i].ControlX, points[i].ControlY);
                    d = DistanceToQuadraticBezier(mouseCanvasPos, a, c, b, out closest);
                }
                else
                {
                    d = DistanceToSegment(mouseCanvasPos, a, b, out closest);
                }
                
                if (d <= tolerance) return true;
            }
            return false;
        }

        /// <summary>
        /// Vertices are checked first, and the first vertex within tolerance wins with segmentIdx
        /// left at -1. Only after that is the nearest segment within tolerance picked, with its
        /// closest point and curve parameter. There is no three-point minimum here: a single point
        /// forms a zero-length segment to itself, which falls back to the plain distance from that
        /// point. The shape type is not checked, so only Points matters.
        /// </summary>
        private static bool HitTestFreeformHandles(MaskItem mask, Point mouseCanvasPos, out int pointIdx, out int segmentIdx, out Point closestPt, out double hitT, double tolerance = 14)
        {
            pointIdx = -1;
            segmentIdx = -1;
            closestPt = mouseCanvasPos;
            hitT = 0.5;
            
            if (mask.Points == null || mask.Points.Count == 0) return false;

            // Check start points first
            for (int i = 0; i < mask.Points.Count; i++)
            {
                Point a = new Point(mask.Points[i].X, mask.Points[i].Y);
                if ((mouseCanvasPos - a).Length <= tolerance)
                {
                    pointIdx = i;
                    closestPt = a;
                    return true;
                }
            }

            double bestDist = double.MaxValue;
            for (int i = 0; i < mask.Points.Count; i++)
            {
                Point a = new Point(mask.Points[i].X, mask.Points[i].Y);
                Point b = new Point(mask.Points[(i + 1) % mask.Points.Count].X, mask.Points[(i + 1) % mask.Points.Count].Y);

                double d;
                Point sClosest;
                double sT;
                if (mask.Points[i].HasControlPoint)
                {
                    Point c = new Point(mask.Points[i].ControlX, mask.Points[i].ControlY);
                    d = DistanceToQuadraticBezier(mouseCanvasPos, a, c, b, out sClosest, out sT);
                }
                else
                {
                    d = DistanceToSegment(mouseCanvasPos, a, b, out sClosest, out sT);
                }
                
                if (d <= tolerance && d < bestDist)
                {
                    bestDist = d;
                    segmentIdx = i;
                    closestPt = sClosest;
                    hitT = sT;
                }
            }
            
            return segmentIdx >= 0;
        }
        /// <summary>
        /// The same as above, discarding the closest point and the segment parameter.
        /// </summary>
        private static bool HitTestFreeformHandles(MaskItem mask, Point mouseCanvasPos, out int pointIdx, out int segmentIdx, double tolerance = 14)
        {
            return HitTestFreeformHandles(mask, mouseCanvasPos, out pointIdx, out segmentIdx, out _, out _, tolerance);
        }

        /// <summary>
        /// A freeform mask with at least three points uses the polygon test. Any other case,
        /// including freeform with fewer points, uses X, Y, Width and Height in the rotated local
        /// frame. Circle means an ellipse: with hw=50, hh=25, local (30,15) gives 0.36+0.36=0.72,
        /// so it is inside. Any shape other than Circle is treated as a rectangle.
        /// </summary>
        private static bool IsPointInsideMask(Point mouseCanvasPos, MaskItem mask)
        {
            if (mask.ShapeType == MaskShapeType.Freeform && mask.Points != null && mask.Points.Count >= 3)
            {
                return IsPointInsideFreeform(mouseCanvasPos, mask.Points);
            }
            if (mask.Width <= 0 || mask.Height <= 0) return false;
            var center = new Point(mask.X + mask.Width / 2, mask.Y + mask.Height / 2);
            var local = CanvasToMaskLocal(mouseCanvasPos, center, mask.Rotation);
            double hw = mask.Width / 2, hh = mask.Height / 2;
            if (mask.ShapeType == MaskShapeType.Circle)
            {
                if (hw <= 0 || hh <= 0) return false;
                return (local.X * local.X) / (hw * hw) + (local.Y * local.Y) / (hh * hh) <= 1.0;
            }
            return Math.Abs(local.X) <= hw && Math.Abs(local.Y) <= hh;
        }

        /// <summary>
        /// Loops from the last mask in Masks to the first, so where masks overlap the latest one in
        /// the list wins. Masks with a non-positive width or height are skipped.
        /// </summary>
        private static MaskItem? HitTestMaskEdge(ClipEffect maskEffect, Point mouseCanvasPos, double tolerance = 14)
        {
            for (int i = maskEffect.Masks.Count - 1; i >= 0; i--)
            {
                var mask = maskEffect.Masks[i];
                if (mask.ShapeType == MaskShapeType.Freeform && mask.Points != null && mask.Points.Count >= 3)
                {
                    if (HitTestFreeformEdge(mask.Points, mouseCanvasPos, tolerance))
                        return mask;
                    continue;
                }
                if (mask.Width <= 0 || mask.Height <= 0) continue;

                var center = new Point(mask.X + mask.Width / 2, mask.Y + mask.Height / 2);
                var local  = CanvasToMaskLocal(mouseCanvasPos, center, mask.Rotation);
                double hw = mask.Width / 2, hh = mask.Height / 2;

                if (mask.ShapeType == MaskShapeType.Circle)
                {
                    if (hw <= 0 || hh <= 0) continue;
                    // raw is the pointer's normalised radius, where 1.0 lies on the ellipse.
                    // Example: with hw=hh=50 and a point 60 from the centre, raw is 1.2 and
                    // 0.2×50=10, which is within 14, so it is a hit.
                    double raw = Math.Sqrt(local.X * local.X / (hw * hw) + local.Y * local.Y / (hh * hh));
                    // Perimeter distance: convierte distancia radial a espacio de canvas
                    if (Math.Abs(raw - 1.0) * Math.Min(hw, hh) <= tolerance)
                        return mask;
                }
                else
                {
                    // The first flag tests the top and bottom edges (|y| near hh), and the second
                    // tests the left and right edges. Each allows the tolerance past the edge's
                    // ends, so corners count too.
                    bool onVertEdge  = Math.Abs(Math.Abs(local.Y) - hh) <= tolerance
                                   && Math.Abs(local.X) <= hw + tolerance;
                    bool onHorizEdge = Math.Abs(Math.Abs(local.X) - hw) <= tolerance
                                   && Math.Abs(local.Y) <= hh + tolerance;
                    if (onVertEdge || onHorizEdge) return mask;
                }
            }
            return null;
        }

        /// <summary>
        /// Works in the rotated local frame of the selected non-freeform mask. Corners are tested
        /// first with a 12-unit box, then sides with a 10-unit band. Near a corner, where both
        /// zones overlap, the corner result wins. On success exactly one of corner or side is set;
        /// the other stays None.
        /// </summary>
        private bool HitTestMaskHandles(Point mouseCanvasPos,
            out MaskInteractionCorner corner,
            out MaskInteractionSide side)
        {
            corner = MaskInteractionCorner.None;
            side   = MaskInteractionSide.None;

            var m = GetSelectedMaskItem();
            if (m == null || m.Width <= 0 || m.Height <= 0 || m.ShapeType == MaskShapeType.Freeform) return false;

            Point center = new Point(m.X + m.Width / 2, m.Y + m.Height / 2);
            Point local  = CanvasToMaskLocal(mouseCanvasPos, center, m.Rotation);
            double hw = m.Width / 2, hh = m.Height / 2;

            const double cHit = 12.0;
            if (Math.Abs(local.X + hw) <= cHit && Math.Abs(local.Y + hh) <= cHit)
            { corner = MaskInteractionCorner.TopLeft; return true; }
            if (Math.Abs(local.X - hw) <= cHit && Math.Abs(local.Y + hh) <= cHit)
            { corner = MaskInteractionCorner.TopRight; return true; }
            if (Math.Abs(local.X - hw) <= cHit && Math.Abs(local.Y - hh) <= cHit)
            { corner = MaskInteractionCorner.BottomRight; return true; }
            if (Math.Abs(local.X + hw) <= cHit && Math.Abs(local.Y - hh) <= cHit)
            { corner = MaskInteractionCorner.BottomLeft; return true; }

            const double sHit = 10.0;
            if (Math.Abs(local.Y + hh) <= sHit && Math.Abs(local.X) <= hw + sHit)
            { side = MaskInteractionSide.Top;    return true; }
            if (Math.Abs(local.Y - hh) <= sHit && Math.Abs(local.X) <= hw + sHit)
            { side = MaskInteractionSide.Bottom; return true; }
            if (Math.Abs(local.X + hw) <= sHit && Math.Abs(local.Y) <= hh + sHit)
            { side = MaskInteractionSide.Left;   return true; }
            if (Math.Abs(local.X - hw) <= sHit && Math.Abs(local.Y) <= hh + sHit)
            { side = MaskInteractionSide.Right;  return true; }

            return false;
        }

        /// <summary>
        /// Nothing changes when there is no active mask effect. Otherwise the order is: the
        /// invert-button rectangle, then rotation brackets, then the Ctrl pen and add-vertex cases,
        /// then resize handles, then the mask body. If nothing matches, or no mask is selected, the
        /// draw cursor is used.
        /// </summary>
        private void UpdateMaskHoverCursor(Point mouseCanvasPos)
        {
            var maskEffect = GetActiveMaskEffect();
            if (maskEffect == null) return;

            var m = maskEffect.SelectedMaskItem;
            // A non-empty _invertButtonHitRect rectangle under the pointer takes priority over every mask hit test,
            // so the hand cursor wins even over rotation brackets and handles.
            if (m != null && !_invertButtonHitRect.IsEmpty && _invertButtonHitRect.Contains(mouseCanvasPos))
            {
                PreviewCanvasClickLayer.Cursor = Cursors.Hand;
                return;
            }

            // Rotation brackets
            if (m != null && HitTestRotationBrackets(mouseCanvasPos, out _))
            {
                PreviewCanvasClickLayer.Cursor = Cursors.SizeAll;
                return;
            }

            // Modifier state is read live on each call, not from the triggering event.
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

            // ── CTRL+Hover (Pen) cursor when inside a mask while CTRL is held ──
            if (ctrl && m != null)
            {
                if (HitTestFreeformHandles(m, mouseCanvasPos, out var pIdx, out var sIdx))
                {
                    if (pIdx >= 0 || sIdx >= 0)
                    {
                        PreviewCanvasClickLayer.Cursor = Cursors.Pen;
                        return;
                    }
                }
                // This tests every mask in the effect, not only the selected one. So with Ctrl
                // held, the edge of another mask also shows the pen.
                if (HitTestMaskEdge(maskEffect, mouseCanvasPos) != null)
                {
                    PreviewCanvasClickLayer.Cursor = Cursors.Pen;
                    return;
                }
                if (IsPointInsideMask(mouseCanvasPos, m))
                {
                    PreviewCanvasClickLayer.Cursor = Cursors.Arrow; // Add-vertex pointer
                    return;
                }
            }

            // Corner and side hits both pick their cursor through GetCornerCursor, using the
            // mask's unrotated centre.
            if (m != null && m.ShapeType != MaskShapeType.Freeform &&
                HitTestMaskHandles(mouseCanvasPos, out var corner, out var side))
            {
                if (corner != MaskInteractionCorner.None)
                {
                    double midX = m.X + m.Width / 2;
                    double midY = m.Y + m.Height / 2;
                    PreviewCanvasClickLayer.Cursor = GetCornerCursor(mouseCanvasPos, midX, midY);
                    return;
                }
                else if (side != MaskInteractionSide.None)
                {
                    double midX = m.X + m.Width / 2;
                    double midY = m.Y + m.Height / 2;
                    PreviewCanvasClickLayer.Cursor = GetCornerCursor(mouseCanvasPos, midX, midY);
                    return;
                }
            }

            if (m != null && IsPointInsideMask(mouseCanvasPos, m))
            {
                // Inside the mask, Ctrl shows the arrow used for adding vertices; without Ctrl it
                // shows the move cursor.
                PreviewCanvasClickLayer.Cursor = ctrl ? Cursors.Arrow : Cursors.SizeAll;
                return;
            }

            PreviewCanvasClickLayer.Cursor = MaskCursorHelper.GetMaskDrawCursor();
        }
        #endregion
    }
}
