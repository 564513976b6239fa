/*
 * Draws one timeline track as a horizontal rail with a diamond at each keyframe time, a playhead
 * pin and, during rubber-band selection, a dashed rectangle, and turns mouse and keyboard input
 * into events rather than editing the keyframe list itself. Times map linearly onto the control's
 * width through TimeToX and XToTime and are clamped to 0..Duration. A left press starts one of
 * three gestures: playhead scrub, keyframe drag or empty-area rectangle selection. Each gesture
 * has its own flags, is advanced by HandleMouseMove and is closed by OnMouseMoveFinished, which
 * also runs on button up and on lost capture. Selection is read only from SelectedTimes and
 * changed only by raising SelectionChanged, and every time comparison uses TimeTolerance.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WelvoVan.Controls
{
    /// <summary>
    /// Custom WPF control that renders a single property track with keyframe diamonds embedded in the timeline.
    /// </summary>
    public class TransformationTrackControl : Control
    {
        /// <summary>
        /// Observable list currently bound to Keyframes. It is held so the handler can be detached
        /// when Keyframes is replaced; otherwise the old list would keep invalidating this control.
        /// </summary>
        private INotifyCollectionChanged? _keyframesCollection;

        #region DependencyProperties

        /// <summary>
        /// Uses the same units as the keyframe times. The mapping helpers treat any value below
        /// 0.0001 as 0.0001, so the track never divides by zero.
        /// </summary>
        public static readonly DependencyProperty DurationProperty =
            DependencyProperty.Register(nameof(Duration), typeof(double), typeof(TransformationTrackControl),
                new FrameworkPropertyMetadata(5.0, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// AffectsRender only reacts when the list reference is replaced. OnKeyframesChanged
        /// additionally hooks in-place changes when the list is observable.
        /// </summary>
        public static readonly DependencyProperty KeyframesProperty =
            DependencyProperty.Register(nameof(Keyframes), typeof(IList<double>), typeof(TransformationTrackControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnKeyframesChanged));

        /// <summary>
        /// Per-keyframe easing, parallel to <see cref="Keyframes"/> by time. When set,
        /// filled keyframes are tinted by easing category (linear / ease / bounce ...)
        /// so shape carries information even when no segment is selected. Leave null to
        /// keep the single-colour rendering used elsewhere.
        /// </summary>
        public static readonly DependencyProperty KeyEasingsProperty =
            DependencyProperty.Register(nameof(KeyEasings), typeof(IList<KeyEasingInfo>), typeof(TransformationTrackControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Maps an easing name to the marker colour. Names not listed here fall back to
        /// <see cref="DefaultCategoryColor"/>.
        /// </summary>
        private static readonly Dictionary<string, Color> EasingCategoryColors = new(StringComparer.OrdinalIgnoreCase)
        {
            ["linear"] = Color.FromRgb(148, 163, 184),            // slate 400
            ["ease-in-out"] = Color.FromRgb(129, 140, 248),       // indigo 400
            ["back-in-out"] = Color.FromRgb(34, 211, 238),        // cyan 400
            ["elastic-in-out"] = Color.FromRgb(192, 132, 252),    // purple 400
            ["bounce-in-out"] = Color.FromRgb(244, 114, 182),     // pink 400
            ["ease-in"] = Color.FromRgb(52, 211, 153),            // emerald 400
            ["back-in"] = Color.FromRgb(249, 115, 22),            // orange 500
        };

        /// <summary>
        /// Colour for easing names that are not listed in <see cref="EasingCategoryColors"/>.
        /// </summary>
        private static readonly Color DefaultCategoryColor = Color.FromRgb(59, 130, 246);

        /// <summary>
        /// Times the owner reports as selected. The control reads this property but never assigns
        /// it, so a highlight changes only after the owner writes back what SelectionChanged
        /// reported.
        /// </summary>
        public static readonly DependencyProperty SelectedTimesProperty =
            DependencyProperty.Register(nameof(SelectedTimes), typeof(IList<double>), typeof(TransformationTrackControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// The CLR setter below uses SetCurrentValue, so scrubbing moves the playhead without
        /// replacing a binding set on this property.
        /// </summary>
        public static readonly DependencyProperty PlayheadTimeProperty =
            DependencyProperty.Register(nameof(PlayheadTime), typeof(double), typeof(TransformationTrackControl),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        #region Phase 2: Marker Drawing State

        /// <summary>
        /// Height returned by MeasureOverride. TrackY places the rail relative to the actual
        /// height, not this constant.
        /// </summary>
        private const double TrackHeight = 26;
        /// <summary>
        /// Pixel radius used three ways: the vertical band around the rail for key hits, the
        /// horizontal distance to the nearest key, and the band for double-click add.
        /// </summary>
        private const double HitTolerance = 8;
        /// <summary>
        /// Two times within this distance, in Duration units, count as the same key. This applies
        /// to selection matching, easing lookup, drag mapping and the playhead highlight.
        /// </summary>
        private const double TimeTolerance = 0.02;

        /// <summary>
        /// Set by a left press on a keyframe and cleared in OnMouseMoveFinished. It gates the drag
        /// branch of HandleMouseMove and the remapping done in DisplayTimeFor.
        /// </summary>
        private bool _isMouseDown;
        /// <summary>
        /// Time offset between the cursor and the grabbed key at press. It is subtracted on every
        /// move so the key keeps its position under the cursor instead of jumping to it.
        /// </summary>
        private double _mouseOffsetX;
        /// <summary>
        /// Stored time of the grabbed key. Each move computes one delta against it and applies that
        /// delta to every entry in _activeMoves.
        /// </summary>
        private double _dragStartTime;

        #region Phase 4: Multi-Select Drag State

        /// <summary>
        /// Holds one entry per key in the selection computed at press, with From as the stored time
        /// and To as the dragged time. To is rewritten on each move, and the list is cleared after
        /// commit.
        /// </summary>
        private readonly List<KeyframeMove> _activeMoves = new();
        /// <summary>
        /// Selection at the start of a rectangle drag. It is filled only when Shift or Ctrl was
        /// held at press, and each move rebuilds the result from it.
        /// </summary>
        private HashSet<double> _initialSelection = new();
        /// <summary>
        /// Set once the drag delta exceeds 0.001. A press released without reaching it counts as a
        /// click, which enables the deselect and single-select paths on release.
        /// </summary>
        private bool _hasMoved;
        /// <summary>
        /// True when Ctrl was held at press or pressed during the drag. It keeps keys drawn at
        /// their stored times with ghost diamonds at the targets, and it is passed on with
        /// KeyframesMoved.
        /// </summary>
        private bool _isAdditiveDrag;
        /// <summary>
        /// Set when an already selected key is pressed without modifiers. If the press is released
        /// without moving, the selection collapses to this key.
        /// </summary>
        private double? _pendingSelectTime;
        /// <summary>
        /// Set when a selected key is Ctrl-clicked. If the press is released without moving, this
        /// key is removed from the selection.
        /// </summary>
        private double? _plusClickTime;
        /// <summary>
        /// Anchor for Shift range selection. It is updated by single clicks, Ctrl-adds,
        /// double-clicks, right-clicks, rectangle selection, Ctrl+A and moves of the anchored key,
        /// and cleared by a plain click on empty space.
        /// </summary>
        private double? _minusClickTime;

        #endregion

        // Visual cues
        private bool _isDynamicFrameClick;
        /// <summary>
        /// Becomes true once the pointer travels 4 px on either axis after an empty-area press.
        /// Until then the gesture is treated as a click that moves the playhead on release.
        /// </summary>
        private bool _isDynamicFrameDrag;
        /// <summary>
        /// Rectangle corners in control coordinates. The end point is clamped inside the control
        /// while dragging.
        /// </summary>
        private Point _dragRectStart;
        private Point _dragRectEnd;

        #endregion

        #region Phase 6: Playhead Scrub State

        /// <summary>
        /// True from a press in the pin area until release or lost capture. It takes priority over
        /// the other gestures in both HandleMouseMove and OnMouseMoveFinished.
        /// </summary>
        private bool _isScrubbingPlayhead;

        #endregion

        #endregion

        #region Public Properties

        public double Duration
        {
            get => (double)GetValue(DurationProperty);
            set => SetValue(DurationProperty, value);
        }

        public IList<double>? Keyframes
        {
            get => (IList<double>?)GetValue(KeyframesProperty);
            set => SetValue(KeyframesProperty, value);
        }

        public IList<KeyEasingInfo>? KeyEasings
        {
            get => (IList<KeyEasingInfo>?)GetValue(KeyEasingsProperty);
            set => SetValue(KeyEasingsProperty, value);
        }

        /// <summary>
        /// Easing of the key at <paramref name="time"/>, matched against
        /// <see cref="KeyEasings"/> with the same tolerance the selection logic uses.
        /// Null when no metadata / no match — caller uses the default colour.
        /// </summary>
        private string? EasingForTime(double time)
        {
            // Scans every entry for the nearest time rather than taking the first one within
            // tolerance. For example, key 1.00 with entries at 0.99 and 1.005 resolves to 1.005.
            // Because OnRender calls this once per key, the cost grows with keys times entries.
            var easings = KeyEasings;
            if (easings == null || easings.Count == 0)
            {
                return null;
            }

            KeyEasingInfo? best = null;
            double bestDelta = double.MaxValue;
            foreach (var info in easings)
            {
                double delta = Math.Abs(info.Time - time);
                if (delta < bestDelta)
                {
                    bestDelta = delta;
                    best = info;
                }
            }

            // The nearest entry counts only within TimeTolerance. An entry 0.03 away gives null,
            // so the key gets the default fill.
            return best != null && bestDelta <= TimeTolerance ? best.Easing : null;
        }

        private static void OnKeyframesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Keeps at most one subscription by always detaching from the previous list before
            // attaching to the new value.
            var control = (TransformationTrackControl)d;

            // Unsubscribe from old collection
            if (control._keyframesCollection != null)
            {
                control._keyframesCollection.CollectionChanged -= control.OnKeyframesCollectionChanged;
                control._keyframesCollection = null;
            }

            // Subscribe to new collection if it's observable
            if (e.NewValue is INotifyCollectionChanged newCollection)
            {
                // A list that is not observable is still drawn, but it only redraws when the whole
                // Keyframes value is replaced.
                control._keyframesCollection = newCollection;
                newCollection.CollectionChanged += control.OnKeyframesCollectionChanged;
            }
        }

        /// <summary>
        /// Every change kind, including Reset, just redraws. OnRender re-reads Keyframes, so there
        /// is no per-item state to patch.
        /// </summary>
        private void OnKeyframesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Trigger re-render when keyframes are added/removed/changed
            InvalidateVisual();
        }

        /// <summary>
        /// Counts a full copy of SelectedTimes, and is false when that property is null or empty.
        /// </summary>
        public bool HasSelectedKeyframes => GetSelectedTimesSnapshot().Count > 0;

        /// <summary>
        /// Whether this control currently owns the Delete key: true while it has a selection.
        /// </summary>
        public bool OwnsDeleteKey => HasSelectedKeyframes;

        public IList<double>? SelectedTimes
        {
            get => (IList<double>?)GetValue(SelectedTimesProperty);
            set => SetValue(SelectedTimesProperty, value);
        }

        public double PlayheadTime
        {
            get => (double)GetValue(PlayheadTimeProperty);
            set => SetCurrentValue(PlayheadTimeProperty, value);
        }

        /// <summary>
        /// These events only report intent, and the owner applies the change. SelectionChanged
        /// always carries the complete new selection, never a delta.
        /// </summary>
        public event EventHandler<KeyframeSelectionEventArgs>? SelectionChanged;
        public event EventHandler<KeyframeTimeEventArgs>? KeyframeAddRequested;
        public event EventHandler<KeyframeMoveEventArgs>? KeyframesMoved;
        public event EventHandler<KeyframeTimeEventArgs>? EasingRequested;
        public event EventHandler<KeyframeTimeEventArgs>? KeyframeResetRequested;
        public event EventHandler<KeyframeTimeEventArgs>? KeyframeDoubleClicked;
        public event EventHandler<KeyframeSelectionEventArgs>? DeleteRequested;

        #endregion

        public TransformationTrackControl()
        {
            // Playhead + the selection chrome extend up to 12px above the marker line; without this
            // they are clipped away (flat top). The parent timeline cell is itself unclipped, so the
            // overflow is safe.
            ClipToBounds = false;
            // Focusable is required for OnKeyDown to receive Delete, Backspace and Ctrl+A. The
            // press handler calls Focus for the same reason.
            Focusable = true;
            FocusVisualStyle = null;
            Cursor = Cursors.Arrow;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Under an infinite width, such as inside a horizontally scrolling panel, the width
            // falls back to 200 px. Height is always TrackHeight.
            double width = double.IsInfinity(availableSize.Width) ? 200 : availableSize.Width;
            return new Size(width, TrackHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            return finalSize;
        }

        protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters)
        {
            // Reports a hit for every tested point, not just painted pixels, so presses in the
            // blank space around the rail reach this control and start scrubbing or rectangle
            // selection.
            return new PointHitTestResult(this, hitTestParameters.HitPoint);
        }

        /// <summary>
        /// At the measured 26 px height the rail sits at y = 20, because 26 − 14 = 12 is raised to
        /// the 20 minimum. On a 60 px track it sits at 46.
        /// </summary>
        private double TrackY => Math.Max(20, ActualHeight - 14);

        /// <summary>
        /// Times outside 0..Duration pin to the edges. For example, with Duration 5 and width 500,
        /// time 1.25 maps to 0.25 × 500 = 125.
        /// </summary>
        private double TimeToX(double time)
        {
            double d = Math.Max(0.0001, Duration);
            return Math.Clamp(time / d, 0, 1) * Math.Max(1, ActualWidth);
        }

        /// <summary>
        /// Inverse of TimeToX with the same clamping. With Duration 5 and width 500, x = 125 gives
        /// 1.25, and x = 700 gives 5.
        /// </summary>
        private double XToTime(double x)
        {
            double d = Math.Max(0.0001, Duration);
            return Math.Clamp(x / Math.Max(1, ActualWidth), 0, 1) * d;
        }

        /// <summary>
        /// Every time sent out with KeyframeAddRequested, PlayheadDragged or EasingRequested passes
        /// through here, so listeners never receive a negative time or one beyond Duration.
        /// </summary>
        private double ClampTime(double time)
        {
            double d = Math.Max(0.0001, Duration);
            return Math.Clamp(time, 0, d);
        }

        /// <summary>
        /// Whether a keyframe at <paramref name="time"/> is currently rendered as selected. Both
        /// <see cref="OnRender"/> and <see cref="OnPreviewMouseLeftButtonDown"/> must agree on this,
        /// otherwise a keyframe that was drawn as selected (and was hit) could get committed as
        /// unselected (and not hit), which breaks drag-to-move entirely.
        /// </summary>
        private bool IsSelectedTime(double time)
        {
            // A linear scan using the same tolerance as the rest of the control. A selected 1.00
            // matches key 1.015 but not key 1.03.
            if (SelectedTimes == null)
            {
                return false;
            }

            foreach (var selTime in SelectedTimes)
            {
                if (Math.Abs(selTime - time) <= TimeTolerance)
                {
                    return true;
                }
            }

            return false;
        }

        protected override void OnRender(DrawingContext dc)
        {
            double width = ActualWidth;
            double height = ActualHeight;
            // Nothing is painted before layout gives the control a real size.
            if (width <= 0 || height <= 0)
            {
                return;
            }

            double trackY = TrackY;

            // 1. Draw Track Line (dimmed then accent over the lower part of this track cell)
            var dimPen = new Pen(new SolidColorBrush(Color.FromRgb(42, 45, 58)), 3);
            // Pens and brushes are rebuilt on every render, and freezing them lets WPF skip change
            // tracking for them.
            dimPen.Freeze();
            dc.DrawLine(dimPen, new Point(0, trackY), new Point(width, trackY));

            // This thinner line is drawn over the 3 px dim line on the same y, leaving a dim edge
            // on each side of the accent.
            var accentPen = new Pen(new SolidColorBrush(Color.FromRgb(59, 130, 246)), 1.5);
            accentPen.Freeze();
            dc.DrawLine(accentPen, new Point(0, trackY), new Point(width, trackY));

            // 2. Draw Keyframes
            if (Keyframes != null)
            {
                // Each key is drawn by translating this shared geometry so its local origin lands
                // at (x, trackY).
                var diamond = KeyframeTiles.SharedGeometry;
                var outlineBrush = new SolidColorBrush(Color.FromRgb(30, 58, 95));

                // Selected and playhead-on keys take precedence over the easing colours.
                var defaultSelFill = new SolidColorBrush(Color.FromRgb(248, 250, 252));
                var playheadFill = new SolidColorBrush(Color.FromRgb(96, 165, 250));
                var defaultFill = new SolidColorBrush(Color.FromRgb(59, 130, 246));
                var outlinePen = new Pen(outlineBrush, 1);
                outlinePen.Freeze();
                // Caches one frozen brush per easing name for this render pass only. Its keys use
                // default string comparison, so names differing only in case get separate cache
                // entries that resolve to the same colour.
                var categoryFills = new Dictionary<string, SolidColorBrush>();

                SolidColorBrush CategoryFillFor(string? easing)
                {
                    if (easing == null)
                    {
                        return defaultFill;
                    }

                    if (categoryFills.TryGetValue(easing, out var cached))
                    {
                        return cached;
                    }

                    // The colour lookup ignores case, and any unlisted name falls back to
                    // DefaultCategoryColor.
                    var brush = new SolidColorBrush(EasingCategoryColors.TryGetValue(easing, out var color) ? color : DefaultCategoryColor);
                    brush.Freeze();
                    categoryFills[easing] = brush;
                    return brush;
                }

                foreach (var time in Keyframes)
                {
                    // During a plain drag the dragged keys are drawn at their To times, so they
                    // appear to move before the owner commits anything.
                    double displayTime = DisplayTimeFor(time);
                    double x = TimeToX(displayTime);

                    SolidColorBrush fill;
                    // Fill precedence is selection (tested on the stored time), then playhead
                    // proximity (tested on the displayed time), then easing colour. A selected key
                    // under the playhead therefore keeps the selected fill.
                    if (IsSelectedTime(time))
                    {
                        fill = defaultSelFill;
                    }
                    else if (Math.Abs(displayTime - PlayheadTime) <= TimeTolerance)
                    {
                        fill = playheadFill;
                    }
                    else
                    {
                        fill = CategoryFillFor(EasingForTime(time));
                    }

                    dc.PushTransform(new TranslateTransform(x, trackY));
                    dc.DrawGeometry(fill, outlinePen, diamond);
                    dc.Pop();
                }

                // Ghost overlay while dragging — draw the "to" positions too
                if (_isMouseDown && _isAdditiveDrag && _hasMoved)
                {
                    foreach (var mv in _activeMoves)
                    {
                        if (Math.Abs(mv.To - mv.From) <= 0.0005)
                        {
                            continue;
                        }

                        double gx = TimeToX(mv.To);
                        dc.PushTransform(new TranslateTransform(gx, trackY));
                        dc.DrawGeometry(defaultSelFill, outlinePen, diamond);
                        dc.Pop();
                    }
                }
            }

            // 3. Draw Playhead marker (thin vertical line + pin head)
            double playheadX = TimeToX(PlayheadTime);
            double markerTop = 2;
            double markerBottom = height - 2;

            // Playhead line: 1.5px vertical
            var linePen = new Pen(new SolidColorBrush(Color.FromRgb(251, 191, 36)), 1.5);
            linePen.Freeze();
            dc.DrawLine(linePen, new Point(playheadX, markerTop), new Point(playheadX, markerBottom));

            // Playhead pin head (13×13 rounded square at top)
            const double pinSize = 13;
            const double pinCorner = 3;
            const double pinYOffset = 2;
            // The pin is centred on playheadX and spans y 2..15, which is the area
            // IsPointInPlayheadActiveArea treats as grabbable.
            var pinRect = new Rect(playheadX - pinSize / 2, pinYOffset, pinSize, pinSize);

            var pinFillBrush = new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24)); // Bright amber-yellow
            pinFillBrush.Freeze();
            var pinStroke = new Pen(new SolidColorBrush(Color.FromRgb(0x52, 0x28, 0x07)), 1);   // Dark amber rim
            pinStroke.Freeze();

            dc.DrawRoundedRectangle(pinFillBrush, pinStroke, pinRect, pinCorner, pinCorner);

            // Inner line stroke for extra legibility
            var innerPen = new Pen(new SolidColorBrush(Color.FromArgb(0x70, 0x45, 0x1A, 0x03)), 1);
            innerPen.Freeze();
            const double pad = 3;
            dc.DrawLine(innerPen,
                new Point(playheadX, pinYOffset + pad),
                new Point(playheadX, pinYOffset + pinSize - pad));

            // 4. Draw Selection Rectangle (Dynamic Frames drag/drop)
            if (_isDynamicFrameClick && _isDynamicFrameDrag)
            {
                // Normalising the corners keeps the width and height positive when the drag goes
                // up or to the left of the start point.
                double rx = Math.Min(_dragRectStart.X, _dragRectEnd.X);
                double ry = Math.Min(_dragRectStart.Y, _dragRectEnd.Y);
                double rw = Math.Max(0, Math.Max(_dragRectStart.X, _dragRectEnd.X) - rx);
                double rh = Math.Max(0, Math.Max(_dragRectStart.Y, _dragRectEnd.Y) - ry);

                var rect = new Rect(rx, ry, rw, rh);
                var selFill = new SolidColorBrush(Color.FromArgb(0x40, 0x3b, 0x82, 0xf6));
                selFill.Freeze();
                var selPen = new Pen(new SolidColorBrush(Color.FromRgb(96, 165, 250)), 1)
                {
                    DashStyle = DashStyles.Dash
                };
                selPen.Freeze();
                dc.DrawRectangle(selFill, selPen, rect);
            }
        }

        private static string FormatTime(double time)
        {
            // Uses two decimals with the invariant culture, so 1.234 becomes "1.23" with a dot
            // separator on any locale.
            return time.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Works in two stages. It first rejects any point farther than HitTolerance vertically
        /// from the rail, then takes the key nearest in x and accepts it within HitTolerance. For
        /// example, with keys at x 100 and 110, a click at x 106 picks the second one (4 px against
        /// 6 px). Stored times are used, not dragged positions, and an empty list yields null.
        /// </summary>
        private double? HitKeyframeAt(Point point)
        {
            if (Keyframes == null)
            {
                return null;
            }

            double trackY = TrackY;
            if (Math.Abs(point.Y - trackY) > HitTolerance)
            {
                return null;
            }

            double bestTime = double.NaN;
            double bestDistance = double.MaxValue;

            foreach (var time in Keyframes)
            {
                double d = Math.Abs(TimeToX(time) - point.X);
                if (d < bestDistance)
                {
                    bestDistance = d;
                    bestTime = time;
                }
            }

            if (bestDistance <= HitTolerance)
            {
                return bestTime;
            }

            return null;
        }

        /// <summary>
        /// Returns a copy that callers can add to or trim without touching the owner's list. When
        /// SelectedTimes is null the copy is empty.
        /// </summary>
        private List<double> GetSelectedTimesSnapshot()
        {
            var selected = new List<double>();
            if (SelectedTimes != null)
            {
                foreach (var t in SelectedTimes)
                {
                    selected.Add(t);
                }
            }

            return selected;
        }

        /// <summary>
        /// Remaps only during a keyframe press that is not a moved Ctrl drag. A key matching an
        /// active move's From is drawn at its To, so moving 1.00 by +0.5 draws it at 1.50. Before
        /// any movement To equals From, so nothing shifts.
        /// </summary>
        private double DisplayTimeFor(double time)
        {
            if (!_isMouseDown || (_isAdditiveDrag && _hasMoved))
            {
                return time;
            }

            foreach (var move in _activeMoves)
            {
                if (Math.Abs(move.From - time) <= TimeTolerance)
                {
                    return move.To;
                }
            }

            return time;
        }

        /// <summary>
        /// Returns the first index within tolerance, or −1 when there is no match or Keyframes is
        /// null.
        /// </summary>
        private int IndexOfTime(double time)
        {
            if (Keyframes == null)
            {
                return -1;
            }

            for (int i = 0; i < Keyframes.Count; i++)
            {
                if (Math.Abs(Keyframes[i] - time) <= TimeTolerance)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// The order of the two bounds does not matter, both ends are widened by TimeTolerance, and
        /// hits keep Keyframes order. An anchor of 2.0 with a click at 1.0 selects keys from 0.98
        /// to 2.02.
        /// </summary>
        private List<double> GetKeyframesInTimeRange(double start, double end)
        {
            var hits = new List<double>();
            if (Keyframes == null)
            {
                return hits;
            }

            double left = Math.Min(start, end);
            double right = Math.Max(start, end);

            foreach (var time in Keyframes)
            {
                if (time >= left - TimeTolerance && time <= right + TimeTolerance)
                {
                    hits.Add(time);
                }
            }

            return hits;
        }

        /// <summary>
        /// Handled on the tunnelling pass so the press is claimed before bubbling handlers. The
        /// checks run in a fixed order: pin area, key hit, double-click near the rail, then
        /// rectangle selection. Where the pin area overlaps the key band, the pin wins.
        /// </summary>
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            // Taking focus here is what lets Delete and Ctrl+A reach OnKeyDown after a click.
            Focus();

            Point p = e.GetPosition(this);
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

            // 1. Playhead area check
            if (IsPointInPlayheadActiveArea(p))
            {
                // A double-click on the pin requests a key at the playhead time, not at the
                // cursor's x.
                if (e.ClickCount >= 2)
                {
                    KeyframeAddRequested?.Invoke(this, new KeyframeTimeEventArgs(ClampTime(PlayheadTime), p));
                    e.Handled = true;
                    return;
                }

                StartPlayheadScrub(p);
                e.Handled = true;
                return;
            }

            // 2. Keyframe Hit check
            double? hit = HitKeyframeAt(p);
            if (hit.HasValue)
            {
                if (e.ClickCount >= 2)
                {
                    // Double-click a keyframe — select just it, move playhead there, then notify
                    // listeners of the double-click at that time.
                    if (!IsSelectedTime(hit.Value))
                    {
                        // The double-clicked key becomes the Shift anchor. SelectionChanged fires
                        // only if the key was not already selected, so an existing multi-selection
                        // that contains it is kept.
                        _minusClickTime = hit.Value;
                        SelectionChanged?.Invoke(this, new KeyframeSelectionEventArgs(new List<double> { hit.Value }));
                    }

                    // The playhead is moved and PlayheadDragged is raised, so listeners treat this
                    // like a scrub to the key.
                    PlayheadTime = hit.Value;
                    PlayheadDragged?.Invoke(this, new KeyframeTimeEventArgs(hit.Value, p));
                    KeyframeDoubleClicked?.Invoke(this, new KeyframeTimeEventArgs(hit.Value, p));
                    InvalidateVisual();
                    e.Handled = true;
                    return;
                }

                // Extract current selection
                var currentSel = GetSelectedTimesSnapshot();

                // Is the hit keyframe already selected?
                bool isAlreadySelected = IsSelectedTime(hit.Value);

                // With an anchor, Shift replaces the selection with the range between the anchor
                // and this key. Without an anchor, the press falls through to the Ctrl or plain
                // path.
                if (shift && _minusClickTime.HasValue)
                {
                    // Range selection from the anchor to this one
                    currentSel = GetKeyframesInTimeRange(_minusClickTime.Value, hit.Value);
                    _pendingSelectTime = null;
                    _hasMoved = false;
                }
                else if (ctrl)
                {
                    // Removing an already selected key is deferred through _plusClickTime until
                    // release. That way a Ctrl drag of selected keys can still move them instead
                    // of deselecting one.
                    if (isAlreadySelected)
                    {
                        _plusClickTime = hit.Value;
                    }
                    else
                    {
                        currentSel.Add(hit.Value);
                        _plusClickTime = null;
                        _minusClickTime = hit.Value;
                    }

                    _pendingSelectTime = null;
                    _hasMoved = false;
                }
                else
                {
                    // No modifier held:
                    // 1. Mouse down over a selected key: keep selection, start drag immediately (Type A).
                    // 2. Mouse down over an unselected key: single-select it, start drag immediately (Type B).
                    _plusClickTime = null;

                    if (isAlreadySelected)
                    {
                        // The selection is kept so the whole group can be dragged. It collapses to
                        // this key on release only if there was no movement.
                        _pendingSelectTime = hit.Value;
                        _hasMoved = false;
                    }
                    else
                    {
                        currentSel.Clear();
                        currentSel.Add(hit.Value);
                        _minusClickTime = hit.Value;
                        _pendingSelectTime = null;
                        _hasMoved = false;
                    }
                }

                // Emit selection change
                SelectionChanged?.Invoke(this, new KeyframeSelectionEventArgs(currentSel));

                // Prepare drag session
                _isMouseDown = true;
                _isAdditiveDrag = ctrl;
                _activeMoves.Clear();

                foreach (var t in currentSel)
                {
                    _activeMoves.Add(new KeyframeMove(t, t));
                }

                _dragStartTime = hit.Value;
                // A press at time 1.03 on the key at 1.00 stores an offset of 0.03. A later cursor
                // time of 1.53 then gives a delta of exactly 0.50.
                _mouseOffsetX = XToTime(p.X) - hit.Value;

                // Capture keeps move and release events arriving when the pointer leaves the
                // control.
                CaptureMouse();
                InvalidateVisual();
                e.Handled = true;
                return;
            }

            // 3. Double-click empty track area = add keyframe,
            //    only when clicking close to the track, not the entire rail height.
            if (e.ClickCount >= 2 && Math.Abs(p.Y - TrackY) <= HitTolerance)
            {
                KeyframeAddRequested?.Invoke(this, new KeyframeTimeEventArgs(ClampTime(XToTime(p.X)), p));
                e.Handled = true;
                return;
            }

            // 4. Empty step row: single click → press-and-drag for Dynamic Frames.
            //    The entire row is fair game for the dotted selection rectangle.
            _isDynamicFrameClick = true;
            _isDynamicFrameDrag = false;
            _dragRectStart = p;
            _dragRectEnd = p;
            // With Shift or Ctrl held, the existing selection is kept as the base that the
            // rectangle adds to. Otherwise the rectangle starts from nothing.
            _initialSelection = shift || ctrl
                ? new HashSet<double>(GetSelectedTimesSnapshot())
                : new HashSet<double>();
            CaptureMouse();
            InvalidateVisual();
            e.Handled = true;
        }

        /// <summary>
        /// Sets the scrub flag before capturing, then snaps the playhead to the press x right away.
        /// Because the pin area is ±8.5 px wide, a press off-centre on the pin jumps the playhead
        /// by up to that much.
        /// </summary>
        private void StartPlayheadScrub(Point p)
        {
            _isScrubbingPlayhead = true;
            CaptureMouse();
            double t = ClampTime(XToTime(p.X));
            PlayheadTime = t;
            PlayheadDragged?.Invoke(this, new KeyframeTimeEventArgs(t, p));
            InvalidateVisual();
        }

        /// <summary>
        /// Raised with a clamped time for scrubbing, for a double-click on a key and for a plain
        /// click on empty space.
        /// </summary>
        public event EventHandler<KeyframeTimeEventArgs>? PlayheadDragged;

            /// <summary>
            /// Covers a 17 px wide band centred on the playhead, from the top down to max(15,
            /// TrackY − 6). For the usual TrackY of 20 that is 14, raised to 15, which matches the
            /// bottom of the drawn pin.
            /// </summary>
            private bool IsPointInPlayheadActiveArea(Point p)
            {
                double playheadX = TimeToX(PlayheadTime);
                double pinSize = Math.Max(15, TrackY - 6);

                return Math.Abs(p.X - playheadX) <= 8.5 &&
                       p.Y >= 0 &&
                       p.Y <= pinSize;
            }

        /// <summary>
        /// While a gesture is active the cursor is left as it is. Otherwise the pointer shows a
        /// resize arrow over the pin, a hand over a key, and elsewhere the cursor set in the
        /// constructor.
        /// </summary>
        protected override void OnQueryCursor(QueryCursorEventArgs e)
        {
            base.OnQueryCursor(e);

            if (_isMouseDown || _isScrubbingPlayhead)
            {
                return;
            }

            Point p = Mouse.GetPosition(this);

            // Playhead pin hit
            if (IsPointInPlayheadActiveArea(p))
            {
                e.Cursor = Cursors.SizeWE;
                e.Handled = true;
                return;
            }

            // Keyframe hover effect (hand pointer)
            if (HitKeyframeAt(p).HasValue)
            {
                e.Cursor = Cursors.Hand;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Both the bubbling and tunnelling move routes call HandleMouseMove. In the drag path a
        /// repeat call at the same position finds every To already current and skips the redraw.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            HandleMouseMove(e);
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            HandleMouseMove(e);
        }

        private void HandleMouseMove(MouseEventArgs e)
        {
            // This branch never ends a scrub on its own, even with the button up. Ending is left
            // to release or lost capture.
            if (_isScrubbingPlayhead)
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    Point p = e.GetPosition(this);
                    double t = ClampTime(XToTime(p.X));
                    PlayheadTime = t;
                    PlayheadDragged?.Invoke(this, new KeyframeTimeEventArgs(t, e.GetPosition(this)));
                    InvalidateVisual();
                    e.Handled = true;
                }

                return;
            }

            if (_isDynamicFrameClick)
            {
                // Covers a release that was never delivered as a button-up event: the next move
                // without the button pressed closes the rectangle gesture.
                if (e.LeftButton != MouseButtonState.Pressed)
                {
                    // Mouse released — end drag
                    OnMouseMoveFinished();
                    return;
                }

                var p = e.GetPosition(this);
                // The end point is clamped inside the control, so the rectangle never extends past
                // its bounds.
                p.X = Math.Clamp(p.X, 0, Math.Max(1, ActualWidth));
                p.Y = Math.Clamp(p.Y, 0, Math.Max(1, ActualHeight));
                _dragRectEnd = p;

                if (!_isDynamicFrameDrag)
                {
                    double dx = Math.Abs(p.X - _dragRectStart.X);
                    double dy = Math.Abs(p.Y - _dragRectStart.Y);
                    if (dx >= 4 || dy >= 4)
                    {
                        _isDynamicFrameDrag = true;
                    }
                }

                if (_isDynamicFrameDrag)
                {
                    double left = Math.Min(_dragRectStart.X, p.X);
                    double right = Math.Max(_dragRectStart.X, p.X);
                    double top = Math.Min(_dragRectStart.Y, p.Y);
                    double bottom = Math.Max(_dragRectStart.Y, p.Y);
                    var selRect = new Rect(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));

                    // The result is rebuilt from the base on every move, so keys the rectangle
                    // passed over earlier drop out once it no longer covers them.
                    var selected = new List<double>(_initialSelection);

                    if (Keyframes != null)
                    {
                        var trackY = TrackY;

                        foreach (var time in Keyframes)
                        {
                            double kx = TimeToX(time);
                            // Each key's hit box is 12 px wide and 20 px tall, centred
                            // horizontally on the key and spanning y from TrackY − 10 to TrackY +
                            // 10.
                            var diamondRect = new Rect(kx - 6, trackY - 10, 12, 20);

                            bool intersects = selRect.IntersectsWith(diamondRect);

                            // A nearly flat drag still selects keys it spans horizontally along the step row.
                            bool intersectsRow = (left <= kx + 6) && (right >= kx - 6);
                            // A drag that stays under 6 px vertically selects every key it spans
                            // horizontally, even when the drag runs above the rail. For example,
                            // dragging along y = 5 from x 90 to 130 selects a key at x 100.
                            bool matchesHorizontalLineClick =
                                Math.Abs(p.Y - _dragRectStart.Y) < 6 &&
                                intersectsRow;

                            if (intersects || matchesHorizontalLineClick)
                            {
                                // This tolerance check stops a key already in the base selection
                                // from being added twice.
                                if (!selected.Exists(t => Math.Abs(t - time) <= TimeTolerance))
                                {
                                    selected.Add(time);
                                }
                            }
                            else if (!((Keyboard.Modifiers).HasFlag(ModifierKeys.Shift)) &&
                                     !((Keyboard.Modifiers).HasFlag(ModifierKeys.Control)))
                            {
                                // Without modifiers, keys outside the rectangle are removed. This
                                // matters only when Shift or Ctrl was held at press but released
                                // during the drag, because otherwise the base is empty.
                                selected.RemoveAll(t => Math.Abs(t - time) <= TimeTolerance);
                            }
                        }
                    }

                    // Raised on every move once the threshold is passed, so owners see the
                    // selection grow and shrink live.
                    SelectionChanged?.Invoke(this, new KeyframeSelectionEventArgs(selected));
                    InvalidateVisual();
                    e.Handled = true;
                }

                return;
            }

            if (!_isMouseDown)
            {
                return;
            }

            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            // Check Ctrl change mid-drag
            if ((Keyboard.Modifiers).HasFlag(ModifierKeys.Control))
            {
                _isAdditiveDrag = true;
            }

            var p2 = e.GetPosition(this);
            double currentX = p2.X;
            double currentTime = XToTime(currentX);

            // The target time is clamped before the subtraction. Grabbing 1.00 with a 0.03 offset
            // and moving the cursor to 1.53 gives 1.50 − 1.00 = 0.50.
            double relativeDelta = ClampTime(currentTime - _mouseOffsetX) - _dragStartTime;

            // Only mark as "moved" when the drag has real magnitude.
            if (Math.Abs(relativeDelta) > 0.001)
            {
                _hasMoved = true;
            }

            bool changed = false;
            for (int i = 0; i < _activeMoves.Count; i++)
            {
                var original = _activeMoves[i];
                // Each key is clamped on its own, so at an edge the keys pile up instead of the
                // group stopping. Keys at 0.2 and 1.0 moved by −0.5 land at 0 and 0.5.
                double newTime = ClampTime(original.From + relativeDelta);

                // Changes under 0.0005 are ignored, which avoids redrawing on sub-pixel jitter.
                if (Math.Abs(original.To - newTime) > 0.0005)
                {
                    changed = true;
                    var updatedMove = _activeMoves[i];
                    updatedMove.To = newTime;
                    _activeMoves[i] = updatedMove;
                }
            }

            if (changed)
            {
                InvalidateVisual();
            }

            e.Handled = true;
        }

        /// <summary>
        /// Both the tunnelling and bubbling release routes call OnMouseMoveFinished. The second
        /// call finds every gesture flag already cleared and returns without doing anything.
        /// </summary>
        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonUp(e);
            OnMouseMoveFinished();
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            OnMouseMoveFinished();
            e.Handled = true;
        }

        /// <summary>
        /// Ends whichever gesture is active, checking scrub, then rectangle, then keyframe drag.
        /// Each branch clears its flag before calling ReleaseMouseCapture. Releasing capture raises
        /// OnLostMouseCapture, which re-enters this method and must find nothing left to finish.
        /// </summary>
        private void OnMouseMoveFinished()
        {
            // --- Playhead scrub end ---
            if (_isScrubbingPlayhead)
            {
                _isScrubbingPlayhead = false;
                if (IsMouseCaptured)
                {
                    ReleaseMouseCapture();
                }

                InvalidateVisual();
                return;
            }

            // --- Dynamic Frames selection end (click or drag-rect) ---
            if (_isDynamicFrameClick)
            {
                _isDynamicFrameClick = false;
                if (IsMouseCaptured)
                {
                    ReleaseMouseCapture();
                }

                if (!_isDynamicFrameDrag)
                {
                    // Pure click on empty space: clear all keyframe selection, move playhead here
                    if (!((Keyboard.Modifiers).HasFlag(ModifierKeys.Shift)) &&
                        !((Keyboard.Modifiers).HasFlag(ModifierKeys.Control)))
                    {
                        _minusClickTime = null;
                        SelectionChanged?.Invoke(this, new KeyframeSelectionEventArgs(new List<double>()));
                    }

                    // The playhead goes to the press point, not the release point, because the
                    // pointer stayed within 4 px of it.
                    double t = ClampTime(XToTime(_dragRectStart.X));
                    PlayheadTime = t;
                    PlayheadDragged?.Invoke(this, new KeyframeTimeEventArgs(t, _dragRectStart));
                    InvalidateVisual();
                    return;
                }
                else
                {
                    // Rectangle selection: the last selected key becomes the range anchor
                    var sel = GetSelectedTimesSnapshot();
                    // The anchor becomes the last entry of SelectedTimes, so it depends on the
                    // order the owner stores. It is null when nothing is selected.
                    _minusClickTime = sel.Count > 0 ? sel[sel.Count - 1] : null;
                }

                InvalidateVisual();
                return;
            }

            if (!_isMouseDown)
            {
                return;
            }

            _isMouseDown = false;
            if (IsMouseCaptured)
            {
                ReleaseMouseCapture();
            }

            // These values are captured before the flags are reset. Ctrl held at release also
            // counts as an additive drag.
            bool wasMoved = _hasMoved;
            bool wasAdditive = _isAdditiveDrag || (Keyboard.Modifiers).HasFlag(ModifierKeys.Control);

            _isAdditiveDrag = false;

            // Deselect modifier applied on simple click (no drag) of a selected keyframe
            if (!wasMoved && _plusClickTime != null)
            {
                var sel = GetSelectedTimesSnapshot();
                sel.RemoveAll(t => Math.Abs(t - _plusClickTime.Value) <= TimeTolerance);
                _minusClickTime = sel.Count > 0 ? sel[sel.Count - 1] : null;
                SelectionChanged?.Invoke(this, new KeyframeSelectionEventArgs(sel));
            }
            // Single-selection on simple click (no drag) of an already selected keyframe
            else if (!wasMoved && _pendingSelectTime != null &&
                     !((Keyboard.Modifiers).HasFlag(ModifierKeys.Shift)) &&
                     !((Keyboard.Modifiers).HasFlag(ModifierKeys.Control)))
            {
                var sel = new List<double> { _pendingSelectTime.Value };
                _minusClickTime = _pendingSelectTime.Value;
                SelectionChanged?.Invoke(this, new KeyframeSelectionEventArgs(sel));
            }

            _plusClickTime = null;
            _pendingSelectTime = null;
            _hasMoved = false;

            // Commit moves only if there were actual movements
            var changedMoves = new List<KeyframeMove>();
            foreach (var move in _activeMoves)
            {
                if (Math.Abs(move.From - move.To) > 0.0005)
                {
                    changedMoves.Add(move);
                }
            }

            if (changedMoves.Count > 0)
            {
                // Update selection anchor to the last moved key to keep contiguity
                if (_minusClickTime != null)
                {
                    // The Shift anchor follows a moved key, so an anchor at 1.00 dragged by +0.5
                    // becomes 1.50, and later ranges start from the key's new position.
                    foreach (var move in changedMoves)
                    {
                        if (Math.Abs(move.From - _minusClickTime.Value) <= TimeTolerance)
                        {
                            _minusClickTime = move.To;
                        }
                    }
                }

                // The control does not change Keyframes itself. Once the press ends,
                // DisplayTimeFor returns stored times again, so the keys are drawn at their old
                // positions until the owner applies the move.
                KeyframesMoved?.Invoke(this, new KeyframeMoveEventArgs(changedMoves, wasAdditive));
            }

            _activeMoves.Clear();
            InvalidateVisual();
        }

        /// <summary>
        /// Losing capture, for example to another element, ends the gesture exactly like a release,
        /// including committing any pending keyframe move.
        /// </summary>
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            OnMouseMoveFinished();
        }

        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonDown(e);

            Point p = e.GetPosition(this);
            double? hit = HitKeyframeAt(p);

            // Right-clicking an unselected key selects only that key and makes it the anchor.
            // Right-clicking a selected key keeps the group.
            if (hit.HasValue && !IsSelectedTime(hit.Value))
            {
                var selection = new List<double>{hit.Value};
                _minusClickTime = hit.Value;
                SelectionChanged?.Invoke(this, new KeyframeSelectionEventArgs(selection));
            }

            // EasingRequested fires on every right-click, carrying the key's time when a key was
            // hit, otherwise the clamped cursor time.
            double ctxTime = hit ?? ClampTime(XToTime(p.X));
            EasingRequested?.Invoke(this, new KeyframeTimeEventArgs(ctxTime, p));
            e.Handled = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // Delete and Backspace both request deletion of the current selection. With nothing
            // selected the key is left unhandled, so it keeps routing.
            if (e.Key == Key.Delete || e.Key == Key.Back)
            {
                var selected = GetSelectedTimesSnapshot();
                if (selected.Count > 0)
                {
                    DeleteRequested?.Invoke(this, new KeyframeSelectionEventArgs(selected));
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.A && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Ctrl+A select all keyframes in this track
                if (Keyframes != null && Keyframes.Count > 0)
                {
                    // Selects every key in list order and makes the last entry the Shift anchor.
                    // With no keys the shortcut is left unhandled.
                    var all = new List<double>(Keyframes);
                    _minusClickTime = all[all.Count - 1];
                    SelectionChanged?.Invoke(this, new KeyframeSelectionEventArgs(all));
                    InvalidateVisual();
                    e.Handled = true;
                }
            }
        }
    }
}
