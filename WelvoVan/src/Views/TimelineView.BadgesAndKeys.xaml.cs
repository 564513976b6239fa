/*
 * Connects the timeline control's clip badges, clip strip menu, keyboard shortcuts, marker
 * renaming and track-height slider to the TimelineViewModel, so most handlers read a TimelineClip
 * from the clicked element's DataContext and hand it to a view-model method. Keyboard shortcuts
 * are a chain of checks that each handle one key combination and return early. The clip menu
 * button and the popup's Closed handler share a last-closed timestamp, which lets a click that
 * closed the popup avoid reopening it. Track-height slider changes are grouped for undo: the first
 * change in a burst snapshots every track's height, and a restarted timer records one undo action
 * once the changes stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using WelvoVan.ViewModels;
using WelvoVan.Services;
using WelvoVan.Models;

namespace WelvoVan.Views
{
    public partial class TimelineView : UserControl
    {
        /// <summary>
        /// Does nothing unless the view's DataContext is a TimelineViewModel and a clip can be
        /// found from the sender.
        /// </summary>
        private void OnResetClipTransformClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
            {
                // Context menu item: use its DataContext, or the DataContext of the menu's placement target.
                Models.TimelineClip? clip = null;
                if (sender is System.Windows.Controls.MenuItem mi)
                {
                    clip = mi.DataContext as Models.TimelineClip;
                    // Fallback for when the menu item itself does not carry the clip: the clip is
                    // read from the element the menu was opened on.
                    if (clip == null && mi.Parent is System.Windows.Controls.ContextMenu cm && cm.PlacementTarget is FrameworkElement host)
                    {
                        clip = host.DataContext as Models.TimelineClip;
                    }
                }
                // Any other element bound to a clip.
                else if (sender is FrameworkElement fe && fe.DataContext is Models.TimelineClip c)
                {
                    clip = c;
                }

                if (clip != null) vm.ResetClipTransform(clip);
            }
        }

        // ── Clip colour badge toggle ──────────────────────────────────────────
        private void OnClipColorBadgeClick(object sender, RoutedEventArgs e)
        {
            // Marking the event handled before anything else keeps the badge click from reaching
            // ancestor handlers, even when no clip or view model is found.
            e.Handled = true;
            if (sender is FrameworkElement fe && fe.DataContext is Models.TimelineClip clip)
            {
                if (DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
                    vm.ToggleClipColorBypass(clip);
            }
        }

        // ── Badge toggles (FX / LOCK / V / A / MF) ────────────────────────────
        private void OnClipFxBadgeClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is FrameworkElement fe && fe.DataContext is Models.TimelineClip clip)
            {
                if (DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
                    vm.ToggleClipEffects(clip);
            }
        }

        /// <summary>
        /// Each badge handler below follows the same pattern: the clip comes from the badge's
        /// DataContext, and the view model decides what the toggle means.
        /// </summary>
        private void OnClipLockBadgeClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is FrameworkElement fe && fe.DataContext is Models.TimelineClip clip)
            {
                if (DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
                    vm.ToggleLockClip(clip);
            }
        }

        private void OnClipVideoMuteBadgeClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is FrameworkElement fe && fe.DataContext is Models.TimelineClip clip)
            {
                if (DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
                    vm.ToggleVideoMute(clip);
            }
        }

        private void OnClipAudioMuteBadgeClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is FrameworkElement fe && fe.DataContext is Models.TimelineClip clip)
            {
                if (DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
                    vm.ToggleAudioMute(clip);
            }
        }

        private void OnClipMotionFreezeBadgeClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is FrameworkElement fe && fe.DataContext is Models.TimelineClip clip)
            {
                if (DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
                    vm.ToggleMotionKeyFreeze(clip);
            }
        }

        /// <summary>
        /// Unlike the other badges, this one opens the speed dialog for the clip instead of
        /// flipping a flag.
        /// </summary>
        private void OnClipSpeedBadgeClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is FrameworkElement fe && fe.DataContext is Models.TimelineClip clip)
            {
                if (DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
                    vm.OpenSpeedControlDialog(clip);
            }
        }

        // Toggle the attached Popup with its own IsOpen.
        // If the popup closed within the last 250 ms (e.g. by clicking the menu button while
        // it was already open), skip the reopen so the click resolves as a close.
        private void OnClipStripMenuButtonClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is FrameworkElement fe && fe.Tag is Popup popup)
            {
                // Example: the popup closes at time t and this click arrives at t+40 ms, so 40 <
                // 250 and the method returns with the popup left closed. A click at t+300 ms goes
                // on to toggle it open.
                if ((DateTime.UtcNow - _clipMenuLastClosedUtc).TotalMilliseconds < 250.0)
                {
                    return;
                }
                // The button's Tag must hold the Popup. Any other Tag leaves the click handled
                // with no effect.
                popup.IsOpen = !popup.IsOpen;
            }
        }

        private void OnClipStripMenuPopupClosed(object? sender, EventArgs e)
        {
            // Stores the close time that OnClipStripMenuButtonClick compares against its 250 ms
            // window.
            _clipMenuLastClosedUtc = DateTime.UtcNow;
        }


        // ── Click on timeline background: give keyboard focus ────────────────
        private void OnTimelinePreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Focus is taken only when nothing inside the control already holds keyboard focus, so
            // a focused child such as the marker name editor keeps it. Taking focus here lets
            // OnTimelineKeyDown receive key presses after a background click.
            if (DataContext is WelvoVan.ViewModels.TimelineViewModel && !IsKeyboardFocusWithin)
                Focus();
            
        }

        /// <summary>
        /// Keyboard shortcuts for the timeline editor. Single-key shortcuts are guarded
        /// against text-editing contexts (TextBox, PasswordBox, etc.) to avoid
        /// hijacking native text-editing keystrokes.
        /// </summary>
        private void OnTimelineKeyDown(object sender, KeyEventArgs e)
        {
            // ── Escape cancels an in-progress clip move ──────────────────────
            if (_isMovingClip && e.Key == Key.Escape)
            {
                // Runs before the view-model check. It puts every moved clip back at its start
                // time from before the move, and clears the drag flag before FinishClipDrag runs.
                foreach (var (clip, originalTime, _) in _moveStartTimes)
                {
                    clip.StartTime = originalTime;
                }
                _isDraggingClip = false;
                FinishClipDrag();
                e.Handled = true;
                return;
            }

            // Every shortcut below needs a TimelineViewModel. Keys that match none of the checks
            // are left unhandled.
            if (!(DataContext is TimelineViewModel vm))
                return;

            // ── Page Up/Down — jump playhead ─────────────────────────────────
            if (e.Key == Key.PageUp && Keyboard.Modifiers == ModifierKeys.None)
            {
                // Page Up/Down need no modifiers but, unlike the letter keys, are not blocked
                // inside text-editing controls.
                vm.PageUpAction();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.PageDown && Keyboard.Modifiers == ModifierKeys.None)
            {
                vm.PageDownAction();
                e.Handled = true;
                return;
            }

            // ── Ctrl+Shift+I — toggle file-name label on clips ───────────────
            if (e.Key == Key.I &&
                (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control &&
                (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                vm.ToggleShowFileNameOnClip();
                e.Handled = true;
                return;
            }

            // ── M — add marker at playhead ───────────────────────────────────
            if (e.Key == Key.M && Keyboard.Modifiers == ModifierKeys.None && !IsTextEditingContext(e))
            {
                vm.AddMarker();
                // The editor opens on the marker at the playhead: the new one, or the one already
                // there when AddMarker added nothing.
                var playheadMarker = vm.Markers.FirstOrDefault(m => m.Time == vm.PlayheadPosition);
                if (playheadMarker != null)
                    ShowMarkerNameEditor(playheadMarker);
                e.Handled = true;
                return;
            }

            // ── / — set In / Out point to selected clip bounds ───────────────
            if (e.Key == Key.OemQuestion || e.Key == Key.Divide)
            {
                vm.SetInOutFromSelection();
                e.Handled = true;
                return;
            }

            // ── S — split clip at the current playhead ───────────────────────
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.None && !IsTextEditingContext(e))
            {
                // The commands run with a null parameter and act on the view model's current
                // selection and playhead.
                vm.SplitClipAtPlayheadCommand.Execute(null);
                e.Handled = true;
                return;
            }

            // ── C / V — Trim Start / End ─────────────────────────────────────
            if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.None && !IsTextEditingContext(e))
            {
                vm.TrimStartCommand.Execute(null);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.None && !IsTextEditingContext(e))
            {
                vm.TrimEndCommand.Execute(null);
                e.Handled = true;
                return;
            }

            // ── Delete / Backspace — delete selected clip ────────────────────
            if ((e.Key == Key.Delete || e.Key == Key.Back) &&
                Keyboard.Modifiers == ModifierKeys.None &&
                !IsTextEditingContext(e))
            {
                // Delete and Backspace both delete, but only when no modifier is held and focus is
                // not in a text control.
                vm.DeleteSelectedClip();
                e.Handled = true;
                return;
            }

            // ── Z — Ripple Delete ────────────────────────────────────────────
            if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.None &&
                !IsTextEditingContext(e))
            {
                vm.ExecuteRippleDelete();
                e.Handled = true;
                return;
            }

            // ── Home / Ctrl+Home — jump playhead to timeline start ───────────
            if (e.Key == Key.Home && (Keyboard.Modifiers == ModifierKeys.None || Keyboard.Modifiers == ModifierKeys.Control))
            {
                // Inside a text control the method returns without setting Handled, so the text
                // box still gets Home for caret movement.
                if (!IsTextEditingContext(e))
                {
                    vm.GoToStart();
                    // Scrolls after the playhead moves so that the view follows the new position.
                    ScrollToPlayhead();
                    e.Handled = true;
                }
                return;
            }

            // ── End / Ctrl+End — jump playhead to timeline end ───────────────
            if (e.Key == Key.End && (Keyboard.Modifiers == ModifierKeys.None || Keyboard.Modifiers == ModifierKeys.Control))
            {
                if (!IsTextEditingContext(e))
                {
                    vm.GoToEnd();
                    ScrollToPlayhead();
                    e.Handled = true;
                }
                return;
            }
        }

        /// <summary>
        /// Returns true when the keyboard focus is inside a text-editing control.
        /// Prevents timeline shortcuts from firing during typing.
        /// </summary>
        private static bool IsTextEditingContext(KeyEventArgs e)
        {
            return InputHelpers.IsTextEditingContext(e);
        }

        private void ShowMarkerNameEditor(TimelineMarker marker)
        {
            if (marker is null) return;

            // The editor shows "Marker" when the marker has no name, and is limited to a width
            // between 90 and 220 pixels.
            var nameBox = new TextBox
            {
                Background      = Brushes.White,
                Foreground      = Brushes.Black,
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(3, 0, 3, 0),
                MinWidth        = 90,
                MaxWidth        = 220,
                Text            = marker.Name ?? "Marker"
            };

            // Falls back to 50 px per second when there is no view model. Example: a marker at 4 s
            // at 50 px/s is placed at 4 × 50 + 5 = 205 px.
            var pxPerSecond = DataContext is TimelineViewModel vm ? vm.PixelsPerSecond : 50.0;
            Canvas.SetLeft(nameBox, marker.Time.TotalSeconds * pxPerSecond + 5);
            Canvas.SetTop(nameBox, 0);

            // Focusing and selecting all the text means typing replaces the current name at once.
            GuidesCanvas.Children.Add(nameBox);
            nameBox.Focus();
            nameBox.SelectAll();

            // Enter and Escape both commit the typed name, so Escape does not discard the edit.
            nameBox.KeyDown += (s, ev) =>
            {
                if (ev.Key == Key.Enter || ev.Key == Key.Escape)
                {
                    CommitMarkerName(marker, nameBox);
                    ev.Handled = true;
                }
            };
            // Losing focus also commits. A second commit for the same box finds the old marker
            // gone from Markers, so it records nothing and skips removal.
            nameBox.LostKeyboardFocus += (s, ev) => CommitMarkerName(marker, nameBox);
        }

        private void CommitMarkerName(TimelineMarker marker, TextBox tb)
        {
            if (DataContext is TimelineViewModel vm)
            {
                // Finds the original marker instance. After a rename it has been replaced, so
                // IndexOf returns -1 and a repeated commit does nothing.
                var index = vm.Markers.IndexOf(marker);
                // The text is trimmed before comparing, so a name that only gains surrounding
                // spaces counts as unchanged and records no undo.
                var newName = tb.Text.Trim();
                if (index >= 0 && marker.Name != newName)
                {
                    // The undo action is built before the swap, while marker.Name still holds the
                    // old name. The marker is then replaced with a new object rather than changed
                    // in place.
                    var renameAction = new RenameMarkerAction(vm.Markers, marker.Time, marker.Name, newName);
                    vm.Markers[index] = new TimelineMarker { Time = marker.Time, Name = newName };
                    vm.UndoRedoService?.Record(renameAction);
                }
            }
            if (GuidesCanvas.Children.Contains(tb))
                GuidesCanvas.Children.Remove(tb);
        }

        /// <summary>
        /// Starts with the child itself and walks upward. It takes the visual parent for Visual and
        /// Visual3D nodes and the logical parent for content elements, and returns null if no
        /// ancestor of type T is found.
        /// </summary>
        private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
        {
            DependencyObject? parent = child;
            while (parent != null)
            {
                if (parent is T typedParent)
                    return typedParent;
                parent = (parent is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D)
                    ? VisualTreeHelper.GetParent(parent)
                    : ((parent as System.Windows.FrameworkContentElement)?.Parent ?? LogicalTreeHelper.GetParent(parent));
            }
            return null;
        }

        /// <summary>
        /// Works whether the control is bound directly to a TimelineViewModel or to a MainViewModel
        /// that exposes one through Timeline.
        /// </summary>
        private WelvoVan.ViewModels.TimelineViewModel? GetTimelineViewModel()
        {
            if (this.DataContext is WelvoVan.ViewModels.TimelineViewModel tvm)
                return tvm;
            if (this.DataContext is WelvoVan.ViewModels.MainViewModel mvm)
                return mvm.Timeline;
            return null;
        }

        private void OnTrackHeightSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Lets code set the slider value without resizing the tracks or starting an undo
            // record.
            if (_suppressSliderCallbacks) return;

            var vm = GetTimelineViewModel();
            if (vm?.Tracks == null) return;

            double scale = e.NewValue;

            // Falls back to TimelineLayer.DefaultHeight when DefaultLayerHeight is not positive.
            // Example: a default of 60 and a scale of 1.25 give a height of 75.
            var defaultH = vm.DefaultLayerHeight > 0 ? vm.DefaultLayerHeight : TimelineLayer.DefaultHeight;
            var targetHeight = Math.Round(defaultH * scale);
            vm.LayerHeightScale = scale;

            // Takes the snapshot only on the first change of a burst, so undo restores the heights
            // from before the slider drag began.
            if (_pendingUndoOldHeights == null)
                _pendingUndoOldHeights = vm.Tracks.ToDictionary(t => t, t => t.Height);

            foreach (var track in vm.Tracks)
            {
                // Every track gets the same height, and its customised flag is cleared, overriding
                // any per-track size.
                track.Height = targetHeight;
                track.IsHeightCustomised = false;
            }

            SchedulePendingHeightUndoCommit();
        }

        private void SchedulePendingHeightUndoCommit()
        {
            // Stopping and starting again restarts the countdown, so each slider change puts off
            // the commit. Removing the handler before adding it keeps it from being subscribed
            // twice.
            _pendingUndoTimer.Stop();
            _pendingUndoTimer.Tick -= OnHeightUndoCommitTimerTick;
            _pendingUndoTimer.Tick += OnHeightUndoCommitTimerTick;
            _pendingUndoTimer.Start();
        }

        private void OnHeightUndoCommitTimerTick(object? sender, EventArgs e)
        {
            _pendingUndoTimer.Stop();
            _pendingUndoTimer.Tick -= OnHeightUndoCommitTimerTick;

            // Takes the snapshot and clears it, so the next slider change begins a new burst.
            var oldHeights = _pendingUndoOldHeights;
            _pendingUndoOldHeights = null;
            if (oldHeights == null) return;

            var vm = GetTimelineViewModel();
            if (vm == null) return;

            // Keeps only tracks whose height moved by more than 0.01, as (track, old, new)
            // entries. A slider dragged back to its start value records nothing.
            var trackHeightChanges = oldHeights
                .Where(kv => Math.Abs(kv.Value - kv.Key.Height) > 0.01)
                .Select(kv => (kv.Key, kv.Value, kv.Key.Height))
                .ToList();

            if (trackHeightChanges.Count > 0)
            {
                vm.UndoRedoService?.Record(new SetTrackHeightsAction(trackHeightChanges));
                // Filmstrips are refreshed only when at least one height actually changed.
                vm.RefreshFilmstripsForZoom();
            }
        }

        /// <summary>
        /// Button Handler
        /// </summary>
        private void OnExportVideoClicked(object sender, RoutedEventArgs e)
        {
            // Passes the click to MainWindow's handler. It does nothing when the control is hosted
            // in some other window.
            if (System.Windows.Window.GetWindow(this) is MainWindow window)
            {
                window.OnExportVideoClicked(sender, e);
            }
        }

        private void OnSpeedResetClicked(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is WelvoVan.ViewModels.TimelineViewModel vm)
            {
                // Sets playback back to normal speed (1.0).
                vm.PlaybackSpeed = 1.0;
            }
        }
    }
}
