/*
 * Resizing this thumb by either edge rescales the timeline view model's pixels-per-second, then
 * scrolls the enclosing ScrollViewer so the playhead sits mid-viewport. The view model comes from
 * the nearest DataContext of that type up the visual tree, and the scroller from the nearest
 * ancestor; both are looked up on load and again on press if still missing. Press records the
 * start state, move applies the zoom while the mouse is captured, and release ends the drag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using WelvoVan.ViewModels;

namespace WelvoVan.Controls;

/// <summary>
/// Figma-style timeline zoom thumb. Click-drag the left or right edge to scale
/// the pixels-per-second on TimelineViewModel. Keeps the playhead centred in
/// the scroll viewer as the user zooms.
/// </summary>
public class TimelineZoomThumb :Thumb
{
    public const double EdgeWidth =8;

    bool _draggingLeft;
    bool _draggingRight;
    double _startX;
    double _startWidth;
    double _startPixelsPerSecond;
    double _startScrollOffset;

    WelvoVan.ViewModels.TimelineViewModel? _viewModel;
    ScrollViewer? _scrollViewer;

    public TimelineZoomThumb()
    {
        Loaded += (_, _) => ResolveHost();
    }

    void ResolveHost()
    {
        _viewModel =FindDataContext<TimelineViewModel>(this);
        _scrollViewer =FindAncestor<ScrollViewer>(this);
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Retried here in case no view model was found when the thumb loaded.
        if(_viewModel ==null) ResolveHost();
        if(_viewModel ==null) { base.OnPreviewMouseLeftButtonDown(e);  return; }

        var position =e.GetPosition(this);
        double width =ActualWidth;

        _startX =position.X;
        _startWidth =width;
        _startPixelsPerSecond =_viewModel.PixelsPerSecond;
        _startScrollOffset =_scrollViewer?.HorizontalOffset ??0;
        // On a thumb 16 pixels wide or less both flags can be set; the move handler then treats
        // the drag as a left-edge drag.
        _draggingLeft =width >0 && position.X <=EdgeWidth;
        _draggingRight =width >0 && position.X >=width -EdgeWidth;

        if(_draggingLeft ||_draggingRight)
        {
            CaptureMouse();
            Cursor =Cursors.SizeWE;
            e.Handled =true;
            return;
        }

        base.OnPreviewMouseLeftButtonDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if((_draggingLeft ||_draggingRight) && IsMouseCaptured && _viewModel !=null)
        {
            var position =e.GetPosition(this);
            double delta =position.X -_startX;
            double startWidth =_startWidth;

            // Guards the ratio below against dividing by zero.
            if(startWidth <1) startWidth =1;

            // Pulling either edge away from the centre widens the
            // thumb and translates to a zoom-in (larger pps).
            double newWidth =_draggingLeft ? (startWidth -delta) : (startWidth +delta);
            // With a start width of 100, dragging the right edge 50 pixels right, or the left edge
            // 50 pixels left, gives 150 and a ratio of 1.5, so 20 pps becomes 30.
            double ratio =newWidth /startWidth;

            // A drag past the opposite edge makes the width zero or negative; the ratio is held at
            // 0.02.
            if(ratio <0.02) ratio =0.02;
            if(ratio >50.0) ratio =50.0;

            double pixelsPerSecond =System.Math.Clamp(_startPixelsPerSecond *ratio, 0.05, 300.0);

            // Skips writing the view model when the change is negligible.
            if(System.Math.Abs(pixelsPerSecond -_viewModel.PixelsPerSecond) >1e-4)
            {
                _viewModel.PixelsPerSecond =pixelsPerSecond;
            }

            if(_scrollViewer !=null)
            {
                // Re-apply the scroll so the playhead stays centred.
                _scrollViewer.UpdateLayout();
                var viewportWidth =_scrollViewer.ViewportWidth >0 ? _scrollViewer.ViewportWidth : _scrollViewer.ActualWidth;

                // With the playhead at 10 seconds, 30 pps and a 600-pixel viewport, the offset is
                // 300 - 300 = 0.
                double offset =_viewModel.PlayheadPosition.TotalSeconds *pixelsPerSecond -viewportWidth /2;

                _scrollViewer.ScrollToHorizontalOffset(System.Math.Max(0, offset));
            }

            e.Handled =true;
            return;
        }

        base.OnMouseMove(e);
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if(_draggingLeft ||_draggingRight)
        {
            ReleaseMouseCapture();
            _draggingLeft =false;
            _draggingRight =false;
            Cursor =Cursors.Arrow;
            e.Handled =true;
            return;
        }

        base.OnPreviewMouseLeftButtonUp(e);
    }

    static T? FindAncestor<T>(DependencyObject start) where T :DependencyObject
    {
        // The walk starts at the element itself, not its parent.
        for(var node =start; node !=null; node =VisualTreeHelper.GetParent(node))
        {
            if(node is T t) return t;
        }
        return null;
    }

    static T? FindDataContext<T>(DependencyObject start) where T :class
    {
        for(var node =start; node !=null; node =VisualTreeHelper.GetParent(node))
        {
            if(node is FrameworkElement f && f.DataContext is T t) return t;
        }
        return null;
    }
}
