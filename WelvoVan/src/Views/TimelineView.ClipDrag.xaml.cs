/*
 * Handles pointer input on timeline clips: a press updates the clip selection, then either starts
 * an Alt slip drag or prepares a move drag, a move previews where the dragged clips will land, and
 * a release ends the gesture. Mouse-down must run first, because OnClipMouseMove does nothing
 * until _isClipPressed and _draggedClip are set. On press, the selected clips, their group
 * siblings and any ripple followers are gathered into _multiClipMoveTargets and _movingClipsSet,
 * with each clip's starting position recorded. Each move rebuilds its result from the recorded
 * start point and start times, not from the previous move. On release, FinishClipDrag or
 * FinishSlipDrag acts on the fields this press and move left behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Views;

public partial class TimelineView : UserControl
{
    /// <summary>
    /// Runs on any mouse button pressed over a clip. Selection logic runs for every button; drag
    /// setup only runs while the left button is down.
    /// </summary>
    private void OnClipMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element)
        {
            // Only elements whose DataContext is a TimelineClip are handled; anything else is
            // ignored without marking the event handled.
            var clip = element.DataContext as TimelineClip;
            if (clip == null) return;

            if (DataContext is not TimelineViewModel vm) return;

            // Any press on a clip stops playback before selection changes, including presses that
            // land on a button inside the clip.
            if (vm.IsPlaying)
            {
                vm.IsPlaying = false;
            }
            
            var hitElement = e.OriginalSource as DependencyObject;
            // Presses that originate inside a Button within the clip template are left to that
            // button, so no selection or drag state is touched.
            if (FindVisualParent<System.Windows.Controls.Button>(hitElement) != null) return;

            // These per-gesture fields are reset on every press so stale values from an earlier
            // playhead drag or Shift ghost do not carry into this gesture.
            _hasJumpedPlayheadThisDrag = false;
            _wasPlayingBeforePlayheadDrag = false;
            ShiftGhostOverlay.Visibility = Visibility.Collapsed;

            // A locked clip, or a clip on a locked track, is flagged here but selection still
            // proceeds below; only the drag setup further down is blocked for it.
            if (clip.IsLocked || (clip.TrackIndex >= 0 && clip.TrackIndex < vm.Tracks.Count && vm.Tracks[clip.TrackIndex].IsLocked))
            {
                _isDragCandidateLockedOrLockedTrack = true;
                e.Handled = true;
            }

            vm.DeselectAllTracks();
            // The track index is range-checked because clips may carry a negative or stale
            // TrackIndex.
            if (clip.TrackIndex >= 0 && clip.TrackIndex < vm.Tracks.Count)
            {
                vm.SetActiveTargetTrack(vm.Tracks[clip.TrackIndex]);
            }

            vm.NotifyPanelFocusRequested();

            bool isControlDown = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

            // Shift builds a rectangular range selection spanning tracks and time between the
            // anchor and the clicked clip.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                // The anchor falls back from AnchorClip to SelectedClip to the clicked clip
                // itself, so a first Shift-click selects just that clip's span.
                var selectionAnchor = vm.AnchorClip ?? vm.SelectedClip ?? clip;
                // When a clip has a negative TrackIndex, its track is found by searching track
                // contents, and the first track is used if no track contains it.
                int anchorTrackIdx = selectionAnchor.TrackIndex >= 0 ? selectionAnchor.TrackIndex : vm.Tracks.IndexOf(vm.Tracks.FirstOrDefault(t => t.Clips.Contains(selectionAnchor)) ?? vm.Tracks[0]);
                int currentTrackIdx = clip.TrackIndex >= 0 ? clip.TrackIndex : vm.Tracks.IndexOf(vm.Tracks.FirstOrDefault(t => t.Clips.Contains(clip)) ?? vm.Tracks[0]);
                if (anchorTrackIdx < 0) anchorTrackIdx = 0;
                if (currentTrackIdx < 0) currentTrackIdx = 0;

                int minTrackIdx = System.Math.Min(anchorTrackIdx, currentTrackIdx);
                int maxTrackIdx = System.Math.Max(anchorTrackIdx, currentTrackIdx);

                // The time range runs from the earlier start to the later end of the two clips,
                // e.g. an anchor at 2s–5s and a clicked clip at 8s–10s give the range 2s–10s.
                TimeSpan minTime = selectionAnchor.StartTime < clip.StartTime ? selectionAnchor.StartTime : clip.StartTime;
                TimeSpan anchorEnd = selectionAnchor.StartTime + selectionAnchor.Duration;
                TimeSpan clipEnd = clip.StartTime + clip.Duration;
                TimeSpan maxTime = anchorEnd > clipEnd ? anchorEnd : clipEnd;

                // Without Ctrl the range replaces the existing selection; with Ctrl+Shift it is
                // added to it.
                if (!isControlDown)
                {
                    foreach (var t in vm.Tracks)
                    {
                        foreach (var c in t.Clips)
                        {
                            c.IsSelected = false;
                            c.IsPrimarySelected = false;
                        }
                    }
                }

                for (int i = minTrackIdx; i <= maxTrackIdx && i < vm.Tracks.Count; i++)
                {
                    foreach (var c in vm.Tracks[i].Clips)
                    {
                        TimeSpan cEnd = c.StartTime + c.Duration;
                        // Both comparisons are inclusive, so a clip that only touches the range
                        // edge (ending exactly at minTime or starting exactly at maxTime) is
                        // selected too.
                        if (c.StartTime <= maxTime && cEnd >= minTime)
                        {
                            c.IsSelected = true;
                        }
                    }
                }

                // The clicked clip becomes primary and SelectedClip, but AnchorClip is not
                // changed, so repeated Shift-clicks extend from the same anchor.
                clip.IsSelected = true;
                clip.IsPrimarySelected = true;
                vm.SelectedClip = clip;
                // Clearing both pending fields means a range selection never turns into a deferred
                // toggle or a keep-multi-selection drag candidate.
                _deferredLassoToggleClip = null;
                _dragCandidateClip = null;
                vm.NotifySelectionChanged();
            }
            else if (isControlDown)
            {
                // Ctrl on an unselected clip adds it to the selection at once and makes it the new
                // anchor.
                if (!clip.IsSelected)
                {
                    clip.IsSelected = true;
                    clip.IsPrimarySelected = true;
                    vm.SelectedClip = clip;
                    vm.AnchorClip = clip;
                    _deferredLassoToggleClip = null;
                    _dragCandidateClip = null;
                    vm.NotifySelectionChanged();
                }
                else
                {
                    // Ctrl on an already selected clip does not deselect it now; it is stored in
                    // _deferredLassoToggleClip and left selected, so the current selection stays
                    // intact during this press.
                    _deferredLassoToggleClip = clip;
                    _dragCandidateClip = null;
                    clip.IsPrimarySelected = true;
                    vm.SelectedClip = clip;
                    vm.AnchorClip = clip;
                }
            }
            else
            {
                _deferredLassoToggleClip = null;
                // A plain press on a clip that is part of a larger selection keeps the whole
                // selection, so the group can be dragged together, and records the clip as
                // _dragCandidateClip.
                if (clip.IsSelected && vm.Tracks.SelectMany(t => t.Clips).Any(c => c.IsSelected && c != clip))
                {
                    _dragCandidateClip = clip;
                    clip.IsPrimarySelected = true;
                    vm.SelectedClip = clip;
                    vm.AnchorClip = clip;
                }
                else
                {
                    _dragCandidateClip = null;
                    // A plain press on an unselected clip goes through SelectClip; pressing the
                    // only selected clip leaves the selection as is.
                    if (!clip.IsSelected)
                    {
                        vm.SelectClip(clip);
                    }
                    vm.AnchorClip = clip;
                }
            }

            // Double click to open properties
            if (e.ClickCount == 2)
            {
                // A double click opens the properties dialog only for graphic-type clips, but for
                // every clip it returns before any drag state is prepared.
                if (clip.IsShapeGraphic || clip.IsTextGraphic || clip.IsGraphic || clip.GraphicData != null)
                {
                    OpenGraphicPropertiesDialog(clip);
                }

                e.Handled = true;
                return;
            }

            // Right mouse button click
            if (e.ChangedButton == MouseButton.Right)
            {
                // A right click makes sure the clicked clip is selected without clearing a
                // selection it already belongs to. Execution continues, but drag setup below only
                // runs if the left button is also held.
                if (!clip.IsSelected)
                {
                    vm.SelectClip(clip);
                }
                e.Handled = true;
            }

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // The press point and time are kept apart from the drag fields because
                // OnClipMouseUp passes them to TryJumpPlayheadOnClick when no drag happened.
                _potentialDragScreenPoint = e.GetPosition(DragCanvas);
                _potentialDragStartTime = DateTime.UtcNow;

                // If the clip or its track is locked, allow selection but prevent dragging/trimming
                if (clip.IsLocked || (clip.TrackIndex >= 0 && clip.TrackIndex < vm.Tracks.Count && vm.Tracks[clip.TrackIndex].IsLocked))
                {
                    _isDragCandidateLockedOrLockedTrack = true;
                    e.Handled = true;
                    return;
                }

                // Normal slip drag when Alt is held
                if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt &&
                    CanSlipClip(clip) &&
                    !IsClipEdgeHandle(e.OriginalSource as DependencyObject) &&
                    _cachedDragEdgeMode == EdgeDragMode.None && 
                    _cachedDragEdgeClip == null)
                {
                    // A slip drag is measured against NormalTrackSegmentsCanvas and uses its own
                    // state, so it returns before any move-drag fields are set.
                    BeginSlipDrag(clip, vm, e.GetPosition(NormalTrackSegmentsCanvas));
                    DragCanvas.CaptureMouse();
                    e.Handled = true;
                    return;
                }
                
                // _isDragging stays false until the pointer passes the movement threshold in
                // OnClipMouseMove; until then a release counts as a click.
                _isClipPressed = true;
                _isDragging = false;
                _wasDraggedClipUnderPlayhead = false;
                _isCopyDrag = false;
                vm.IsClipDragInProgress = false;
                _pendingAdjacentClipMoves.Clear();

                _draggedClip = clip;
                _dragStartPoint = e.GetPosition(DragCanvas);
                // The original start time and track are snapshots; every move computes positions
                // from them plus the total pointer offset.
                _dragStartTime = clip.StartTime;
                _dragStartTrackIndex = clip.TrackIndex;
                _multiClipMoveTargets.Clear();

                // Rebuild the per-drag lookup sets so they apply only to the clips currently dragged.
                _movingClipsSet.Clear();
                _preDragFollowingClipRelationships.Clear();
                HideMultiClipGhosts();

                // The move set starts as every selected clip on all tracks, plus the pressed clip
                // in case it is not selected.
                var collectedMoves = vm.Tracks
                    .SelectMany(t => t.Clips)
                    .Where(c => c.IsSelected)
                    .ToList();

                if (!collectedMoves.Contains(clip))
                {
                    collectedMoves.Add(clip);
                }

                // ===== Group alignment: auto-expand to include group siblings =====
                // When dragging a grouped clip, all clips in the same group move together
                // to preserve their relative positions.
                var movedGroupIds = collectedMoves
                    .Where(c => c.GroupId != null)
                    .Select(c => c.GroupId!.Value)
                    .Distinct()
                    .ToList();

                // Group siblings are added from every track, not just the pressed clip's track, so
                // a group spanning tracks moves as one.
                if (movedGroupIds.Count > 0)
                {
                    // Search across ALL tracks for clips sharing the same GroupId
                    var allTimelineClips = vm.Tracks.SelectMany(t => t.Clips).ToList();
                    foreach (var mc in allTimelineClips)
                    {
                        if (mc.GroupId != null && movedGroupIds.Contains(mc.GroupId.Value) && !collectedMoves.Contains(mc))
                        {
                            collectedMoves.Add(mc);
                        }
                    }
                }

                // Ripple Delete: if enabled (or Z key held), all later clips on the dragged clip's track move along
                _isRippleDrag = vm.IsRippleDeleteEnabled || Keyboard.IsKeyDown(Key.Z);
                // Ripple followers come only from the pressed clip's track, and only clips
                // starting at or after its end. For a clip at 4s–6s, clips starting at 6s or later
                // are added.
                if (_isRippleDrag && clip.TrackIndex >= 0 && clip.TrackIndex < vm.Tracks.Count)
                {
                    var droppedClipEnd = clip.StartTime + clip.Duration;
                    foreach (var c in vm.Tracks[clip.TrackIndex].Clips
                        .Where(c => c != clip && c.StartTime >= droppedClipEnd)
                        .OrderBy(c => c.StartTime)
                        .ToList())
                    {
                        if (!collectedMoves.Contains(c))
                        {
                            collectedMoves.Add(c);
                        }
                    }
                }

                // The loop records each clip's original start and track for the drag and finds the
                // clip with the earliest start.
                double lastStartTimeSeconds = double.MaxValue;
                (TimelineClip Clip, TimeSpan StartTimeOffset, int TrackIndex) tailClipInfo = default;
                foreach (var mc in collectedMoves)
                {
                    var info = (Clip: mc, StartTimeOffset: mc.StartTime, TrackIndex: mc.TrackIndex);
                    _multiClipMoveTargets.Add(info);
                    _movingClipsSet.Add(mc);

                    if (mc.StartTime.TotalSeconds < lastStartTimeSeconds)
                    {
                        lastStartTimeSeconds = mc.StartTime.TotalSeconds;
                        tailClipInfo = info;
                    }
                }
                
                // This stores the negative of the earliest start, e.g. -3.5 when the earliest
                // moved clip starts at 3.5s. OnClipMouseMove uses it as the smallest allowed time
                // offset in a multi-clip drag, so no clip in the set can be moved before zero.
                _leftSylenceMergedSeconds = (lastStartTimeSeconds < double.MaxValue) ? -lastStartTimeSeconds : 0;
                // Despite the variable name, the recorded clip is the one with the earliest start;
                // it anchors the drag start guide in multi-clip drags.
                _leadMovedClipInfo = tailClipInfo;

                // For each track touched by the move, the code records how the last moved clip
                // relates to the first unmoved clip after it, so that relationship can be used
                // once the drag finishes.
                _preDragFollowingClipRelationships.Clear();
                foreach (var trackIdx in collectedMoves.Select(c => c.TrackIndex).Distinct().ToList())
                {
                    if (trackIdx < 0 || trackIdx >= vm.Tracks.Count) continue;

                    var track = vm.Tracks[trackIdx];
                    var movedClipsOnTrack = collectedMoves
                        .Where(c => c.TrackIndex == trackIdx)
                        .OrderBy(c => c.StartTime)
                        .ToList();

                    if (movedClipsOnTrack.Count == 0) continue;

                    // The last moved clip is chosen by end time rather than start time, so a long
                    // clip that starts earlier but ends later wins.
                    var lastMovedClip = movedClipsOnTrack
                        .OrderByDescending(c => c.StartTime + c.Duration)
                        .First();

                    // The following clip must be outside the move set and start at or after the
                    // last moved clip's end.
                    var nextClip = track.Clips
                        .Where(c => !collectedMoves.Contains(c) && c.StartTime >= lastMovedClip.StartTime + lastMovedClip.Duration)
                        .OrderBy(c => c.StartTime)
                        .FirstOrDefault();

                    if (nextClip != null)
                    {
                        bool hadCrossfade = false;
                        TimeSpan crossfadeDuration = TimeSpan.Zero;
                        string? crossfadeTransition = null;
                        string? crossfadeEasing = null;

                        // Crossfade sources are checked in priority order: the moved clip's tail
                        // overlap, then the next clip's head overlap, then a plain time overlap
                        // between the two clips. The first match sets duration, transition and
                        // easing.
                        if (lastMovedClip.TailOverlapEnd > lastMovedClip.TailOverlapStart)
                        {
                            hadCrossfade = true;
                            crossfadeDuration = lastMovedClip.TailOverlapEnd - lastMovedClip.TailOverlapStart;
                            crossfadeTransition = lastMovedClip.TailCrossfadeTransition;
                            crossfadeEasing = lastMovedClip.TailCrossfadeEasing;
                        }
                        else if (nextClip.HeadOverlapEnd > nextClip.HeadOverlapStart)
                        {
                            hadCrossfade = true;
                            crossfadeDuration = nextClip.HeadOverlapEnd - nextClip.HeadOverlapStart;
                            crossfadeTransition = nextClip.HeadCrossfadeTransition;
                            crossfadeEasing = nextClip.HeadCrossfadeEasing;
                        }
                        else if (lastMovedClip.EndTime > nextClip.StartTime)
                        {
                            hadCrossfade = true;
                            crossfadeDuration = lastMovedClip.EndTime - nextClip.StartTime;
                            crossfadeTransition = lastMovedClip.TailCrossfadeTransition ?? nextClip.HeadCrossfadeTransition;
                            crossfadeEasing = lastMovedClip.TailCrossfadeEasing ?? nextClip.HeadCrossfadeEasing;
                        }

                        // Clips within 30 ms of each other count as directly joined. For example,
                        // an end at 10.00s and a next start at 10.02s count as joined, while a
                        // next start at 12.5s gives an OriginalGap of 2.5s.
                        bool wasDirectlyJoint = !hadCrossfade && Math.Abs((nextClip.StartTime - lastMovedClip.EndTime).TotalMilliseconds) <= 30.0;
                        TimeSpan originalGap = (!hadCrossfade && !wasDirectlyJoint && nextClip.StartTime > lastMovedClip.EndTime) 
                            ? (nextClip.StartTime - lastMovedClip.EndTime) 
                            : TimeSpan.Zero;

                        // Both object references and Ids are stored, so the pair can still be
                        // matched by Id if the clip objects are replaced.
                        _preDragFollowingClipRelationships.Add(new PreDragFollowingClipRelationship
                        {
                            FromTrackIndex = trackIdx,
                            LastMovedClip = lastMovedClip,
                            LastMovedClipId = lastMovedClip.Id,
                            NextClip = nextClip,
                            NextClipId = nextClip.Id,
                            HadCrossfade = hadCrossfade,
                            CrossfadeDuration = crossfadeDuration,
                            CrossfadeTransition = crossfadeTransition,
                            CrossfadeEasing = crossfadeEasing,
                            WasDirectlyJoint = wasDirectlyJoint,
                            OriginalGap = originalGap
                        });
                    }
                }

                // Capture goes to DragCanvas so move and release events keep arriving while the
                // pointer leaves the clip, and positions are measured in that canvas.
                DragCanvas.CaptureMouse();
            }

            // Every branch that reaches this point marks the press handled, so parent timeline
            // handlers do not also react to it.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Adjusts a proposed start time for a dragged clip against the other clips on its track.
    /// Matches found while scanning only set a lowest start (maxAllowed) or a highest start
    /// (minAllowed); the bounds are applied after the loop.
    /// </summary>
    private static TimeSpan ClampDragOverlapToShortestClip(
        TimelineViewModel vm, TimelineClip dragged, TimeSpan candidateStart,
        IReadOnlyCollection<TimelineClip>? excludeList)
    {
        // Negative proposals are treated as zero for the overlap checks. The final result is
        // clamped to zero separately.
        var newStart = candidateStart < TimeSpan.Zero ? TimeSpan.Zero : candidateStart;
        var newEnd = newStart + dragged.Duration;

        double maxAllowed = double.MinValue;
        double minAllowed = double.MaxValue;

        // The track is found by object reference first and by Id as a fallback. If neither finds
        // it, the original candidate is returned untouched.
        var track = vm.Tracks.FirstOrDefault(t => t.Clips.Contains(dragged))
                    ?? vm.Tracks.FirstOrDefault(t => t.Clips.Any(c => c.Id == dragged.Id));

        if (track == null) return candidateStart;

        bool isAdjustment = dragged.IsAdjustmentClip;

        foreach (var other in track.Clips)
        {
            if (other == dragged) continue;
            // Clips in excludeList (the clips moving with this drag) are ignored, so moving clips
            // never push against each other.
            if (excludeList != null && excludeList.Contains(other)) continue;

            // Adjustment clips may not overlap at all. A clip entering from the left is capped to
            // end where the other starts; otherwise it is floored to start where the other ends.
            // For example, against another clip at 10s–15s, a 4s clip proposed at 8s is capped at
            // 6s, and one proposed at 12s is floored at 15s.
            if (isAdjustment || other.IsAdjustmentClip)
            {
                var oStart = other.StartTime.TotalSeconds;
                var oEnd = other.EndTime.TotalSeconds;
                var newStartSec = newStart.TotalSeconds;
                var newEndSec = newEnd.TotalSeconds;

                if (newStartSec < oEnd && newEndSec > oStart)
                {
                    if (newStartSec < oStart)
                    {
                        var snappedStart = oStart - dragged.Duration.TotalSeconds;
                        if (snappedStart < minAllowed) minAllowed = snappedStart;
                    }
                    else
                    {
                        if (oEnd > maxAllowed) maxAllowed = oEnd;
                    }
                }
                continue;
            }

            // Determine the shortest clip in the overlapping pair.
            var shorter       = Math.Min(dragged.Duration.TotalSeconds, other.Duration.TotalSeconds);

            // This case covers a proposed start inside the other clip: the overlap runs from the
            // new start to whichever end comes first. If it were longer than the shorter clip, the
            // start would be floored so the overlap equals that length.
            if (other.StartTime <= newStart && newStart < other.EndTime)
            {
                var overlapEnd = Math.Min(newEnd.TotalSeconds, other.EndTime.TotalSeconds);
                if (overlapEnd - newStart.TotalSeconds > shorter)
                {
                    var snapped = overlapEnd - shorter;
                    if (snapped > maxAllowed) maxAllowed = snapped;
                }
            }
            else if (newStart < other.StartTime && newEnd > other.StartTime)
            {
                var overlapEnd = Math.Min(newEnd.TotalSeconds, other.EndTime.TotalSeconds);
                if (overlapEnd - other.StartTime.TotalSeconds > shorter)
                {
                    var snapped = other.StartTime.TotalSeconds + shorter - dragged.Duration.TotalSeconds;
                    if (snapped < minAllowed) minAllowed = snapped;
                }
            }
        }

        // Floors are applied before caps, so when both exist the cap wins. The result is never
        // below zero.
        var result = newStart.TotalSeconds;
        if (maxAllowed > double.MinValue && result < maxAllowed) result = maxAllowed;
        if (minAllowed < double.MaxValue && result > minAllowed) result = minAllowed;

        return TimeSpan.FromSeconds(Math.Max(0, result));
    }

    /// <summary>
    /// Runs on every pointer move while DragCanvas holds capture. It recomputes the target time and
    /// track from the pointer offset since mouse-down, then either moves clips in place or shows
    /// ghosts.
    /// </summary>
    private void OnClipMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isClipPressed || _draggedClip == null) return;

        var vm = DataContext as TimelineViewModel;
        
        // A zero PixelsPerSecond would make the time delta infinite, so no move work happens then.
        if (vm != null && vm.PixelsPerSecond > 0)
        {
            var currentPoint = e.GetPosition(DragCanvas);
            var deltaX = currentPoint.X - _dragStartPoint.X;
            var deltaSeconds = deltaX / vm.PixelsPerSecond;
            // Copy mode is chosen on each move, by Ctrl or by a held right button, so it can be
            // switched mid-drag.
            bool isCopyModifier = (Keyboard.Modifiers & ModifierKeys.Control) != 0 || e.RightButton == MouseButtonState.Pressed;

            // Initial threshold check to prevent accidental drags when simply releasing mouse
            if (!_isDragging && Math.Abs(deltaX) <= 4 && Math.Abs(currentPoint.Y - _dragStartPoint.Y) <= 4)
            {
                e.Handled = true;
                return;
            }

            _isDragging = true;
            vm.IsClipDragInProgress = true;
            _isCopyDrag = isCopyModifier;
            
            // Show the Hand cursor while copy-dragging
            if (_isCopyDrag)
            {
                Mouse.OverrideCursor = Cursors.Hand;
            }
            else
            {
                Mouse.OverrideCursor = null;
            }

            // The raw start is the recorded start plus the pointer offset in seconds, floored at
            // zero. For example, a 120 px offset at 60 px/s moves a clip from 5s to 7s.
            var newStartTime = TimeSpan.FromSeconds(Math.Max(0, _dragStartTime.TotalSeconds + deltaSeconds));
            // Snapping ignores the clips being moved, and the snapped time is then limited by the
            // overlap clamp against the remaining clips.
            var snappedTime = vm.SnapClipStartTime(_draggedClip, newStartTime, _movingClipsSet, 10);

            // Clamp so an overlap never exceeds the shorter clip's duration.
            snappedTime = ClampDragOverlapToShortestClip(vm, _draggedClip, snappedTime, _movingClipsSet);
            var snappedDelta = snappedTime - _dragStartTime;

            // In a multi-clip drag the shared offset may not go below the limit computed on
            // mouse-down, so the earliest moved clip stops at zero and the whole set keeps its
            // spacing.
            if (_multiClipMoveTargets.Count > 1 && snappedDelta.TotalSeconds < _leftSylenceMergedSeconds)
            {
                snappedDelta = TimeSpan.FromSeconds(_leftSylenceMergedSeconds);
                snappedTime = _dragStartTime + snappedDelta;
            }

            double totalHeight = 0.0;
            for (int i = 0; i < vm.Tracks.Count; i++)
            {
                totalHeight += vm.Tracks[i].Height;
            }

            // The top 14 px of the canvas is treated as the locked-track drop zone. Within 2 px of
            // the bottom of the last track (or below it) is the new-track zone.
            bool isDraggingOverLockTrack = currentPoint.Y < 14.0;
            bool isDraggingOverNewTrack = !isDraggingOverLockTrack && currentPoint.Y >= totalHeight - 2.0;

            var newTrackIndex = _dragStartTrackIndex;
            if (!isDraggingOverLockTrack && !isDraggingOverNewTrack)
            {
                // The target track is the first whose cumulative bottom reaches the pointer. For
                // example, with heights 40 and 60, Y = 50 falls on track 1.
                var currentY = 0.0;
                for (int i = 0; i < vm.Tracks.Count; i++)
                {
                    currentY += vm.Tracks[i].Height;
                    if (currentPoint.Y <= currentY)
                    {
                        newTrackIndex = i;
                        break;
                    }
                }
            }

            _isDraggingClipOverLockTrack = isDraggingOverLockTrack;
            _isDraggingClipOverNewTimeline = isDraggingOverNewTrack;

            // The last computed time and track are stored so the release handler can use the final
            // drop position without recomputing it.
            _lastCalculatedSnappedTime = snappedTime;
            _lastCalculatedTrackIndex = newTrackIndex;

            // Only a plain move that stays on the starting track edits clip positions live. Copy
            // drags, track changes and the special zones use ghosts instead.
            bool isSameTrackMove = !_isDraggingClipOverLockTrack && !_isDraggingClipOverNewTimeline && !_isCopyDrag && newTrackIndex == _dragStartTrackIndex;
            double snappedX = snappedTime.TotalSeconds * vm.PixelsPerSecond;
            double ghostWidth = Math.Max(6.0, _draggedClip.Duration.TotalSeconds * vm.PixelsPerSecond);

            if (isSameTrackMove)
            {
                DropTargetGhost.Visibility = Visibility.Collapsed;
                _lockedTrackDropTargetGhost.Visibility = Visibility.Collapsed;
                HideMultiClipGhosts();
                
                foreach (var target in _multiClipMoveTargets)
                {
                    var tClip = target.Clip;
                    // The pressed clip takes the snapped time; every other clip takes its original
                    // start plus the same offset, floored at zero.
                    var tTargetStartTime = (tClip == _draggedClip) ? snappedTime : (target.StartTimeOffset + snappedDelta);
                    if (tTargetStartTime < TimeSpan.Zero) tTargetStartTime = TimeSpan.Zero;
                    tClip.StartTime = tTargetStartTime;
                }
            }
            else
            {
                // Clips moving elsewhere stay at their original position until dropped.
                foreach (var target in _multiClipMoveTargets)
                {
                    var tClip = target.Clip;
                    // When the drop target is elsewhere, clips are reset to their recorded starts
                    // on every move. This also undoes any live movement from earlier moves that
                    // stayed on the same track.
                    tClip.StartTime = target.StartTimeOffset;
                }

                if (_isDraggingClipOverLockTrack)
                {
                    Canvas.SetLeft(_lockedTrackDropTargetGhost, snappedX);
                    Canvas.SetTop(_lockedTrackDropTargetGhost, 1);
                    _lockedTrackDropTargetGhost.Width = ghostWidth;
                    _lockedTrackDropTargetGhost.Visibility = Visibility.Visible;
                    DropTargetGhost.Visibility = Visibility.Collapsed;
                }
                else
                {
                    double ghostTop = 0.0;
                    double ghostHeight = 36.0;
                    if (_isDraggingClipOverNewTimeline)
                    {
                        // The new-track ghost sits just below the last track, at a fixed 36 px
                        // height.
                        ghostTop = totalHeight + 2.0;
                        ghostHeight = 36.0;
                    }
                    else if (newTrackIndex >= 0 && newTrackIndex < vm.Tracks.Count)
                    {
                        var currentY = 0.0;
                        for (int i = 0; i < newTrackIndex; i++)
                        {
                            currentY += vm.Tracks[i].Height;
                        }
                        ghostTop = currentY + 2.0;
                        // The ghost is inset 2 px from the track top and is at least 20 px tall,
                        // even on short tracks.
                        ghostHeight = Math.Max(20.0, vm.Tracks[newTrackIndex].Height - 4);
                    }

                    Canvas.SetLeft(DropTargetGhost, snappedX);
                    Canvas.SetTop(DropTargetGhost, ghostTop);
                    DropTargetGhost.Width = ghostWidth;
                    DropTargetGhost.Height = ghostHeight;
                    DropTargetGhost.Visibility = Visibility.Visible;
                    _lockedTrackDropTargetGhost.Visibility = Visibility.Collapsed;
                }
            }

            // Ghosts for the other clips in a multi-clip drag are placed from the same snapped
            // time, offset and target track as the main ghost.
            UpdateMultiClipGhosts(vm, snappedTime, snappedDelta, newTrackIndex, _isDraggingClipOverLockTrack, _isDraggingClipOverNewTimeline, totalHeight);

            // Playhead overlap is only checked during live same-track moves, because only then
            // have the clips' StartTime values changed.
            bool isDragOverPlayheadClip = isSameTrackMove &&
                (_multiClipMoveTargets.Count > 0 ? _multiClipMoveTargets.Any(c => c.Clip.StartTime <= vm.PlayheadPosition && vm.PlayheadPosition < c.Clip.EndTime) :
                    (_draggedClip != null && _draggedClip.StartTime <= vm.PlayheadPosition && vm.PlayheadPosition < _draggedClip.EndTime));

            bool nextPlayheadLeftClip = isDragOverPlayheadClip;
            // Active stays true for one extra move after the clips leave the playhead, and
            // Deactivated is true only on that move. This gives the view model one notice that the
            // preview ended.
            bool nonPlayheadClipPreviewActive = isDragOverPlayheadClip || _wasDraggedClipUnderPlayhead;
            bool nonPlayheadClipPreviewDeactivated = !isDragOverPlayheadClip && _wasDraggedClipUnderPlayhead;
            _wasDraggedClipUnderPlayhead = nextPlayheadLeftClip;
            vm.NotifyClipDragMoved(nonPlayheadClipPreviewActive, nonPlayheadClipPreviewDeactivated);

            // With several clips, the start guide follows the earliest-starting moved clip's
            // target position rather than the pressed clip's.
            if (_multiClipMoveTargets.Count > 1)
            {
                var lead = _leadMovedClipInfo;
                var leadTargetTime = (lead.Clip == _draggedClip) ? snappedTime : (lead.StartTimeOffset + snappedDelta);
                if (leadTargetTime < TimeSpan.Zero) leadTargetTime = TimeSpan.Zero;
                double leadLeftPos = leadTargetTime.TotalSeconds * vm.PixelsPerSecond;

                int indexShift = newTrackIndex - _dragStartTrackIndex;
                int leadTargetIndex;
                if (isDraggingOverLockTrack)
                {
                    // Over the locked zone, the lead clip's index is taken relative to the
                    // starting track and then clamped into the valid range of tracks.
                    leadTargetIndex = Math.Clamp(lead.TrackIndex - _dragStartTrackIndex, 0, vm.Tracks.Count - 1);
                }
                else if (isDraggingOverNewTrack)
                {
                    leadTargetIndex = vm.Tracks.Count - 1;
                }
                else
                {
                    // Otherwise the lead clip shifts by the same number of tracks as the pointer,
                    // clamped so it never points outside the track list.
                    leadTargetIndex = Math.Clamp(lead.TrackIndex + indexShift, 0, vm.Tracks.Count - 1);
                }

                double leadTopPos = 0;
                if (isDraggingOverNewTrack)
                {
                    leadTopPos = totalHeight + 2.0;
                }
                else if (isDraggingOverLockTrack)
                {
                    leadTopPos = 1.0;
                }
                else if (leadTargetIndex >= 0 && leadTargetIndex < vm.Tracks.Count)
                {
                    for (int k = 0; k < leadTargetIndex; k++)
                        leadTopPos += vm.Tracks[k].Height;
                    leadTopPos += 2.0;
                }

                UpdateDragStartGuide(leadTargetTime, leadLeftPos, leadTopPos);
            }
            else
            {
                // For a single clip the guide follows the snapped time and the target track's top
                // plus 2 px, or the fixed offsets of the special zones.
                double finalTopPos = isDraggingOverLockTrack ? 1.0 : (isDraggingOverNewTrack ? totalHeight + 2.0 : 0);
                if (!isDraggingOverLockTrack && !isDraggingOverNewTrack)
                {
                    if (newTrackIndex >= 0 && newTrackIndex < vm.Tracks.Count)
                    {
                        for (int i = 0; i < newTrackIndex; i++)
                            finalTopPos += vm.Tracks[i].Height;
                        finalTopPos += 2.0;
                    }
                }
                UpdateDragStartGuide(snappedTime, snappedX, finalTopPos);
            }

            // Auto-scroll horizontally when dragging near the left/right edge.
            var pos = e.GetPosition(ScrollViewer);
            const double edgeMargin = 30.0;
            const double scrollSpeed = 5.0;
            var horizontalOffset = ScrollViewer.HorizontalOffset;
            var viewportWidth = ScrollViewer.ViewportWidth;
            var scrollableWidth = ScrollViewer.ScrollableWidth;

            // Within 30 px of either viewport edge, the view scrolls 5 px per move event, clamped
            // to the scrollable range. Scrolling only continues while the pointer keeps moving.
            if (viewportWidth > 0)
            {
                if (pos.X < edgeMargin && horizontalOffset > 0)
                {
                    ScrollViewer.ScrollToHorizontalOffset(Math.Max(0, horizontalOffset - scrollSpeed));
                }
                else if (pos.X > viewportWidth - edgeMargin && horizontalOffset < scrollableWidth)
                {
                    ScrollViewer.ScrollToHorizontalOffset(Math.Min(scrollableWidth, horizontalOffset + scrollSpeed));
                }
            }

            e.Handled = true;
        }
    }

    /// <summary>
    /// Only the left button ends a gesture; right-button releases are ignored here, so they do not
    /// end a drag in progress.
    /// </summary>
    private void OnClipMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            // A slip drag is finished on its own path; otherwise the move drag is finished whether
            // or not the threshold was crossed.
            if (_isSlipping)
            {
                FinishSlipDrag();
            }
            else if (_isDragging)
            {
                FinishClipDrag();
            }
            else
            {
                // A press that never passed the drag threshold still goes through FinishClipDrag
                // to clear drag state, then tries a playhead jump using the press point and time
                // recorded on mouse-down.
                FinishClipDrag();
                TryJumpPlayheadOnClick(_potentialDragScreenPoint, _potentialDragStartTime);
            }
            
            if (DataContext is TimelineViewModel vm)
            {
                vm.RaiseScrubEnded();
            }

            // DragCanvas capture is released first, then any capture held elsewhere, such as a
            // slip drag's, so no element keeps receiving mouse input after release.
            if (DragCanvas.IsMouseCaptured)
            {
                DragCanvas.ReleaseMouseCapture();
            }

            if (Mouse.Captured != null)
            {
                Mouse.Capture(null);
            }
            e.Handled = true;
        }
    }
}
