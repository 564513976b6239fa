/*
 * Handles the media pool's commands: grid or list view, type filters, bin selection and bin
 * management, proxy actions, relinking, clipboard copy and cut, and importing files from disk. Bin
 * renames, deletes and moves, timeline deselection and the final import batch are wrapped in
 * Actions commands and run through ProjectVM.HistoryManager, while view and filter commands only
 * set properties such as IsGridView, ActiveFilter and IsBinPanelCollapsed. Importing is the main
 * path: each file from the dialog is either consolidated into the project media folder or copied
 * or moved into the project folder. A shared processedPaths set keeps destinations unique across
 * the batch, and the new items are added together at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Helpers;
using WelvoVan.Models;
using Microsoft.Win32;

namespace WelvoVan.ViewModels
{
    public partial class MediaPoolViewModel : ObservableObject
    {
        [RelayCommand]
        private void SetThumbnailsView()
        {
            IsGridView = true;
        }

        [RelayCommand]
        private void SetListView()
        {
            IsGridView = false;
        }

        [RelayCommand]
        private void ShowAllMedia()
        {
            ActiveBin = null;
            ActiveFilter = MediaFilter.All;
        }

        [RelayCommand]
        private void SelectBin(MediaBin bin)
        {
            // If user used ctrl+click with existing selection, allow only same-kind bins and toggle one bin.
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            // A plain click, or a ctrl-click with nothing selected yet, goes straight to
            // ToggleBinSelection.
            if (ctrl && SelectedBins?.Count > 0)
            {
                // The current selection's kind is taken from whether any selected bin is a nest
                // bin. For example, if one nest bin is selected, ctrl-clicking a regular bin is
                // ignored and the selection is left unchanged.
                bool forNestBins = SelectedBins.Any(b => b.IsNestBin);
                if (bin.IsNestBin != forNestBins)
                {
                    // ignore click in different partition (handled in view for visual warning)
                    return;
                }
            }

            ToggleBinSelection(bin);
        }

        [RelayCommand]
        private void ToggleBinPanel()
        {
            IsBinPanelCollapsed = !IsBinPanelCollapsed;
        }

        [RelayCommand]
        private void ShowAllItems()
        {
            // Programmatic navigation (keeps filter UI unchanged).
            ActiveBin = null;
            ActiveFilter = MediaFilter.All;

            // Ensure bins are visible
            IsBinPanelCollapsed = false;

            // IMPORTANT: deselect media items (Media Pool)
            ClearMediaSelection();

            // Deselect bins (selection array + persist + checkbox)
            ClearBinSelection();

            // Deselect in Timeline (tracks + nests) without re-entrancy
            TimelineSelectionSyncGuard++;
            try
            {
                // ClearTimelineSelectionCommand receives the ProjectVM.CollectTimelineSelection
                // method rather than a list, and it is executed through the history manager so the
                // deselection is recorded there.
                ProjectVM.HistoryManager.Execute(new Actions.ClearTimelineSelectionCommand(ProjectVM.CollectTimelineSelection));
            }
            finally
            {
                // The guard is lowered in finally so it still returns to its previous value if
                // Execute throws.
                TimelineSelectionSyncGuard--;
            }
        }

        [RelayCommand]
        private void ShowVideos() => ActiveFilter = MediaFilter.Videos;

        [RelayCommand]
        private void ShowTexts() => ActiveFilter = MediaFilter.Texts;

        [RelayCommand]
        private void ShowShapes() => ActiveFilter = MediaFilter.Shapes;

        [RelayCommand]
        private void ShowNests() => ActiveFilter = MediaFilter.Nests;

        [RelayCommand]
        private void DeleteTimelineGraphic(TimelineClip? clip) => DeleteTimelineClipFromTimeline(clip);

        [RelayCommand]
        private void ShowAudios() => ActiveFilter = MediaFilter.Audios;

        [RelayCommand]
        private void ShowImages() => ActiveFilter = MediaFilter.Images;

        [RelayCommand]
        private void NewBin() => CreateNewBin();

        [RelayCommand]
        private void NewBinAndMoveSelection()
        {
            // The bin returned by CreateNewBinCore is passed straight to MoveSelectedItemsToBin,
            // so the selected items move into the bin just created.
            var bin = CreateNewBinCore();
            MoveSelectedItemsToBin(bin);
        }

        [RelayCommand]
        private void RenameBin(MediaBin? bin)
        {
            if (bin == null)
                return;

            string? newName = PromptBinName(bin.Name);
            if (string.IsNullOrWhiteSpace(newName))
                return;

            // Surrounding whitespace is trimmed before the duplicate check, so " Clips " is
            // checked and stored as "Clips".
            var trimmed = newName.Trim();

            // uniqueness inside project (case-insensitive)
            bool exists = Bins.Any(b => b.Id != bin.Id &&
                                       string.Equals(b.Name, trimmed, StringComparison.OrdinalIgnoreCase));
            // The bin being renamed is excluded by Id, so a case-only rename such as "clips" to
            // "Clips" is allowed, while taking another bin's name in any casing is refused.
            if (exists)
            {
                MessageBox.Show("A bin with this name already exists.", "Duplicate Bin",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ProjectVM.HistoryManager.Execute(new Actions.RenameMediaBinCommand(ProjectVM, bin, trimmed));
        }

        [RelayCommand]
        private void DeleteBin(MediaBin? bin)
        {
            if (bin == null)
                return;

            var idx = Bins.IndexOf(bin);
            // A bin that is not in Bins is ignored, so no delete command is recorded for it.
            if (idx >= 0)
            {
                // Deleting goes through DeleteMediaBinCommand, so it is recorded in the history
                // manager. Conforming runs afterwards, and any exception it throws is swallowed so
                // the delete stays in effect.
                ProjectVM.HistoryManager.Execute(new Actions.DeleteMediaBinCommand(ProjectVM, bin));

                // Conform any open timelines to the remaining media.
                try { ProjectVM.ConformAllTimelinesToEffectiveMedia(); } catch { }
            }
        }


        [RelayCommand]
        private void EmptyBin(MediaBin? bin)
        {
            if (bin == null)
                return;

            var itemsInBin = Media
                .Where(m => m.BinId == bin.Id)
                .ToList();

            // An empty bin records no history entry.
            if (itemsInBin.Count == 0)
                return;

            // All items whose BinId matches this bin are moved together by one
            // MoveMediaToBinCommand built with the ForBinRemove context.
            var cmd = new Actions.MoveMediaToBinCommand(
                MoveMediaItemsToBinContext.ForBinRemove(ProjectVM, bin, itemsInBin));
            ProjectVM.HistoryManager.Execute(cmd);
        }

        [RelayCommand]
        private async Task ImportIntoBinAsync(MediaBin? bin)
        {
            // Imports land in the active bin, or unassigned. Then only the items added by this
            // import are moved into this bin.
            var mediaBeforeImport = new HashSet<MediaItem>(Media);
            // The set is a snapshot of the media taken before the import runs. Anything in Media
            // afterwards that is not in it was added by this import.
            await ImportMediaAsync();

            // With no target bin, the new items stay wherever ImportMediaAsync placed them, which
            // is the active bin or unassigned.
            if (bin == null)
                return;

            // Move new imports into this bin via MoveMediaToBinCommand
            var imported = Media.Where(m => !mediaBeforeImport.Contains(m) && m.BinId != bin.Id).ToList();
            // If the dialog was cancelled, or every new item is already in this bin, nothing is
            // moved and no history entry is added.
            if (imported.Count == 0)
                return;

            var cmd = new Actions.MoveMediaToBinCommand(
                MoveMediaItemsToBinContext.ForImportAssignAll(ProjectVM, bin, imported));
            ProjectVM.HistoryManager.Execute(cmd);
        }

        [RelayCommand]
        private async Task RebuildAllWaveformsAsync()
        {
            // Items are rebuilt one at a time, each awaited before the next. Items that are not
            // video or audio, are marked missing or whose file is no longer on disk are skipped.
            foreach (var media in Media)
            {
                if ((media.Type == MediaType.Video || media.Type == MediaType.Audio) && !media.IsMissing && File.Exists(media.FilePath))
                {
                    media.PeakData = null; // Flag for rebuild
                    if (media.Thumbnail != null) media.Thumbnail = null;
                    // The final true argument is passed after the peak data and thumbnail have
                    // been cleared, so both are generated again for this item.
                    await GenerateMediaThumbnailAndWaveformAsync(media, CancellationToken.None, true);
                }
            }
        }

        [RelayCommand]
        private async Task CreateProxyAsync(MediaItem? item)
        {
            // The same checks as CanCreateProxy guard the call: a present, non-missing video or
            // image whose proxy is not suppressed.
            if (item is null || !CanCreateProxy(item))
                return;

            await item.StartProxyGenerationAsync(ProjectVM);
        }

        private static bool CanCreateProxy(MediaItem? item)
        {
            return item is not null
                && !item.IsMissing
                && !item.ProxySuppressed
                && (item.Type == MediaType.Video || item.Type == MediaType.Image);
        }

        [RelayCommand]
        private void DeleteProxy(MediaItem? item)
        {
            if (item is null || !CanDeleteProxy(item))
                return;

            item.DeleteProxyFile(ProjectVM);
        }

        private static bool CanDeleteProxy(MediaItem? item)
        {
            // A proxy counts as deletable when proxies are not disabled and either one is active
            // or a proxy file path is recorded.
            return item is not null
                && !item.ProxyDisabled
                && (item.IsProxyActive || !string.IsNullOrWhiteSpace(item.ProxyFilePath));
        }

        [RelayCommand]
        private void KeepOriginalMedia(MediaItem? item)
        {
            // The null-conditional calls make KeepOriginalMedia and CancelProxyGeneration do
            // nothing when no item is passed.
            item?.BypassProxyTemporarily();
        }

        [RelayCommand]
        private void CancelProxyGeneration(MediaItem? item)
        {
            item?.CancelProxyGeneration();
        }

        [RelayCommand]
        private void RelinkMedia(MediaItem? item)
        {
            if (item == null)
                return;

            ProjectVM.PromptRelinkMissingMedia(item);
        }

        [RelayCommand]
        private void RemoveUnusedMedia()
        {
            ProjectVM.RemoveConsolidatedMedia();
        }

        [RelayCommand]
        private void OpenProject()
        {
            ProjectVM.OpenProject();
        }

        [RelayCommand]
        private async Task ImportMediaAsync()
        {
            // The target bin is read before the dialog opens, so every file in this batch gets the
            // same bin even if the active bin changes later.
            var assignedBin = ActiveBin; // null = Unassigned/root

            var dlg = new OpenFileDialog
            {
                Filter = Constants.AllMediaFilter,
                Multiselect = true
            };

            // Cancelling the dialog returns before IsLoading is set, so no loading state is shown.
            if (dlg.ShowDialog() != true) return;

            // Apply TransferSettings when explicitly enabled
            var projectReferenced = ProjectVM.Settings.TransferReferenceMedia == true;
            // Moving across drives is allowed unless explicitly disabled.
            var allowMoveAcrossDrives = ProjectVM.Settings.TransferMoveAcrossDrives != false;

            IsLoading = true;
            try
            {
                // processedPaths collects every destination and stubbed source claimed in this
                // batch, compared case-insensitively. The collision loops and TryAdd check it as
                // well as the disk, so two files with the same name in one batch do not land on
                // the same path.
                var processedPaths = new System.Collections.Concurrent.ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

                var insertedNewItems = new List<MediaItem>();
                var internalizedPairs = new List<(MediaItem Item, string ImportDestPath)>();
                foreach (var path in dlg.FileNames.ToArray())
                {
                    // Detect if this file lives outside the project folder
                    var projectPath = ProjectVM.ProjectFolderPath;
                    // A separator is appended to the project path before the prefix test. For a
                    // project at C:\Proj, a file at C:\Proj\a.mp4 counts as inside, but
                    // C:\Proj2\a.mp4 does not.
                    bool isAtProject = !string.IsNullOrEmpty(projectPath) &&
                        Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar)
                            .StartsWith(Path.GetFullPath(projectPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                                        StringComparison.OrdinalIgnoreCase);

                    string destPath;
                    MediaReferenceType refType;

                    // Only files from outside the project take the consolidation branch, and only
                    // when reference transfer is enabled. Every other file goes through the copy
                    // or move branch below.
                    if (projectReferenced && !isAtProject)
                    {
                        // Consolidate into project/Media folder
                        var mediaFolder = ProjectVM.ProjectMediaFolderPath;
                        var destination = Path.Combine(mediaFolder, Path.GetFileName(path));

                        // Handle filename collision
                        if (File.Exists(destination))
                        {
                            var nameOnly = Path.GetFileNameWithoutExtension(path);
                            var ext = Path.GetExtension(path);
                            int counter = 1;
                            do
                            {
                                // Numbered names are tried in order. If clip.mp4 exists,
                                // clip_1.mp4, clip_2.mp4 and so on are tried until a name is
                                // neither on disk nor already claimed in this batch.
                                destination = Path.Combine(mediaFolder, $"{nameOnly}_{counter}{ext}");
                                counter++;
                            } while (File.Exists(destination) || processedPaths.ContainsKey(destination));
                        }

                        // Cancel pending proxy grace periods of existing media.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Dispatcher.Invoke runs this on the UI thread and waits for it to
                            // finish. It cancels and clears the grace-period token of every
                            // existing item that has a path and is not missing, and it does this
                            // again for each consolidated file.
                            foreach (var existingMedia in Media)
                            {
                                if (string.IsNullOrEmpty(existingMedia.FilePath) || existingMedia.IsMissing)
                                    continue;
                                existingMedia.GracePeriodCts?.Cancel();
                                existingMedia.GracePeriodCts = null;
                            }
                        });

                        // Register the destination immediately to prevent collisions when multiple
                        // files with the same name are imported in the same batch.
                        processedPaths[destination] = 0;

                        // Copy the new reference clone into the project folder FIRST.
                        // Only after the copy completes is it safe to stub the original.
                        ProjectVM.ConsolidateFileWithCopy(path, destination);

                        // Now that the cloned source exists on disk, stub the original
                        // if it is not still in use or queued by another import item.
                        bool isSourceInUse = IsSourcePathAlreadyQueuedOrUsed(path);

                        if (!isSourceInUse)
                        {
                            try
                            {
                                // A failed stub is silently skipped, which leaves the original
                                // file in place. The source path is only added to processedPaths
                                // when stubbing succeeds.
                                ProjectVM.ConsolidateFileWithStub(path);
                                processedPaths[path] = 0;
                            }
                            catch { }
                        }

                        // The consolidated item points at the copy in the media folder and keeps
                        // the original location in ConsolidatedFromPath. It is marked embedded but
                        // not given an EmbeddedStubPath.
                        var item = new MediaItem
                        {
                            FilePath             = destination,
                            BinId                = assignedBin?.Id,
                            IsEmbedded           = true,
                            ConsolidatedFromPath = path,
                            ProjectVM            = ProjectVM,
                        };

                        // Cancel the grace period once a proxy becomes active
                        item.PropertyChanged += (s, e) =>
                        {
                            // The handler fires on any IsProxyActive change while a token is still
                            // set, and it clears the token so a later change does not cancel it
                            // again.
                            if (e.PropertyName == nameof(MediaItem.IsProxyActive) && item.GracePeriodCts != null)
                            {
                                item.GracePeriodCts.Cancel();
                                item.GracePeriodCts = null;
                            }
                        };

                        InitializeMediaItemAssets(item);
                        ProjectVM.ApplySessionThumbnailCacheForMedia(item);
                        // Consolidated items are not added to internalizedPairs, so they do not
                        // get ApplyInitialReferenceProxyIfNeeded at the end of the import.
                        insertedNewItems.Add(item);
                    }
                    else
                    {
                        // Copy or move the file into the project folder
                        var relativePath = projectReferenced ? WelvoVan.Helpers.MediaPathHelper.ToRelative(path, ProjectVM.ProjectFolderPath) : null;
                        // The relative path is only computed when reference transfer is on.
                        // Reaching this branch with it on means the file is already inside the
                        // project, so a non-rooted relative path keeps the file's place within the
                        // project folder.
                        if (!string.IsNullOrEmpty(relativePath) && !Path.IsPathRooted(relativePath))
                        {
                            destPath = Path.Combine(ProjectVM.ProjectFolderPath, relativePath);
                            refType = MediaReferenceType.ProjectReferenced;
                        }
                        else
                        {
                            destPath = Path.Combine(ProjectVM.ProjectFolderPath, Path.GetFileName(path));
                            // Otherwise the file name is placed at the project folder root. It is
                            // marked ProjectReferenced if it was already inside the project and
                            // Full if not.
                            refType = isAtProject ? MediaReferenceType.ProjectReferenced : MediaReferenceType.Full;
                        }

                        if (File.Exists(destPath))
                        {
                            // Handle collision
                            var nameOnly = Path.GetFileNameWithoutExtension(destPath);
                            var ext = Path.GetExtension(destPath);
                            int counter = 1;
                            do
                            {
                                // Collision candidates are always built in the project folder
                                // root, even when destPath was a subfolder path from the relative
                                // branch above.
                                destPath = Path.Combine(ProjectVM.ProjectFolderPath, $"{nameOnly}_{counter}{ext}");
                                counter++;
                            } while (File.Exists(destPath) || processedPaths.ContainsKey(destPath));
                        }

                        // If another file in this batch already claimed destPath, this file is
                        // skipped without an item or a message.
                        if (processedPaths.TryAdd(destPath, 0))
                        {
                            MediaItem? item = null;
                            try
                            {
                                // Move the source instead of copying when allowed and the drives differ;
                                // otherwise fall through to copy.
                                var projPath  = (ProjectVM.ProjectFolderPath ?? string.Empty).TrimEnd('\\', '/');
                                var srcRoot   = Path.GetPathRoot(path) ?? string.Empty;
                                var destRoot  = Path.GetPathRoot(destPath) ?? string.Empty;

                                // Skip the move if the source is still in use or queued by another item.
                                bool isSourceInUse = IsSourcePathAlreadyQueuedOrUsed(path);

                                var mediaDir = Path.Combine(projPath, "Media");

                                bool attemptedMove = false;
                                // A move is only tried when the source is not in use or queued,
                                // moves are allowed, the drive roots differ, and the source is not
                                // sitting directly in the project's Media folder. Otherwise the
                                // file is copied.
                                if (!isSourceInUse
                                    && allowMoveAcrossDrives
                                    && !StringComparer.OrdinalIgnoreCase.Equals(srcRoot, destRoot)
                                    && !StringComparer.OrdinalIgnoreCase.Equals(Path.GetDirectoryName(path), mediaDir))
                                {
                                    attemptedMove = true;
                                    try
                                    {
                                        ProjectVM.CreateProjectFolderSafe(Path.GetDirectoryName(destPath!)!);
                                        File.Move(path, destPath, overwrite: true);

                                        var relImported = WelvoVan.Helpers.MediaPathHelper.ToRelative(destPath, projPath);
                                        var pendingPath = MediaLinker.ComputePendingRelinkPath(path, relImported, projPath);
                                        // Whether the source path already had an entry in
                                        // Project.Media is read before MigrateMediaPathKey moves
                                        // that entry to the new path.
                                        bool wasAlreadyUnassigned = !ProjectVM.Project.Media.ContainsKey(path);
                                        MediaLinker.MigrateMediaPathKey(ProjectVM.Project, path, destPath!);
                                        // The pending relink paths are added only when the source
                                        // had no entry in Project.Media, and paths already in the
                                        // settings list are skipped so none appear twice.
                                        if (pendingPath.Count > 0 && wasAlreadyUnassigned)
                                        {
                                            ProjectVM.Settings.PendingRelinkSearchPaths.AddRange(
                                                pendingPath.Where(p => !ProjectVM.Settings.PendingRelinkSearchPaths.Contains(p)));
                                        }

                                        // Now safe to write the stub at the original path.
                                        await System.IO.File.WriteAllTextAsync(path ?? string.Empty, Constants.EmbeddedMediaStubMarker);
                                    }
                                    catch
                                    {
                                        // Any failure in the move sequence resets the flag, so the
                                        // copy below runs as a fallback.
                                        attemptedMove = false;
                                    }
                                }

                                // Copy when no move was done.
                                if (!attemptedMove)
                                {
                                    ProjectVM.CreateProjectFolderSafe(Path.GetDirectoryName(destPath)?.ToString() ?? string.Empty);
                                    File.Copy(path, destPath, true);
                                }

                                // If the pool already has an item at the destination, that item is
                                // reused. It is moved to the target bin if there is one, its
                                // metadata and path change are recorded, and no new item is
                                // created.
                                var existing = Media.FirstOrDefault(m =>
                                    MediaPathHelper.PathsEqual(m.FilePath, destPath ?? string.Empty));
                                if (existing != null)
                                {
                                    if (assignedBin != null)
                                        MediaPoolBinHelper.ApplyBinAssignment(existing, assignedBin.Id);

                                    var importMeta = await MediaEmbeddingHelper.ReadMediaMetadataAsync(destPath!);
                                    ProjectVM.RegisterMediaPathChange(path!, destPath!, importMeta);
                                    continue;
                                }

                                var import = await MediaEmbeddingHelper.ReadMediaMetadataAsync(destPath!);
                                ProjectVM.RegisterMediaPathChange(path!, destPath!, import);

                                string? stubPath = null;
                                bool isEmbedded = false;
                                // The embed result counts as embedded when the media was either
                                // stored or found as a duplicate in the project.
                                if (ProjectVM.Settings.TransferReferenceMedia != false)
                                {
                                    stubPath = MediaEmbeddingHelper.EmbedMediaInProject(ProjectVM.ProjectFolderPath, destPath!, import, out var result);
                                    isEmbedded = result.IsEmbedded || result.IsDeduplicated;
                                }

                                item = new MediaItem
                                {
                                    FilePath         = destPath,
                                    BinId            = assignedBin?.Id,
                                    IsReference      = refType == MediaReferenceType.Reference,
                                    ReferenceType    = refType,
                                    IsEmbedded       = isEmbedded,
                                    EmbeddedStubPath = stubPath,
                                    ProjectVM        = ProjectVM
                                };

                                // Stub the imported file once it has been embedded.
                                if (!string.IsNullOrEmpty(stubPath))
                                {
                                    // The stub is written only after EmbedMediaInProject has
                                    // returned a stub path.
                                    ProjectVM.ConsolidateFileWithStub(destPath!);
                                }

                                InitializeMediaItemAssets(item);
                            }
                            catch (Exception ex)
                            {
                                // A failure anywhere in the copy and import steps shows a message
                                // for that file. item stays null, so the file is left out, and the
                                // loop goes on to the next file.
                                MessageBox.Show($"Failed to copy file: {ex.Message}", "Copy Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }

                            if (item != null)
                            {
                                ProjectVM.ApplySessionThumbnailCacheForMedia(item);
                                insertedNewItems.Add(item);
                                internalizedPairs.Add((item, destPath));
                            }
                        }
                    }
                }

                var dispatcher = Application.Current.Dispatcher;


                // All new items from both branches are added in one LazyImportMediaItemsCommand,
                // so the whole batch goes into history as a single command.
                if (insertedNewItems.Count > 0)
                {
                    ProjectVM.HistoryManager.Execute(
                        new Actions.LazyImportMediaItemsCommand(ProjectVM, insertedNewItems));

                    foreach (var (item, destPath) in internalizedPairs)
                    {
                        // The proxy check for each copied or moved item is queued on the
                        // dispatcher and not awaited. It runs after this method has moved on,
                        // using whichever timeline is active when it runs.
                        _ = dispatcher.InvokeAsync(() => ApplyInitialReferenceProxyIfNeeded(
                            item, ProjectVM.ActiveTimeline));
                    }
                }
            }
            finally
            {
                // IsLoading is cleared in finally, so an exception during import does not leave
                // the pool in its loading state.
                IsLoading = false;
            }
        }

        [RelayCommand]
        private void CopySelectedMedia()
        {
            if (SelectedMedia == null) return;
            var dataObject = new DataObject();

            // The clipboard data can hold up to three formats: a file drop list when the item has
            // a file on disk, plain text for text items, and the MediaItem itself under the
            // "FLEX_MediaItem" format.
            if (MediaPathHelper.HasFile(SelectedMedia.FilePath))
            {
                var paths = new System.Collections.Specialized.StringCollection();
                paths.Add(SelectedMedia.FilePath!);
                dataObject.SetFileDropList(paths);
            }

            if (SelectedMedia.Type == Models.MediaType.Text)
            {
                dataObject.SetData(DataFormats.Text, SelectedMedia.TextContent);
            }
            dataObject.SetData("FLEX_MediaItem", SelectedMedia);
            Clipboard.SetDataObject(dataObject);
        }

        [RelayCommand]
        private void CutSelectedMedia()
        {
            if (SelectedMedia == null) return;
            // Cut copies the item first and then removes it with DeleteMedia, so the clipboard
            // still holds the item after it leaves the pool.
            CopySelectedMedia();
            DeleteMedia(SelectedMedia);
        }

        [RelayCommand]
        private void DeleteMedia(MediaItem? item)
        {
            if (item == null) return;

            // Clear selection if needed
            if (SelectedMedia == item) SelectedMedia = null;
            // The selection is cleared before the item is removed from ProjectVM.Media. The
            // removal does not go through the history manager.
            ProjectVM.Media.Remove(item);
        }

        [RelayCommand]
        private void ClearAll()
        {
            ProjectVM.Media.Clear();
        }

        [RelayCommand]
        private void DoubleClick(MediaItem? item)
        {
            if (item == null) return;

            // Only text items respond to a double-click, and other media types do nothing.
            switch (item.Type)
            {
                case MediaType.Text:
                    var win = new Views.TextEditWindow(item.TextContent ?? string.Empty);
                    // The edited text is written back only when the dialog returns true, so
                    // cancelling keeps the old text.
                    if (win.ShowDialog() == true)
                    {
                        item.TextContent = win.TextContent;
                    }
                    break;
            }
        }
    }
}
