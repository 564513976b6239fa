/*
 * Connects the timeline view's controls to their event handlers when WPF initializes the control.
 * Drag-and-drop is sent from the track headers, tracks area, content grid, root grid and three
 * overlay canvases to the same three handlers, so a drag is handled on whichever layer the pointer
 * is over. Mouse input on the tracks area is taken in the tunnelling Preview phase, which runs
 * before child elements receive it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace WelvoVan.Views
{
	public partial class TimelineView : UserControl
	{
		protected override void OnInitialized(EventArgs e)
		{
			// The base call raises the Initialized event before any of the handlers below are
			// attached.
			base.OnInitialized(e);

			// These two handlers are attached to the view itself, so they receive key and mouse
			// events that bubble or tunnel through the whole control.
			KeyDown += OnTimelineKeyDown;
			PreviewMouseDown += OnTimelinePreviewMouseDown;

			// Task search box and task list
			TaskSearchTextBox.TextChanged += OnTaskSearchTextChanged;
			TaskSearchTextBox.KeyDown += OnTaskSearchKeyDown;
			ClearTaskSearchButton.Click += OnClearTaskSearchClick;
			TasksScrollViewer.PreviewMouseWheel += OnTasksScrollViewerPreviewMouseWheel;

			// Track headers
			TrackHeadersScrollViewer.DragOver += OnTrackDragOver;
			TrackHeadersScrollViewer.Drop += OnTrackDrop;
			TrackHeadersScrollViewer.DragLeave += OnTrackDragLeave;
			TrackHeadersScrollViewer.PreviewMouseWheel += OnTrackHeadersPreviewMouseWheel;
			TrackHeadersScrollViewer.PreviewMouseLeftButtonDown += OnTrackHeadersScrollViewerPreviewMouseDown;
			TrackHeadersScrollViewer.MouseLeftButtonDown += OnTrackHeadersScrollViewerMouseDown;

			TrackHeightSlider.ValueChanged += OnTrackHeightSliderValueChanged;

			// Tracks area
			TracksScrollViewer.ScrollChanged += OnTracksScrollChanged;
			TracksScrollViewer.SizeChanged += OnTracksScrollViewerSizeChanged;
			TracksScrollViewer.PreviewMouseWheel += OnTracksPreviewMouseWheel;
			TracksScrollViewer.PreviewMouseDown += OnTracksPreviewMouseDown;
			TracksScrollViewer.PreviewMouseMove += OnTracksPreviewMouseMove;
			TracksScrollViewer.PreviewMouseUp += OnTracksPreviewMouseUp;
			// PreviewMouseDoubleClick comes from Control and fires on the second click, after the
			// PreviewMouseDown for that click.
			TracksScrollViewer.PreviewMouseDoubleClick += OnTracksScrollViewerDoubleClick;
			TracksScrollViewer.DragOver += OnTrackDragOver;
			TracksScrollViewer.Drop += OnTrackDrop;
			TracksScrollViewer.DragLeave += OnTrackDragLeave;

			TracksContentGrid.DragOver += OnTrackDragOver;
			TracksContentGrid.Drop += OnTrackDrop;
			TracksContentGrid.DragLeave += OnTrackDragLeave;

			// Timeline canvas container
			TimelineRootGrid.Drop += OnTrackDrop;
			TimelineRootGrid.DragOver += OnTrackDragOver;
			TimelineRootGrid.DragLeave += OnTrackDragLeave;
			TimelineRootGrid.MouseDown += OnTimelineCanvasMouseDown;
			TimelineRootGrid.MouseMove += OnTimelineCanvasMouseMove;
			TimelineRootGrid.MouseUp += OnTimelineCanvasMouseUp;
			TimelineRootGrid.MouseRightButtonUp += OnTimelineCanvasRightClick;
			TimelineRootGrid.PreviewMouseUp += OnTimelineContainerPreviewMouseUp;
			// LostMouseCapture fires whenever the grid loses capture, including when something
			// else takes it, not only on mouse release.
			TimelineRootGrid.LostMouseCapture += OnTimelineCanvasLostMouseCapture;

			// Overlay canvases
			MultiClipGhostsCanvas.DragOver += OnTrackDragOver;
			MultiClipGhostsCanvas.Drop += OnTrackDrop;
			MultiClipGhostsCanvas.DragLeave += OnTrackDragLeave;

			GuidesCanvas.DragOver += OnTrackDragOver;
			GuidesCanvas.Drop += OnTrackDrop;
			GuidesCanvas.DragLeave += OnTrackDragLeave;

			SlipOverlayCanvas.DragOver += OnTrackDragOver;
			SlipOverlayCanvas.Drop += OnTrackDrop;
			SlipOverlayCanvas.DragLeave += OnTrackDragLeave;
		}
	}
}
