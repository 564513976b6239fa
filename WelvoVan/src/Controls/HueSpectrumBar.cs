using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WelvoVan.Controls
{
    /// <summary>
    /// A standalone, highly refined Hue-only spectrum bar slider.
    /// Renders a clean, smooth 1D rainbow spectrum (0° to 360°) covering the full length.
    /// Features three distinct input modes: dynamic mouse drag, scroll wheel (Shift = 5° steps), and keyboard arrows.
    /// </summary>
    public class HueSpectrumBar : Control
    {
        #region Dependency Properties

        /// <summary>
        /// As in the wheel, the 0–360 clamp lives only in the Hue setter; OnRender clamps again
        /// before drawing.
        /// </summary>
        public static readonly DependencyProperty HueProperty =
            DependencyProperty.Register(nameof(Hue), typeof(double), typeof(HueSpectrumBar),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnHuePropertyChanged));

        #endregion

        #region Bindable Properties

        /// <summary>
        /// The current Hue value in degrees (0.0 to 360.0).
        /// </summary>
        public double Hue
        {
            get => (double)GetValue(HueProperty);
            set => SetValue(HueProperty, Math.Clamp(value, 0.0, 360.0));
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised with the new value on every Hue change, whether from input or a binding; nothing
        /// batches or mutes it.
        /// </summary>
        public event EventHandler<double>? HueChanged;

        #endregion

        #region Private State

        private bool _isDragging;

        // A fully spectral rainbow brush covering the complete 360 degrees loop explicitly in a crisp horizontal direction
        private static readonly LinearGradientBrush SpectrumBrush;

        #endregion

        #region Static Constructor

        static HueSpectrumBar()
        {
            // A style keyed to this type is looked up in theme resources. The visuals below come
            // from OnRender either way.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(HueSpectrumBar),
                new FrameworkPropertyMetadata(typeof(HueSpectrumBar)));

            // One brush is shared by all instances. Freezing makes it read-only, which lets a
            // static brush be used from any instance and thread.
            SpectrumBrush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0.5),
                EndPoint = new Point(1, 0.5)
            };

            // Populate mapping for continuous hue representation at hue checkpoints
            SpectrumBrush.GradientStops.Add(new GradientStop(Color.FromRgb(239, 68, 68), 0.0));    // 0° / 360° Red
            // Stop offsets are hue/360, e.g. 30° gives 0.083 and 240° gives 0.667. These track
            // colors are chosen tints and differ from ColorFromHue, which fills the thumb with
            // pure spectral color.
            SpectrumBrush.GradientStops.Add(new GradientStop(Color.FromRgb(249, 115, 22), 0.083)); // 30° Orange
            SpectrumBrush.GradientStops.Add(new GradientStop(Color.FromRgb(234, 179, 8), 0.167));  // 60° Yellow
            SpectrumBrush.GradientStops.Add(new GradientStop(Color.FromRgb(34, 197, 94), 0.333)); // 120° Green
            SpectrumBrush.GradientStops.Add(new GradientStop(Color.FromRgb(6, 182, 212), 0.5)); // 180° Cyan
            SpectrumBrush.GradientStops.Add(new GradientStop(Color.FromRgb(59, 130, 246), 0.667)); // 240° Blue
            SpectrumBrush.GradientStops.Add(new GradientStop(Color.FromRgb(139, 92, 246), 0.778)); // 280° Purple
            SpectrumBrush.GradientStops.Add(new GradientStop(Color.FromRgb(236, 72, 153), 0.889)); // 320° Pink
            SpectrumBrush.GradientStops.Add(new GradientStop(Color.FromRgb(239, 68, 68), 1.0));     // 360° Red loop

            SpectrumBrush.Freeze();
        }

        #endregion

        #region Constructor

        public HueSpectrumBar()
        {
            // Lets the thumb and its offset shadow draw past the bounds on short bars.
            ClipToBounds = false;
            Focusable = true;
            Cursor = Cursors.Hand;
            MinHeight = 24;
            // A Height set locally here takes precedence over a style setter for Height.
            Height = 28.0;
        }

        #endregion

        #region Property Change Callbacks

        private static void OnHuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is HueSpectrumBar bar)
            {
                bar.InvalidateVisual();
                bar.HueChanged?.Invoke(bar, (double)e.NewValue);
            }
        }

        #endregion

        #region Rendering

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            double width = ActualWidth;
            double height = ActualHeight;

            // The track height is height − 4, so 4 px or less would give an empty or negative
            // rectangle.
            if (width <= 4 || height <= 4)
                return;

            double radius = 5.0;

            // 1. Build the smooth spectrum track background covering the full width
            Rect trackRect = new Rect(0, 2, width, height - 4);
            dc.DrawRoundedRectangle(SpectrumBrush, null, trackRect, radius, radius);

            // 2. Stroke track with high-contrast frame outline
            var borderPen = new Pen(new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)), 1.0);
            borderPen.Freeze();
            dc.DrawRoundedRectangle(null, borderPen, trackRect, radius, radius);

            // 3. Coordinate calculations
            // Hue 0 is pinned to leftmost (x = 0), Hue 360 is pinned to rightmost (x = width).
            var tickPen = new Pen(new SolidColorBrush(Color.FromArgb(60, 0, 0, 0)), 1.0);
            tickPen.Freeze();
            // Ticks every 30° from 30 to 330, 11 in all. On a 360 px bar they fall every 30 px.
            for (int tick = 30; tick < 360; tick += 30)
            {
                double xTick = (tick / 360.0) * width;
                dc.DrawLine(tickPen, new Point(xTick, height - 6), new Point(xTick, height - 2));
            }

            // 4. Calculate absolute handle x coordinates based on continuous Hue [0, 360]
            // No frame padding or clamping buffers; handle matches hue value 1:1.
            double clampedHue = Math.Clamp(Hue, 0.0, 360.0);
            double xActual = (clampedHue / 360.0) * width;
            double yCenter = height / 2.0;

            // Clamp drawing coordinates horizontally to fit the handle's full diameter
            double handleRadius = 9.0;
            // The thumb center is kept 9 px from each end so the whole circle stays on the bar, so
            // near the ends it sits off the exact hue position: on a 360 px bar, Hue 0 draws at x
            // 9. Math.Max keeps the bounds ordered on bars under 18 px wide, since Math.Clamp
            // throws when min exceeds max.
            var calculatedThumb = new Point(Math.Clamp(xActual, handleRadius, Math.Max(handleRadius, width - handleRadius)), yCenter);

            // Shadow
            var shadowBrush = new SolidColorBrush(Color.FromArgb(100, 0, 0, 0));
            shadowBrush.Freeze();
            dc.DrawEllipse(shadowBrush, null, new Point(calculatedThumb.X + 0.5, calculatedThumb.Y + 1.5), handleRadius + 1.5, handleRadius + 1.5);

            // White outline circle
            var thumbPen = new Pen(Brushes.White, 2.5);
            thumbPen.Freeze();

            // Inner solid color fill representing the live hue value
            var exactSelectedColor = ColorFromHue(clampedHue);
            var thumbBrush = new SolidColorBrush(exactSelectedColor);
            thumbBrush.Freeze();

            dc.DrawEllipse(thumbBrush, thumbPen, calculatedThumb, handleRadius, handleRadius);

            // Polished tiny centered hub
            var contrastBrush = exactSelectedColor.R * 0.299 + exactSelectedColor.G * 0.587 + exactSelectedColor.B * 0.114 > 130
                                ? Brushes.Black
                                : Brushes.White;
            // The hub color comes from weighted brightness. Pure yellow (255,255,0) scores 226 and
            // gets a black dot; pure blue (0,0,255) scores 29 and gets a white one.
            dc.DrawEllipse(contrastBrush, null, calculatedThumb, 1.5, 1.5);
        }

        #endregion

        #region Input Handling

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Focus on click so arrow keys work afterward. Unlike the wheel, a press sets Hue
            // straight to the click position.
            Focus();
            CaptureMouse();
            _isDragging = true;

            Point pos = e.GetPosition(this);
            UpdateHueFromMousePosition(pos.X);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_isDragging)
            {
                Point pos = e.GetPosition(this);
                UpdateHueFromMousePosition(pos.X);
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (_isDragging)
            {
                _isDragging = false;
                ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Ends the drag when capture is taken away without a button-up.
        /// </summary>
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            _isDragging = false;
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);

            // Hold SHIFT to scroll in coarser 5-degree steps
            double step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 5.0 : 1.0;
            // Only the sign of Delta counts, so one notch is one step whatever its size.
            if (e.Delta < 0)
                step = -step;

            // Wrap around natural spectrum loop cleanly
            double newHue = Hue + step;
            // Wraps at both ends: 359 + 1 gives 0, and 0 − 1 gives −1, then 359. So the scroll
            // wheel never yields 360.
            newHue %= 360.0;
            if (newHue < 0) newHue += 360.0;

            Hue = newHue;
            // Marking the event handled keeps it from bubbling on to parents.
            e.Handled = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            double step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 5.0 : 1.0;

            if (e.Key == Key.Left)
            {
                // Adding 360 before the modulo keeps the result non-negative: Hue 2 with step 5
                // gives 357.
                double newHue = (Hue - step + 360.0) % 360.0;
                Hue = newHue;
                e.Handled = true;
            }
            else if (e.Key == Key.Right)
            {
                // Wraps past the end: 358 + 5 gives 3, and Hue 360 + 1 gives 1.
                double newHue = (Hue + step) % 360.0;
                Hue = newHue;
                e.Handled = true;
            }
        }

        #endregion

        #region Mathematical Conversions

        private void UpdateHueFromMousePosition(double xPos)
        {
            double width = ActualWidth;
            // Zero width would divide by zero.
            if (width <= 0)
                return;

            // 1:1 mapping check using [0, width] limits directly without any clamping offsets
            double relativeX = Math.Clamp(xPos / width, 0.0, 1.0);
            // Under capture, xPos can fall outside the bar; the clamp above pins it to 0° or 360°.
            // Example: on a 300 px bar, x 75 gives 90.0°.
            double calculatedHue = relativeX * 360.0;

            Hue = Math.Round(calculatedHue, 1);
        }

        /// <summary>
        /// Converts a Hue value (0.0 to 360.0) into a fully saturated, bright Color.
        /// </summary>
        public static Color ColorFromHue(double hue)
        {
            // Folds any input, including negatives, into [0, 360): −30 gives 330, and 360 gives 0.
            double h = (hue % 360.0 + 360.0) % 360.0;
            double c = 1.0; // Chroma (max V * max S)
            double hPrime = h / 60.0;
            // x ramps linearly within each 60° sector. Example: 90° gives hPrime 1.5 and x 0.5, so
            // the color is (127, 255, 0), because the byte cast truncates 127.5.
            double x = c * (1.0 - Math.Abs(hPrime % 2.0 - 1.0));

            double r1 = 0, g1 = 0, b1 = 0;

            if (h < 60)
            {
                r1 = c; g1 = x;
            }
            else if (h < 120)
            {
                r1 = x; g1 = c;
            }
            else if (h < 180)
            {
                g1 = c; b1 = x;
            }
            else if (h < 240)
            {
                g1 = x; b1 = c;
            }
            else if (h < 300)
            {
                r1 = x; b1 = c;
            }
            else
            {
                r1 = c; b1 = x;
            }

            // Since value (V) = 1.0, computed prime channels are exact spectral RGB representations
            return Color.FromRgb(
                (byte)(r1 * 255.0),
                (byte)(g1 * 255.0),
                (byte)(b1 * 255.0));
        }

        /// <summary>
        /// Maps a Hue degree value to its friendly spectral grip color name.
        /// </summary>
        public static string GetColorName(double hue)
        {
            // Same folding as ColorFromHue, so 360 and −10 both read as Red.
            double normalized = (hue % 360.0 + 360.0) % 360.0;

            // Red wraps across 0° (345–15). The bands are Orange 15–45, Yellow 45–75, Green
            // 75–165, Cyan 165–195, Blue 195–255, Purple 255–295 and Pink 295–345, each including
            // its lower bound.
            if (normalized < 15.0 || normalized >= 345.0)
                return "Red";
            if (normalized < 45.0)
                return "Orange";
            if (normalized < 75.0)
                return "Yellow";
            if (normalized < 165.0)
                return "Green";
            if (normalized < 195.0)
                return "Cyan";
            if (normalized < 255.0)
                return "Blue";
            if (normalized < 295.0)
                return "Purple";

            return "Pink";
        }

        #endregion
    }
}
