/*
 * Ends mouse gestures on the timeline and turns a finished clip press into its edit.
 * FinishClipDrag handles a release after a clip press. A press that moved becomes either
 * duplicated clips or moved clips. Moved clips also get ripple operations for the clips left
 * behind, and everything goes into one compound undo entry. A press without movement only changes
 * the selection and may jump the playhead. The mouse-up and lost-capture handlers decide which
 * gesture to finish, and every path through FinishClipDrag clears the shared drag fields and
 * releases mouse capture at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.ViewModels;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using MessageBox = System.Windows.MessageBox;
using PendingRippleOperation = WelvoVan.ViewModels.TimelineViewModel.PendingRippleOperation;
using PendingRippleSession = WelvoVan.ViewModels.TimelineViewModel.PendingRippleSession;
using Point = System.Windows.Point;
using RippleOperationKind = WelvoVan.ViewModels.TimelineViewModel.RippleOperationKind;

namespace WelvoVan.Views
{
    public partial class TimelineView : UserControl
    {
        /// <summary>
        /// Reads the drag state built up during the press and move: _multiClipMoveTargets holds
        /// each dragged clip with its start time and lane from before the drag, and
        /// _lastCalculatedSnappedTime and _lastCalculatedTrackIndex hold the last snapped drop
        /// position. Copy drags add clones and record add actions. Plain drags move the originals
        /// and record one compound. Either way the method ends by resetting every drag field, so a
        /// second call finds nothing to apply.
        /// </summary>
        private void FinishClipDrag()
        {
            // Trim highlights and the drag-start guide are cleared before any model change, so the
            // overlays never show over the edited clips.
            ClearTrimHighlights();
            HideDragStartGuide();

            // --- Remove adorners ---
            // Collapse the overlays so no stale indicator remains.
            MediaDropGhost.Visibility = Visibility.Collapsed;
            InsertAboveGuide.Visibility = Visibility.Collapsed;
            PlaceholderLayerGhost.Visibility = Visibility.Collapsed;
            DropTargetGhost.Visibility = Visibility.Collapsed;
            // All ghost overlays are collapsed on every exit path, including a plain click,
            // because the reset below does not touch them.
            HideMultiClipGhosts();

            // --- Restore cursor ---
            Mouse.OverrideCursor = null;

            // Reset the ViewModel's drag flag so panel gestures behave normally
            if (DataContext is TimelineViewModel vm) vm.IsClipDragInProgress = false;

            // Without an active press and a dragged clip, nothing is applied and the method falls
            // straight through to the state reset.
            if (_isClipPressed && _draggedClip != null)
            {
                if (DataContext is TimelineViewModel viewModel)
                {
                    // _isDragging separates a real drop from a press that never passed the move
                    // threshold, which is handled as a click further down.
                    if (_isDragging)
                    {
                        // --- Drop ---
                        TimeSpan actualDelta = _lastCalculatedSnappedTime - _dragStartTime;
                        if (_isCopyDrag)
                        {
                            // The copies land on the last hovered lane unless the drop created a
                            // lane. Dropping over the lock track inserts a lane at index 0.
                            // Dropping over the new-timeline area appends one, whose index is
                            // Count - 1 once it is added.
                            int landingTrack = _lastCalculatedTrackIndex;
                            if (_isDraggingClipOverLockTrack)
                            {
                                viewModel.AddTrack(0);
                                landingTrack = 0;
                            }
                            else if (_isDraggingClipOverNewTimeline)
                            {
                                viewModel.AddTrackToBottom();
                                landingTrack = viewModel.Tracks.Count - 1;
                            }
                            // The lane delta is measured from the grabbed clip's start lane. For
                            // example, a drag from lane 1 to lane 3 gives delta 2, so a copy of a
                            // clip from lane 0 goes to lane 2.
                            int delta = landingTrack - _dragStartTrackIndex;
                            var copiedClips = new List<TimelineClip>();
                            foreach (var (clip, startTime, trackIdx) in _multiClipMoveTargets)
                            {
                                var cloned = clip.Clone();
                                // A fresh Id and a cleared GroupId keep each copy separate from
                                // its source, so the copy does not join the original's group.
                                cloned.Id = Guid.NewGuid();
                                cloned.GroupId = null;
                                // The grabbed clip takes the exact drop time _lastCalculatedSnappedTime. Every other clip
                                // keeps its offset from it by adding actualDelta. For example,
                                // with _dragStartTime = 5s and _lastCalculatedSnappedTime = 8s, a clip at 2s moves to 5s and one at
                                // 1s moves to 4s. Any result below zero is floored at zero, which
                                // can collapse offsets near the start.
                                TimeSpan newStart = clip == _draggedClip ? _lastCalculatedSnappedTime : startTime + actualDelta;
                                if (newStart < TimeSpan.Zero) newStart = TimeSpan.Zero;
                                // When a new lane was added, every copy goes onto that lane.
                                // Otherwise the copies keep their lane offsets from _dragStartTrackIndex, clamped
                                // to the existing lanes.
                                int newTrack = (_isDraggingClipOverLockTrack || _isDraggingClipOverNewTimeline) ? landingTrack
                                    : Math.Clamp(trackIdx + delta, 0, viewModel.Tracks.Count - 1);
                                cloned.StartTime = newStart;
                                cloned.TrackIndex = newTrack;
                                cloned.IsSelected = true;
                                // Graphic and adjustment copies get their own MediaItem with a new
                                // Id and the same file fields, so they do not share one media
                                // object with the source clip.
                                if (cloned.MediaItem != null && (cloned.IsGraphic || cloned.IsAdjustmentClip))
                                    cloned.MediaItem = new MediaItem
                                    {
                                        Id = Guid.NewGuid(),
                                        FileName = cloned.MediaItem.FileName,
                                        FilePath = cloned.MediaItem.FilePath,
                                        Type = cloned.MediaItem.Type,
                                        Duration = cloned.MediaItem.Duration,
                                        Width = cloned.MediaItem.Width,
                                        Height = cloned.MediaItem.Height
                                    };
                                // A copied adjustment clip is unlinked from the clip its source
                                // modified.
                                if (cloned.IsAdjustmentClip) cloned.ModifiesClipId = null;
                                // Copies go straight into the lane's clip collection. The undo
                                // entry below is recorded after they are already placed.
                                viewModel.Tracks[newTrack].Clips.Add(cloned);
                                copiedClips.Add(cloned);
                            }
                            // One copy uses the single-add undo action and the regular SelectClip
                            // path. Several copies use one batch action, so one undo removes them
                            // all.
                            if (copiedClips.Count == 1)
                            {
                                viewModel.UndoRedoService?.Record(new AddClipAction(viewModel, copiedClips[0], copiedClips[0].TrackIndex));
                                viewModel.SelectClip(copiedClips[0]);
                            }
                            else if (copiedClips.Count > 1)
                            {
                                viewModel.UndoRedoService?.Record(new BatchAddClipsAction(viewModel, copiedClips));
                                // Every clip on every lane is visited, so only the copies end up
                                // selected, and the first copy becomes primary, selected and
                                // anchor clip.
                                foreach (var track in viewModel.Tracks)
                                    foreach (var c in track.Clips)
                                    {
                                        c.IsSelected = copiedClips.Contains(c);
                                        c.IsPrimarySelected = c == copiedClips[0];
                                    }
                                viewModel.SelectedClip = copiedClips[0];
                                viewModel.AnchorClip = copiedClips[0];
                                viewModel.NotifySelectionChanged();
                            }
                            AppLogger.LogInfo($"Duplicated {copiedClips.Count} clip(s) (atomic batch)", "TimelineUI");
                        }
                        else
                        {
                            // Each branch below adds its move, lane and ripple actions to this
                            // list. The list is recorded at the end as one "Move Clips" entry, so
                            // a single undo reverses the whole drop.
                            var compoundActions = new List<IUndoableAction>();
                            if (_isDraggingClipOverLockTrack)
                            {
                                viewModel.AddTrack(0);
                                // AddTrack(0) has just pushed every existing lane down by one, so
                                // a clip that sat on lane N before the drop is now on lane N + 1.
                                // The landing lane _dragStartTrackIndex moves to _dragStartTrackIndex + 1 in the same way.
                                int shiftedLanding = _dragStartTrackIndex + 1;
                                var moved = new List<(TimelineClip clip, int oldTrack, int newTrack, TimeSpan oldStart, TimeSpan newStart)>();
                                // Each clip's start follows the same rule as in the copy branch:
                                // the grabbed clip takes the snapped drop time, and the others
                                // shift by actualDelta, floored at zero.
                                foreach (var (clip, startTime, originalTrackIdx) in _multiClipMoveTargets)
                                {
                                    TimeSpan newStart = clip == _draggedClip ? _lastCalculatedSnappedTime : startTime + actualDelta;
                                    if (newStart < TimeSpan.Zero) newStart = TimeSpan.Zero;
                                    // The lane index is read one higher because AddTrack(0)
                                    // inserted the new lane above all existing ones.
                                    int newTrack = originalTrackIdx + 1;
                                    // This is originalTrackIdx - _dragStartTrackIndex, so the clip on lane _dragStartTrackIndex
                                    // lands on the new lane 0 and the others keep their offset
                                    // from it. For example, with _dragStartTrackIndex = 2, a clip from lane 3 is
                                    // now on lane 4 and goes to lane 4 - 3 = 1. Negative results
                                    // clamp to 0.
                                    int clampedNewTrack = Math.Clamp(newTrack - shiftedLanding, 0, viewModel.Tracks.Count - 1);
                                    var sourceTrack = viewModel.Tracks[newTrack];
                                    var targetTrack = viewModel.Tracks[clampedNewTrack];
                                    // A clip not found on its shifted lane is left alone and is
                                    // not recorded, so undo never moves a clip this loop did not
                                    // move. The shifted lane is what undo returns it to.
                                    if (sourceTrack.Clips.Contains(clip))
                                    {
                                        sourceTrack.Clips.Remove(clip);
                                        clip.StartTime = newStart;
                                        clip.TrackIndex = clampedNewTrack;
                                        targetTrack.Clips.Add(clip);
                                        moved.Add((clip, newTrack, clampedNewTrack, startTime, newStart));
                                    }
                                }
                                // One moved clip uses MoveClipAction and several use
                                // BatchMoveClipsAction. An empty list adds no move action.
                                if (moved.Count == 1)
                                    compoundActions.Add(new MoveClipAction(viewModel, moved[0].clip, moved[0].oldTrack, moved[0].newTrack, moved[0].oldStart, moved[0].newStart));
                                else if (moved.Count > 1)
                                    compoundActions.Add(new BatchMoveClipsAction(viewModel, moved));
                            }
                            else if (_isDraggingClipOverNewTimeline)
                            {
                                // Lane and start are captured from the clips themselves before
                                // anything changes. These values are the undo baseline compared
                                // against after DropDraggedClipsToNewTrack runs.
                                var entries = _multiClipMoveTargets.Select(s => (clip: s.Item1, trackIdx: s.Item1.TrackIndex, startTime: s.Item1.StartTime)).ToList();
                                // Start times are written before the drop call, so
                                // DropDraggedClipsToNewTrack already sees the clips at their new
                                // times.
                                foreach (var (clip, startTime, _) in _multiClipMoveTargets)
                                {
                                    TimeSpan newStart = clip == _draggedClip ? _lastCalculatedSnappedTime : startTime + actualDelta;
                                    if (newStart < TimeSpan.Zero) newStart = TimeSpan.Zero;
                                    clip.StartTime = newStart;
                                }
                                var newTrack = viewModel.DropDraggedClipsToNewTrack(_multiClipMoveTargets, _draggedClip!);
                                // A null result adds neither a lane action nor move actions to the
                                // compound.
                                if (newTrack != null)
                                {
                                    compoundActions.Add(new AddTrackAction(viewModel, newTrack, viewModel.Tracks.IndexOf(newTrack)));
                                    // Only clips whose lane or start now differs from the snapshot
                                    // are recorded. Unchanged clips are left out of the undo
                                    // entry.
                                    var changed = entries.Where(e => e.clip.TrackIndex != e.trackIdx || e.clip.StartTime != e.startTime)
                                        .Select(e => (e.clip, e.trackIdx, e.clip.TrackIndex, e.startTime, e.clip.StartTime)).ToList();
                                    if (changed.Count == 1)
                                        compoundActions.Add(new MoveClipAction(viewModel, changed[0].clip, changed[0].Item2, changed[0].Item3, changed[0].Item4, changed[0].Item5));
                                    else if (changed.Count > 1)
                                        compoundActions.Add(new BatchMoveClipsAction(viewModel, changed));
                                }
                            }
                            else
                            {
                                // The lane delta runs from the grabbed clip's start lane to the
                                // hovered lane. For example, a drag from lane 2 to lane 4 gives
                                // delta 2, so a clip from lane 5 lands on lane 7, clamped to the
                                // last lane.
                                int normalDelta = _lastCalculatedTrackIndex - _dragStartTrackIndex;
                                var moved = new List<(TimelineClip clip, int oldTrack, int newTrack, TimeSpan oldStart, TimeSpan newStart)>();
                                foreach (var (clip, startTime, originalTrackIdx) in _multiClipMoveTargets)
                                {
                                    TimeSpan newStart = clip == _draggedClip ? _lastCalculatedSnappedTime : startTime + actualDelta;
                                    if (newStart < TimeSpan.Zero) newStart = TimeSpan.Zero;
                                    // When _onlyDraggedClipChangesTrack is set, only the grabbed clip _draggedClip changes lane and
                                    // every other clip keeps its own lane. Otherwise all clips
                                    // shift by the same lane delta, clamped to the existing lanes.
                                    int newTrack = _onlyDraggedClipChangesTrack && clip != _draggedClip
                                        ? originalTrackIdx
                                        : Math.Clamp(originalTrackIdx + normalDelta, 0, viewModel.Tracks.Count - 1);
                                    // Clips whose start and lane are both unchanged are skipped.
                                    // They are not recorded and do not take part in the ripple
                                    // below.
                                    if (newStart != startTime || newTrack != originalTrackIdx)
                                    {
                                        var target = viewModel.Tracks[newTrack];
                                        // A locked target lane, or one that rejects the clip,
                                        // still lets the clip take its new time. It is recorded
                                        // with the same old and new lane, so the ripple below
                                        // treats it as having landed back on its own lane.
                                        if (target.IsLocked || !target.CanAcceptClip(clip))
                                        {
                                            // Stay-put fallback for locked/incompatible lane.
                                            moved.Add((clip, originalTrackIdx, originalTrackIdx, startTime, newStart));
                                            clip.StartTime = newStart;
                                            continue;
                                        }
                                        moved.Add((clip, originalTrackIdx, newTrack, startTime, newStart));
                                        if (newTrack != originalTrackIdx)
                                        {
                                            var oldTrack = viewModel.Tracks[originalTrackIdx];
                                            // The removal is guarded, so a clip missing from its
                                            // recorded lane is still added to the target lane
                                            // without throwing.
                                            if (oldTrack.Clips.Contains(clip)) oldTrack.Clips.Remove(clip);
                                            clip.TrackIndex = newTrack;
                                            target.Clips.Add(clip);
                                        }
                                        clip.StartTime = newStart;
                                    }
                                }
                                if (moved.Count == 1)
                                    compoundActions.Add(new MoveClipAction(viewModel, moved[0].clip, moved[0].oldTrack, moved[0].newTrack, moved[0].oldStart, moved[0].newStart));
                                else if (moved.Count > 1)
                                    compoundActions.Add(new BatchMoveClipsAction(viewModel, moved));

                                // Ripple work starts only if something moved. It plans, for each
                                // lane a clip left, how the clips after the opened gap should
                                // follow.
                                if (moved.Count > 0)
                                {
                                    var session = new PendingRippleSession { Description = "Ripple" };
                                    // The reference time for lanes where nothing landed is the new
                                    // start of the clip that started earliest before the drag. For
                                    // example, old starts 3s and 6s with new starts 5s and 8s give
                                    // 5s.
                                    TimeSpan gestureTargetTime = moved
                                        .OrderBy(m => m.oldStart).First().newStart;
                                    // Grouping is by the lane each clip left, since that is where
                                    // a gap opens. ToList fixes the groups before operations are
                                    // built.
                                    foreach (var groupByOldTrack in moved.GroupBy(m => m.oldTrack).ToList())
                                    {
                                        int landingTrack = groupByOldTrack.Key;
                                        // Lanes out of range or locked get no ripple operation.
                                        if (landingTrack < 0 || landingTrack >= viewModel.Tracks.Count) continue;
                                        var targetTrack = viewModel.Tracks[landingTrack];
                                        if (targetTrack.IsLocked) continue;
                                        var trackMembers = groupByOldTrack.ToList();
                                        // The earliest old start among the clips that left this
                                        // lane marks where the gap begins.
                                        TimeSpan earliestStart = trackMembers.Min(m => m.oldStart);
                                        // Followers are the clips on that lane that were not part
                                        // of the drag and start at or after the opened gap, in
                                        // time order. The first of them is the clip that the
                                        // relationship and overlap checks below test.
                                        var clipsToMove = targetTrack.Clips
                                            .Where(c => !moved.Any(m => m.clip == c) && c.StartTime >= earliestStart)
                                            .OrderBy(c => c.StartTime)
                                            .ToList();
                                        // A lane with no followers after the gap gets no
                                        // operation.
                                        if (clipsToMove.Count == 0) continue;
                                        // These are the moves whose destination is this same lane.
                                        // For these lanes, followers attach after the landed clips
                                        // rather than to the gesture time.
                                        var tagAffectingMoves = moved
                                            .Where(m => m.newTrack == landingTrack)
                                            .ToList();
                                        TimeSpan rippleTargetTime;
                                        TimelineClip? rippleAnchor = null;
                                        bool hasCrossfade = false;
                                        TimeSpan crossfadeDuration = TimeSpan.Zero;
                                        string? crossfadeTransition = null;
                                        string? crossfadeEasing = null;
                                        // The relationship comes from the list captured before the
                                        // drag and is matched against the first follower only.
                                        // When that follower has no entry, it is null and the
                                        // later branches decide.
                                        PreDragFollowingClipRelationship? followerRelationship =
                                            _preDragFollowingClipRelationships.FirstOrDefault(rel => rel.FollowerClip == clipsToMove[0]);
                                        if (tagAffectingMoves.Count > 0)
                                        {
                                            // The landed clip that ends last is the anchor.
                                            // Followers are placed relative to its end.
                                            var lastClipOnLane = tagAffectingMoves
                                                .OrderByDescending(m => m.clip.EndTime).First().clip;
                                            rippleAnchor = lastClipOnLane;
                                            // The order of checks sets the precedence: a recorded
                                            // crossfade, then a recorded direct join, then a
                                            // recorded gap, then the anchor's tail overlap, then
                                            // the follower's head overlap, and otherwise flush.
                                            // For example, with the anchor ending at 10s, a 1s
                                            // crossfade gives 9s and a 2s gap gives 12s.
                                            if (followerRelationship != null && followerRelationship.HadCrossfade
                                                && followerRelationship.CrossfadeDuration > TimeSpan.Zero)
                                            {
                                                hasCrossfade = true;
                                                crossfadeDuration = followerRelationship.CrossfadeDuration;
                                                crossfadeTransition = followerRelationship.CrossfadeTransition;
                                                crossfadeEasing = followerRelationship.CrossfadeEasing;
                                                rippleTargetTime = lastClipOnLane.EndTime - crossfadeDuration;
                                            }
                                            else if (followerRelationship != null && followerRelationship.WasDirectlyJoint)
                                            {
                                                rippleTargetTime = lastClipOnLane.EndTime;
                                            }
                                            else if (followerRelationship != null && followerRelationship.OriginalGap > TimeSpan.Zero)
                                            {
                                                rippleTargetTime = lastClipOnLane.EndTime + followerRelationship.OriginalGap;
                                            }
                                            else if (lastClipOnLane.TailOverlapEnd > lastClipOnLane.TailOverlapStart)
                                            {
                                                hasCrossfade = true;
                                                crossfadeDuration = lastClipOnLane.TailOverlapEnd
                                                    - lastClipOnLane.TailOverlapStart;
                                                crossfadeTransition = lastClipOnLane.TailCrossfadeTransition;
                                                crossfadeEasing = lastClipOnLane.TailCrossfadeEasing;
                                                rippleTargetTime = lastClipOnLane.EndTime - crossfadeDuration;
                                            }
                                            else if (clipsToMove[0].HeadOverlapEnd > clipsToMove[0].HeadOverlapStart)
                                            {
                                                hasCrossfade = true;
                                                crossfadeDuration = clipsToMove[0].HeadOverlapEnd
                                                    - clipsToMove[0].HeadOverlapStart;
                                                crossfadeTransition = clipsToMove[0].HeadCrossfadeTransition;
                                                crossfadeEasing = clipsToMove[0].HeadCrossfadeEasing;
                                                rippleTargetTime = lastClipOnLane.EndTime - crossfadeDuration;
                                            }
                                            else
                                            {
                                                rippleTargetTime = lastClipOnLane.EndTime;
                                            }
                                        }
                                        else
                                        {
                                            // Fallback: the gesture's new start time.
                                            if (followerRelationship != null
                                                && followerRelationship.HadCrossfade
                                                && followerRelationship.CrossfadeDuration > TimeSpan.Zero)
                                            {
                                                hasCrossfade = true;
                                                crossfadeDuration = followerRelationship.CrossfadeDuration;
                                                crossfadeTransition = followerRelationship.CrossfadeTransition;
                                                crossfadeEasing = followerRelationship.CrossfadeEasing;
                                                rippleTargetTime = gestureTargetTime - crossfadeDuration;
                                            }
                                            else if (followerRelationship != null
                                                && followerRelationship.OriginalGap > TimeSpan.Zero)
                                            {
                                                rippleTargetTime = gestureTargetTime + followerRelationship.OriginalGap;
                                            }
                                            else
                                            {
                                                rippleTargetTime = gestureTargetTime;
                                            }
                                        }
                                        // A crossfade subtracted near the timeline start can go
                                        // negative, so the target is floored at zero.
                                        if (rippleTargetTime < TimeSpan.Zero) rippleTargetTime = TimeSpan.Zero;
                                        // Lanes with a landed clip get a Ripple with an anchor.
                                        // Lanes with none get a Shift with no anchor, so
                                        // AnchorClip and AnchorClipId stay null.
                                        session.Operations.Add(new PendingRippleOperation
                                        {
                                            Kind = tagAffectingMoves.Count > 0 ? RippleOperationKind.Ripple : RippleOperationKind.Shift,
                                            TrackIndex = landingTrack,
                                            AnchorClip = rippleAnchor,
                                            AnchorClipId = rippleAnchor?.Id,
                                            TargetTime = rippleTargetTime,
                                            ClipsToMove = clipsToMove,
                                            HasCrossfade = hasCrossfade,
                                            CrossfadeDuration = crossfadeDuration,
                                            CrossfadeTransition = crossfadeTransition,
                                            CrossfadeEasing = crossfadeEasing,
                                        });
                                    }
                                    if (session.Operations.Count > 0)
                                    {
                                        // With RippleDeleteActive the ripple runs now and its
                                        // actions join the compound, so the same undo reverses
                                        // them. Otherwise the session is only registered and adds
                                        // nothing to this compound.
                                        if (viewModel.RippleDeleteActive)
                                        {
                                            viewModel.ExecuteRippleSession(session, false, out var rippleActions);
                                            compoundActions.AddRange(rippleActions);
                                        }
                                        else
                                            viewModel.RegisterPendingRipple(session);
                                    }
                                }
                            }

                            // Duration and change notifications are raised once, after all lane
                            // and time edits, and before the modifier relinks.
                            viewModel.UpdateTimelineDuration();
                            viewModel.NotifyClipModified();
                            viewModel.NotifySelectionChanged();

                            // Bundle the modifier relinks + span reconcile INTO
                            // the same compound the move/ripple actions live
                            // in, so a single Ctrl+Z reverses the entire drag —
                            // the video moves AND its effects re-anchor back to
                            // where they were.
                            {
                                // The list includes every clip that was part of the drag, even
                                // ones the branches above left in place.
                                var draggedClips = _multiClipMoveTargets
                                    .Select(s => s.Item1).ToList();
                                compoundActions.Add(viewModel.RelinkDraggedModifiers(draggedClips));
                                compoundActions.Add(viewModel.ReconcileModifiersAfterSpanEdit(draggedClips));
                                viewModel.RecordCompound(compoundActions, "Move Clips");
                            }
                        }
                    }
                    else
                    {
                        // --- Click without movement ---
                        if (_deferredLassoToggleClip is { } duplicateClip)
                        {
                            // The deferred clip is cleared first, so the reset below never
                            // processes it twice.
                            _deferredLassoToggleClip = null;
                            duplicateClip.IsSelected = false;
                            duplicateClip.IsPrimarySelected = false;
                            // If the deselected clip was the selected one, selection passes to the
                            // first clip still selected, in lane order then clip order, or to
                            // null. The anchor then follows the new selection.
                            if (viewModel.SelectedClip == duplicateClip)
                                viewModel.SelectedClip = viewModel.Tracks.SelectMany(t => t.Clips).FirstOrDefault(c => c.IsSelected);
                            if (viewModel.AnchorClip == duplicateClip)
                                viewModel.AnchorClip = viewModel.SelectedClip;
                            viewModel.NotifySelectionChanged();
                        }
                        else if (_dragCandidateClip is { } clip)
                        {
                            // A press on a clip that never moved selects it only now, on release,
                            // so a drag that did start does not change the selection first.
                            viewModel.SelectClip(clip);
                            _dragCandidateClip = null;
                        }

                        // Both click paths also try a playhead jump, using the screen point and
                        // time recorded at press.
                        TryJumpPlayheadOnClick(_potentialDragScreenPoint, _potentialDragStartTime);
                    }
                }
            }

            // This reset runs whether or not anything was applied, so every gesture ends with
            // empty target lists and cleared flags.
            _deferredLassoToggleClip = null;
            _dragCandidateClip = null;
            _isClipPressed = false;
            dww = false;
            _draggedClip = null;
            _isDragging = false;
            _isDraggingClipOverLockTrack = false;
            _isDraggingClipOverNewTimeline = false;
            _multiClipMoveTargets.Clear();
            _movingClipsSet.Clear();
            _preDragFollowingClipRelationships.Clear();
            _pendingAdjacentClipMoves.Clear();
            _onlyDraggedClipChangesTrack = false;
            _isCopyDrag = false;

            // Capture is released last. If the lost-capture handlers below run during release,
            // they find _isClipPressed already false and do not finish the drag again.
            if (TimelineRootGrid.IsMouseCaptured) TimelineRootGrid.ReleaseMouseCapture();
            if (Mouse.Captured != null) Mouse.Capture(null);
        }

        /// <summary>
        /// Exactly one gesture is finished per release, checked in this order: slip drag, clip
        /// press, box selection, empty-canvas click, then a press marked by
        /// _isDragCandidateLockedOrLockedTrack. When none applies, only the root grid's capture is
        /// released.
        /// </summary>
        private void OnTimelineContainerPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_isSlipDragging)
            {
                FinishSlipDrag();
                e.Handled = true;
            }
            else if (_isClipPressed)
            {
                FinishClipDrag();
                e.Handled = true;
            }
            else if (_isSelectingDragBox)
            {
                // Ending a box selection only hides the box and raises one selection notification.
                // The box has already set the selection while it moved.
                _isSelectingDragBox = false;
                SelectionBox.Visibility = Visibility.Collapsed;
                _isCanvasDown = false;

                if (DataContext is TimelineViewModel vm)
                {
                    vm.NotifySelectionChanged();
                }

                if (TimelineRootGrid.IsMouseCaptured) TimelineRootGrid.ReleaseMouseCapture();
            }
            else if (_isCanvasDown)
            {
                _isCanvasDown = false;
                // Quick click + release: move the playhead to where the user clicked.
                if (e.ChangedButton == MouseButton.Left)
                {
                    TryJumpPlayheadOnClick(_mouseDownPos, _mouseDownTime);
                    // The stored press time is reset, so a later release cannot jump to a stale
                    // position.
                    _mouseDownTime = default;
                }
                if (TimelineRootGrid.IsMouseCaptured) TimelineRootGrid.ReleaseMouseCapture();
            }
            else if (_isDragCandidateLockedOrLockedTrack)
            {
                // With this flag set, the press did not start a drag. The release only clears the
                // flag and, for the left button, jumps the playhead like a plain click.
                _isDragCandidateLockedOrLockedTrack = false;
                if (e.ChangedButton == MouseButton.Left)
                {
                    TryJumpPlayheadOnClick(_potentialDragScreenPoint, _potentialDragStartTime);
                    _potentialDragStartTime = default;
                }
                if (TimelineRootGrid.IsMouseCaptured) TimelineRootGrid.ReleaseMouseCapture();
            }
            else if (TimelineRootGrid.IsMouseCaptured)
            {
                TimelineRootGrid.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Capture can be lost without a mouse-up reaching this view. Each pending gesture is
        /// finished only if the left button is no longer down, so losing capture during a held drag
        /// leaves that drag running. The three checks are independent, so more than one gesture can
        /// be finished in one call.
        /// </summary>
        private void OnTimelineCanvasLostMouseCapture(object sender, MouseEventArgs e)
        {
            if (_isSlipDragging && Mouse.LeftButton != MouseButtonState.Pressed)
                FinishSlipDrag();
            if (_isClipPressed && Mouse.LeftButton != MouseButtonState.Pressed)
                FinishClipDrag();
            if (_isCanvasDown && Mouse.LeftButton != MouseButtonState.Pressed)
            {
                // A click that never became a selection drag still moves the playhead.
                if (!_isSelectingDragBox)
                {
                    TryJumpPlayheadOnClick(_mouseDownPos, _mouseDownTime);
                    _mouseDownTime = default;
                }
                _isCanvasDown = false;
                _isSelectingDragBox = false;
                SelectionBox.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// A slip drag that loses clip capture while the button is still held moves capture to the
        /// root grid and keeps going. It ends only once the button is up.
        /// </summary>
        private void OnClipLostMouseCapture(object sender, MouseEventArgs e)
        {
            if (_isSlipDragging)
            {
                if (Mouse.LeftButton == MouseButtonState.Pressed)
                {
                    if (!TimelineRootGrid.IsMouseCaptured)
                        TimelineRootGrid.CaptureMouse();
                    return;
                }
                FinishSlipDrag();
            }
            if (_isClipPressed)
            {
                // A clip press is finished either way. When the button is still down, the root
                // grid first takes capture, and FinishClipDrag releases it again at its end.
                if (Mouse.LeftButton == MouseButtonState.Pressed && !TimelineRootGrid.IsMouseCaptured)
                    TimelineRootGrid.CaptureMouse();
                FinishClipDrag();
            }
        }

        /// <summary>
        /// Only unlocked, non-adjustment, non-graphic clips whose media is video and whose duration
        /// is above zero pass. A null clip or null media fails.
        /// </summary>
        private static bool CanSlipClip(TimelineClip? clip)
        {
            if (clip == null || clip.IsLocked) return false;
            if (clip.IsAdjustmentClip || clip.IsGraphic) return false;
            if (clip.MediaItem == null || clip.MediaItem.Type != MediaType.Video) return false;
            if (clip.Duration <= TimeSpan.Zero) return false;
            return true;
        }

        /// <summary>
        /// Walks from the hit element up through its parents, including the element itself. It
        /// returns true when any of them carries one of the four edge or fade handle tags, compared
        /// case-sensitively as exact strings.
        /// </summary>
        private static bool IsClipEdgeHandle(DependencyObject source)
        {
            for (var current = source; current != null; current = SafeVisualParent(current))
            {
                if (current is FrameworkElement fe && fe.Tag is string tag
                    && (tag == "Left" || tag == "Right"
                        || tag == "FadeIn" || tag == "FadeOut"))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Visuals use the visual parent. Other elements, such as text content elements, fall back
        /// to the logical parent. Any exception becomes null, which ends the walk in
        /// IsClipEdgeHandle instead of throwing.
        /// </summary>
        private static DependencyObject? SafeVisualParent(DependencyObject child)
        {
            try
            {
                return child is Visual
                    ? VisualTreeHelper.GetParent(child)
                    : LogicalTreeHelper.GetParent(child);
            }
            catch
            {
                return null;
            }
        }
    }
}
