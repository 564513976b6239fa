/*
 * Draws the mask-editing overlay on MaskOverlayCanvas and rebuilds it from scratch on every call.
 * It draws a dashed ghost of a shape while one is being dragged out. It then outlines each mask of
 * the active effect as a freeform path, a rotated ellipse or a rotated rounded rectangle. The
 * selected mask also gets resize handles, rotation brackets, a center anchor and an invert toggle
 * button. The helper methods add to the same canvas and place their points with MaskLocalToCanvas,
 * so handles turn with the mask. Every element is created with IsHitTestVisible false, and the
 * button's clickable area is kept in _invertButtonHitRect instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Media = System.Windows.Media;
using WelvoVan.Models;

namespace WelvoVan.Views
{
    public partial class PreviewView
    {
        /// <summary>
        /// Returns without touching anything when the canvas is absent. Otherwise it clears the
        /// canvas first, so repeated calls never stack shapes, and then stops early when the editor
        /// is inactive or there is no active effect.
        /// </summary>
        public void RenderMaskOverlay()
        {
            if (MaskOverlayCanvas == null) return;

            // Clearing happens before the later early returns, so leaving the editor or losing the
            // active effect still removes stale outlines and handles.
            MaskOverlayCanvas.Children.Clear();

            if (!IsMaskEditorActive())
            {
                // The canvas is collapsed only here; an active editor with no active effect leaves
                // a visible but empty canvas.
                MaskOverlayCanvas.Visibility = Visibility.Collapsed;
                return;
            }

            MaskOverlayCanvas.Visibility = Visibility.Visible;

            var activeEffect = GetActiveMaskEffect();
            if (activeEffect == null) return;

            // WPF dash lengths are multiples of StrokeThickness, so this one pattern gives 9-unit
            // dashes on a 3-thick ghost and 15-unit dashes on a 5-thick selected outline.
            var dashedStroke = new DoubleCollection { 3, 3 };

            // Draw shape creation ghost while drawing
            if (_maskDragMode == MaskDragMode.DrawNew && _maskDrawRect.Width > 0 && _maskDrawRect.Height > 0)
            {
                // Only Circle gets an elliptical ghost; every other shape type, Freeform included,
                // is previewed as a rectangle.
                if (activeEffect.SelectedShapeType == MaskShapeType.Circle)
                {
                    var newCircle = new Ellipse
                    {
                        Width = _maskDrawRect.Width,
                        Height = _maskDrawRect.Height,
                        Stroke = Brushes.White,
                        StrokeThickness = 3,
                        StrokeDashArray = dashedStroke,
                        Fill = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)), // Very light fill for easier visibility
                        IsHitTestVisible = false
                    };
                    // Canvas children are placed by their attached Left/Top values, so the ghost's
                    // top-left corner sits at the drag rectangle's origin.
                    Canvas.SetLeft(newCircle, _maskDrawRect.X);
                    Canvas.SetTop(newCircle, _maskDrawRect.Y);
                    MaskOverlayCanvas.Children.Add(newCircle);
                }
                else
                {
                    var newRect = new Rectangle
                    {
                        Width = _maskDrawRect.Width,
                        Height = _maskDrawRect.Height,
                        Stroke = Brushes.White,
                        StrokeThickness = 3,
                        StrokeDashArray = dashedStroke,
                        Fill = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)),
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(newRect, _maskDrawRect.X);
                    Canvas.SetTop(newRect, _maskDrawRect.Y);
                    MaskOverlayCanvas.Children.Add(newRect);
                }
            }

            foreach (var mask in activeEffect.Masks)
            {
                // Masks with zero or negative size get no outline and no handles; the invert
                // button below applies the same test.
                if (mask.Width <= 0 || mask.Height <= 0) continue;

                bool isSelected = mask == activeEffect.SelectedMaskItem;
                // The selected mask is set apart by a thicker stroke (5 against 2.4) and by the
                // blue stroke color chosen further down.
                double strokeThickness = isSelected ? 5 : 2.4;

                // The center and half extents come from the unrotated box. For example, X=100,
                // Y=50, Width=200 and Height=80 give center (200,90), halfWidth 100 and halfHeight
                // 40.
                Point center = new Point(mask.X + mask.Width / 2.0, mask.Y + mask.Height / 2.0);
                double halfWidth = mask.Width / 2.0;
                double halfHeight = mask.Height / 2.0;

                // A closed polygon needs at least three vertices. A Freeform mask with fewer
                // points, or with null Points, falls through to the final else and is drawn as a
                // rectangle from its box.
                if (mask.ShapeType == MaskShapeType.Freeform && mask.Points != null && mask.Points.Count >= 3)
                {
                    // Draw freeform polygon path
                    var pathFigure = new PathFigure
                    {
                        StartPoint = new Point(mask.Points[0].X, mask.Points[0].Y),
                        IsClosed = true,
                        IsFilled = false
                    };

                    // Each vertex i adds the segment to vertex i+1, and the modulo wraps the last
                    // vertex back to vertex 0. With 4 points, i=3 targets point 0, so the closing
                    // edge can curve too.
                    for (int i = 0; i < mask.Points.Count; i++)
                    {
                        var p1 = mask.Points[i];
                        var p2 = mask.Points[(i + 1) % mask.Points.Count];

                        // A segment's curvature is taken from the control point stored on its
                        // starting vertex p1, not on its end vertex.
                        if (p1.HasControlPoint)
                        {
                            pathFigure.Segments.Add(new System.Windows.Media.QuadraticBezierSegment(
                                new Point(p1.ControlX, p1.ControlY),
                                new Point(p2.X, p2.Y),
                                true));
                        }
                        else
                        {
                            pathFigure.Segments.Add(new System.Windows.Media.LineSegment(
                                new Point(p2.X, p2.Y),
                                true));
                        }
                    }

                    // Vertex coordinates are used directly as canvas coordinates; unlike circles
                    // and rectangles, no rotation transform is applied to this path.
                    var pathGeom = new PathGeometry();
                    pathGeom.Figures.Add(pathFigure);

                    var shapePath = new System.Windows.Shapes.Path
                    {
                        Data = pathGeom,
                        Stroke = isSelected ? new SolidColorBrush(Color.FromRgb(0, 180, 255)) : Brushes.White,
                        StrokeThickness = strokeThickness,
                        StrokeDashArray = dashedStroke,
                        Fill = Brushes.Transparent,
                        IsHitTestVisible = false
                    };
                    MaskOverlayCanvas.Children.Add(shapePath);

                    // Draw vertex handles if selected
                    if (isSelected)
                    {
                        // The brackets and anchor for freeform masks use the center and extents
                        // from GetMaskCenterAndExtents rather than the box-derived values above.
                        // Vertex handles take the place of the eight box handles.
                        GetMaskCenterAndExtents(mask, out var cCenter, out var cHw, out var cHh);
                        RenderRotationBrackets(mask, cCenter, cHw, cHh);
                        RenderCenterAnchor(cCenter);

                        for (int i = 0; i < mask.Points.Count; i++)
                        {
                            var pt = mask.Points[i];
                            var handle = new Ellipse
                            {
                                Width = 10,
                                Height = 10,
                                Fill = Brushes.White,
                                Stroke = new SolidColorBrush(Color.FromRgb(0, 120, 215)),
                                StrokeThickness = 2,
                                IsHitTestVisible = false
                            };
                            // The 10-unit handle is shifted back by half its size so its middle
                            // lands exactly on the vertex.
                            Canvas.SetLeft(handle, pt.X - 5);
                            Canvas.SetTop(handle, pt.Y - 5);
                            MaskOverlayCanvas.Children.Add(handle);
                        }
                    }
                }
                else if (mask.ShapeType == MaskShapeType.Circle)
                {
                    // Ellipse geometry handling
                    var ellipseGeom = new EllipseGeometry(
                        center,
                        halfWidth,
                        halfHeight
                    );

                    // Apply rotation to the ellipse itself
                    if (Math.Abs(mask.Rotation) > 0.001)
                    {
                        // The rotation pivots on the ellipse's own center, so the ellipse turns in
                        // place. Angles within 0.001 of zero are treated as unrotated and get no
                        // transform.
                        ellipseGeom.Transform = new RotateTransform(mask.Rotation, center.X, center.Y);
                    }

                    var path = new System.Windows.Shapes.Path
                    {
                        Data = ellipseGeom,
                        Stroke = isSelected ? new SolidColorBrush(Color.FromRgb(0, 180, 255)) : Brushes.White,
                        StrokeThickness = strokeThickness,
                        StrokeDashArray = dashedStroke,
                        Fill = Brushes.Transparent,
                        IsHitTestVisible = false
                    };
                    MaskOverlayCanvas.Children.Add(path);

                    if (isSelected)
                    {
                        // Circles get the same eight handles as rectangles; they sit on the
                        // rotated bounding box, so the corner handles lie outside the ellipse.
                        RenderRectHandles(mask, center, halfWidth, halfHeight);
                        RenderRotationBrackets(mask, center, halfWidth, halfHeight);
                    }
                }
                else
                {
                    // Rectangle geometry handling
                    var rectGeom = new RectangleGeometry(
                        new Rect(-halfWidth, -halfHeight, mask.Width, mask.Height),
                        mask.CornerRadius,
                        mask.CornerRadius
                    );

                    // The rectangle geometry is built centred on the origin, so the
                    // RotateTransform, which has no pivot arguments, spins it about its middle;
                    // the translation then moves it to the mask center. Reversing the two would
                    // rotate it about the canvas origin instead. For example, a 200×80 mask spans
                    // -100..100 and -40..40 before the move.
                    var transformGroup = new TransformGroup();
                    if (Math.Abs(mask.Rotation) > 0.001)
                    {
                        transformGroup.Children.Add(new RotateTransform(mask.Rotation));
                    }
                    transformGroup.Children.Add(new TranslateTransform(center.X, center.Y));
                    rectGeom.Transform = transformGroup;

                    var path = new System.Windows.Shapes.Path
                    {
                        Data = rectGeom,
                        Stroke = isSelected ? new SolidColorBrush(Color.FromRgb(0, 180, 255)) : Brushes.White,
                        StrokeThickness = strokeThickness,
                        StrokeDashArray = dashedStroke,
                        Fill = Brushes.Transparent,
                        IsHitTestVisible = false
                    };
                    MaskOverlayCanvas.Children.Add(path);

                    if (isSelected)
                    {
                        RenderRectHandles(mask, center, halfWidth, halfHeight);
                        RenderRotationBrackets(mask, center, halfWidth, halfHeight);
                    }
                }
            }

            // --- RENDER INVERT MASK TOGGLE BUTTON BELOW ACTIVE MASK ---
            var activeMaskItem = activeEffect.SelectedMaskItem;
            // The button appears only for a selected mask of positive size. Otherwise the hit
            // rectangle is reset to Rect.Empty, so no click area is left where a previous button
            // was drawn.
            if (activeMaskItem != null && activeMaskItem.Width > 0 && activeMaskItem.Height > 0)
            {
                // The button is placed 100 units left of and 20 units below the point returned
                // here, rounded to one decimal. For example, a point of (300,400) puts the button
                // at (200,420).
                GetMaskBoundsOnCanvas(activeMaskItem, out double boundsX, out double boundsY);
                double btnX = Math.Round(boundsX - 100.0, 1);
                double btnY = Math.Round(boundsY + 20.0, 1);

                // The 200×56 button is padded by 6 units on every side, giving 212 = 200+12 and 68
                // = 56+12. The button itself takes no mouse input, so this rectangle is the only
                // record of its clickable area.
                _invertButtonHitRect = new Rect(btnX - 6, btnY - 6, 212, 68);

                // Keep the button visibly hollow (dark themed) when inactive, and filled when active
                bool isInvertActive = activeMaskItem.IsInverted;

                var invertButton = new System.Windows.Controls.Border
                {
                    Width = 200,
                    Height = 56,
                    CornerRadius = new CornerRadius(28),
                    Background = isInvertActive
                        ? new SolidColorBrush(Color.FromRgb(31, 111, 235))
                        : new SolidColorBrush(Color.FromRgb(22, 27, 34)),
                    BorderBrush = isInvertActive
                        ? new SolidColorBrush(Color.FromRgb(88, 166, 255))
                        : new SolidColorBrush(Color.FromRgb(68, 76, 86)),
                    BorderThickness = new Thickness(isInvertActive ? 2 : 1.5),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    IsHitTestVisible = false,
                    ToolTip = WelvoVan.Resources.PreviewView.InvertMaskHint,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = Colors.Black,
                        BlurRadius = 16,
                        ShadowDepth = 3,
                        Opacity = 0.65
                    }
                };

                var buttonText = new System.Windows.Controls.TextBlock
                {
                    Text = WelvoVan.Resources.PreviewView.InvertMask,
                    FontSize = 22,
                    FontWeight = FontWeights.Bold,
                    Foreground = isInvertActive ? Brushes.White : new SolidColorBrush(Color.FromRgb(230, 237, 243)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                invertButton.Child = buttonText;

                System.Windows.Controls.Canvas.SetLeft(invertButton, btnX);
                System.Windows.Controls.Canvas.SetTop(invertButton, btnY);
                // A Z-index of 100 keeps the button above the outlines and handles sharing the
                // canvas, which keep the default Z-index.
                System.Windows.Controls.Panel.SetZIndex(invertButton, 100);
                MaskOverlayCanvas.Children.Add(invertButton);
            }
            else
            {
                _invertButtonHitRect = Rect.Empty;
            }
        }

        /// <summary>
        /// Draws four bracket glyphs just outside the corners of the mask's box, turned with the
        /// mask. Each glyph gets an extra 90 degrees per corner, clockwise from top-left, so the
        /// same shape faces outward at every corner.
        /// </summary>
        private void RenderRotationBrackets(MaskItem mask, Point center, double hw, double hh)
        {
            void AddBracket(Point pos, double rotDeg)
            {
                // The glyph is defined in its own coordinates with (0,0) as the pivot; rotating
                // first and then translating puts that origin on the corner point.
                var data = Geometry.Parse("M16,28 L45,28 M16,28 L16,10 Q16,2 24,2");
                var tg = new TransformGroup();
                tg.Children.Add(new RotateTransform(rotDeg, 0, 0));
                tg.Children.Add(new TranslateTransform(pos.X, pos.Y));

                // The same geometry and transform are stroked twice: a wide dark outline first,
                // then a thinner blue stroke added after it so it draws on top. This keeps the
                // bracket readable over light and dark frames.
                var outlinePath = new Path
                {
                    Data = data,
                    Stroke = new SolidColorBrush(Color.FromArgb(220, 10, 15, 20)),
                    StrokeThickness = 4.5,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    RenderTransform = tg,
                    IsHitTestVisible = false
                };
                MaskOverlayCanvas.Children.Add(outlinePath);

                var iconPath = new Path
                {
                    Data = data,
                    Stroke = new SolidColorBrush(Color.FromRgb(88, 166, 255)),
                    StrokeThickness = 2.4,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    RenderTransform = tg,
                    IsHitTestVisible = false
                };
                MaskOverlayCanvas.Children.Add(iconPath);
            }

            // The corners are pushed out 22 units in mask-local space before mapping, so the
            // brackets follow the rotated box. For example, hw=100 and hh=40 give a top-left of
            // (-122,-62).
            Point tlLocal = new Point(-hw - 22, -hh - 22);
            Point trLocal = new Point(hw + 22, -hh - 22);
            Point brLocal = new Point(hw + 22, hh + 22);
            Point blLocal = new Point(-hw - 22, hh + 22);

            Point tl = MaskLocalToCanvas(tlLocal, center, mask.Rotation);
            Point tr = MaskLocalToCanvas(trLocal, center, mask.Rotation);
            Point br = MaskLocalToCanvas(brLocal, center, mask.Rotation);
            Point bl = MaskLocalToCanvas(blLocal, center, mask.Rotation);

            AddBracket(tl, mask.Rotation);
            AddBracket(tr, mask.Rotation + 90);
            AddBracket(br, mask.Rotation + 180);
            AddBracket(bl, mask.Rotation + 270);
        }

        /// <summary>
        /// Places square handles on the four corners and round handles on the four side midpoints.
        /// All are defined in mask-local coordinates and mapped through MaskLocalToCanvas with the
        /// mask's rotation, and the center anchor is added last.
        /// </summary>
        private void RenderRectHandles(MaskItem mask, Point center, double hw, double hh)
        {
            void AddCornerHandle(Point p)
            {
                var handle = new Rectangle
                {
                    Width = 10,
                    Height = 10,
                    Fill = Brushes.White,
                    Stroke = new SolidColorBrush(Color.FromRgb(0, 120, 215)),
                    StrokeThickness = 1.5,
                    IsHitTestVisible = false
                };
                // The 10-unit corner squares are offset by 5, and the 8-unit side dots below by 4,
                // so each is centred on its point.
                Canvas.SetLeft(handle, p.X - 5);
                Canvas.SetTop(handle, p.Y - 5);
                MaskOverlayCanvas.Children.Add(handle);
            }

            void AddSideHandle(Point p)
            {
                var handle = new Ellipse
                {
                    Width = 8,
                    Height = 8,
                    Fill = new SolidColorBrush(Color.FromRgb(0, 120, 215)),
                    Stroke = Brushes.White,
                    StrokeThickness = 1.2,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(handle, p.X - 4);
                Canvas.SetTop(handle, p.Y - 4);
                MaskOverlayCanvas.Children.Add(handle);
            }

            Point tlLoc = new Point(-hw, -hh);
            Point trLoc = new Point(hw, -hh);
            Point brLoc = new Point(hw, hh);
            Point blLoc = new Point(-hw, hh);
            Point topMidLoc = new Point(0, -hh);
            Point rightMidLoc = new Point(hw, 0);
            Point bottomMidLoc = new Point(0, hh);
            Point leftMidLoc = new Point(-hw, 0);

            Point tl = MaskLocalToCanvas(tlLoc, center, mask.Rotation);
            Point tr = MaskLocalToCanvas(trLoc, center, mask.Rotation);
            Point br = MaskLocalToCanvas(brLoc, center, mask.Rotation);
            Point bl = MaskLocalToCanvas(blLoc, center, mask.Rotation);
            Point topMid = MaskLocalToCanvas(topMidLoc, center, mask.Rotation);
            Point rightMid = MaskLocalToCanvas(rightMidLoc, center, mask.Rotation);
            Point bottomMid = MaskLocalToCanvas(bottomMidLoc, center, mask.Rotation);
            Point leftMid = MaskLocalToCanvas(leftMidLoc, center, mask.Rotation);

            AddCornerHandle(tl);
            AddCornerHandle(tr);
            AddCornerHandle(br);
            AddCornerHandle(bl);

            AddSideHandle(topMid);
            AddSideHandle(rightMid);
            AddSideHandle(bottomMid);
            AddSideHandle(leftMid);

            RenderCenterAnchor(center);
        }

        /// <summary>
        /// Draws a 9-unit dot with a 14-unit horizontal and vertical crosshair through the given
        /// point. The lines are added after the dot, so they draw across it.
        /// </summary>
        private void RenderCenterAnchor(Point center)
        {
            var dot = new Ellipse
            {
                Width = 9,
                Height = 9,
                Fill = Brushes.White,
                Stroke = new SolidColorBrush(Color.FromRgb(0, 150, 255)),
                StrokeThickness = 2,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(dot, center.X - 4.5);
            Canvas.SetTop(dot, center.Y - 4.5);
            MaskOverlayCanvas.Children.Add(dot);

            var crosshairH = new Line
            {
                X1 = center.X - 7,
                Y1 = center.Y,
                X2 = center.X + 7,
                Y2 = center.Y,
                Stroke = new SolidColorBrush(Color.FromRgb(0, 150, 255)),
                StrokeThickness = 1.4,
                IsHitTestVisible = false
            };
            MaskOverlayCanvas.Children.Add(crosshairH);

            var crosshairV = new Line
            {
                X1 = center.X,
                Y1 = center.Y - 7,
                X2 = center.X,
                Y2 = center.Y + 7,
                Stroke = new SolidColorBrush(Color.FromRgb(0, 150, 255)),
                StrokeThickness = 1.4,
                IsHitTestVisible = false
            };
            MaskOverlayCanvas.Children.Add(crosshairV);
        }
    }
}
