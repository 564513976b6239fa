/*
 * Turns mouse, keyboard and drag events in the media pool panel into selection changes and calls
 * on the MediaPoolViewModel held in DataContext. The card mouse-down, mouse-move and mouse-up
 * handlers share _dragItem, _dragStartPoint and _pendingClearSelectionTo. A press on a card can
 * therefore become a drag of the whole selected group, or, if released without moving, collapse
 * that group to the single card. The container's preview handlers run a rubber-band selection over
 * SelectionCanvas using _isMarqueeDrag and _marqueeStart, with mouse capture held from press to
 * release. Right-click handlers build fresh context menus in code from local handler functions and
 * static helpers, and the drag-over and drop handlers import external file drops while refusing
 * data that carries this view's own drag marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using WelvoVan.Models;
using WelvoVan.ViewModels;
using WelvoVan.Services;

namespace WelvoVan.Views
{
    public partial class MediaPoolView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Set to the ordered list of dragged items just before DoDragDrop and reset to null after
        /// it returns, so it is non-null only while a drag started here is in progress. Being
        /// static, it can be read without a reference to this view.
        /// </summary>
        public static System.Collections.Generic.List<WelvoVan.Models.MediaItem>? ActiveDraggedItems { get; set; }
        /// <summary>
        /// Pointer position relative to this control, recorded when a card is pressed; the card
        /// mouse-move handler measures the distance from it against the system minimum drag
        /// distances.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// Card under the current press. While non-null and the left button is held, moving far
        /// enough starts a drag. It is cleared on card mouse-up and after a drag finishes, so a new
        /// drag always needs a new press.
        /// </summary>
        private MediaItem? _dragItem;
        /// <summary>
        /// Index into VisibleMediaItems that stays fixed for Shift range selection; -1 means no
        /// anchor. In that case the Shift branch falls back to the selected item's visible index,
        /// or to 0.
        /// </summary>
        private int _selectionAnchorIndex = -1;

        // Tracks a plain-click selection that must become the sole selection if the click does not turn into a drag.
        private MediaItem? _pendingClearSelectionTo;

        /// <summary>
        /// True from a container press that starts a rubber band until the matching preview
        /// mouse-up; the container move handler does nothing while it is false.
        /// </summary>
        private bool _isMarqueeDrag;
        /// <summary>
        /// Fixed corner of the rubber band in SelectionCanvas coordinates, clamped to the canvas
        /// bounds when recorded.
        /// </summary>
        private Point _marqueeStart;

        public MediaPoolView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads the toggle after the click has changed it; a null IsChecked, the indeterminate
        /// state, is passed on as off.
        /// </summary>
        private void OnProxyToggleClicked(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton button
                || DataContext is not MediaPoolViewModel viewModel)
            {
                return;
            }

            viewModel.SetCreateProxiesEnabledFromUser(button.IsChecked ?? false);
        }

        private void OnMediaPoolPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Ctrl+wheel resizes the cards instead of scrolling. Without Ctrl, or without a view
            // model, the event stays unhandled and normal scrolling proceeds.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (DataContext is MediaPoolViewModel viewModel)
                {
                    // Only the sign of Delta is used, so every wheel event moves the width by
                    // exactly 16 whatever its size, and a Delta of 0 counts as shrinking. Example:
                    // 312 + 16 = 328, which the clamp limits to 320; 108 - 16 = 92, raised to 100.
                    double zoomStep = e.Delta > 0 ? 16.0 : -16.0;
                    viewModel.CardWidth = Math.Clamp(viewModel.CardWidth + zoomStep, 100.0, 320.0);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Handles mouse down on a media card and starts a potential drag operation.
        /// </summary>
        /// <param name="sender">Media card or child control that initiated the event.</param>
        /// <param name="e">Mouse button information for the pointer event.</param>
        private void OnMediaCardMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Selection is applied on the press itself, so a drag that starts right after already
            // carries the right set of items.
            if (sender is FrameworkElement element && element.DataContext is MediaItem item)
            {
                // Measured against this control, the same coordinate space the card mouse-move
                // handler uses, so the two points can be subtracted directly.
                _dragStartPoint = e.GetPosition(this);
                _dragItem = item;

                if (DataContext is MediaPoolViewModel vm)
                {
                    // Pressing a card focuses the Media Pool; the event is handled below,
                    // so focus is set explicitly here.
                    Focus();
                    Keyboard.Focus(this);
                    vm.NotifyPanelFocusRequested();

                    bool isCtrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
                    bool isShift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                    // IndexOf gives -1 if the item is not in the visible list.
                    int clickIndex = vm.VisibleMediaItems.IndexOf(item);

                    // Shift branch: selects every visible item between the anchor and the clicked
                    // index, in either direction. Example: anchor 5 and a click on index 2 select
                    // indices 2 through 5.
                    if (isShift)
                    {
                        // Range select from the anchor; Ctrl+Shift keeps the existing selection.
                        int anchor = _selectionAnchorIndex >= 0 && _selectionAnchorIndex < vm.VisibleMediaItems.Count
                            ? _selectionAnchorIndex
                            : (vm.SelectedMediaItem != null ? vm.VisibleMediaItems.IndexOf(vm.SelectedMediaItem) : 0);
                        // The fallback IndexOf returns -1 when the selected item is filtered out
                        // of the visible list, so the range then starts from the first visible
                        // item.
                        if (anchor < 0)
                        {
                            anchor = 0;
                        }

                        // A range click never leaves a pending collapse, so the following mouse-up
                        // keeps the whole range.
                        _pendingClearSelectionTo = null;

                        int start = Math.Min(anchor, clickIndex);
                        int end = Math.Max(anchor, clickIndex);

                        // Clearing walks MediaItems rather than VisibleMediaItems, so items hidden
                        // by the current view are deselected as well. The range loop below marks
                        // only visible items.
                        if (!isCtrl)
                        {
                            foreach (var media in vm.MediaItems)
                            {
                                media.IsSelected = false;
                            }
                        }

                        for (int i = start; i <= end; i++)
                        {
                            vm.VisibleMediaItems[i].IsSelected = true;
                        }

                        // The anchor is not moved here, so successive Shift clicks keep pivoting
                        // around the same anchor.
                        vm.SelectedMediaItem = item;
                    }
                    else if (isCtrl)
                    {
                        // Ctrl toggles only the clicked card. When that leaves it unselected, the
                        // primary selection moves to the first still-selected visible item, or to
                        // null if none remain.
                        item.IsSelected = !item.IsSelected;
                        if (item.IsSelected)
                        {
                            vm.SelectedMediaItem = item;
                        }
                        else
                        {
                            vm.SelectedMediaItem = vm.VisibleMediaItems.FirstOrDefault(m => m.IsSelected);
                        }
                        // A Ctrl click becomes the new anchor for later Shift ranges.
                        _selectionAnchorIndex = clickIndex;
                        _pendingClearSelectionTo = null;
                    }
                    else if (item.IsSelected && vm.VisibleMediaItems.Any(m => m.IsSelected && m != item))
                    {
                        // Keep the bulk selection so a drag can move the whole group; collapse to the
                        // single item on a plain click (MouseUp) if no drag happens.
                        vm.SelectedMediaItem = item;
                        _selectionAnchorIndex = clickIndex;
                        // Recorded so that OnMediaCardMouseUp, seeing the same item with no
                        // modifiers held, can reduce the selection to this card.
                        // OnMediaCardMouseMove clears it once a drag starts.
                        _pendingClearSelectionTo = item;
                    }
                    else
                    {
                        // Plain click on an unselected card, or on the only selected card: that
                        // card becomes the sole selection across all items, hidden ones included.
                        foreach (var media in vm.MediaItems)
                        {
                            media.IsSelected = (media == item);
                        }
                        vm.SelectedMediaItem = item;
                        _selectionAnchorIndex = clickIndex;
                        _pendingClearSelectionTo = null;
                    }

                    // Called once, after whichever branch ran.
                    vm.NotifyPoolSelectionChanged();
                }

                // On a double click the second press has already gone through the selection logic
                // above, so the command runs on a card that is now selected.
                if (e.ClickCount == 2)
                {
                    if (DataContext is MediaPoolViewModel vm2)
                    {
                        vm2.DoubleClickCommand.Execute(item);
                    }
                }

                // Marking the press handled stops it from bubbling further up the tree.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Completes a click selection after mouse up when no drag operation started.
        /// </summary>
        /// <param name="sender">Media card or child control that received the mouse up event.</param>
        /// <param name="e">Mouse button information for the pointer event.</param>
        private void OnMediaCardMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Finishes the deferred case from OnMediaCardMouseDown, where pressing a card inside a
            // multi-selection kept the group in case a drag followed.
            if (sender is FrameworkElement element && element.DataContext is MediaItem item)
            {
                if (DataContext is MediaPoolViewModel vm)
                {
                    bool isCtrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
                    bool isShift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

                    // Collapses only on a release with no modifiers over the same card that set
                    // the pending value. A drag start nulls that value first, so releasing after a
                    // drag never collapses the group.
                    if (!isCtrl && !isShift && _pendingClearSelectionTo == item)
                    {
                        foreach (var media in vm.MediaItems)
                        {
                            media.IsSelected = (media == item);
                        }
                        vm.SelectedMediaItem = item;
                        // The collapsed card becomes the anchor for later Shift ranges.
                        _selectionAnchorIndex = vm.VisibleMediaItems.IndexOf(item);
                        vm.NotifyPoolSelectionChanged();
                    }
                }
            }
            // Both fields are reset on every release, matching or not, so a stale pending collapse
            // or drag item cannot carry over to the next press.
            _pendingClearSelectionTo = null;
            _dragItem = null;
        }

        /// <summary>
        /// Scrubs the hover preview of a video thumbnail along the pointer position.
        /// </summary>
        /// <param name="sender">Thumbnail element that received the mouse move event.</param>
        /// <param name="e">Mouse information for the pointer event.</param>
        private void OnThumbnailMouseMove(object sender, MouseEventArgs e)
        {
            // Scrubbing runs only for video items, and only while the left button is up, so moving
            // with the button down during a drag does not change the preview. The width check
            // prevents division by zero before layout.
            if (sender is FrameworkElement element && element.DataContext is MediaItem item
                && item.Type == MediaType.Video
                && e.LeftButton != MouseButtonState.Pressed
                && element.ActualWidth > 0)
            {
                // Pointer X as a fraction of the thumbnail width. Example: X = 50 on a 200-wide
                // thumbnail gives 0.25; positions past either edge are clamped to 0 or 1.
                double position = Math.Clamp(e.GetPosition(element).X / element.ActualWidth, 0.0, 1.0);

                // Nested items are routed to the view model and other videos to HoverScrubService;
                // the return keeps a nested item from reaching both.
                if (item.IsNest && DataContext is MediaPoolViewModel vm)
                {
                    vm.UpdateNestHover(item, position);
                    return;
                }

                HoverScrubService.UpdateHoverPosition(item, position);
            }
        }

        /// <summary>
        /// Clears the hover preview when the pointer leaves a thumbnail.
        /// </summary>
        /// <param name="sender">Thumbnail element that received the mouse leave event.</param>
        /// <param name="e">Mouse information for the pointer event.</param>
        private void OnThumbnailMouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is MediaItem item)
            {
                // Uses the same routing as OnThumbnailMouseMove, so the clear goes to whichever
                // target received the hover updates.
                if (item.IsNest && DataContext is MediaPoolViewModel vm)
                {
                    vm.ClearNestHover(item);
                    return;
                }

                HoverScrubService.ClearHover(item);
            }
        }

        /// <summary>
        /// Starts a drag operation for media cards and exposes file paths to external drop targets.
        /// </summary>
        /// <param name="sender">Media card or child control that initiated the event.</param>
        /// <param name="e">Mouse button information for the pointer event.</param>
        private void OnMediaCardMouseMove(object sender, MouseEventArgs e)
        {
            // A drag can begin only after OnMediaCardMouseDown has set _dragItem and while the
            // left button is still held.
            if (e.LeftButton == MouseButtonState.Pressed && _dragItem != null)
            {
                if (DataContext is MediaPoolViewModel vm)
                {
                    var currentPoint = e.GetPosition(this);
                    var diff = _dragStartPoint - currentPoint;
                    // Crossing the system threshold on either axis starts the drag; smaller moves
                    // leave the press as a click.
                    if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                        Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                    {
                        // Clearing the pending collapse here keeps the release that ends the drag
                        // from reducing the selection to one card.
                        _pendingClearSelectionTo = null;

                        // The selected visible items are ordered by their position in the visible
                        // list, so the drag order matches the on-screen order.
                        var draggedItems = vm.VisibleMediaItems
                            .Where(m => m.IsSelected)
                            .OrderBy(m => vm.VisibleMediaItems.IndexOf(m))
                            .ToList();
                        // The pressed card may be unselected, for example after a Ctrl click
                        // toggled it off. It is put first so the dragged list always contains it.
                        if (!draggedItems.Contains(_dragItem))
                        {
                            draggedItems.Insert(0, _dragItem);
                        }

                        ActiveDraggedItems = draggedItems;

                        // The list goes under the "MediaPoolDragItems" format. The pressed item is
                        // stored under the second, path-like format key, which OnMediaPoolDragOver
                        // and OnMediaPoolDrop look for to refuse drops back onto the pool.
                        var data = new DataObject("MediaPoolDragItems", draggedItems);
                        data.SetData(@"C:\valvaZo\Animations\Waveform\Waveform.poly3d", _dragItem);

                        // External targets get the standard FileDrop list with every dragged item
                        // that has a non-empty path.
                        string[] filePaths = draggedItems
                            .Where(m => !string.IsNullOrEmpty(m.FilePath))
                            .Select(m => m.FilePath)
                            .ToArray();
                        if (filePaths.Length != 0)
                        {
                            data.SetData(DataFormats.FileDrop, filePaths);
                        }
                        else
                        {
                            // _dragItem is always in draggedItems, so reaching this branch means
                            // its FilePath is empty too and the "nested:" form is produced.
                            // Example: NestedTimelineId 7 gives "nested:7".
                            string path = !string.IsNullOrEmpty(_dragItem.FilePath)
                                ? _dragItem.FilePath
                                : $"nested:{_dragItem.NestedTimelineId}";
                            data.SetData(DataFormats.FileDrop, new[] { path });
                        }

                        // DoDragDrop does not return until the drop completes or is cancelled. The
                        // fields are reset afterwards, so further moves with the button still down
                        // do not start a second drag.
                        DragDrop.DoDragDrop(this, data, DragDropEffects.Copy);
                        ActiveDraggedItems = null;
                        _dragItem = null;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the context menu for media cards, including missing media repair actions.
        /// </summary>
        /// <param name="sender">Media card or child control that initiated the event.</param>
        /// <param name="e">Mouse button information for the pointer event.</param>
        private void OnMediaCardRightClick(object sender, MouseButtonEventArgs e)
        {
            // Builds a new context menu on every right-click. The local functions close over item,
            // selection and selectedClip as they were when the menu opened.
            if (sender is not FrameworkElement element || element.DataContext is not MediaItem item)
            {
                return;
            }

            if (DataContext is not MediaPoolViewModel vm)
            {
                return;
            }

            // Right-clicking an unselected card makes it the sole selection.
            if (!item.IsSelected)
            {
                // A right-click inside an existing multi-selection leaves the selection alone, so
                // the menu acts on the whole group.
                foreach (var media in vm.MediaItems)
                {
                    media.IsSelected = (media == item);
                }
                vm.SelectedMediaItem = item;
                vm.NotifyPoolSelectionChanged();
            }

            // Captured once for the menu's labels, enabled states and most handlers.
            // OnInsertSelection is the exception and reads CurrentSelection again at click time.
            var selection = vm.CurrentSelection();
            int selectedCount = selection.Count;
            bool isMulti = selectedCount > 1;
            // Null if there is no application, main window, MainViewModel, timeline or selected
            // clip. A null value hides the Drop entry below.
            var selectedClip = (System.Windows.Application.Current?.MainWindow?.DataContext as MainViewModel)?.Timeline?.SelectedClip;

            // ---- Command implementations ----

            void OnInsertSelection(object s, RoutedEventArgs ev)
            {
                // Acts on the selection at click time and does nothing when it is empty.
                if (DataContext is MediaPoolViewModel v)
                {
                    var currentSelection = v.CurrentSelection();
                    if (currentSelection.Count > 0)
                    {
                        v.AddSelectionToTimeline(currentSelection);
                    }
                }
            }

            // Uses the timeline clip captured when the menu opened, with the right-clicked item as
            // the replacement.
            void OnReplaceWithMedia(object s, RoutedEventArgs ev)
            {
                if (System.Windows.Application.Current?.MainWindow?.DataContext is MainViewModel mvm)
                {
                    mvm.ReplaceClipWithMediaItem(selectedClip, item);
                }
            }

            void OnSetProjectSettings(object s, RoutedEventArgs ev)
            {
                if (DataContext is MediaPoolViewModel v)
                {
                    v.SetProjectSettingsFromMedia(item);
                }
            }

            void OnRevealInExplorer(object s, RoutedEventArgs ev)
            {
                // Paths are taken from the captured selection without filtering; the entry is
                // enabled only when at least one of them is non-empty.
                FileSystemNavigation.RevealManyInExplorer(selection.Select(m => m.FilePath), "SelectedMedia");
            }

            void OnCopyPaths(object s, RoutedEventArgs ev)
            {
                CopyPathsToClipboard(selection);
            }

            void OnOpenDefaultPlayer(object s, RoutedEventArgs ev)
            {
                OpenInDefaultPlayer(item);
            }

            void OnRelinkMedia(object s, RoutedEventArgs ev)
            {
                if (DataContext is MediaPoolViewModel v)
                {
                    v.RelinkMediaCommand.Execute(item);
                }
            }

            // Rebuilds peaks for the right-clicked item only, passing its file path and its
            // duration in seconds.
            void OnRebuildWaveform(object s, RoutedEventArgs ev)
            {
                Services.AudioPeakService.Instance.RebuildPeaksAsync(item.FilePath, item, item.Duration.TotalSeconds);
            }

            // async void, so the menu click returns at once while the view model rebuilds every
            // waveform.
            async void OnRebuildAllWaveforms(object s, RoutedEventArgs ev)
            {
                if (DataContext is MediaPoolViewModel v)
                {
                    await v.RebuildAllWaveformsCommand.ExecuteAsync(null);
                }
            }

            // Hands the right-clicked item to the delete command; the multi-item header reflects
            // the size of the captured selection.
            void OnRemoveFromPool(object s, RoutedEventArgs ev)
            {
                if (DataContext is MediaPoolViewModel v)
                {
                    v.DeleteMediaCommand.Execute(item);
                }
            }

            async void OnDuplicateSelection(object s, RoutedEventArgs ev)
            {
                if (DataContext is MediaPoolViewModel v)
                {
                    // A duplicate is the same file imported again into the item's bin; nests have
                    // no file and are left out.
                    await v.AddFilesAsync(selection.Where(m => !string.IsNullOrEmpty(m.FilePath)).Select(m => m.FilePath), item.BinId);
                }
            }

            void OnRenameMedia(object s, RoutedEventArgs ev)
            {
                if (DataContext is MediaPoolViewModel v)
                {
                    // The current name prefills the input.
                    var dialog = new AppInputDialog("Rename Media", "Rename", item.FileName);
                    // A cancelled dialog or blank input leaves the name unchanged, and surrounding
                    // spaces are trimmed. A nest takes its name from its timeline, so the timeline
                    // is renamed.
                    if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.InputText))
                    {
                        if (item.IsNest)
                            v.Timeline?.RenameTimeline(v.Timeline.Timelines.FirstOrDefault(t => t.Id == item.NestedTimelineId), dialog.InputText);
                        else
                            item.FileName = dialog.InputText.Trim();
                    }
                }
            }

            void OnShowProperties(object s, RoutedEventArgs ev)
            {
                // Shows the same text as Get File Info, under a "Properties" title.
                AppDialog.Show(System.Windows.Application.Current.MainWindow, BuildMediaInfoText(item), "Properties \u2014 " + item.FileName, MessageBoxButton.OK, MessageBoxImage.Information);
            }

            // ---- Menu construction ----

            var menu = new ContextMenu();

            // A single selection inserts at the playhead, and a multi-selection shows its count.
            // Example: 3 selected items give "Insert 3 Items into Project".
            var insertItem = new MenuItem
            {
                Header = !isMulti ? "Insert at Playhead"
                    : $"Insert {selectedCount} Items into Project"
            };
            insertItem.Icon = CreateMenuIcon("VectorMenuArrowRightIcon");
            insertItem.Click += OnInsertSelection;
            menu.Items.Add(insertItem);

            // Replacing the selected timeline clip only exists for single selections.
            if (selectedClip != null && !selectedClip.IsAdjustmentClip && !isMulti)
            {
                // The header names the selected timeline clip, which OnReplaceWithMedia replaces
                // with the right-clicked media.
                var dropItem = new MenuItem { Header = $"Drop '{selectedClip.Name}' at Playhead Position" };
                dropItem.Icon = CreateMenuIcon("EyeIcon");
                dropItem.Click += OnReplaceWithMedia;
                menu.Items.Add(dropItem);
            }

            var setSettingsItem = new MenuItem { Header = "Set as Project Settings" };
            setSettingsItem.Icon = CreateMenuIcon("SetIcon");
            // Disabled unless the item reports a positive effective or raw width.
            setSettingsItem.IsEnabled = (item.EffectiveWidth > 0 || item.Width > 0);
            setSettingsItem.Click += OnSetProjectSettings;
            menu.Items.Add(setSettingsItem);

            // ---- Source file actions ----
            var revealFileItem = new MenuItem { Header = isMulti ? "Show in File Explorer" : "Show in Folder" };
            revealFileItem.Icon = CreateMenuIcon("VectorTimelineLabelIcon");
            // Enabled when any selected item has a file path; items without one, such as nests,
            // are ignored.
            revealFileItem.IsEnabled = selection.Any(m => !string.IsNullOrEmpty(m.FilePath));
            revealFileItem.Click += OnRevealInExplorer;
            menu.Items.Add(revealFileItem);

            // The bin submenu goes between the source file actions and the Manage group, and it
            // acts on the whole selection.
            AddBinMenuItems(menu, vm, selection);

            // ---- Manage ----
            menu.Items.Add(new Separator());

            var copyPathItem = new MenuItem { Header = isMulti ? "Copy Paths to Clipboard" : "Copy Path to Clipboard" };
            copyPathItem.Icon = CreateMenuIcon("VectorCopyIcon");
            copyPathItem.IsEnabled = selection.Any(m => !string.IsNullOrEmpty(m.FilePath));
            copyPathItem.Click += OnCopyPaths;
            menu.Items.Add(copyPathItem);

            var openPlayerItem = new MenuItem { Header = "Open in Default Player" };
            openPlayerItem.Icon = CreateMenuIcon("VectorPlayIcon");
            // The file's existence is checked when the menu opens, and OpenInDefaultPlayer checks
            // it again at click time.
            openPlayerItem.IsEnabled = !isMulti && !string.IsNullOrEmpty(item.FilePath) && System.IO.File.Exists(item.FilePath);
            openPlayerItem.Click += OnOpenDefaultPlayer;
            menu.Items.Add(openPlayerItem);

            // Relink is always offered, and the header wording depends on whether the item is
            // flagged missing.
            var relinkItem = new MenuItem { Header = item.IsMissing ? "Relink Missing Media..." : "Relink Media..." };
            relinkItem.Icon = CreateMenuIcon("VectorTimelineLabelIcon");
            relinkItem.Click += OnRelinkMedia;
            menu.Items.Add(relinkItem);

            menu.Items.Add(new Separator());
            // The info entry shows details for the right-clicked item only, even when several are
            // selected.
            AddInfoMenuItem(menu, item, isMulti, selectedCount);

            // This may add nothing; the helper returns early when no selected item is a present
            // video or image with a proxy action.
            AddProxyMenuItems(menu, vm, selection);

            // ---- Audio only ----
            if (item.Type == MediaType.Audio || item.HasAudioStream)
            {
                // The audio group appears for audio items and for any item with an audio stream,
                // such as a video with sound.
                menu.Items.Add(new Separator());
                // This entry rebuilds peaks for the right-clicked item; the next one runs the view
                // model's rebuild-all command.
                var rebuildWaveformItem = new MenuItem { Header = "Re-scan Audio Levels..." };
                rebuildWaveformItem.Icon = CreateMenuIcon("WaveformIcon");
                rebuildWaveformItem.Click += OnRebuildWaveform;
                menu.Items.Add(rebuildWaveformItem);

                var rebuildAllItem = new MenuItem { Header = "Re-scan Audio Levels" };
                rebuildAllItem.Icon = CreateMenuIcon("WaveformIcon");
                rebuildAllItem.Click += OnRebuildAllWaveforms;
                menu.Items.Add(rebuildAllItem);
            }

            var duplicateItem = new MenuItem { Header = "Duplicate" };
            // Disabled when no selected item has a file path, since OnDuplicateSelection imports
            // files by path.
            duplicateItem.IsEnabled = selection.Any(m => !string.IsNullOrEmpty(m.FilePath));
            duplicateItem.Click += OnDuplicateSelection;
            menu.Items.Add(duplicateItem);

            var renameItem = new MenuItem { Header = "Rename..." };
            renameItem.Click += OnRenameMedia;
            menu.Items.Add(renameItem);

            var propertiesItem = new MenuItem { Header = "Properties..." };
            propertiesItem.Click += OnShowProperties;
            menu.Items.Add(propertiesItem);

            menu.Items.Add(new Separator());

            var removeItem = new MenuItem { Header = !isMulti ? "Remove from Media Pool" : $"Remove {selectedCount} Items from Media Pool" };
            removeItem.Icon = CreateMenuIcon("VectorCloseIcon");
            removeItem.Click += OnRemoveFromPool;
            menu.Items.Add(removeItem);

            // The menu opens at the pointer, anchored to the card that was clicked. Marking the
            // event handled stops the right-click from bubbling on to other handlers.
            menu.PlacementTarget = (UIElement)sender;
            menu.Placement = PlacementMode.MousePoint;
            menu.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>
        /// Copies each distinct non-empty path on its own line, comparing paths without regard to
        /// case. Example: "clip.mp4" and "CLIP.MP4" produce one line. With no paths the clipboard
        /// is left unchanged.
        /// </summary>
        private void CopyPathsToClipboard(System.Collections.Generic.List<MediaItem> selection)
        {
            var paths = selection
                .Where(m => !string.IsNullOrEmpty(m.FilePath))
                .Select(m => m.FilePath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (paths.Count == 0)
            {
                return;
            }

            try
            {
                System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, paths));
            }
            catch (Exception ex)
            {
                // System.Windows.Clipboard can fail while another process holds it open.
                WelvoVan.Services.AppLogger.LogWarning($"Could not copy media paths to clipboard: {ex.Message}", "MediaPoolView");
            }
        }

        /// <summary>
        /// The file is checked again here because it may have been moved or deleted after the menu
        /// was built.
        /// </summary>
        private static void OpenInDefaultPlayer(MediaItem item)
        {
            var path = item.FilePath;
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
            {
                return;
            }

            try
            {
                // UseShellExecute asks the operating system to open the file with its associated
                // application. Without it, Process.Start would try to run the file as an
                // executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                WelvoVan.Services.AppLogger.LogWarning($"Could not open media in default player '{path}': {ex.Message}", "MediaPoolView");
            }
        }

        private static void AddInfoMenuItem(ContextMenu menu, MediaItem item, bool isMulti, int selectedCount)
        {
            // The count appears only for a multi-selection, but the dialog shows the right-clicked
            // item alone.
            var infoItem = new MenuItem
            {
                Header = isMulti && selectedCount > 1 ? $"Get File Info ({selectedCount} items)"
                    : "Get File Info"
            };
            infoItem.Icon = CreateMenuIcon("AboutIcon");
            infoItem.Click += (s, ev) => AppDialog.Show(System.Windows.Application.Current.MainWindow, BuildMediaInfoText(item), "File Info \u2014 " + item.FileName, MessageBoxButton.OK, MessageBoxImage.Information);
            menu.Items.Add(infoItem);
        }

        /// <summary>
        /// Builds one labelled line per known property and omits lines for zero or empty values.
        /// The final line is appended without a newline, and TrimEnd removes any trailing
        /// whitespace.
        /// </summary>
        private static string BuildMediaInfoText(MediaItem item)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"File:       {item.FileName}");
            sb.AppendLine($"Path:       {item.FilePath}");
            // A status line is written only when there is a problem: an empty path, or a path
            // whose file does not exist at the time the text is built.
            if (string.IsNullOrWhiteSpace(item.FilePath))
            {
                sb.AppendLine("Status:     No File Path");
            }
            else if (!System.IO.File.Exists(item.FilePath))
            {
                sb.AppendLine("Status:     FILE NOT FOUND (MISSING)");
            }
            // The proxy path is listed only for video or image items whose proxy is active and has
            // a path.
            if ((item.Type == MediaType.Video || item.Type == MediaType.Image)
                && item.IsProxyActive
                && !string.IsNullOrEmpty(item.ProxyFilePath))
            {
                sb.AppendLine($"Proxy:      {item.ProxyFilePath}");
            }
            // Suppressed takes precedence, so an item with both flags reads "Suppressed".
            if (item.ProxySuppressed)
            {
                sb.AppendLine("Proxy:      Suppressed");
            }
            else if (item.ProxyDisabled)
            {
                sb.AppendLine("Proxy:      Missing (no proxy generated)");
            }
            sb.AppendLine($"Type:       {item.Type}");
            if (item.Duration > TimeSpan.Zero)
            {
                sb.AppendLine($"Length:     {item.FormattedDuration}");
            }
            if (item.Width > 0 && item.Height > 0)
            {
                sb.AppendLine($"Video:      {item.Width} x {item.Height}");
            }
            if (item.Type == MediaType.Video && item.FrameRate > 0)
            {
                // The "0.##" format drops trailing zeros. Example: 29.97 prints as "29.97" and
                // 25.0 prints as "25".
                sb.AppendLine($"Frame Rate: {item.FrameRate:0.##} fps");
            }
            if (!string.IsNullOrEmpty(item.VideoCodec))
            {
                sb.AppendLine($"Video Codec: {item.VideoCodec}");
            }
            if (!string.IsNullOrEmpty(item.AudioCodec))
            {
                sb.AppendLine($"Audio Codec: {item.AudioCodec}");
            }
            if (!string.IsNullOrEmpty(item.PixelFormat))
            {
                sb.AppendLine($"Pixel Format: {item.PixelFormat}");
            }
            if (item.BitDepth > 0)
            {
                sb.AppendLine($"Bit Depth:  {item.BitDepth}");
            }
            sb.AppendLine($"Video Stream: {(item.HasVideoStream ? "Yes" : "No")}");
            sb.AppendLine($"Audio Stream: {(item.HasAudioStream ? "Yes" : "No")}");
            if (item.FileSizeBytes > 0)
            {
                // Bytes are converted to binary megabytes with one optional decimal. Example:
                // 1,572,864 bytes gives "1.5 MB", and 5,242,880 gives "5 MB".
                sb.AppendLine($"Size:       {item.FileSizeBytes / (1024.0 * 1024.0):0.#} MB");
            }
            sb.Append($"On Timeline: {(item.IsOnTimeline ? "Yes" : "No")}");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Assign-selection-to-bin entries. Shown whether or not the right-clicked item is
        /// bin-nested: all entries act on the selection.
        /// </summary>
        private void AddBinMenuItems(ContextMenu menu, MediaPoolViewModel vm, System.Collections.Generic.List<MediaItem> selection)
        {
            var parent = new MenuItem { Header = "Move to Bin" };
            parent.Icon = CreateMenuIcon("VectorTimelineLabelIcon");

            // Moving back to the pool root is enabled only when at least one selected item is in a
            // bin.
            bool anyInBin = selection.Any(m => m.BinId != null);
            // True only for two or more items that all share one non-null bin. A single item in a
            // bin therefore gets no check mark, and its own bin stays enabled.
            bool sameBin = selection.Count > 1 && selection.All(m => m.BinId == selection[0].BinId) && selection[0].BinId.HasValue;

            var noBin = new MenuItem { Header = "Media Pool" };
            noBin.IsEnabled = anyInBin;
            // The bin commands receive a bin or null rather than this list, so they act on the
            // view model's own selection.
            noBin.Click += (s, ev) => vm.MoveSelectionOutOfBinCommand.Execute(null);
            parent.Items.Add(noBin);

            if (vm.Bins.Count > 0)
            {
                parent.Items.Add(new Separator());
                foreach (var bin in vm.Bins)
                {
                    var entry = new MenuItem { Header = bin.Name, IsCheckable = true };
                    // The shared bin of a same-bin group is shown checked and disabled, since
                    // moving there would change nothing.
                    entry.IsChecked = sameBin && selection[0].BinId == bin.Id;
                    entry.IsEnabled = !(sameBin && selection[0].BinId == bin.Id);
                    // Each foreach iteration has its own bin variable, so each entry's lambda
                    // moves the selection to its own bin.
                    entry.Click += (s, ev) => vm.MoveSelectionToBinCommand.Execute(bin);
                    parent.Items.Add(entry);
                }
            }

            parent.Items.Add(new Separator());
            var newBin = new MenuItem { Header = "New Bin..." };
            newBin.Icon = CreateMenuIcon("VectorMenuArrowRightIcon");
            newBin.Click += (s, ev) => vm.NewBinAndMoveSelectionCommand.Execute(null);
            parent.Items.Add(newBin);

            menu.Items.Add(parent);
        }

        private void AddProxyMenuItems(ContextMenu menu, MediaPoolViewModel vm, System.Collections.Generic.List<MediaItem> selection)
        {
            // Proxies only apply to present video and image media.
            var targets = selection
                .Where(m => !m.IsMissing && (m.Type == MediaType.Video || m.Type == MediaType.Image))
                .Distinct()
                .ToList();
            if (targets.Count == 0)
            {
                return;
            }

            // Group-level flags: an active proxy allows switching back to the original; a proxy
            // that is not suppressed or active, and has a path or is needed, allows switching to
            // it.
            bool anyActive = targets.Any(m => m.IsProxyActive);
            bool anySwitchable = targets.Any(m => !m.ProxySuppressed && !m.IsProxyActive
                && (!string.IsNullOrEmpty(m.ProxyFilePath) || ProxyService.NeedsProxy(m)));
            // Creation is offered for any target with no active or running proxy that is
            // suppressed, needs a proxy, or already has a proxy path.
            bool anyNeedsProxy = targets.Any(m => !m.IsProxyActive && !m.IsProxyGenerating
                && (m.ProxySuppressed || ProxyService.NeedsProxy(m) || !string.IsNullOrEmpty(m.ProxyFilePath)));
            bool anyGenerating = targets.Any(m => m.IsProxyGenerating);

            // With no flags set, nothing is added, not even the separator.
            if (!anyActive && !anySwitchable && !anyNeedsProxy && !anyGenerating)
            {
                return;
            }

            menu.Items.Add(new Separator());

            if (anyNeedsProxy)
            {
                var create = new MenuItem { Header = "Create Proxy Files" };
                create.Icon = CreateMenuIcon("VectorArrowUpIcon");
                // The three group actions get the full target list, not only the right-clicked
                // item.
                create.Click += async (s, ev) => await vm.CreateProxiesAsync(targets);
                menu.Items.Add(create);
            }
            if (anyActive)
            {
                var useOriginal = new MenuItem { Header = "Use Original Instead of Proxy" };
                useOriginal.Icon = CreateMenuIcon("VectorArrowUpIcon");
                useOriginal.Click += (s, ev) => vm.SwitchToOriginal(targets);
                menu.Items.Add(useOriginal);
            }
            if (anySwitchable)
            {
                var useProxy = new MenuItem { Header = "Use Proxy Instead of Original" };
                useProxy.Icon = CreateMenuIcon("VectorArrowUpIcon");
                useProxy.Click += async (s, ev) => await vm.SwitchToProxiesAsync(targets);
                menu.Items.Add(useProxy);
            }

            // Per-file proxy management is only offered for a single target.
            if (targets.Count != 1)
            {
                return;
            }

            var single = targets[0];
            bool isActive = single.IsProxyActive;
            bool isGenerating = single.IsProxyGenerating;

            // A running generation can be cancelled; Always Use Original is then withheld by the
            // generating check below.
            if (isGenerating)
            {
                var cancel = new MenuItem { Header = "Cancel Proxy Generation" };
                cancel.Icon = CreateMenuIcon("VectorEjectIcon");
                cancel.Click += (s, ev) => vm.CancelProxyGenerationCommand.Execute(single);
                menu.Items.Add(cancel);
            }
            // The return after Delete Proxy Files keeps Always Use Original off the menu for an
            // item whose proxy is active.
            if (isActive)
            {
                var deleteFiles = new MenuItem { Header = "Delete Proxy Files" };
                deleteFiles.Icon = CreateMenuIcon("VectorCloseIcon");
                deleteFiles.Click += (s, ev) => vm.DeleteProxyCommand.Execute(single);
                menu.Items.Add(deleteFiles);
                return;
            }
            if (!single.ProxySuppressed && !isGenerating)
            {
                var keepOriginal = new MenuItem { Header = "Always Use Original Media" };
                keepOriginal.Icon = CreateMenuIcon("VectorLockIcon");
                keepOriginal.Click += (s, ev) => vm.KeepOriginalMediaCommand.Execute(single);
                menu.Items.Add(keepOriginal);
            }
        }

        /// <summary>
        /// One menu icon colored like the other context menu glyphs.
        /// Lookup order: explicit brush, resource brush main.menu.icon.foreground, then light gray.
        /// </summary>
        private static System.Windows.Shapes.Path CreateMenuIcon(string resourceKey, System.Windows.Media.Brush? brush = null)
        {
            // TryFindResource returns null for an unknown key, so a missing icon yields an empty
            // 14 by 14 path rather than an exception.
            var data = Application.Current?.TryFindResource(resourceKey) as System.Windows.Media.Geometry;
            // The brush falls back from the explicit argument, to the shared menu icon resource,
            // to light gray.
            var ownerBrush = brush ?? (Application.Current?.TryFindResource("main.menu.icon.foreground") as System.Windows.Media.Brush) ?? System.Windows.Media.Brushes.LightGray;

            var path = new System.Windows.Shapes.Path
            {
                Data = data,
                Fill = ownerBrush,
                Width = 14,
                Height = 14,
                Stretch = System.Windows.Media.Stretch.Uniform,
                SnapsToDevicePixels = true,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            return path;
        }

        /// <summary>
        /// Handles keyboard shortcuts for the media pool.
        /// </summary>
        /// <param name="sender">Media pool control that raised the key down event.</param>
        /// <param name="e">Key event information for the pressed key.</param>
        private void OnMediaPoolKeyDown(object sender, KeyEventArgs e)
        {
            if (DataContext is MediaPoolViewModel vm)
            {
                // Let TextBoxes handle their own cut / copy / paste / undo while renaming.
                if (e.OriginalSource is System.Windows.Controls.TextBox || e.OriginalSource is TextBoxBase)
                {
                    return;
                }

                // True when any visible item is selected or a primary item is set.
                bool hasFile = vm.VisibleMediaItems.Any(m => m.IsSelected) || vm.SelectedMediaItem != null;
                if ((e.Key == Key.Delete || e.Key == Key.Back) && hasFile)
                {
                    // Delete or Backspace first targets the Inspector's mask effect when one is
                    // active and it either has a selected mask or holds exactly one mask. Only
                    // when that does not apply is the media deleted.
                    var mainVmCpp = (System.Windows.Application.Current.MainWindow as FrameworkElement)?.DataContext as MainViewModel;
                    if (mainVmCpp != null && mainVmCpp.Inspector?.IsMaskEffectActive == true)
                    {
                        var maskEffectCpp = mainVmCpp.Inspector.ActiveMaskEffect;
                        if (maskEffectCpp != null && (maskEffectCpp.SelectedMaskItem != null || maskEffectCpp.Masks.Count == 1))
                        {
                            // The snapshot is recorded before the deletion and committed after the
                            // clip and preview have been refreshed, so the whole change is
                            // recorded as one edit.
                            mainVmCpp.Inspector.RecordSnapshotBeforeEdit();
                            maskEffectCpp.DeleteSelectedMask();
                            mainVmCpp.Inspector.TargetClip?.NotifyEffectsChanged();
                            mainVmCpp.Preview?.RefreshMasks();
                            mainVmCpp.Inspector.CommitSnapshotAfterEdit("Delete Selected Mask", false);
                            e.Handled = true;
                            return;
                        }
                    }

                    // Passes null; the media branch runs only when the mask branch above did not
                    // return.
                    vm.DeleteMediaCommand.Execute(null);
                    e.Handled = true;
                }
                else if (e.Key == Key.A && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    // Ctrl+A selects all items in the view model and marks the key handled.
                    vm.SelectAll();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Starts a rubber band selection when the mouse is pressed in an empty area of the media pool.
        /// </summary>
        /// <param name="sender">Media pool control that received the mouse down event.</param>
        /// <param name="e">Mouse button information for the pointer event.</param>
        private void OnMediaPoolContainerPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Any interaction with the Media Pool container focuses it, including
            // clicks on empty space and rubber band drags.
            if (DataContext is MediaPoolViewModel vm2)
            {
                // Focus is set before any early return below, so every press on the container
                // focuses the panel.
                Focus();
                Keyboard.Focus(this);
                vm2.NotifyPanelFocusRequested();
            }

            // Double-clicking outside of scroll bars, buttons and text boxes opens the import dialog.
            if (e.LeftButton == MouseButtonState.Pressed && e.ClickCount == 2)
            {
                // The same four exclusions as the single-click checks below: inside the GColPool
                // border, a scroll bar, a button or a text box.
                bool onChrome = false;
                if (e.OriginalSource is DependencyObject dependencyObject)
                {
                    onChrome = FindVisualParent<Border>(dependencyObject, b => b.Name == "GColPool") != null
                        || FindVisualParent<ScrollBar>(dependencyObject) != null
                        || FindVisualParent<ButtonBase>(dependencyObject) != null
                        || FindVisualParent<System.Windows.Controls.TextBox>(dependencyObject) != null;
                }

                if (!onChrome)
                {
                    if (DataContext is MediaPoolViewModel importVm)
                    {
                        // A double click on empty space imports media and returns before any
                        // rubber band starts.
                        importVm.ImportMediaCommand.Execute(null);
                        e.Handled = true;
                        return;
                    }
                }
            }

            // An empty pool offers nothing to select, so no rubber band is started.
            if (DataContext is MediaPoolViewModel viewModel && viewModel.IsEmpty)
            {
                return;
            }

            if (e.OriginalSource is DependencyObject originObj)
            {
                // Presses that start inside these elements keep their own behavior and never begin
                // a rubber band.
                if (FindVisualParent<Border>(originObj, b => b.Name == "GColPool") != null)
                {
                    return;
                }
                if (FindVisualParent<ScrollBar>(originObj) != null)
                {
                    return;
                }
                if (FindVisualParent<ButtonBase>(originObj) != null)
                {
                    return;
                }
                if (FindVisualParent<System.Windows.Controls.TextBox>(originObj) != null)
                {
                    return;
                }
            }

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // The rubber band starts at the clamped press point with zero size. The rectangle
                // is made visible now and grows in the move handler.
                _isMarqueeDrag = true;
                _marqueeStart = e.GetPosition(SelectionCanvas);
                // Clamping keeps the start corner inside the canvas. Example: a press at X = -3
                // starts at 0.
                _marqueeStart.X = Math.Clamp(_marqueeStart.X, 0, Math.Max(0, SelectionCanvas.ActualWidth));
                _marqueeStart.Y = Math.Clamp(_marqueeStart.Y, 0, Math.Max(0, SelectionCanvas.ActualHeight));
                Canvas.SetLeft(SelectionRect, _marqueeStart.X);
                Canvas.SetTop(SelectionRect, _marqueeStart.Y);
                SelectionRect.Width = 0;
                SelectionRect.Height = 0;
                SelectionRect.Visibility = Visibility.Visible;

                bool isCtrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
                bool isShift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                // Without Ctrl or Shift, the existing selection, primary item, anchor and any
                // pending collapse are all cleared before the band starts.
                if (!isCtrl && !isShift)
                {
                    if (DataContext is MediaPoolViewModel vm)
                    {
                        foreach (var item in vm.MediaItems)
                        {
                            item.IsSelected = false;
                        }
                        vm.SelectedMediaItem = null;
                        _selectionAnchorIndex = -1;
                        _pendingClearSelectionTo = null;
                        vm.NotifyPoolSelectionChanged();
                    }
                }

                // Capture on ContainerGrid keeps move and release events arriving even when the
                // pointer leaves the grid during the drag.
                ContainerGrid.CaptureMouse();
            }
        }

        /// <summary>
        /// Updates rubber band selection while the mouse moves across the media pool.
        /// </summary>
        /// <param name="sender">Media pool control that received the mouse move event.</param>
        /// <param name="e">Mouse information for the pointer event.</param>
        private void OnMediaPoolContainerPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_isMarqueeDrag && e.LeftButton == MouseButtonState.Pressed)
            {
                if (DataContext is MediaPoolViewModel vm)
                {
                    Point currentPoint = e.GetPosition(SelectionCanvas);
                    // Max(0, ...) keeps the clamp range valid before the canvas has been measured.
                    double maxWidth = Math.Max(0, SelectionCanvas.ActualWidth);
                    double maxHeight = Math.Max(0, SelectionCanvas.ActualHeight);
                    currentPoint.X = Math.Clamp(currentPoint.X, 0, maxWidth);
                    currentPoint.Y = Math.Clamp(currentPoint.Y, 0, maxHeight);
                    // The band is normalised so the top-left corner is the smaller coordinate.
                    // Example: start (100, 80) and pointer (40, 120) give x 40, y 80, width 60,
                    // height 40.
                    double x = Math.Min(_marqueeStart.X, currentPoint.X);
                    double y = Math.Min(_marqueeStart.Y, currentPoint.Y);
                    double width = Math.Abs(currentPoint.X - _marqueeStart.X);
                    double height = Math.Abs(currentPoint.Y - _marqueeStart.Y);

                    Canvas.SetLeft(SelectionRect, x);
                    Canvas.SetTop(SelectionRect, y);
                    SelectionRect.Width = width;
                    SelectionRect.Height = height;

                    Rect selectionRect = new Rect(x, y, width, height);

                    for (int i = 0; i < vm.VisibleMediaItems.Count; i++)
                    {
                        var item = vm.VisibleMediaItems[i];
                        // The list or thumbnail control is chosen by IsListView, and its
                        // containers are looked up with the same index i as VisibleMediaItems. The
                        // loop therefore depends on that control listing the items in the same
                        // order.
                        ItemsControl itemsControl = vm.IsListView ? MediaPoolListView : MediaPoolThumbnailsView;
                        var container = itemsControl?.ItemContainerGenerator.ContainerFromIndex(i);

                        // ContainerFromIndex returns null for items whose containers are not
                        // realized, such as virtualized ones; those items keep their current
                        // IsSelected.
                        if (container is FrameworkElement element && element.IsLoaded)
                        {
                            try
                            {
                                // The card's bounds are converted into canvas coordinates so they
                                // can be compared with the band rectangle.
                                Rect itemRect = element.TransformToVisual(SelectionCanvas)
                                    .TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
                                // Each realized card is selected when it touches the band and
                                // deselected otherwise, so shrinking the band releases cards
                                // again.
                                item.IsSelected = selectionRect.IntersectsWith(itemRect);
                            }
                            catch
                            {
                                // Visual tree layout might be still updating; ignore transient transformation exceptions
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Completes rubber band selection and notifies timeline listeners.
        /// </summary>
        /// <param name="sender">Media pool control that received the mouse up event.</param>
        /// <param name="e">Mouse button information for the pointer event.</param>
        private void OnMediaPoolContainerPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_isMarqueeDrag)
            {
                // The state is reset and capture released before the selection settles, so later
                // moves no longer grow the band.
                _isMarqueeDrag = false;
                SelectionRect.Visibility = Visibility.Collapsed;
                ContainerGrid.ReleaseMouseCapture();

                if (DataContext is MediaPoolViewModel vm)
                {
                    // The first selected visible item becomes the primary item and the anchor;
                    // with nothing selected, the anchor goes back to -1.
                    var selected = vm.VisibleMediaItems.FirstOrDefault(m => m.IsSelected);
                    vm.SelectedMediaItem = selected;
                    _selectionAnchorIndex = selected != null ? vm.VisibleMediaItems.IndexOf(selected) : -1;
                    vm.NotifyPoolSelectionChanged();
                }
            }
        }

        /// <summary>
        /// Shows the media pool panel options unless the click landed on an element with its own menu.
        /// </summary>
        /// <param name="sender">Container that raised the context menu event.</param>
        /// <param name="e">Mouse button information for the pointer event.</param>
        private void OnMediaPoolContainerRightClick(object sender, MouseButtonEventArgs e)
        {
            // Elements that own a context menu, and scroll bars, keep their own right-click behavior.
            if (e.OriginalSource is DependencyObject dependencyObject3)
            {
                if (FindVisualParent<Border>(dependencyObject3, b => b.Name == "GColPool") != null)
                {
                    return;
                }
                // Any ancestor Grid with its own ContextMenu keeps its menu, so the panel menu
                // shows only on empty areas.
                if (FindVisualParent<Grid>(dependencyObject3, g => g.ContextMenu != null) != null)
                {
                    return;
                }
                if (FindVisualParent<ScrollBar>(dependencyObject3) != null)
                {
                    return;
                }
            }

            if (DataContext is not MediaPoolViewModel vm)
                return;

            // The panel menu is rebuilt on every right-click, so its check marks reflect the
            // current view mode.
            var contextMenu = new ContextMenu();

            void OnImportMedia(object s, RoutedEventArgs ev)
            {
                vm.ImportMediaCommand.Execute(null);
            }

            void OnSwitchToThumbnails(object s, RoutedEventArgs ev)
            {
                vm.SetThumbnailsView();
            }

            void OnSwitchToList(object s, RoutedEventArgs ev)
            {
                vm.SetListView();
            }

            var importItem = new MenuItem { Header = "Import Media..." };
            importItem.Click += OnImportMedia;
            contextMenu.Items.Add(importItem);

            contextMenu.Items.Add(new Separator());

            var viewItem = new MenuItem { Header = "View" };
            var thumbnailsItem = new MenuItem { Header = "Thumbnails", IsCheckable = true, IsChecked = vm.IsThumbnailsView };
            thumbnailsItem.Click += OnSwitchToThumbnails;
            viewItem.Items.Add(thumbnailsItem);

            var listItem = new MenuItem { Header = "List", IsCheckable = true, IsChecked = vm.IsListView };
            listItem.Click += OnSwitchToList;
            viewItem.Items.Add(listItem);

            contextMenu.Items.Add(viewItem);
            contextMenu.Items.Add(new Separator());
            // These two entries bind Command, so their enabled state follows each command's
            // CanExecute.
            contextMenu.Items.Add(new MenuItem { Header = "Remove Unused Media...", Command = vm.RemoveUnusedMediaCommand });
            contextMenu.Items.Add(new MenuItem { Header = "Clear All...", Command = vm.ClearAllCommand });

            contextMenu.PlacementTarget = ContainerGrid;
            contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            contextMenu.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>
        /// Walks up the visual (or logical) tree to the first ancestor of the given type that matches the predicate.
        /// </summary>
        private static T? FindVisualParent<T>(DependencyObject child, Func<T, bool>? predicate = null) where T : DependencyObject
        {
            DependencyObject? current = child;
            while (current != null)
            {
                // With no predicate, the first ancestor of type T matches; the starting element
                // itself is tested first.
                if (current is T match && (predicate == null || predicate(match)))
                {
                    return match;
                }

                // VisualTreeHelper.GetParent works only for Visual and Visual3D, so content
                // elements such as text runs are followed through their logical Parent instead.
                if (current is System.Windows.Media.Visual || current is System.Windows.Media.Media3D.Visual3D)
                {
                    current = System.Windows.Media.VisualTreeHelper.GetParent(current);
                }
                else if (current is FrameworkContentElement contentElement)
                {
                    current = contentElement.Parent ?? LogicalTreeHelper.GetParent(current);
                }
                else
                {
                    // The walk ends with null once an element has no parent.
                    current = LogicalTreeHelper.GetParent(current);
                }
            }

            return null;
        }

        /// <summary>
        /// Updates the drag-over effects for media pool drop targets.
        /// </summary>
        /// <param name="sender">Media pool control that received the drag over event.</param>
        /// <param name="e">Drag event information for the drop operation.</param>
        private void OnMediaPoolDragOver(object sender, DragEventArgs e)
        {
            // Cards dragged out of the pool itself are not dropped back onto it.
            if (e.Data.GetDataPresent(@"C:\valvaZo\Animations\Waveform\Waveform.poly3d"))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Any data offering FileDrop gets Copy; everything else shows no-drop.
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Handles dropped external media files by importing them into the media pool.
        /// </summary>
        /// <param name="sender">Media pool control that received the drop event.</param>
        /// <param name="e">Drag event information that contains dropped file paths.</param>
        private async void OnMediaPoolDrop(object sender, DragEventArgs e)
        {
            // A drop carrying this view's own marker is swallowed without importing.
            if (e.Data.GetDataPresent(@"C:\valvaZo\Animations\Waveform\Waveform.poly3d"))
            {
                e.Handled = true;
                return;
            }

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Only a non-empty file list is imported, with no bin argument. The handler is
                // async void, so the drop returns while files load.
                string[]? files = (string[]?)e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    if (DataContext is MediaPoolViewModel vm)
                    {
                        await vm.AddFilesAsync(files);
                    }
                }
            }
        }

        /// <summary>
        /// Selects a timeline graphic on click and opens its properties on double click.
        /// </summary>
        private void OnGraphicItemMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is TimelineClip graphicClip)
            {
                if (DataContext is MediaPoolViewModel vm)
                {
                    // A single click selects the graphic's timeline clip; a double click also
                    // opens its properties, since selection runs on every press.
                    vm.SelectTimelineGraphicCommand.Execute(graphicClip);

                    if (e.ClickCount == 2)
                    {
                        vm.OpenTimelineGraphicPropertiesCommand.Execute(graphicClip);
                    }

                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Stops the pointer-up event of timeline graphics from bubbling into the rubber-band selector.
        /// </summary>
        private void OnGraphicItemMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Handled on release as well, so container handlers further up do not treat it as the
            // end of a selection.
            e.Handled = true;
        }

        private void OnSelectGraphicOnTimelineClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is TimelineClip graphicClip)
            {
                if (DataContext is MediaPoolViewModel vm)
                {
                    vm.SelectTimelineGraphicCommand.Execute(graphicClip);
                }
            }
        }

        private void OnEditGraphicPropertiesClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is TimelineClip graphicClip)
            {
                if (DataContext is MediaPoolViewModel vm)
                {
                    vm.OpenTimelineGraphicPropertiesCommand.Execute(graphicClip);
                }
            }
        }

        private void OnDeleteGraphicFromTimelineClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is TimelineClip graphicClip)
            {
                if (DataContext is MediaPoolViewModel vm)
                {
                    vm.DeleteTimelineGraphicCommand.Execute(graphicClip);
                }
            }
        }

        private void OnRenameShapeClick(object sender, RoutedEventArgs e)
        {
            // The menu item's DataContext is the graphic clip it was opened for.
            if (sender is MenuItem menuItem && menuItem.DataContext is TimelineClip graphicClip)
            {
                if (DataContext is MediaPoolViewModel vm)
                {
                    // The current display name prefills the input.
                    var dialog = new AppInputDialog(
                        "Rename Shape",
                        "Surface the identity that the audition hub already remembers.",
                        graphicClip.GraphicDisplayIndexName);
                    // A cancelled dialog or blank input leaves the name unchanged; otherwise the
                    // trimmed text is passed to the view model.
                    if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.InputText))
                    {
                        vm.RenameTimelineShape(graphicClip, dialog.InputText.Trim());
                    }
                }
            }
        }

        private void OnChangeShapeColorClick(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.DataContext is TimelineClip graphicClip)
            {
                // Preset colors carry their hex value in the menu item's Tag; an entry without a
                // string Tag does nothing.
                if (menuItem.Tag is string targetHex)
                {
                    if (DataContext is MediaPoolViewModel vm)
                    {
                        vm.ChangeTimelineShapeColor(graphicClip, targetHex);
                    }
                }
            }
        }

        private void OnChangeShapeColorCustomClick(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.DataContext is TimelineClip graphicClip)
            {
                if (DataContext is MediaPoolViewModel vm)
                {
                    // The current fill color prefills the input; the trimmed text is passed on
                    // unchanged for the view model to apply.
                    var dialog = new AppInputDialog(
                        "Edit Graphics Color...",
                        "Enter hex color (e.g. #F21D17):",
                        graphicClip.GraphicFillColor);
                    if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.InputText))
                    {
                        vm.ChangeTimelineShapeColor(graphicClip, dialog.InputText.Trim());
                    }
                }
            }
        }
    }
}
