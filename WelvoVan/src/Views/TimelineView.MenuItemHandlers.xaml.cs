/*
 * Handles the timeline's clip context-menu items and clip badge clicks by resolving a clip and a
 * view model and passing the work to them. Most handlers take the TimelineViewModel from this
 * view's DataContext and the clip from GetContextMenuClip(sender), then call a command or method
 * on it. The replace handlers instead use the MainViewModel found on the application's main
 * window. The add-clip handlers share one placement rule: when a clip was clicked, they make a new
 * track above it that matches its start and length, and otherwise they place the clip at the
 * playhead. The rename and colour edits are applied straight away and then recorded for undo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.ViewModels;

namespace WelvoVan.Views
{
    public partial class TimelineView : UserControl
    {
        /// <summary>
        /// Turns 3D on or off either for the whole selection or for a single clip, and picks one
        /// direction for every affected clip.
        /// </summary>
        private void OnToggleSpace3DMenuItemClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var vm = this.DataContext as TimelineViewModel;
                if (vm != null)
                {
                    // The selection is read across all tracks, so one toggle can span several
                    // layers.
                    var contextClip = GetContextMenuClip(sender);
                    var selectedClips = vm.Tracks.SelectMany(t => t.Clips).Where(c => c.IsSelected).ToList();
                    
                    List<TimelineClip> visualClips;
                    // Acting on a clicked clip that is part of a larger selection applies to every
                    // selected clip that has visual presence or is an adjustment clip. Example:
                    // three clips are selected and one of them has neither flag, so two clips are
                    // toggled.
                    if (contextClip != null && contextClip.IsSelected && selectedClips.Count > 1)
                    {
                        visualClips = selectedClips.Where(c => c.HasVisualPresence || c.IsAdjustmentClip).ToList();
                    }
                    else if (contextClip != null)
                    {
                        // An unselected clicked clip, or the only selected clip, is toggled on its
                        // own, and the visual filter is not applied.
                        visualClips = new List<TimelineClip> { contextClip };
                    }
                    else
                    {
                        // Without a clicked clip, the filtered selection is used. If nothing is
                        // selected, the list is empty.
                        visualClips = selectedClips.Where(c => c.HasVisualPresence || c.IsAdjustmentClip).ToList();
                    }
                    
                    // An empty list means there is nothing to apply, so the handler ends without a
                    // change.
                    if (visualClips.Count > 0)
                    {
                        // With a clicked clip, the new state is the opposite of that clip's state,
                        // and it is applied to all clips in the list. Example: the clicked clip is
                        // off and two other selected clips are on, so all three end up on. Without
                        // a clicked clip, the toggle enables unless every clip is already 3D, so a
                        // mixed selection is switched on.
                        bool shouldEnableSpace3D = contextClip != null ? !contextClip.IsSpace3D : !visualClips.All(c => c.IsSpace3D);
                        ApplySpace3DState(vm, visualClips, shouldEnableSpace3D);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged rather than rethrown, so an exception does not leave the
                // event handler.
                WelvoVan.Services.AppLogger.LogError(Strings.G_TogglingSpace3DError + ex.Message, "ToggleSpace3DMenuItemClick", ex);
            }
        }

        /// <summary>
        /// Uses the same multi-selection rule as the menu toggle, but the clip comes from the
        /// badge's DataContext.
        /// </summary>
        private void OnClip3DBadgeButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is FrameworkElement element && element.DataContext is TimelineClip clip)
                {
                    var vm = this.DataContext as TimelineViewModel;
                    if (vm != null)
                    {
                        var selectedClips = vm.Tracks.SelectMany(t => t.Clips).Where(c => c.IsSelected).ToList();
                        
                        List<TimelineClip> visualClips;
                        // A badge on a clip inside a multi-selection acts on all selected clips
                        // that are visual or adjustment clips.
                        if (clip.IsSelected && selectedClips.Count > 1)
                        {
                            visualClips = selectedClips.Where(c => c.HasVisualPresence || c.IsAdjustmentClip).ToList();
                        }
                        else
                        {
                            // Otherwise only the clicked clip changes, and it becomes the
                            // selection, so later selection-based commands target it.
                            visualClips = new List<TimelineClip> { clip };
                            vm.SelectClip(clip);
                        }

                        if (visualClips.Count > 0)
                        {
                            // The direction always follows the clicked clip, even when other
                            // selected clips differ.
                            bool shouldEnableSpace3D = !clip.IsSpace3D;
                            ApplySpace3DState(vm, visualClips, shouldEnableSpace3D);
                        }

                        // Marked handled so the badge click does not bubble to parent elements.
                        // This is only set when a view model was found.
                        e.Handled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged under the same context name as the menu toggle.
                WelvoVan.Services.AppLogger.LogError(Strings.G_TogglingSpace3DError + ex.Message, "ToggleSpace3DMenuItemClick", ex);
            }
        }

        /// <summary>
        /// Adds a box shape clip, using the shared placement rule.
        /// </summary>
        private void OnAddShapeClipMenuItemClick(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as TimelineViewModel;
            if (vm != null)
            {
                var clip = GetContextMenuClip(sender);
                if (clip != null)
                {
                    // Prefers the clip's TrackIndex when it is within range, and otherwise
                    // searches for the track that contains the clip. If both fail, targetTrack is
                    // null.
                    var targetTrack = clip.TrackIndex >= 0 && clip.TrackIndex < vm.Tracks.Count
                        ? vm.Tracks[clip.TrackIndex]
                        : vm.Tracks.FirstOrDefault(t => t.Clips.Contains(clip));
                    // The new clip goes on a fresh track directly above, so it overlays the
                    // clicked clip instead of colliding with it.
                    var newLayer = vm.CreateTrackAbove(targetTrack);
                    // A zero or negative duration falls back to five seconds. Example: a clip of
                    // 00:00:00 gives a 5 s box, while a 12 s clip gives a 12 s box.
                    var duration = clip.Duration > TimeSpan.Zero ? clip.Duration : TimeSpan.FromSeconds(5);
                    vm.AddShapeClip(newLayer, clip.StartTime, GraphicShapeType.Box, duration);
                }
                else
                {
                    // With no clicked clip, the target is the first unlocked track that is
                    // selected or highlighted, and otherwise the first unlocked track. If every
                    // track is locked, the target is null.
                    var targetLayer = vm.Tracks.FirstOrDefault(t => (t.IsSelected || t.IsHighlighted) && !t.IsLocked)
                                     ?? vm.Tracks.FirstOrDefault(t => !t.IsLocked);
                    // Placed at the playhead with no duration, so the length comes from
                    // AddShapeClip's default.
                    vm.AddShapeClip(targetLayer, vm.PlayheadPosition, GraphicShapeType.Box);
                }
            }
        }

        /// <summary>
        /// Same placement rules as the box handler, producing a circle shape.
        /// </summary>
        private void OnAddCircleShapeClipMenuItemClick(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as TimelineViewModel;
            if (vm != null)
            {
                var clip = GetContextMenuClip(sender);
                if (clip != null)
                {
                    var targetTrack = clip.TrackIndex >= 0 && clip.TrackIndex < vm.Tracks.Count
                        ? vm.Tracks[clip.TrackIndex]
                        : vm.Tracks.FirstOrDefault(t => t.Clips.Contains(clip));
                    var newLayer = vm.CreateTrackAbove(targetTrack);
                    var duration = clip.Duration > TimeSpan.Zero ? clip.Duration : TimeSpan.FromSeconds(5);
                    vm.AddShapeClip(newLayer, clip.StartTime, GraphicShapeType.Circle, duration);
                }
                else
                {
                    var targetLayer = vm.Tracks.FirstOrDefault(t => (t.IsSelected || t.IsHighlighted) && !t.IsLocked)
                                     ?? vm.Tracks.FirstOrDefault(t => !t.IsLocked);
                    vm.AddShapeClip(targetLayer, vm.PlayheadPosition, GraphicShapeType.Circle);
                }
            }
        }

        /// <summary>
        /// Same placement rules as the shape handlers, adding a text clip instead.
        /// </summary>
        private void OnAddTextClipMenuItemClick(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as TimelineViewModel;
            if (vm != null)
            {
                var clip = GetContextMenuClip(sender);
                if (clip != null)
                {
                    var targetTrack = clip.TrackIndex >= 0 && clip.TrackIndex < vm.Tracks.Count
                        ? vm.Tracks[clip.TrackIndex]
                        : vm.Tracks.FirstOrDefault(t => t.Clips.Contains(clip));
                    var newLayer = vm.CreateTrackAbove(targetTrack);
                    var duration = clip.Duration > TimeSpan.Zero ? clip.Duration : TimeSpan.FromSeconds(5);
                    vm.AddTextClip(newLayer, clip.StartTime, duration);
                }
                else
                {
                    var targetLayer = vm.Tracks.FirstOrDefault(t => (t.IsSelected || t.IsHighlighted) && !t.IsLocked)
                                     ?? vm.Tracks.FirstOrDefault(t => !t.IsLocked);
                    vm.AddTextClip(targetLayer, vm.PlayheadPosition);
                }
            }
        }

        /// <summary>
        /// Same placement rules, adding an adjustment clip on the new or chosen track.
        /// </summary>
        private void OnAddAdjustmentClipMenuItemClick(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as TimelineViewModel;
            if (vm != null)
            {
                var clip = GetContextMenuClip(sender);
                if (clip != null)
                {
                    var targetTrack = clip.TrackIndex >= 0 && clip.TrackIndex < vm.Tracks.Count
                        ? vm.Tracks[clip.TrackIndex]
                        : vm.Tracks.FirstOrDefault(t => t.Clips.Contains(clip));
                    var newLayer = vm.CreateTrackAbove(targetTrack);
                    var duration = clip.Duration > TimeSpan.Zero ? clip.Duration : TimeSpan.FromSeconds(5);
                    vm.AddAdjustmentClip(newLayer, clip.StartTime, duration);
                }
                else
                {
                    var targetLayer = vm.Tracks.FirstOrDefault(t => (t.IsSelected || t.IsHighlighted) && !t.IsLocked)
                                     ?? vm.Tracks.FirstOrDefault(t => !t.IsLocked);
                    vm.AddAdjustmentClip(targetLayer, vm.PlayheadPosition);
                }
            }
        }

        private void OnRebuildAudioPeaksMenuItemClick(object sender, RoutedEventArgs e)
        {
            GetContextMenuClip(sender);
        }

        /// <summary>
        /// Runs the command with a null parameter. Unlike split and trim, the clicked clip is not
        /// passed, so the command works from view-model state.
        /// </summary>
        private void OnCutClipsMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is TimelineViewModel vm)
            {
                vm.CutClipsCommand.Execute(null);
            }
        }

        private void OnCopyClipsMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is TimelineViewModel vm)
            {
                vm.CopyClipsCommand.Execute(null);
            }
        }

        private void OnDeleteClipMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is TimelineViewModel vm)
            {
                vm.DeleteSelectedClipCommand.Execute(null);
            }
        }

        /// <summary>
        /// Routes the plain replace item to the file-based replace.
        /// </summary>
        private void OnReplaceClipMenuItemClick(object sender, RoutedEventArgs e)
        {
            OnReplaceClipFromFileClick(sender, e);
        }

        /// <summary>
        /// The flow is: choose a file, ask how far to replace, then either swap the media
        /// everywhere or ingest the file and replace only this clip. Because the handler is async
        /// void, the menu click returns at the first await.
        /// </summary>
        private async void OnReplaceClipFromFileClick(object sender, RoutedEventArgs e)
        {
            var clip = GetContextMenuClip(sender);
            if (clip == null) return;
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Replace media for " + clip.Name,
                Filter = "All supported media|*.mp4;*.mov;*.avi;*.mkv;*.wmv;*.mp3;*.wav;*.flac;*.aac;*.m4a;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|Video files|*.mp4;*.mov;*.avi;*.mkv;*.wmv|Audio files|*.mp3;*.wav;*.flac;*.aac;*.m4a|Image files|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|All files|*.*"
            };
            // ShowDialog returns a nullable bool, and only an explicit true continues. Cancelling
            // ends the handler.
            if (dlg.ShowDialog() != true) return;

            var filePath = dlg.FileName;
            // Replacement lives on the main window's view model, not on this view's timeline view
            // model. If it is missing, nothing happens.
            var mainVm = System.Windows.Application.Current?.MainWindow?.DataContext as MainViewModel;
            if (mainVm == null) return;
            // Whole media replaces the file under every clip that uses it; clip only goes on below.
            var mode = ReplaceClipDialog.Show(Window.GetWindow(this));
            // None ends the handler. WholeMedia hands the file to ReplaceWholeClipAsync and
            // returns, so no ingestion runs here.
            if (mode == ReplaceClipMode.None) return;
            if (mode == ReplaceClipMode.WholeMedia) { await mainVm.ReplaceWholeClipAsync(clip, filePath); return; }

            WelvoVan.Services.MediaIngestionService.MediaIngestionResult result;
            // The type is chosen from the file extension. An unclassified file, such as one picked
            // through the All files filter, ends the handler silently.
            switch (MediaIngestionService.ClassifyExtension(filePath))
            {
                case MediaType.Video:
                    // Only video ingestion is awaited. Audio and image ingestion return their
                    // results directly.
                    result = await MediaIngestionService.IngestVideoAsync(filePath, mainVm);
                    break;
                case MediaType.Audio:
                    result = MediaIngestionService.IngestAudio(filePath, mainVm);
                    break;
                case MediaType.Image:
                    result = MediaIngestionService.IngestImage(filePath, mainVm);
                    break;
                default:
                    return;
            }

            // The new clip keeps the old start, and its end is the start plus the ingested net
            // length. Example: a start of 10 s and a NetDurationSeconds of 4.5 give an outpoint of
            // 14.5 s.
            var outpoint = clip.StartTime + TimeSpan.FromSeconds(result.NetDurationSeconds);
            mainVm.ReplaceClip(clip, result.Media, clip.StartTime, outpoint, result.IsStaticImage, result.IsAudioOnly);
        }

        /// <summary>
        /// Replaces the clicked clip with the item currently selected in the media pool. Adjustment
        /// clips are skipped.
        /// </summary>
        private void OnReplaceClipFromPoolClick(object sender, RoutedEventArgs e)
        {
            var clip = GetContextMenuClip(sender);
            if (clip == null || clip.IsAdjustmentClip) return;
            var mainVm = System.Windows.Application.Current?.MainWindow?.DataContext as MainViewModel;
            if (mainVm == null) return;

            var selected = mainVm.MediaPool?.SelectedMediaItem;
            // With no pool selection, the user is told to pick one and the clip is left unchanged.
            if (selected == null)
            {
                MessageBox.Show(Strings.OFM_SelectClipInMediaPool, Strings.OFM_SelectClipTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            mainVm.ReplaceClipWithMediaItem(clip, selected);
        }

        /// <summary>
        /// The graphic replacements skip adjustment clips and do nothing when there is no main view
        /// model.
        /// </summary>
        private void OnReplaceClipWithTextClick(object sender, RoutedEventArgs e)
        {
            var clip = GetContextMenuClip(sender);
            if (clip == null || clip.IsAdjustmentClip) return;
            var mainVm = System.Windows.Application.Current?.MainWindow?.DataContext as MainViewModel;
            mainVm?.ReplaceClipWithGraphic(clip, GraphicKind.Text);
        }

        private void OnReplaceClipWithBoxClick(object sender, RoutedEventArgs e)
        {
            var clip = GetContextMenuClip(sender);
            if (clip == null || clip.IsAdjustmentClip) return;
            var mainVm = System.Windows.Application.Current?.MainWindow?.DataContext as MainViewModel;
            mainVm?.ReplaceClipWithGraphic(clip, GraphicKind.Shape, GraphicShapeType.Box);
        }

        private void OnReplaceClipWithCircleClick(object sender, RoutedEventArgs e)
        {
            var clip = GetContextMenuClip(sender);
            if (clip == null || clip.IsAdjustmentClip) return;
            var mainVm = System.Windows.Application.Current?.MainWindow?.DataContext as MainViewModel;
            mainVm?.ReplaceClipWithGraphic(clip, GraphicKind.Shape, GraphicShapeType.Circle);
        }

        /// <summary>
        /// Split, trim and in/out pass the clicked clip, which may be null, as the parameter.
        /// </summary>
        private void OnSplitMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
            {
                vm.SplitClipAtPlayheadCommand.Execute(GetContextMenuClip(sender));
            }
        }

        private void OnTrimStartMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
            {
                vm.TrimStartCommand.Execute(GetContextMenuClip(sender));
            }
        }

        private void OnTrimEndMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
            {
                vm.TrimEndCommand.Execute(GetContextMenuClip(sender));
            }
        }

        /// <summary>
        /// Works at the playhead. The clicked clip is not passed.
        /// </summary>
        private void OnRippleDeleteMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
            {
                vm.RippleDeleteGapAtPlayheadCommand.Execute(null);
            }
        }

        /// <summary>
        /// The nudge and move handlers act through view-model methods without the clicked clip.
        /// </summary>
        private void OnNudgeLeftMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
            {
                vm.ShuffleSelectedClipLeft();
            }
        }

        private void OnNudgeRightMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
            {
                vm.ShuffleSelectedClipRight();
            }
        }

        private void OnMoveUpMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
            {
                vm.MoveSelectedClipsUp();
            }
        }

        private void OnMoveDownMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
            {
                vm.MoveSelectedClipsDown();
            }
        }

        private void OnSetInOutMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
            {
                vm.SetInOutForClip(GetContextMenuClip(sender));
            }
        }

        /// <summary>
        /// Opens the transitions dialog. No clip is passed from the menu.
        /// </summary>
        private void OnCrossfadeMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
            {
                vm.OpenAddTransitionsDialog();
            }
        }

        /// <summary>
        /// The bypass and freeze handlers pass the clicked clip, through a method for effects and
        /// transform and through a command for colour and key freeze.
        /// </summary>
        private void OnToggleBypassEffectsMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
            {
                vm.ToggleClipEffects(GetContextMenuClip(sender));
            }
        }

        private void OnToggleBypassColorMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
            {
                vm.ToggleClipColorBypassCommand.Execute(GetContextMenuClip(sender));
            }
        }

        private void OnToggleBypassTransformMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
            {
                vm.ToggleClipTransformBypass(GetContextMenuClip(sender));
            }
        }

        private void OnFreezeKeysMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
            {
                vm.ToggleMotionKeyFreezeCommand.Execute(GetContextMenuClip(sender));
            }
        }

        /// <summary>
        /// Runs with a null parameter, like stabilize below, so the clicked clip is not passed.
        /// </summary>
        private void OnRemoveBackgroundMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
            {
                vm.RemoveBackgroundCommand.Execute(null);
            }
        }

        private void OnStabilizeVideoMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
            {
                vm.StabilizeVideoCommand.Execute(null);
            }
        }

        /// <summary>
        /// Copies the media file path of the clicked clip to the clipboard.
        /// </summary>
        private void OnCopyFilePathMenuItemClick(object sender, RoutedEventArgs e)
        {
            var clip = GetContextMenuClip(sender);
            var path = clip?.MediaItem?.FilePath;
            // Covers a missing clip, a clip without a media item, and an empty path, all with one
            // informational dialog.
            if (string.IsNullOrWhiteSpace(path))
            {
                AppDialog.Show(Application.Current.MainWindow, Strings.OFM_NoFilePathNotAvailable, Strings.OFM_CopyFilePath, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Clipboard.SetText can throw, for example when another process holds the clipboard.
            try
            {
                Clipboard.SetText(path);
            }
            catch (Exception ex)
            {
                AppLogger.LogWarning(Strings.OFM_FailedCopyClipboard + ex.Message);
                // The path is put in the warning text so the user can still see it.
                AppDialog.Show(Application.Current.MainWindow, Strings.OFM_ClipPathCopyFailed + path, Strings.OFM_CopyFilePath, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Renames a clip through an undoable action.
        /// </summary>
        private void OnRenameTimelineClipClick(object sender, RoutedEventArgs e)
        {
            var clip = GetContextMenuClip(sender);
            if (clip == null) return;

            var vm = this.DataContext as TimelineViewModel;
            if (vm == null) return;

            // The prompt is prefilled with GraphicDisplayIndexName rather than Name.
            var dialog = new WelvoVan.Views.AppInputDialog("Rename Clip", "Enter a new name for this clip:", clip.GraphicDisplayIndexName);
            // A cancelled dialog or blank input leaves the name unchanged. Surrounding whitespace
            // is trimmed from the accepted text.
            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.InputText))
            {
                var newName = dialog.InputText.Trim();
                // The current name is read before Execute, so undo can restore it.
                var oldName = clip.Name;
                var action = new WelvoVan.Services.RenameClipAction(clip, oldName, newName, () => vm.NotifyClipModified());
                // The action runs first and is recorded afterwards. Without an undo service, the
                // rename still happens but cannot be undone.
                action.Execute();
                vm.UndoRedoService?.Record(action);
            }
        }

        /// <summary>
        /// Applies a preset colour taken from the menu item's Tag string. A missing Tag does
        /// nothing.
        /// </summary>
        private void OnChangeTimelineClipColorClick(object sender, RoutedEventArgs e)
        {
            var clip = GetContextMenuClip(sender);
            if (clip == null) return;

            if (sender is not MenuItem menuItem) return;
            var color = menuItem.Tag as string;
            if (color == null) return;

            var vm = this.DataContext as TimelineViewModel;
            if (vm == null) return;

            ApplyTimelineClipColor(clip, color, vm);
        }

        /// <summary>
        /// Asks for a custom colour, prefilled with the clip's graphic fill colour.
        /// </summary>
        private void OnChangeTimelineClipColorCustomClick(object sender, RoutedEventArgs e)
        {
            var clip = GetContextMenuClip(sender);
            if (clip == null) return;

            var vm = this.DataContext as TimelineViewModel;
            if (vm == null) return;

            var dialog = new WelvoVan.Views.AppInputDialog("Timeline Clip Color", "Enter hex colour (e.g. #FF6B6B):", clip.GraphicFillColor);
            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.InputText))
            {
                ApplyTimelineClipColor(clip, dialog.InputText.Trim(), vm);
            }
        }

        /// <summary>
        /// Normalizes and checks a colour string, applies it to the clip, and records the change
        /// for undo. Any failure leaves the clip unchanged, because the whole body is wrapped in an
        /// empty catch.
        /// </summary>
        private static void ApplyTimelineClipColor(TimelineClip clip, string hexColor, TimelineViewModel vm)
        {
            try
            {
                var value = hexColor.Trim();
                // A missing leading hash is added. Example: FF6B6B becomes #FF6B6B. Surrounding
                // spaces are already trimmed.
                if (!value.StartsWith("#"))
                {
                    value = "#" + value;
                }

                // Used only to check the string: an unparsable value throws here, before the clip
                // or the undo history is touched. The parsed colour itself is discarded.
                System.Windows.Media.ColorConverter.ConvertFromString(value);
                // The snapshot must be captured before any assignment, or undo would restore the
                // new colour.
                var snapshotBefore = Services.ClipSnapshot.Capture(clip);
                clip.ColorHex = value;
                // Graphic clips also get the colour as their fill, so the timeline tint and the
                // rendered graphic stay the same.
                if (clip.GraphicData != null)
                {
                    clip.GraphicData.FillColorHex = value;
                }

                vm.NotifyClipModified();
                // The after snapshot is taken once both fields are set, so redo reapplies both.
                var snapshotAfter = Services.ClipSnapshot.Capture(clip);
                // The action is only recorded, not executed, because the change is already applied
                // above.
                vm.UndoRedoService?.Record(new WelvoVan.Services.ModifyClipFullStateAction(
                    clip,
                    snapshotBefore,
                    snapshotAfter,
                    () => vm.NotifyClipModified(),
                    "Change color to " + value));
            }
            catch { }
        }

        /// <summary>
        /// Right-click on the effects button opens the clip's effects. The event is marked handled
        /// first, so it stops bubbling even when no clip or view model is found.
        /// </summary>
        private void OnFxButtonRightClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (sender is FrameworkElement element && element.DataContext is TimelineClip clip)
            {
                var vm = this.DataContext as TimelineViewModel;
                if (vm != null)
                {
                    vm.OpenClipEffects(clip);
                }
            }
        }

        /// <summary>
        /// Toggles the transform bypass from the clip's badge. The event is handled up front, as
        /// with the effects button.
        /// </summary>
        private void OnClipTransformBadgeClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is FrameworkElement element && element.DataContext is TimelineClip clip)
            {
                var vm = this.DataContext as TimelineViewModel;
                if (vm != null)
                {
                    vm.ToggleClipTransformBypass(clip);
                }
            }
        }
    }
}
