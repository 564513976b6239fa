/*
 * Handles mouse gestures on a timeline clip's edges and handles: it finishes stretch and trim
 * drags, drags fade-in and fade-out lengths, and drags clip volume and opacity. The fade and
 * volume gestures share one pattern. Mouse-down stores the original values and a clip snapshot in
 * instance fields and captures the mouse. Mouse-move writes live values and asks the view model
 * for a preview refresh. Mouse-up or lost capture compares against the stored originals, records
 * undo actions, and clears the fields before capture is released. Trim ends can also build ripple
 * operations that either run at once inside the same undo step or are handed to the view model as
 * pending.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using WelvoVan.Models;
using WelvoVan.ViewModels;
using WelvoVan.Services;
using Microsoft.Win32;

namespace WelvoVan.Views;

/// <summary>
/// Interaction logic for TimelineView.xaml
/// </summary>
public partial class TimelineView : UserControl
{
    /// <summary>
    /// Finishes a stretch or trim edge drag. It compares each affected clip with the values saved
    /// when the drag began, turns every change into undo actions recorded as one compound step, and
    /// resets the edge-drag fields. The cleanup before the view-model check runs even when no view
    /// model is bound, so the cursor override and guides are cleared either way.
    /// </summary>
    private void OnClipTrimMouseUp(object sender, MouseButtonEventArgs e)
    {
        ClearTrimHighlights();
        HideDragStartGuide();
        Mouse.OverrideCursor = null;
        _dragToleranceOffset = double.NaN;

        if (DataContext is not TimelineViewModel vm)
        {
            return;
        }

        vm.IsClipDragInProgress = false;
        vm.ResetSnapHysteresis();
        _resizeGhostState = null;
        vm.SetActiveEditClip(null);

        // Stretch drag: each entry in _stretchClips holds a clip with its start, duration and
        // speed from before the drag.
        if (_edgeMode == EdgeDragMode.Stretch && _dragClip is not null)
        {
            var anySpeedChanged = false;
            var speedActions = new List<IUndoableAction>();
            foreach (var (clip, origStart, origDur, origSpeed) in _stretchClips)
            {
                // Speed is compared with a 0.001 tolerance and duration exactly; a clip that
                // passes neither test adds no actions.
                if (Math.Abs(clip.Speed - origSpeed) > 0.001 || clip.Duration != origDur)
                {
                    anySpeedChanged = true;
                    vm.RefreshFilmstrip(clip);
                    // Each changed clip adds two actions: the speed change with its old and new
                    // start, duration and reversal flag, and a full-state action from the snapshot
                    // in _edgeDragBefore to a fresh capture.
                    speedActions.Add(new ModifyClipSpeedAction(clip, vm,
                        origSpeed, clip.IsReversed,
                        origDur, clip.Speed, clip.IsReversed, clip.Duration,
                        oldStartTime: origStart, newStartTime: clip.StartTime));
                    speedActions.Add(new ModifyClipFullStateAction(clip, _edgeDragBefore[clip], ClipSnapshot.Capture(clip), vm.NotifyClipModified));
                }
            }
            _stretchClips.Clear();
            _edgeMode = EdgeDragMode.None;
            _selectedEdge = TrimEdge.None;
            _dragClip = null;
            if (anySpeedChanged)
            {
                // speedActions[0] exists here because anySpeedChanged is set only where actions
                // are added, and its description names the whole compound step.
                vm.RecordCompound(speedActions, speedActions[0].Description);
                vm.UpdateTimelineDuration();
                vm.NotifyClipDragPreviewRefresh(force: true);
                vm.NotifyClipModified();
            }
            else
            {
                // Nothing changed, so only overlap state is recomputed and no undo step is
                // recorded.
                vm.UpdateOverlaps();
            }

            // Release mouse capture on the sender element (or the captured edge element).
            if (sender is FrameworkElement capturedStretch)
            {
                capturedStretch.ReleaseMouseCapture();
            }
            else if (_trimCaptureTarget is not null)
            {
                _trimCaptureTarget.ReleaseMouseCapture();
                _trimCaptureTarget = null;
            }
            e.Handled = true;
            return;
        }

        // Trim drag: it needs a chosen edge and the dragged clip, and _trimClips holds each
        // trimmed clip with its start, duration and source start from before the drag.
        if (_edgeMode == EdgeDragMode.Trim && _selectedEdge != TrimEdge.None && _dragClip is not null)
        {
            var rippleOriginals = new List<(TimelineClip Clip, TimeSpan OriginalStart, TimeSpan NewStart)>();
            // Each entry pairs a clip with its start from before the drag. Only clips whose start
            // now differs are kept, with original and new start, for the ripple undo.
            if (_leadingCloseStartTimes.Count > 0)
            {
                foreach (var (Clip, OriginalStart) in _leadingCloseStartTimes)
                {
                    if (Clip.StartTime != OriginalStart)
                    {
                        rippleOriginals.Add((Clip, OriginalStart, Clip.StartTime));
                    }
                }
            }

            // Moved neighbours alone already count as a change, even when no trimmed clip differs.
            var hasChange = rippleOriginals.Count > 0;
            // Every trimmed clip, its rescaled keys and any ripple go into one undo step.
            var trimActions = new List<IUndoableAction>();
            foreach (var (clip, origStart, origDur, origSrc) in _trimClips)
            {
                // A clip counts as trimmed when its start, duration or source start changed.
                if (clip.StartTime != origStart || clip.Duration != origDur || clip.SourceStartTime != origSrc)
                {
                    hasChange = true;
                    vm.RefreshFilmstrip(clip);

                    // When neighbours already moved during the drag, their moves travel with the
                    // dragged clip's action so one undo restores them together; other trimmed
                    // clips get a plain trim action.
                    if (rippleOriginals.Count > 0 && ReferenceEquals(clip, _dragClip))
                    {
                        trimActions.Add(new TrimClipWithRippleAction(
                            vm, clip, origStart, clip.StartTime, origDur, clip.Duration, origSrc, clip.SourceStartTime,
                            rippleOriginals));
                    }
                    else
                    {
                        trimActions.Add(new TrimClipAction(
                            vm, clip, origStart, clip.StartTime, origDur, clip.Duration, origSrc, clip.SourceStartTime));
                    }
                    trimActions.Add(new ModifyClipFullStateAction(clip, _edgeDragBefore[clip], ClipSnapshot.Capture(clip), vm.NotifyClipModified));
                }
            }

            if (hasChange)
            {
                // A ripple session is built only when no neighbour moved during the drag; moves
                // already made are covered by rippleOriginals above.
                if (rippleOriginals.Count == 0)
                {
                    var session = new TimelineViewModel.PendingRippleSession
                    {
                        Description = Lang._TimelineView.Get("RippleTrim")
                    };

                    foreach (var (clip, origStart, origDur, _) in _trimClips)
                    {
                        // Clips whose track index lies outside vm.Tracks are skipped rather than
                        // indexed.
                        if (clip.TrackIndex < 0 || clip.TrackIndex >= vm.Tracks.Count)
                        {
                            continue;
                        }

                        var track = vm.Tracks[clip.TrackIndex];

                        // An unchanged left trim keeps StartTime equal to origStart and matches
                        // neither branch; a right trim also needs a changed duration.
                        if (_selectedEdge == TrimEdge.Left && clip.StartTime > origStart)
                        {
                            // Head trimmed inward: close the gap back to the preceding clip.
                            var anchor = track.Clips
                                .Where(c => c.Id != clip.Id && c.StartTime < origStart)
                                .OrderByDescending(c => c.EndTime)
                                .FirstOrDefault();

                            // The anchor is the other clip that started before the original head
                            // and has the latest end. The clips to move are every clip from the
                            // new head onward, including the trimmed clip itself, since its own
                            // StartTime passes the >= test.
                            var clipsToMove = track.Clips
                                .Where(c => c.StartTime >= clip.StartTime)
                                .OrderBy(c => c.StartTime)
                                .ToList();

                            if (clipsToMove.Count > 0)
                            {
                                var hasCrossfade = false;
                                var crossfadeDuration = TimeSpan.Zero;
                                string? xfadeTransition = null;
                                string? xfadeEasing = null;

                                // If the anchor ended past the original head, the two overlapped
                                // and that overlap is kept as a crossfade. Example: the anchor
                                // ends at 10 s and the head was at 9 s, so the crossfade lasts 1
                                // s. The clip's own head transition and easing win, and the
                                // anchor's tail values are the fallback.
                                if (anchor is not null && anchor.EndTime > origStart)
                                {
                                    hasCrossfade = true;
                                    crossfadeDuration = anchor.EndTime - origStart;
                                    xfadeTransition = !string.IsNullOrEmpty(clip.HeadCrossfadeTransition)
                                        ? clip.HeadCrossfadeTransition
                                        : anchor.TailCrossfadeTransition;
                                    xfadeEasing = !string.IsNullOrEmpty(clip.HeadCrossfadeEasing)
                                        ? clip.HeadCrossfadeEasing
                                        : anchor.TailCrossfadeEasing;
                                }

                                // With no anchor the target time is zero.
                                session.Operations.Add(new TimelineViewModel.PendingRippleOperation
                                {
                                    Kind = TimelineViewModel.RippleOperationKind.CloseGapToAnchor,
                                    TrackIndex = clip.TrackIndex,
                                    AnchorClip = anchor,
                                    AnchorClipId = anchor?.Id,
                                    TargetTime = anchor?.EndTime ?? TimeSpan.Zero,
                                    ClipsToMove = clipsToMove,
                                    HasCrossfade = hasCrossfade,
                                    CrossfadeDuration = crossfadeDuration,
                                    CrossfadeTransition = xfadeTransition,
                                    CrossfadeEasing = xfadeEasing
                                });
                            }
                        }
                        else if (_selectedEdge == TrimEdge.Right && clip.Duration != origDur)
                        {
                            var newEndTime = clip.EndTime;

                            // Following clips are those starting after this clip, plus any other
                            // clip sharing its start, in start order; the first is the one the
                            // original tail is checked against.
                            var followingClips = track.Clips
                                .Where(c =>
                                    c.StartTime > clip.StartTime ||
                                    (c.StartTime == clip.StartTime && c.Id != clip.Id))
                                .OrderBy(c => c.StartTime)
                                .ToList();

                            if (followingClips.Count > 0)
                            {
                                var hasCrossfade = false;
                                var crossfadeDuration = TimeSpan.Zero;
                                string? xfadeTransition = null;
                                string? xfadeEasing = null;

                                // Overlap is judged against the pre-trim end. Example: a clip at 0
                                // s lasting 10 s ends at 10 s and the next clip starts at 8 s, so
                                // the crossfade is 2 s. After trimming to 6 s, the target time
                                // becomes 6 − 2 = 4 s.
                                var originalEnd = origStart + origDur;
                                if (originalEnd > followingClips[0].StartTime)
                                {
                                    // The original tail overlapped the next clip: keep that crossfade.
                                    hasCrossfade = true;
                                    crossfadeDuration = originalEnd - followingClips[0].StartTime;
                                    xfadeTransition = !string.IsNullOrEmpty(clip.TailCrossfadeTransition)
                                        ? clip.TailCrossfadeTransition
                                        : followingClips[0].HeadCrossfadeTransition;
                                    xfadeEasing = !string.IsNullOrEmpty(clip.TailCrossfadeEasing)
                                        ? clip.TailCrossfadeEasing
                                        : followingClips[0].HeadCrossfadeEasing;
                                    newEndTime = clip.EndTime - crossfadeDuration;
                                }

                                // Growing the clip gives ExtendEnd and shrinking gives TrimEnd;
                                // equal durations never reach this branch.
                                session.Operations.Add(new TimelineViewModel.PendingRippleOperation
                                {
                                    Kind = clip.Duration > origDur
                                        ? TimelineViewModel.RippleOperationKind.ExtendEnd
                                        : TimelineViewModel.RippleOperationKind.TrimEnd,
                                    TrackIndex = clip.TrackIndex,
                                    AnchorClip = clip,
                                    AnchorClipId = clip.Id,
                                    TargetTime = newEndTime,
                                    ClipsToMove = followingClips,
                                    HasCrossfade = hasCrossfade,
                                    CrossfadeDuration = crossfadeDuration,
                                    CrossfadeTransition = xfadeTransition,
                                    CrossfadeEasing = xfadeEasing
                                });
                            }
                        }
                    }

                    if (session.Operations.Count > 0)
                    {
                        // With ripple delete active, the session runs now and its actions join
                        // trimActions, so trim and ripple undo together. Otherwise it is only
                        // registered as pending and adds nothing to this undo step.
                        if (vm.RippleDeleteActive)
                        {
                            vm.ExecuteRippleSession(session, false, out var rippleActions);
                            trimActions.AddRange(rippleActions);
                        }
                        else
                        {
                            vm.RegisterPendingRipple(session);
                        }
                    }
                }

                // The trim compound uses a fixed description, while the stretch branch takes the
                // first action's description.
                vm.RecordCompound(trimActions, "Trim Clips");
                vm.UpdateTimelineDuration();
                vm.NotifyClipDragPreviewRefresh(force: true);
                vm.NotifyClipModified();
            }
            else
            {
                vm.UpdateOverlaps();
            }

            // Cleanup runs whether or not anything changed, so the next edge drag starts with
            // empty lists.
            FlushTrimThumbnails();
            _trimClips.Clear();
            _leadingCloseStartTimes.Clear();
            _edgeMode = EdgeDragMode.None;
            _selectedEdge = TrimEdge.None;
            _dragClip = null;

            // Release mouse capture on the sender element (or the captured trim element).
            if (sender is FrameworkElement capturedElem)
            {
                capturedElem.ReleaseMouseCapture();
            }
            else if (_trimCaptureTarget is not null)
            {
                _trimCaptureTarget.ReleaseMouseCapture();
                _trimCaptureTarget = null;
            }
            e.Handled = true;
        }
    }

    /// <summary>
    /// Resolves the set of clips that a fade handle drag should affect:
    /// only the dragged clip (fades are local, per-clip adjustments).
    /// </summary>
    private List<TimelineClip> ResolveFadeTargets(TimelineViewModel vm, TimelineClip clip, FadeEdge edge)
    {
        // BeginFadeDrag, ApplyFadeToTargets and CommitFadeDrag all loop over the list returned
        // here, so each of them handles any number of targets.
        return new List<TimelineClip> { clip };
    }

    /// <summary>
    /// Starts fade bookkeeping. It clears the per-target collections, then stores for each target a
    /// full snapshot for undo and the dragged edge's current length, which CommitFadeDrag uses for
    /// its unchanged check. The clip is selected only when one target or none is involved.
    /// </summary>
    private void BeginFadeDrag(TimelineViewModel vm, TimelineClip clip, FadeEdge edge)
    {
        _fadeAffectedClips.Clear();
        _fadeAffectedSnapshots.Clear();
        _fadeAffectedOriginalDurations.Clear();

        foreach (var target in ResolveFadeTargets(vm, clip, edge))
        {
            _fadeAffectedClips.Add(target);
            _fadeAffectedSnapshots[target] = ClipSnapshot.Capture(target);
            _fadeAffectedOriginalDurations[target] = edge == FadeEdge.In
                ? target.FadeInDuration
                : target.FadeOutDuration;
        }

        if (_fadeAffectedClips.Count <= 1)
        {
            vm.SelectClip(clip);
        }
    }

    /// <summary>
    /// Sets the dragged edge's fade on every target from the total length the pointer implies. The
    /// length is capped at the clip's duration minus its opposite-edge fade, and the cap is floored
    /// at zero.
    /// </summary>
    private void ApplyFadeToTargets(TimelineViewModel vm, FadeEdge edge, TimeSpan draggedTotal)
    {
        foreach (var fadeClip in _fadeAffectedClips)
        {
            var otherDuration = edge == FadeEdge.In ? fadeClip.FadeOutDuration : fadeClip.FadeInDuration;
            // Cap at the clip's full duration minus its opposite-edge fade.
            var maxEdgeFade = fadeClip.Duration - otherDuration;
            if (maxEdgeFade < TimeSpan.Zero)
            {
                maxEdgeFade = TimeSpan.Zero;
            }
            // Lengths of 25 ms or less, including negative ones from dragging past the edge,
            // become 1 ms rather than zero and skip the cap; CommitFadeDrag later zeroes anything
            // up to 30 ms. Example: on a 10 s clip with a 3 s fade-out, a fade-in dragged to 8 s
            // becomes 7 s.
            var newEdge = draggedTotal.TotalSeconds <= 0.025
                ? TimeSpan.FromMilliseconds(1)
                : TimeSpan.FromSeconds(Math.Min(draggedTotal.TotalSeconds, maxEdgeFade.TotalSeconds));

            if (edge == FadeEdge.In)
            {
                fadeClip.FadeInDuration = newEdge;
            }
            else
            {
                fadeClip.FadeOutDuration = newEdge;
            }
        }

        // Only a preview refresh happens here; no undo step exists until the drag is committed.
        vm.NotifyClipDragPreviewRefresh(force: false);
    }

    /// <summary>
    /// Turns a finished fade drag into undo actions. Each clip whose dragged fade differs from its
    /// length at drag start gets one action, running from the snapshot taken in BeginFadeDrag to a
    /// fresh capture.
    /// </summary>
    private void CommitFadeDrag(TimelineViewModel vm, FadeEdge edge, string description)
    {
        var actions = new List<IUndoableAction>();

        foreach (var fadeClip in _fadeAffectedClips)
        {
            // Minimum-duration gesture: a trivial fade is treated as "no fade".
            // Clear it before the after-state snapshot is captured below.
            if (edge == FadeEdge.In && fadeClip.FadeInDuration <= TimeSpan.FromMilliseconds(30))
            {
                fadeClip.FadeInDuration = TimeSpan.Zero;
            }
            if (edge == FadeEdge.Out && fadeClip.FadeOutDuration <= TimeSpan.FromMilliseconds(30))
            {
                fadeClip.FadeOutDuration = TimeSpan.Zero;
            }

            // Clips without bookkeeping from BeginFadeDrag are skipped. Example: a fade-in that
            // starts at zero and is dragged to 20 ms shows 1 ms during the drag, is zeroed above,
            // equals the original and records nothing.
            if (!_fadeAffectedOriginalDurations.TryGetValue(fadeClip, out var originalDuration) ||
                !_fadeAffectedSnapshots.TryGetValue(fadeClip, out var oldState))
            {
                continue;
            }

            var actualNew = edge == FadeEdge.In ? fadeClip.FadeInDuration : fadeClip.FadeOutDuration;
            if (actualNew == originalDuration)
            {
                continue;
            }

            // Descriptions are numbered by position only when several clips are affected.
            actions.Add(new ModifyClipFullStateAction(
                fadeClip,
                oldState,
                ClipSnapshot.Capture(fadeClip),
                onChanged: vm.NotifyClipModified,
                description: _fadeAffectedClips.Count > 1
                    ? $"{description} ({actions.Count + 1})"
                    : description));
        }

        // When nothing changed, the method returns before notifying, so an untouched drag neither
        // records nor refreshes.
        if (actions.Count == 0)
        {
            return;
        }

        // Without an undo service the change stays applied but is not recorded; a single action is
        // recorded directly instead of inside a compound.
        var undoRedoService = vm.UndoRedoService;
        if (undoRedoService != null)
        {
            undoRedoService.Record(actions.Count == 1
                ? actions[0]
                : new CompoundAction(actions, description));
        }
        vm.NotifyClipModified();
    }

    /// <summary>
    /// Resets all fade-drag state. With the mode back at None, the fade move, up and lost-capture
    /// handlers return at their first check.
    /// </summary>
    private void EndFadeDrag()
    {
        _fadeEdgeMode = FadeEdge.None;
        _fadeDragClip = null;
        _fadeDragOldState = null;
        _fadeAffectedClips.Clear();
        _fadeAffectedSnapshots.Clear();
        _fadeAffectedOriginalDurations.Clear();
    }

    /// <summary>
    /// Starts a fade-in drag on the clip bound to the handle. Any slip drag is cancelled first, a
    /// locked clip swallows the click without starting anything, and playback is paused before the
    /// original length, snapshot and start point are stored.
    /// </summary>
    private void OnFadeInHandleMouseDown(object sender, MouseButtonEventArgs e)
    {
        CancelSlipDrag();

        if (sender is not FrameworkElement element)
        {
            return;
        }

        if (element.DataContext is not TimelineClip clip)
        {
            return;
        }

        if (DataContext is not TimelineViewModel vm || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        if (clip.IsLocked)
        {
            e.Handled = true;
            return;
        }

        if (vm.IsPlaying)
        {
            vm.IsPlaying = false;
        }

        vm.SetActiveEditClip(clip);
        _fadeEdgeMode = FadeEdge.In;
        _fadeDragClip = clip;
        // The position is measured on ClipsCanvas, the same element the move handler measures
        // against.
        _fadeDragStart = e.GetPosition(ClipsCanvas);
        _fadeDragOriginalDuration = clip.FadeInDuration;
        _fadeDragOldState = ClipSnapshot.Capture(clip);
        BeginFadeDrag(vm, clip, FadeEdge.In);
        vm.IsClipDragInProgress = true;
        // Capturing the mouse keeps move and up events coming to this handle after the pointer
        // leaves it.
        element.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Turns horizontal travel into time: pixels divided by PixelsPerSecond, added to the length at
    /// drag start. Example: at 100 px/s, a 50 px drag right on a 0.5 s fade-in asks for 1.0 s. A
    /// non-positive scale is rejected before the division.
    /// </summary>
    private void OnFadeInHandleMouseMove(object sender, MouseEventArgs e)
    {
        if (_fadeEdgeMode != FadeEdge.In || _fadeDragClip is null)
        {
            return;
        }

        if (DataContext is not TimelineViewModel vm || vm.PixelsPerSecond <= 0 || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var pos = e.GetPosition(ClipsCanvas);
        var deltaPixels = pos.X - _fadeDragStart.X;
        var deltaSeconds = deltaPixels / vm.PixelsPerSecond;
        var draggedTotal = _fadeDragOriginalDuration + TimeSpan.FromSeconds(deltaSeconds);
        ApplyFadeToTargets(vm, FadeEdge.In, draggedTotal);
        e.Handled = true;
    }

    private void OnFadeInHandleMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_fadeEdgeMode != FadeEdge.In || _fadeDragClip is null)
        {
            return;
        }

        if (DataContext is not TimelineViewModel vm)
        {
            return;
        }

        // Commit and reset happen before capture is released, so the LostMouseCapture raised by
        // the release finds the mode at None and does not commit again.
        vm.IsClipDragInProgress = false;
        vm.SetActiveEditClip(null);
        CommitFadeDrag(vm, FadeEdge.In, Lang._TimelineView.Get("FadeIn"));
        EndFadeDrag();

        if (sender is FrameworkElement element)
        {
            element.ReleaseMouseCapture();
        }
        e.Handled = true;
    }

    /// <summary>
    /// Runs when capture ends while the fade-in drag is still active and commits the length reached
    /// so far; after a normal mouse-up the mode is already None and the method returns at once.
    /// </summary>
    private void OnFadeInHandleLostMouseCapture(object sender, MouseEventArgs e)
    {
        if (_fadeEdgeMode != FadeEdge.In || _fadeDragClip is null)
        {
            return;
        }

        if (DataContext is TimelineViewModel vm)
        {
            CommitFadeDrag(vm, FadeEdge.In, Lang._TimelineView.Get("FadeIn"));
            vm.IsClipDragInProgress = false;
            vm.SetActiveEditClip(null);
        }
        EndFadeDrag();
    }

    /// <summary>
    /// Follows the same steps as the fade-in start, but for the fade-out edge, and stores
    /// FadeOutDuration as the original.
    /// </summary>
    private void OnFadeOutHandleMouseDown(object sender, MouseButtonEventArgs e)
    {
        CancelSlipDrag();

        if (sender is not FrameworkElement element)
        {
            return;
        }

        if (element.DataContext is not TimelineClip clip)
        {
            return;
        }

        if (DataContext is not TimelineViewModel vm || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        if (clip.IsLocked)
        {
            e.Handled = true;
            return;
        }

        if (vm.IsPlaying)
        {
            vm.IsPlaying = false;
        }

        vm.SetActiveEditClip(clip);
        _fadeEdgeMode = FadeEdge.Out;
        _fadeDragClip = clip;
        _fadeDragStart = e.GetPosition(ClipsCanvas);
        _fadeDragOriginalDuration = clip.FadeOutDuration;
        _fadeDragOldState = ClipSnapshot.Capture(clip);
        BeginFadeDrag(vm, clip, FadeEdge.Out);
        vm.IsClipDragInProgress = true;
        element.CaptureMouse();
        e.Handled = true;
    }

    private void OnFadeOutHandleMouseMove(object sender, MouseEventArgs e)
    {
        if (_fadeEdgeMode != FadeEdge.Out || _fadeDragClip is null)
        {
            return;
        }

        if (DataContext is not TimelineViewModel vm || vm.PixelsPerSecond <= 0 || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var pos = e.GetPosition(ClipsCanvas);
        // Travel is reversed because the fade-out sits at the clip's end, so dragging left
        // lengthens it. Example: at 100 px/s, a 50 px drag left on a 1 s fade-out asks for 1.5 s.
        var deltaPixels = _fadeDragStart.X - pos.X;
        var deltaSeconds = deltaPixels / vm.PixelsPerSecond;
        var draggedTotal = _fadeDragOriginalDuration + TimeSpan.FromSeconds(deltaSeconds);
        ApplyFadeToTargets(vm, FadeEdge.Out, draggedTotal);
        e.Handled = true;
    }

    private void OnFadeOutHandleMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_fadeEdgeMode != FadeEdge.Out || _fadeDragClip is null)
        {
            return;
        }

        if (DataContext is not TimelineViewModel vm)
        {
            return;
        }

        // Commit and reset come before the capture release for the same reason as in the fade-in
        // handler.
        vm.IsClipDragInProgress = false;
        vm.SetActiveEditClip(null);
        CommitFadeDrag(vm, FadeEdge.Out, Lang._TimelineView.Get("FadeOut"));
        EndFadeDrag();

        if (sender is FrameworkElement element)
        {
            element.ReleaseMouseCapture();
        }
        e.Handled = true;
    }

    /// <summary>
    /// Commits a fade-out drag cut short by capture loss, mirroring the fade-in handler.
    /// </summary>
    private void OnFadeOutHandleLostMouseCapture(object sender, MouseEventArgs e)
    {
        if (_fadeEdgeMode != FadeEdge.Out || _fadeDragClip is null)
        {
            return;
        }

        if (DataContext is TimelineViewModel vm)
        {
            CommitFadeDrag(vm, FadeEdge.Out, Lang._TimelineView.Get("FadeOut"));
            vm.IsClipDragInProgress = false;
            vm.SetActiveEditClip(null);
        }
        EndFadeDrag();
    }

    /// <summary>
    /// Starts a volume drag on the bound clip, or on a double-click resets its volume to 1.0 as an
    /// undo step of its own. Locked clips and clips without audio swallow the click.
    /// </summary>
    private void OnClipVolumeHandleMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element)
        {
            return;
        }

        if (element.DataContext is not TimelineClip clip)
        {
            return;
        }

        if (DataContext is not TimelineViewModel vm || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        if (clip.IsLocked)
        {
            e.Handled = true;
            return;
        }

        if (!clip.HasAudioPresence)
        {
            // Clips without audio: swallow the input so the handle under the
            // cursor doesn't start a clip drag or selection.
            e.Handled = true;
            return;
        }

        if (vm.IsPlaying)
        {
            vm.IsPlaying = false;
        }

        vm.SetActiveEditClip(clip);

        // Snapshots taken around the reset give the undo step its before and after states; without
        // an undo service the reset still applies but is not recorded.
        if (e.ClickCount == 2)
        {
            var beforeReset = ClipSnapshot.Capture(clip);
            clip.Volume = 1.0;
            var afterReset = ClipSnapshot.Capture(clip);
            vm.UndoRedoService?.Record(new ModifyClipFullStateAction(
                clip,
                beforeReset,
                afterReset,
                onChanged: vm.NotifyClipModified,
                description: Lang._TimelineView.Get("ResetClipVolume")));

            vm.NotifyClipModified();
            e.Handled = true;
            return;
        }

        // The element is kept so that mouse-up can release capture on it directly.
        _volumeDragMode = true;
        _volumeDragClip = clip;
        _volumeDragOldState = ClipSnapshot.Capture(clip);
        _volumeDragOriginalValue = clip.Volume;
        _volumeDragStart = e.GetPosition(ClipsCanvas);
        _volumeHandleElement = element;

        vm.SelectClip(clip);
        vm.IsClipDragInProgress = true;
        element.CaptureMouse();
        e.Handled = true;
    }

    private void OnClipVolumeHandleMouseMove(object sender, MouseEventArgs e)
    {
        if (!_volumeDragMode || _volumeDragClip is null)
        {
            return;
        }

        if (DataContext is not TimelineViewModel vm || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var pos = e.GetPosition(ClipsCanvas);
        // Vertical travel maps onto the track height, and upward movement raises the volume; a
        // track index outside vm.Tracks falls back to TimelineLayer.DefaultHeight.
        var deltaY = pos.Y - _volumeDragStart.Y;
        var trackHeight = (_volumeDragClip.TrackIndex >= 0 && _volumeDragClip.TrackIndex < vm.Tracks.Count)
            ? vm.Tracks[_volumeDragClip.TrackIndex].Height
            : TimelineLayer.DefaultHeight;
        const double clipInset = 5.0;
        var usableHeight = Math.Max(1.0, trackHeight - clipInset);
        // Example: a track 105 px tall gives 100 usable px, so starting at 0.5 and dragging 20 px
        // up (deltaY −20) gives 0.5 + 0.2 = 0.7. The result is clamped to 0–1 and rounded to three
        // decimals, and usableHeight has a floor of 1 so the division never uses zero or a
        // negative height.
        var newValue = Math.Round(Math.Clamp(_volumeDragOriginalValue - (deltaY / usableHeight), 0.0, 1.0), 3);

        // Changes of 0.001 or less are not written, so they trigger no preview refresh.
        if (Math.Abs(_volumeDragClip.Volume - newValue) > 0.001)
        {
            _volumeDragClip.Volume = newValue;
            vm.NotifyClipDragPreviewRefresh(force: false);
        }

        e.Handled = true;
    }

    /// <summary>
    /// Records one undo step from the snapshot taken at mouse-down to a fresh capture. It does so
    /// only when the volume moved more than 0.005 from its starting value, and otherwise returns
    /// without notifying.
    /// </summary>
    private void CommitVolumeDrag(TimelineViewModel vm, string description)
    {
        if (_volumeDragClip is null || _volumeDragOldState is null)
        {
            return;
        }

        if (Math.Abs(_volumeDragClip.Volume - _volumeDragOriginalValue) <= 0.005)
        {
            return;
        }

        var newState = ClipSnapshot.Capture(_volumeDragClip);
        vm.UndoRedoService?.Record(new ModifyClipFullStateAction(
            _volumeDragClip,
            _volumeDragOldState,
            newState,
            onChanged: vm.NotifyClipModified,
            description: description));

        vm.NotifyClipModified();
    }

    /// <summary>
    /// _volumeDragOriginalValue is left as it is; the next mouse-down overwrites it.
    /// </summary>
    private void EndVolumeDrag()
    {
        _volumeDragMode = false;
        _volumeDragClip = null;
        _volumeDragOldState = null;
        _volumeHandleElement = null;
    }

    private void OnClipVolumeHandleMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_volumeDragMode || _volumeDragClip is null)
        {
            return;
        }

        if (DataContext is not TimelineViewModel vm)
        {
            return;
        }

        vm.IsClipDragInProgress = false;
        vm.SetActiveEditClip(null);
        CommitVolumeDrag(vm, Lang._TimelineView.Get("ClipVolume"));

        var volumeHandle = _volumeHandleElement;
        // Ending before release means the lost-capture handler, raised during release, finds the
        // drag already inactive and does not commit a second time.
        EndVolumeDrag();

        // Capture is released only if still held.
        if (volumeHandle is not null && volumeHandle.IsMouseCaptured)
        {
            volumeHandle.ReleaseMouseCapture();
        }
        e.Handled = true;
    }

    /// <summary>
    /// Commits a volume drag cut short by capture loss; after a normal mouse-up, EndVolumeDrag has
    /// already cleared the mode, so the method returns at once.
    /// </summary>
    private void OnClipVolumeHandleLostMouseCapture(object sender, MouseEventArgs e)
    {
        if (!_volumeDragMode)
        {
            return;
        }

        if (DataContext is TimelineViewModel vm)
        {
            CommitVolumeDrag(vm, Lang._TimelineView.Get("ClipVolume"));
            vm.IsClipDragInProgress = false;
            vm.SetActiveEditClip(null);
        }
        EndVolumeDrag();
    }

    /// <summary>
    /// Starts an opacity drag on the bound clip using the volume handle's steps but with no audio
    /// check; a double-click resets opacity to 1.0 as one undo step.
    /// </summary>
    private void OnClipOpacityHandleMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element)
        {
            return;
        }

        if (element.DataContext is not TimelineClip clip)
        {
            return;
        }

        if (DataContext is not TimelineViewModel vm || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        if (clip.IsLocked)
        {
            e.Handled = true;
            return;
        }

        if (vm.IsPlaying)
        {
            vm.IsPlaying = false;
        }

        vm.SetActiveEditClip(clip);

        if (e.ClickCount == 2)
        {
            var beforeReset = ClipSnapshot.Capture(clip);
            clip.Opacity = 1.0;
            var afterReset = ClipSnapshot.Capture(clip);
            vm.UndoRedoService?.Record(new ModifyClipFullStateAction(
                clip,
                beforeReset,
                afterReset,
                onChanged: vm.NotifyClipModified,
                description: Lang._TimelineView.Get("ResetClipOpacity")));

            // Besides the general modification notice, the opacity reset raises an opacity
            // notification for this clip.
            vm.NotifyClipOpacityChanged(clip);
            vm.NotifyClipModified();
            e.Handled = true;
            return;
        }

        // The opacity drag fields mirror the volume ones: a snapshot for undo, the starting value
        // and canvas position, and the element that holds capture.
        _opacityDragMode = true;
        _opacityDragClip = clip;
        _opacityDragOldState = ClipSnapshot.Capture(clip);
        _opacityDragOriginalValue = clip.Opacity;
        _opacityDragStart = e.GetPosition(ClipsCanvas);
        _opacityHandleElement = element;

        vm.SelectClip(clip);
        vm.IsClipDragInProgress = true;
        element.CaptureMouse();
        e.Handled = true;
    }
}
