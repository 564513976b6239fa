/*
 * Handles the media pool's bins, the audio and image type-filter toggles, edits to timeline shape
 * clips, and removal of media the timeline no longer uses. Bin commands change MediaItem.BinId and
 * the Bins collection, then call SyncVisibleItems, RefreshBinState and RaisePoolCountsChanged so
 * the dependent views catch up. Most changes are recorded on UndoRedoService when it is set, often
 * with the action built before the change so it can capture the earlier state. RemoveUnusedMedia
 * depends on a host-supplied TimelineUsageProvider and does nothing until one is assigned.
 */
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Views;
using System.Windows;
using System.Windows.Media;


namespace WelvoVan.ViewModels
{
    public partial class MediaPoolViewModel : ObservableObject
    {
        [RelayCommand]
        public void DeleteTimelineGraphic(TimelineClip clip)
        {
            if (clip == null) return;

            // Selecteer één graphic geometrie en verwijder via bestaand undo/redo-systeem
            foreach (var graphic in VisibleTimelineGraphicItems)
                graphic.IsSelected = ReferenceEquals(graphic, clip);
            // The clip is also selected on the timeline itself, because DeleteSelectedClip works
            // on the timeline's current selection and not on the clip passed in.
            Timeline.SelectClip(clip);
            Timeline?.DeleteSelectedClip();
            // Rebuilds the graphic list so the deleted clip no longer appears in it.
            RefreshTimelineGraphicItems();
        }

        /// <summary>
        /// Renames a shape clip with undo support; a null clip or a blank or whitespace-only name
        /// is ignored.
        /// </summary>
        public void RenameTimelineShape(TimelineClip clip, string newName)
        {
            if (clip == null || string.IsNullOrWhiteSpace(newName)) return;

            // Surrounding spaces are dropped, so "  Circle " is stored as "Circle".
            string name = newName.Trim();
            // The old name is read from clip.Name before Execute overwrites it; the callback lets
            // the action ask the timeline to refresh.
            var action = new RenameClipAction(clip, clip.Name, name, () => Timeline?.NotifyClipModified());
            action.Execute();
            // Recorded after Execute, so the history entry holds a change that has already been
            // applied.
            UndoRedoService?.Record(action);
            RefreshTimelineGraphicItems();
        }

        /// <summary>
        /// Sets a shape clip's colour from a hex string with undo support; input WPF cannot parse
        /// as a colour is ignored without any state change.
        /// </summary>
        public void ChangeTimelineShapeColor(TimelineClip clip, string hexColor)
        {
            if (clip == null || string.IsNullOrWhiteSpace(hexColor)) return;
            try
            {
                string hex = hexColor.Trim();
                // A missing leading hash is added, so "ff0000" becomes "#ff0000" before it is
                // validated.
                if (!hex.StartsWith("#")) hex = "#" + hex;

                // Valideer door WPF-color parsing te proberen.
                ColorConverter.ConvertFromString(hex);
                // The before-snapshot is taken only after parsing succeeds, so invalid input
                // throws before anything is captured or changed.
                var before = ClipSnapshot.Capture(clip);
                clip.ColorHex = hex;
                // The graphic's fill colour is kept equal to the clip colour whenever graphic data
                // exists.
                if (clip.GraphicData != null)
                    clip.GraphicData.FillColorHex = hex;

                // Belangrijk bij content-change (niet alleen position/duration):
                // preview moet direct via ContentVersion verversen.
                Timeline?.NotifyClipModified();
                // A second snapshot taken after the change gives the action both states; the label
                // carries the new hex value.
                UndoRedoService?.Record(new ModifyClipFullStateAction(
                    clip,
                    before,
                    ClipSnapshot.Capture(clip),
                    () => Timeline?.NotifyClipModified(),
                    "Vorm-kleur → " + hex));
                RefreshTimelineGraphicItems();
            }
            catch
            {
                // Niet crashen bij ongeldige input.
            }
            RefreshTimelineGraphicItems();
        }

         [RelayCommand]
        private void ShowAudios()
        {
            // Clearing the legacy flags and the text, shape and nest filters first leaves
            // ActiveTypeFilter as the only filter in effect.
            _showAudiosOnly = _showImagesOnly = _showGraphicsOnly = false;
            _isTextFilterActive = _isShapeFilterActive = _isNestFilterActive = false;
            // Toggle: pressing again while Audio is already active sets the type filter back to
            // null.
            ActiveTypeFilter = ActiveTypeFilter == MediaType.Audio ? null : MediaType.Audio;
            ApplyFilter();
        }

        [RelayCommand]
        private void ShowImages()
        {
            // Same reset as ShowAudios, so only the image type filter can be left in effect.
            _showAudiosOnly = _showImagesOnly = _showGraphicsOnly = false;
            _isTextFilterActive = _isShapeFilterActive = _isNestFilterActive = false;
            // Toggle: a second press while Image is active clears the type filter.
            ActiveTypeFilter = ActiveTypeFilter == MediaType.Image ? null : MediaType.Image;
            ApplyFilter();
        }

        // ── Bin commands ─────────────────────────────────────────────────

        private MediaBin? CreateBin(string dialogTitle, bool moveSelection)
        {
            // The selection is read before the dialog opens, so it reflects what was selected when
            // the command fired; without moving, the list is empty.
            var selected = moveSelection ? SelectedItemsForBinMove() : [];
            var dlg = new PresetNameDialog(
                title: dialogTitle,
                subtitle: Strings.Bin_NewName_Subtitle,
                acceptLabel: Strings.Action_Create,
                initialValue: string.Empty,
                isNameValid: name => Bins.Any(b => b.Name == name),
                placeholder: Strings.Ph_BinExample);
            // Cancelling returns null with no bin created and nothing recorded.
            if (dlg.ShowDialog() != true) return null;

            var bin = new MediaBin { Name = dlg.NameText };
            Bins.Add(bin);
            // The new bin becomes the active bin right away.
            ActiveBinId = bin.Id;
            RefreshBinState();

            // Count - 1 is the slot just appended: with 3 bins before the add there are 4 after,
            // so index 3.
            UndoRedoService?.Record(new AddMediaBinAction(this, bin, Bins.Count - 1));

            // Moving the selection is recorded by MoveItemsToBin as its own undo step, after the
            // add.
            if (selected.Count > 0)
                MoveItemsToBin(selected, bin.Id);

            return bin;
        }

        /// <summary>
        /// The created bin is discarded; only the dialog and its side effects matter here.
        /// </summary>
        [RelayCommand]
        private void NewBin() => CreateBin(Strings.Bin_Create_Title, moveSelection: false);

        [RelayCommand]
        private void NewBinAndMoveSelection() => CreateBin(Strings.Bin_Create_Title, moveSelection: true);

        [RelayCommand]
        private void RenameBin(MediaBin? bin)
        {
            if (bin == null) return;
            // The dialog starts from the current name and can disable Accept while the text is
            // unchanged.
            var dlg = new PresetNameDialog(
                title: Strings.Bin_Rename_Title,
                subtitle: Strings.Bin_Rename_Subtitle,
                acceptLabel: Strings.Action_Rename,
                initialValue: bin.Name,
                isNameValid: name => Bins.Any(b => b != bin && b.Name == name),
                acceptDisableWhenUnchanged: true,
                placeholder: Strings.Ph_BinExample);
            if (dlg.ShowDialog() != true) return;

            // The old name is kept before the overwrite so the undo action can restore it.
            string oldName = bin.Name;
            bin.Name = dlg.NameText;
            RefreshBinState();
            StatusMessage = Strings.Bin_Renamed_ + bin.Name + Strings.Action_Create_;

            // Recorded after the rename, with both old and new names passed in explicitly.
            UndoRedoService?.Record(new RenameMediaBinAction(this, bin, oldName, dlg.NameText));
        }

        [RelayCommand]
        private void DeleteBin(MediaBin? bin)
        {
            if (bin == null) return;
            // The item count picks the confirmation wording, e.g. 1 uses the singular form and 0
            // uses the empty-bin text.
            int inBin = MediaItems.Count(m => m.BinId == bin.Id);
            string extra = inBin > 0
                ? $"{inBin} {(inBin == 1 ? Strings.Item_Singular : Strings.Item_Plural)}{Strings.Bin_DeleteConfirm_InsideMore}"
                : Strings.Bin_DeleteConfirm_Empty;

            if (!_dialog.Confirm($"{Strings.Bin_Delete_Title}{bin.Name}{Strings.Bin_DeleteConfirm_Delete}{extra}", Strings.Action_DeleteThis))
            {
                AppLogger.LogInfo(Strings.Bin_Canceled, Strings.Common_MediaPool);
                return;
            }

            // Record the removal BEFORE mutating, so the action captures the
            // original DisplayIndex and the items that need to be un-binned
            // on undo. The forward call still has to do the mutation itself.
            int originalIndex = Bins.IndexOf(bin);
            // IndexOf returns -1 for a bin not in Bins; that is clamped to 0 so the action gets a
            // valid index.
            if (originalIndex < 0) originalIndex = 0;
            var removal = new RemoveMediaBinAction(this, bin, originalIndex);

            // Items in the bin are unbinned, not deleted; they stay in the pool.
            foreach (var item in MediaItems.Where(m => m.BinId == bin.Id))
                item.BinId = null;

            Bins.Remove(bin);
            // The active bin is cleared only when it was the deleted one.
            if (ActiveBinId == bin.Id) ActiveBinId = null;
            SyncVisibleItems();
            RefreshBinState();
            RaisePoolCountsChanged();

            // Built before the change but recorded only after it has been applied.
            UndoRedoService?.Record(removal);

            StatusMessage = inBin > 0
                ? $"{Strings.Status_Deleted} '{bin.Name}'{Strings.ExtractAudio_Done_Sep} {inBin} {(inBin == 1 ? Strings.Item_Singular : Strings.Item_Plural)} {Strings.Status_Removed}"
                : $"{Strings.Status_Deleted} '{bin.Name}'{Strings.Action_Create_}";
            AppLogger.LogInfo($"{Strings.Status_Deleted} '{bin.Name}'{Strings.ExtractAudio_Done_Sep}{inBin} {Strings.Status_Removed}", Strings.Common_MediaPool);
        }

        [RelayCommand]
        private void EmptyBin(MediaBin? bin)
        {
            if (bin == null) return;
            // ToList fixes the item set before BinId is changed, so the loop below and the action
            // see the same items.
            var itemsInBin = MediaItems.Where(m => m.BinId == bin.Id).ToList();
            if (itemsInBin.Count == 0) { StatusMessage = Strings.Action_Create_ + bin.Name + Strings.Bin_AlreadyEmpty; return; }

            if (!_dialog.Confirm(
                $"{Strings.Bin_EmptyConfirm_Msg}{itemsInBin.Count} {(itemsInBin.Count == 1 ? Strings.Item_Singular : Strings.Item_Plural)}{Strings.Bin_EmptyConfirm_Inside}'{bin.Name}'{Strings.Bin_EmptyConfirm_Rest}",
                Strings.Bin_EmptyConfirm_Title)) return;

            // Symmetric with MoveMediaToBinAction: capture the exact list of
            // items that belonged to this bin and how many got unbinned, so
            // undo can recreate the same bin assignment.
            var move = new MoveMediaToBinAction(itemsInBin, null, this);
            // Nothing is recorded when the action reports that no item would move.
            if (move.MovedCount > 0) UndoRedoService?.Record(move);

            foreach (var item in itemsInBin)
                item.BinId = null;

            SyncVisibleItems();
            RefreshBinState();
            RaisePoolCountsChanged();
            StatusMessage = $"{Strings.Bin_Moved_Msg}{itemsInBin.Count} {(itemsInBin.Count == 1 ? Strings.Item_Singular : Strings.Item_Plural)}{Strings.Bin_EmptyConfirm_Inside}'{bin.Name}'{Strings.Action_Create_}";
        }

        [RelayCommand]
        private void MoveSelectionToBin(MediaBin? bin)
        {
            if (bin == null) return;
            // A null bin is ignored; an empty selection is reported by MoveItemsToBin.
            MoveItemsToBin(SelectedItemsForBinMove(), bin.Id);
        }

        [RelayCommand]
        private void MoveSelectionOutOfBin()
        {
            var selected = SelectedItemsForBinMove();
            // Checked here as well so this command shows its own nothing-selected message rather
            // than the one from MoveItemsToBin.
            if (selected.Count == 0) { StatusMessage = Strings.Bin_NothingSelected; return; }
            MoveItemsToBin(selected, null);
        }

        /// <summary>
        /// Prefers the multi-selection and falls back to SelectedMediaItem alone when no item has
        /// IsSelected set.
        /// </summary>
        private List<MediaItem> SelectedItemsForBinMove()
        {
            var items = MediaItems.Where(m => m.IsSelected).ToList();
            if (items.Count == 0 && SelectedMediaItem != null)
                items.Add(SelectedMediaItem);
            return items;
        }


        /// <summary>
        /// A null binId moves the items to the pool root, outside any bin.
        /// </summary>
        private void MoveItemsToBin(List<MediaItem> items, Guid? binId)
        {
            if (items.Count == 0) { StatusMessage = Strings.Bin_NothingSelected_Empty; return; }

            // The label falls back to the placeholder text when no bin has the given id.
            string binName = binId == null ? Strings.Common_MediaPool : Strings.Action_Create_ + (Bins.FirstOrDefault(b => b.Id == binId)?.DisplayLabel ?? Strings.Ph_BinExample) + Strings.Action_Create_;

            // Built before BinId is reassigned so it can read each item's current bin.
            var action = new MoveMediaToBinAction(items, binId, this);
            if (action.MovedCount > 0) UndoRedoService?.Record(action);

            foreach (var item in items)
                item.BinId = binId;

            // The target becomes the active bin; moving out of bins sets it to null.
            if (ActiveBinId != binId)
                ActiveBinId = binId;

            SyncVisibleItems();
            RefreshBinState();
            RaisePoolCountsChanged();

            StatusMessage = $"{Strings.Bin_Moved_Msg}{items.Count} {(items.Count == 1 ? Strings.Item_Singular : Strings.Item_Plural)}{Strings.Bin_Moved_To}{binName}";
            AppLogger.LogInfo($"{Strings.Bin_Moved_Msg}{items.Count} {Strings.Bin_Moved_To}{binName}", Strings.Common_MediaPool);
        }

        /// <summary>
        /// Removes every bin and resets the active bin, the type filter, the audio and image flags
        /// and the bin panel; this is not recorded for undo.
        /// </summary>
        public void ClearBins()
        {
            Bins.Clear();
            ActiveBinId = null;
            ActiveTypeFilter = null; _showAudiosOnly = _showImagesOnly = false;
            IsBinPanelOpen = false;
            SyncVisibleItems();
            RefreshBinState();
            RaisePoolCountsChanged();
        }

        public event System.Action<MediaItem>?    MediaDoubleClicked;
        public event System.Action<IReadOnlyList<MediaItem>>? MediaSelectionAddRequested;
        /// <summary>
        /// Like SelectedItemsForBinMove, but the fallback item is used only while it is still in
        /// MediaItems.
        /// </summary>
        public List<MediaItem> CurrentSelection()
        {
            var list = MediaItems.Where(m => m.IsSelected).ToList();
            if (list.Count == 0 && SelectedMediaItem != null && MediaItems.Contains(SelectedMediaItem))
                list.Add(SelectedMediaItem);
            return list;
        }
        public event EventHandler? OpenProjectRequested;
        public event System.Action<IReadOnlyList<MediaItem>>? MediaItemsRemovalRequested;
        public event System.Action? PoolSelectionChanged;
        public event System.Action? PanelFocusRequested;
        public void NotifyPanelFocusRequested() => PanelFocusRequested?.Invoke();
        /// <summary>
        /// Supplies the set of file paths used on the timeline; RemoveUnusedMedia compares it
        /// against UsageKey.
        /// </summary>
        public Func<HashSet<string>>? TimelineUsageProvider { get; set; }
        


        /// <summary>How the timeline's usage set names an item: its file path.</summary>
        private static string UsageKey(MediaItem item) => item.FilePath ?? string.Empty;

        /// <summary>
        /// Flags every pool item as used or unused, then after confirmation removes the unused ones
        /// from the pool.
        /// </summary>
        [RelayCommand]
        private void RemoveUnusedMedia()
        {
            if (MediaItems.Count == 0) return;
            var provider = TimelineUsageProvider;
            // With no provider assigned there is no way to tell used from unused, so the command
            // only logs a warning.
            if (provider == null)
            {
                AppLogger.LogWarning(
                    Strings.Media_CheckUsage_NotInitialized,
                    Strings.Common_MediaPool);
                return;
            }

            HashSet<string> usage;
            // A failure while scanning the timeline is logged and the command stops before any
            // flag is changed.
            try
            {
                usage = provider();
            }
            catch (Exception ex)
            {
                AppLogger.LogError(
                    "Kon timeline niet scannen op gebruikte bestanden: ",
                    Strings.Common_MediaPool,
                    ex);
                return;
            }

            // Nests always count as used; another item is used only if its path is in the set, and
            // a null path checks for the empty string.
            foreach (var item in MediaItems)
                item.IsOnTimeline = item.IsNest || usage.Contains(UsageKey(item));

            var unused = MediaItems
                .Where(m => !m.IsNest && !m.IsOnTimeline)
                .ToList();

            if (unused.Count == 0)
            {
                StatusMessage = Strings.Bin_AlreadyEmpty + ".";
                AppLogger.LogInfo("Geen ongebruikte mediabestanden aangetroffen.",
                    Strings.Common_MediaPool);
                return;
            }

            // At most 12 names are listed: with 15 unused items, 12 names are shown followed by a
            // count of the 3 remaining.
            string preview = string.Join(", ", unused.Take(12).Select(m => m.FileName));
            if (unused.Count > 12) preview += $" {Strings.Status_And} {unused.Count - 12}{Strings.Media_RemoveUnused_FileCount_Suffix}";

            if (!_dialog.Confirm(
                $"{Strings.Media_RemoveUnused_Intro}{unused.Count} {Strings.Media_RemoveUnused_FileCount_Suffix}{preview}{Strings.Media_RemoveUnused_PoolOnly}",
                Strings.Media_RemoveUnused_Title))
            {
                AppLogger.LogInfo(Strings.Common_CancelledByUser,
                    Strings.Common_MediaPool);
                return;
            }

            var removal = new RemoveMediaItemsAction(this, unused);
            // The removal action is exposed through PendingRemovalAction only while the event is
            // raised and the items are removed, then cleared again.
            PendingRemovalAction = removal;
            // Subscribers receive the list while the items are still in MediaItems.
            MediaItemsRemovalRequested?.Invoke(unused);

            foreach (var item in unused)
                MediaItems.Remove(item);

            // A selection that was removed moves to the first remaining item, or null when the
            // pool is now empty.
            if (SelectedMediaItem != null && !MediaItems.Contains(SelectedMediaItem))
                SelectedMediaItem = MediaItems.FirstOrDefault();

            PendingRemovalAction = null;

            StatusMessage = $"{Strings.Media_RemoveUnused_Removed}{unused.Count} {(unused.Count == 1 ? Strings.Item_Singular : Strings.Item_Plural)}";
            AppLogger.LogInfo(
                $"{unused.Count} {Strings.Media_RemoveUnused_Log}",
                Strings.Common_MediaPool);
        }

        [RelayCommand]
        private void OpenProject()
        {
            // Only raises the event; opening a project is left to the subscriber.
            OpenProjectRequested?.Invoke(this, EventArgs.Empty);
        }

    }
}
