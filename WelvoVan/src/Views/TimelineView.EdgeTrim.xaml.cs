/*
 * Trims the edge of a clip that sits flush against the pressed clip, then ends that drag and
 * clears its highlights. The mouse-down handler finds the neighbouring clip. It copies the
 * original start, duration and source start of that clip, its group peers and any downstream clips
 * into shared fields, then captures the mouse. Each move recomputes every clip from those saved
 * originals plus the total cursor offset, not from the previous move. A move either changes speed
 * while keeping covered source content (slip mode, driven by _speedDragOriginal) or trims with
 * source, group and ripple rules. When capture is lost, an active drag goes through the mouse-up
 * handler, and then the highlights and shared drag fields are reset.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using WelvoVan.Media;
using WelvoVan.Models;
using WelvoVan.ViewModels;
using Microsoft.Win32;

namespace WelvoVan.Views
{
    public partial class TimelineView : UserControl
    {
	    /// <summary>
	    /// Starts a trim on the clip that touches the pressed clip, not on the pressed clip itself.
	    /// If the clip on either side is locked, the press is marked handled and nothing starts.
	    /// </summary>
	    private void OnCrossfadeEdgeMouseDown(object sender, MouseButtonEventArgs e)
        {
            CancelSlipDrag();
            if (sender is not FrameworkElement fe) return;
            if (fe.DataContext is not TimelineClip leftClip) return;
            if (DataContext is not TimelineViewModel vm) return;
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (leftClip.IsLocked) { e.Handled = true; return; }

            // The element's Tag picks the side. End looks for a clip that starts where the pressed
            // clip ends; any other tag looks for one that ends where it starts. Matching allows
            // 0.000001 s of difference and searches all tracks. A tie takes the earliest-ending or
            // the latest-starting candidate.
            bool isEndEdge = fe.Tag?.ToString() == TrimEdgeTag.End;
            var edge = isEndEdge ? TrimEdge.End : TrimEdge.Start;
            var pairedClip = isEndEdge
                ? vm.Tracks.SelectMany(t => t.Clips)
                    .Where(x => Math.Abs(x.StartTime.TotalSeconds - leftClip.EndTime.TotalSeconds) < 0.000001)
                    .OrderBy(x => x.EndTime).FirstOrDefault()
                : vm.Tracks.SelectMany(t => t.Clips)
                    .Where(x => Math.Abs(x.EndTime.TotalSeconds - leftClip.StartTime.TotalSeconds) < 0.000001)
                    .OrderByDescending(x => x.StartTime).FirstOrDefault();

            // With no flush neighbour there is nothing to trim, but the press is still consumed.
            if (pairedClip == null || pairedClip.IsLocked)
            {
                e.Handled = true;
                return;
            }

            // Pause playback if running
            if (vm.IsPlaying) vm.IsPlaying = false;

            vm.SetActiveEditClip(pairedClip);

            // Store the drag state
            _edgeDragMode = EdgeDragMode.Trim;
            _edgeDragEdge = edge;
            _edgeDragClip = pairedClip;
            _edgeDragElement = fe;
            // _edgeDragLastPixels starts at the press X, so the first move must travel past the
            // move threshold before anything changes.
            _edgeDragStart = e.GetPosition(TimelineRootGrid);
            _edgeDragLastPixels = _edgeDragStart.X;
            // These originals are the fixed reference for every move, which adds the whole cursor
            // offset to them, so small moves never build up drift.
            _edgeDragOriginalStart = pairedClip.StartTime;
            _edgeDragOriginalDuration = pairedClip.Duration;
            _edgeDragOriginalSourceStartTime = pairedClip.SourceStartTime;

            // Reset hysteresis state so the first snapped move is clean
            vm.ResetSnapHysteresis();

            BeginCrossfadeEdgePins(vm, pairedClip, edge, leftClip);

            // Snapshot all clips in the same group (or just this clip if ungrouped).
            _edgeDragAffected.Clear();
            // Every clip sharing the GroupId, pairedClip included, is trimmed by the same applied
            // delta. An ungrouped clip forms a group of one.
            if (pairedClip.GroupId.HasValue)
            {
                var groupClips = vm.Tracks
                    .SelectMany(t => t.Clips)
                    .Where(c => c.GroupId == pairedClip.GroupId)
                    .ToList();
                foreach (var gc in groupClips)
                    _edgeDragAffected.Add((gc, gc.StartTime, gc.Duration, gc.SourceStartTime));
            }
            else
            {
                _edgeDragAffected.Add((pairedClip, pairedClip.StartTime, pairedClip.Duration, pairedClip.SourceStartTime));
            }
            _edgeDragBefore.Clear();
            // Each affected clip's state before the drag is captured and keyed by the clip itself.
            foreach (var peer in _edgeDragAffected) _edgeDragBefore[peer.Clip] = Services.ClipSnapshot.Capture(peer.Clip);

            // Snapshot downstream clips on the same track when rippling.
            _speedDragOriginal.Clear();
            _edgeDragRippled.Clear();
            // Ripple applies when ripple delete is on or Z is held at the press, and the index
            // check keeps the track lookup inside vm.Tracks. Only clips on the same track that
            // start at or after the paired clip's end are collected, in start order, each with its
            // start as the shift reference.
            if ((vm.IsRippleDeleteEnabled || Keyboard.IsKeyDown(Key.Z)) &&
                pairedClip.TrackIndex >= 0 && pairedClip.TrackIndex < vm.Tracks.Count)
            {
                foreach (var c in vm.Tracks[pairedClip.TrackIndex].Clips
                                    .Where(x => x.StartTime >= pairedClip.EndTime && x != pairedClip)
                                    .OrderBy(x => x.StartTime)
                                    .ToList())
                {
                    _edgeDragRippled.Add((c, c.StartTime));
                }
            }

            vm.SelectClip(pairedClip);

            // The flag stays set until capture is lost, where it is cleared again.
            vm.IsClipDragInProgress = true;

            // Remembered so that ClearTrimHighlights can reset this clip's flags as well.
            _crossfadeEdgePressedClip = leftClip;

            // Highlight trim edges
            pairedClip.IsStartEdgeTrimming = edge == TrimEdge.Start;
            pairedClip.IsEndEdgeTrimming = edge == TrimEdge.End;

            // Capture keeps moves coming to this element outside its bounds, and its loss is where
            // the drag state gets reset.
            fe.CaptureMouse();
            e.Handled = true;
        }
	    /// <summary>
	    /// Applies the current cursor offset to the active edge drag. Offsets become seconds
	    /// through PixelsPerSecond, so a zero or negative zoom returns at once, which also avoids
	    /// dividing by zero. A move without the left button held changes nothing.
	    /// </summary>
	    private void OnClipTrimMouseMove(object sender, MouseEventArgs e)
        {
            if (DataContext is not TimelineViewModel vm) return;
            if (vm.PixelsPerSecond <= 0) return;

            if (e.LeftButton != MouseButtonState.Pressed) return;

            // Slip mode changes speed rather than source range: each clip keeps the source seconds
            // it covers while its edge moves. Moves less than 1 pixel from the last applied X are
            // ignored.
            if (_edgeDragMode == EdgeDragMode.Slip && _edgeDragEdge != TrimEdge.None && _edgeDragClip != null && _speedDragOriginal.Count > 0)
            {
                var slipCur = e.GetPosition(TimelineRootGrid);
                if (!double.IsNaN(_edgeDragLastPixels) && Math.Abs(slipCur.X - _edgeDragLastPixels) < 1.0)
                {
                    e.Handled = true; return;
                }
                _edgeDragLastPixels = slipCur.X;
                double slipDX = (slipCur.X - _edgeDragStart.X) / vm.PixelsPerSecond;
                var minDur = TimeSpan.FromSeconds(0.05);
                foreach (var (slipClip, origSt, origDur, origSpeed) in _speedDragOriginal)
                {
                    // Example: a 4 s clip at 1.5x covers 6 s of source. Stretching it to 12 s
                    // gives 0.5x, and shrinking it to 2 s gives 3x.
                    double contentSeconds = origDur.TotalSeconds * origSpeed;
                    TimeSpan newDur;
                    TimeSpan? newStart = null;
                    if (_edgeDragEdge == TrimEdge.Start)
                    {
                        TimeSpan origEnd = origSt + origDur;
                        TimeSpan proposedStart = origSt + TimeSpan.FromSeconds(slipDX);
                        // The start stays between zero and 0.05 s before the fixed original end. A
                        // snapped value replaces it only if it also falls in that range; otherwise
                        // the clamped raw value stands.
                        if (proposedStart < TimeSpan.Zero) proposedStart = TimeSpan.Zero;
                        if (proposedStart > origEnd - minDur) proposedStart = origEnd - minDur;
                        TimeSpan snapped = vm.SnapTrimTime(proposedStart, _edgeDragClip, 12.0, null);
                        if (snapped >= TimeSpan.Zero && snapped <= origEnd - minDur)
                            proposedStart = snapped;
                        newDur = origEnd - proposedStart;
                        newStart = proposedStart;
                    }
                    else
                    {
                        TimeSpan proposedDur = origDur + TimeSpan.FromSeconds(slipDX);
                        if (proposedDur < minDur) proposedDur = minDur;
                        // The snap works on the absolute out point and is turned back into a
                        // duration. A snap that would leave less than the minimum length is
                        // dropped.
                        TimeSpan snappedDur = vm.SnapTrimTime(origSt + proposedDur, _edgeDragClip, 12.0, null) - origSt;
                        if (snappedDur >= minDur) proposedDur = snappedDur;
                        newDur = proposedDur;
                    }

                    // Keep the covered source content constant and derive the new speed from it.
                    double newSpeed = newDur.TotalSeconds > 0.0001 ? contentSeconds / newDur.TotalSeconds : origSpeed;
                    // Speed is held between 0.1x and 20x, so past those limits the covered source
                    // changes instead. Example: 6 s of content squeezed into 0.25 s would need
                    // 24x, is held to 20x, and then covers 5 s.
                    newSpeed = Math.Clamp(newSpeed, 0.1, 20.0);
                    slipClip.Speed = newSpeed;
                    if (newStart.HasValue) slipClip.StartTime = newStart.Value;
                    slipClip.SetDurationWithMotionKeyRescale(newDur);
                }
                // The speed guide sits on the dragged clip's moved edge, placed at that edge's
                // time times PixelsPerSecond.
                double guideX = (_edgeDragEdge == TrimEdge.Start ? _edgeDragClip.StartTime.TotalSeconds : _edgeDragClip.EndTime.TotalSeconds) * vm.PixelsPerSecond;
                UpdateSpeedGuide(_edgeDragClip.Speed, _edgeDragClip.Duration, guideX);
                vm.NotifyClipDragPreviewRefresh();
                e.Handled = true;
                return;
            }

            // Trim mode moves one edge and keeps the other fixed. Moves under 0.25 pixel from the
            // last applied X are skipped.
            if (_edgeDragMode == EdgeDragMode.Trim && _edgeDragEdge != TrimEdge.None && _edgeDragClip != null)
            {
                var cur = e.GetPosition(TimelineRootGrid);
                if (!double.IsNaN(_edgeDragLastPixels) && Math.Abs(cur.X - _edgeDragLastPixels) < 0.25)
                {
                    e.Handled = true; return;
                }

                _edgeDragLastPixels = cur.X;
                double deltaPixels = cur.X - _edgeDragStart.X;
                double deltaSeconds = deltaPixels / vm.PixelsPerSecond;

                var minDur = TimeSpan.FromSeconds(0.05);
                // Images, graphics and adjustment clips have no source content to run out of, so
                // only zero and the minimum length limit the dragged clip.
                bool isStillClip = _edgeDragClip.MediaItem?.Type == MediaType.Image
                                   || _edgeDragClip.IsGraphic
                                   || _edgeDragClip.IsAdjustmentClip;
                var snapTargets = _trimSnapExcludedClips.Count > 0 ? _trimSnapExcludedClips : null;
                if (_edgeDragEdge == TrimEdge.Start)
                {
                    // The original end stays fixed during a start trim, and the start may come no
                    // closer to it than 0.05 s.
                    TimeSpan leftUpperBound = _edgeDragOriginalStart + _edgeDragOriginalDuration;
                    TimeSpan rawEdge = _edgeDragOriginalStart + TimeSpan.FromSeconds(deltaSeconds);
                    if (rawEdge < TimeSpan.Zero) rawEdge = TimeSpan.Zero;
                    double speedL = _edgeDragClip.Speed > 0 ? _edgeDragClip.Speed : 1.0;
                    // The start can move earlier only as far as source content exists before
                    // SourceStartTime, converted by speed. Example: a source start of 4 s at 2x
                    // allows 2 s earlier. A reversed clip's head plays its source window's end, so
                    // the room is what lies after that end. Still clips can go back to zero.
                    TimeSpan lowerBoundL = isStillClip
                        ? TimeSpan.Zero
                        : _edgeDragOriginalStart - TimeSpan.FromSeconds((!_edgeDragClip.IsReversed ? _edgeDragOriginalSourceStartTime.TotalSeconds
                            : _edgeDragClip.MediaItem.Duration > TimeSpan.Zero ? Math.Max(0, (_edgeDragClip.MediaItem.Duration - _edgeDragOriginalSourceStartTime).TotalSeconds - _edgeDragOriginalDuration.TotalSeconds * speedL)
                            : _edgeDragOriginalStart.TotalSeconds * speedL) / speedL);
                    // The clamps run in order: zero, then the source limit, then the minimum
                    // length. When the source limit lies past the end limit, the later clamp wins
                    // and the clip keeps 0.05 s.
                    if (rawEdge < lowerBoundL) rawEdge = lowerBoundL;
                    TimeSpan maxEdge = leftUpperBound - minDur;
                    if (rawEdge > maxEdge) rawEdge = maxEdge;

                    // The snapped time is clamped again in the same order, since a snap may land
                    // outside the allowed range.
                    TimeSpan snapped = vm.SnapTrimTime(rawEdge, _edgeDragClip, 16.0, snapTargets);
                    if (snapped < TimeSpan.Zero) snapped = TimeSpan.Zero;
                    if (snapped < lowerBoundL) snapped = lowerBoundL;
                    if (snapped > maxEdge) snapped = maxEdge;

                    // Only this applied delta passes to the group; each member then re-clamps with
                    // its own zero and minimum-length limits. Example: a start dragged from 10 s
                    // to 11.5 s gives +1.5 s to every peer.
                    TimeSpan deltaApplied = snapped - _edgeDragOriginalStart;

                    foreach (var (groupClip, origSt, origDur, origSrc) in _edgeDragAffected)
                    {
                        bool isStill = groupClip.MediaItem?.Type == MediaType.Image || groupClip.IsGraphic;
                        double gSpeed = groupClip.Speed > 0 ? groupClip.Speed : 1.0;
                        // Each peer keeps its own end fixed, so its start moves by the delta and
                        // its duration changes by the opposite amount.
                        TimeSpan newSt = origSt + deltaApplied;
                        if (newSt < TimeSpan.Zero) newSt = TimeSpan.Zero;
                        TimeSpan origEnd = origSt + origDur;
                        if (newSt > origEnd - minDur) newSt = origEnd - minDur;
                        groupClip.StartTime = newSt;
                        groupClip.SetDurationWithMotionKeyRescale(origEnd - newSt);
                        // The source start advances by the timeline shift times speed. Example: +1
                        // s at 2x means +2 s of source. A reversed clip keeps it: its head is the
                        // window's end.
                        groupClip.SourceStartTime = isStill
                            ? TimeSpan.Zero
                            : groupClip.IsReversed ? origSrc
                            : origSrc + TimeSpan.FromSeconds((newSt - origSt).TotalSeconds * gSpeed);
                    }

                    // Ripple: keep the group at its original position and shift downstream clips instead.
                    if (_edgeDragRippled.Count > 0)
                    {
                        // With ripple, the starts are put back but the changed durations stay, so
                        // the clips' ends move instead and downstream clips shift by the opposite
                        // delta. Example: trimming 1 s off the head of a clip at 10 s leaves it at
                        // 10 s and 1 s shorter, and a clip at 20 s moves to 19 s. No start goes
                        // below zero.
                        foreach (var (groupClip, origSt, _, _) in _edgeDragAffected)
                            groupClip.StartTime = origSt;
                        foreach (var (downstreamClip, origStart) in _edgeDragRippled)
                        {
                            TimeSpan newStart = origStart - deltaApplied;
                            downstreamClip.StartTime = newStart < TimeSpan.Zero ? TimeSpan.Zero : newStart;
                        }
                    }
                }
                else if (_edgeDragEdge == TrimEdge.End)
                {
                    // End trims keep the start where it was and change only the duration.
                    double speedO = _edgeDragClip.Speed > 0 ? _edgeDragClip.Speed : 1.0;
                    TimeSpan newDur = _edgeDragOriginalDuration + TimeSpan.FromSeconds(deltaSeconds);
                    if (newDur < minDur) newDur = minDur;

                    if (!isStillClip && _edgeDragClip.MediaItem.Duration > TimeSpan.Zero)
                    {
                        // The end can't run past the remaining source. Example: 10 s of media,
                        // source start 4 s, speed 2x gives at most 3 s. The minimum is 0.05 s. A
                        // reversed clip's tail plays the window's start, so it can grow only until
                        // the source start reaches zero: 3 s at 2x from 4 s gives at most 5 s.
                        double remainingSecs = _edgeDragClip.IsReversed ? _edgeDragOriginalDuration.TotalSeconds + _edgeDragOriginalSourceStartTime.TotalSeconds / speedO : (_edgeDragClip.MediaItem.Duration - _edgeDragOriginalSourceStartTime).TotalSeconds / speedO;
                        // The bound never falls below 0.05 s, so it cannot undercut the minimum
                        // length.
                        TimeSpan sourceBound = TimeSpan.FromSeconds(Math.Max(0.05, remainingSecs));
                        if (newDur > sourceBound)
                            newDur = sourceBound;
                    }

                    TimeSpan rawOutPoint = _edgeDragOriginalStart + newDur;
                    // The snap runs on the clamped out point. Its result is clamped to the minimum
                    // and to the source bound again, because a snap can overshoot either.
                    TimeSpan candidateDur = vm.SnapTrimTime(rawOutPoint, _edgeDragClip, 16.0, snapTargets) - _edgeDragOriginalStart;
                    if (candidateDur < minDur)
                        candidateDur = minDur;

                    if (!isStillClip && _edgeDragClip.MediaItem.Duration > TimeSpan.Zero)
                    {
                        TimeSpan sourceBound = TimeSpan.FromSeconds(Math.Max(0.05, _edgeDragClip.IsReversed ? _edgeDragOriginalDuration.TotalSeconds + _edgeDragOriginalSourceStartTime.TotalSeconds / speedO : (_edgeDragClip.MediaItem.Duration - _edgeDragOriginalSourceStartTime).TotalSeconds / speedO));
                        if (candidateDur > sourceBound)
                            candidateDur = sourceBound;
                    }

                    // The applied change, not the raw drag, goes to every peer and downstream
                    // clip. Example: dragging 2 s past a source bound that leaves 1 s of room
                    // gives +1 s.
                    TimeSpan deltaApplied = candidateDur - _edgeDragOriginalDuration;
                    foreach (var (groupClip, _, origDur, origSrc) in _edgeDragAffected)
                    {
                        bool isStill = groupClip.MediaItem?.Type == MediaType.Image || groupClip.IsGraphic;
                        double gSpeed = groupClip.Speed > 0 ? groupClip.Speed : 1.0;
                        TimeSpan groupNewDur = origDur + deltaApplied;
                        if (groupNewDur < minDur) groupNewDur = minDur;
                        // Each peer is bounded by its own media length, source start and speed, so
                        // a peer may stop short of the dragged clip's change.
                        if (!isStill && groupClip.MediaItem?.Duration > TimeSpan.Zero)
                        {
                            TimeSpan bound = TimeSpan.FromSeconds(Math.Max(0.05, groupClip.IsReversed ? origDur.TotalSeconds + origSrc.TotalSeconds / gSpeed : (groupClip.MediaItem.Duration - origSrc).TotalSeconds / gSpeed));
                            if (groupNewDur > bound) groupNewDur = bound;
                        }
                        // Example for the reversed case below: cutting 1 s at 2x moves the source
                        // start 2 s later, and extending by 1 s moves it 2 s earlier.
                        groupClip.SetDurationWithMotionKeyRescale(groupNewDur);
                        // A reversed clip's source start moves on by the cut times speed (back by an extension).
                        if (groupClip.IsReversed && !isStill) groupClip.SourceStartTime = origSrc + TimeSpan.FromSeconds((origDur - groupNewDur).TotalSeconds * gSpeed);
                    }

                    // Downstream clips follow the moved end by the same applied delta, held at
                    // zero.
                    if (_edgeDragRippled.Count > 0)
                    {
                        foreach (var (downstreamClip, origStart) in _edgeDragRippled)
                        {
                            TimeSpan newStart = origStart + deltaApplied;
                            downstreamClip.StartTime = newStart < TimeSpan.Zero ? TimeSpan.Zero : newStart;
                        }
                    }

                    // Pre-extend timeline during drag when the out point exceeds current duration.
                    // Throttle: only update when at least 120ms have passed since the last update.
                    {
                        // TickCount64 counts milliseconds. The check uses the unsnapped out point,
                        // so dragging past the timeline's end refreshes its length at most about
                        // eight times a second.
                        long now = Environment.TickCount64;
                        if (rawOutPoint > vm.TimelineDuration && now - _lastEndTrimExtendTick > 120)
                        {
                            _lastEndTrimExtendTick = now;
                            vm.UpdateTimelineDuration();
                        }
                    }
                }

                // Register trimmed clips in the thumbnail 'dirty' cache
                if (_edgeDragEdge == TrimEdge.End)
                {
                    // Only end trims record clips here, and only clips for which
                    // CanGenerateStartThumbnail is true.
                    foreach (var (groupClip, _, _, _) in _edgeDragAffected)
                        if (groupClip.CanGenerateStartThumbnail)
                            _endTrimmedClips.Add(groupClip);
                }

                // The trim guide marks the dragged clip's edge after clamping and snapping, not
                // the raw cursor position.
                double edgeSeconds = _edgeDragEdge == TrimEdge.Start ? _edgeDragClip.StartTime.TotalSeconds : _edgeDragClip.EndTime.TotalSeconds;
                double edgeXTrim = edgeSeconds * vm.PixelsPerSecond;
                UpdateTrimGuide(TimeSpan.FromSeconds(edgeSeconds), edgeXTrim);
                vm.NotifyClipDragPreviewRefresh();
                e.Handled = true;
            }

        }
	    /// <summary>
	    /// Resets the trimming flags on every clip that any drag list names, and on the pressed
	    /// neighbour. The later loop over all tracks also reaches clips missing from those lists,
	    /// so no highlight remains after the drag.
	    /// </summary>
	    private void ClearTrimHighlights()
        {
            EndCrossfadeEdgePins();
            if (_edgeDragClip != null)
            {
                _edgeDragClip.IsStartEdgeTrimming = false;
                _edgeDragClip.IsEndEdgeTrimming = false;
            }
            // Clear group members that were highlighted
            foreach (var (groupClip, _, _, _) in _edgeDragAffected)
            {
                groupClip.IsStartEdgeTrimming = false;
                groupClip.IsEndEdgeTrimming = false;
            }
            foreach (var (moveClip, _, _, _) in _speedDragOriginal)
            {
                moveClip.IsStartEdgeTrimming = false;
                moveClip.IsEndEdgeTrimming = false;
            }
            if (_crossfadeEdgePressedClip != null)
            {
                _crossfadeEdgePressedClip.IsStartEdgeTrimming = false;
                _crossfadeEdgePressedClip.IsEndEdgeTrimming = false;
            }

            // Defensive sweep anywhere to capture broken highlights
            if (DataContext is TimelineViewModel vm)
            {
                foreach (var layer in vm.Tracks)
                    foreach (var c in layer.Clips)
                    {
                        if (c.IsStartEdgeTrimming) c.IsStartEdgeTrimming = false;
                        if (c.IsEndEdgeTrimming) c.IsEndEdgeTrimming = false;
                    }
            }
        }
	    /// <summary>
	    /// Runs when capture ends for any reason, so cleanup happens on release and on interruption
	    /// alike. A drag still active (capture taken away before the release) is committed as the
	    /// release would, so the edit it leaves in place is recorded for undo.
	    /// </summary>
	    private void OnClipTrimLostMouseCapture(object sender, MouseEventArgs e)
        {
            // The mouse-up handler gets a synthetic left-button release from the primary mouse,
            // stamped with the current tick count.
            if (_edgeDragMode != EdgeDragMode.None)
                OnClipTrimMouseUp(sender, new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = MouseLeftButtonUpEvent });
            ClearTrimHighlights();
            HideDragStartGuide();
            Mouse.OverrideCursor = null;

            // NaN makes the threshold checks in the move handler skip their distance test until a
            // new start position is stored.
            _edgeDragLastPixels = double.NaN;

            // This runs only if a mode is still set after the mouse-up call. The shared fields are
            // reset first, then the view model's drag flag, active clip, timeline length, a forced
            // preview refresh and a modification notice follow in that order.
            if (DataContext is TimelineViewModel vm && _edgeDragMode != EdgeDragMode.None)
            {
                // Reset hysteresis so the next drag starts fresh
                vm.ResetSnapHysteresis();

                // Clean up
                _crossfadeEdgePressedClip = null;
                _edgeDragAffected.Clear();
                _speedDragOriginal.Clear();
                _edgeDragRippled.Clear();
                _edgeDragMode = EdgeDragMode.None;
                _edgeDragEdge = TrimEdge.None;
                _edgeDragClip = null;
                vm.IsClipDragInProgress = false;
                vm.SetActiveEditClip(null);
                vm.UpdateTimelineDuration();
                vm.NotifyClipDragPreviewRefresh(force: true);
                vm.NotifyClipModified();
            }
        }
    }
}
