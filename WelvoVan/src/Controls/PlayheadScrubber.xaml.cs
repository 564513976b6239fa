/*
 * A user control that draws a playhead line with a handle and lets the user drag it sideways on
 * its parent canvas. A press on either the handle or the line records the pointer position and the
 * control's Canvas.Left, captures the mouse and sets the resize cursor. Each move then places the
 * control at that left plus the pointer delta, never below zero, and reports the new X to
 * ScrubberMoved subscribers. Releasing the button or losing capture ends the drag, restores the
 * thin line, re-reads Canvas.Left from its multi-binding and raises ScrubEnded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace WelvoVan.Controls
{
    public partial class PlayheadScrubber : UserControl
    {
        public static readonly DependencyProperty PixelsPerSecondProperty =
            DependencyProperty.Register(nameof(PixelsPerSecond), typeof(double), typeof(PlayheadScrubber), new PropertyMetadata(50.0));

        public static readonly DependencyProperty TimelineHeightProperty =
            DependencyProperty.Register(nameof(TimelineHeight), typeof(double), typeof(PlayheadScrubber), new PropertyMetadata(5000.0, (d, e) =>
                ((PlayheadScrubber)d).UpdateHeights()));

        public double PixelsPerSecond
        {
            get => (double)GetValue(PixelsPerSecondProperty);
            set => SetValue(PixelsPerSecondProperty, value);
        }

        public double TimelineHeight
        {
            get => (double)GetValue(TimelineHeightProperty);
            set => SetValue(TimelineHeightProperty, value);
        }

        private bool _isDragging = false;
        private Point _startPoint;
        /// <summary>
        /// The control's left at grab time; adding the pointer delta to it keeps the control the
        /// same distance from the pointer instead of snapping its left edge to the pointer.
        /// </summary>
        private double _originalLeft;
        private Action<double>? _scrubberMovedCallback;
        private Action? _scrubEndedCallback;

        /// <summary>
        /// True from a button press until the release or the loss of capture.
        /// </summary>
        public bool IsScrubbing => _isDragging;

        /// <summary>
        /// Handlers are stored in a plain delegate field that the mouse handlers invoke directly.
        /// </summary>
        public event Action<double>? ScrubberMoved
        {
            add => _scrubberMovedCallback += value;
            remove => _scrubberMovedCallback -= value;
        }

        public event Action? ScrubEnded
        {
            add => _scrubEndedCallback += value;
            remove => _scrubEndedCallback -= value;
        }

        public PlayheadScrubber()
        {
            InitializeComponent();

            HandleBorder.MouseLeftButtonDown += OnMouseLeftButtonDown;
            HandleBorder.MouseMove += OnMouseMove;
            HandleBorder.MouseLeftButtonUp += OnMouseLeftButtonUp;
            HandleBorder.LostMouseCapture += OnLostMouseCapture;

            LineBorder.MouseLeftButtonDown += OnMouseLeftButtonDown;
            LineBorder.MouseMove += OnMouseMove;
            LineBorder.MouseLeftButtonUp += OnMouseLeftButtonUp;
            LineBorder.LostMouseCapture += OnLostMouseCapture;

            // Hover widens the line from 2 to 3 and moves it from -1 to -1.5, so it stays centred
            // on the same x; MouseLeave keeps the wide line during a drag, and the drag-end
            // handlers narrow it.
            LineBorder.MouseEnter += (s, e) => {
                RedLine.Width = 3;
                Canvas.SetLeft(RedLine, -1.5);
            };
            LineBorder.MouseLeave += (s, e) => {
                if (!_isDragging)
                {
                    RedLine.Width = 2;
                    Canvas.SetLeft(RedLine, -1);
                }
            };
        }

        private void UpdateHeights()
        {
            // The line is never shorter than 5000, so a TimelineHeight of 3000 still gives 5000.
            RedLine.Height = Math.Max(5000, TimelineHeight);
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Positions are taken relative to the parent, not to the control, because the control
            // itself moves during the drag and its own coordinates would shift with every step.
            if (Parent is FrameworkElement parent)
            {
                _isDragging = true;
                _startPoint = e.GetPosition(parent);
                _originalLeft = Canvas.GetLeft(this);
                // Canvas.GetLeft returns NaN when Left was never set, so that case starts from 0.
                if (double.IsNaN(_originalLeft)) _originalLeft = 0;

                ((UIElement)sender).CaptureMouse();
                this.Cursor = Cursors.SizeWE;
                // OverrideCursor keeps the resize cursor even when a fast drag carries the pointer
                // off the thin line.
                Mouse.OverrideCursor = Cursors.SizeWE;
                e.Handled = true;
            }
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (_isDragging && Parent is FrameworkElement parent)
            {
                Point currentPoint = e.GetPosition(parent);
                double delta = currentPoint.X - _startPoint.X;
                // Example: grabbed at parent X 120 with left 100, pointer now at 90, so delta is
                // -30 and newX is 70; a pointer at 10 gives -10, clamped to 0. There is no upper
                // bound.
                double newX = Math.Max(0, _originalLeft + delta);

                // SetCurrentValue changes the value without replacing a binding on Canvas.Left, so
                // the binding is still there for UpdateTarget when the drag ends.
                SetCurrentValue(Canvas.LeftProperty, newX);
                Mouse.OverrideCursor = Cursors.SizeWE;
                
                _scrubberMovedCallback?.Invoke(newX);

                e.Handled = true;
            }
        }

        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isDragging)
            {
                // Clearing the flag before ReleaseMouseCapture matters: the release raises
                // LostMouseCapture, and with the flag already false that handler does nothing, so
                // ScrubEnded fires only once.
                _isDragging = false;
                ((UIElement)sender).ReleaseMouseCapture();
                this.Cursor = Cursors.SizeWE;
                Mouse.OverrideCursor = null;
                
                RedLine.Width = 2;
                Canvas.SetLeft(RedLine, -1);

                // Re-read Canvas.Left from its binding source
                MultiBindingExpression? be = BindingOperations.GetMultiBindingExpression(this, Canvas.LeftProperty);
                if (be != null)
                {
                    // Puts the playhead back at the bound source value; if subscribers updated the
                    // source from newX it stays where it was dropped, otherwise it returns to the
                    // source position.
                    be.UpdateTarget();
                }

                _scrubEndedCallback?.Invoke();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Handles capture lost without a button release; it does the same cleanup as the release
        /// handler, except that it has no capture to release and does not mark the event handled.
        /// </summary>
        private void OnLostMouseCapture(object sender, MouseEventArgs e)
        {
            if (_isDragging)
            {
                _isDragging = false;
                this.Cursor = Cursors.SizeWE;
                Mouse.OverrideCursor = null;

                RedLine.Width = 2;
                Canvas.SetLeft(RedLine, -1);
                
                MultiBindingExpression? be = BindingOperations.GetMultiBindingExpression(this, Canvas.LeftProperty);
                if (be != null)
                {
                    be.UpdateTarget();
                }
                
                _scrubEndedCallback?.Invoke();
            }
        }
    }
}
