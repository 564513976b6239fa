/*
 * Builds the timeline's right-click menus in code each time they are needed. One menu serves the
 * empty timeline surface and one serves a single track. Both read the TimelineViewModel from
 * DataContext and do nothing when it is absent. Every item's Click handler closes over the view
 * model and the target track, and the canvas handlers also close over the clicked time, so the
 * menu acts on the state captured when it opened. Icons come from CreateMenuIcon, which looks up
 * application-wide resources. GetContextMenuClip finds the clip a menu item acts on and falls back
 * to the view model's selected clip.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Views;

/// <summary>
/// Code-behind for the TimelineView.
/// </summary>
public partial class TimelineView : UserControl
{
    // -------------------------------------------------------------------------
    // TIMELINE RIGHT-CLICK CONTEXT MENU
    // -------------------------------------------------------------------------
    private void OnTimelineCanvasRightClick(object sender, MouseButtonEventArgs e)
    {
        // A scale of zero or less returns early, which also keeps the division that computes
        // insertTime below from dividing by zero.
        if (DataContext is not TimelineViewModel vm || vm.PixelsPerSecond <= 0) return;

        // Ensure a track exists and use the last unlocked track
        if (vm.Tracks.Count == 0)
            vm.AddTrackToTop();
        // Takes the last unlocked track, or the last track of all when every track is locked. The
        // check below then rejects a locked track, so no menu opens when all tracks are locked.
        var track = vm.Tracks.LastOrDefault(t => !t.IsLocked) ?? vm.Tracks.LastOrDefault();
        if (track == null || track.IsLocked) return;

        // The clip selection is cleared and the target track is selected before the menu opens, so
        // the track stays selected even if the menu is dismissed without choosing an item.
        vm.DeselectAllClips();
        vm.SelectTrack(track, false, false);

        var pos = e.GetPosition(TimelineRootGrid);
        // Maps the click X on TimelineRootGrid to a timeline time, clamped at zero so a click left of the
        // origin inserts at the start. Example: X = 250 at 100 px/s gives 2.5 s.
        var insertTime = System.TimeSpan.FromSeconds(System.Math.Max(0, pos.X / vm.PixelsPerSecond));

        var cm = new ContextMenu();

        var addTextClip = new MenuItem
        {
            Header = "Add Text Clip",
            Icon = CreateMenuIcon("Text"),
        };
        // The handler uses the track and insertTime captured at the right-click, not the mouse
        // position when the item is clicked.
        addTextClip.Click += (_, _) => vm.AddAutomaticTextClipOnTrack(track, insertTime);
        cm.Items.Add(addTextClip);

        var addImageClip = new MenuItem
        {
            Header = "Add Image Clip",
            Icon = CreateMenuIcon("Image"),
        };
        addImageClip.Click += (_, _) => vm.AddImageClipOnTrack(track, insertTime);
        cm.Items.Add(addImageClip);

        cm.Items.Add(new Separator());

        var paste = new MenuItem
        {
            Header = "Paste",
            Icon = CreateMenuIcon("Paste"),
        };
        // Paste inserts at the playhead rather than at the clicked time.
        paste.Click += (_, _) => vm.PasteClipboardAtPlayhead();
        cm.Items.Add(paste);

        var addTrackTop = new MenuItem
        {
            Header = "Add Track to Top",
            Icon = CreateMenuIcon("Plus"),
        };
        addTrackTop.Click += (_, _) => vm.AddTrackToTop();
        cm.Items.Add(addTrackTop);

        var addTrackBottom = new MenuItem
        {
            Header = "Add Track to Bottom",
            Icon = CreateMenuIcon("Plus"),
        };
        addTrackBottom.Click += (_, _) => vm.AddTrackToBottom();
        cm.Items.Add(addTrackBottom);

        var clearEmptyTracks = new MenuItem
        {
            Header = "Clear Empty Tracks",
            Icon = CreateMenuIcon("Delete"),
        };
        clearEmptyTracks.Click += (_, _) => vm.ClearEmptyTracks();
        cm.Items.Add(clearEmptyTracks);

        cm.IsOpen = true;
        // Marking the routed event handled stops elements further up from also reacting to this
        // right-click.
        e.Handled = true;
    }

    /// <summary>
    /// Resolves a geometry resource key and returns a themed icon path.
    /// </summary>
    private static Path CreateMenuIcon(string resourceKey,
        System.Windows.Media.Brush? brush = null)
    {
        // A missing key, or a resource that is not a Geometry, gives null Data, so the icon still
        // takes up its 14x14 space but draws nothing.
        var geometry = Application.Current.TryFindResource(resourceKey) as System.Windows.Media.Geometry;
        // The fill is chosen in this order: the brush argument, then the "TextMuted" resource,
        // then LightGray.
        var resolvedBrush = brush
            ?? (Application.Current.TryFindResource("TextMuted") as System.Windows.Media.Brush)
            ?? System.Windows.Media.Brushes.LightGray;

        // Uniform stretch scales the geometry to fit the 14x14 box while keeping its aspect ratio.
        return new Path
        {
            Data = geometry,
            Fill = resolvedBrush,
            Width = 14,
            Height = 14,
            Stretch = System.Windows.Media.Stretch.Uniform,
            SnapsToDevicePixels = true,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
    }

    // -------------------------------------------------------------------------
    // TRACK CONTEXT MENU
    // -------------------------------------------------------------------------
    private void ShowTrackContextMenu(TimelineLayer track)
    {
        if (DataContext is not TimelineViewModel vm) return;
        var cm = new System.Windows.Controls.ContextMenu();

        // The right-clicked track is added even when it is not selected. For example,
        // right-clicking an unselected track while one other track is selected gives a count of 2
        // and the multi-track items.
        var selectedTracks = vm.Tracks.Where(t => t.IsSelected).ToList();
        if (!selectedTracks.Contains(track)) selectedTracks.Add(track);

        var titleItem = new System.Windows.Controls.MenuItem { Header = $"Track: {track.Name}", Icon = CreateMenuIcon("Edit") };
        titleItem.Click += (_, _) => vm.SelectTrack(track, false, false); cm.Items.Add(titleItem);
        cm.Items.Add(new System.Windows.Controls.Separator());

        if (selectedTracks.Count <= 1)
        {
            // IndexOf gives -1 for a track not in Tracks, which makes canUp false and canDown
            // true.
            int idx = vm.Tracks.IndexOf(track);
            bool canUp = idx > 0; bool canDown = idx < vm.Tracks.Count - 1;

            var up = new System.Windows.Controls.MenuItem { Header = $"Move Up {track.Name}", InputGestureText = "Ctrl+Up Arrow", IsEnabled = canUp };
            up.Click += (_, _) => vm.MoveTrackUp(track); cm.Items.Add(up);
            var down = new System.Windows.Controls.MenuItem { Header = $"Move Down {track.Name}", InputGestureText = "Ctrl+Down Arrow", IsEnabled = canDown };
            down.Click += (_, _) => vm.MoveTrackDown(track); cm.Items.Add(down);
        }
        else
        {
            // Check if the selected tracks are at boundaries
            var indices = selectedTracks.Select(t => vm.Tracks.IndexOf(t)).OrderBy(i => i).ToList();
            // Example with 4 tracks and selected indices 1 and 3: no index is 0, so canUp is true;
            // 3 is the last index, so canDown is false.
            bool canUp = !indices.Any(i => i == 0); // if any is 0, we can't move up
            bool canDown = !indices.Any(i => i == vm.Tracks.Count - 1); // if any is at bottom, we can't move down

            var up = new System.Windows.Controls.MenuItem { Header = $"Move {selectedTracks.Count} Tracks Up", InputGestureText = "Ctrl+Up Arrow", IsEnabled = canUp };
            up.Click += (_, _) => vm.MoveSelectedTracksUp(); cm.Items.Add(up);
            var down = new System.Windows.Controls.MenuItem { Header = $"Move {selectedTracks.Count} Tracks Down", InputGestureText = "Ctrl+Down Arrow", IsEnabled = canDown };
            down.Click += (_, _) => vm.MoveSelectedTracksDown(); cm.Items.Add(down);
        }

        cm.Items.Add(new System.Windows.Controls.Separator());

        var copyTrack = new System.Windows.Controls.MenuItem { Header = "Copy Track", Icon = CreateMenuIcon("Copy") };
        copyTrack.Click += (_, _) => vm.CopyTrack(track); cm.Items.Add(copyTrack);
        var pasteTrack = new System.Windows.Controls.MenuItem { Header = "Paste Track", Icon = CreateMenuIcon("Paste") };
        pasteTrack.Click += (_, _) => vm.PasteTracks(); cm.Items.Add(pasteTrack);

        cm.Items.Add(new System.Windows.Controls.Separator());

        if (selectedTracks.Count <= 1)
        {
            // Duplicate is enabled only when there is more than one track in total.
            var duplicateTrack = new System.Windows.Controls.MenuItem { Header = $"Duplicate {track.Name}", Icon = CreateMenuIcon("Copy"), IsEnabled = vm.Tracks.Count > 1 };
            duplicateTrack.Click += (_, _) => vm.DuplicateTrack(track); cm.Items.Add(duplicateTrack);
        }
        else
        {
            // Enabled only when there are more tracks than selected ones. For example, 3 tracks
            // with all 3 selected disables it.
            var duplicateTrack = new System.Windows.Controls.MenuItem { Header = $"Duplicate {selectedTracks.Count} Tracks", Icon = CreateMenuIcon("Copy"), IsEnabled = vm.Tracks.Count > selectedTracks.Count };
            duplicateTrack.Click += (_, _) => vm.DuplicateSelectedTracks(); cm.Items.Add(duplicateTrack);
        }

        cm.Items.Add(new System.Windows.Controls.Separator());

        // The header and icon reflect the lock state when the menu opens. The menu is rebuilt on
        // every call, so the next opening shows the state after a toggle.
        var lockItem = new System.Windows.Controls.MenuItem { Header = track.IsLocked ? "Unlock Track" : "Lock Track", Icon = CreateMenuIcon(track.IsLocked ? "Lock" : "LockOpen") };
        lockItem.Click += (_, _) => vm.ToggleTrackLock(track); cm.Items.Add(lockItem);
        var muteItem = new System.Windows.Controls.MenuItem { Header = track.IsMuted ? "Enable Audio" : "Disable Audio", Icon = CreateMenuIcon(track.IsMuted ? "HeadphonesOff" : "Headphones") };
        muteItem.Click += (_, _) => vm.ToggleTrackMute(track); cm.Items.Add(muteItem);

        // Counts tracks with no clips across all of Tracks, not just the selection. When none are
        // empty, the separator and the clear item are both left out.
        int emptyTracks = vm.Tracks.Count(t => t.Clips.Count == 0);
        if (emptyTracks > 0)
        {
            cm.Items.Add(new System.Windows.Controls.Separator());
            // The header carries that count. For example, two empty tracks give "Clear 2 Empty
            // Tracks".
            var clearEmpty = new System.Windows.Controls.MenuItem { Header = $"Clear {emptyTracks} Empty Tracks", Icon = CreateMenuIcon("Copy") };
            clearEmpty.Click += (_, _) => vm.ClearEmptyTracks(); cm.Items.Add(clearEmpty);
        }

        cm.Items.Add(new System.Windows.Controls.Separator());

        var pasteClips = new System.Windows.Controls.MenuItem { Header = "Paste Clips", Icon = CreateMenuIcon("Paste") };
        pasteClips.Click += (_, _) => vm.PasteClipboardAtPlayhead(); cm.Items.Add(pasteClips);
        var addTop = new System.Windows.Controls.MenuItem { Header = "Add Track to Top", Icon = CreateMenuIcon("Plus") };
        addTop.Click += (_, _) => vm.AddTrackToTop(); cm.Items.Add(addTop);
        var addBottom = new System.Windows.Controls.MenuItem { Header = "Add Track to Bottom", Icon = CreateMenuIcon("Plus") };
        addBottom.Click += (_, _) => vm.AddTrackToBottom(); cm.Items.Add(addBottom);
        var deleteTrack = new System.Windows.Controls.MenuItem { Header = "Delete Track", Icon = CreateMenuIcon("Delete") };
        deleteTrack.Click += (_, _) => vm.DeleteTrack(track); cm.Items.Add(deleteTrack);

        cm.IsOpen = true;
    }

    /// <summary>
    /// Resolves the clip a context menu item refers to.
    /// </summary>
    private TimelineClip? GetContextMenuClip(object sender)
    {
        // The clip is looked up in this order: the item's DataContext, then its CommandParameter,
        // then the view model's SelectedClip.
        if (sender is MenuItem mi)
        {
            // Check if DataContext inherited
            if (mi.DataContext is TimelineClip clip) return clip;

            // Check if CommandParameter was injected
            if (mi.CommandParameter is TimelineClip paramClip) return paramClip;
        }

        // Fallback: the currently selected clip in the view model
        if (DataContext is TimelineViewModel vm) return vm.SelectedClip;
        // Null is returned here only when there is no TimelineViewModel. The fallback above can
        // also return null when SelectedClip is itself null.
        return null;
    }
}
