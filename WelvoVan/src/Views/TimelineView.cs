/*
 * Handles drag-and-drop on the timeline tracks: live track reordering, a preview of where dragged
 * media will land, and the final drop that adds, inserts or replaces clips. During a drag,
 * OnTrackDragOver works out a snapped start time and stores it in _mediaDropSnappedTime;
 * OnTrackDrop uses that value and then clears it, while OnTrackDragLeave throws it away. Both the
 * drag-over and the drop find the track under the pointer by adding up track heights from the top.
 * A Y below 14 px means a new track above, and a Y at or past the total height minus 2 means a new
 * track below. Extra ghost rectangles come from one shared pool in _multiClipGhosts, used both for
 * multi-item media previews and for multi-clip move previews.
 */
using System.Linq;

namespace WelvoVan.Views;

public partial class TimelineView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
	/// <summary>
	/// Runs on every drag-over event. A track payload reorders tracks while the drag is still
	/// going, because MoveTrackInternal is called on each DragOver over a different track, not on
	/// the drop. Any other payload goes to the media-preview path further down.
	/// </summary>
	private void OnTrackDragOver(object sender, System.Windows.DragEventArgs e)
	{
		if (e.Data.GetDataPresent(WelvoVan.Services.DragDropService.TimelineTrackFormat))
		{
			WelvoVan.ViewModels.TimelineViewModel vm = this.DataContext as WelvoVan.ViewModels.TimelineViewModel;
			if (vm != null)
			{
				WelvoVan.Models.TimelineLayer draggedTrack = e.Data.GetData(WelvoVan.Services.DragDropService.TimelineTrackFormat) as WelvoVan.Models.TimelineLayer;
				if (draggedTrack != null)
				{
					e.Effects = System.Windows.DragDropEffects.Move;
					WelvoVan.Models.TimelineLayer dragTargetTrack = null;
					// The hovered track comes from the sender's DataContext, or else from an int
					// Tag used as an index into vm.Tracks when it is in range.
					if ((sender as System.Windows.FrameworkElement) != null && (sender as System.Windows.FrameworkElement).DataContext is WelvoVan.Models.TimelineLayer t)
						dragTargetTrack = t;
					else if ((sender as System.Windows.FrameworkElement) != null && (sender as System.Windows.FrameworkElement).Tag is int tag && tag >= 0 && tag < vm.Tracks.Count)
						dragTargetTrack = vm.Tracks[tag];
					// Hovering over the dragged track itself, or an index of -1 from IndexOf,
					// leaves the order unchanged.
					if (dragTargetTrack != null && dragTargetTrack != draggedTrack)
					{
						int fromIndex = vm.Tracks.IndexOf(draggedTrack);
						int toIndex = vm.Tracks.IndexOf(dragTargetTrack);
						if (fromIndex >= 0 && toIndex >= 0 && fromIndex != toIndex)
							vm.MoveTrackInternal(fromIndex, toIndex);
					}
					// Returning here keeps a track drag out of the media-preview logic. If the
					// view model or the track data is missing, control falls through to the media
					// checks instead.
					e.Handled = true;
					return;
				}
			}
		}

		// Only a single pool item, a pool item list or Explorer files are accepted. For anything
		// else the single-clip ghosts, guides, stored time and track highlights are cleared, and
		// the effect is None.
		if (!e.Data.GetDataPresent(WelvoVan.Services.DragDropService.MediaPoolItemFormat) && 
			!e.Data.GetDataPresent(WelvoVan.Services.DragDropService.MediaPoolItemsFormat) && 
			!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
		{
			HideDragStartGuide();
			_mediaDropSnappedTime = null;
			this.MediaDropGhost.Visibility = System.Windows.Visibility.Hidden;
			this.InsertAboveGuide.Visibility = System.Windows.Visibility.Hidden;
			this.PlaceholderLayerGhost.Visibility = System.Windows.Visibility.Hidden;
			this.DropTargetGhost.Visibility = System.Windows.Visibility.Hidden;
			if (this.DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
			{
				foreach (var track in vm.Tracks)
					track.IsDragTarget = false;
			}
			e.Effects = System.Windows.DragDropEffects.None;
		}
		else
		{
			e.Effects = System.Windows.DragDropEffects.Copy;
			if (this.DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
			{
				System.Windows.Point dropPoint = e.GetPosition(this.TimelineRootGrid);
				// The ghost length defaults to 5 seconds. A positive duration on the single item
				// wins; if there is none, a positive duration on the first listed item is used.
				System.TimeSpan duration = System.TimeSpan.FromSeconds(5);
				bool durationFound = false;
				if (e.Data.GetDataPresent(WelvoVan.Services.DragDropService.MediaPoolItemFormat))
				{
					var item = e.Data.GetData(WelvoVan.Services.DragDropService.MediaPoolItemFormat) as WelvoVan.Models.MediaItem;
					if (item != null)
					{
						if (item.Duration > System.TimeSpan.Zero)
						{
							duration = item.Duration;
							durationFound = true;
						}
					}
				}
				if (!durationFound && e.Data.GetDataPresent(WelvoVan.Services.DragDropService.MediaPoolItemsFormat))
				{
					var items = e.Data.GetData(WelvoVan.Services.DragDropService.MediaPoolItemsFormat) as System.Collections.Generic.IEnumerable<WelvoVan.Models.MediaItem>;
					if (items != null)
					{
						var firstList = System.Linq.Enumerable.FirstOrDefault(items);
						if (firstList != null && firstList.Duration > System.TimeSpan.Zero)
						{
							duration = firstList.Duration;
						}
					}
				}

				// A non-positive PixelsPerSecond falls back to 50 so the division stays valid.
				// Example: X = 250 at 50 px/s gives 5 s, and a negative X is clamped to 0 s.
				double pps = vm.PixelsPerSecond > 0 ? vm.PixelsPerSecond : 50.0;
				System.TimeSpan dropTime = System.TimeSpan.FromSeconds(System.Math.Max(0, dropPoint.X / pps));
				
				System.TimeSpan snappedStartTime;
				if (vm.SnapToGrid)
				{
					// SnapClipStartTime gets a throwaway clip that carries only the dragged
					// duration, together with the raw pointer time.
					snappedStartTime = vm.SnapClipStartTime(new WelvoVan.Models.TimelineClip { Duration = duration }, dropTime, null, 10.0);
				}
				else
				{
					snappedStartTime = dropTime;
				}
				if (snappedStartTime < System.TimeSpan.Zero) snappedStartTime = System.TimeSpan.Zero;

				// The width has a 20 px floor so short media stays visible. Example: 0.2 s at 50
				// px/s is 10 px, which is raised to 20.
				double guideX = snappedStartTime.TotalSeconds * pps;
				double guideWidth = System.Math.Max(20, duration.TotalSeconds * pps);

				// Stored so that OnTrackDrop places the clip where the ghost was shown, not at the
				// raw pointer X.
				_mediaDropSnappedTime = snappedStartTime;

                // Collect dragged items to draw multi-clip ghosts
                System.Collections.Generic.List<WelvoVan.Models.MediaItem> droppedItems = null;
                if (e.Data.GetDataPresent(WelvoVan.Services.DragDropService.MediaPoolItemsFormat))
                {
                    var itemsData = e.Data.GetData(WelvoVan.Services.DragDropService.MediaPoolItemsFormat) as System.Collections.Generic.IEnumerable<WelvoVan.Models.MediaItem>;
                    if (itemsData != null)
                    {
                        droppedItems = itemsData.ToList();
                    }
                }

				// With no tracks, the preview shows a placeholder row across the whole canvas,
				// because the drop will create the first track.
				if (vm.Tracks.Count == 0)
				{
					// Ghost fills the whole canvas width and the default layer height when the project has no tracks
					double defaultH = vm.DefaultLayerHeight > 0 ? vm.DefaultLayerHeight : 36;
					// The width is the larger of TimelineWidth and the scroll viewer's width, and
					// the viewer counts as 2000 px before it has been measured.
					double canvasW = System.Math.Max(vm.TimelineWidth, this.TracksScrollViewer.ActualWidth > 0 ? this.TracksScrollViewer.ActualWidth : 2000);

					System.Windows.Controls.Canvas.SetLeft(this.PlaceholderLayerGhost, 0);
					System.Windows.Controls.Canvas.SetTop(this.PlaceholderLayerGhost, 0);
					this.PlaceholderLayerGhost.Width = canvasW;
					this.PlaceholderLayerGhost.Height = defaultH;
					this.PlaceholderLayerText.Text = WelvoVan.Localization.AppResources.Strings.TimelinePlaceClipsHere;
					this.PlaceholderLayerGhost.Visibility = System.Windows.Visibility.Visible;

					// Show the start-track ghost for the empty area -- y=0, height=defaultH
					this.DropTargetGhost.Height = defaultH;
					this.DropTargetGhost.Visibility = System.Windows.Visibility.Visible;

					System.Windows.Controls.Canvas.SetLeft(this.MediaDropGhost, guideX);
					System.Windows.Controls.Canvas.SetTop(this.MediaDropGhost, 2);
					this.MediaDropGhost.Width = guideWidth;
					// The ghost is inset 2 px at the top and at the bottom inside the row, with a
					// 20 px minimum height.
					this.MediaDropGhost.Height = System.Math.Max(20, defaultH - 4);
					this.MediaDropGhost.Visibility = System.Windows.Visibility.Visible;
					this.InsertAboveGuide.Visibility = System.Windows.Visibility.Hidden;

					// Draw multi-clip ghosts for empty project
					if (droppedItems != null && droppedItems.Count > 1)
					{
						// MediaDropGhost shows the first item. The remaining items are chained
						// after it, starting at the end of that first duration.
						DrawAdditionalMediaGhosts(droppedItems, pps, snappedStartTime, duration.TotalSeconds, 2, System.Math.Max(20, defaultH - 4));
					}
					
					UpdateDragStartGuide(snappedStartTime, guideX, 2);
				}
				else
				{
					this.DropTargetGhost.Visibility = System.Windows.Visibility.Hidden;
					this.PlaceholderLayerGhost.Visibility = System.Windows.Visibility.Hidden;

					// The total height of the track stack is needed for the insert-below zone.
					double totalH = 0;
					for (int ti = 0; ti < vm.Tracks.Count; ti++)
						totalH += vm.Tracks[ti].Height;

					// Example with tracks 40 px and 60 px high (total 100): Y = 10 is
					// insert-above, Y = 20 is track 0, Y = 50 is track 1, and Y = 98 is
					// insert-below.
					bool dragAbove = dropPoint.Y < 14;
					bool dragBelow = !dragAbove && dropPoint.Y >= totalH - 2;
					int targetIdx = -1;

					// targetIdx stays -1 if no track's vertical band contains the pointer.
					if (!dragAbove && !dragBelow)
					{
						double yAccum = 0;
						for (int ti = 0; ti < vm.Tracks.Count; ti++)
						{
							double trackBottom = yAccum + vm.Tracks[ti].Height;
							if (dropPoint.Y >= yAccum && dropPoint.Y < trackBottom)
							{
								targetIdx = ti;
								break;
							}
							yAccum += vm.Tracks[ti].Height;
						}
					}

					// Highlight the target track
					foreach (var track in vm.Tracks)
						track.IsDragTarget = false;
					if (targetIdx >= 0 && targetIdx < vm.Tracks.Count)
						vm.Tracks[targetIdx].IsDragTarget = true;

					double guideTop = 2;
					// The insert-above case shows a thin InsertAboveGuide at the top instead of
					// the clip ghost.
					if (dragAbove)
					{
						guideTop = 1;
						System.Windows.Controls.Canvas.SetLeft(this.InsertAboveGuide, guideX);
						System.Windows.Controls.Canvas.SetTop(this.InsertAboveGuide, 1);
						this.InsertAboveGuide.Width = guideWidth;
						this.InsertAboveGuide.Visibility = System.Windows.Visibility.Visible;
						this.MediaDropGhost.Visibility = System.Windows.Visibility.Hidden;
					}
					else
					{
						// y = 0 and h = 36 are used when neither the below zone nor a track
						// matched. In the below zone the ghost sits 2 px under the last track at a
						// fixed 36 px, previewing a new row.
						double y = 0;
						double h = 36;
						if (dragBelow)
						{
							y = totalH + 2;
							h = 36;
						}
						else if (targetIdx >= 0 && targetIdx < vm.Tracks.Count)
						{
							// The target track's top is the sum of the heights above it, with the
							// same 2 px inset used in the empty-project case.
							double trackTop = 0;
							for (int ri = 0; ri < targetIdx; ri++)
								trackTop += vm.Tracks[ri].Height;
							y = trackTop + 2;
							h = System.Math.Max(20, vm.Tracks[targetIdx].Height - 4);
						}
						
						guideTop = y;

						System.Windows.Controls.Canvas.SetLeft(this.MediaDropGhost, guideX);
						System.Windows.Controls.Canvas.SetTop(this.MediaDropGhost, y);
						this.MediaDropGhost.Width = guideWidth;
						this.MediaDropGhost.Height = h;
						this.MediaDropGhost.Visibility = System.Windows.Visibility.Visible;
						this.InsertAboveGuide.Visibility = System.Windows.Visibility.Hidden;

						// Draw ghosts for additional clips in multi-drag
						if (droppedItems != null && droppedItems.Count > 1)
						{
							DrawAdditionalMediaGhosts(droppedItems, pps, snappedStartTime, duration.TotalSeconds, y, h);
						}
					}

					// Update start-drag-guide to the snapped start edge and track top
					UpdateDragStartGuide(snappedStartTime, guideX, guideTop);
				}
			}
		}
		e.Handled = true;
	}

	/// <summary>
	/// Clears every preview element, including pooled ghosts, and the stored time. A drop that
	/// follows without a new DragOver therefore falls back to the raw X position.
	/// </summary>
	private void OnTrackDragLeave(object sender, System.Windows.DragEventArgs e)
	{
		HideDragStartGuide();
		_mediaDropSnappedTime = null;
		this.MediaDropGhost.Visibility = System.Windows.Visibility.Hidden;
		this.InsertAboveGuide.Visibility = System.Windows.Visibility.Hidden;
		this.PlaceholderLayerGhost.Visibility = System.Windows.Visibility.Hidden;
		this.DropTargetGhost.Visibility = System.Windows.Visibility.Hidden;
		HideMultiClipGhosts();
		if (this.DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
		{
			foreach (var track in vm.Tracks)
				track.IsDragTarget = false;
		}
	}

	/// <summary>
	/// Updates the full-height trim guide and the time pill to mark the edge
	/// during a trim operation.
	/// </summary>
	private void UpdateTrimGuide(System.TimeSpan edgeTime, double edgeX)
	{
		// Without a TimelineViewModel there is no track or fps data, so nothing is drawn.
		var vm = this.DataContext as WelvoVan.ViewModels.TimelineViewModel;
		if (vm == null) return;

		double totalTrackHeight = 0;
		foreach (var track in vm.Tracks)
			totalTrackHeight += track.Height;
		// Example: with tracks totalling 300 px and a root grid 500 px high, the guide is max(500,
		// 400) + 28 = 528 px. An unmeasured grid counts as 600 px.
		double timelineH = System.Math.Max(
			this.TimelineRootGrid.ActualHeight > 0 ? this.TimelineRootGrid.ActualHeight : 600,
			totalTrackHeight + 100) + 28;

		// 1. Full-height guide:
		System.Windows.Controls.Canvas.SetLeft(this.SnapStartGuide, edgeX);
		System.Windows.Controls.Canvas.SetTop(this.SnapStartGuide, 0);
		this.SnapStartGuide.Height = timelineH;
		this.SnapStartGuide.Opacity = 0.40;
		this.SnapStartGuide.Visibility = System.Windows.Visibility.Visible;

		// 2: Time pill just right of the edge
		System.Windows.Controls.Canvas.SetLeft(this.SnapStartGuideAdorner, System.Math.Max(0, edgeX + 2));
		System.Windows.Controls.Canvas.SetTop(this.SnapStartGuideAdorner, 3);
		this.SnapStartGuideAdorner.Opacity = 1.0;
		this.SnapStartGuideText.Text = WelvoVan.Models.Timecode.FromTimeSpan(edgeTime, vm.ProjectFps);
		this.SnapStartGuideAdorner.Visibility = System.Windows.Visibility.Visible;
	}

	/// <summary>
	/// Hides both the guide line and its time pill. The drag-start guide and the trim guide share
	/// these elements.
	/// </summary>
	private void HideDragStartGuide()
	{
		this.SnapStartGuide.Visibility = System.Windows.Visibility.Hidden;
		this.SnapStartGuideAdorner.Visibility = System.Windows.Visibility.Hidden;
	}

	/// <summary>
	/// Previews a move of several clips. The anchor clip (_draggedClip) goes to the snapped time.
	/// Every other clip shifts by effectiveDelta from its original start and is clamped at 0.
	/// Example: a clip at 3 s with a delta of +2 s goes to 5 s, which is X = 250 at 50 px/s.
	/// </summary>
	private void UpdateMultiClipGhosts(WelvoVan.ViewModels.TimelineViewModel vm, System.TimeSpan snappedStartTime, System.TimeSpan effectiveDelta, int targetTrackIndex, bool dragAbove, bool dragBelow, double totalTrackHeight)
	{
		// Single-clip moves use the main ghost only, and _draggedClip is the anchor clip, so without one
		// there is nothing to project.
		if (_multiClipMoveTargets.Count <= 1 || this._draggedClip == null)
		{
			HideMultiClipGhosts();
			return;
		}

		double pps = vm.PixelsPerSecond > 0 ? vm.PixelsPerSecond : 50.0;
		// The offset is the number of tracks the anchor has moved since the drag began.
		int trackIndexOffset = targetTrackIndex - this._dragStartTrackIndex;

		int visibleIdx = 0;
		foreach (var (clip, originalStart, originalTrackIndex) in _multiClipMoveTargets)
		{
			System.TimeSpan projectedStart = (clip == this._draggedClip) ? snappedStartTime : originalStart + effectiveDelta;
			if (projectedStart < System.TimeSpan.Zero) projectedStart = System.TimeSpan.Zero;
			double projectedX = projectedStart.TotalSeconds * pps;
			// The width has a 6 px floor so very short clips still show.
			double projectedWidth = System.Math.Max(6, clip.Duration.TotalSeconds * pps);

			double projectedTop;
			double projectedHeight;

			// In the above and below zones every ghost collapses onto the single new-row position,
			// 36 px high, at the top or under the stack.
			if (dragAbove)
			{
				projectedTop = 1;
				projectedHeight = 36;
			}
			else if (dragBelow)
			{
				projectedTop = totalTrackHeight + 2;
				projectedHeight = 36;
			}
			else
			{
				// Each clip keeps its track offset from the anchor track _dragStartTrackIndex, clamped into the
				// existing tracks. Moving the anchor from track 1 to track 3 sends a clip on track
				// 2 to track 4, or to the last track if fewer exist.
				int targetIdx = System.Math.Clamp(originalTrackIndex + trackIndexOffset, 0, vm.Tracks.Count - 1);
				double trackTop = 0;
				for (int ri = 0; ri < targetIdx; ri++)
					trackTop += vm.Tracks[ri].Height;
				projectedTop = trackTop + 2;
				projectedHeight = System.Math.Max(20, vm.Tracks[targetIdx].Height - 4);
			}

			// visibleIdx counts the pooled ghosts used in this pass, and the loop after this one
			// hides the rest.
			var ghost = GetMultiClipGhost(visibleIdx++);
			System.Windows.Controls.Canvas.SetLeft(ghost, projectedX);
			System.Windows.Controls.Canvas.SetTop(ghost, projectedTop);
			ghost.Width = projectedWidth;
			ghost.Height = projectedHeight;
			ghost.Visibility = System.Windows.Visibility.Visible;
		}

		for (int i = visibleIdx; i < _multiClipGhosts.Count; i++)
			_multiClipGhosts[i].Visibility = System.Windows.Visibility.Hidden;
	}

	/// <summary>
	/// Grows the pool until the requested index exists, then returns that border. New borders are
	/// added hidden to MultiClipGhostsCanvas and are not hit-testable, so they don't catch the drag
	/// events. Borders are reused between drags and not removed.
	/// </summary>
	private System.Windows.Controls.Border GetMultiClipGhost(int index)
	{
		while (_multiClipGhosts.Count <= index)
		{
			var ghost = new System.Windows.Controls.Border
			{
				BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(153, 0, 163, 255)),
				BorderThickness = new System.Windows.Thickness(1.5),
				Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(34, 255, 255, 255)),
				CornerRadius = new System.Windows.CornerRadius(2),
				IsHitTestVisible = false,
				Visibility = System.Windows.Visibility.Hidden
			};
			this._multiClipGhosts.Add(ghost);
			this.MultiClipGhostsCanvas.Children.Add(ghost);
		}
		return this._multiClipGhosts[index];
	}

	/// <summary>
	/// Lays out the items from index 1 onward end to end after the first item. An item without a
	/// positive duration counts as 5 s. Example: start 4 s, first duration 3 s, then items of 2 s
	/// and 0 s at 50 px/s give ghosts at X = 350 (100 px wide) and X = 450 (250 px wide).
	/// </summary>
	private void DrawAdditionalMediaGhosts(System.Collections.Generic.List<WelvoVan.Models.MediaItem> items, double pps, System.TimeSpan startTime, double firstDuration, double top, double height)
	{
		double currentStartSec = startTime.TotalSeconds + firstDuration;
		int visibleIdx = 0;
		for (int i = 1; i < items.Count; i++)
		{
			double dur = items[i].Duration > System.TimeSpan.Zero ? items[i].Duration.TotalSeconds : 5;
			var ghost = GetMultiClipGhost(visibleIdx++);
			System.Windows.Controls.Canvas.SetLeft(ghost, currentStartSec * pps);
			System.Windows.Controls.Canvas.SetTop(ghost, top);
			ghost.Width = System.Math.Max(6, dur * pps);
			ghost.Height = height;
			ghost.Visibility = System.Windows.Visibility.Visible;
			currentStartSec += dur;
		}
		// Pool slots left over from an earlier, larger preview are hidden.
		for (int i = visibleIdx; i < _multiClipGhosts.Count; i++)
			_multiClipGhosts[i].Visibility = System.Windows.Visibility.Hidden;
	}

	private void HideMultiClipGhosts()
	{
		foreach (var ghost in _multiClipGhosts)
			ghost.Visibility = System.Windows.Visibility.Hidden;
	}

	/// <summary>
	/// Commits a drop. It picks the target track with the same zones as the preview, creating a
	/// track for an empty project or for the above and below zones. It then either replaces a clip
	/// (Alt held) or adds clips at the stored snapped time. In the middle zone the target defaults
	/// to the last track if no band matches.
	/// </summary>
	private void OnTrackDrop(object sender, System.Windows.DragEventArgs e)
	{
		// Clear start drag guide on drop
		this.HideDragStartGuide();
		this.MediaDropGhost.Visibility = System.Windows.Visibility.Hidden;
		this.InsertAboveGuide.Visibility = System.Windows.Visibility.Hidden;
		this.PlaceholderLayerGhost.Visibility = System.Windows.Visibility.Hidden;
		this.DropTargetGhost.Visibility = System.Windows.Visibility.Hidden;
		this.HideMultiClipGhosts();

		if (!(this.DataContext is WelvoVan.ViewModels.TimelineViewModel vm))
			return;

		var dropPoint = e.GetPosition(this.TimelineRootGrid);
		int targetTrackIndex;

		// Determine target track based on drop Y position
		if (vm.Tracks.Count == 0)
		{
			// An empty project gets its first track, so index 0 is valid for the add calls below.
			vm.AddTrackToBottom();
			targetTrackIndex = 0;
		}
		else
		{
			double totalH = 0;
			for (int ti = 0; ti < vm.Tracks.Count; ti++)
				totalH += vm.Tracks[ti].Height;

			bool dropAbove = dropPoint.Y < 14;
			bool dropBelow = !dropAbove && dropPoint.Y >= totalH - 2;

			if (dropAbove)
			{
				// In the insert-above zone, AddTrack(0) is called and the drop targets index 0.
				vm.AddTrack(0);
				targetTrackIndex = 0;
			}
			else if (dropBelow)
			{
				vm.AddTrackToBottom();
				// After AddTrackToBottom the target is the last index, read again after the add.
				targetTrackIndex = vm.Tracks.Count - 1;
			}
			else
			{
				// Find which track is under the drop
				double yAccum = 0;
				int foundIdx = vm.Tracks.Count - 1;
				for (int ti = 0; ti < vm.Tracks.Count; ti++)
				{
					double trackBottom = yAccum + vm.Tracks[ti].Height;
					if (dropPoint.Y >= yAccum && dropPoint.Y < trackBottom)
					{
						foundIdx = ti;
						break;
					}
					yAccum += vm.Tracks[ti].Height;
				}
				targetTrackIndex = foundIdx;
			}
		}

		// Use the stored drop time if we have it, else fall back to raw X position
		System.TimeSpan dropTime = this._mediaDropSnappedTime ?? System.TimeSpan.FromSeconds(
			System.Math.Max(0, dropPoint.X / vm.PixelsPerSecond));
		// Clear after consuming
		this._mediaDropSnappedTime = null;

		// Also reset target highlight
		if (this.DataContext is WelvoVan.ViewModels.TimelineViewModel viewModel)
		{
			foreach (var track in viewModel.Tracks)
				track.IsDragTarget = false;
		}

		// Check for replace modifier (Alt)
		bool isReplace = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Alt) == System.Windows.Input.ModifierKeys.Alt;
		// Used only to find the Alt-replace target, which may lie on another track; added clips
		// land on the track under the pointer.
		int resolvedTrackIndex = ResolveTrackIndex();
		WelvoVan.Models.TimelineClip replaceTarget = null;

		if (isReplace && resolvedTrackIndex >= 0 && resolvedTrackIndex < vm.Tracks.Count)
		{
			// The first clip on the resolved track that IsReplaceCandidate accepts becomes the one
			// to replace.
			replaceTarget = vm.Tracks[resolvedTrackIndex].Clips.FirstOrDefault(c => IsReplaceCandidate(c));
		}

		// Only one payload kind is tried, in this order: single item, list (first item only), or
		// files (first path, which must exist and not be flagged by IsUnsupportedFile). If that
		// check or a null MainViewModel stops the replace, control falls through to a normal add.
		if (replaceTarget != null)
		{
			// Replace the target clip with the dragged media
			var mainVm = System.Windows.Application.Current?.MainWindow?.DataContext as WelvoVan.ViewModels.MainViewModel;
			if (e.Data.GetDataPresent(WelvoVan.Services.DragDropService.MediaPoolItemFormat))
			{
				var item = e.Data.GetData(WelvoVan.Services.DragDropService.MediaPoolItemFormat) as WelvoVan.Models.MediaItem;
				if (item != null && mainVm != null)
				{
					mainVm.ReplaceClipWithMediaItem(replaceTarget, item);
					e.Handled = true;
					return;
				}
			}
			else if (e.Data.GetDataPresent(WelvoVan.Services.DragDropService.MediaPoolItemsFormat))
			{
				var items = e.Data.GetData(WelvoVan.Services.DragDropService.MediaPoolItemsFormat) as System.Collections.Generic.IEnumerable<WelvoVan.Models.MediaItem>;
				if (items != null)
				{
					var first = System.Linq.Enumerable.FirstOrDefault(items);
					if (first != null && mainVm != null)
					{
						mainVm.ReplaceClipWithMediaItem(replaceTarget, first);
						e.Handled = true;
						return;
					}
				}
			}
			else if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
			{
				var paths = e.Data.GetData(System.Windows.DataFormats.FileDrop) as string[];
				if (paths != null && paths.Length > 0)
				{
					string path = paths[0];
					if (System.IO.File.Exists(path) && !WelvoVan.Services.UnsupportedCodecService.IsUnsupportedFile(path))
					{
						if (mainVm != null)
						{
							mainVm.ReplaceClipOnlyAsync(replaceTarget, path);
							e.Handled = true;
							return;
						}
					}
				}
			}
		}

		// Handle drop from Media Pool (support both single and multi)
		var draggedItems = MediaPoolView.ActiveDraggedItems ?? (e.Data.GetDataPresent(WelvoVan.Services.DragDropService.MediaPoolItemsFormat)
			? e.Data.GetData(WelvoVan.Services.DragDropService.MediaPoolItemsFormat) as System.Collections.Generic.IEnumerable<WelvoVan.Models.MediaItem>
			: null);
		if (draggedItems != null)
		{
			vm.AddClips(draggedItems, targetTrackIndex, dropTime);
			e.Handled = true;
			return;
		}
		if (e.Data.GetDataPresent(WelvoVan.Services.DragDropService.MediaPoolItemFormat))
		{
			var draggedItem = e.Data.GetData(WelvoVan.Services.DragDropService.MediaPoolItemFormat) as WelvoVan.Models.MediaItem;
			if (draggedItem != null)
			{
				// A single pool item is added through AddClip at the track and time worked out
				// above.
				vm.AddClip(draggedItem, targetTrackIndex, dropTime, true);
				e.Handled = true;
			}
		}
		// Handle drop from Windows (Explorer)
		if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
		{
			var filePaths = e.Data.GetData(System.Windows.DataFormats.FileDrop) as string[];
			if (filePaths != null)
			{
				// Move to background thread to avoid blocking UI during drop
				System.Threading.Tasks.Task.Run(async () =>
				{
					// Pre-flight: warn about bad/unsupported files FIRST before adding anything
					var unsupported = WelvoVan.Services.UnsupportedCodecService
						.FilterUnsupported(WelvoVan.Services.UnsupportedCodecService.FilterProblematicPaths(filePaths));
					if (unsupported.Count > 0)
					{
						WelvoVan.Services.UnsupportedCodecService.ShowAppDialog(
							WelvoVan.Services.UnsupportedCodecService.BuildMessage(unsupported));
						// If ALL files are unsupported, stop entirely
						if (unsupported.Count == filePaths.Length)
						{
							return;
						}
					}

					var mediaItems = WelvoVan.Services.FFmpegService.CreateMediaItemsFromFiles(filePaths);

					// Queue and add the clips on the UI dispatcher
					await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
					{
						if (mediaItems.Count > 0)
						{
							WelvoVan.ViewModels.TimelineHistory.Instance.QueueClips(mediaItems);

							vm.AddClips(mediaItems, targetTrackIndex, dropTime);
						}
					});
				});
				// The drop is marked handled right away; the clips appear later, once the
				// background work finishes.
				e.Handled = true;
				return;
			}
		}

		// Finds the track for an Alt-replace in three steps. First, a clip on the target track
		// whose half-open range contains dropTime. Second, a clip on that track within a ±100 ms
		// tolerance. Third, the first other track from the top with a clip within that tolerance.
		// If none of these match, it returns targetTrackIndex. Example: with dropTime 5.05 s, an
		// empty target track and a clip from 1 to 5 s on track 2, the result is track 2 because
		// 5.05 ≤ 5.1.
		int ResolveTrackIndex()
		{
			if (targetTrackIndex >= 0 && targetTrackIndex < vm.Tracks.Count)
			{
				var targetTrack = vm.Tracks[targetTrackIndex];
				if (targetTrack.Clips.Any(c => dropTime >= c.StartTime && dropTime < (c.StartTime + c.Duration)))
					return targetTrackIndex;

				// Fuzzy search: look for any clip whose range includes the target time within a 0.1 sec tolerance
				var fuzzyClip = targetTrack.Clips.FirstOrDefault(c => dropTime >= (c.StartTime - System.TimeSpan.FromMilliseconds(100)) && dropTime <= (c.StartTime + c.Duration + System.TimeSpan.FromMilliseconds(100)));
				if (fuzzyClip != null)
					return targetTrackIndex;
			}

			// Fallback search
			for (int i = 0; i < vm.Tracks.Count; i++)
			{
				if (i != targetTrackIndex && vm.Tracks[i].Clips.Any(c => dropTime >= (c.StartTime - System.TimeSpan.FromMilliseconds(100)) && dropTime <= (c.StartTime + c.Duration + System.TimeSpan.FromMilliseconds(100))))
					return i;
			}

			return targetTrackIndex;
		}

		// When there is a selection, the drop position is ignored. A clip qualifies if its start
		// or its end is within 0.1 s of some selected clip's, so a selected clip matches itself.
		// Example: a selected clip from 2 to 6 s and a clip from 2.05 to 8 s differ by 0.05 s at
		// the start, so the second clip qualifies. Without a selection, the clip's own IsSelected
		// flag or an inclusive range containing dropTime decides.
		bool IsReplaceCandidate(WelvoVan.Models.TimelineClip c)
		{
			if (vm.SelectedClips != null && vm.SelectedClips.Count > 0)
			{
				foreach (var selClip in vm.SelectedClips)
				{
					double delta = System.Math.Abs(selClip.StartTime.TotalSeconds - c.StartTime.TotalSeconds);
					double rightDelta = System.Math.Abs((selClip.StartTime.TotalSeconds + selClip.Duration.TotalSeconds) - (c.StartTime.TotalSeconds + c.Duration.TotalSeconds));
					if (delta < 0.1 || rightDelta < 0.1)
					{
						return true;
					}
				}
				return false;
			}

			if (c.IsSelected)
				return true;

			return dropTime >= c.StartTime && dropTime <= (c.StartTime + c.Duration);
		}
	}
}
