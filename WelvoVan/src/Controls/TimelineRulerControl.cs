/*
 * Draws a horizontal time ruler and turns left-button gestures on it into playhead, loop-region
 * and marker edits. OnRender paints, in order: the background, the loop band and its endpoints,
 * adaptive tick marks with labels, floating time capsules while a loop gesture is active, the
 * persistent markers, and a bottom border. OnMouseDown picks a drag mode from what lies under the
 * pointer and captures the mouse. OnMouseMove applies that mode to the dependency properties and
 * raises the matching events. OnMouseUp or a lost capture ends the gesture. Time and x map
 * linearly through PixelsPerSecond, so x = seconds × PixelsPerSecond throughout.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.Controls
{
    /// <summary>
    /// TimelineRulerControl - renders time markers and handles playhead scrubbing clicks on the top ruler.
    /// </summary>
    public class TimelineRulerControl : FrameworkElement
    {
        #region Dependency Properties

        // Zoom level: pixels per second
        public static readonly DependencyProperty PixelsPerSecondProperty =
            DependencyProperty.Register(nameof(PixelsPerSecond), typeof(double), typeof(TimelineRulerControl),
                new FrameworkPropertyMetadata(50.0, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Zoom factor shared by every time-to-x conversion; each hit test, the scrub and OnRender
        /// all bail out when it is zero or negative, so no division by zero happens.
        /// </summary>
        public double PixelsPerSecond
        {
            get => (double)GetValue(PixelsPerSecondProperty);
            set => SetValue(PixelsPerSecondProperty, value);
        }

        // Total Project Duration
        public static readonly DependencyProperty DurationProperty =
            DependencyProperty.Register(nameof(Duration), typeof(TimeSpan), typeof(TimelineRulerControl),
                new FrameworkPropertyMetadata(TimeSpan.FromMinutes(2), FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Besides scaling tick coverage in OnRender, this limits the Out handle, the loop slide
        /// and marker drags, but only while it is greater than zero.
        /// </summary>
        public TimeSpan Duration
        {
            get => (TimeSpan)GetValue(DurationProperty);
            set => SetValue(DurationProperty, value);
        }

        // Playhead position relative to start
        public static readonly DependencyProperty PlayheadPositionProperty =
            DependencyProperty.Register(nameof(PlayheadPosition), typeof(TimeSpan), typeof(TimelineRulerControl),
                new FrameworkPropertyMetadata(TimeSpan.Zero, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Registered as two-way by default, so the value ScrubPlayheadToX writes flows straight
        /// back to a bound source. The playhead hit test reads it to decide whether a click grabs
        /// the playhead.
        /// </summary>
        public TimeSpan PlayheadPosition
        {
            get => (TimeSpan)GetValue(PlayheadPositionProperty);
            set => SetValue(PlayheadPositionProperty, value);
        }

        // Loop Region Properties
        public static readonly DependencyProperty HasLoopRegionProperty =
            DependencyProperty.Register(nameof(HasLoopRegion), typeof(bool), typeof(TimelineRulerControl),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// The loop band, handle hit tests and loop-body hit test are active only when this is true
        /// and LoopOutPosition is strictly after LoopInPosition.
        /// </summary>
        public bool HasLoopRegion
        {
            get => (bool)GetValue(HasLoopRegionProperty);
            set => SetValue(HasLoopRegionProperty, value);
        }

        public static readonly DependencyProperty LoopInPositionProperty =
            DependencyProperty.Register(nameof(LoopInPosition), typeof(TimeSpan), typeof(TimelineRulerControl),
                new FrameworkPropertyMetadata(TimeSpan.Zero, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Kept at least 0.05 s before LoopOutPosition and not below zero while the In handle is
        /// dragged.
        /// </summary>
        public TimeSpan LoopInPosition
        {
            get => (TimeSpan)GetValue(LoopInPositionProperty);
            set => SetValue(LoopInPositionProperty, value);
        }

        public static readonly DependencyProperty LoopOutPositionProperty =
            DependencyProperty.Register(nameof(LoopOutPosition), typeof(TimeSpan), typeof(TimelineRulerControl),
                new FrameworkPropertyMetadata(TimeSpan.Zero, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Kept at least 0.05 s after LoopInPosition while the Out handle is dragged, and within
        /// Duration when Duration is positive.
        /// </summary>
        public TimeSpan LoopOutPosition
        {
            get => (TimeSpan)GetValue(LoopOutPositionProperty);
            set => SetValue(LoopOutPositionProperty, value);
        }

        // RulerUnit
        public static readonly DependencyProperty RulerUnitProperty =
            DependencyProperty.Register(nameof(RulerUnit), typeof(TimelineRulerUnit), typeof(TimelineRulerControl),
                new FrameworkPropertyMetadata(TimelineRulerUnit.Timecode, FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// Chooses which formatter FormatTime uses for the tick labels and the marker delete-menu
        /// header; an unhandled value falls to the minutes:seconds format.
        /// </summary>
        public TimelineRulerUnit RulerUnit
        {
            get => (TimelineRulerUnit)GetValue(RulerUnitProperty);
            set => SetValue(RulerUnitProperty, value);
        }

        // ProjectFps (to convert seconds to frames/timecode)
        public static readonly DependencyProperty ProjectFpsProperty =
            DependencyProperty.Register(nameof(ProjectFps), typeof(double), typeof(TimelineRulerControl),
                new FrameworkPropertyMetadata(25.0, FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// Used by the timecode, frame and meter formatters, each of which falls back to 25 when
        /// this is zero or negative.
        /// </summary>
        public double ProjectFps
        {
            get => (double)GetValue(ProjectFpsProperty);
            set => SetValue(ProjectFpsProperty, value);
        }

        // Canvas Height (to convert seconds to meters)
        public static readonly DependencyProperty CanvasHeightProperty =
            DependencyProperty.Register(nameof(CanvasHeight), typeof(int), typeof(TimelineRulerControl),
                new FrameworkPropertyMetadata(1080, FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// Divisor for the meter labels; FormatMeters substitutes 1080 when it is zero or negative.
        /// </summary>
        public int CanvasHeight
        {
            get => (int)GetValue(CanvasHeightProperty);
            set => SetValue(CanvasHeightProperty, value);
        }

        // Persistent Markers
        public static readonly DependencyProperty MarkersProperty =
            DependencyProperty.Register(nameof(Markers), typeof(ObservableCollection<TimelineMarker>), typeof(TimelineRulerControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnMarkersChanged));

        /// <summary>
        /// Null is allowed and means no markers are drawn or hit. Marker drags replace items in
        /// this collection rather than editing them.
        /// </summary>
        public ObservableCollection<TimelineMarker>? Markers
        {
            get => (ObservableCollection<TimelineMarker>?)GetValue(MarkersProperty);
            set => SetValue(MarkersProperty, value);
        }

        /// <summary>
        /// Moves the CollectionChanged subscription from the old collection to the new one. Adds,
        /// removes and replacements inside the bound collection then repaint the ruler, and a
        /// collection that was swapped out no longer does.
        /// </summary>
        private static void OnMarkersChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TimelineRulerControl ctrl) return;

            // Unhooking here keeps a collection that is no longer bound from invalidating this
            // control.
            if (e.OldValue is ObservableCollection<TimelineMarker> oldCol)
            {
                oldCol.CollectionChanged -= ctrl.OnMarkersCollectionChanged;
            }
            if (e.NewValue is ObservableCollection<TimelineMarker> newCol)
            {
                newCol.CollectionChanged += ctrl.OnMarkersCollectionChanged;
            }
            ctrl.InvalidateVisual();
        }

        /// <summary>
        /// Any collection change, including the Replace raised on each mouse move of a marker drag,
        /// only asks for a repaint.
        /// </summary>
        private void OnMarkersCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            InvalidateVisual();
        }

        /// <summary>
        /// Optional snapping hook applied to handle, marker and playhead times; SnapTime passes the
        /// time through unchanged when this is null.
        /// </summary>
        public Func<TimeSpan, TimeSpan>? SnapTimeFunc { get; set; }

        #endregion

        #region Events

        /// <summary>
        /// Raised on every left-button press, before the drag mode is chosen.
        /// </summary>
        public event Action? GestureStarted;
        /// <summary>
        /// Carries the time just written to PlayheadPosition, already snapped unless Shift was
        /// held.
        /// </summary>
        public event Action<TimeSpan>? PlayheadScrubbed;
        public event Action? ScrubEnded;
        /// <summary>
        /// Carries a horizontal screen-pixel difference from the pan branch of OnMouseMove.
        /// </summary>
        public event Action<double>? RulerPanDelta;

        // When dragging loop regions
        public event Action<TimeSpan, TimeSpan, bool>? LoopRegionDragStarted;
        /// <summary>
        /// Raised on each move while an In handle, Out handle or loop slide is dragged, with the
        /// already-clamped In and Out times.
        /// </summary>
        public event Action<TimeSpan, TimeSpan>? LoopRegionDragUpdated;
        /// <summary>
        /// Raised on mouse-up for loop and non-scrub gestures, or from OnLostMouseCapture when
        /// capture is lost after the button was released.
        /// </summary>
        public event Action<TimeSpan, TimeSpan, bool>? LoopRegionDragEnded;

        // When dragging markers
        public event Action<TimeSpan, TimeSpan>? MarkerDragEnded;
        /// <summary>
        /// When something subscribes, the right-click delete item hands the marker here instead of
        /// removing it from Markers itself.
        /// </summary>
        public event Action<TimelineMarker>? MarkerDeleteRequested;

        #endregion

        #region Internal State

        /// <summary>
        /// Built once in the constructor and reused for tick labels, marker names and capsules.
        /// </summary>
        private readonly Typeface _typeface;
        private Pen _majorTickPen = null!;
        private Pen _minorTickPen = null!;
        private Brush _textBrush = null!;

        /// <summary>
        /// Half-width in pixels of the grab zone around each loop endpoint. The loop-body test
        /// excludes the same band so handle and body hits never overlap.
        /// </summary>
        private const double kLoopHandleHitBand = 9.0;
        /// <summary>
        /// Pointer y at or above which a press inside the loop body slides the region without Alt.
        /// </summary>
        private const double kLoopRegionHeight = 7.0;

        /// <summary>
        /// Current gesture; None means hover handling runs in OnMouseMove. Every other value means
        /// a drag is in progress.
        /// </summary>
        private RulerDragMode _dragMode = RulerDragMode.None;
        private RulerHoverTarget _hoverTarget = RulerHoverTarget.None;

        /// <summary>
        /// Pointer time at mouse-down; the loop slide measures its offset from this anchor.
        /// </summary>
        private TimeSpan _dragStartTime;
        /// <summary>
        /// In, Out and the loop flag captured at mouse-down. The loop slide adds its offset to
        /// these stored values, so the result does not drift across many moves.
        /// </summary>
        private TimeSpan _startInPos;
        private TimeSpan _startOutPos;
        private bool _startHasLoop;

        // Current Interactions
        private bool _isMouseDown;
        private Point _mouseDownScreenPos;
        /// <summary>
        /// The original marker instance at mouse-down. Because drags replace the list item with a
        /// new object, this keeps the start time reported by MarkerDragEnded.
        /// </summary>
        private TimelineMarker? _draggingMarker;
        /// <summary>
        /// Index of the marker being dragged, or -1 when no marker drag is active.
        /// </summary>
        private int _draggingMarkerIndex = -1;

        // Panning state
        private Point _lastPanScreenPos;
        /// <summary>
        /// Last screen x reported by the pan branch; each RulerPanDelta is the new screen x minus
        /// this value.
        /// </summary>
        private double _pointSumOffset;
        private double _mouseDownLocalX;
        private bool _pointWasDragged;
        /// <summary>
        /// Together with _pointWasDragged, decides on release whether a pan gesture counts as a
        /// click (under 450 ms and never moved beyond the threshold).
        /// </summary>
        private DateTime _mouseDownTime;

        #endregion

        /// <summary>
        /// Clipping keeps ticks, labels and capsules drawn near the edges from spilling outside the
        /// control. Brushes are created here so the first render has pens ready.
        /// </summary>
        public TimelineRulerControl()
        {
            ClipToBounds = true;
            _typeface = new Typeface(new FontFamily(Theme.FontFamilyList), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

            // Subscribe to theme changes and initialize
            ThemeManager.ThemeChanged += OnThemeChanged;
            // Must run before the first OnRender, because the tick pens and label brush start out
            // unset.
            ApplyThemeBrushes();
        }

        private void OnThemeChanged(AppTheme theme)
        {
            ApplyThemeBrushes();
            InvalidateVisual();
        }

        /// <summary>
        /// Rebuilds the tick pens and label brush from the current theme's color strings. Freezing
        /// them makes them read-only, which lets WPF share them across renders.
        /// </summary>
        private void ApplyThemeBrushes()
        {
            var isBlue = ThemeManager.CurrentTheme == AppTheme.Blue;

            var textColor = (Color)ColorConverter.ConvertFromString(isBlue ? Theme.TimelineRulerTickMajorBlue : Theme.TimelineRulerTickMajor)!;
            var minorTextColor = (Color)ColorConverter.ConvertFromString(isBlue ? Theme.TimelineRulerTickMinorBlue : Theme.TimelineRulerTickMinor)!;
            var newTextColor = (Color)ColorConverter.ConvertFromString(isBlue ? Theme.TimelineRulerTextBlue : Theme.TimelineRulerText)!;

            _majorTickPen = new Pen(new SolidColorBrush(textColor), 1.0);
            _majorTickPen.Freeze();
            _minorTickPen = new Pen(new SolidColorBrush(minorTextColor), 1.0);
            _minorTickPen.Freeze();

            _textBrush = new SolidColorBrush(newTextColor);
            _textBrush.Freeze();
        }

        // Apply the snap function to a time, if one is set
        private TimeSpan SnapTime(TimeSpan time)
        {
            // Without a snap function, handle, marker and playhead times stay exactly where the
            // pointer maps.
            if (SnapTimeFunc == null)
            {
                return time;
            }

            return SnapTimeFunc(time);
        }

        // Convert X pixel coords to TimeSpan relative to start of timeline at 0x
        private TimeSpan ConvertXToTime(double x)
        {
            // Negative x, possible while the mouse is captured and the pointer is left of the
            // control, maps to zero seconds. Example: x = 125 at 50 px/s gives 2.5 s.
            if (PixelsPerSecond <= 0) return TimeSpan.Zero;
            return TimeSpan.FromSeconds(Math.Max(0, x / PixelsPerSecond));
        }

        /// <summary>
        /// Hits within 9 px either side of the In x. Example: In = 2 s at 50 px/s puts inX at 100,
        /// so x from 91 to 109 counts.
        /// </summary>
        private bool IsLoopInHandleHit(Point pos)
        {
            if (!HasLoopRegion || LoopOutPosition <= LoopInPosition || PixelsPerSecond <= 0) return false;

            double inX = LoopInPosition.TotalSeconds * PixelsPerSecond;
            return Math.Abs(pos.X - inX) <= kLoopHandleHitBand;
        }

        /// <summary>
        /// Same 9 px band as the In handle, centered on the Out x. When both bands overlap,
        /// OnMouseDown tests In first.
        /// </summary>
        private bool IsLoopOutHandleHit(Point pos)
        {
            if (!HasLoopRegion || LoopOutPosition <= LoopInPosition || PixelsPerSecond <= 0) return false;

            double outX = LoopOutPosition.TotalSeconds * PixelsPerSecond;
            return Math.Abs(pos.X - outX) <= kLoopHandleHitBand;
        }

        /// <summary>
        /// Uses an 8 px tolerance, narrower than the 9 px marker and handle bands, and is tested
        /// after them in OnMouseDown.
        /// </summary>
        private bool IsPlayheadHit(Point pos)
        {
            if (PixelsPerSecond <= 0) return false;
            double playX = PlayheadPosition.TotalSeconds * PixelsPerSecond;
            return Math.Abs(pos.X - playX) <= 8.0; // 8px pick precision band
        }

        /// <summary>
        /// Only the strip strictly between the two handle bands counts. Example: In = 100 px and
        /// Out = 300 px give a body from x = 109 to x = 291, exclusive.
        /// </summary>
        private bool IsInsideLoopBody(Point pos)
        {
            if (!HasLoopRegion || LoopOutPosition <= LoopInPosition || PixelsPerSecond <= 0) return false;

            double inX = LoopInPosition.TotalSeconds * PixelsPerSecond;
            double outX = LoopOutPosition.TotalSeconds * PixelsPerSecond;

            // A loop narrower than 18 px has no body at all, because the two bands swallow it.
            return pos.X > inX + kLoopHandleHitBand && pos.X < outX - kLoopHandleHitBand;
        }

        /// <summary>
        /// Returns the first marker in collection order within 9 px of the pointer, or -1 when none
        /// matches.
        /// </summary>
        private int GetMarkerIndexHit(Point pos)
        {
            if (Markers == null || Markers.Count == 0 || PixelsPerSecond <= 0) return -1;

            for (int i = 0; i < Markers.Count; i++)
            {
                var marker = Markers[i];
                double mx = marker.Time.TotalSeconds * PixelsPerSecond;
                if (Math.Abs(pos.X - mx) <= 9.0) return i;
            }
            return -1;
        }

        #region Custom Rendering

        /// <summary>
        /// Drawing order sets the layering: background, loop band, ticks, drag capsules, markers,
        /// then the border, so markers paint over ticks and capsules.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            double width = ActualWidth;
            double height = ActualHeight;

            // Nothing is drawn before layout gives a size, or while zoom is zero or negative.
            if (width <= 0 || height <= 0 || PixelsPerSecond <= 0) return;

            // 1. Background
            var isBlue = ThemeManager.CurrentTheme == AppTheme.Blue;
            var bgColor = (Color)ColorConverter.ConvertFromString(isBlue ? Theme.TimelineBackgroundBlue : Theme.TimelineBackground)!;
            var bgBrush = new SolidColorBrush(bgColor);
            dc.DrawRectangle(bgBrush, null, new Rect(0, 0, width, height));

            // 1B. Render Loop Colored Bar Highlight (In/Out markers)
            if (HasLoopRegion && LoopOutPosition > LoopInPosition)
            {
                // Endpoints map straight to x; barWidth cannot go negative because this block runs
                // only when Out is after In.
                double inX = LoopInPosition.TotalSeconds * PixelsPerSecond;
                double outX = LoopOutPosition.TotalSeconds * PixelsPerSecond;
                double barWidth = Math.Max(0, outX - inX);

                string loopColorHex = isBlue ? Theme.TimelinePlayheadBlue : Theme.TimelinePlayhead;
                var selectionBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(loopColorHex)!);

                // Top loop band (3px height)
                dc.DrawRectangle(selectionBrush, null, new Rect(inX, 0, barWidth, 3.0));

                // In Marker (Left Endpoint)
                bool isInHovered = _hoverTarget == RulerHoverTarget.InHandle || _dragMode == RulerDragMode.AdjustInHandle;
                var inMarkerColor = isInHovered ? Colors.White : (Color)ColorConverter.ConvertFromString(loopColorHex)!;

                var inMarkerPen = new Pen(new SolidColorBrush(inMarkerColor), isInHovered ? 2.5 : 2.0);
                var inMarkerBrush = new SolidColorBrush(inMarkerColor);

                // The In cap runs 8 px to the right of the endpoint and the Out cap 8 px to the
                // left, so both point into the region.
                dc.DrawLine(inMarkerPen, new Point(inX, 0.5), new Point(inX + 8, 0.5));
                const double kEndpointI = 5.5;
                // The circles have radius 5.5 and centers at y = 5.5, so they touch the top edge.
                // They turn white while hovered or while their handle is dragged.
                dc.DrawEllipse(inMarkerBrush, null, new Point(inX, kEndpointI), kEndpointI, kEndpointI);

                // Out Marker (Right Endpoint)
                bool isOutHovered = _hoverTarget == RulerHoverTarget.OutHandle || _dragMode == RulerDragMode.AdjustOutHandle;
                var outMarkerColor = isOutHovered ? Colors.White : (Color)ColorConverter.ConvertFromString(loopColorHex)!;

                var outMarkerPen = new Pen(new SolidColorBrush(outMarkerColor), isOutHovered ? 2.5 : 2.0);
                var outMarkerBrush = new SolidColorBrush(outMarkerColor);

                dc.DrawLine(outMarkerPen, new Point(outX, 0.5), new Point(outX - 8, 0.5));
                const double kEndpointO = 5.5;
                dc.DrawEllipse(outMarkerBrush, null, new Point(outX, kEndpointO), kEndpointO, kEndpointO);
            }

            // 2. Adaptive Gauge Ticks
            // We choose a major ruler spacing representing a clean time step
            // to ensure ticks are at least ~75px apart.
            double targetMajorSec = 110.0 / Math.Max(0.0001, PixelsPerSecond);
            // Candidate major intervals in seconds, each with how many minor ticks split it,
            // ordered from smallest to largest.
            var majorStepOptions = new (double Seconds, int Divisions)[]
            {
                (0.002, 2), (0.005, 5), (0.01, 5), (0.02, 4), (0.04, 4), (0.05, 5), (0.1, 5), (0.2, 4),
                (0.5, 5), (1.0, 5), (2.0, 4), (5.0, 5), (10.0, 5), (15.0, 3), (30.0, 6), (60.0, 4),
                (120.0, 4), (300.0, 5), (600.0, 5), (900.0, 3), (1800.0, 6), (3600.0, 4),
                (7200.0, 4), (14400.0, 4), (28800.0, 4)
            };

            // Starts at one minute with four divisions. This is replaced either by the first
            // option whose spacing falls in 75–220 px or by the option closest to targetMajorSec.
            var (majSec, minDiv) = (60.0, 4);
            double bestFit = double.MaxValue;
            // Example at 50 px/s: options up to 1 s give at most 50 px; 2 s gives 100 px, which is
            // in range, so the major step is 2 s and the minor step is 0.5 s (25 px).
            foreach (var opt in majorStepOptions)
            {
                double optPx = opt.Seconds * PixelsPerSecond;
                // The break keeps the smallest in-range interval, which gives the densest labels
                // that still fit.
                if (optPx >= 75 && optPx <= 220)
                {
                    (majSec, minDiv) = opt;
                    break;
                }

                // Used only when no option lands in range. Example at 0.001 px/s: the target is
                // 110000 s, and the largest option, 28800 s, is nearest.
                double diff = Math.Abs(opt.Seconds - targetMajorSec);
                if (diff < bestFit)
                {
                    bestFit = diff;
                    (majSec, minDiv) = opt;
                }
            }

            double majorStep = majSec;
            int minorDivisions = minDiv;
            double minorStep = majorStep / minorDivisions;

            // In seconds, despite the name: the larger of the project length and the time the
            // control's width can show, so ticks also cover empty space past the end.
            double totalTimelineWidth = Math.Max(Duration.TotalSeconds, width / PixelsPerSecond);

            // Limit drawing bounds to visible region
            int maxTicks = (int)(totalTimelineWidth / minorStep) + 1;

            double startScreenX = 0;
            double endScreenX = width;

            // When the ruler sits inside a ScrollViewer, only the scrolled-into-view span plus a
            // 100 px margin each side is drawn. The scroll offset is treated as the ruler's own x
            // coordinate.
            var scrollViewer = FindAncestor(this);
            if (scrollViewer != null)
            {
                startScreenX = Math.Max(0, scrollViewer.HorizontalOffset - 100);
                endScreenX = Math.Min(width, scrollViewer.HorizontalOffset + scrollViewer.ViewportWidth + 100);
            }

            // Converts the visible pixel span into minor-tick indices. Example: offset 1000,
            // viewport 800 and 25 px per minor tick give indices 36 to 77, further capped by
            // maxTicks.
            int startTickIdx = (int)Math.Max(0, Math.Floor(startScreenX / (minorStep * PixelsPerSecond)));
            int maxTickIdx = (int)Math.Min(maxTicks, Math.Ceiling(endScreenX / (minorStep * PixelsPerSecond)) + 1);

            for (int i = startTickIdx; i <= maxTickIdx; i++)
            {
                double timeSec = i * minorStep;
                double xPos = timeSec * PixelsPerSecond;
                if (xPos > width + 50) break;

                // Every minorDivisions-th tick is major. Example: a 0.5 s minor step with 4
                // divisions makes index 4 (2.0 s) major.
                bool isMajor = (i % minorDivisions == 0);

                if (isMajor)
                {
                    // Major ticks rise 12 px from the bottom and minor ticks 6 px; each major
                    // tick's label sits 4 px to its right near the top.
                    dc.DrawLine(_majorTickPen, new Point(xPos, height - 12), new Point(xPos, height));

                    // Format and draw label
                    var text = FormatTime(timeSec, majorStep);
                    var formattedText = new FormattedText(
                        text,
                        System.Globalization.CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        _typeface,
                        10.0,
                        _textBrush,
                        VisualTreeHelper.GetDpi(this).PixelsPerDip);

                    // Draw text slightly offset to the right of tick
                    dc.DrawText(formattedText, new Point(xPos + 4, 3));
                }
                else
                {
                    dc.DrawLine(_minorTickPen, new Point(xPos, height - 6), new Point(xPos, height));
                }
            }

            // 3. Render Floating Loop Duration Capsule & Handle Labels
            if ((_dragMode == RulerDragMode.AdjustInHandle ||
                 _dragMode == RulerDragMode.AdjustOutHandle ||
                 _dragMode == RulerDragMode.SlideLoopRegion) &&
                HasLoopRegion)
            {
                // Capsules appear only while an In, Out or slide drag is active, so they show live
                // values during the gesture.
                double inPx = LoopInPosition.TotalSeconds * PixelsPerSecond;
                double outPx = LoopOutPosition.TotalSeconds * PixelsPerSecond;
                var loopDur = LoopOutPosition > LoopInPosition ? LoopOutPosition - LoopInPosition : TimeSpan.Zero;

                // These calls resolve to the TimeSpan overload, which gives hours:minutes:seconds
                // without frames, unlike the double overload used for tick labels.
                string inLabel = FormatTimecode(LoopInPosition);
                string outLabel = FormatTimecode(LoopOutPosition);
                string durLabel = FormatTimecode(loopDur);

                // Draw In capsule (top-left of the In marker handle)
                DrawRulerCapsule(dc, inLabel, inPx - 8, -1, width);

                // Draw Out capsule (top-right of the Out marker handle)
                DrawRulerCapsule(dc, outLabel, outPx + 8, 1, width);

                // Draw duration capsule in the center of the loop region
                DrawRulerCapsule(dc, durLabel, (inPx + outPx) / 2, 0, width);
            }

            // 3B. Render Persistent Markers
            if (Markers != null && Markers.Count > 0)
            {
                // Fixed ARGB colors per theme, all at the same partial opacity. The line and fill
                // differ only in the blue theme.
                var markerLineColor = isBlue ? Color.FromArgb(0xDC, 0x38, 0xBD, 0xF8) : Color.FromArgb(0xDC, 0xC8, 0xC8, 0xC8);
                var markerFillColor = isBlue ? Color.FromArgb(0xDC, 0xEF, 0x44, 0x44) : Color.FromArgb(0xDC, 0xC8, 0xC8, 0xC8);

                var markerPen = new Pen(new SolidColorBrush(markerLineColor), 1.0);
                // Two-pixel dashes and gaps give the dotted look of the marker line.
                markerPen.DashStyle = new DashStyle(new double[] { 2, 2 }, 0);
                var markerBrush = new SolidColorBrush(markerFillColor);

                foreach (var m in Markers)
                {
                    double mx = m.Time.TotalSeconds * PixelsPerSecond;

                    // Thin vertical dotted line marker spanning down the ruler
                    dc.DrawLine(markerPen, new Point(mx, 10), new Point(mx, height - 4));

                    // Small triangle pointer at the top
                    var trianglePathGeo = new StreamGeometry();
                    using (var ctx = trianglePathGeo.Open())
                    {
                        // The triangle spans 8 px at the top edge and points down to y = 8. The
                        // dotted line starts just below it, at y = 10.
                        ctx.BeginFigure(new Point(mx - 4, 0), isFilled: true, isClosed: true);
                        ctx.LineTo(new Point(mx + 4, 0), isStroked: true, isSmoothJoin: false);
                        ctx.LineTo(new Point(mx, 8.0), isStroked: true, isSmoothJoin: false);
                    }
                    trianglePathGeo.Freeze();
                    dc.DrawGeometry(markerBrush, null, trianglePathGeo);

                    // Draw Name next to marker
                    if (!string.IsNullOrWhiteSpace(m.Name))
                    {
                        var textBrush = Brushes.White;
                        var formattedText = new FormattedText(
                            m.Name,
                            System.Globalization.CultureInfo.CurrentCulture,
                            FlowDirection.LeftToRight,
                            _typeface,
                            9.0,
                            textBrush,
                            VisualTreeHelper.GetDpi(this).PixelsPerDip);

                        // Marker names draw in white at 9 pt, 5 px right of the marker; names that
                        // are blank or only whitespace are skipped.
                        dc.DrawText(formattedText, new Point(mx + 5, 1));
                    }
                }
            }

            // 4. Draw bottom separator border line
            var borderPen = new Pen(new SolidColorBrush((Color)ColorConverter.ConvertFromString(Theme.TimelineBorder)!), 1.0);
            // The half-pixel offset centers the 1 px line on a pixel row at the bottom edge.
            dc.DrawLine(borderPen, new Point(0, height - 0.5), new Point(width, height - 0.5));
        }

        private string FormatTime(double seconds, double majorStep = 1.0)
        {
            // The tick step is used only by the minutes:seconds format, which needs it to choose
            // its sub-second precision.
            switch (RulerUnit)
            {
                case TimelineRulerUnit.Timecode:
                    return FormatTimecode(seconds);
                case TimelineRulerUnit.Frames:
                    return FormatFrames(seconds);
                case TimelineRulerUnit.Meters:
                    return FormatMeters(seconds);
                case TimelineRulerUnit.Seconds:
                default:
                    return FormatMinutesSeconds(seconds, majorStep);
            }
        }

        private string FormatTimecode(double seconds)
        {
            // Frames are counted with the real rate but split into seconds with the rounded rate.
            // Example at 25 fps: 75.4 s is 1885 frames, which is 75 s and 10 frames, giving
            // 00:01:15:10.
            double fps = ProjectFps > 0 ? ProjectFps : 25.0;
            long totalFrames = (long)Math.Round(Math.Max(0, seconds) * fps);

            // At least 1, so the modulo and division below never divide by zero.
            long fpsInt = Math.Max(1, (long)Math.Round(fps));
            long frame = totalFrames % fpsInt;
            long totalSeconds = totalFrames / fpsInt;

            long s = totalSeconds % 60;
            long m = (totalSeconds / 60) % 60;
            long h = totalSeconds / 3600;

            // Negative input has already been clamped to zero, so every part is non-negative.
            return $"{h:00}:{m:00}:{s:00}:{frame:00}";
        }

        private string FormatFrames(double seconds)
        {
            double fps = ProjectFps > 0 ? ProjectFps : 25.0;
            long totalFrames = (long)Math.Round(Math.Max(0, seconds) * fps);
            return $"{totalFrames}f";
        }

        private string FormatMeters(double seconds)
        {
            // Example: 2 s at 25 fps with a height of 1080 gives 50 / 1080 ≈ 0.046, shown as 0.05
            // m.
            double h = CanvasHeight > 0 ? CanvasHeight : 1080.0;
            double fps = ProjectFps > 0 ? ProjectFps : 25.0;

            // Distance = seconds * fps / h
            double distance = Math.Max(0, seconds) * fps / h;
            return $"{distance:0.##} m";
        }

        private static string FormatMinutesSeconds(double seconds, double step)
        {
            var ts = TimeSpan.FromSeconds(Math.Max(0, seconds));

            // Precision follows the tick step: under 0.05 s shows milliseconds, under 0.1 s
            // centiseconds, under 1 s tenths, and otherwise whole seconds.
            if (step < 0.05)
            {
                // MM:SS.mmm
                int totalMin = (int)ts.TotalMinutes;
                int s = ts.Seconds;
                int ms = ts.Milliseconds;
                return $"{totalMin:00}:{s:00}.{ms:000}";
            }

            if (step < 0.1)
            {
                // MM:SS.cc centiseconds
                int totalMin = (int)ts.TotalMinutes;
                int s = ts.Seconds;
                // Rounding the fraction can give 100. That case is carried into the seconds field
                // so the hundredths stay two digits.
                int c = (int)Math.Round((ts.TotalSeconds - Math.Floor(ts.TotalSeconds)) * 100);
                if (c >= 100)
                {
                    c = 0;
                    s += 1;
                }
                return $"{totalMin:00}:{s:00}.{c:00}";
            }

            if (step < 1.0)
            {
                // MM:SS.d sub-second
                int totalMin = (int)ts.TotalMinutes;
                int s = ts.Seconds;
                // Example: 12.96 s rounds to 10 tenths, which carries to "00:13.0".
                int d = (int)Math.Round((ts.TotalSeconds - Math.Floor(ts.TotalSeconds)) * 10);
                if (d >= 10)
                {
                    d = 0;
                    s += 1;
                }
                return $"{totalMin:00}:{s:00}.{d}";
            }

            // Standard mm:ss or hh:mm:ss
            if (ts.TotalHours >= 1.0)
            {
                // From one hour upward, the hour is shown unpadded ahead of two-digit minutes and
                // seconds.
                return $"{(int)ts.TotalHours}:{ts.Minutes:00}:{ts.Seconds:00}";
            }

            return $"{ts.Minutes:00}:{ts.Seconds:00}";
        }

        /// <summary>
        /// Used for the loop capsules. Negative spans show as 00:00:00, and hours are not wrapped
        /// at 24.
        /// </summary>
        private static string FormatTimecode(TimeSpan ts)
        {
            if (ts < TimeSpan.Zero) ts = TimeSpan.Zero;
            return $"{(int)ts.TotalHours:00}:{ts.Minutes:00}:{ts.Seconds:00}";
        }

        // Helper to measure and draw rounded background capsule with floating markers
        private void DrawRulerCapsule(DrawingContext dc, string text, double screenX, int anchorMode, double rulerWidth)
        {
            var formattedText = new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                _typeface,
                10.0,
                Brushes.White,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);

            // Adds 7 px of padding on each side and 3 px above and below the text.
            double capsuleWidth = formattedText.Width + 14;
            double capsuleHeight = formattedText.Height + 6;

            double capsuleX;
            // A negative anchorMode puts the right edge at screenX, a positive one the left edge,
            // and zero centers it.
            if (anchorMode < 0)
                capsuleX = screenX - capsuleWidth;
            else if (anchorMode > 0)
                capsuleX = screenX;
            else
                capsuleX = screenX - (capsuleWidth / 2);

            // Keeps the capsule 4 px inside both ruler edges. Example: a ruler 800 px wide with a
            // 60 px capsule anchored at 790 moves it to 736; if the ruler is too narrow, the left
            // limit of 4 wins.
            capsuleX = Math.Max(4, Math.Min(rulerWidth - capsuleWidth - 4, capsuleX));
            double capsuleY = 2;

            var isBlue = ThemeManager.CurrentTheme == AppTheme.Blue;
            string capsuleColorHex = isBlue ? Theme.TimelineLoopSelectionBlue : Theme.TimelineLoopSelection;
            var capsuleBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(capsuleColorHex)!);
            var borderPen = new Pen(new SolidColorBrush((Color)ColorConverter.ConvertFromString(isBlue ? Theme.TimelineLoopBorderBlue : Theme.TimelinePlayhead)!), 1.0);

            dc.DrawRoundedRectangle(capsuleBrush, borderPen, new Rect(capsuleX, capsuleY, capsuleWidth, capsuleHeight), 3, 3);
            dc.DrawText(formattedText, new Point(capsuleX + 7, capsuleY + 3));
        }

        #endregion

        #region Mouse Interaction

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // Only left presses start gestures; right presses go to OnMouseRightButtonDown.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                var pos = e.GetPosition(this);
                _mouseDownScreenPos = pos;
                _mouseDownLocalX = pos.X;
                _mouseDownTime = DateTime.UtcNow;
                _pointWasDragged = false;
                var clickTime = ConvertXToTime(pos.X);
                bool altHeld = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;

                // Capture state at anchor
                _startInPos = LoopInPosition;
                // The loop state is saved before any change, so slides and the
                // LoopRegionDragStarted event both use the pre-gesture values.
                _startOutPos = LoopOutPosition;
                _startHasLoop = HasLoopRegion;

                GestureStarted?.Invoke();

                // 1. Is there an existing marker under mouse pointer?
                int hitIndex = GetMarkerIndexHit(pos);
                // Priority order: marker, In handle, Out handle, playhead, then the loop body,
                // with a plain scrub as the fallback. Where zones overlap, the earlier test wins.
                if (hitIndex >= 0 && Markers != null)
                {
                    _dragMode = RulerDragMode.DragMarker;
                    _draggingMarkerIndex = hitIndex;
                    _draggingMarker = Markers[hitIndex];
                    _dragStartTime = clickTime;
                }
                // 2. Is mouse pointer over loop endpoint handles?
                else if (IsLoopInHandleHit(pos))
                {
                    // Handle drags only record the anchor here; the first change happens on mouse
                    // move.
                    _dragMode = RulerDragMode.AdjustInHandle;
                    _dragStartTime = clickTime;
                }
                else if (IsLoopOutHandleHit(pos))
                {
                    _dragMode = RulerDragMode.AdjustOutHandle;
                    _dragStartTime = clickTime;
                }
                // 3. Is mouse over exact playhead horizontal line?
                else if (IsPlayheadHit(pos))
                {
                    // OverrideCursor keeps the resize cursor even while the pointer leaves the
                    // ruler during capture; OnMouseUp clears it.
                    _dragMode = RulerDragMode.ScrubPlayhead;
                    Cursor = Cursors.SizeWE;
                    System.Windows.Input.Mouse.OverrideCursor = Cursors.SizeWE;
                    ScrubPlayheadToX(pos.X);
                }
                // 4. Is mouse over body of the loop bar (top 7 px) or is Alt pressed?
                else if (IsInsideLoopBody(pos) && (pos.Y <= kLoopRegionHeight || altHeld))
                {
                    // The loop body can be slid only by pressing within its top 7 px, or anywhere
                    // in it while Alt is held; other presses there scrub the playhead.
                    _dragMode = RulerDragMode.SlideLoopRegion;
                    _dragStartTime = clickTime;
                    Cursor = Cursors.SizeAll;
                }
                // 5. Otherwise, scrub the playhead on click-down
                else
                {
                    _dragMode = RulerDragMode.ScrubPlayhead;
                    Cursor = Cursors.SizeWE;
                    System.Windows.Input.Mouse.OverrideCursor = Cursors.SizeWE;
                    ScrubPlayheadToX(pos.X);
                }

                // Capture keeps move and up events arriving while the pointer is outside the
                // control.
                CaptureMouse();
                // Raised for handle, slide and marker gestures alike, since only scrub and pan are
                // excluded.
                if (_dragMode != RulerDragMode.ScrubPlayhead && _dragMode != RulerDragMode.PanTimeline)
                {
                    LoopRegionDragStarted?.Invoke(_startInPos, _startOutPos, _startHasLoop);
                }

                InvalidateVisual();
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            var pos = e.GetPosition(this);

            // Dragging state
            if (_dragMode != RulerDragMode.None && e.LeftButton == MouseButtonState.Pressed)
            {
                // Playhead scrubs skip SnapTime here because ScrubPlayheadToX applies its own
                // snapping, which Shift can turn off.
                var currentTime = ConvertXToTime(pos.X);
                var dragTime = _dragMode == RulerDragMode.ScrubPlayhead ? currentTime : SnapTime(currentTime);

                switch (_dragMode)
                {
                    case RulerDragMode.AdjustInHandle:
                        // Prevent In dragging into Out or negative time
                        const double min_res = 0.05;
                        // Example: Out = 10 s and a drag to 12 s leaves In at 9.95 s, which keeps
                        // the region at least 0.05 s long.
                        var maxInSpace = LoopOutPosition - TimeSpan.FromSeconds(min_res);
                        if (dragTime > maxInSpace) dragTime = maxInSpace;
                        if (dragTime < TimeSpan.Zero) dragTime = TimeSpan.Zero;

                        LoopInPosition = dragTime;
                        LoopRegionDragUpdated?.Invoke(LoopInPosition, LoopOutPosition);
                        break;

                    case RulerDragMode.AdjustOutHandle:
                        const double min_space = 0.05;
                        var minOutSpace = LoopInPosition + TimeSpan.FromSeconds(min_space);
                        if (dragTime < minOutSpace) dragTime = minOutSpace;
                        // The Out handle is limited to Duration only when Duration is positive; a
                        // zero Duration leaves it unlimited.
                        if (Duration > TimeSpan.Zero && dragTime > Duration) dragTime = Duration;

                        LoopOutPosition = dragTime;
                        LoopRegionDragUpdated?.Invoke(LoopInPosition, LoopOutPosition);
                        break;

                    case RulerDragMode.SlideLoopRegion:
                        Cursor = Cursors.SizeAll;
                        // The region length stays fixed through the slide and is reused when an
                        // edge clamp moves both ends.
                        var clickOffsetTime = _startOutPos - _startInPos;
                        // Uses the raw pointer time, not the snapped one, and measures from the
                        // mouse-down anchor. Example: In 2 s, Out 5 s, press at 3 s and move to 1
                        // s gives an offset of -2 s.
                        var timeSpan = currentTime - _dragStartTime;

                        var sumIn = _startInPos + timeSpan;
                        var sumOut = _startOutPos + timeSpan;

                        // Clamp region boundaries to timeline safety limits
                        if (sumIn < TimeSpan.Zero)
                        {
                            // Continuing the example, moving to 0.5 s would give In = -0.5 s, so
                            // the region is held at 0–3 s.
                            sumIn = TimeSpan.Zero;
                            sumOut = clickOffsetTime;
                        }
                        else if (Duration > TimeSpan.Zero && sumOut > Duration)
                        {
                            sumOut = Duration;
                            // Example: Duration 10 s, region 2–5 s, an offset of +6 s puts Out at
                            // 11 s, which clamps the region to 7–10 s.
                            sumIn = TimeSpan.FromSeconds(Math.Max(0, (Duration - clickOffsetTime).TotalSeconds));
                        }

                        LoopInPosition = sumIn;
                        LoopOutPosition = sumOut;
                        LoopRegionDragUpdated?.Invoke(LoopInPosition, LoopOutPosition);
                        break;

                    case RulerDragMode.DragMarker:
                        if (Markers != null && _draggingMarkerIndex >= 0 && _draggingMarkerIndex < Markers.Count)
                        {
                            var m = Markers[_draggingMarkerIndex];
                            var newTime = dragTime;
                            if (newTime < TimeSpan.Zero) newTime = TimeSpan.Zero;
                            if (Duration > TimeSpan.Zero && newTime > Duration) newTime = Duration;

                            // Replacing the item instead of editing it raises a Replace change,
                            // and that repaint also leaves _draggingMarker holding the original
                            // start time.
                            Markers[_draggingMarkerIndex] = new TimelineMarker { Time = newTime, Name = m.Name };
                        }
                        break;

                    case RulerDragMode.ScrubPlayhead:
                        // The cursor override is reapplied on each move so it stays in place
                        // during the capture.
                        Cursor = Cursors.SizeWE;
                        System.Windows.Input.Mouse.OverrideCursor = Cursors.SizeWE;
                        // Scrub directly under mouse without snapping Y
                        ScrubPlayheadToX(pos.X);
                        break;

                    case RulerDragMode.PanTimeline:
                        {
                            Point screenPos;
                            try
                            {
                                // PointToScreen throws when the element has no presentation
                                // source; the local point is used instead.
                                screenPos = PointToScreen(pos);
                            }
                            catch
                            {
                                // Fallback for headless UI test automation
                                screenPos = pos;
                            }
                            // Moves of 3 px or less from _lastPanScreenPos are ignored, so the
                            // gesture can still count as a click on release.
                            if (Math.Abs(screenPos.X - _lastPanScreenPos.X) > 3.0)
                            {
                                _pointWasDragged = true;
                                double diff = screenPos.X - _pointSumOffset;
                                _pointSumOffset = screenPos.X;
                                RulerPanDelta?.Invoke(diff);
                                Cursor = Cursors.SizeAll;
                            }
                            break;
                        }
                }

                InvalidateVisual();
                return;
            }

            // Default hover state
            if (_dragMode == RulerDragMode.None)
            {
                // The hover target is compared before and after, so a repaint happens only when
                // handle highlighting changes.
                var oldHover = _hoverTarget;

                if (GetMarkerIndexHit(pos) >= 0)
                {
                    Cursor = Cursors.Hand;
                    _hoverTarget = RulerHoverTarget.None;
                }
                else if (IsLoopInHandleHit(pos))
                {
                    Cursor = Cursors.Hand;
                    _hoverTarget = RulerHoverTarget.InHandle;
                }
                else if (IsLoopOutHandleHit(pos))
                {
                    Cursor = Cursors.Hand;
                    _hoverTarget = RulerHoverTarget.OutHandle;
                }
                else if (IsPlayheadHit(pos))
                {
                    Cursor = Cursors.SizeWE;
                    _hoverTarget = RulerHoverTarget.None;
                }
                else if (IsInsideLoopBody(pos))
                {
                    // This mirrors the press rule in OnMouseDown, so the move cursor appears only
                    // where a press would start a slide.
                    if (pos.Y <= kLoopRegionHeight || (Keyboard.Modifiers & ModifierKeys.Alt) != 0)
                    {
                        Cursor = Cursors.SizeAll;
                        _hoverTarget = RulerHoverTarget.LoopBody;
                    }
                    else
                    {
                        Cursor = Cursors.Hand;
                        _hoverTarget = RulerHoverTarget.None;
                    }
                }
                else
                {
                    Cursor = Cursors.Hand;
                    _hoverTarget = RulerHoverTarget.None;
                }

                // Plain pointer motion without a change in hover target does not repaint.
                if (oldHover != _hoverTarget)
                {
                    InvalidateVisual();
                }
            }
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);

            if (_dragMode != RulerDragMode.None)
            {
                var prevMode = _dragMode;
                // The mode is cleared before releasing capture. The LostMouseCapture raised by the
                // release then sees None and does not end the gesture a second time.
                _dragMode = RulerDragMode.None;
                ReleaseMouseCapture();

                if (prevMode == RulerDragMode.ScrubPlayhead)
                {
                    System.Windows.Input.Mouse.OverrideCursor = null;
                    Cursor = Cursors.SizeWE;
                    ScrubEnded?.Invoke();
                }
                else if (prevMode == RulerDragMode.PanTimeline)
                {
                    // A pan press released within 450 ms without passing the move threshold acts
                    // as a click and scrubs to the x where the press began.
                    var elapsedMs = (DateTime.UtcNow - _mouseDownTime).TotalMilliseconds;
                    bool isClick = !_pointWasDragged && elapsedMs <= 450;

                    if (isClick)
                    {
                        ScrubPlayheadToX(_mouseDownLocalX);
                        ScrubEnded?.Invoke();
                    }
                    Cursor = Cursors.Hand;
                }
                else if (prevMode == RulerDragMode.DragMarker)
                {
                    // Reports the marker's pre-drag time and its current time at the same index.
                    // The two are equal if the list shrank underneath the drag.
                    var startTime = _draggingMarker!.Time;
                    var endTime = startTime;

                    if (Markers != null && _draggingMarkerIndex >= 0 && _draggingMarkerIndex < Markers.Count)
                    {
                        endTime = Markers[_draggingMarkerIndex].Time;
                    }

                    _draggingMarkerIndex = -1;
                    MarkerDragEnded?.Invoke(startTime, endTime);
                }
                else
                {
                    // Reached for In, Out and slide drags, and reports the final loop state.
                    LoopRegionDragEnded?.Invoke(LoopInPosition, LoopOutPosition, HasLoopRegion);
                }

                InvalidateVisual();
            }
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Acts only when capture is lost while the button is up. Losing capture with the
            // button still held leaves _dragMode set.
            if (_dragMode != RulerDragMode.None && Mouse.LeftButton != MouseButtonState.Pressed)
            {
                var prevMode = _dragMode;
                _dragMode = RulerDragMode.None;
                System.Windows.Input.Mouse.OverrideCursor = null;
                Cursor = Cursors.Hand;

                if (prevMode == RulerDragMode.ScrubPlayhead)
                {
                    ScrubEnded?.Invoke();
                }
                else if (prevMode == RulerDragMode.DragMarker)
                {
                    _draggingMarkerIndex = -1;
                }
                else if (prevMode != RulerDragMode.PanTimeline)
                {
                    // Marker drags are reset silently here, while loop gestures still report their
                    // final state.
                    LoopRegionDragEnded?.Invoke(LoopInPosition, LoopOutPosition, HasLoopRegion);
                }
                InvalidateVisual();
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // A leave during a drag is ignored, since capture keeps the gesture going; otherwise
            // hover highlighting and any cursor override are cleared.
            if (_dragMode == RulerDragMode.None)
            {
                System.Windows.Input.Mouse.OverrideCursor = null;
                _hoverTarget = RulerHoverTarget.None;
                Cursor = Cursors.Hand;
                InvalidateVisual();
            }
        }

        private void ScrubPlayheadToX(double x)
        {
            // Negative x clamps to zero seconds. Holding Shift bypasses snapping, so the playhead
            // can sit between snap points.
            if (PixelsPerSecond <= 0) return;

            var timeSeconds = Math.Max(0, x / PixelsPerSecond);
            bool shiftHeld = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            var ts = TimeSpan.FromSeconds(timeSeconds);
            var scrubTime = shiftHeld ? ts : SnapTime(ts);

            // Update DependencyProperty so TwoWay bindings (Viewport, Snap, Transport) update immediately
            PlayheadPosition = scrubTime;

            // Fire scrub event to push change to ViewModel
            PlayheadScrubbed?.Invoke(scrubTime);
        }

        // Convenience helper to find parent scrollview
        private static ScrollViewer? FindAncestor(DependencyObject? current)
        {
            // Walks visual parents starting from the given element and returns the nearest
            // ScrollViewer, or null when none encloses it.
            while (current != null)
            {
                if (current is ScrollViewer match) return match;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>Opens a context menu to delete the marker under the cursor on right-click.</summary>
        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonDown(e);
            var pos = e.GetPosition(this);
            double clickX = pos.X;

            // If there are markers, handle right-click context menu on individual markers
            if (Markers != null && Markers.Count > 0 && PixelsPerSecond > 0)
            {
                // Markers are scanned in collection order through a copy; the first one within 8
                // px of the click gets the menu.
                var sorted = Markers.ToList();
                foreach (var m in sorted)
                {
                    double mx = m.Time.TotalSeconds * PixelsPerSecond;
                    // This tolerance is 8 px, while left-click marker hits use 9 px.
                    if (Math.Abs(clickX - mx) <= 8)
                    {
                        var menu = new ContextMenu();
                        var deleteItem = new MenuItem { Header = $"{Loc.RULER_MARKER_DELETE}{FormatTime(m.Time.TotalSeconds)}", Icon = GetIcon(Theme.TrashX) };
                        deleteItem.Click += (_, _) =>
                        {
                            // With no subscriber, the marker is removed directly from the bound
                            // collection, and the CollectionChanged hook repaints the ruler.
                            if (MarkerDeleteRequested is not null)
                                MarkerDeleteRequested.Invoke(m);
                            else
                                Markers.Remove(m);
                        };
                        menu.Items.Add(deleteItem);
                        menu.IsOpen = true;
                        e.Handled = true;
                        return;
                    }
                }
            }
        }

        private static System.Windows.Shapes.Path GetIcon(string geometryKey, Brush? brush = null)
        {
            // A missing geometry resource leaves the Path with no data. The brush falls back from
            // the argument to the theme foreground resource and then to light gray.
            var geo = System.Windows.Application.Current?.TryFindResource(geometryKey) as Geometry;
            var iconBrush = brush
                ?? System.Windows.Application.Current?.TryFindResource(Theme.ThemeForeground) as Brush
                ?? Brushes.LightGray;

            return new System.Windows.Shapes.Path
            {
                Data = geo,
                Fill = iconBrush,
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform,
                SnapsToDevicePixels = true,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        #endregion
    }
}
