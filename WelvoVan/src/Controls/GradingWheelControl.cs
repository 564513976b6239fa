/*
 * Draws a hue/saturation wheel from a cached HSV bitmap and lets the user move a handle on it,
 * keeping Hue, Saturation and Luminance as two-way dependency properties. RenderWheelBitmap
 * rebuilds the spectrum on load and resize. OnRender draws that bitmap scaled to the current
 * radius, then guide rings, a crosshair and a handle at angle Hue and distance Saturation. A mouse
 * press records where the handle was, and each move adds a scaled offset to that point and turns
 * it back into polar values. Code that changes several values at once sets _isUpdatingValues so
 * the per-property callbacks stay quiet, then repaints and raises GradingChanged once itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WelvoVan.Controls
{
    /// <summary>
    /// A color grading wheel control that displays an HSV color spectrum.
    /// - Hue: Radial angle around the center (0-360°)
    /// - Saturation: Radial distance from center (0-100%)
    /// </summary>
    public class GradingWheelControl : Control
    {
        #region Dependency Properties

        /// <summary>
        /// Hue is in degrees, and OnRender and ProcessMouseDrag both measure it with screen y
        /// pointing down. So 0 lies to the right of the center and 90 lies straight below it.
        /// </summary>
        public static readonly DependencyProperty HueProperty =
            DependencyProperty.Register(nameof(Hue), typeof(double), typeof(GradingWheelControl),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValuePropertyChanged));

        /// <summary>
        /// Saturation is a percentage, so 100 places the handle on the rim of the drawn wheel.
        /// </summary>
        public static readonly DependencyProperty SaturationProperty =
            DependencyProperty.Register(nameof(Saturation), typeof(double), typeof(GradingWheelControl),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValuePropertyChanged));

        public static readonly DependencyProperty LuminanceProperty =
            DependencyProperty.Register(nameof(Luminance), typeof(double), typeof(GradingWheelControl),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnLuminancePropertyChanged));

        /// <summary>
        /// The default title and subtitle come from the resource strings named here and can be
        /// overridden per instance.
        /// </summary>
        public static readonly DependencyProperty WheelTitleProperty =
            DependencyProperty.Register(nameof(WheelTitle), typeof(string), typeof(GradingWheelControl),
                new PropertyMetadata(Strings.Culori.Libraries.WelvoVanResources.gh_bj));

        public static readonly DependencyProperty WheelSubtitleProperty =
            DependencyProperty.Register(nameof(WheelSubtitle), typeof(string), typeof(GradingWheelControl),
                new PropertyMetadata(Strings.Culori.Libraries.WelvoVanResources.gh_bk));

        /// <summary>
        /// The default is one brush object given as metadata, so every wheel that leaves BadgeBrush
        /// unset shares the same instance.
        /// </summary>
        public static readonly DependencyProperty BadgeBrushProperty =
            DependencyProperty.Register(nameof(BadgeBrush), typeof(Brush), typeof(GradingWheelControl),
                new PropertyMetadata(new SolidColorBrush(Color.FromRgb(59, 130, 246))));

        #endregion

        #region Bindable Properties
        public double Hue
        {
            get => (double)GetValue(HueProperty);
            // The clamp applies only to assignments made through this wrapper. WPF bindings and
            // direct SetValue calls store the value as given.
            set => SetValue(HueProperty, Math.Clamp(value, 0.0, 360.0));
        }

        public double Saturation
        {
            get => (double)GetValue(SaturationProperty);
            set => SetValue(SaturationProperty, Math.Clamp(value, 0.0, 100.0));
        }

        public double Luminance
        {
            get => (double)GetValue(LuminanceProperty);
            // Unlike Hue and Saturation, Luminance is signed and runs from -100 to 100, with 0 as
            // the reset value used by ResetAll.
            set => SetValue(LuminanceProperty, Math.Clamp(value, -100.0, 100.0));
        }

        public string WheelTitle
        {
            get => (string)GetValue(WheelTitleProperty);
            set => SetValue(WheelTitleProperty, value);
        }

        public string WheelSubtitle
        {
            get => (string)GetValue(WheelSubtitleProperty);
            set => SetValue(WheelSubtitleProperty, value);
        }

        public Brush BadgeBrush
        {
            get => (Brush)GetValue(BadgeBrushProperty);
            set => SetValue(BadgeBrushProperty, value);
        }
        #endregion

        #region Events

        /// <summary>
        /// This is raised with EventArgs.Empty after any change from dragging, resetting or an
        /// outside property set. Handlers read the current values from the sender.
        /// </summary>
        public event EventHandler? GradingChanged;

        #endregion

        #region Private Fields & Mouse State

        /// <summary>
        /// The bitmap is reused while its pixel size stays the same, and is replaced when a resize
        /// changes it.
        /// </summary>
        private WriteableBitmap? _wheelBitmap;
        private bool _isDragging;
        /// <summary>
        /// While this is true, the property callbacks neither repaint nor raise GradingChanged.
        /// This lets a batch of assignments produce one repaint and one event.
        /// </summary>
        private bool _isUpdatingValues;

        /// <summary>
        /// These are the mouse position at the press and the handle's pixel position at that
        /// moment. Every move is measured against them, so the offset is cumulative from the press.
        /// </summary>
        private Point _dragStartPoint;
        private double _dragStartX;
        private double _dragStartY;

        #endregion

        #region Constructor

        /// <summary>
        /// The bitmap needs the real ActualWidth and ActualHeight, so it is built once the control
        /// is loaded and rebuilt on each size change.
        /// </summary>
        public GradingWheelControl()
        {
            ClipToBounds = true;
            Cursor = Cursors.Cross;
            MinWidth = 60;
            MinHeight = 60;

            // Re-render the spectrum bitmap whenever the control is resized or loaded.
            SizeChanged += (s, e) => RenderWheelBitmap();
            Loaded += (s, e) => RenderWheelBitmap();
        }

        #endregion

        #region Measure Override

        /// <summary>
        /// When the constraint is unbounded, the control asks for 120 in that direction. Otherwise
        /// it takes the whole constraint, at least 60. For example, inside a vertical StackPanel
        /// with width 300, it requests 300 by 120.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            // Secure a nice, square minimum footprint by default
            double width = double.IsInfinity(constraint.Width) || double.IsNaN(constraint.Width) ? 120 : Math.Max(60, constraint.Width);
            double height = double.IsInfinity(constraint.Height) || double.IsNaN(constraint.Height) ? 120 : Math.Max(60, constraint.Height);

            return new Size(width, height);
        }

        #endregion

        #region Property Change Callbacks

        /// <summary>
        /// Hue and Saturation share this callback. An outside change repaints the handle and
        /// notifies listeners, while changes made under _isUpdatingValues are left to the caller.
        /// </summary>
        private static void OnValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is GradingWheelControl wheel && !wheel._isUpdatingValues)
            {
                wheel.InvalidateVisual();
                wheel.GradingChanged?.Invoke(wheel, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Luminance is handled the same way as Hue and Saturation: repaint, then raise
        /// GradingChanged, unless a batch update is in progress.
        /// </summary>
        private static void OnLuminancePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Luminance slider change only requires re-rendering of the central preview circle
            if (d is GradingWheelControl wheel && !wheel._isUpdatingValues)
            {
                wheel.InvalidateVisual();
                wheel.GradingChanged?.Invoke(wheel, EventArgs.Empty);
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Reset Hue and Saturation to a clean, neutral grey state.
        /// </summary>
        public void ResetWheel()
        {
            // The flag keeps the two assignments from each firing the callback. The single repaint
            // and event follow below. A value that is already 0 would not fire the callback
            // anyway.
            _isUpdatingValues = true;
            Hue = 0.0;
            Saturation = 0.0;
            _isUpdatingValues = false;

            InvalidateVisual();
            GradingChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reset all HSV parameters including luminance/value.
        /// </summary>
        public void ResetAll()
        {
            _isUpdatingValues = true;
            Hue = 0.0;
            Saturation = 0.0;
            Luminance = 0.0;
            _isUpdatingValues = false;

            InvalidateVisual();
            GradingChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Bitmap Generation

        /// <summary>
        /// Pre-calculates the HSV color spectrum wheel into a WriteableBitmap.
        /// </summary>
        private void RenderWheelBitmap()
        {
            double size = Math.Min(ActualWidth, ActualHeight);
            // The resolution is held between 30 and 300 pixels. A 500 by 400 control renders at
            // 300 pixels, and a control with no size yet renders at 30. OnRender stretches the
            // result to the actual wheel size.
            int pixelSize = (int)Math.Max(30, Math.Min(size, 300)); // clamp resolution for efficiency

            if (pixelSize <= 0)
                return;

            // A new bitmap is made only when the square size changes. Otherwise the existing one
            // is overwritten in place.
            if (_wheelBitmap == null || _wheelBitmap.PixelWidth != pixelSize || _wheelBitmap.PixelHeight != pixelSize)
            {
                _wheelBitmap = new WriteableBitmap(pixelSize, pixelSize, 96, 96, PixelFormats.Bgra32, null);
            }

            int w = pixelSize;
            int h = pixelSize;
            int stride = w * 4;
            byte[] pixels = new byte[h * stride];

            double cx = w / 2.0;
            double cy = h / 2.0;
            // The 2-pixel inset leaves room for the soft edge. For a 150-pixel bitmap, cx is 75
            // and radius is 73.
            double radius = Math.Min(cx, cy) - 2.0;

            for (int y = 0; y < h; y++)
            {
                double dy = y - cy;
                for (int x = 0; x < w; x++)
                {
                    double dx = x - cx;
                    double dist = Math.Sqrt(dx * dx + dy * dy);

                    int index = y * stride + x * 4;

                    if (dist <= radius)
                    {
                        // HSV Calculation:
                        double normalizedDist = dist / radius;

                        // Hue = Angle (0-360)
                        double angleRad = Math.Atan2(dy, dx);
                        // Atan2 uses y growing downward, so hue increases clockwise. This matches
                        // the Cos/Sin placement in OnRender, so the handle sits over its own
                        // color.
                        double hueDeg = angleRad * 180.0 / Math.PI;
                        if (hueDeg < 0) hueDeg += 360.0;

                        // Saturation = Distance from center (0.0 to 1.0)
                        // To mimic classic color wheels (where edges not highly saturated), slightly scale value:
                        double sat = normalizedDist * 0.85; // Max saturation rim is 85% saturated
                        // At the center, sat is 0 and val is 0.45, giving grey. At the rim, sat is
                        // 0.85 and val is 0.60.
                        double val = 0.45 + normalizedDist * 0.15; // Darker core, brighter towards the rim

                        HsvToRgb(hueDeg, sat, val, out byte r, out byte g, out byte b);

                        // Smooth anti-aliased edge
                        byte alpha = 255;
                        // Only the last 1.5 pixels fade. With radius 73, a pixel at distance 72.25
                        // gets alpha (0.75 / 1.5) × 255 = 127, and one at 73 gets 0.
                        if (dist > radius - 1.5)
                        {
                            alpha = (byte)Math.Clamp((int)((radius - dist) / 1.5 * 255.0), 0, 255);
                        }

                        // Bgra32 layout
                        pixels[index] = b;
                        pixels[index + 1] = g;
                        pixels[index + 2] = r;
                        pixels[index + 3] = alpha;
                    }
                    else
                    {
                        // Transparent outside circle
                        pixels[index] = 0;
                        pixels[index + 1] = 0;
                        pixels[index + 2] = 0;
                        pixels[index + 3] = 0;
                    }
                }
            }

            // Every byte in the buffer was written above, so the whole rectangle is copied with
            // stride w × 4. The repaint is what draws the new bitmap.
            _wheelBitmap.WritePixels(new Int32Rect(0, 0, w, h), pixels, stride, 0);
            InvalidateVisual();
        }

        #endregion

        #region Rendering

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            double width = ActualWidth;
            double height = ActualHeight;

            // Before layout the size is zero, and nothing is drawn.
            if (width <= 0 || height <= 0)
                return;

            double diameter = Math.Min(width, height);
            double center_x = width / 2.0;
            double center_y = height / 2.0;
            // This radius formula is repeated in OnMouseLeftButtonDown and ProcessMouseDrag, so
            // the handle, the press position and the drag mapping agree. For 200 by 150, the
            // diameter is 150 and the radius is 71.
            double radius = Math.Max(10.0, diameter / 2.0 - 4.0);

            // 1. Draw outer container ring and backboard
            var bgBrush = new SolidColorBrush(Color.FromRgb(15, 17, 23));
            var ringPen = new Pen(new SolidColorBrush(Color.FromArgb(90, 255, 255, 255)), 1.2);

            // The dark backboard extends 2 pixels past the wheel and carries the faint outer ring.
            dc.DrawEllipse(bgBrush, ringPen, new Point(center_x, center_y), radius + 2, radius + 2);

            // 2. Draw the radial spectrum bitmap
            if (_wheelBitmap != null)
            {
                double imgSize = radius * 2;
                // The bitmap is scaled into the wheel's square. Its own colored disc sits 2 pixels
                // inside its edge, so the colors stop slightly short of the ring.
                dc.DrawImage(_wheelBitmap, new Rect(center_x - radius, center_y - radius, imgSize, imgSize));
            }

            // 3. Draw concentric "saturation" guidelines
            var gridPen = new Pen(new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)), 0.75);
            // The guide rings mark roughly one third and two thirds of full saturation.
            dc.DrawEllipse(null, gridPen, new Point(center_x, center_y), radius * 0.33, radius * 0.33);
            dc.DrawEllipse(null, gridPen, new Point(center_x, center_y), radius * 0.66, radius * 0.66);

            // Diameter crosshair
            var crossPen = new Pen(new SolidColorBrush(Color.FromArgb(45, 255, 255, 255)), 0.75);
            dc.DrawLine(crossPen, new Point(center_x - radius * 0.9, center_y), new Point(center_x + radius * 0.9, center_y));
            dc.DrawLine(crossPen, new Point(center_x, center_y - radius * 0.9), new Point(center_x, center_y + radius * 0.9));

            // Small center hub
            var hubPen = new Pen(new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)), 1.0);
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)), hubPen, new Point(center_x, center_y), 3, 3);

            // 4. Calculate active position
            double sat01 = Math.Clamp(Saturation / 100.0, 0.0, 1.0);
            double angleRadians = Hue * Math.PI / 180.0;
            double distance = sat01 * radius;

            double dot_x = center_x + distance * Math.Cos(angleRadians);
            // For example, with Hue 90 and Saturation 50 on a 200 by 150 control, the handle is
            // drawn at (100, 75 + 35.5).
            double dot_y = center_y + distance * Math.Sin(angleRadians);

            // 5. Render color handle 
            HsvToRgb(Hue, sat01, 1.0, out byte dr, out byte dg, out byte db);
            // The fill uses full value, not the darker shading of the wheel. Near zero saturation
            // it shows white instead of an almost-grey hue.
            Color dotColor = sat01 < 0.01 ? Colors.White : Color.FromRgb(dr, dg, db);

            // Shadow / Outer dark ring
            dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb(180, 0, 0, 0)), 3.0), new Point(dot_x, dot_y), 6.5, 6.5);
            // White selection border
            dc.DrawEllipse(null, new Pen(Brushes.White, 1.8), new Point(dot_x, dot_y), 5.5, 5.5);
            // Active color fill
            dc.DrawEllipse(new SolidColorBrush(dotColor), null, new Point(dot_x, dot_y), 3.5, 3.5);
        }

        #endregion

        #region Mouse Interaction

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Capture keeps move events coming when the pointer leaves the control. The press
            // itself changes no values; only movement does.
            CaptureMouse();
            _isDragging = true;

            _dragStartPoint = e.GetPosition(this);

            // Record current pixel position of the indicator thumb
            double width = ActualWidth;
            double height = ActualHeight;
            // With no size, the previous drag start position is kept.
            if (width > 0 && height > 0)
            {
                double center_x = width / 2.0;
                double center_y = height / 2.0;
                double diameter = Math.Min(width, height);
                double radius = Math.Max(10.0, diameter / 2.0 - 4.0);

                double sat01 = Math.Clamp(Saturation / 100.0, 0.0, 1.0);
                double angleRadians = Hue * Math.PI / 180.0;
                double distance = sat01 * radius;

                // These are the same formulas OnRender uses to place the handle, so a drag starts
                // from exactly where the handle is drawn.
                _dragStartX = center_x + distance * Math.Cos(angleRadians);
                _dragStartY = center_y + distance * Math.Sin(angleRadians);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            if (_isDragging)
            {
                Point currentPoint = e.GetPosition(this);
                ProcessMouseDrag(currentPoint);
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);

            if (_isDragging)
            {
                _isDragging = false;
                // Releasing capture also triggers OnLostMouseCapture, which clears the flag again.
                ReleaseMouseCapture();
            }
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // This also ends a drag when capture is taken away by something other than the button
            // release.
            _isDragging = false;
        }

        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            // A double-click also delivers the preceding press, so a drag has already started and
            // is ended here. The reset returns Hue and Saturation to 0 and leaves Luminance as is.
            if (_isDragging)
            {
                _isDragging = false;
                ReleaseMouseCapture();
            }
            ResetWheel();
        }

        private void ProcessMouseDrag(Point currentPosition)
        {
            double width = ActualWidth;
            double height = ActualHeight;

            // Without a size there is no radius to map against, so the move is ignored.
            if (width <= 0 || height <= 0)
                return;

            double center_x = width / 2.0;
            double center_y = height / 2.0;
            double diameter = Math.Min(width, height);
            double radius = Math.Max(10.0, diameter / 2.0 - 4.0);

            // The factor is read on every move and scales the whole offset since the press.
            // Pressing or releasing Shift mid-drag therefore rescales the full offset at once.
            double sensitivity = (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                               ? 0.04
                               : 0.15;

            double deltaX = (currentPosition.X - _dragStartPoint.X) * sensitivity;
            double deltaY = (currentPosition.Y - _dragStartPoint.Y) * sensitivity;

            // Movement is relative, not absolute. Dragging 100 pixels right moves the handle 15
            // pixels, or 4 pixels with Shift held.
            double newX = _dragStartX + deltaX;
            double newY = _dragStartY + deltaY;

            // Coordinate relative to center
            double rawDx = newX - center_x;
            double rawDy = newY - center_y;

            double distance = Math.Sqrt(rawDx * rawDx + rawDy * rawDy);

            // Snap to center (neutral drop zone)
            if (distance <= 2.5)
            {
                _isUpdatingValues = true;
                Hue = 0.0;
                Saturation = 0.0;
                _isUpdatingValues = false;

                InvalidateVisual();
                GradingChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Map Cartesian coordinates to polar HSV values
            double angleRad = Math.Atan2(rawDy, rawDx);
            double angleDeg = angleRad * 180.0 / Math.PI;
            if (angleDeg < 0)
                angleDeg += 360.0;

            // Going past the rim keeps the angle but caps saturation at 100. With radius 71, a
            // point 35.5 pixels to the right gives Hue 0 and Saturation 50.
            double sat01 = Math.Clamp(distance / radius, 0.0, 1.0);

            // Update using setters to clamp bounds
            _isUpdatingValues = true;
            // Values are rounded to one decimal. The flag keeps the two setter callbacks quiet so
            // that only the event below is raised.
            Hue = Math.Round(angleDeg, 1);
            Saturation = Math.Round(sat01 * 100.0, 1);
            _isUpdatingValues = false;

            InvalidateVisual();
            GradingChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Callers here pass hue in degrees and saturation and value in the range 0 to 1.
        /// </summary>
        private static void HsvToRgb(double h, double s, double v, out byte r, out byte g, out byte b)
        {
            ColorWheelControl.HsvToRgb(h, s, v, out r, out g, out b);
        }

        #endregion
    }
}
