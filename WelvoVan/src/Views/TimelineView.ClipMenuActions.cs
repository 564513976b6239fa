/*
 * Context-menu and button handlers on the timeline that turn a right-click into calls on the
 * TimelineViewModel, the media pool's proxy operations, the child-layer dialog and 3D grouping.
 * Most handlers act on the selected clips and fall back to the single clip that GetContextMenuClip
 * returns for the sender when nothing is selected. The 3D toggle snapshots every clip it may touch
 * before changing anything. It then links or unlinks adjustment clips and their targets, refreshes
 * the preview state and finally records the net change as a single undo step.
 */
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WelvoVan.Views
{
    public partial class TimelineView : UserControl
    {
        /// <summary>
        /// Toggles lock on the one clip behind this menu item only, not on the current selection.
        /// </summary>
        private void OnToggleLockClipMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is TimelineViewModel vm)
                vm.ToggleLockClip(GetContextMenuClip(sender));
        }

        /// <summary>
        /// Grouping and ungrouping work on the view model's own selection, so the sender is not
        /// consulted.
        /// </summary>
        private void OnUngroupSelectedClipsMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is TimelineViewModel vm)
                vm.UngroupSelectedClips();
        }

        private void OnGroupSelectedClipsMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is TimelineViewModel vm)
                vm.GroupSelectedClips();
        }

        private void OnShowPropertiesMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is TimelineViewModel vm)
                vm.ShowClipProperties(GetContextMenuClip(sender));
        }

        /// <summary>
        /// Reveals the source files of the selected clips, or of the menu's clip when none is
        /// selected, in the system file browser.
        /// </summary>
        private void OnShowInExplorerMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is not TimelineViewModel vm)
                return;

            // Use selected clips, falling back to the right-clicked clip
            List<TimelineClip> targets = [.. vm.Tracks.SelectMany(t => t.Clips).Where(c => c.IsSelected)];
            // An empty selection falls back to the menu's clip; if that is null too, targets stays
            // empty and the method returns below because no paths are found.
            if (targets.Count == 0)
            {
                TimelineClip? ctx = GetContextMenuClip(sender);
                if (ctx != null) targets.Add(ctx);
            }

            // Clips without a MediaItem or with a blank path are dropped; the null-forgiving
            // operator is safe here because the Where already removed nulls.
            List<string> paths = [.. targets.Select(c => c.MediaItem?.FilePath).Where(p => !string.IsNullOrWhiteSpace(p))!];
            if (paths.Count == 0) return;
            FileSystemNavigation.RevealManyInExplorer(paths, nameof(TimelineView));
        }

        /// <summary>
        /// Same selection-then-fallback rule as the explorer handler, shared by the proxy commands;
        /// it returns an empty list when the DataContext is not a TimelineViewModel.
        /// </summary>
        private List<TimelineClip> GetContextMenuClips(object sender)
        {
            if (DataContext is not TimelineViewModel vm)
                return [];

            List<TimelineClip> targets = [.. vm.Tracks.SelectMany(t => t.Clips).Where(c => c.IsSelected)];
            if (targets.Count == 0)
            {
                TimelineClip? ctx = GetContextMenuClip(sender);
                if (ctx != null) targets.Add(ctx);
            }
            return targets;
        }

        /// <summary>
        /// Keeps only media that can have proxies: present on disk, not a nest, and of video or
        /// image type. Distinct collapses several clips that use the same MediaItem into one entry
        /// under its default equality, so three clips cut from one video yield one target.
        /// </summary>
        private static List<MediaItem> GetProxyTargets(IEnumerable<TimelineClip> clips)
        {
            return [.. clips
                .Select(c => c.MediaItem)
                .OfType<MediaItem>()
                .Where(m => !m.IsMissing && !m.IsNest && (m.Type == MediaType.Video || m.Type == MediaType.Image))
                .Distinct()];
        }

        /// <summary>
        /// Async void is used because this is an event handler. The checks run in order: view
        /// model, targets, FFmpeg, then proxy folder, and each failure returns early without
        /// creating anything.
        /// </summary>
        private async void OnCreateProxiesMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is not TimelineViewModel viewModel)
                return;
            MainViewModel? mainViewModel = viewModel.MainViewModel;
            if (mainViewModel == null)
                return;

            List<MediaItem> targets = GetProxyTargets(GetContextMenuClips(sender));
            if (targets.Count == 0)
                return;

            ProjectSettings settings = mainViewModel.ProxySettings;
            // When no FFmpeg path can be resolved from the settings, a warning is logged and no
            // proxies are queued.
            if (!ProxyService.AutoDetectFFmpegPath(settings))
            {
                AppLogger.LogWarning("[ProxyService] FFmpeg was not found. Install FFmpeg or set the path in File > Settings > Proxy Settings.");
                return;
            }

            // The proxy folder is tied to the project file path, so an unsaved project fails this
            // check.
            if (!ProxyService.EnsureProxyRoot(mainViewModel.ProjectFilePath, settings))
            {
                AppLogger.LogWarning("[ProxyService] Save the project before creating proxies so they have a folder to live in.");
                return;
            }

            await mainViewModel.MediaPool.CreateProxiesAsync(targets);
        }

        /// <summary>
        /// Reverts the filtered media to their original files; unlike the proxy creation paths,
        /// this needs neither FFmpeg nor a proxy folder.
        /// </summary>
        private void OnSwitchToOriginalMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is not TimelineViewModel viewModel || viewModel.MainViewModel == null)
                return;

            List<MediaItem> targets = GetProxyTargets(GetContextMenuClips(sender));
            if (targets.Count == 0)
                return;

            viewModel.MainViewModel.MediaPool.SwitchToOriginal(targets);
        }

        /// <summary>
        /// Runs the same FFmpeg and proxy-folder checks as proxy creation, because switching back
        /// may need proxies to be generated into that folder.
        /// </summary>
        private async void OnSwitchBackToProxiesMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is not TimelineViewModel viewModel)
                return;
            MainViewModel? mainViewModel = viewModel.MainViewModel;
            if (mainViewModel == null)
                return;

            List<MediaItem> targets = GetProxyTargets(GetContextMenuClips(sender));
            if (targets.Count == 0)
                return;

            ProjectSettings settings = mainViewModel.ProxySettings;
            if (!ProxyService.AutoDetectFFmpegPath(settings))
            {
                AppLogger.LogWarning("[ProxyService] FFmpeg was not found. Install FFmpeg or set the path in File > Settings > Proxy Settings.");
                return;
            }

            if (!ProxyService.EnsureProxyRoot(mainViewModel.ProjectFilePath, settings))
            {
                AppLogger.LogWarning("[ProxyService] Save the project before creating proxies so they have a folder to live in.");
                return;
            }

            await mainViewModel.MediaPool.SwitchBackToProxiesAsync(targets, settings);
        }

        private void OnChooseChildLayersButtonClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true; // prevent click bubbling up to clip selection
            // For the in-clip button, the clip comes from the button's own DataContext rather than
            // from a context menu.
            if (sender is FrameworkElement fe && fe.DataContext is TimelineClip adjClip)
                OpenChooseChildLayersDialog(adjClip);
        }

        private void OnChooseChildLayersMenuItemClick(object sender, RoutedEventArgs e)
        {
            TimelineClip? clip = GetContextMenuClip(sender);
            if (clip != null)
                OpenChooseChildLayersDialog(clip);
        }

        /// <summary>
        /// Shows the child-layer picker for an adjustment clip and applies the chosen layer ids. An
        /// undo entry is recorded only when the set actually changed.
        /// </summary>
        private void OpenChooseChildLayersDialog(TimelineClip clip)
        {
            if (DataContext is not TimelineViewModel vm) return;

            // Only tracks with a non-negative TrackIndex are offered, listed in track order as
            // (Id, Name) pairs.
            List<(Guid id, string name)> available = [.. vm.Tracks
                .Where(t => t.TrackIndex >= 0)
                .OrderBy(t => t.TrackIndex)
                .Select(t => (t.Id, t.Name))];

            // The clip's current ChildLayerIds seed the dialog's initial selection, and setting
            // Owner ties the modal dialog to this view's window.
            var dlg = new ChooseChildLayersDialog(available, clip.ChildLayerIds) { Owner = Window.GetWindow(this) };

            // Remember each layer's highlight state while the dialog is open.
            var highlightById = vm.Tracks
                .ToDictionary(l => l.Id, l => l.IsHighlighted);

            // Hover events update the remembered state only for ids that were in the snapshot and
            // only when the value differs.
            dlg.LayerHoverChanged += (id, isHovered) =>
            {
                if (highlightById.TryGetValue(id, out bool old) && old != isHovered)
                    highlightById[id] = isHovered;
            };

            // On close, every layer id from the snapshot has its hover highlight turned off,
            // whatever state the dialog left it in.
            dlg.Closed += (_, _) =>
            {
                foreach (KeyValuePair<Guid, bool> kv in highlightById)
                    TimelineViewModel.SetLayerHoverHighlight(kv.Key, false);
            };

            if (dlg.ShowDialog() == true)
            {
                // The comparison treats the ids as a set. For example, old {A, B} and new {B, A}
                // match on count and containment, so no undo step is recorded, though the list is
                // still rewritten below.
                List<Guid> newIds = [.. dlg.SelectedIds];
                if (newIds.Count != clip.ChildLayerIds.Count || !newIds.All(clip.ChildLayerIds.Contains))
                {
                    // The old ids are copied into a new list before Clear runs below; without the
                    // copy the undo action would hold the emptied live list.
                    vm.UndoRedoService?.Record(new ModifyClipChildLayersAction(
                        clip,
                        [.. clip.ChildLayerIds],
                        newIds,
                        onChanged: () => vm.NotifyClipModified()));
                }
                // The list is cleared and refilled in place rather than replaced, so anything
                // holding a reference to ChildLayerIds keeps seeing the current ids.
                clip.ChildLayerIds.Clear();
                foreach (Guid id in newIds)
                    clip.ChildLayerIds.Add(id);
                clip.NotifyChildLayersChanged();
                vm.NotifyClipModified();
            }
        }

        /// <summary>
        /// Picks a hex color from GroupColorPalette that isn't already in use. If every
        /// palette slot is taken, cycles based on how many distinct colors exist.
        /// </summary>
        private static string PickNextGroupColor(TimelineViewModel vm)
        {
            // Colors are gathered case-insensitively, so "#ABCDEF" and "#abcdef" count as one used
            // color.
            System.Collections.Generic.HashSet<string> used = vm.Tracks.SelectMany(t => t.Clips)
                .Where(c => !string.IsNullOrEmpty(c.Space3DGroupColor))
                .Select(c => c.Space3DGroupColor!)
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            // The first unused palette entry wins. With a six-entry palette and seven distinct
            // colors in use, it falls back to index 7 % 6 = 1.
            return TimelineViewModel.GroupColorPalette
                .FirstOrDefault(c => !used.Contains(c))
                ?? TimelineViewModel.GroupColorPalette[used.Count % TimelineViewModel.GroupColorPalette.Length];
        }

        /// <summary>
        /// Joins an existing adjustment clip with its selected targets: reuses its GroupId
        /// if it already has one, otherwise mints a new group id, and sets 3D group properties
        /// on all of them. Targets other than the adjustment clip become its children
        /// (parent id set, id added to the adjustment clip's ChildLayerIds).
        /// </summary>
        private static void GroupAdjustmentWithTargets(TimelineClip adjClip, IEnumerable<TimelineClip> targets, string groupColor)
        {
            // The existing group id is kept so that clips joining an adjustment that is already
            // grouped end up in that same group.
            Guid groupId = adjClip.GroupId ?? Guid.NewGuid();
            adjClip.GroupId = groupId;
            adjClip.Space3DGroupColor = groupColor;
            adjClip.IsSpace3D = true;
            foreach (TimelineClip t in targets)
            {
                // A null target is skipped, so the adjustment and the remaining targets are still
                // grouped.
                if (t == null) continue;
                t.IsSpace3D = true;
                t.GroupId = groupId;
                t.Space3DGroupColor = groupColor;
                // The adjustment clip may itself appear in targets, as it does when the whole
                // selection is passed in; this check keeps it from becoming its own child.
                if (t != adjClip)
                {
                    t.Space3DParentId = adjClip.Id;
                    // Contains prevents duplicate child ids when a clip that is already linked is
                    // grouped again.
                    if (!adjClip.ChildLayerIds.Contains(t.Id))
                        adjClip.ChildLayerIds.Add(t.Id);
                }
                t.NotifyTransformChanged();
            }
            adjClip.NotifyChildLayersChanged();
        }

        /// <summary>
        /// Enables or disables 3D on the given clips. With an adjustment clip in a multi-selection
        /// it links or unlinks the group; without one, enabling creates a new adjustment clip. Any
        /// exception is logged, and in that case no undo step is recorded.
        /// </summary>
        private void ApplySpace3DState(TimelineViewModel vm, List<TimelineClip> targetClips, bool targetState)
        {
            if (targetClips == null || targetClips.Count == 0) return;
            try
            {
                // Snapshot every affected clip BEFORE any mutation, so the undo step reverts
                // all of it as one unit even though the body cross-modifies across clips.
                var affected = new Dictionary<TimelineClip, ClipSnapshot>();
                foreach (TimelineClip c in targetClips)
                    if (c != null) affected[c] = ClipSnapshot.Capture(c);

                // Null unless the group-create path below creates a new adjustment clip.
                TimelineClip? createdAdjClip = null;
                TimelineLayer? createdTrack = null;

                // Only the first adjustment clip is used. canGroup is false when a second
                // adjustment clip is in the selection.
                TimelineClip? adjustmentClip = targetClips.FirstOrDefault(c => c != null && c.IsAdjustmentClip);
                bool canGroup = adjustmentClip != null
                                && targetClips.Where(c => c != null && c != adjustmentClip).All(c => !c.IsAdjustmentClip);
                // Regular targets exclude every adjustment clip; they are the clips a newly
                // created adjustment would parent.
                var regularTargets = targetClips.Where(c => c != null && !c.IsAdjustmentClip).ToList();

                // Multi-select (adjustment + modifiable clips) + enable 3D -> link all into one group.
                if (targetClips.Count > 1 && adjustmentClip != null && canGroup && targetState)
                {
                    string groupColor = PickNextGroupColor(vm);
                    GroupAdjustmentWithTargets(adjustmentClip, targetClips, groupColor);
                }
                // Multi-select + disable 3D -> clear every clip's group so they all go independent.
                else if (targetClips.Count > 1 && adjustmentClip != null && !targetState)
                {
                    // Every selected clip loses 3D and its group, but only clips parented to this
                    // adjustment are detached from it and removed from its ChildLayerIds.
                    foreach (TimelineClip t in targetClips)
                    {
                        if (t == null) continue;
                        t.IsSpace3D = false;
                        t.GroupId = null;
                        t.Space3DGroupColor = null;
                        if (t != adjustmentClip && t.Space3DParentId == adjustmentClip.Id)
                        {
                            t.Space3DParentId = null;
                            adjustmentClip.ChildLayerIds.Remove(t.Id);
                        }
                        t.NotifyTransformChanged();
                    }
                    // The adjustment's own group is cleared after the loop; the loop has already
                    // set its IsSpace3D to false like the others.
                    adjustmentClip.GroupId = null;
                    adjustmentClip.Space3DGroupColor = null;
                    adjustmentClip.NotifyChildLayersChanged();
                }
                else
                {
                    // Creation is needed only when enabling with at least one regular clip and
                    // either no adjustment clip or more than one. A lone adjustment clip has no
                    // regular targets and skips straight to the per-clip toggle.
                    if (targetState && regularTargets.Count > 0)
                    {
                        if (adjustmentClip == null || !canGroup)
                        {
                            // Group has no adjustment yet: create one spanning all targets on the
                            // modifier placement track and join the targets to it as a new group.
                            TimelineClip first = regularTargets.OrderBy(c => c.TrackIndex).First();
                            // The new clip spans all targets. Starts at 2s and 4s with ends at 6s
                            // and 10s give minStart 2s and duration 8s.
                            TimeSpan minStart = regularTargets.Min(c => c.StartTime);
                            TimeSpan maxEnd = regularTargets.Max(c => c.EndTime);
                            TimeSpan duration = maxEnd - minStart;
                            // Five seconds is used only when the span is zero or negative, for
                            // example when every target has zero length.
                            if (duration <= TimeSpan.Zero) duration = TimeSpan.FromSeconds(5);

                            // The out parameter carries any track created for placement, so undo
                            // can remove it along with the clip.
                            TimelineLayer targetTrack = vm.GetModifierPlacementTrack(first, minStart, duration, out TimelineLayer? createdTrackToHistorize);

                            var newClip = new TimelineClip
                            {
                                MediaItem = new MediaItem { FileName = "GoPro_FlexEngine.Video", Type = MediaType.Image, Duration = duration },
                                TrackIndex = targetTrack.TrackIndex,
                                StartTime = minStart,
                                Duration = duration,
                                Name = "GoPro_FlexEngine.Video",
                                ColorHex = "#FA8072",
                                IsAdjustmentClip = true,
                                ModifiesClipId = null,
                                Scale = 1.0, ScaleX = 1.0, ScaleY = 1.0, ScaleZ = 1.0,
                                IsSpace3D = true
                            };
                            // The clip is added to its track before grouping so that
                            // PickNextGroupColor and the duration update both see it.
                            targetTrack.Clips.Add(newClip);
                            string groupColor = PickNextGroupColor(vm);
                            GroupAdjustmentWithTargets(newClip, regularTargets, groupColor);
                            vm.UpdateTimelineDuration();
                            // Hand the creation step to the undo history below.
                            createdAdjClip = newClip;
                            createdTrack = createdTrackToHistorize;
                        }
                    }
                    // When a new adjustment was created, the targets were already set to 3D by
                    // GroupAdjustmentWithTargets, so this per-clip pass is skipped.
                    if (createdAdjClip == null)
                    {
                        foreach (TimelineClip? c in targetClips)
                        {
                            if (c != null)
                            {
                                c.IsSpace3D = targetState;
                                // Disabling also unlinks a child from its adjustment parent, even
                                // when that parent is not in the selection.
                                if (!targetState && c.Space3DParentId.HasValue)
                                {
                                    Guid parentId = c.Space3DParentId.Value;
                                    TimelineClip? parent =
                                        vm.Tracks.SelectMany(t => t.Clips).FirstOrDefault(x => x.Id == parentId);
                                    if (parent != null)
                                    {
                                        // Snapshot the adjustment before this mutation so undo restores
                                        // its ChildLayerIds too, even if not part of the explicit selection.
                                        if (!affected.ContainsKey(parent))
                                            affected[parent] = ClipSnapshot.Capture(parent);
                                        parent.ChildLayerIds.Remove(c.Id);
                                        // This runs after the removal above. c still holds
                                        // Space3DParentId here, so the check skips c when it
                                        // looks for remaining children. The group is
                                        // cleared only when c's GroupId matches the parent's.
                                        if (!vm.Tracks.SelectMany(t => t.Clips).Any(x => x != c && x.Space3DParentId == parent.Id))
                                        {
                                            // No children left: drop the parent from the shared group as well.
                                            if (parent.GroupId == c.GroupId)
                                            {
                                                parent.GroupId = null;
                                                parent.Space3DGroupColor = null;
                                            }
                                        }
                                        parent.NotifyChildLayersChanged();
                                    }
                                    // The child's own links are cleared after the parent
                                    // bookkeeping, because the remaining-children check above
                                    // relies on c still holding Space3DParentId.
                                    c.Space3DParentId = null;
                                    c.GroupId = null;
                                    c.Space3DGroupColor = null;
                                }
                                c.NotifyTransformChanged();
                            }
                        }
                    }
                }

                vm.NotifyClipModified();

                // The main view model is read from the application's main window here rather than
                // from vm.MainViewModel.
                var main = System.Windows.Application.Current.MainWindow?.DataContext as MainViewModel;
                if (main != null)
                {
                    // 3D preview stays available while any clip on any track is 3D; when none is,
                    // a preview in 3D mode drops back to 2D.
                    bool anyHas3D = vm.Tracks.Any(t => t.Clips.Any(c => c.IsSpace3D));
                    main.Preview.Is3DAvailable = anyHas3D;
                    if (!anyHas3D && main.Preview.ActiveViewportMode == ViewModels.ViewportModes.Space3D)
                        main.Preview.SetViewportMode(ViewModels.ViewportModes.Native2D);
                    main.Inspector?.UpdateSelectionState();
                    main.RequestPreviewUpdate();
                }

                // This runs last so that the after-snapshots taken inside include every mutation
                // and notification above.
                RecordSpace3DUndo(vm, affected, targetState, createdAdjClip, createdTrack);
            }
            catch (System.Exception ex)
            {
                AppLogger.LogError("[TimelineView] ApplySpace3DState: " + ex.Message, "UI_Timeline_ERROR", ex);
            }
        }

        /// <summary>
        /// Wraps every field the body may have changed in one <see cref="ModifyClipFullStateAction"/>
        /// per affected clip, combined into a single <see cref="CompoundAction"/> so the whole
        /// Link&amp;Enable/disable is one undo step. Skips clips that ended up in the same state
        /// (e.g. non-adjustment targets when only grouping adjustment clips).
        /// </summary>
        private static void RecordSpace3DUndo(
            TimelineViewModel vm,
            Dictionary<TimelineClip, ClipSnapshot> affected,
            bool targetState,
            TimelineClip? createdAdjClip = null,
            TimelineLayer? createdTrack = null)
        {
            // Nothing is recorded when no clip was snapshotted and no adjustment was created.
            if ((affected == null || affected.Count == 0) && createdAdjClip == null)
                return;
            try
            {
                var actions = new List<IUndoableAction>();

                // If the body created a brand-new adjustment clip (and track), record that too
                // so undo removes it again.
                if (createdAdjClip != null)
                    actions.Add(new BatchCreateModifierAction(vm, createdAdjClip, createdTrack));

                // The creation action, when present, is added before the per-clip changes, so it
                // is the first entry in the compound action.
                if (affected != null)
                {
                    // Each clip's before snapshot is paired with a fresh capture taken now, after
                    // the body has run.
                    foreach ((TimelineClip? c, ClipSnapshot? before) in affected)
                    {
                        if (c == null || before == null) continue;
                        var after = ClipSnapshot.Capture(c);
                        // Clips whose compared fields did not change are left out, so an unchanged
                        // clip adds no entry to the undo step.
                        if (IsSameState(before, after)) continue;
                        actions.Add(new ModifyClipFullStateAction(c, before, after,
                            onChanged: vm.NotifyClipModified,
                            description: targetState ? "Enable 3D" : "Disable 3D"));
                    }
                }
                if (actions.Count == 0) return;
                // A single change is recorded on its own; two or more are wrapped together so one
                // undo reverts them all.
                vm.UndoRedoService?.Record(actions.Count == 1
                    ? actions[0]
                    : new CompoundAction(actions, targetState ? "Enable 3D" : "Disable 3D"));
            }
            catch (System.Exception ex)
            {
                AppLogger.LogError("[TimelineView] RecordSpace3DUndo: " + ex.Message, "UI_Timeline_ERROR", ex);
            }
        }

        /// <summary>
        /// Returns true when the full-state captures describe no change, so we don't record a
        /// no-op undo step (e.g. adding a non-adjustment clip that ends up in the same group).
        /// </summary>
        private static bool IsSameState(ClipSnapshot a, ClipSnapshot b)
        {
            // A null snapshot counts as different, so a missing snapshot is never treated as a
            // no-op.
            if (a == null || b == null) return false;
            if (a.IsSpace3D != b.IsSpace3D) return false;
            // Only the 3D, group, parent, timing and child-id fields are compared; a change
            // confined to other snapshot fields is treated as no change.
            if (a.Space3DGroupColor != b.Space3DGroupColor) return false;
            if (a.Space3DParentId != b.Space3DParentId) return false;
            if (a.GroupId != b.GroupId) return false;
            if (a.StartTime != b.StartTime) return false;
            if (a.Duration != b.Duration) return false;
            // ChildLayerIds: counts must match, then both null or an identical sequence.
            int countA = a.ChildLayerIds?.Count ?? 0, countB = b.ChildLayerIds?.Count ?? 0;
            if (countA != countB) return false;
            if (a.ChildLayerIds == null && b.ChildLayerIds == null) return true;
            if (a.ChildLayerIds == null || b.ChildLayerIds == null) return false;
            // Order matters: children [A, B] against [B, A] count as a change.
            return a.ChildLayerIds.SequenceEqual(b.ChildLayerIds);
        }
    }
}
