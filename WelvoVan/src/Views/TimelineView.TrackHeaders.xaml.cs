using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelvoVan.Models;
using WelvoVan.ViewModels;
using WelvoVan.Services;
using System.Windows.Controls.Primitives;
using System.Collections.Generic;
using WelvoVan.UI.Strings;

namespace WelvoVan.Views
{
    /// <summary>
    /// Interaction logic for TimelineView.xaml
    /// </summary>
    public partial class TimelineView : UserControl
    {
        private void ApplyTransitionEasing(string easing)
        {
            _transEase = easing;
            var clip = this._transitionMenuTargetClip;
            if (clip is null) return;

            var vm = DataContext as global::WelvoVan.ViewModels.TimelineViewModel;
            if (vm is null) return;

            // In the transition mode only the clicked clip is a target. Every other mode expands
            // it to a target set through ResolveTransitionTargets.
            var affectedClips = this._transitionMenuMode == nameof(global::WelvoVan.UI.Strings.zh.OverlapInTransition)
            ? new global::System.Collections.Generic.List<global::WelvoVan.Models.TimelineClip> { clip }
            : this.ResolveTransitionTargets(clip);

            // If nothing resolves, clear the pending menu clip and return before any snapshot or
            // undo entry exists.
            if (affectedClips.Count == 0)
            {
                this._transitionMenuTargetClip = null;
                return;
            }

            // Before-state snapshots must all be taken before the switch writes any easing. Each
            // undo entry below pairs this state with a capture taken after the writes.
            var beforeSnapshots = new global::System.Collections.Generic.Dictionary<global::WelvoVan.Models.TimelineClip, global::WelvoVan.Services.ClipSnapshot>();
            foreach (var target in affectedClips)
            {
                CaptureTransitionSnapshot(target, beforeSnapshots);
            }

            // ── Apply easing ──
            switch (this._transitionMenuMode)
            {
                case nameof(global::WelvoVan.UI.Strings.zh.OverlapInEasingOut):
                    // Write the same easing string to FadeOutEasing on every selected clip,
                    // skipping clips whose tail edge carries a committed crossfade.
                    foreach (var target in affectedClips)
                    {
                        // Fade-out easing is written only when the clip has no End crossfade edge
                        // or its tail overlap span is zero or negative. A clip with a committed
                        // tail crossfade keeps its current easing.
                        if ((target.CrossfadeEdge & global::WelvoVan.Models.OverlapEdge.End) == 0 ||
                            target.TailOverlapSpan <= global::System.TimeSpan.Zero)
                            target.FadeOutEasing = easing;
                    }
                    break;

                case nameof(global::WelvoVan.UI.Strings.zh.OverlapInTransition):
                    // The head/tail flag comes from the menu that was opened. It picks the edge
                    // when only one clip is targeted.
                    var transitionFadeOut = this._transitionMenuIsHeadEdge;
                    // Transition: apply the easing to the clip's edges and to the other clips on its track.
                    foreach (var target in affectedClips)
                    {
                        // A clip found on no track is left unchanged, but its snapshot still
                        // produces an undo entry.
                        var track = vm.Tracks.FirstOrDefault(t => t.Clips.Contains(target));
                        if (track is not null)
                        {
                            // With several targets, both parts run for every clip. With a single
                            // target, only one part runs: true on the flag gives the start part,
                            // false gives the end part.
                            bool startsPart = affectedClips.Count > 1 || transitionFadeOut;
                            bool endsPart = affectedClips.Count > 1 || !transitionFadeOut;

                            if (startsPart)
                            {
                                // The target gets the true edge and every other clip on the track
                                // gets the opposite one. The end part below reverses this.
                                this.ApplyEasingToCrossfadeEdge(target, true, beforeSnapshots);
                                // ToList fixes the set of clips before CaptureNeighborSnapshot/ApplyEasingToCrossfadeEdge run, so the loop
                                // does not enumerate a collection those calls may change.
                                foreach (var interior in track.Clips.Where(c => c != target).ToList())
                                {
                                    // The snapshot dictionary is passed in, so clips beyond the
                                    // targets can be captured before they are modified.
                                    CaptureNeighborSnapshot(interior, beforeSnapshots);
                                    this.ApplyEasingToCrossfadeEdge(interior, false, beforeSnapshots);
                                }
                            }

                            if (endsPart)
                            {
                                this.ApplyEasingToCrossfadeEdge(target, false, beforeSnapshots);
                                foreach (var interior in track.Clips.Where(c => c != target).ToList())
                                {
                                    CaptureNeighborSnapshot(interior, beforeSnapshots);
                                    this.ApplyEasingToCrossfadeEdge(interior, true, beforeSnapshots);
                                }
                            }
                        }
                    }
                    break;

                default:
                    foreach (var clip2 in affectedClips)
                    {
                        // This mirrors the fade-out rule for the head edge: a clip with a
                        // committed Start crossfade and a positive head overlap keeps its fade-in
                        // easing.
                        if ((clip2.CrossfadeEdge & global::WelvoVan.Models.OverlapEdge.Start) == 0 ||
                               clip2.HeadOverlapSpan <= global::System.TimeSpan.Zero)
                            clip2.FadeInEasing = easing;

                    }
                    break;
            }

            // ── Record undo ──
            string description = this._transitionMenuMode switch
            {
                var edge when edge == nameof(global::WelvoVan.UI.Strings.zh.OverlapInTransition) => this._transitionMenuIsHeadEdge ? nameof(global::WelvoVan.UI.Strings.zh.OverlapInTransitionEasingIn) : nameof(global::WelvoVan.UI.Strings.zh.OverlapInTransitionEasingOut),
                var out_ when out_ == nameof(global::WelvoVan.UI.Strings.zh.OverlapInEasingOut) => nameof(global::WelvoVan.UI.Strings.zh.OverlapInEasingOutDescription),
                _ => nameof(global::WelvoVan.UI.Strings.zh.OverlapInStepDescription)
            };

            // With three clips and "Linear", this gives "<description>: Linear (3 clips)". With
            // one clip the count is omitted.
            var actionDescription = affectedClips.Count <= 1
                ? $"{description}: {easing}"
                : $"{description}: {easing} ({affectedClips.Count} clips)";

            var undoAction = new global::System.Collections.Generic.List<global::WelvoVan.Services.IUndoableAction>();
            // One entry is created per snapshotted clip. This can include track neighbours
            // captured by CaptureNeighborSnapshot, not just affectedClips.
            foreach (var (target, before) in beforeSnapshots)
            {
                undoAction.Add(new global::WelvoVan.Services.ModifyClipFullStateAction(
                    target,
                    before,
                    global::WelvoVan.Services.ClipSnapshot.Capture(target),
                    vm.NotifyClipModified,
                    actionDescription));
            }
            if (undoAction.Count > 0)
            {
                var undo = vm.UndoRedoService;
                if (undo is not null)
                {
                    // A single change is recorded as is. Several are wrapped in one CompoundAction
                    // so a single undo reverts them all.
                    undo.Record(undoAction.Count == 1
                        ? undoAction[0]
                        : new global::WelvoVan.Services.CompoundAction(undoAction, actionDescription));
                }
            }

            // Re-select the clip after the menu interaction.
            if (affectedClips.Count == 1)
            {
                // Reselection happens only for a single target, so a multi-clip application does
                // not collapse the selection to one clip.
                vm.SelectClip(clip);
            }
            vm.NotifyClipModified();

            // The pending menu clip is cleared so the next menu interaction starts without it.
            this._transitionMenuTargetClip = null;
        }

    }



    public partial class TimelineView
    {
        // Fires on any mouse-down inside the track header column.
        // If any track is inline-editing its name, cancel it unless the click landed on
        // that track's TextBox (in which case the TextBox retains focus and editing continues).
        private void OnTrackHeaderPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Walk visual parents so we don't cancel when the user is interacting with
            // the TextBox that is actively editing (LostFocus will handle that path).
            var source = e.OriginalSource as DependencyObject;
            // Clicks on resize thumbs, buttons or text boxes are left to their own handling and
            // never cancel a rename.
            if (source is not null &&
                (FindVisualParent<Thumb>(source) is not null ||
                 FindVisualParent<ButtonBase>(source) is not null ||
                 FindVisualParent<TextBox>(source) is not null))
                return;

            var vm = GetTimelineViewModel();
            if (vm is null) return;

            // Only the first track in edit mode is cancelled.
            var editingTrack = vm.Tracks.FirstOrDefault(t => t.IsEditingName);
            if (editingTrack is null) return;

            if (e.OriginalSource is DependencyObject dep)
            {
                FindVisualParent<TextBox>(dep);
            }

            vm.CancelTrackRename(editingTrack);
        }

        // Single-click on a track header area performs simple track selection.
        private void OnTrackHeaderClick(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is FrameworkElement fe)) return;
            var track = fe.DataContext as TimelineLayer;
            var vm = DataContext as global::WelvoVan.ViewModels.TimelineViewModel;
            if (track is null || vm is null) return;

            // Modifiers are read at click time. Ctrl toggles the track and Shift extends a range.
            var useToggle = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            var useRange = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

            // Focus the TimelineView so the global KeyBinding for Delete is enabled.
            base.Focus();

            vm.SelectTrack(track, useToggle, useRange);

            // Sync the delete-target memory so Delete removes the track rather than clips
            // when we are in header-selection context rather than lane-selection context.
            if (vm.MainViewModel is not null)
                vm.MainViewModel.DeleteMemory = global::WelvoVan.ViewModels.DeleteTargetMemory.LayerHeader;

            // Sync the vertical zoom slider to the track that ended up selected.
            SyncHeightSliderTo(vm, track.IsSelected
                ? track
                : vm.Tracks.FirstOrDefault(t => t.IsSelected) ?? vm.Tracks.FirstOrDefault());

            e.Handled = true;
        }

        /// <summary>
        /// Sets the vertical zoom slider to reflect <paramref name="track"/>'s current height.
        /// The slider's apply handler is suppressed for the duration so the value change
        /// does not resize the row we just selected.
        /// </summary>
        private void SyncHeightSliderTo(global::WelvoVan.ViewModels.TimelineViewModel vm, TimelineLayer? track)
        {
            if (TrackHeightSlider is null || track is null) return;
            // The reference height falls back to 80 when the default is not positive. For example,
            // a 120 px track against 80 gives 1.5, then clamped to the slider range.
            double refHeight = vm.DefaultLayerHeight > 0 ? vm.DefaultLayerHeight : TimelineLayer.DefaultHeight;
            // The flag must be set before the assignment and cleared after it. Otherwise the
            // slider's change handler would resize the row being synced.
            _suppressSliderCallbacks = true;   // suppress ApplyingHeightSlider side-effects
            TrackHeightSlider.Value = System.Math.Clamp(track.Height / refHeight, TrackHeightSlider.Minimum, TrackHeightSlider.Maximum);
            _suppressSliderCallbacks = false;
        }

        // Starting a height-resize gesture clears stale pre-drag heights; DragDelta records them
        // so that the full drag can be committed as one undoable SetTrackHeightsAction.
        private void OnTrackHeaderResizeDragStarted(object sender, DragStartedEventArgs e)
        {
            _headerResizeOldHeights?.Clear();
        }

        private void OnTrackHeaderResizeDragDelta(object sender, DragDeltaEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            var track = fe.DataContext as TimelineLayer;
            if (track is null) return;

            // Snapshot first-drag height for undo.
            if (_headerResizeOldHeights is null) _headerResizeOldHeights = new global::System.Collections.Generic.Dictionary<TimelineLayer, double>();
            // Only the first delta for a track stores its height, so the undo keeps the pre-drag
            // value rather than an intermediate one.
            if (!_headerResizeOldHeights.ContainsKey(track)) _headerResizeOldHeights[track] = track.Height;

            // Height stays within 30–300. For example, 290 plus a 25 px drag gives 300.
            var newH = global::System.Math.Clamp(track.Height + e.VerticalChange, TimelineLayer.MinHeight, 300.0);
            track.Height = newH;
            track.IsHeightCustomised = true;

            if (DataContext is global::WelvoVan.ViewModels.TimelineViewModel vm)
            {
                // Ensure the track is selected so the slider stays in sync with
                // what is actually being resized.
                if (!track.IsSelected)
                    vm.SelectTrack(track, false, false);

                // The slider handler suppresses itself while syncing, so this is safe mid-drag.
                SyncHeightSliderTo(vm, track);
            }

            e.Handled = true;
        }

        private void OnTrackHeaderResizeDragCompleted(object sender, DragCompletedEventArgs e)
        {
            var snapshots = _headerResizeOldHeights;
            // The dictionary is detached before anything else, so the next drag starts empty even
            // if this one records nothing.
            _headerResizeOldHeights = null;
            if (snapshots is null || snapshots.Count == 0) return;

            // The 0.01 tolerance drops tracks that were dragged back to their starting height. If
            // all are dropped, nothing is recorded.
            var changes = snapshots
                .Where(kv => global::System.Math.Abs(kv.Value - kv.Key.Height) > 0.01)
                .Select(kv => (kv.Key, OldHeight: kv.Value, NewHeight: kv.Key.Height))
                .ToList();

            if (changes.Count == 0) return;

            GetTimelineViewModel()?.UndoRedoService?.Record(
                new WelvoVan.Services.SetTrackHeightsAction(changes));
            GetTimelineViewModel()?.RefreshFilmstripsForZoom();
        }

        // --- Keep the header column width in sync with the left panel ---
        private void OnHeaderSplitterDragDelta(object sender, DragDeltaEventArgs e)
        {
            if (TrackHeaderColumn is null || LeftPanelContainer is null) return;
            // The header column copies the left panel's measured width on each splitter move.
            TrackHeaderColumn.Width = new GridLength(LeftPanelContainer.ActualWidth);
        }

        // WPF column Width="Auto" fires changes after a layout measurement pass that can
        // arrive after our DragDelta handler, so we also sync unconditionally here.
        private void OnLeftPanelContainerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (TrackHeaderColumn is null) return;
            // Zero widths from intermediate layout passes are ignored so the column is not
            // collapsed.
            if (e.NewSize.Width > 0)
                TrackHeaderColumn.Width = new GridLength(e.NewSize.Width);
        }

        // --- Empty-space click: clear selection when clicking outside any header ---
        private void OnTrackHeadersScrollViewerPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var source = e.OriginalSource as DependencyObject;
            if (source is not null)
            {
                // Clicks inside a track header (a Border whose DataContext is the layer)
                // keep the current selection.
                var border = FindVisualParent<Border>(source);
                // A Border bound to a TimelineLayer marks a track header. Clicks there keep the
                // current selection.
                if (border is not null && border.DataContext is TimelineLayer)
                    return;
            }

            if (DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
            {
                // Ctrl or Shift keeps the clip selection, but tracks are still deselected.
                if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == ModifierKeys.None)
                    vm.SelectClip(null);
                vm.DeselectAllTracks();
                base.Focus();
            }
        }

        private void OnTrackHeadersScrollViewerMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The bubbling event reuses the preview logic.
            OnTrackHeadersScrollViewerPreviewMouseDown(sender, e);
        }

        private void OnTrackHeadersFooterPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Skip the deselect when the user clicked on the height slider; resetting
            // clip + track selection on every slider drag would wipe context.
            var source = e.OriginalSource as DependencyObject;
            // Any slider descendant counts, including its thumb and track.
            if (source is not null && FindVisualParent<Slider>(source) is not null)
                return;

            if (DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
            {
                if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == ModifierKeys.None)
                    vm.SelectClip(null);
                vm.DeselectAllTracks();
                base.Focus();
            }
        }

        /// <summary>
        /// Clicking on the timeline toolbar's empty areas clears clip selection and track
        /// selection. Only clicks whose original source is a Border, Grid or Panel surface
        /// reset the selection.
        /// </summary>
        private void OnTimelineToolbarMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Important: do not reset focus on every toolbar click, otherwise an existing
            // delete-target memory such as Library gets overwritten by a stale Timeline context.
            if (DataContext is WelvoVan.ViewModels.TimelineViewModel vm
                && e.OriginalSource is Border or global::System.Windows.Controls.Grid or Panel)
            {
                // Same modifier rule as the header column. Focus is deliberately not taken here.
                if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == ModifierKeys.None)
                    vm.SelectClip(null);
                vm.DeselectAllTracks();
            }
        }

        // Sequence tabs: a double-click renames the sequence; dragging a tab out past its own edges
        // and dropping it on another tab moves it to that tab's place.
        private void OnTimelineTabDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement { DataContext: TimelineSequence sequence } && DataContext is TimelineViewModel vm
                && AppInputDialog.Show(Window.GetWindow(this), "Enter a new name for this timeline:", "Rename Timeline", sequence.Name) is { } name)
                vm.RenameTimeline(sequence, name);
        }

        private void OnTimelineTabPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && sender is FrameworkElement { DataContext: TimelineSequence sequence } tab
                && (e.GetPosition(tab).X < 0 || e.GetPosition(tab).X > tab.ActualWidth))
                DragDrop.DoDragDrop(tab, sequence, DragDropEffects.Move);
        }

        private void OnTimelineTabDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(typeof(TimelineSequence)) is TimelineSequence dragged
                && sender is FrameworkElement { DataContext: TimelineSequence target } && DataContext is TimelineViewModel vm)
            {
                vm.ReorderTimeline(vm.Timelines.IndexOf(dragged), vm.Timelines.IndexOf(target));
                e.Handled = true;
            }
        }

        /// <summary>Double-clicking a layer name badge immediately starts inline editing (pencil).</summary>
        private void OnLayerNameBadgeMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Single clicks fall through to the header's normal selection.
            if (e.ClickCount != 2) return;
            if (sender is not FrameworkElement fe) return;
            var layer = fe.DataContext as TimelineLayer;
            if (layer is null) return;

            // Double-click on the name badge begins inline rename (pencil-style) — route through
            // the shared helper so timeline header triggers the same path the context-menu
            // Rename entry uses.
            var vm = GetTimelineViewModel();
            // Without a view model, edit mode is set directly on the layer.
            if (vm is not null)
                vm.RenameTrack(layer);
            else
                layer.IsEditingName = true;

            e.Handled = true;
        }

        private void OnLayerNameTextBoxLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                // Focusing and selecting all lets typing replace the whole name at once.
                tb.Focus();
                tb.SelectAll();
            }
        }

        private void OnLayerNameTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox tb) return;
            var layer = tb.DataContext as TimelineLayer;
            if (layer is null) return;

            var vm = GetTimelineViewModel();

            if (e.Key == Key.Enter)
            {
                // Edit mode is cleared before committing. The LostFocus that follows then sees
                // false and does not commit a second time.
                layer.IsEditingName = false;
                if (vm is not null) vm.CommitTrackRename(layer);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Without a view model, the layer restores its own name.
                if (vm is not null) vm.CancelTrackRename(layer);
                else layer.CancelRename();
                e.Handled = true;
            }
        }

        private void OnLayerNameTextBoxLostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox tb) return;
            var layer = tb.DataContext as TimelineLayer;
            if (layer is null) return;

            // Only commit when we were still in edit mode; a rename that was already
            // committed or cancelled must not be applied again here.
            if (!layer.IsEditingName) return;
            // Edit mode is cleared first so a later Enter or focus change cannot commit again.
            layer.IsEditingName = false;

            var vm = GetTimelineViewModel();
            if (vm is not null) vm.CommitTrackRename(layer);
        }

        // Right-click should also select the track (so the context menu applies to the clicked track).
        private void OnTrackHeaderRightClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            var track = fe.DataContext as TimelineLayer;
            var vm = DataContext as global::WelvoVan.ViewModels.TimelineViewModel;
            if (track is null || vm is null) return;

            // Context menu: clear clip selection so the context menu targets the track, not clips
            vm.DeselectAllClips();
            // Select the track so bulk context-menu actions apply to it.
            vm.SelectTrack(track, false, false);
            // Clips are deselected and the track is selected before the menu opens, so menu
            // actions see that state.
            ShowTrackContextMenu(track);
            e.Handled = true;
        }

        private void OnTrackLaneRightClick(object sender, MouseButtonEventArgs e)
        {
            var vm = DataContext as TimelineViewModel;
            // The zero-scale guard keeps the time conversion below from dividing by zero.
            if (vm is null || vm.PixelsPerSecond <= 0) return;

            TimelineLayer? track = null;
            // The track comes from DataContext, or otherwise from an in-range integer Tag used as
            // an index.
            if (sender is FrameworkElement fe && fe.DataContext is TimelineLayer layer)
                track = layer;
            else if (sender is FrameworkElement feTag && feTag.Tag is int idx && idx >= 0 && idx < vm.Tracks.Count)
                track = vm.Tracks[idx];

            // Locked or unresolved lanes swallow the click so no other menu opens.
            if (track is null || track.IsLocked) { e.Handled = true; return; }

            vm.DeselectAllClips();
            vm.SelectTrack(track, false, false);

            var pos = e.GetPosition((IInputElement)sender);
            // At 100 px per second, x = 250 gives 2.5 s. Negative x clamps to zero.
            TimeSpan clickTime = TimeSpan.FromSeconds(
                Math.Max(0, pos.X / vm.PixelsPerSecond));

            // A click on a clip returns without handling the event, so the clip's own handling
            // applies.
            if (track.GetClipAt(clickTime) is not null) return;

            var menu = new ContextMenu();

            var pasteItem = new MenuItem
            {
                Header = CoreUiStrings.Get(ZhUnits.T2177e74e_ff75_53c2_9707_73076cf1c633),
                Icon = CreateMenuIcon("ContentPaste", null)
            };
            // Each handler fetches the view model again when clicked rather than reusing the one
            // captured here.
            pasteItem.Click += (_, _) =>
            {
                GetTimelineViewModel()?.PasteAtPosition(clickTime);
            };
            menu.Items.Add(pasteItem);

            var emptyClipItem = new MenuItem
            {
                Header = CoreUiStrings.Get(ZhUnits.T677c232f_1711_5082_bdf2_b78caa2ffb04),
                Icon = CreateMenuIcon("FileDocumentAddOutline", null)
            };
            emptyClipItem.Click += (_, _) =>
            {
                GetTimelineViewModel()?.AddEmptyClipAt(clickTime, track);
            };
            menu.Items.Add(emptyClipItem);

            menu.Items.Add(new Separator());

            var playbackItem = new MenuItem
            {
                Header = CoreUiStrings.Get(ZhUnits.T895be14f_8725_5472_ae07_094b1d1712aa),
                Icon = CreateMenuIcon("ArrowRight", null)
            };
            playbackItem.Click += (_, _) =>
            {
                GetTimelineViewModel()?.SetPlayhead(clickTime);
            };
            menu.Items.Add(playbackItem);

            var firstFrameItem = new MenuItem
            {
                Header = CoreUiStrings.Get(ZhUnits.Tc0daa55c_5c59_5da8_afce_ddb778871329),
                Icon = CreateMenuIcon("LoginVariant", null)
            };
            firstFrameItem.Click += (_, _) =>
            {
                var vmLocal = GetTimelineViewModel();
                if (vmLocal is not null)
                    vmLocal.SetPlayhead(track.StartTime);
            };
            menu.Items.Add(firstFrameItem);

            var lastFrameItem = new MenuItem
            {
                Header = CoreUiStrings.Get(ZhUnits.Ted4203e4_c094_54ea_ac67_d47c467f678b),
                Icon = CreateMenuIcon("LoginVariant", null)
            };
            lastFrameItem.Click += (_, _) =>
            {
                var vmLocal = GetTimelineViewModel();
                if (vmLocal is not null)
                    vmLocal.SetPlayhead(track.EndTime);
            };
            menu.Items.Add(lastFrameItem);
            menu.Items.Add(new Separator());

            // The previous clip ends at or before the click, and the next one starts at or after
            // it. Both must exist for a gap entry.
            var lastClip = track.Clips.Where(c => c.EndTime <= clickTime)
                                      .OrderByDescending(c => c.EndTime).FirstOrDefault();
            var nextClip = track.Clips.Where(c => c.StartTime >= clickTime)
                                      .OrderBy(c => c.StartTime).FirstOrDefault();
            if (lastClip is not null && nextClip is not null)
            {
                var lastClipEndTime = lastClip.EndTime;
                var nextClipStartTime = nextClip.StartTime;
                var gap = nextClipStartTime - lastClipEndTime;

                // Gaps of 20 ms or less get no entry. For example, clips ending at 4.000 s and
                // starting at 4.015 s show nothing.
                if (gap > TimeSpan.FromMilliseconds(20))
                {
                    menu.Items.Add(new Separator());
                    var gapItem = new MenuItem
                    {
                        Header = $"{CoreUiStrings.Get(ZhUnits.Tdc5856d4_9bad_5b95_b3bd_2ebd7087a663)}{Models.Timecode.FromTimeSpan(gap)}{CoreUiStrings.Get(ZhUnits.T95f6fbb4_19208cde)}",
                        FontWeight = System.Windows.FontWeights.SemiBold
                    };
                    gapItem.Click += (_, _) =>
                    {
                        var vmLocal = GetTimelineViewModel();
                        if (vmLocal is null) return;
                        var startSecs = Math.Max(0, lastClipEndTime.TotalSeconds);
                        // The end is kept no earlier than the start, so the navigated range is
                        // never negative.
                        var endSecs = Math.Max(startSecs, nextClipStartTime.TotalSeconds);
                        vmLocal.NavigateClipView(startSecs, endSecs);
                    };
                    menu.Items.Add(gapItem);
                }
            }

            var markerCount      = vm.Markers.Count;
            // Both counts cover the whole timeline, not only the clicked track.
            var emptyLaneCount   = vm.Tracks.Count(t => t.Clips.Count == 0);
            if (markerCount > 0 || emptyLaneCount > 0)
            {
                menu.Items.Add(new Separator());

                if (markerCount > 0)
                {
                    var clearMarkersItem = new MenuItem
                    {
                        Header = $"{CoreUiStrings.Get(ZhUnits.Tf04e1dd7_b146_571b_a64b_f2e171afd631)}{markerCount}{CoreUiStrings.Get(ZhUnits.T95f6fbb4_19208cde)}",
                        Icon   = CreateMenuIcon("MapMarkerOffOutline", null)
                    };
                    clearMarkersItem.Click += (_, _) => { GetTimelineViewModel()?.ClearAllMarkers(); };
                    menu.Items.Add(clearMarkersItem);
                }
                if (emptyLaneCount > 0)
                {
                    var deleteEmptyLanesItem = new MenuItem
                    {
                        Header = $"{CoreUiStrings.Get(ZhUnits.T2f8ab813_9130_5f1c_b940_9731915f68b7)}{emptyLaneCount}{CoreUiStrings.Get(ZhUnits.T5641d8d7_eb55_58c8_a001_b85a8a60834a)}",
                        Icon   = CreateMenuIcon("MapMarkerOffOutline", null)
                    };
                    deleteEmptyLanesItem.Click += (_, _) => { GetTimelineViewModel()?.ClearEmptyLanes(); };
                    menu.Items.Add(deleteEmptyLanesItem);
                }
            }

            // The menu is opened directly, so it is not tied to any element's ContextMenu
            // property.
            menu.IsOpen = true;
            e.Handled = true;
        }
    }
}
