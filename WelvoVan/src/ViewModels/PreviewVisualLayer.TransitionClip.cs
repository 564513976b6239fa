/*
 * Works out the clip geometry that shapes a preview layer during a transition, and where the media
 * sits inside the canvas. EffectiveClipGeometry reads CropRect, ActiveTransitionKind,
 * TransitionProgress and IsTransitionOutgoing, then returns no clip, an empty clip, or a shape
 * from IncomingClip or OutgoingClip. For each shaped kind the outgoing clip is the complement of
 * the incoming one within the crop, built from shared helpers for the centre, half-diagonal, clock
 * sweep and diagonal sweep. MediaContentRect fits the media aspect ratio into the canvas, and
 * MediaContentMargin turns that rectangle into distances from the canvas edges.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Models;
using System;
using System.Windows;
using System.Windows.Media;

namespace WelvoVan.ViewModels;

/// <summary>
/// One visual layer of the preview canvas.
/// </summary>
public partial class PreviewVisualLayer : ObservableObject
{
    /// <summary>
    /// Effective clip geometry after transition wipes. Null means the layer
    /// is not clipped.
    /// </summary>
    public Geometry? EffectiveClipGeometry
    {
        get
        {
            Rect crop = CropRect;
            // A crop with no area still returns a geometry, so the layer is clipped to that
            // degenerate rectangle instead of being left unclipped by the null return below.
            if (crop.Width <= 0.0 || crop.Height <= 0.0)
            {
                return new RectangleGeometry(crop, 0.0, 0.0);
            }

            // Transitions without a shaped edge leave the layer unclipped; a
            // finished outgoing layer is hidden unless the kind is a cut.
            if (string.IsNullOrEmpty(ActiveTransitionKind)
                || ActiveTransitionKind == TransitionKind.Cut
                || ActiveTransitionKind.StartsWith(TransitionKind.MixPrefix, StringComparison.OrdinalIgnoreCase)
                || ActiveTransitionKind.StartsWith(TransitionKind.DissolvePrefix, StringComparison.OrdinalIgnoreCase)
                || ActiveTransitionKind == TransitionKind.FadeToBlack
                || ActiveTransitionKind == TransitionKind.FadeFromBlack
                || TransitionKind.IsDipToColour(ActiveTransitionKind)
                || TransitionKind.IsSoftTransition(ActiveTransitionKind))
            {
                // A progress of 0.999 or more counts as finished, which absorbs floating-point
                // shortfall near 1. A finished outgoing layer gets an empty rectangle, which hides
                // it, but a cut's outgoing layer stays unclipped.
                if (IsTransitionOutgoing && TransitionProgress >= 0.999 && ActiveTransitionKind != TransitionKind.Cut)
                {
                    return new RectangleGeometry(new Rect(0.0, 0.0, 0.0, 0.0));
                }
                return null;
            }

            // The same end-of-transition rule applies to shaped kinds: the outgoing layer is
            // hidden and the incoming layer is left unclipped.
            if (TransitionProgress >= 0.999)
            {
                return IsTransitionOutgoing
                    ? new RectangleGeometry(new Rect(0.0, 0.0, 0.0, 0.0))
                    : null;
            }

            // Progress of 0.999 or more has already returned, so the clamp here mainly turns
            // negative progress into 0. That gives zero-size rectangles rather than negative
            // widths.
            double progress = Math.Clamp(TransitionProgress, 0.0, 1.0);
            return IsTransitionOutgoing
                ? OutgoingClip(ActiveTransitionKind, crop, progress)
                : IncomingClip(ActiveTransitionKind, crop, progress);
        }
    }

    // --------------------------------------------------------------------
    // Clip of the incoming layer: the part of the crop already revealed.
    // --------------------------------------------------------------------
    private static Geometry IncomingClip(string? kind, Rect crop, double progress)
    {
        double width = crop.Width;
        double height = crop.Height;
        // Kinds are matched exactly here, while the prefix tests in EffectiveClipGeometry ignore
        // case. Wipe and slide kinds with the same direction share one clip shape.
        switch (kind)
        {
            case TransitionKind.WipeRight:
            case TransitionKind.SlideLeft:
                // Example: crop 0,0 200x100 at progress 0.25 reveals the rectangle 0,0 50x100.
                // WipeLeft below reveals 150,0 50x100 instead.
                return new RectangleGeometry(new Rect(crop.Left, crop.Top, width * progress, height), 0.0, 0.0);
            case TransitionKind.WipeLeft:
            case TransitionKind.SlideRight:
                return new RectangleGeometry(new Rect(crop.Left + width * (1.0 - progress), crop.Top, width * progress, height), 0.0, 0.0);
            case TransitionKind.WipeDown:
            case TransitionKind.SlideDown:
                return new RectangleGeometry(new Rect(crop.Left, crop.Top, width, height * progress), 0.0, 0.0);
            case TransitionKind.WipeUp:
            case TransitionKind.SlideUp:
                return new RectangleGeometry(new Rect(crop.Left, crop.Top + height * (1.0 - progress), width, height * progress), 0.0, 0.0);
            case TransitionKind.IrisOpen:
            case TransitionKind.SlideIrisOpen:
            {
                // Scaling by the half-diagonal makes the circle reach every crop corner at
                // progress 1. For a 300x400 crop the radius grows from 0 to 250.
                double radius = HalfDiagonal(crop) * progress;
                return new EllipseGeometry(Centre(crop), radius, radius);
            }
            case TransitionKind.IrisClose:
            case TransitionKind.SlideIrisClose:
            {
                // The shrinking circle is cut out of the crop, so the incoming layer shows outside
                // it. The 0.001 floor keeps the radius above zero when progress is 1.
                double radius = Math.Max(0.001, HalfDiagonal(crop) * (1.0 - progress));
                return new CombinedGeometry(
                    GeometryCombineMode.Exclude,
                    new RectangleGeometry(crop),
                    new EllipseGeometry(Centre(crop), radius, radius));
            }
            case TransitionKind.ClockWipe:
                return ClockSweep(crop, progress);
            case TransitionKind.DiagonalTopLeft:
                return DiagonalSweep(crop, progress, fromRight: false, fromBottom: false);
            case TransitionKind.DiagonalTopRight:
                return DiagonalSweep(crop, progress, fromRight: true, fromBottom: false);
            case TransitionKind.DiagonalBottomLeft:
                return DiagonalSweep(crop, progress, fromRight: false, fromBottom: true);
            case TransitionKind.DiagonalBottomRight:
                return DiagonalSweep(crop, progress, fromRight: true, fromBottom: true);
            default:
                // Kinds without a shape, including null, clip to the whole crop.
                return new RectangleGeometry(crop, 0.0, 0.0);
        }
    }

    // --------------------------------------------------------------------
    // Clip of the outgoing layer: the part of the crop not yet covered.
    // --------------------------------------------------------------------
    private static Geometry OutgoingClip(string? kind, Rect crop, double progress)
    {
        double width = crop.Width;
        double height = crop.Height;
        // Each case is the complement of the matching incoming case. Example: crop 0,0 200x100 at
        // progress 0.25 with WipeRight keeps 50,0 150x100, the part the incoming 0,0 50x100 has
        // not covered.
        switch (kind)
        {
            case TransitionKind.WipeRight:
            case TransitionKind.SlideLeft:
                return new RectangleGeometry(new Rect(crop.Left + width * progress, crop.Top, width * (1.0 - progress), height), 0.0, 0.0);
            case TransitionKind.WipeLeft:
            case TransitionKind.SlideRight:
                return new RectangleGeometry(new Rect(crop.Left, crop.Top, width * (1.0 - progress), height), 0.0, 0.0);
            case TransitionKind.WipeDown:
            case TransitionKind.SlideDown:
                return new RectangleGeometry(new Rect(crop.Left, crop.Top + height * progress, width, height * (1.0 - progress)), 0.0, 0.0);
            case TransitionKind.WipeUp:
            case TransitionKind.SlideUp:
                return new RectangleGeometry(new Rect(crop.Left, crop.Top, width, height * (1.0 - progress)), 0.0, 0.0);
            case TransitionKind.IrisOpen:
            case TransitionKind.SlideIrisOpen:
            {
                double radius = HalfDiagonal(crop) * progress;
                // The outgoing layer keeps whatever lies outside the growing iris.
                return new CombinedGeometry(
                    GeometryCombineMode.Exclude,
                    new RectangleGeometry(crop),
                    new EllipseGeometry(Centre(crop), radius, radius));
            }
            case TransitionKind.IrisClose:
            case TransitionKind.SlideIrisClose:
            {
                double radius = Math.Max(0.001, HalfDiagonal(crop) * (1.0 - progress));
                // The outgoing layer stays visible only inside the shrinking iris.
                return new EllipseGeometry(Centre(crop), radius, radius);
            }
            case TransitionKind.ClockWipe:
                // Clock and diagonal shapes are built for the incoming side and then subtracted
                // from the crop.
                return ExcludeFromCrop(crop, ClockSweep(crop, progress));
            case TransitionKind.DiagonalTopLeft:
                return ExcludeFromCrop(crop, DiagonalSweep(crop, progress, fromRight: false, fromBottom: false));
            case TransitionKind.DiagonalTopRight:
                return ExcludeFromCrop(crop, DiagonalSweep(crop, progress, fromRight: true, fromBottom: false));
            case TransitionKind.DiagonalBottomLeft:
                return ExcludeFromCrop(crop, DiagonalSweep(crop, progress, fromRight: false, fromBottom: true));
            case TransitionKind.DiagonalBottomRight:
                return ExcludeFromCrop(crop, DiagonalSweep(crop, progress, fromRight: true, fromBottom: true));
            default:
                return new RectangleGeometry(crop, 0.0, 0.0);
        }
    }

    private static Geometry ExcludeFromCrop(Rect crop, Geometry covered)
    {
        // Exclude mode leaves the crop area not covered by the second geometry.
        return new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(crop), covered);
    }

    private static Point Centre(Rect crop)
    {
        return new Point(crop.Left + crop.Width / 2.0, crop.Top + crop.Height / 2.0);
    }

    private static double HalfDiagonal(Rect crop)
    {
        // The distance from the crop centre to any of its corners.
        return Math.Sqrt(crop.Width * crop.Width + crop.Height * crop.Height) / 2.0;
    }

    /// <summary>
    /// Pie slice swept clockwise from twelve o'clock around the crop centre.
    /// </summary>
    private static PathGeometry ClockSweep(Rect crop, double progress)
    {
        Point centre = Centre(crop);
        // The full diagonal, twice the half-diagonal, keeps the arc beyond every crop corner, so
        // the slice covers each crop point the sweep has passed.
        double radius = Math.Sqrt(crop.Width * crop.Width + crop.Height * crop.Height);
        // With y growing downward, progress 0 gives -π/2, which is straight up. Progress 0.25
        // gives 0, three o'clock, and 0.5 gives six o'clock.
        double angle = progress * 2.0 * Math.PI - Math.PI / 2.0;

        var figure = new PathFigure { StartPoint = centre, IsClosed = true, IsFilled = true };
        // First edge from the centre up to twelve o'clock, where the sweep starts.
        figure.Segments.Add(new LineSegment(new Point(centre.X, centre.Y - radius), true));
        // The large-arc flag turns on above 0.5 because the swept angle then exceeds 180 degrees.
        // At progress 0 the arc ends where it starts.
        figure.Segments.Add(new ArcSegment(
            new Point(centre.X + radius * Math.Cos(angle), centre.Y + radius * Math.Sin(angle)),
            new Size(radius, radius),
            0.0,
            progress > 0.5,
            SweepDirection.Clockwise,
            true));

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    /// <summary>
    /// Triangle growing diagonally from one corner of the crop, cut to the crop.
    /// </summary>
    private static PathGeometry DiagonalSweep(Rect crop, double progress, bool fromRight, bool fromBottom)
    {
        double width = crop.Width;
        double height = crop.Height;
        // Doubling makes the leading edge meet the two adjacent corners at progress 0.5 and reach
        // the far corner at 1. The edge is the line x/reachX + y/reachY = 1 measured from the
        // origin corner.
        double reachX = width * progress * 2.0;
        double reachY = height * progress * 2.0;

        // The origin corner, the opposite edges and the step signs mirror one sweep for all four
        // corners.
        double originX = fromRight ? crop.Right : crop.Left;
        double farX = fromRight ? crop.Left : crop.Right;
        double stepX = fromRight ? -1.0 : 1.0;
        double originY = fromBottom ? crop.Bottom : crop.Top;
        double farY = fromBottom ? crop.Top : crop.Bottom;
        double stepY = fromBottom ? -1.0 : 1.0;

        var figure = new PathFigure { StartPoint = new Point(originX, originY), IsClosed = true, IsFilled = true };
        // Where the leading edge meets the origin's horizontal edge, clamped to the crop.
        figure.Segments.Add(new LineSegment(
            new Point(Math.Clamp(originX + stepX * reachX, crop.Left, crop.Right), originY), true));
        // Once the edge passes the far vertical side, the polygon adds the point where it crosses
        // that side. Example: a 200x100 crop at progress 0.75 has reachX 300, giving the point
        // 200,50.
        if (reachX > width)
        {
            figure.Segments.Add(new LineSegment(
                new Point(farX, Math.Clamp(originY + stepY * (reachX - width) * (height / width), crop.Top, crop.Bottom)), true));
        }
        // In the same way, once the edge passes the far horizontal side, a point is added where it
        // crosses that side. For the same example, reachY is 150, giving the point 100,100.
        if (reachY > height)
        {
            figure.Segments.Add(new LineSegment(
                new Point(Math.Clamp(originX + stepX * (reachY - height) * (width / height), crop.Left, crop.Right), farY), true));
        }
        // Closing point on the origin's vertical edge. The figure is closed back to the origin
        // corner.
        figure.Segments.Add(new LineSegment(
            new Point(originX, Math.Clamp(originY + stepY * reachY, crop.Top, crop.Bottom)), true));

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    /// <summary>
    /// Layout rectangle that represents the media content region within the
    /// program scene canvas. When media aspect exactly matches the canvas,
    /// this equals the full canvas. Otherwise it is the letterbox/pillarbox rect.
    /// </summary>
    public Rect MediaContentRect
    {
        get
        {
            // A bypassed transform or any non-positive size falls back to the full canvas, which
            // also avoids dividing by zero below.
            if (IsTransformBypassed || MediaWidth <= 0.0 || MediaHeight <= 0.0
                || CanvasWidth <= 0 || CanvasHeight <= 0)
            {
                return new Rect(0.0, 0.0, CanvasWidth, CanvasHeight);
            }
            double canvasRatio = (double)CanvasWidth / CanvasHeight;
            double mediaRatio = MediaWidth / MediaHeight;
            double fitWidth = CanvasWidth;
            double fitHeight = CanvasHeight;
            // Example: a 1920x1080 canvas (ratio about 1.78) with square media takes the else
            // branch, giving fitWidth 1080. Media with ratio 2.4 gives fitHeight 800 instead.
            if (mediaRatio >= canvasRatio)
            {
                // Content is wider than canvas, so fit width and add top/bottom bars.
                fitHeight = CanvasWidth / mediaRatio;
            }
            else
            {
                // Content is taller than canvas, so fit height and add left/right bars.
                fitWidth = CanvasHeight * mediaRatio;
            }
            // The fitted rectangle is centred, so the square example gets left 420 and top 0, and
            // the 2.4 example gets top 140.
            double left = (CanvasWidth - fitWidth) / 2.0;
            double top = (CanvasHeight - fitHeight) / 2.0;
            return new Rect(left, top, fitWidth, fitHeight);
        }
    }

    /// <summary>
    /// Thickness from canvas edges to the media content rect.
    /// </summary>
    public System.Windows.Thickness MediaContentMargin
    {
        get
        {
            var r = MediaContentRect;
            // The right and bottom margins are the canvas size minus the rectangle's far edge, and
            // no margin goes below zero. The square example gives 420, 0, 420, 0.
            return new System.Windows.Thickness(
                Math.Max(0.0, r.Left),
                Math.Max(0.0, r.Top),
                Math.Max(0.0, CanvasWidth - (r.Left + r.Width)),
                Math.Max(0.0, CanvasHeight - (r.Top + r.Height)));
        }
    }
}
