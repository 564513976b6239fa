using System;
using System.Windows;
using System.Windows.Controls;

namespace WelvoVan.Views
{
	public partial class TimelineView : UserControl
	{
		/// <summary>
		/// Wired here rather than in the constructor because the named parts exist once
		/// InitializeComponent has run; each handler is added once per initialization, so running
		/// this twice would fire every handler twice.
		/// </summary>
		protected override void OnInitialized(EventArgs e)
		{
			base.OnInitialized(e);

			KeyDown += OnTimelineKeyDown;
			PreviewMouseDown += OnTimelinePreviewMouseDown;

			// Task search box and task list
			TaskSearchTextBox.TextChanged += OnTaskSearchTextChanged;
			TaskSearchTextBox.KeyDown += OnTaskSearchKeyDown;
			ClearTaskSearchButton.Click += OnClearTaskSearchClick;
			TasksScrollViewer.PreviewMouseWheel += OnTasksScrollViewerPreviewMouseWheel;

			// Track headers
			ebr.DragOver += OnTrackDragOver;
			ebr.Drop += OnTrackDrop;
			ebr.DragLeave += OnTrackDragLeave;
			ebr.PreviewMouseWheel += OnTrackHeadersPreviewMouseWheel;
			// The Preview and bubbling left-button handlers both fire for one click, the Preview
			// one first.
			ebr.PreviewMouseLeftButtonDown += OnTrackHeadersScrollViewerPreviewMouseDown;
			ebr.MouseLeftButtonDown += OnTrackHeadersScrollViewerMouseDown;

			TrackHeightSlider.ValueChanged += OnTrackHeightSliderValueChanged;

			// Tracks area
			ebv.ScrollChanged += OnTracksScrollChanged;
			ebv.SizeChanged += OnTracksScrollViewerSizeChanged;
			ebv.PreviewMouseWheel += OnTracksPreviewMouseWheel;
			ebv.PreviewMouseDown += OnTracksPreviewMouseDown;
			ebv.PreviewMouseMove += OnTracksPreviewMouseMove;
			ebv.PreviewMouseUp += OnTracksPreviewMouseUp;
			ebv.PreviewMouseDoubleClick += OnTracksScrollViewerDoubleClick;
			// The same three drag handlers go on every surface a dragged clip can pass over, so a
			// drop is handled whichever nested element is under the pointer.
			ebv.DragOver += OnTrackDragOver;
			ebv.Drop += OnTrackDrop;
			ebv.DragLeave += OnTrackDragLeave;

			ebw.DragOver += OnTrackDragOver;
			ebw.Drop += OnTrackDrop;
			ebw.DragLeave += OnTrackDragLeave;

			// Timeline canvas container
			ebz.Drop += OnTrackDrop;
			ebz.DragOver += OnTrackDragOver;
			ebz.DragLeave += OnTrackDragLeave;
			ebz.MouseDown += OnTimelineCanvasMouseDown;
			ebz.MouseMove += OnTimelineCanvasMouseMove;
			ebz.MouseUp += OnTimelineCanvasMouseUp;
			ebz.MouseRightButtonUp += OnTimelineCanvasRightClick;
			ebz.PreviewMouseUp += OnTimelineContainerPreviewMouseUp;
			// Resets drag state when capture is lost without a MouseUp.
			ebz.LostMouseCapture += OnTimelineCanvasLostMouseCapture;

			// Overlay canvases
			ecd.DragOver += OnTrackDragOver;
			ecd.Drop += OnTrackDrop;
			ecd.DragLeave += OnTrackDragLeave;

			eci.DragOver += OnTrackDragOver;
			eci.Drop += OnTrackDrop;
			eci.DragLeave += OnTrackDragLeave;

			eco.DragOver += OnTrackDragOver;
			eco.Drop += OnTrackDrop;
			eco.DragLeave += OnTrackDragLeave;
		}
	}
}
