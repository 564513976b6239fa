/*
 * Implements the timeline's delete, cut, copy and paste commands and attribute copying for the
 * partial TimelineViewModel. Deleting clips gathers the selection, widens it to whole groups and
 * drops linked modifier clips. It then builds one gap-closing ripple operation per affected track
 * that keeps crossfades, removes the clips and records a single compound undo entry; when no clips
 * qualify it deletes the selected tracks instead. Copy stores clones in Clipboard, cut copies and
 * then deletes, and paste places fresh clones at the playhead, keeping their time and track
 * offsets relative to the first clipboard clip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.ViewModels
{
    public partial class TimelineViewModel : ObservableObject
    {
        /// <summary>
        /// بەکارهێنانی جووڵانە: سڕینەوەی کلیپە هەڵبژێردراوەکان بەبێ باوەڕپێدان بۆ میدیا یان لایەر.
        /// ئەگەر هیچ کلیپێک هەڵنەبژێردرابوو، تراکە هەڵبژێردراوەکە بسڕەوە.
        /// </summary>
        [RelayCommand]
        public void DeleteSelectedClip()
        {
            // وەستاندنی پێشبینین لە ماڵی سڕینەوە
            if (IsPlaying)
            {
                IsPlaying = false;
            }
            
            // Clips flagged IsSelected on every track form the multi-selection. The single
            // SelectedClip is used only when none are flagged.
            var clipsToDelete = Tracks.SelectMany(t => t.Clips).Where(c => c.IsSelected).ToList();
            
            // بەکارهێنانی کلیپی هەڵبژێردراو ئەگەر هیچ کلیپێکی فرە هەڵبژێردرابێت
            if (clipsToDelete.Count == 0 && SelectedClip != null)
            {
                clipsToDelete.Add(SelectedClip);
            }
            
            // Group expansion runs only on a non-empty set, so an empty selection stays empty.
            if (clipsToDelete.Count > 0)
            {
                // Expand the candidate set to every member of the affected groups.
                clipsToDelete = ExpandToGroupMembers(clipsToDelete);
            }
            // Filter out modifier clips linked to media clips in the project
            // so they don't get removed separately (they follow their linked clip)
            clipsToDelete.RemoveAll(c => c.IsAdjustmentClip && c.ModifiesClipId != null);

            // When the selection held only linked modifier clips, the filter above empties the
            // list and this falls through to DeleteSelectedTracks.
            if (clipsToDelete.Count > 0)
            {
                // Capture ripple info BEFORE any modifications
                AppLogger.LogInfo($"DeleteSelectedClip initiated for {clipsToDelete.Count} clip(s).", "Timeline");

                // If there's already a pending ripple from modifier drags,
                // clear it first so the delete action doesn't conflict
                ClearPendingRipple();
                ClearLastSpace();

                // Collects at most one CloseGapToAnchor operation per track. In ripple mode it
                // runs at once; otherwise it is registered as the pending ripple.
                var rippleSession = new PendingRippleSession { Description = "Ripple Delete" };
                
                // Clips are grouped by the track that currently holds them. A clip found on no
                // track has a null key and gets no ripple operation, though it stays in
                // clipsToDelete.
                foreach (var group in clipsToDelete.GroupBy(c => Tracks.FirstOrDefault(t => t.Clips.Contains(c))).Where(g => g.Key != null)!)
                {
                    // The earliest and latest deleted clips on this track bound the span being
                    // removed.
                    var trackClips = group.OrderBy(c => c.StartTime).ToList();
                    var first = trackClips.First();
                    var last = trackClips.Last();

                    // Only surviving clips on the track are considered for crossfades and moving.
                    var clipsToMove = group.Key!.Clips.Where(c => !clipsToDelete.Contains(c)).OrderBy(c => c.StartTime).ToList();
                    
                    // Crossfade logic
                    var incomingClip = clipsToMove.Where(c => c.StartTime < first.StartTime).OrderByDescending(c => c.EndTime).FirstOrDefault();
                    // incomingClip is the survivor that starts before the span and ends last.
                    // Every other survivor starting at or after the span's start moves, including
                    // survivors that lie between non-adjacent deleted clips.
                    var trailingClips = clipsToMove.Where(c => c != incomingClip && c.StartTime >= first.StartTime).OrderBy(c => c.StartTime).ToList();
                    var trailingClip = trailingClips.FirstOrDefault();

                    bool hasCrossfade = false;
                    TimeSpan crossfadeDuration = TimeSpan.Zero;
                    string? crossfadeTransition = null;
                    string? crossfadeEasing = null;

                    if (incomingClip != null)
                    {
                        // Head side: an incoming clip still overlapping the span gives the
                        // crossfade length, e.g. incoming ends at 10s and the first deleted clip
                        // starts at 9s, giving 1s. The deleted clip's head settings win over the
                        // incoming clip's tail settings.
                        if (incomingClip.EndTime > first.StartTime)
                        {
                            hasCrossfade = true;
                            crossfadeDuration = incomingClip.EndTime - first.StartTime;
                            crossfadeTransition = !string.IsNullOrEmpty(first.HeadCrossfadeTransition) ? first.HeadCrossfadeTransition : incomingClip.TailCrossfadeTransition;
                            crossfadeEasing = !string.IsNullOrEmpty(first.HeadCrossfadeEasing) ? first.HeadCrossfadeEasing : incomingClip.TailCrossfadeEasing;
                        }
                        else if (first.HeadOverlapEnd > first.HeadOverlapStart)
                        {
                            // Without a live overlap, the first deleted clip's recorded head
                            // overlap range gives the length, but only when an incoming clip
                            // exists.
                            hasCrossfade = true;
                            crossfadeDuration = first.HeadOverlapEnd - first.HeadOverlapStart;
                            crossfadeTransition = first.HeadCrossfadeTransition;
                            crossfadeEasing = first.HeadCrossfadeEasing;
                        }
                    }

                    // Tail side mirrors the head side, comparing the last deleted clip with the
                    // first trailing survivor.
                    TimeSpan crossfadeDuration2 = TimeSpan.Zero;
                    string? crossfadeTransition2 = null;
                    string? crossfadeEasing2 = null;

                    if (trailingClip != null)
                    {
                        if (last.EndTime > trailingClip.StartTime)
                        {
                            // For example, the last deleted clip ends at 20s and the trailing clip
                            // starts at 19.5s, giving 0.5s.
                            crossfadeDuration2 = last.EndTime - trailingClip.StartTime;
                            crossfadeTransition2 = !string.IsNullOrEmpty(last.TailCrossfadeTransition) ? last.TailCrossfadeTransition : trailingClip.HeadCrossfadeTransition;
                            crossfadeEasing2 = !string.IsNullOrEmpty(last.TailCrossfadeEasing) ? last.TailCrossfadeEasing : trailingClip.HeadCrossfadeEasing;
                        }
                        else if (last.TailOverlapEnd > last.TailOverlapStart)
                        {
                            crossfadeDuration2 = last.TailOverlapEnd - last.TailOverlapStart;
                            crossfadeTransition2 = last.TailCrossfadeTransition;
                            crossfadeEasing2 = last.TailCrossfadeEasing;
                        }
                    }

                    // The longer side wins. If the tail is longer, its transition and easing only
                    // fill blanks left by the head. If only the tail overlapped, its values are
                    // taken whole.
                    if (hasCrossfade)
                    {
                        if (crossfadeDuration2 > crossfadeDuration)
                        {
                            crossfadeDuration = crossfadeDuration2;
                            if (string.IsNullOrEmpty(crossfadeTransition)) crossfadeTransition = crossfadeTransition2;
                            if (string.IsNullOrEmpty(crossfadeEasing)) crossfadeEasing = crossfadeEasing2;
                        }
                    }
                    else if (crossfadeDuration2 > TimeSpan.Zero)
                    {
                        hasCrossfade = true;
                        crossfadeDuration = crossfadeDuration2;
                        crossfadeTransition = crossfadeTransition2;
                        crossfadeEasing = crossfadeEasing2;
                    }

                    // Tracks with nothing after the removed span need no gap closing and add no
                    // operation.
                    if (trailingClips.Count > 0)
                    {
                        TimeSpan targetTime = first.StartTime;
                        TimelineClip? anchorClip = null;

                        // With a crossfade and an incoming clip, survivors are pulled to overlap
                        // the incoming clip by the crossfade length, e.g. incoming ends at 10s
                        // with 1s, giving a target of 9s, anchored to that clip. A tail-only
                        // crossfade without an incoming clip still uses the span start.
                        if (hasCrossfade && incomingClip != null && crossfadeDuration > TimeSpan.Zero)
                        {
                            targetTime = incomingClip.EndTime - crossfadeDuration;
                            anchorClip = incomingClip;
                        }
                        else
                        {
                            targetTime = first.StartTime;
                            anchorClip = null;
                        }
                        
                        // Keeps the target on the timeline, e.g. incoming ends at 0.5s with a 1s
                        // crossfade: -0.5s becomes 0.
                        if (targetTime < TimeSpan.Zero) targetTime = TimeSpan.Zero;

                        // Only the data for moving clips is stored here; clips move when the
                        // session is executed.
                        rippleSession.Operations.Add(new PendingRippleOperation
                        {
                            Kind = RippleOperationKind.CloseGapToAnchor,
                            TrackIndex = group.Key!.TrackIndex,
                            AnchorClip = anchorClip,
                            AnchorClipId = anchorClip?.Id,
                            TargetTime = targetTime,
                            ClipsToMove = trailingClips,
                            HasCrossfade = hasCrossfade,
                            CrossfadeDuration = crossfadeDuration,
                            CrossfadeTransition = crossfadeTransition,
                            CrossfadeEasing = crossfadeEasing
                        });
                    }
                }

                // Falls back to the main window's DataContext when the MainViewModel property is
                // unset. Track caches are invalidated before any clip leaves its track.
                var mainVmForDelete = MainViewModel ?? (System.Windows.Application.Current?.MainWindow?.DataContext as MainViewModel);
                if (mainVmForDelete != null)
                {
                    mainVmForDelete.InvalidateTrackCaches();
                }


                // The flag stays set for the whole removal, and the finally block clears it even
                // if a step throws.
                IsBatchModifying = true;
                try
                {
                    // Built from the clips while they are still on their tracks. When not null, it
                    // is placed first in the recorded compound.
                    var modifierRemovalAction = BuildModifierRemovalAction(clipsToDelete);

                    // Ripple mode removes the clips, runs the session immediately and records
                    // delete, ripple and modifier actions as one "Ripple Delete" entry.
                    if (RippleDeleteActive)
                    {
                        var ripplePerformedActions = new List<IUndoableAction>();
                        var actualRemoved = clipsToDelete.ToList();
                        // The delete actions are built while the clips still sit on their tracks,
                        // so undo puts each one back at its old place in the track's list.
                        // One removed clip records a single delete action, several record one
                        // batch action, so one undo restores them all.
                        if (actualRemoved.Count == 1)
                            ripplePerformedActions.Add(new DeleteClipAction(this, actualRemoved[0], actualRemoved[0].TrackIndex));
                        else if (actualRemoved.Count > 1)
                            ripplePerformedActions.Add(new BatchDeleteClipsAction(this, actualRemoved));
                        // Each clip's selection flags are cleared, then it is removed from the
                        // first track found to contain it.
                        foreach (var clip in actualRemoved)
                        {
                            clip.IsSelected = false;
                            clip.IsPrimarySelected = false;
                            foreach (var layer in Tracks)
                            {
                                if (layer.Clips.Contains(clip))
                                {
                                    layer.Clips.Remove(clip);
                                    break;
                                }
                            }
                        }

                        // Drops any pending ripple so only this session's operations move clips.
                        pendingRipple = null;
                        if (rippleSession.Operations.Count > 0)
                        {
                            // The actions performed by the ripple are appended after the delete
                            // action in the compound.
                            ExecuteRippleSession(rippleSession, false, out var rippleActions);
                            ripplePerformedActions.AddRange(rippleActions);
                        }
                        SelectedClip = null;
                        // Overlaps are recomputed here because survivors have moved into new
                        // positions.
                        UpdateOverlaps();
                        UpdateTimelineDuration();

                        // Index 0 places modifier removal ahead of the deletes and ripple moves in
                        // the compound.
                        if (modifierRemovalAction != null)
                            ripplePerformedActions.Insert(0, modifierRemovalAction);
                        RecordCompound(ripplePerformedActions, "Ripple Delete");
                    }
                    else
                    {
                        // Without ripple mode, gaps are left open and the session is stored as
                        // pending instead of run; null is passed when no track needed an
                        // operation.
                        RegisterPendingRipple(rippleSession.Operations.Count > 0 ? rippleSession : null);

                        // Non-ripple: remove clips without closing gap
                        var actualRemoved = clipsToDelete.ToList();
                        // Built while the clips still sit on their tracks, so undo puts each one
                        // back at its old place in the track's list.
                        IUndoableAction deleteAction = actualRemoved.Count == 1
                            ? new DeleteClipAction(this, actualRemoved[0], actualRemoved[0].TrackIndex)
                            : new BatchDeleteClipsAction(this, actualRemoved);
                        // Same removal as the ripple branch: flags cleared, then removal from the
                        // first track holding the clip.
                        foreach (var clip in actualRemoved)
                        {
                            clip.IsSelected = false;
                            clip.IsPrimarySelected = false;
                            foreach (var layer in Tracks)
                            {
                                if (layer.Clips.Contains(clip))
                                {
                                    layer.Clips.Remove(clip);
                                    break;
                                }
                            }
                        }
                        SelectedClip = null;
                        UpdateTimelineDuration();

                        // Both branches build the same action list; only the undo description
                        // differs, "Delete Clip" versus "Delete N Clips".
                        if (actualRemoved.Count == 1)
                        {
                            List<IUndoableAction> deletionActions;
                            if (modifierRemovalAction != null)
                            {
                                deletionActions = new List<IUndoableAction>
                                {
                                    modifierRemovalAction,
                                    deleteAction
                                };
                            }
                            else
                            {
                                deletionActions = new List<IUndoableAction> { deleteAction };
                            }
                            RecordCompound(deletionActions, "Delete Clip");
                        }
                        else
                        {
                            List<IUndoableAction> deletionActions;
                            if (modifierRemovalAction != null)
                            {
                                deletionActions = new List<IUndoableAction>
                                {
                                    modifierRemovalAction,
                                    deleteAction
                                };
                            }
                            else
                            {
                                deletionActions = new List<IUndoableAction> { deleteAction };
                            }
                            RecordCompound(deletionActions, $"Delete {actualRemoved.Count} Clips");
                        }
                    }
                }
                finally
                {
                    IsBatchModifying = false;
                }
                
                // Change and selection notifications are raised once, after the batch flag is
                // cleared.
                NotifyClipModified();
                NotifySelectionChanged();
            }
            else
            {
                // No clips selected? Then delete selected tracks
                DeleteSelectedTracks();
            }
        }
        /// <summary>
        /// سڕینەوەی هەموو تراکە هەڵبژێردراوەکان.
        /// </summary>
        [RelayCommand]
        public void DeleteSelectedTracks()
        {
            // Selected tracks that are locked are never removed.
            var toRemove = Tracks.Where(t => t.IsSelected && !t.IsLocked).ToList();
            if (toRemove.Count > 0)
            {
                // Check if any track contains clips – warn the user
                int totalClips = toRemove.Sum(t => t.Clips.Count);
                // Confirmation is asked only when the tracks hold clips and a WPF Application
                // exists. Otherwise removal proceeds without a prompt.
                if (totalClips > 0 && System.Windows.Application.Current is not null)
                {
                    var msg = toRemove.Count == 1
                        ? $"Track \"{toRemove[0].Name}\" contains {totalClips} clip(s).\n\nDelete the track and all its clips?"
                        : $"{toRemove.Count} tracks contain a total of {totalClips} clip(s).\n\nDelete all selected tracks and their clips?";

                    var result = Views.AppDialog.Show(System.Windows.Application.Current.MainWindow, msg,
                        toRemove.Count == 1 ? "Delete Track: " + toRemove[0].Name : "Delete Tracks",
                        System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
                    // Any answer other than Yes cancels, and no track is removed.
                    if (result != System.Windows.MessageBoxResult.Yes)
                    {
                        AppLogger.LogInfo("DeleteSelectedTracks cancelled by user.", "Timeline");
                        return;
                    }
                }

                AppLogger.LogInfo($"DeleteSelectedTracks: Removing {toRemove.Count} track(s)...", "Timeline");

                // Record each removed track together with the index it had when removed
                var removedInfos = new List<(TimelineLayer Track, int Index)>();
                // Removed from the highest index down, so each index read just before its removal is the
                // track's original position, which is what undo reinserts at in ascending order.
                foreach (var track in Enumerable.Reverse(toRemove))
                {
                    // A track no longer in Tracks is skipped and not recorded.
                    int idx = Tracks.IndexOf(track);
                    if (idx >= 0)
                    {
                        removedInfos.Add((track, idx));
                        Tracks.RemoveAt(idx);
                    }
                }

                // One removed track records a single action; several record one batch action, so
                // one undo restores them all.
                if (removedInfos.Count == 1)
                {
                    var info = removedInfos[0];
                    UndoRedoService?.Record(new DeleteTrackAction(this, info.Track, info.Index));
                }
                else if (removedInfos.Count > 1)
                {
                    UndoRedoService?.Record(new BatchDeleteTracksAction(this, removedInfos));
                }

                // Renumbering runs after the undo record, so the recorded indices are the
                // positions before renumbering.
                ReindexAndRenameTracks();
                UpdateTimelineDuration();
                NotifyClipModified();
            }
        }

        /// <summary>
        /// کۆپیکردنی کلیپە هەڵبژێردراوەکان بۆ clipboard و پاراستنی کات و دیاریکراوەکان
        /// </summary>
        [RelayCommand]
        public void CopyClips()
        {
            // Sorting by start time makes Clipboard[0] the earliest clip, which paste uses as its
            // time and track reference.
            var selected = Tracks.SelectMany(t => t.Clips)
                                 .Where(c => c.IsSelected)
                                 .OrderBy(c => c.StartTime)
                                 .ToList();

            if (selected.Count == 0 && SelectedClip != null)
            {
                selected.Add(SelectedClip);
            }

            // With nothing selected, the existing clipboard is left untouched.
            if (selected.Count == 0) return;

            // فەیئەرکردنەوەی دیاریکراوەکان و کات و ئەندیسەکانیان
            Clipboard = selected.Select(c => c.Clone()).ToList();
            // Clones are stored, so later edits to the timeline clips do not change what gets
            // pasted.
            HasClipboardContent = Clipboard.Count > 0;

            AppLogger.LogInfo($"Copied {Clipboard.Count} clip(s) to clipboard.", "Timeline");
        }

        /// <summary>
        /// برینی کلیپە هەڵبژێردراوەکان بۆ clipboard و سڕینەوەی لە Timeline
        /// </summary>
        [RelayCommand]
        public void CutClips()
        {
            // The selection is checked before copying. Without this guard, a cut with no clip
            // selected but an old clipboard would reach DeleteSelectedClip and delete the selected
            // tracks.
            bool hasClipSelection = SelectedClip != null || Tracks.SelectMany(t => t.Clips).Any(c => c.IsSelected);
            CopyClips();
            if (hasClipSelection && Clipboard.Count > 0)
            {
                DeleteSelectedClip();
            }
        }

        /// <summary>
        /// نووسینەوەی (Paste) کلیپەکان لە playhead position
        /// </summary>
        [RelayCommand]
        public void PasteClips()
        {
            // With an empty clipboard but a selected clip, that clip is copied first, so paste
            // duplicates it.
            if (Clipboard.Count == 0)
            {
                if (SelectedClip != null)
                {
                    CopyClips();
                }
                if (Clipboard.Count == 0) return;
            }

            var firstClip = Clipboard[0];
            TimeSpan pasteTime = PlayheadPosition;
            // Target track priority: the first selected track, then SelectedClip's track, then the
            // first clipboard clip's own track.
            int targetTrackIndex = firstClip.TrackIndex;

            // Determine target track based on selection or original clip
            if (Tracks.Any(t => t.IsSelected))
            {
                targetTrackIndex = Tracks.First(t => t.IsSelected).TrackIndex;
            }
            else if (SelectedClip != null)
            {
                targetTrackIndex = SelectedClip.TrackIndex;
            }

            // Deselect all clips first
            SelectClip(null);

            var pastedClips = new List<TimelineClip>();
            foreach (var srcClip in Clipboard)
            {
                // Keeps vertical layout: a clip copied from track 3, when the first clip was on
                // track 1 and the target is 4, lands on track 6.
                int trackOffset = srcClip.TrackIndex - firstClip.TrackIndex;
                int targetIndex = targetTrackIndex + trackOffset;

                // Ensure track exists
                while (targetIndex >= Tracks.Count)
                {
                    // New tracks are appended until the target index exists.
                    AddTrack();
                }

                // A negative target from a negative offset falls onto track 0.
                if (targetIndex < 0) targetIndex = 0;

                var targetTrack = Tracks[targetIndex];
                // Clips aimed at a locked track are skipped and not added to the undo record.
                if (targetTrack.IsLocked) continue; // Skip if track is locked

                // Clone the clip and assign new ID
                var newClip = srcClip.Clone();
                // A new Id and cleared GroupId keep pasted clips separate from their sources.
                newClip.Id = Guid.NewGuid();
                newClip.GroupId = null;
                newClip.TrackIndex = targetIndex;
                // The relative timing is kept: a paste at 30s of a clip that started at 12s, when
                // the first clip started at 10s, gives 32s.
                newClip.StartTime = pasteTime + (srcClip.StartTime - firstClip.StartTime);
                newClip.IsSelected = true;

                // Create distinct MediaItem identity for overlapping paste so thumbnail/processing queues don't conflict
                if (newClip.MediaItem != null)
                {
                    // Only graphic and adjustment clips get a fresh MediaItem with copied fields;
                    // other clips keep the MediaItem that came with the clone.
                    if (newClip.IsGraphic || newClip.IsAdjustmentClip)
                    {
                        newClip.MediaItem = new MediaItem
                        {
                            Id = Guid.NewGuid(),
                            FileName = newClip.MediaItem.FileName,
                            FilePath = newClip.MediaItem.FilePath,
                            Type = newClip.MediaItem.Type,
                            Duration = newClip.MediaItem.Duration,
                            Width = newClip.MediaItem.Width,
                            Height = newClip.MediaItem.Height
                        };
                    }
                }

                if (newClip.IsAdjustmentClip)
                {
                    // Clear old modified/linked IDs to prevent linking conflicts
                    newClip.ModifiesClipId = null;
                    // When pasted onto another track, each child layer shifts by the same track
                    // delta, e.g. source track 2 with child track 3 pasted to 4 gives child track
                    // 5. Shifted indices outside Tracks are dropped, and ids matching no current
                    // track are kept as they were.
                    if (newClip.ChildLayerIds != null && newClip.ChildLayerIds.Count > 0 && targetIndex != srcClip.TrackIndex)
                    {
                        int deltaTrack = targetIndex - srcClip.TrackIndex;
                        var updatedChildInfos = new List<Guid>();
                        foreach (var oldChildId in newClip.ChildLayerIds)
                        {
                            var oldLayer = Tracks.FirstOrDefault(t => t.Id == oldChildId);
                            if (oldLayer != null)
                            {
                                int newChildTrackIndex = oldLayer.TrackIndex + deltaTrack;
                                if (newChildTrackIndex >= 0 && newChildTrackIndex < Tracks.Count)
                                {
                                    updatedChildInfos.Add(Tracks[newChildTrackIndex].Id);
                                }
                            }
                            else
                            {
                                updatedChildInfos.Add(oldChildId);
                            }
                        }

                        // The existing collection is cleared and refilled in place rather than
                        // replaced.
                        newClip.ChildLayerIds.Clear();
                        foreach (var newId in updatedChildInfos)
                        {
                            newClip.ChildLayerIds.Add(newId);
                        }
                    }

                    // Automatically assign next available layer below as child layer if none specified
                    if (newClip.ChildLayerIds == null || newClip.ChildLayerIds.Count == 0)
                    {
                        // With no child layers, the track directly below the target becomes the
                        // child, if one exists.
                        int nextLayerIndex = targetIndex + 1;
                        if (nextLayerIndex < Tracks.Count)
                        {
                            newClip.ChildLayerIds ??= new System.Collections.ObjectModel.ObservableCollection<Guid>();
                            newClip.ChildLayerIds.Add(Tracks[nextLayerIndex].Id);
                        }
                    }
                    newClip.NotifyChildLayersChanged();
                }

                // The new clip sits one above the highest ZIndex among overlapping clips on the
                // target track, e.g. overlaps with ZIndex 0 and 2 give 3. With no overlaps it gets
                // 0.
                int maxZ = 0;
                foreach (var c in targetTrack.Clips)
                {
                    if (c.StartTime < newClip.StartTime + newClip.Duration && c.EndTime > newClip.StartTime)
                    {
                        maxZ = Math.Max(maxZ, c.ZIndex + 1);
                    }
                }
                newClip.ZIndex = maxZ;

                targetTrack.Clips.Add(newClip);
                pastedClips.Add(newClip);
            }

            // The first pasted clip and its track become the selection. With all clips skipped,
            // nothing is recorded or selected.
            if (pastedClips.Count == 1)
            {
                UndoRedoService?.Record(new AddClipAction(this, pastedClips[0], pastedClips[0].TrackIndex));
                SelectedClip = pastedClips[0];
                SelectTrack(Tracks[pastedClips[0].TrackIndex]);
            }
            else if (pastedClips.Count > 1)
            {
                UndoRedoService?.Record(new BatchAddClipsAction(this, pastedClips));
                SelectedClip = pastedClips[0];
                SelectTrack(Tracks[pastedClips[0].TrackIndex]);
            }

            UpdateTimelineDuration();

            // Move playhead to the end of the last pasted clip
            if (pastedClips.Count > 0)
            {
                // The playhead moves to the latest end time among the pasted clips.
                var latest = pastedClips.Max(c => c.EndTime);
                SetPlayhead(latest, true);
            }

            NotifyClipModified();
            NotifySelectionChanged();
            AppLogger.LogInfo($"Pasted {pastedClips.Count} clip(s) at time {pasteTime}", "Timeline");
        }

        /// <summary>
        /// The clip source comes from the parameter first, then SelectedClip, then the first
        /// primary-selected clip. When none is found, nothing is captured and the previous snapshot
        /// stays.
        /// </summary>
        public void CopyAttributes(TimelineClip? targetClip = null)
        {
            var sourceClip = targetClip ?? SelectedClip;
            if (sourceClip == null)
            {
                sourceClip = Tracks.SelectMany(t => t.Clips).FirstOrDefault(c => c.IsPrimarySelected);
            }
            
            if (sourceClip == null) return;

            copiedClipSnapshot = ClipSnapshot.Capture(sourceClip);
            AppLogger.LogInfo("Copied attributes from clip: " + sourceClip.Name, "Timeline");
        }
    }
}
