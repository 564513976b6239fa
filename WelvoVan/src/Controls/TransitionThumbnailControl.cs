/*
 * Draws a small WPF element that animates a preview of a named transition between two fixed vector
 * scenes. All instances share one static timer, one phase value and one pair of cached drawings.
 * OnTick turns elapsed time into a phase from 0 to 1 and invalidates each live instance. OnRender
 * rebuilds the cached drawings when the size changes, then passes the phase, size and drawings to
 * DrawTransition, which chooses an effect from TransitionName and combines the two drawings using
 * clips, transforms, opacity and opacity masks. Instances join the timer's set when they are
 * loaded and visible, or when they render, and leave it otherwise; the timer starts when the set
 * gains its first member and stops when it empties.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Collections.Generic;
using System.Windows.Threading;

namespace WelvoVan.Controls
{
    public class TransitionThumbnailControl : FrameworkElement
    {
        #region Dependency Properties

        /// <summary>
        /// The property is registered with AffectsRender, so setting TransitionName triggers a new
        /// render, and OnRender reads it again to choose a branch in DrawTransition. The default
        /// value is the same value that OnRender substitutes for null.
        /// </summary>
        public static readonly DependencyProperty TransitionNameProperty =
            DependencyProperty.Register(q.ahb.acmz(), typeof(string), typeof(TransitionThumbnailControl),
                new FrameworkPropertyMetadata(q.ahb.vey(), FrameworkPropertyMetadataOptions.AffectsRender));

        public string TransitionName
        {
            get => (string)GetValue(TransitionNameProperty);
            set => SetValue(TransitionNameProperty, value);
        }

        #endregion

        #region Shared Animation Infrastructure (Singleton Ticking Engine)
        /// <summary>
        /// Overrides the inherited ClipToBounds default for this type only, so every instance
        /// starts with clipping on without setting it itself; a local value can still turn it off.
        /// </summary>
        static TransitionThumbnailControl()
        {
            // Force WPF to strictly clip the drawn background bounds to the control constraints
            UIElement.ClipToBoundsProperty.OverrideMetadata(
                typeof(TransitionThumbnailControl), new FrameworkPropertyMetadata(true)
            );
        }

        /// <summary>
        /// Holds the instances currently driven by the shared timer. UpdateTimerState, OnRender and
        /// OnTick change its membership, and the timer is started or stopped when the count moves
        /// between zero and one.
        /// </summary>
        private static readonly HashSet<TransitionThumbnailControl> s_activeThumbnails =
            new HashSet<TransitionThumbnailControl>();
        /// <summary>
        /// Created the first time the timer starts and reused after that; later starts and stops
        /// toggle the same object, because it is only assigned while null.
        /// </summary>
        private static DispatcherTimer s_timer;
        /// <summary>
        /// Reference point for the phase. It is reset on every start, so each time the first
        /// thumbnail becomes active the cycle begins again at its opening hold.
        /// </summary>
        private static DateTime s_startTime = DateTime.UtcNow;
        /// <summary>
        /// 0.25 + 1.7 + 0.25 = 2.2, so the phase holds at 0, rises linearly to 1, then holds at 1
        /// before wrapping.
        /// </summary>
        private const double CYCLE_DURATION_SECONDS = 2.2; // Timeline: 0.25s static, 1.7s sweep, 0.25s static

        // Smart caching storage
        private static double s_cachedPhase = 0.0;
        /// <summary>
        /// Shared by every instance and built for one size at a time. They are frozen before being
        /// stored, so they are immutable once cached.
        /// </summary>
        private static DrawingGroup s_cachedFromDrawing;
        private static DrawingGroup s_cachedToDrawing;
        /// <summary>
        /// Size the cached drawings were built for. RebuildCachedDrawings compares it against the
        /// requested size with a 0.5 tolerance; there is a single cached size for all instances.
        /// </summary>
        private static double s_cachedWidth = 0;
        private static double s_cachedHeight = 0;

        /// <summary>
        /// The local Width and Height of 96×54 take precedence over the 94×52 fallbacks in
        /// MeasureOverride and OnRender unless a caller changes them. All three lifecycle events
        /// lead to the same membership check.
        /// </summary>
        public TransitionThumbnailControl()
        {
            Width = 96;
            Height = 54;

            // Smart lifecycle binding: attach to timer only when visible in the visual tree
            Loaded += OnLifecycleChanged;
            Unloaded += OnLifecycleChanged;
            IsVisibleChanged += OnLifecycleChanged;
        }

        /// <summary>
        /// Two overloads are needed because Loaded and Unloaded supply RoutedEventArgs, while
        /// IsVisibleChanged supplies DependencyPropertyChangedEventArgs.
        /// </summary>
        private void OnLifecycleChanged(object sender, RoutedEventArgs e) => UpdateTimerState();
        private void OnLifecycleChanged(object sender, DependencyPropertyChangedEventArgs e) => UpdateTimerState();

        /// <summary>
        /// Decides membership from the current IsLoaded and IsVisible, so the result depends on
        /// whichever of the two changed last.
        /// </summary>
        private void UpdateTimerState()
        {
            if (IsLoaded && IsVisible)
            {
                // HashSet.Add returns false for an instance that is already present, so repeated
                // events don't restart the clock; the timer starts only when the set goes from
                // zero members to one.
                if (s_activeThumbnails.Add(this) && s_activeThumbnails.Count == 1)
                {
                    StartTickingSystem();
                }
            }
            else
            {
                // Remove returns false when the instance was not a member, so the timer stops only
                // when this removal empties the set.
                if (s_activeThumbnails.Remove(this) && s_activeThumbnails.Count == 0)
                {
                    StopTickingSystem();
                }
            }
        }

        private static void StartTickingSystem()
        {
            s_startTime = DateTime.UtcNow;
            if (s_timer == null)
            {
                // Render priority puts ticks alongside rendering work on the dispatcher. The Tick
                // handler is attached only here, when the timer is first created, so restarting it
                // never adds a second handler.
                s_timer = new DispatcherTimer(DispatcherPriority.Render)
                {
                    Interval = TimeSpan.FromMilliseconds(33) // Target 30 FPS
                };
                s_timer.Tick += OnTick;
            }
            s_timer.Start();
        }

        private static void StopTickingSystem()
        {
            // Does nothing when the timer was never created.
            s_timer?.Stop();
        }

        /// <summary>
        /// Advances the shared phase, then invalidates each live member so that every OnRender on
        /// this pass reads the same s_cachedPhase.
        /// </summary>
        private static void OnTick(object sender, EventArgs e)
        {
            // Calculate phase globally
            double elapsed = (DateTime.UtcNow - s_startTime).TotalSeconds;
            // Example: 5.0 s elapsed gives 5.0 % 2.2 = 0.6, which falls in the sweep, so the phase
            // is (0.6 − 0.25) / 1.7 ≈ 0.206.
            double timeInCycle = elapsed % CYCLE_DURATION_SECONDS;

            if (timeInCycle < 0.25)
            {
                s_cachedPhase = 0.0;
            }
            else if (timeInCycle < 0.25 + 1.7)
            {
                // Linear from 0 at 0.25 s to 1 at 1.95 s; for example, 1.1 s gives (1.1 − 0.25) /
                // 1.7 = 0.5.
                s_cachedPhase = (timeInCycle - 0.25) / 1.7;
            }
            else
            {
                s_cachedPhase = 1.0;
            }

            // Force invalidation ONLY on active custom visual trees
            if (s_activeThumbnails.Count == 0) return;

            // The list is created only when needed. Removals wait until after the loop because
            // changing a HashSet while enumerating it throws InvalidOperationException.
            List<TransitionThumbnailControl> deadThumbnails = null;

            foreach (var thumbnail in s_activeThumbnails)
            {
                // OnRender adds instances without checking IsLoaded or IsVisible, so each tick
                // checks again and prunes members that are not both loaded and visible.
                if (!thumbnail.IsLoaded || !thumbnail.IsVisible)
                {
                    deadThumbnails ??= new List<TransitionThumbnailControl>();
                    deadThumbnails.Add(thumbnail);
                }
                else
                {
                    thumbnail.InvalidateVisual();
                }
            }

            if (deadThumbnails != null)
            {
                foreach (var dead in deadThumbnails)
                {
                    s_activeThumbnails.Remove(dead);
                }

                // Pruning can empty the set, so the timer can also stop here rather than only in
                // UpdateTimerState.
                if (s_activeThumbnails.Count == 0)
                {
                    StopTickingSystem();
                }
            }
        }

        /// <summary>
        /// Builds the two frozen source scenes at w × h, or returns early when the cache already
        /// matches. Every OnRender calls it before drawing.
        /// </summary>
        private static void RebuildCachedDrawings(double w, double h)
        {
            // Skip regenerating if dimensions are identical and drawings already exist
            if (s_cachedFromDrawing != null && s_cachedToDrawing != null &&
                Math.Abs(s_cachedWidth - w) < 0.5 && Math.Abs(s_cachedHeight - h) < 0.5)
            {
                // Sizes within half a unit, such as 96.0 and 96.3, reuse the cached drawings.
                return;
            }

            // The size is recorded first; each group is assigned to its field only after it has
            // been fully recorded and frozen.
            s_cachedWidth = w;
            s_cachedHeight = h;

            // ========================================================
            // Vector Representation for transitions
            // ========================================================

            var fromGroup = new DrawingGroup();
            // The DrawingContext returned by Open records into the group until it is disposed, so
            // the using block must end before Freeze.
            using (DrawingContext ctx = fromGroup.Open())
            {
                // 1. Vibrant Amber-to-Violet Sunset Gradient
                var bgBrush = new LinearGradientBrush(
                    Color.FromRgb(0xEA, 0x58, 0x0C),
                    Color.FromRgb(0x7C, 0x3A, 0xED),
                    new Point(0, 0),
                    new Point(0, 1));
                // Every brush, pen and geometry is frozen before use, which keeps the finished
                // group freezable.
                bgBrush.Freeze();
                ctx.DrawRectangle(bgBrush, null, new Rect(0, 0, w, h));

                // 2. Glowing soft orb representing the sun
                var orbBrush = new RadialGradientBrush(
                    Color.FromRgb(0xFD, 0xBA, 0x74),
                    Color.FromArgb(0, 0xEA, 0x58, 0x0C));
                orbBrush.Freeze();
                // Positions and radii are fractions of w and h, so the scene scales with the
                // control. At 96×54 the orb centre is (33.6, 20.52) and both radii are 17.28.
                ctx.DrawEllipse(orbBrush, null, new Point(w * 0.35, h * 0.38), w * 0.18, h * 0.32);

                // 3. Backmost terrain layer silhouette (Deep Violet)
                var geo1 = new StreamGeometry();
                using (StreamGeometryContext sgc = geo1.Open())
                {
                    // The figure starts at the bottom-left corner and is closed and filled, so the
                    // last point joins back to the start.
                    sgc.BeginFigure(new Point(0, h), true, true);
                    sgc.LineTo(new Point(w * 0.22, h * 0.42), true, false);
                    sgc.LineTo(new Point(w * 0.55, h * 0.85), true, false);
                    sgc.LineTo(new Point(w, h), true, false);
                }
                geo1.Freeze();
                var brush1 = new SolidColorBrush(Color.FromRgb(0x4C, 0x1D, 0x95));
                brush1.Freeze();
                ctx.DrawGeometry(brush1, null, geo1);

                // 4. Foremost terrain layer silhouette (Midnight Navy)
                var geo2 = new StreamGeometry();
                using (StreamGeometryContext sgc = geo2.Open())
                {
                    sgc.BeginFigure(new Point(w * 0.3, h), true, true);
                    sgc.LineTo(new Point(w * 0.68, h * 0.5), true, false);
                    sgc.LineTo(new Point(w, h * 0.72), true, false);
                    sgc.LineTo(new Point(w, h), true, false);
                }
                geo2.Freeze();
                var brush2 = new SolidColorBrush(Color.FromRgb(0x1E, 0x1B, 0x4B));
                brush2.Freeze();
                ctx.DrawGeometry(brush2, null, geo2);

                // 5. Vector Thumbnail Badge
                var badgeBrush = new SolidColorBrush(Color.FromArgb(0xA0, 0x00, 0x00, 0x00));
                badgeBrush.Freeze();
                // Unlike the scene, the badge uses fixed coordinates, so it stays 14×12 at the
                // top-left whatever the size.
                ctx.DrawRoundedRectangle(badgeBrush, null, new Rect(4, 4, 14, 12), 2, 2);

                // The text is the string from q.ahb.tfy(). The invariant culture keeps the
                // formatting independent of the user's locale, and pixelsPerDip is fixed at 1.0
                // rather than read from the visual's DPI.
                var ft = new FormattedText(q.ahb.tfy(),
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    new Typeface(new FontFamily(q.ahb.uoi()), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                    8.5, Brushes.White, 1.0);
                ctx.DrawText(ft, new Point(7.5, 4.5));
            }
            // Storing the group only after recording and freezing means a partly built drawing is
            // never placed in the cache.
            fromGroup.Freeze();
            s_cachedFromDrawing = fromGroup;

            // Secondary cached drawing (destination layout side)
            var toGroup = new DrawingGroup();
            using (DrawingContext ctx = toGroup.Open())
            {
                // 1. Vibrant Teal-to-Blue Horizon Gradient
                var bgBrush = new LinearGradientBrush(
                    Color.FromRgb(0x06, 0xB6, 0xD4),
                    Color.FromRgb(0x1E, 0x3A, 0x8A),
                    new Point(0, 0),
                    new Point(0, 1));
                bgBrush.Freeze();
                ctx.DrawRectangle(bgBrush, null, new Rect(0, 0, w, h));

                // 2. Glowing soft orb representing the sun
                var orbBrush = new RadialGradientBrush(
                    Color.FromRgb(0xE0, 0xF2, 0xFE),
                    Color.FromArgb(0, 0x06, 0xB6, 0xD4));
                orbBrush.Freeze();
                // The orb sits on the right here, with its centre at 0.72w, so the two scenes
                // differ in layout as well as colour.
                ctx.DrawEllipse(orbBrush, null, new Point(w * 0.72, h * 0.32), w * 0.15, h * 0.28);

                // 3. Wavy ocean/sandy dune landscape silhouette
                var geo = new StreamGeometry();
                using (StreamGeometryContext sgc = geo.Open())
                {
                    sgc.BeginFigure(new Point(0, h), true, true);
                    sgc.LineTo(new Point(0, h * 0.68), true, false);
                    sgc.BezierTo(
                        new Point(w * 0.25, h * 0.58),
                        new Point(w * 0.45, h * 0.72),
                        new Point(w * 0.75, h * 0.64),
                        true, false);
                    sgc.LineTo(new Point(w, h * 0.75), true, false);
                    sgc.LineTo(new Point(w, h), true, false);
                }
                geo.Freeze();
                var brush = new SolidColorBrush(Color.FromRgb(0x04, 0x2F, 0x2E));
                brush.Freeze();
                // Only this layer is stroked; a 1-unit pen traces the outline of the dune shape.
                var strokePen = new Pen(new SolidColorBrush(Color.FromRgb(0x38, 0xBD, 0xF8)), 1.0);
                strokePen.Freeze();
                ctx.DrawGeometry(brush, strokePen, geo);

                // 4. Vector Thumbnail Badge
                var badgeBrush = new SolidColorBrush(Color.FromArgb(0xA0, 0x00, 0x00, 0x00));
                badgeBrush.Freeze();
                // The badge is mirrored to the top-right. At w = 96 it spans x 78–92, and its text
                // starts at 81.5.
                ctx.DrawRoundedRectangle(badgeBrush, null, new Rect(w - 18.0, 4, 14, 12), 2, 2);

                var ft = new FormattedText(q.ahb.tfx(),
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    new Typeface(new FontFamily(q.ahb.uoi()), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                    8.5, Brushes.White, 1.0);
                ctx.DrawText(ft, new Point(w - 14.5, 4.5));
            }
            toGroup.Freeze();
            s_cachedToDrawing = toGroup;
        }
        #endregion

        #region Rendering Pipeline
        /// <summary>
        /// Reports the explicit Width and Height when they are positive; an unset value (NaN) or
        /// zero falls back to 94×52. availableSize is not used.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            double w = (!double.IsNaN(Width) && Width > 0) ? Width : 94;
            double h = (!double.IsNaN(Height) && Height > 0) ? Height : 52;
            return new Size(w, h);
        }

        /// <summary>
        /// Clips to the render size, registers with the timer, refreshes the cached drawings and
        /// draws the current frame. Any exception is caught and replaced by a simple crossfade.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            // Rendering also registers the instance and may start the timer, so a control drawn
            // before its lifecycle events still animates; OnTick removes it again if it is not
            // loaded and visible.
            if (s_activeThumbnails.Add(this) && s_activeThumbnails.Count == 1)
            {
                StartTickingSystem();
            }

            // ActualWidth and ActualHeight are 0 before layout has run; the fallbacks keep the
            // drawings from having zero size.
            double w = (ActualWidth > 0) ? ActualWidth : 94;
            double h = (ActualHeight > 0) ? ActualHeight : 52;
            var renderRect = new Rect(0, 0, w, h);

            // Strictly clip draw bounds to prevent edge gradient distortion
            dc.PushClip(new RectangleGeometry(renderRect));

            // The try/finally pairs with the PushClip above. Every path, including the early
            // return and the catch block, ends with exactly one Pop for that clip.
            try
            {
                // Re-generate high-fidelity gradients ONLY when control resizes
                RebuildCachedDrawings(w, h);

                var fromDrawing = s_cachedFromDrawing;
                var toDrawing = s_cachedToDrawing;

                // If either cached drawing is missing, nothing more is drawn; the finally block
                // still pops the clip.
                if (fromDrawing == null || toDrawing == null) return;

                // Calculate globally shared synchronized phase
                double p = Math.Clamp(s_cachedPhase, 0.0, 1.0);
                // A null TransitionName becomes the property default, so DrawTransition, which
                // calls Contains and StartsWith on the name, always receives a non-null string.
                string type = TransitionName ?? q.ahb.vey();

                DrawTransition(dc, type, p, w, h, renderRect, fromDrawing, toDrawing);
            }
            catch
            {
                // Resilient fallback drawing
                double p = Math.Clamp(s_cachedPhase, 0.0, 1.0);
                // Any exception while drawing falls back to an orange-to-blue crossfade at the
                // same phase. Its own PushOpacity is popped before the finally block pops the
                // clip.
                dc.DrawRectangle(Brushes.DarkOrange, null, renderRect);
                dc.PushOpacity(p);
                dc.DrawRectangle(Brushes.DeepSkyBlue, null, renderRect);
                dc.Pop();
            }
            finally
            {
                dc.Pop();
            }
        }

        /// <summary>
        /// Draws frame p, where 0 shows only "from" and 1 shows only "to", by comparing the name
        /// case-insensitively. Branches are tested in order and each one returns, and a branch that
        /// accepts two names treats them the same. Exact-name branches come first, then the
        /// substring tests for the diagonal group, then the fades; any name none of them match
        /// falls through to the plain crossfade at the end.
        /// </summary>
        private static void DrawTransition(DrawingContext dc, string type, double p, double w, double h, Rect renderRect, DrawingGroup from, DrawingGroup to)
        {
            // ========================================================
            // 1. CUT LEFT / RIGHT / VERTICAL SMEARS
            // ========================================================
            if (string.Equals(type, q.ahb.vqv(), StringComparison.OrdinalIgnoreCase) || string.Equals(type, q.ahb.xiu(), StringComparison.OrdinalIgnoreCase))
            {
                // Hard wipe anchored at the right edge: "to" is clipped to a strip of width w·p
                // that ends at the right edge. At p = 0.25 and w = 96 the strip spans x 72–96, and
                // the divider is drawn at x = 72.
                dc.DrawDrawing(from);
                double offset = w * (1.0 - p);
                dc.PushClip(new RectangleGeometry(new Rect(offset, 0, w * p, h)));
                dc.DrawDrawing(to);
                dc.Pop();
                // The divider is skipped near both ends, so no line sits on the control's edge
                // during the holds, when p is exactly 0 or 1.
                if (p > 0.01 && p < 0.99)
                    dc.DrawLine(new Pen(Brushes.White, 1.0), new Point(offset, 0), new Point(offset, h));
                return;
            }

            if (string.Equals(type, q.ahb.vqw(), StringComparison.OrdinalIgnoreCase) || string.Equals(type, q.ahb.xit(), StringComparison.OrdinalIgnoreCase))
            {
                dc.DrawDrawing(from);
                // Mirror of the previous wipe: the revealed strip starts at the left edge and
                // widens to the right, with the divider at x = w·p.
                double width = w * p;
                dc.PushClip(new RectangleGeometry(new Rect(0, 0, width, h)));
                dc.DrawDrawing(to);
                dc.Pop();
                if (p > 0.01 && p < 0.99)
                    dc.DrawLine(new Pen(Brushes.White, 1.0), new Point(width, 0), new Point(width, h));
                return;
            }

            if (string.Equals(type, q.ahb.vqx(), StringComparison.OrdinalIgnoreCase) || string.Equals(type, q.ahb.xiw(), StringComparison.OrdinalIgnoreCase))
            {
                dc.DrawDrawing(from);
                // Vertical version: the strip is anchored at the bottom and grows upward, starting
                // at y = h(1 − p).
                double offset = h * (1.0 - p);
                dc.PushClip(new RectangleGeometry(new Rect(0, offset, w, h * p)));
                dc.DrawDrawing(to);
                dc.Pop();
                if (p > 0.01 && p < 0.99)
                    dc.DrawLine(new Pen(Brushes.White, 1.0), new Point(0, offset), new Point(w, offset));
                return;
            }

            if (string.Equals(type, q.ahb.vqy(), StringComparison.OrdinalIgnoreCase) || string.Equals(type, q.ahb.xiv(), StringComparison.OrdinalIgnoreCase))
            {
                dc.DrawDrawing(from);
                // The strip is anchored at the top and grows downward, with its lower edge at y =
                // h·p.
                double height = h * p;
                dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, height)));
                dc.DrawDrawing(to);
                dc.Pop();
                if (p > 0.01 && p < 0.99)
                    dc.DrawLine(new Pen(Brushes.White, 1.0), new Point(0, height), new Point(w, height));
                return;
            }

            if (string.Equals(type, q.ahb.vqz(), StringComparison.OrdinalIgnoreCase))
            {
                // Opacity-mask wipe with a soft band of 0.15 gradient units on each side. Going
                // from start (1, 0.5) to end (0, 0.5) means the reveal begins at the right and
                // moves left.
                DrawSmear(dc, from, to, new Point(1, 0.5), new Point(0, 0.5), p, 0.15);
                return;
            }

            if (string.Equals(type, q.ahb.vra(), StringComparison.OrdinalIgnoreCase))
            {
                // Same soft band, running from left to right.
                DrawSmear(dc, from, to, new Point(0, 0.5), new Point(1, 0.5), p, 0.15);
                return;
            }

            if (string.Equals(type, q.ahb.xjc(), StringComparison.OrdinalIgnoreCase))
            {
                // Same soft band, running from bottom to top.
                DrawSmear(dc, from, to, new Point(0.5, 1), new Point(0.5, 0), p, 0.15);
                return;
            }

            if (string.Equals(type, q.ahb.xjb(), StringComparison.OrdinalIgnoreCase))
            {
                // Same soft band, running from top to bottom.
                DrawSmear(dc, from, to, new Point(0.5, 0), new Point(0.5, 1), p, 0.15);
                return;
            }

            // ========================================================
            // 3. CUT BG-CROP L/R & SQUARE WIPES
            // ========================================================
            if (string.Equals(type, q.ahb.vrb(), StringComparison.OrdinalIgnoreCase))
            {
                dc.DrawDrawing(from);
                // "to" slides in from the right while "from" stays still. At p = 0 it sits
                // entirely past the right edge, and at p = 1 it covers the control. The dark line
                // at x = 0 is drawn inside the transform, so it marks the incoming drawing's left
                // edge.
                double offset = w * (1.0 - p);
                dc.PushTransform(new TranslateTransform(offset, 0));
                dc.DrawDrawing(to);
                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)), 2.0), new Point(0, 0), new Point(0, h));
                dc.Pop();
                return;
            }

            if (string.Equals(type, q.ahb.vrc(), StringComparison.OrdinalIgnoreCase))
            {
                dc.DrawDrawing(from);
                // A negative offset brings "to" in from the left; its shadow line at x = w marks
                // the incoming drawing's right edge.
                double offset = -w * (1.0 - p);
                dc.PushTransform(new TranslateTransform(offset, 0));
                dc.DrawDrawing(to);
                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)), 2.0), new Point(w, 0), new Point(w, h));
                dc.Pop();
                return;
            }

            if (string.Equals(type, q.ahb.vrd(), StringComparison.OrdinalIgnoreCase))
            {
                dc.DrawDrawing(from);
                // "to" rises from below, and its shadow line runs along the incoming drawing's top
                // edge.
                double offset = h * (1.0 - p);
                dc.PushTransform(new TranslateTransform(0, offset));
                dc.DrawDrawing(to);
                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)), 2.0), new Point(0, 0), new Point(w, 0));
                dc.Pop();
                return;
            }

            if (string.Equals(type, q.ahb.vre(), StringComparison.OrdinalIgnoreCase))
            {
                dc.DrawDrawing(from);
                // "to" drops in from above, and its shadow line runs along the incoming drawing's
                // bottom edge.
                double offset = -h * (1.0 - p);
                dc.PushTransform(new TranslateTransform(0, offset));
                dc.DrawDrawing(to);
                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)), 2.0), new Point(0, h), new Point(w, h));
                dc.Pop();
                return;
            }

            if (string.Equals(type, q.ahb.vrf(), StringComparison.OrdinalIgnoreCase))
            {
                // Both drawings slide left together, with "to" following w(1 − p) behind, so their
                // edges stay touching. At p = 0.5 and w = 96, "from" is at −48 and "to" is at +48.
                dc.PushTransform(new TranslateTransform(-w * p, 0));
                dc.DrawDrawing(from);
                dc.Pop();
                dc.PushTransform(new TranslateTransform(w * (1.0 - p), 0));
                dc.DrawDrawing(to);
                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)), 2.0), new Point(0, 0), new Point(0, h));
                dc.Pop();
                return;
            }

            if (string.Equals(type, q.ahb.vrg(), StringComparison.OrdinalIgnoreCase))
            {
                // Same coupled slide, moving to the right.
                dc.PushTransform(new TranslateTransform(w * p, 0));
                dc.DrawDrawing(from);
                dc.Pop();
                dc.PushTransform(new TranslateTransform(-w * (1.0 - p), 0));
                dc.DrawDrawing(to);
                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)), 2.0), new Point(w, 0), new Point(w, h));
                dc.Pop();
                return;
            }

            if (string.Equals(type, q.ahb.vrh(), StringComparison.OrdinalIgnoreCase))
            {
                // Same coupled slide, moving upward.
                dc.PushTransform(new TranslateTransform(0, -h * p));
                dc.DrawDrawing(from);
                dc.Pop();
                dc.PushTransform(new TranslateTransform(0, h * (1.0 - p)));
                dc.DrawDrawing(to);
                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)), 2.0), new Point(0, 0), new Point(w, 0));
                dc.Pop();
                return;
            }

            if (string.Equals(type, q.ahb.vri(), StringComparison.OrdinalIgnoreCase))
            {
                // Same coupled slide, moving downward.
                dc.PushTransform(new TranslateTransform(0, h * p));
                dc.DrawDrawing(from);
                dc.Pop();
                dc.PushTransform(new TranslateTransform(0, -h * (1.0 - p)));
                dc.DrawDrawing(to);
                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)), 2.0), new Point(0, h), new Point(w, h));
                dc.Pop();
                return;
            }

            // ========================================================
            // 4. CUT ZOOM & ROTATE WIPES (Fully Synchronized)
            // ========================================================
            if (string.Equals(type, q.ahb.uhq(), StringComparison.OrdinalIgnoreCase))
            {
                // OUTGOING (From) stays solid below
                dc.DrawDrawing(from);

                // INCOMING (To) scales outward from 0% to 100%
                double scale = Math.Clamp(p, 0.001, 1.0);
                // The scale has a floor of 0.001 so the transform is never exactly zero at p = 0.
                // It scales about the control's centre.
                dc.PushTransform(new ScaleTransform(scale, scale, w / 2.0, h / 2.0));
                // Opacity reaches 1 at p ≈ 0.667 (1 / 1.5); at p = 0.4 it is 0.6.
                dc.PushOpacity(Math.Min(1.0, p * 1.5));
                dc.DrawDrawing(to);
                dc.Pop(); // Opacity
                dc.Pop(); // Scale
                return;
            }

            if (string.Equals(type, q.ahb.uhr(), StringComparison.OrdinalIgnoreCase))
            {
                // INCOMING (To) stays solid inside
                dc.DrawDrawing(to);

                // OUTGOING (From) escapes outward from 100% scale down to 0.1%
                double scale = Math.Clamp(1.0 - p, 0.001, 1.0);
                // The reverse zoom: "to" is drawn underneath, and "from" shrinks toward the
                // centre.
                dc.PushTransform(new ScaleTransform(scale, scale, w / 2.0, h / 2.0));
                // "from" stays fully opaque until p = 0.6, then fades to 0 at p = 1; at p = 0.8
                // the opacity is 0.2 / 0.4 = 0.5.
                dc.PushOpacity(Math.Clamp((1.0 - p) / 0.4, 0.0, 1.0));
                dc.DrawDrawing(from);
                dc.Pop(); // Opacity
                dc.Pop(); // Scale
                return;
            }

            if (string.Equals(type, q.ahb.vrj(), StringComparison.OrdinalIgnoreCase) || string.Equals(type, q.ahb.xix(), StringComparison.OrdinalIgnoreCase))
            {
                dc.DrawDrawing(from);
                // 0.55 of the diagonal is a little more than the half-diagonal needed to reach the
                // corners, so the circle covers the whole control at p = 1. At 96×54 the diagonal
                // is ≈ 110.1, giving a radius of ≈ 60.6 against the ≈ 55.1 needed.
                double radius = Math.Sqrt(w * w + h * h) * 0.55 * p;
                var geom = new EllipseGeometry(new Point(w / 2.0, h / 2.0), radius, radius);
                dc.PushClip(geom);
                dc.DrawDrawing(to);
                dc.Pop();
                // The outline uses a 0.02 margin, wider than the straight wipes, so it stays off
                // the edges while the phase is held at either end.
                if (p > 0.02 && p < 0.98)
                    dc.DrawEllipse(null, new Pen(Brushes.White, 1.0), new Point(w / 2.0, h / 2.0), radius, radius);
                return;
            }

            if (string.Equals(type, q.ahb.vrk(), StringComparison.OrdinalIgnoreCase) || string.Equals(type, q.ahb.xiy(), StringComparison.OrdinalIgnoreCase))
            {
                dc.DrawDrawing(to);
                // The inverse iris: "to" is drawn underneath, and "from" is clipped to a circle
                // that shrinks from the same radius down to 0.
                double radius = Math.Sqrt(w * w + h * h) * 0.55 * (1.0 - p);
                var geom = new EllipseGeometry(new Point(w / 2.0, h / 2.0), radius, radius);
                dc.PushClip(geom);
                dc.DrawDrawing(from);
                dc.Pop();
                if (p > 0.02 && p < 0.98)
                    dc.DrawEllipse(null, new Pen(Brushes.White, 1.0), new Point(w / 2.0, h / 2.0), radius, radius);
                return;
            }

            if (string.Equals(type, q.ahb.vrl(), StringComparison.OrdinalIgnoreCase))
            {
                dc.DrawDrawing(from);
                // Clock wipe: the sweep grows from 0° to 360° with p. The radius is the full
                // diagonal, so the slice always reaches past the corners, and the clip from
                // OnRender trims it.
                double angle = 360.0 * p;
                double radius = Math.Sqrt(w * w + h * h);
                var geom = CreatePieSliceGeometry(w / 2.0, h / 2.0, radius, angle);
                dc.PushClip(geom);
                dc.DrawDrawing(to);
                dc.Pop();
                if (p > 0.01 && p < 0.99)
                {
                    // Subtracting 90° makes 0° point up, and because y grows downward, increasing
                    // angles move clockwise to match the slice. For example, p = 0.25 gives 90°,
                    // so rad is 0 and the hand points right.
                    double rad = (angle - 90.0) * Math.PI / 180.0;
                    double cx = w / 2.0, cy = h / 2.0;
                    dc.DrawLine(new Pen(Brushes.White, 1.0), new Point(cx, cy), new Point(cx + radius * Math.Cos(rad), cy + radius * Math.Sin(rad)));
                }
                return;
            }

            // ========================================================
            // DIAGONAL SHUTTER WIPES
            // ========================================================
            if (type.Contains(q.ahb.vfe(), StringComparison.OrdinalIgnoreCase) || type.StartsWith(q.ahb.acna(), StringComparison.OrdinalIgnoreCase))
            {
                // Matched by substring or prefix, after all the exact-name branches above. A name
                // that also contains the value of q.ahb.acnb() uses the soft smear instead of the
                // hard-edged mask.
                bool outward = type.Contains(q.ahb.acnb(), StringComparison.OrdinalIgnoreCase);
                Point start, end;
                Point leadPos;
                double dirX = 0, dirY = 0;

                if (type.Contains(q.ahb.acnc(), StringComparison.OrdinalIgnoreCase) || type.Contains(q.ahb.acnd(), StringComparison.OrdinalIgnoreCase))
                {
                    // start and end are gradient points in 0–1 units relative to the bounds of the
                    // masked drawing. Here the reveal runs from top-right to bottom-left, and
                    // leadPos moves from (w, 0) to (0, h).
                    start = new Point(1, 0); end = new Point(0, 1);
                    leadPos = new Point((1.0 - p) * w, p * h);
                    dirX = h; dirY = w;
                }
                else if (type.Contains(q.ahb.acne(), StringComparison.OrdinalIgnoreCase) || type.Contains(q.ahb.acnf(), StringComparison.OrdinalIgnoreCase) || string.Equals(type, q.ahb.aazq(), StringComparison.OrdinalIgnoreCase))
                {
                    // Reveal runs from the bottom-right corner; leadPos moves from (w, h) to (0,
                    // 0).
                    start = new Point(1, 1); end = new Point(0, 0);
                    leadPos = new Point((1.0 - p) * w, (1.0 - p) * h);
                    dirX = -h; dirY = w;
                }
                else if (type.Contains(q.ahb.acng(), StringComparison.OrdinalIgnoreCase) || type.Contains(q.ahb.acnh(), StringComparison.OrdinalIgnoreCase) || string.Equals(type, q.ahb.aazl(), StringComparison.OrdinalIgnoreCase))
                {
                    // Reveal runs from the bottom-left corner; leadPos moves from (0, h) to (w,
                    // 0).
                    start = new Point(0, 1); end = new Point(1, 0);
                    leadPos = new Point(p * w, (1.0 - p) * h);
                    dirX = h; dirY = w;
                }
                else // Default: top-left to bottom-right
                {
                    // Reveal runs from the top-left corner; leadPos moves from (0, 0) to (w, h).
                    start = new Point(0, 0); end = new Point(1, 1);
                    leadPos = new Point(p * w, p * h);
                    dirX = -h; dirY = w;
                }

                if (outward)
                {
                    // Uses a wider soft band (0.18) than the straight smears.
                    DrawSmear(dc, from, to, start, end, p, 0.18);
                }
                else
                {
                    dc.DrawDrawing(from);
                    // Four stops create a hard edge: opaque, so "to" shows, from 0 to p, and
                    // transparent from p + 0.001 onward. Math.Min keeps the third offset no higher
                    // than 1 when p = 1.
                    var mask = new LinearGradientBrush() { StartPoint = start, EndPoint = end };
                    mask.GradientStops.Add(new GradientStop(Colors.Black, 0.0));
                    mask.GradientStops.Add(new GradientStop(Colors.Black, p));
                    mask.GradientStops.Add(new GradientStop(Colors.Transparent, Math.Min(1.0, p + 0.001)));
                    mask.GradientStops.Add(new GradientStop(Colors.Transparent, 1.0));
                    mask.Freeze();

                    dc.PushOpacityMask(mask);
                    dc.DrawDrawing(to);
                    dc.Pop();

                    if (p > 0.01 && p < 0.99)
                    {
                        // Draws a white line through leadPos along (dirX, dirY), clipped to the
                        // control, only while the sweep is in progress.
                        DrawLeadingEdgeClipped(dc, leadPos.X, leadPos.Y, dirX, dirY, w, h);
                    }
                }
                return;
            }

            // ========================================================
            // 6. FADE TO WHITE & BLACK
            // ========================================================
            if (string.Equals(type, q.ahb.vez(), StringComparison.OrdinalIgnoreCase))
            {
                // In the first half, "from" darkens under a black overlay whose opacity rises to 1
                // at p = 0.5. In the second half, "to" is shown with the overlay fading away; for
                // example, p = 0.75 gives (1 − 0.75)·2 = 0.5. At exactly p = 0.5 the frame is
                // fully black.
                if (p <= 0.5)
                {
                    dc.DrawDrawing(from);
                    dc.PushOpacity(p * 2.0);
                    dc.DrawRectangle(Brushes.Black, null, renderRect);
                    dc.Pop();
                }
                else
                {
                    dc.DrawDrawing(to);
                    dc.PushOpacity((1.0 - p) * 2.0);
                    dc.DrawRectangle(Brushes.Black, null, renderRect);
                    dc.Pop();
                }
                return;
            }

            if (string.Equals(type, q.ahb.vfa(), StringComparison.OrdinalIgnoreCase))
            {
                // Same two-half timing as the previous branch, but with a white overlay.
                if (p <= 0.5)
                {
                    dc.DrawDrawing(from);
                    dc.PushOpacity(p * 2.0);
                    dc.DrawRectangle(Brushes.White, null, renderRect);
                    dc.Pop();
                }
                else
                {
                    dc.DrawDrawing(to);
                    dc.PushOpacity((1.0 - p) * 2.0);
                    dc.DrawRectangle(Brushes.White, null, renderRect);
                    dc.Pop();
                }
                return;
            }

            // ========================================================
            // 7. DISSOLVE / FADE (Default)
            // ========================================================
            dc.DrawDrawing(from);
            // Used for every unmatched name: "to" is blended over "from" at opacity p.
            dc.PushOpacity(p);
            dc.DrawDrawing(to);
            dc.Pop();
        }

        /// <summary>
        /// Shows "to" over "from" through a linear opacity mask that runs from start to end, with a
        /// soft band whose half-width is gradientWidthUniform in 0–1 gradient units.
        /// </summary>
        private static void DrawSmear(DrawingContext dc, DrawingGroup from, DrawingGroup to, Point start, Point end, double p, double gradientWidthUniform)
        {
            // Draw source drawing as solid background
            dc.DrawDrawing(from);

            var mask = new LinearGradientBrush() { StartPoint = start, EndPoint = end };

            // Dynamically track mask expansion from -FadeWidth to (1.0 + FadeWidth) synchronized with phase duration
            double pos = -gradientWidthUniform + p * (1.0 + 2.0 * gradientWidthUniform);
            // pos runs from −g to 1 + g, so the whole band begins before the gradient and ends
            // after it. With g = 0.15: p = 0 gives pos −0.15 and stops 0/0, showing nothing; p =
            // 0.5 gives pos 0.5 and stops 0.35/0.65; p = 1 gives pos 1.15 and stops 1/1, showing
            // everything.
            double s1 = Math.Clamp(pos - gradientWidthUniform, 0.0, 1.0);
            double s2 = Math.Clamp(pos + gradientWidthUniform, 0.0, 1.0);

            // An opacity mask uses only alpha, so "to" is visible where the gradient is black and
            // hidden where it is transparent.
            mask.GradientStops.Add(new GradientStop(Colors.Black, 0.0));
            mask.GradientStops.Add(new GradientStop(Colors.Black, s1));
            mask.GradientStops.Add(new GradientStop(Colors.Transparent, s2));
            mask.GradientStops.Add(new GradientStop(Colors.Transparent, 1.0));
            mask.Freeze();

            dc.PushOpacityMask(mask);
            dc.DrawDrawing(to); // Render destination drawing through the mask
            dc.Pop();
        }

        /// <summary>
        /// Intersects the infinite line through (px, py) with direction (dirX, dirY) against the
        /// four sides of the w × h rectangle, and draws a white segment between two distinct hits.
        /// </summary>
        private static void DrawLeadingEdgeClipped(DrawingContext dc, double px, double py, double dirX, double dirY, double w, double h)
        {
            // Clip line strictly within bounds and always extend to exact corner boundaries
            var points = new List<Point>(4);

            // Each point on the line is (px, py) + t·(dirX, dirY), so solving for x = 0 gives t =
            // −px / dirX. A direction component near zero skips the sides that the line runs
            // parallel to.
            if (Math.Abs(dirX) > 1e-6)
            {
                // Intersect left boundary (x = 0)
                double t = -px / dirX;
                double y = py + t * dirY;
                // The 0.01 tolerance accepts corner hits that rounding pushes just outside the
                // range, and Clamp then pins them onto the edge.
                if (y >= -0.01 && y <= h + 0.01) points.Add(new Point(0, Math.Clamp(y, 0, h)));
            }

            if (Math.Abs(dirX) > 1e-6)
            {
                // Intersect right boundary (x = w)
                double t = (w - px) / dirX;
                double y = py + t * dirY;
                if (y >= -0.01 && y <= h + 0.01) points.Add(new Point(w, Math.Clamp(y, 0, h)));
            }

            if (Math.Abs(dirY) > 1e-6)
            {
                // Intersect top boundary (y = 0)
                double t = -py / dirY;
                double x = px + t * dirX;
                if (x >= -0.01 && x <= w + 0.01) points.Add(new Point(Math.Clamp(x, 0, w), 0));
            }

            if (Math.Abs(dirY) > 1e-6)
            {
                // Intersect bottom boundary (y = h)
                double t = (h - py) / dirY;
                double x = px + t * dirX;
                if (x >= -0.01 && x <= w + 0.01) points.Add(new Point(Math.Clamp(x, 0, w), h));
            }

            // A line through a corner hits two sides at the same point, so the list can hold
            // duplicates; the loop takes the first point and the next one more than 1 unit away.
            // Example, default corner at p = 0.5 on 96×54: leadPos (48, 27) with direction (−54,
            // 96) misses the left and right sides and hits the top at ≈ (63.2, 0) and the bottom
            // at ≈ (32.8, 54).
            if (points.Count >= 2)
            {
                Point p1 = points[0];
                Point p2 = points[1];

                // Grab two unique intersection endpoints to draw continuous boundary line
                for (int i = 1; i < points.Count; i++)
                {
                    if ((points[i] - p1).LengthSquared > 1.0)
                    {
                        p2 = points[i];
                        break;
                    }
                }

                // No line is drawn when all the hits lie within 1 unit of each other, as when the
                // line only grazes a corner.
                if ((p1 - p2).LengthSquared > 1.0)
                {
                    dc.DrawLine(new Pen(Brushes.White, 1.0), p1, p2);
                }
            }
        }

        /// <summary>
        /// Builds a wedge from (cx, cy) that starts pointing straight up and sweeps clockwise by
        /// sweepAngleDegrees.
        /// </summary>
        private static Geometry CreatePieSliceGeometry(double cx, double cy, double radius, double sweepAngleDegrees)
        {
            // Prevent 360-degree donut alias quirks by returning a perfect rectangle for full circular loops.
            if (sweepAngleDegrees >= 359.5)
            {
                // Width and height are 2·cx and 2·cy, which equal the control's w × h because the
                // caller passes the control's centre.
                return new RectangleGeometry(new Rect(0, 0, cx * 2.0, cy * 2.0));
            }

            // Prevent zero-thickness empty points
            if (sweepAngleDegrees <= 0.5)
            {
                // A near-zero sweep returns an empty geometry, which as a clip hides "to"
                // completely.
                return Geometry.Empty;
            }

            var geo = new StreamGeometry();
            using (StreamGeometryContext sgc = geo.Open())
            {
                sgc.BeginFigure(new Point(cx, cy), true, true);
                // The first edge runs from the centre to 12 o'clock.
                sgc.LineTo(new Point(cx, cy - radius), true, false);

                // The end point uses the same −90° offset; for example, 90° gives rad 0, so the
                // arc ends at (cx + r, cy), which is 3 o'clock.
                double rad = (sweepAngleDegrees - 90.0) * Math.PI / 180.0;
                double endX = cx + radius * Math.Cos(rad);
                double endY = cy + radius * Math.Sin(rad);

                // Two arcs of the same radius join the two points; this flag selects the long one
                // once the sweep passes 180°.
                bool isLargeArc = sweepAngleDegrees > 180.0;

                sgc.ArcTo(new Point(endX, endY), new Size(radius, radius), 0.0, isLargeArc, SweepDirection.Clockwise, true, false);
                sgc.LineTo(new Point(cx, cy), true, false);
            }
            geo.Freeze();
            return geo;
        }
        #endregion
    }
}
