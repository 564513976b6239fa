/*
 * Turns a list of mask shapes into one WPF geometry, then into either a black alpha brush or a
 * black-and-white PNG. Masks that are not inverted are grouped together, inverted masks are cut
 * out of a canvas-sized rectangle, and the two results are combined. BuildMaskBrush and
 * RenderMaskToPng both start from BuildCombinedGeometry, which calls BuildMaskGeometry once per
 * mask. Feather becomes a single blur whose radius is the largest feather of the masks. Both entry
 * points move their work onto the application dispatcher when one exists, and RenderMaskToPng
 * otherwise uses an STA thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace WelvoVan.Models;

public static class MaskEffectHelper
{
    public static Geometry? BuildCombinedGeometry(IEnumerable<MaskItem> masks, double canvasWidth, double canvasHeight)
    {
        // Masks with zero or negative width or height are dropped. A null list, or one with
        // nothing left, returns null.
        var validMasks = masks?.Where(m => m.Width > 0 && m.Height > 0).ToList();
        if (validMasks == null || validMasks.Count == 0) return null;

        // Canvas size is floored at 1 so the base rectangle used for inversion always has area;
        // for example, a width of 0 becomes 1.
        double w = Math.Max(1, canvasWidth);
        double h = Math.Max(1, canvasHeight);

        var rect = new RectangleGeometry(new Rect(0, 0, w, h));

        var additiveMasks = validMasks.Where(m => !m.IsInverted).ToList();
        var inverseMasks = validMasks.Where(m => m.IsInverted).ToList();

        Geometry? additive = null;
        if (additiveMasks.Count == 1)
            additive = BuildMaskGeometry(additiveMasks[0]);
        else if (additiveMasks.Count > 1)
        {
            // Overlapping shapes are grouped under the Nonzero fill rule rather than merged one by
            // one.
            var group = new GeometryGroup { FillRule = FillRule.Nonzero };
            foreach (var m in additiveMasks) group.Children.Add(BuildMaskGeometry(m));
            additive = group;
        }

        Geometry? inverse = null;
        if (inverseMasks.Count == 1)
            inverse = BuildMaskGeometry(inverseMasks[0]);
        else if (inverseMasks.Count > 1)
        {
            var group = new GeometryGroup { FillRule = FillRule.Nonzero };
            foreach (var m in inverseMasks) group.Children.Add(BuildMaskGeometry(m));
            inverse = group;
        }

        Geometry? final = null;
        if (additive != null && inverse != null)
        {
            // When both kinds are present, the first valid mask decides the order. If an inverted
            // circle comes first and an additive rectangle follows, the result is the whole canvas
            // minus the circle, with the rectangle filled back in. With the rectangle first, the
            // result is only the rectangle with the circle cut out of it.
            if (validMasks[0].IsInverted)
            {
                var invertedBase = new CombinedGeometry(GeometryCombineMode.Exclude, rect, inverse);
                final = new CombinedGeometry(GeometryCombineMode.Union, invertedBase, additive);
            }
            else
                final = new CombinedGeometry(GeometryCombineMode.Exclude, additive, inverse);
        }
        else if (additive != null)
            final = additive;
        else if (inverse != null)
            final = new CombinedGeometry(GeometryCombineMode.Exclude, rect, inverse);

        return final;
    }

    /// <summary>
    /// Masked shapes come out opaque black, and the rest of the canvas is black at unmaskedAlpha.
    /// </summary>
    public static Brush? BuildMaskBrush(IEnumerable<MaskItem> masks, double canvasWidth, double canvasHeight, byte unmaskedAlpha)
    {
        // Off the UI thread, the method runs itself again on the dispatcher. The result then goes
        // through ToFrozenBrush so the calling thread can use it. A brush that is already frozen
        // passes through unchanged.
        if (Application.Current?.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            return Application.Current.Dispatcher.Invoke(() =>
                ToFrozenBrush(BuildMaskBrush(masks, canvasWidth, canvasHeight, unmaskedAlpha), canvasWidth, canvasHeight));

        var validMasks = masks?.ToList();
        if (validMasks == null || validMasks.Count == 0) return null;

        var combined = BuildCombinedGeometry(validMasks, canvasWidth, canvasHeight);
        if (combined == null || combined.IsEmpty()) return null;

        var bounds = combined.Bounds;
        if (bounds.IsEmpty || (bounds.Width < 1 && bounds.Height < 1)) return null;

        // The feather maximum is taken over every mask passed in, including those
        // BuildCombinedGeometry skipped for having no size.
        double maxFeather = validMasks.Max(m => m.Feather);

        // A feather of 0.01 or less counts as none and gives a sharp DrawingBrush. It is frozen,
        // so it can be shared across threads.
        if (maxFeather <= 0.01)
        {
            // The base rectangle at unmaskedAlpha is drawn first and the opaque shapes on top, so
            // the shapes win where they overlap.
            var brush = new DrawingGroup();
            brush.Children.Add(new GeometryDrawing(
                new SolidColorBrush(Color.FromArgb(unmaskedAlpha, 0, 0, 0)),
                null,
                new RectangleGeometry(new Rect(0, 0, canvasWidth, canvasHeight))));
            brush.Children.Add(new GeometryDrawing(Brushes.Black, null, combined));
            // With Stretch None and absolute Viewbox and Viewport, the brush keeps canvas
            // coordinates 1:1 instead of scaling to whatever it paints.
            var db = new DrawingBrush(brush)
            {
                Stretch = Stretch.None,
                Viewbox = new Rect(0, 0, canvasWidth, canvasHeight),
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(0, 0, canvasWidth, canvasHeight),
                ViewportUnits = BrushMappingMode.Absolute
            };
            db.Freeze();
            return db;
        }

        // A blur can only be applied to an element, so a Canvas hosts a Path holding the geometry.
        // ClipToBounds keeps the blur from spreading past the canvas.
        var canvas = new Canvas { Width = canvasWidth, Height = canvasHeight };
        canvas.Background = new SolidColorBrush(Color.FromArgb(unmaskedAlpha, 0, 0, 0));
        canvas.ClipToBounds = true;

        // The blur radius is the largest feather, capped at 150; for example, a feather of 200
        // gives 150.
        var path = new System.Windows.Shapes.Path
        {
            Fill = Brushes.Black,
            Data = combined,
            Effect = new BlurEffect
            {
                Radius = Math.Clamp(maxFeather, 0, 150),
                RenderingBias = RenderingBias.Performance
            }
        };
        canvas.Children.Add(path);

        // The canvas belongs to no window, so layout is run by hand here; otherwise nothing would
        // size and place it before the brush draws it.
        canvas.Measure(new Size(canvasWidth, canvasHeight));
        canvas.Arrange(new Rect(0, 0, canvasWidth, canvasHeight));
        canvas.UpdateLayout();

        // AutoLayoutContent is off because layout was already done above. This brush is returned
        // unfrozen and stays tied to the thread that made it.
        var visualBrush = new VisualBrush(canvas)
        {
            Stretch = Stretch.None,
            Viewbox = new Rect(0, 0, canvasWidth, canvasHeight),
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, canvasWidth, canvasHeight),
            ViewportUnits = BrushMappingMode.Absolute,
            AutoLayoutContent = false
        };
        return visualBrush;
    }

    // A VisualBrush cannot be frozen, so it is rendered to a bitmap that can be used on any thread.
    private static Brush? ToFrozenBrush(Brush? brush, double width, double height)
    {
        if (brush == null || brush.IsFrozen) return brush;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
            dc.DrawRectangle(brush, null, new Rect(0, 0, width, height));
        // Pixel size is rounded up and floored at 1, at 96 DPI so one unit is one pixel; for
        // example, a width of 100.4 gives 101 pixels.
        var rtb = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(width)), Math.Max(1, (int)Math.Ceiling(height)), 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        rtb.Freeze();
        var imageBrush = new ImageBrush(rtb)
        {
            Stretch = Stretch.None,
            Viewbox = new Rect(0, 0, width, height),
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, width, height),
            ViewportUnits = BrushMappingMode.Absolute
        };
        imageBrush.Freeze();
        return imageBrush;
    }

    /// <summary>
    /// There are three routes. With a dispatcher, the work runs on it synchronously. With no
    /// dispatcher but an STA caller, it runs in place. Otherwise a new STA thread does it, and Join
    /// blocks until the file is written.
    /// </summary>
    public static void RenderMaskToPng(IEnumerable<MaskItem> masks, int width, int height, string filePath)
    {
        if (Application.Current?.Dispatcher != null)
        {
            if (Application.Current.Dispatcher.CheckAccess())
                DoRenderMaskToPng(masks, width, height, filePath);
            else
                Application.Current.Dispatcher.Invoke(() => DoRenderMaskToPng(masks, width, height, filePath));
            return;
        }

        if (System.Threading.Thread.CurrentThread.GetApartmentState() == System.Threading.ApartmentState.STA)
        {
            DoRenderMaskToPng(masks, width, height, filePath);
            return;
        }

        var thread = new System.Threading.Thread(() => DoRenderMaskToPng(masks, width, height, filePath));
        thread.SetApartmentState(System.Threading.ApartmentState.STA);
        thread.Start();
        thread.Join();
    }

    private static void DoRenderMaskToPng(IEnumerable<MaskItem> masks, int width, int height, string filePath)
    {
        // Unlike the brush path, this applies the size filter before taking the feather maximum.
        var validMasks = masks?.Where(m => m.Width > 0 && m.Height > 0).ToList();
        if (validMasks == null || validMasks.Count == 0) return;

        var combined = BuildCombinedGeometry(validMasks, width, height);
        if (combined == null || combined.IsEmpty()) return;

        double maxFeather = validMasks.Max(m => m.Feather);

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The PNG is black where unmasked and white where masked, with grey only in blurred
            // edges.
            dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, width, height));

            if (maxFeather <= 0.01)
            {
                dc.DrawGeometry(Brushes.White, null, combined);
            }
            else
            {
                var canvas = new Canvas { Width = width, Height = height };
                canvas.Background = Brushes.Black;
                canvas.ClipToBounds = true;

                var path = new System.Windows.Shapes.Path
                {
                    Fill = Brushes.White,
                    Data = combined,
                    Effect = new BlurEffect
                    {
                        Radius = Math.Clamp(maxFeather, 0, 150),
                        RenderingBias = RenderingBias.Performance
                    }
                };
                canvas.Children.Add(path);

                canvas.Measure(new Size(width, height));
                canvas.Arrange(new Rect(0, 0, width, height));
                canvas.UpdateLayout();

                // The blurred canvas also has a black background, so it fully covers the rectangle
                // drawn first.
                var visualBrush = new VisualBrush(canvas);
                dc.DrawRectangle(visualBrush, null, new Rect(0, 0, width, height));
            }
        }

        var rtb = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(rtb));
        // File.Create overwrites any existing file at filePath.
        using var fs = File.Create(filePath);
        encoder.Save(fs);
    }

    /// <summary>
    /// The center of the X, Y, Width, Height box is the pivot for every shape's rotation, in
    /// degrees. Rotations with a magnitude of 0.001 or less are skipped.
    /// </summary>
    internal static Geometry BuildMaskGeometry(MaskItem m)
    {
        double cx = m.X + m.Width / 2.0;
        double cy = m.Y + m.Height / 2.0;

        if (m.ShapeType == MaskShapeType.Circle)
        {
            // Radii are half the width and height, each at least 1.
            var ellipse = new EllipseGeometry(
                new Point(cx, cy),
                Math.Max(1, m.Width / 2.0),
                Math.Max(1, m.Height / 2.0));
            if (Math.Abs(m.Rotation) > 0.001)
                ellipse.Transform = new RotateTransform(m.Rotation, cx, cy);
            return ellipse;
        }

        // A freeform mask needs at least three points. With fewer, it falls through to the
        // rectangle built from X, Y, Width and Height.
        if (m.ShapeType == MaskShapeType.Freeform && m.Points != null && m.Points.Count >= 3)
        {
            var figure = new PathFigure
            {
                StartPoint = new Point(m.Points[0].X, m.Points[0].Y),
                IsClosed = true,
                IsFilled = true,
            };
            // Each point starts the edge to the next point, and the modulo wraps the last edge
            // back to the first; three points give 0→1, 1→2, 2→0. A control point on the starting
            // point turns that edge into a quadratic curve.
            for (int i = 0; i < m.Points.Count; i++)
            {
                var p = m.Points[i];
                var next = m.Points[(i + 1) % m.Points.Count];
                if (p.HasControlPoint)
                    figure.Segments.Add(new QuadraticBezierSegment(
                        new Point(p.ControlX, p.ControlY), new Point(next.X, next.Y), true));
                else
                    figure.Segments.Add(new LineSegment(new Point(next.X, next.Y), true));
            }
            var pathGeo = new PathGeometry();
            pathGeo.Figures.Add(figure);
            if (Math.Abs(m.Rotation) > 0.001)
                pathGeo.Transform = new RotateTransform(m.Rotation, cx, cy);
            return pathGeo;
        }

        // The corner radius is used on both axes, and width and height are each floored at 1.
        var rect = new RectangleGeometry(
            new Rect(m.X, m.Y, Math.Max(1, m.Width), Math.Max(1, m.Height)),
            m.CornerRadius, m.CornerRadius);
        if (Math.Abs(m.Rotation) > 0.001)
            rect.Transform = new RotateTransform(m.Rotation, cx, cy);
        return rect;
    }
}
