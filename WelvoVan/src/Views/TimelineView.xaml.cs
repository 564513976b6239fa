/*
 * Code-behind for the timeline panel that turns raw mouse, wheel, scroll and size events into
 * calls on the TimelineViewModel held in DataContext, and keeps the header, ruler and tracks
 * scroll viewers aligned. Canvas clicks run as a small state machine across mouse down, move and
 * up, using shared fields for the press position, press time and drag flags. A press either
 * becomes a rubber-band clip selection once it moves past a few pixels, or on release becomes a
 * playhead jump. Ruler and scrubber callbacks forward scrubbing, loop-region and marker edits to
 * the view model, with undo entries recorded where state changed. A task list beside the timeline
 * is filtered in place by a search box, and two helpers place a shared guide line and timecode
 * badge over the canvas.
 */
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using WelvoVan.ViewModels;
using WelvoVan.Models;
using WelvoVan.Services;
using System.Collections.Generic;
using System.Linq;
using System;

namespace WelvoVan.Views;

public partial class TimelineView : UserControl
{
    public TimelineView()
    {
        InitializeComponent();
        // Subscribed before any DataContext arrives, so every later view-model assignment reaches
        // OnViewModelChanged.
        DataContextChanged += OnViewModelChanged;
    }

    private void OnTracksPreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Ends a middle-button pan only once that button is up; it restores the default cursor and
        // frees the scroll viewer's mouse capture taken for the pan.
        if (_isPanning && e.MiddleButton == MouseButtonState.Released)
        {
            _isPanning = false;
            System.Windows.Input.Mouse.OverrideCursor = null;
            TracksScrollViewer.ReleaseMouseCapture();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Fits the timeline only when the double-click came from a scroll bar inside the tracks
    /// viewer; a double-click on track content returns without fitting. If the event source is not
    /// a DependencyObject, the walk is skipped and FitToWindow runs.
    /// </summary>
    private void OnTracksScrollViewerDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject original)
        {
            var current = original;
            // Walks up the visual tree from the clicked element: meeting a ScrollBar first keeps
            // current set to it, while reaching the viewer itself or running out of parents leaves
            // current null, and the check below then returns.
            while (current != null)
            {
                if (current is System.Windows.Controls.Primitives.ScrollBar)
                {
                    break;
                }
                if (current == TracksScrollViewer)
                {
                    current = null;
                    break;
                }
                current = VisualTreeHelper.GetParent(current);
            }

            if (current is not System.Windows.Controls.Primitives.ScrollBar)
            {
                return;
            }
        }

        FitToWindow();
        e.Handled = true;
    }

    private void OnTracksScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Synchronise ruler scroll offset vertically
        TrackHeadersScrollViewer.ScrollToVerticalOffset(TracksScrollViewer.VerticalOffset);
        // The ruler follows the tracks horizontally, just as the headers follow them vertically,
        // so all three stay aligned whichever one drove the scroll.
        RulerHostScrollViewer.ScrollToHorizontalOffset(TracksScrollViewer.HorizontalOffset);
        
        // Push updated physical constraints into the VM context loop
        if (DataContext is TimelineViewModel viewModel)
        {
            viewModel.HorizontalScrollOffset = TracksScrollViewer.HorizontalOffset;
            viewModel.ViewportWidth = TracksScrollViewer.ViewportWidth;

            // Infinite Canvas / Infinite Scroll:
            if (TracksScrollViewer.HorizontalOffset + TracksScrollViewer.ViewportWidth >= TracksScrollViewer.ExtentWidth - 600)
            {
                viewModel.TimelineDuration += TimeSpan.FromMinutes(5);
            }
        }
    }

    private void OnTracksPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Alt or Ctrl scrolls vertically, Shift scrolls horizontally and a plain wheel zooms. Ctrl
        // is tested in the first branch, so Ctrl+Shift scrolls vertically and Ctrl never zooms
        // here.
        bool isCtrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        bool isShift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

        if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt || isCtrl)
        {
            // 0.85 px per delta unit, so a standard 120-unit notch moves 102 px; offsets are
            // clamped at 0 and the headers are re-synced straight away.
            double moveAmount = e.Delta * 0.85;
            double newOffset = TracksScrollViewer.VerticalOffset - moveAmount;
            TracksScrollViewer.ScrollToVerticalOffset(Math.Max(0, newOffset));
            TrackHeadersScrollViewer.ScrollToVerticalOffset(TracksScrollViewer.VerticalOffset);
            e.Handled = true;
        }
        else if (isShift)
        {
            double moveAmount = e.Delta * 0.85;
            double newHorizontalOffset = TracksScrollViewer.HorizontalOffset - moveAmount;
            TracksScrollViewer.ScrollToHorizontalOffset(Math.Max(0, newHorizontalOffset));
            e.Handled = true;
        }
        else
        {
            var viewModel = DataContext as TimelineViewModel;
            if (viewModel != null)
            {
                double oldZoom = viewModel.PixelsPerSecond;
                if (oldZoom > 0)
                {
                    // Each event zooms by a fixed 1.15 factor whatever the delta size, so 100
                    // pixels per second becomes 115 on one notch up and about 86.96 on one notch
                    // down, clamped to the range 0.01 to 10000.
                    double factor = e.Delta > 0 ? 1.15 : (1.0 / 1.15);
                    double newZoom = Math.Clamp(oldZoom * factor, 0.01, 10000.0);

                    // When the clamp leaves the zoom unchanged at either limit, or the zoom is not
                    // positive, the wheel falls through to horizontal scrolling below instead of
                    // doing nothing.
                    if (Math.Abs(newZoom - oldZoom) > 0.0001)
                    {
                        ApplyZoomAnchoredOnPlayhead(newZoom);
                        e.Handled = true;
                        return;
                    }
                }
            }

            // At max/min zoom, or no zoom - scroll horizontally
            double horizontalMove = e.Delta * 0.5;
            // Half a pixel per delta unit, so one 120-unit notch pans 60 px.
            double newHorizontalOffset = TracksScrollViewer.HorizontalOffset - horizontalMove;
            TracksScrollViewer.ScrollToHorizontalOffset(Math.Max(0, newHorizontalOffset));
            e.Handled = true;
        }
    }

    private void OnTasksScrollViewerPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is ScrollViewer scrollViewer)
        {
            // Marked handled so an outer scroll viewer does not scroll as well; one notch moves
            // the list 60 px.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta * 0.5);
            e.Handled = true;
        }
    }

    private void OnTaskSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        FilterTasks(TaskSearchTextBox?.Text);
    }

    private void OnClearTaskSearchClick(object sender, RoutedEventArgs e)
    {
        if (TaskSearchTextBox != null)
        {
            // Clearing the text raises TextChanged, which re-runs FilterTasks with an empty query
            // and shows every task again; focus returns to the box for the next search.
            TaskSearchTextBox.Text = string.Empty;
            TaskSearchTextBox.Focus();
        }
    }

    private void OnTaskSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape clears the query the same way, and marking it handled keeps the key from
            // reaching other handlers.
            if (TaskSearchTextBox != null) TaskSearchTextBox.Text = string.Empty;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Only Button children of the task panel are shown or hidden; other children keep their
    /// visibility. An empty or whitespace-only query shows all buttons and hides both the
    /// no-results text and the clear button.
    /// </summary>
    private void FilterTasks(string? query)
    {
        if (TasksListPanel == null) return;

        // The query is trimmed before matching, so "  cut " matches a task titled "Jump Cut" as a
        // case-insensitive substring.
        string trimmed = (query ?? string.Empty).Trim();
        bool hasQuery = !string.IsNullOrEmpty(trimmed);
        int visibleCount = 0;

        foreach (var child in TasksListPanel.Children)
        {
            if (child is not Button btn) continue;

            if (!hasQuery)
            {
                btn.Visibility = Visibility.Visible;
                visibleCount++;
                continue;
            }

            string buttonText = GetTaskButtonText(btn);
            bool matches = !string.IsNullOrEmpty(buttonText)
                && buttonText.IndexOf(trimmed, StringComparison.OrdinalIgnoreCase) >= 0;

            btn.Visibility = matches ? Visibility.Visible : Visibility.Collapsed;
            if (matches) visibleCount++;
        }

        if (NoTaskResultsText != null)
        {
            // The no-results text appears only when a query is present and not one button matched.
            NoTaskResultsText.Visibility = hasQuery && visibleCount == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (ClearTaskSearchButton != null)
        {
            ClearTaskSearchButton.Visibility = hasQuery ? Visibility.Visible : Visibility.Collapsed;
        }

        if (hasQuery && TasksScrollViewer != null)
        {
            // Each change to a non-empty query scrolls back to the top so the first matches are in
            // view.
            TasksScrollViewer.ScrollToTop();
        }
    }

    /// <summary>
    /// Reads a task button's label: for Grid content, the first direct TextBlock child with
    /// non-empty text; a TextBlock's text; or string content. Any other content yields an empty
    /// string, which never matches a non-empty query.
    /// </summary>
    private static string GetTaskButtonText(Button btn)
    {
        if (btn.Content is Grid grid)
        {
            foreach (var child in grid.Children)
            {
                if (child is TextBlock tb && !string.IsNullOrEmpty(tb.Text))
                {
                    return tb.Text;
                }
            }
        }
        else if (btn.Content is TextBlock tb)
        {
            return tb.Text ?? string.Empty;
        }
        else if (btn.Content is string str)
        {
            return str;
        }

        return string.Empty;
    }

    /// <summary>
    /// Unlike the tracks area, the plain wheel over the headers scrolls vertically and Ctrl resizes
    /// track heights; Shift scrolls horizontally and Alt scrolls vertically.
    /// </summary>
    private void OnTrackHeadersPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        bool isShift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        bool isCtrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        bool isAlt = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;

        if (isShift)
        {
            double moveAmount = e.Delta * 0.85;
            double newHorizontalOffset = TracksScrollViewer.HorizontalOffset - moveAmount;
            TracksScrollViewer.ScrollToHorizontalOffset(Math.Max(0, newHorizontalOffset));
            e.Handled = true;
        }
        else if (isAlt)
        {
            double moveAmount = e.Delta * 0.85;
            double newOffset = TracksScrollViewer.VerticalOffset - moveAmount;
            TracksScrollViewer.ScrollToVerticalOffset(Math.Max(0, newOffset));
            TrackHeadersScrollViewer.ScrollToVerticalOffset(TracksScrollViewer.VerticalOffset);
            e.Handled = true;
        }
        else if (isCtrl)
        {
            var viewModel = GetTimelineViewModel();
            if (viewModel != null && viewModel.Tracks != null && viewModel.Tracks.Count > 0)
            {
                WelvoVan.Models.TimelineLayer? hoveredTrack = null;
                if (e.OriginalSource is DependencyObject hoverSource)
                {
                    // The hovered track is taken from the nearest Border ancestor whose
                    // DataContext is a TimelineLayer.
                    var trackBorder = FindVisualParent<Border>(hoverSource);
                    if (trackBorder?.DataContext is WelvoVan.Models.TimelineLayer t)
                    {
                        hoveredTrack = t;
                    }
                }

                var selectedTracks = viewModel.Tracks.Where(t => t.IsSelected).ToList();

                List<WelvoVan.Models.TimelineLayer> tracksToUpdate;
                // A hovered track that is part of a multi-track selection resizes the whole
                // selection, and any other hovered track resizes alone. With no hovered track, the
                // selected tracks resize, or every track when none is selected.
                if (hoveredTrack != null)
                {
                    if (hoveredTrack.IsSelected && selectedTracks.Count > 1)
                    {
                        tracksToUpdate = selectedTracks;
                    }
                    else
                    {
                        tracksToUpdate = new List<WelvoVan.Models.TimelineLayer> { hoveredTrack };
                    }
                }
                else if (selectedTracks.Count > 0)
                {
                    tracksToUpdate = selectedTracks;
                }
                else
                {
                    tracksToUpdate = viewModel.Tracks.ToList();
                }

                // Each event changes height by a fixed 6 px whatever the delta size, clamped to
                // 24–300; a 296 px track reaches 300 and then stays there.
                double heightIncrement = e.Delta > 0 ? 6 : -6;

                // Snapshot old heights of the affected tracks for undo
                var oldHeights = tracksToUpdate.ToDictionary(t => t, t => t.Height);

                foreach (var track in tracksToUpdate)
                {
                    track.Height = Math.Clamp(track.Height + heightIncrement, 24, 300);
                    // Marked customised even when the clamp left its height unchanged.
                    track.IsHeightCustomised = true;
                }

                // Only tracks whose height really moved become (track, old, new) entries, so a
                // wheel at a clamp limit adds no undo step and triggers no filmstrip refresh.
                var changedTracks = oldHeights
                    .Where(kv => Math.Abs(kv.Value - kv.Key.Height) > 0.01)
                    .Select(kv => (kv.Key, kv.Value, kv.Key.Height))
                    .ToList();

                if (changedTracks.Count > 0)
                {
                    viewModel.UndoRedoService?.Record(new SetTrackHeightsAction(changedTracks));
                    viewModel.RefreshFilmstripsForZoom();
                }

                // Sync global slider - find first of selected or hovered else first track
                if (TrackHeightSlider != null)
                {
                    // The slider mirrors the hovered track, else the first selected track, else
                    // the first track overall.
                    var refTrack = hoveredTrack ?? selectedTracks.FirstOrDefault() ?? viewModel.Tracks.FirstOrDefault();
                    if (refTrack != null)
                    {
                        SyncHeightSliderTo(viewModel, refTrack);
                    }
                }
            }
            // Handled even without a view model or tracks, so Ctrl+wheel over the headers never
            // falls back to scrolling.
            e.Handled = true;
        }
        else
        {
            double moveAmount = e.Delta * 0.85;
            double newOffset = TracksScrollViewer.VerticalOffset - moveAmount;
            TracksScrollViewer.ScrollToVerticalOffset(Math.Max(0, newOffset));
            TrackHeadersScrollViewer.ScrollToVerticalOffset(TracksScrollViewer.VerticalOffset);
            e.Handled = true;
        }
    }

    private void OnTracksScrollViewerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (DataContext is TimelineViewModel vm)
        {
            // Widths of 50 px or less are ignored, and changes under half a pixel are skipped so
            // layout jitter does not keep pushing the same width to the view model.
            if (e.NewSize.Width > 50 && Math.Abs(vm.ViewportWidth - e.NewSize.Width) > 0.5)
            {
                vm.ViewportWidth = e.NewSize.Width;
            }

            if (e.NewSize.Height > 50)
            {
                // The view model gets the viewer height less 28 px, never below 50; a 400 px
                // viewer passes 372.
                vm.UpdateTrackHeights(Math.Max(50, e.NewSize.Height - 28));
            }
        }
    }

    private void OnRulerPanDelta(double deltaX)
    {
        double moveAmount = deltaX;
        // A positive delta moves the view toward earlier times; the offset never goes below 0.
        double newOffset = TracksScrollViewer.HorizontalOffset - moveAmount;
        TracksScrollViewer.ScrollToHorizontalOffset(Math.Max(0, newOffset));
    }

    private void OnRulerScrubbed(TimeSpan time)
    {
        if (DataContext is TimelineViewModel viewModel)
        {
            viewModel.SetPlayhead(time, true);
        }
    }

    private void OnPlayheadScrubberMoved(double newX)
    {
        if (DataContext is TimelineViewModel viewModel && viewModel.PixelsPerSecond > 0)
        {
            // Converts the scrubber's x position to time: at 100 pixels per second, x = 250 gives
            // 2.5 s, negatives become 0, and the result is snapped before the playhead moves.
            TimeSpan time = TimeSpan.FromSeconds(Math.Max(0, newX / viewModel.PixelsPerSecond));
            viewModel.SetPlayhead(viewModel.SnapPlayheadTime(time, 8), true);
        }
    }

    private void OnRulerScrubEnded()
    {
        if (DataContext is TimelineViewModel viewModel)
        {
            // Ruler scrubs and playhead-scrubber drags both finish by raising the same scrub-ended
            // notification.
            viewModel.RaiseScrubEnded();
        }
    }

    private void OnPlayheadScrubEnded()
    {
        if (DataContext is TimelineViewModel viewModel)
        {
            viewModel.RaiseScrubEnded();
        }
    }

    private void OnRulerLoopRegionDragStarted(TimeSpan oldIn, TimeSpan oldOut, bool oldHasRegion)
    {
        // Stores the loop region as it was before the drag; OnRulerLoopRegionDragEnded compares
        // against these fields, so this must run before the drag ends.
        _loopRegionDragStartIn = oldIn;
        _loopRegionDragStartOut = oldOut;
        _loopRegionDragStartHasRegion = oldHasRegion;
    }

    private void OnRulerLoopRegionDragUpdated(TimeSpan currentIn, TimeSpan currentOut)
    {
    }

    private void OnRulerLoopRegionDragEnded(TimeSpan newIn, TimeSpan newOut, bool newHasRegion)
    {
        if (DataContext is TimelineViewModel viewModel)
        {
            // Only record undo/redo and logs if state actually changed
            if (_loopRegionDragStartHasRegion != newHasRegion || 
                _loopRegionDragStartIn != newIn || 
                _loopRegionDragStartOut != newOut)
            {
                // The action holds both the old and new states so undo and redo can restore either
                // one.
                viewModel.UndoRedoService?.Record(new SetLoopRegionAction(
                    viewModel,
                    _loopRegionDragStartIn,
                    _loopRegionDragStartOut,
                    _loopRegionDragStartHasRegion,
                    newIn,
                    newOut,
                    newHasRegion));

                WelvoVan.Services.AppLogger.LogInfo($"Timeline loop region dragged: Start={newIn}, End={newOut}, HasRegion={newHasRegion}", "TimelineView");
            }
        }
    }

    private void OnRulerMarkerDragEnded(TimeSpan oldTime, TimeSpan newTime)
    {
        if (DataContext is ViewModels.TimelineViewModel viewModel)
        {
            // Marker moves and deletions go straight to the view model, which does its own undo
            // recording and removal.
            viewModel.RecordMarkerMove(oldTime, newTime);
        }
    }

    private void OnRulerMarkerDeleteRequested(WelvoVan.Models.TimelineMarker marker)
    {
        if (DataContext is ViewModels.TimelineViewModel viewModel)
        {
            viewModel.RemoveMarkerAt(marker);
        }
    }

    private void TryJumpPlayheadOnClick(Point mouseDownPos, DateTime mouseDownTime)
    {
        // A default press time means no click is pending; callers reset it after each attempt, so
        // one press jumps the playhead at most once.
        if (mouseDownTime == default(DateTime))
        {
            return;
        }

        // Modifier keys must not jump the playhead (they modify clip selection / anchor gestures)
        if ((Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) != 0)
        {
            return;
        }

        if (DataContext is TimelineViewModel viewModel && viewModel.PixelsPerSecond > 0)
        {
            // Check on release: if movement <= 10px, treat as click!
            double upDist = (Mouse.GetPosition(TimelineCanvas) - mouseDownPos).Length;
            if (upDist <= 10)
            {
                // At 50 pixels per second a press at x = 125 gives 2.5 s, which is then snapped.
                TimeSpan jumpTime = TimeSpan.FromSeconds(Math.Max(0, mouseDownPos.X / viewModel.PixelsPerSecond));
                jumpTime = viewModel.SnapPlayheadTime(jumpTime, 8);

                // The playhead is set only if it moves by more than 1 ms, but scrub-ended is
                // raised either way.
                if (Math.Abs((viewModel.PlayheadPosition - jumpTime).TotalMilliseconds) > 1)
                {
                    viewModel.SetPlayhead(jumpTime, true);
                }

                viewModel.RaiseScrubEnded();
            }
        }
    }

    private void OnTimelineCanvasMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is TimelineViewModel viewModel && e.LeftButton == MouseButtonState.Pressed && viewModel.PixelsPerSecond > 0)
        {
            Point localPos = e.GetPosition(TimelineCanvas);

            // Presses outside the canvas bounds drop any capture and start nothing.
            if (localPos.X < 0 || localPos.Y < 0 || localPos.X > TimelineCanvas.ActualWidth || localPos.Y > TimelineCanvas.ActualHeight)
            {
                TimelineCanvas.ReleaseMouseCapture();
                return;
            }

            // The press point and time seed both the click-to-jump test and the selection box; the
            // drag flags are cleared so no earlier gesture leaks into this one.
            _mouseDownPos = localPos;
            _mouseDownTime = DateTime.UtcNow;
            _dragStartPoint = localPos;

            _isDraggingClip = false;
            _isResizingClip = false;
            _isSelectingDragBox = false;
            _isCanvasDown = true;

            // Focus the timeline panel to bring it into the hotkey routing scope!
            viewModel.NotifyPanelFocusRequested();

            // Deselect clips on simple click (unless Shift or CTRL is held)
            if (((Keyboard.Modifiers & ModifierKeys.Shift) == 0) && ((Keyboard.Modifiers & ModifierKeys.Control) == 0))
            {
                // A plain press clears clip selection and the anchor; with Shift or Ctrl held, the
                // existing selection stays so the box can add to it.
                if (viewModel.SelectedClip != null || viewModel.Tracks.Any(t => t.Clips.Any(c => c.IsSelected)))
                {
                    viewModel.SelectClip(null);
                    viewModel.AnchorClip = null; // Clear anchor on simple background click
                }
                _draggedClip = null;
            }

            // Take snapshot of currently selected clips to seed selection if Shift/Ctrl pressed
            _initialSelectedClips = viewModel.Tracks
                .SelectMany(t => t.Clips)
                .Where(c => c.IsSelected)
                .ToHashSet();

            // If clicking on empty background canvas, clear any track selection
            if (viewModel.Tracks.Any(t => t.IsSelected))
            {
                viewModel.DeselectAllTracks();
            }

            // Determine clicked track row
            double y = 0;
            // Picks the row under the press by summing heights: with tracks of 60 and 80 px, y =
            // 100 falls in the second (60 ≤ 100 < 140). A press below every row leaves the target
            // track unchanged.
            foreach (var track in viewModel.Tracks)
            {
                y += track.Height;
                if (localPos.Y < y)
                {
                    viewModel.SetActiveTargetTrack(track);
                    break;
                }
            }
            // Capturing keeps move and release events coming when the pointer leaves the canvas
            // mid-drag.
            TimelineCanvas.CaptureMouse();
        }
    }

    private void OnTimelineCanvasMouseMove(object sender, MouseEventArgs e)
    {
        // Slip drags and clip drags take priority; only when neither is active does the canvas
        // press or box logic run.
        if (_isSlipDragging)
        {
            UpdateSlipDrag(e.GetPosition(SlipOverlayCanvas));
            return;
        }

        if (_isDraggingClip)
        {
            OnClipMouseMove(sender, e);
            return;
        }

        // If left-button state is released but drag start flags are still active, cancel them
        // (or just jump playhead on click if it was an unconfirmed click-down).
        if (_isCanvasDown && e.LeftButton != MouseButtonState.Pressed)
        {
            // The button was released without a mouse-up reaching this handler, so the release is
            // finished here: an unconfirmed press becomes a playhead jump, and a box selection is
            // dropped.
            if (!_isSelectingDragBox)
            {
                TryJumpPlayheadOnClick(_mouseDownPos, _mouseDownTime);
                _mouseDownTime = default;
            }
            _isCanvasDown = false;
            _isSelectingDragBox = false;
            SelectionBox.Visibility = Visibility.Collapsed;
            if (TimelineCanvas.IsMouseCaptured)
            {
                TimelineCanvas.ReleaseMouseCapture();
            }
            return;
        }

        // Handle active drag box selection!
        if (_isCanvasDown && e.LeftButton == MouseButtonState.Pressed)
        {
            var viewModel = DataContext as TimelineViewModel;
            if (viewModel != null && viewModel.PixelsPerSecond > 0)
            {
                Point currentPoint = e.GetPosition(TimelineCanvas);
                Vector diff = currentPoint - _dragStartPoint;

                // Detect once we exceed a small threshold of 4 pixels to prevent accidental jitter
                if (!_isSelectingDragBox)
                {
                    // The box starts only after moving more than 4 px on either axis, so small
                    // jitter stays a click.
                    if (Math.Abs(diff.X) > 4.0 || Math.Abs(diff.Y) > 4.0)
                    {
                        _isSelectingDragBox = true;
                        SelectionBox.Visibility = Visibility.Visible;
                    }
                }

                if (_isSelectingDragBox)
                {
                    // Calculate bounding box geometry
                    double minX = Math.Min(_dragStartPoint.X, currentPoint.X);
                    double minY = Math.Min(_dragStartPoint.Y, currentPoint.Y);
                    double width = Math.Abs(currentPoint.X - _dragStartPoint.X);
                    double height = Math.Abs(currentPoint.Y - _dragStartPoint.Y);

                    // Update visual overlay dimension
                    Canvas.SetLeft(SelectionBox, minX);
                    Canvas.SetTop(SelectionBox, minY);
                    SelectionBox.Width = width;
                    SelectionBox.Height = height;

                    // Box edges become times: at 100 pixels per second, minX = 200 and width = 150
                    // give 2 s to 3.5 s.
                    TimeSpan startTime = TimeSpan.FromSeconds(Math.Max(0, minX / viewModel.PixelsPerSecond));
                    TimeSpan endTime = TimeSpan.FromSeconds(Math.Max(0, (minX + width) / viewModel.PixelsPerSecond));

                    // Find intersecting tracks
                    double y = 0;
                    HashSet<int> hoveredTrackIndices = new HashSet<int>();
                    for (int i = 0; i < viewModel.Tracks.Count; i++)
                    {
                        double rowHeight = viewModel.Tracks[i].Height;
                        double rowStart = y;
                        double rowEnd = y + rowHeight;

                        // Row tests include the edges, so a box touching the line between two rows
                        // catches both.
                        if ((minY + height >= rowStart) && (minY <= rowEnd))
                        {
                            hoveredTrackIndices.Add(i);
                        }
                        y += rowHeight;
                    }

                    // Update clip selection status in real-time
                    bool additive = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 || (Keyboard.Modifiers & ModifierKeys.Control) != 0;
                    TimelineClip? firstSelectedClip = null;

                    foreach (var track in viewModel.Tracks)
                    {
                        if (track.IsLocked) continue;

                        // Indices come from each track's position in Tracks, so this lookup relies
                        // on TrackIndex matching that position.
                        bool isInTrackRow = hoveredTrackIndices.Contains(track.TrackIndex);

                        foreach (var clip in track.Clips)
                        {
                            // Locked tracks and clips are skipped, so their selection state is
                            // left as it was before the box.
                            if (clip.IsLocked) continue;

                            // Overlap is strict: a clip ending exactly at the box's start time, or
                            // starting at its end time, is not selected.
                            bool intersects = isInTrackRow && (clip.StartTime < endTime && clip.EndTime > startTime);
                            // Without modifiers the selection is rebuilt from the box on every
                            // move; with Shift or Ctrl, clips from the press-time snapshot stay
                            // selected even after the box leaves them.
                            clip.IsSelected = (additive && _initialSelectedClips.Contains(clip)) || intersects;

                            if (clip.IsSelected && firstSelectedClip == null)
                            {
                                firstSelectedClip = clip;
                            }
                        }
                    }
                    // Becomes the first selected clip in track-then-clip order, or null when the
                    // box caught nothing.
                    viewModel.SelectedClip = firstSelectedClip;
                }
            }
        }
    }

    private void OnTimelineCanvasMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_isSelectingDragBox)
        {
            _isSelectingDragBox = false;
            SelectionBox.Visibility = Visibility.Collapsed;

            if (DataContext is TimelineViewModel viewModel)
            {
                // Listeners are notified once when the box is released, not on each move.
                viewModel.NotifySelectionChanged();
            }
        }
        else if (_isCanvasDown && e.ChangedButton == MouseButton.Left)
        {
            // It was a simple canvas click! Release mouse and jump playhead exactly to track-down coordinates:
            if (DataContext is TimelineViewModel viewModel)
            {
                // A press without a box is a click: scrub-ended is raised, then the playhead jump
                // is tried with the stored press point.
                viewModel.RaiseScrubEnded();
            }
            TryJumpPlayheadOnClick(_mouseDownPos, _mouseDownTime);
            _mouseDownTime = default;
        }

        if (_isCanvasDown)
        {
            _isCanvasDown = false;
        }

        if (TimelineCanvas.IsMouseCaptured) TimelineCanvas.ReleaseMouseCapture();
        // Every canvas gesture finishes by releasing both the canvas capture and any other
        // element's capture.
        if (Mouse.Captured != null) System.Windows.Input.Mouse.Capture(null);
    }

    /// <summary>
    /// Places the shared guide line at the ghost clip's x. Height is the larger of the canvas
    /// height (600 before layout) and total track height plus 100, then 28 more; a 500 px canvas
    /// with 450 px of tracks gives 578.
    /// </summary>
    private void UpdateDragStartGuide(TimeSpan targetTime, double ghostX, double clipStartY)
    {
        var viewModel = DataContext as TimelineViewModel;
        if (viewModel == null) return;

        double totalTracksHeight = 0;
        foreach (var t in viewModel.Tracks) totalTracksHeight += t.Height;
        double guideHeight = Math.Max(TimelineCanvas.ActualHeight > 0 ? TimelineCanvas.ActualHeight : 600, totalTracksHeight + 100) + 28;

        // Vertical guide line
        Canvas.SetLeft(SnapStartGuide, ghostX);
        Canvas.SetTop(SnapStartGuide, 0);
        SnapStartGuide.Height = guideHeight;
        SnapStartGuide.Opacity = 0.35;
        SnapStartGuide.Visibility = Visibility.Visible;

        // Floating timecode badge near ruler
        Canvas.SetLeft(SnapStartGuideAdorner, Math.Max(0, ghostX + 2));
        Canvas.SetTop(SnapStartGuideAdorner, 3);
        SnapStartGuideAdorner.Opacity = 1.0;
        SnapStartGuideText.Text = Models.Timecode.FromTimeSpan(targetTime, viewModel.ProjectFps);
        SnapStartGuideAdorner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Reuses the same guide line and badge as UpdateDragStartGuide at the clip edge, with a
    /// stronger line; speed 1.5 shows as "1.50x | " followed by the duration's timecode.
    /// </summary>
    private void UpdateSpeedGuide(double speed, TimeSpan duration, double edgeX)
    {
        var viewModel = DataContext as TimelineViewModel;
        if (viewModel == null) return;

        double totalTracksHeight = 0;
        foreach (var t in viewModel.Tracks) totalTracksHeight += t.Height;
        double guideHeight = Math.Max(TimelineCanvas.ActualHeight > 0 ? TimelineCanvas.ActualHeight : 600, totalTracksHeight + 100) + 28;

        // Vertical guide line
        Canvas.SetLeft(SnapStartGuide, edgeX);
        Canvas.SetTop(SnapStartGuide, 0);
        SnapStartGuide.Height = guideHeight;
        SnapStartGuide.Opacity = 0.50;
        SnapStartGuide.Visibility = Visibility.Visible;

        // Floating timecode badge near ruler
        Canvas.SetLeft(SnapStartGuideAdorner, Math.Max(0, edgeX + 2));
        Canvas.SetTop(SnapStartGuideAdorner, 3);
        SnapStartGuideAdorner.Opacity = 1.0;
        SnapStartGuideText.Text = $"{speed:0.00}x | {Models.Timecode.FromTimeSpan(duration, viewModel.ProjectFps)}";
        SnapStartGuideAdorner.Visibility = Visibility.Visible;
    }
}
