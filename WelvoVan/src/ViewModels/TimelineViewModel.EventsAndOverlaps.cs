using WelvoVan.Models;
using WelvoVan.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelvoVan.ViewModels;

public partial class TimelineViewModel : ObservableObject
{
    [RelayCommand]
    public void CloseTimeline(TimelineSequence? target)
    {
        // A null target is ignored, and the last remaining timeline can never be closed, so at
        // least one sequence always exists.
        if (target == null || Timelines.Count <= 1) return;

        // The state is saved before the clip check because the active timeline's clips are held in
        // Tracks, not in its own Tracks list. Saving first lets the check below see its current
        // contents.
        SaveActiveTimelineState();

        // Only an empty timeline can be closed here. If any track holds even one clip, the method
        // logs a warning and returns without changing anything.
        var hasClips = Timelines
            .Where(t => ReferenceEquals(t, target))
            .SelectMany(t => t.Tracks)
            .SelectMany(t => t.Clips)
            .Any();
        if (hasClips)
        {
            AppLogger.LogWarning(
                "Cannot close '" + target.Name + "' while it still contains clips. " +
                "Close its tab to delete its contents, then confirm the contents-loss prompt; close has no side effects once the timeline is empty.",
                "Close Timeline");
            return;
        }

        // An index of -1 means the target is not in Timelines, so nothing is removed and nothing
        // is recorded.
        int removedIndex = Timelines.IndexOf(target);
        if (removedIndex < 0) return;

        // This is captured before the removal, because SwitchToTimeline below changes
        // ActiveTimeline and the undo chain needs to know whether the closed timeline was the
        // active one.
        var switchedFrom = ActiveTimeline;

        Timelines.Remove(target);
        NotifyTimelineClosed(target);
        OnPropertyChanged(nameof(Timelines));

        if (ReferenceEquals(ActiveTimeline, target))
        {
            // The next timeline is the one that slides into the removed slot, or the new last one.
            // For example, closing index 2 of 3 leaves 2 timelines, so the clamp picks index 1.
            int nextIndex = Math.Clamp(removedIndex, 0, Timelines.Count - 1);
            SwitchToTimeline(Timelines[nextIndex]);
        }

        var chain = new List<IUndoableAction>
        {
            new RemoveSequenceAction(this, target, removedIndex)
        };
        // The switch is only recorded when the closed timeline was active. It goes first in the
        // chain, ahead of the removal.
        if (ReferenceEquals(switchedFrom, target))
        {
            chain.Insert(0, new SwitchSequenceAction(this, ActiveTimeline!, target));
        }
        RecordCompound(chain, "Close Timeline '" + target.Name + "'");
    }

    public void RenameTimeline(TimelineSequence? target, string newName)
    {
        // A null target or a blank name is ignored, and the stored name is always trimmed.
        if (target == null || string.IsNullOrWhiteSpace(newName)) return;
        string trimmed = newName.Trim();
        string oldName = target.Name;
        // The comparison is ordinal, so a change of case alone still counts as a rename and is
        // recorded for undo.
        if (string.Equals(oldName, trimmed, StringComparison.Ordinal)) return;

        target.Name = trimmed;
        TimelineRenamed?.Invoke(target);
        RecordIfAny(new RenameSequenceAction(this, target, oldName, trimmed));
    }

    public void DuplicateTimeline(TimelineSequence? source)
    {
        if (source == null) return;
        SaveActiveTimelineState();

        // Names are tried in order as "X Copy", "X Copy 2", "X Copy 3" and so on, until one
        // matches no existing timeline, ignoring case.
        int i = 2;
        string name = source.Name + " Copy";
        while (Timelines.Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            name = $"{source.Name} Copy {i++}";
        }

        var duplicate = new TimelineSequence
        {
            Name = name,
            TimelineDuration = source.TimelineDuration,
            PlayheadPosition = source.PlayheadPosition,
            HasLoopRegion = source.HasLoopRegion,
            LoopInPosition = source.LoopInPosition,
            LoopOutPosition = source.LoopOutPosition,
            PixelsPerSecond = source.PixelsPerSecond,
            ZoomLevel = source.ZoomLevel,
        };

        // If the source is the active timeline, its live clips are in Tracks, so those are copied
        // instead of source.Tracks.
        var sourceTracks = ReferenceEquals(ActiveTimeline, source) ? Tracks.ToList() : source.Tracks.ToList();
        foreach (var track in sourceTracks)
        {
            var newTrack = new TimelineLayer
            {
                Name = track.Name,
                TrackIndex = track.TrackIndex,
                Height = track.Height,
                IsMuted = track.IsMuted,
                IsLocked = track.IsLocked,
                IsSolo = track.IsSolo,
                ColorHex = track.ColorHex,
                TrackType = track.TrackType,
            };

            foreach (var clip in track.Clips)
            {
                // Each clip is cloned, so the duplicate owns its own clip objects rather than
                // sharing them with the source.
                var newClip = clip.Clone();
                newTrack.Clips.Add(newClip);
            }

            duplicate.Tracks.Add(newTrack);
        }

        foreach (var marker in source.Markers)
        {
            duplicate.Markers.Add(new TimelineMarker
            {
                Time = marker.Time,
                Name = marker.Name,
            });
        }

        // Add appends, so the index of the new timeline equals the count before the add. This is
        // captured first so undo can remove it from the right place.
        int insertIndex = Timelines.Count;
        // The active timeline is captured before SwitchToTimeline so undo can switch back to it.
        var preDuplicate = ActiveTimeline;

        Timelines.Add(duplicate);
        OnPropertyChanged(nameof(Timelines));
        SwitchToTimeline(duplicate);

        RecordCompound(new List<IUndoableAction>
        {
            new AddSequenceAction(this, duplicate, insertIndex),
            new SwitchSequenceAction(this, duplicate, preDuplicate!)
        }, "Duplicate Timeline '" + source.Name + "'");
    }

    public void ReorderTimeline(int oldIndex, int newIndex)
    {
        // Both indices must be valid for the current list. newIndex is applied after the item has
        // been removed, so it is the item's final position.
        if (oldIndex < 0 || oldIndex >= Timelines.Count) return;
        if (newIndex < 0 || newIndex >= Timelines.Count) return;
        if (oldIndex == newIndex) return;

        var item = Timelines[oldIndex];
        Timelines.RemoveAt(oldIndex);
        Timelines.Insert(newIndex, item);

        RecordIfAny(new ReorderSequenceAction(this, item, oldIndex, newIndex));
    }

    public event Action<TimeSpan>? PlayheadMoved;
    public event Action? SelectionChanged;
    public event Action? TrackSelectionChanged;

    public void NotifyTrackSelectionChanged() => TrackSelectionChanged?.Invoke();

    public event Action? PanelFocusRequested;

    public void NotifyPanelFocusRequested() => PanelFocusRequested?.Invoke();

    public TimelineClip? AnchorClip
    {
        get => anchorClip;
        set => anchorClip = value;
    }

    public event Action? ClipModified;
    public event Action? ClipPreviewRefreshRequested;

    /// <summary>
    /// Raised when a clip's Opacity has changed and the preview should re-render
    /// for that clip.
    /// </summary>
    public event Action<TimelineClip>? ClipOpacityChanged;

    public void NotifyClipOpacityChanged(TimelineClip clip)
    {
        UpdateOverlaps();
        ClipOpacityChanged?.Invoke(clip);
    }

    /// <summary>
    /// Raised when an interactive scrub gesture finishes (thumb drag, wheel frame-step,
    /// or a click/tap seek while stopped) so the host can request one full-res preview clip.
    /// </summary>
    public event Action? ScrubEnded;

    public void RaiseScrubEnded() => ScrubEnded?.Invoke();

    /// <summary>
    /// Raised when the user requests that the timeline fit all content (zoom and pan).
    /// </summary>
    public event Action? FitToContentRequested;

    public void RequestFitToContent() => FitToContentRequested?.Invoke();

    /// <summary>
    /// Raised internally when zoom level changes to keep the playhead anchored visually.
    /// The view subscribes to this to recenter scroll on the playhead after a zoom.
    /// </summary>
    public event Action? RequestCenterOnPlayhead;

    /// <summary>
    /// Multiplies PixelsPerSecond by <paramref name="factor"/>, clamping to the legal
    /// range, and asks the view to recenter the playhead.
    /// </summary>
    public void ZoomAnchoredOnPlayhead(double factor)
    {
        // A zero or negative factor is ignored.
        if (factor <= 0) return;
        double newPps = Math.Clamp(PixelsPerSecond * factor, MinPixelsPerSecond, MaxPixelsPerSecond);
        // When the clamp leaves the zoom unchanged, for example when already at
        // MaxPixelsPerSecond, the method returns without raising property change or recentering.
        if (Math.Abs(newPps - PixelsPerSecond) < 0.0001) return;

        PixelsPerSecond = newPps;
        OnPropertyChanged(nameof(PixelsPerSecond));
        RequestCenterOnPlayhead?.Invoke();
        AppLogger.LogInfo($"[Zoom] ZoomAnchoredOnPlayhead factor={factor:F4} → PixelsPerSecond={PixelsPerSecond:F4}", "Timeline");
    }

    public void NotifyClipModified()
    {
        UpdateOverlaps();
        ClipModified?.Invoke();
    }

    /// <summary>
    /// Drag-path variant of <see cref="NotifyClipModified"/>. Updates overlaps
    /// (cheap) and re-renders the preview only when <paramref name="affectsPlayhead"/>
    /// reports that the in-progress edit visibly affects the currently-displayed frame.
    /// Refreshes are bounded to ≤ ~28 Hz so a fast mouse drag doesn't queue one
    /// rebuild per WM_MOUSEMOVE.
    /// </summary>
    public void NotifyClipDragMoved(bool affectsPlayhead = false, bool force = false)
    {
        UpdateOverlaps();
        if (!affectsPlayhead) return;
        long now = Environment.TickCount64;
        // 35 ms between refreshes gives about 28.6 Hz. The timestamp is shared with
        // NotifyClipDragPreviewRefresh, so the two methods throttle each other.
        if (!force && (now - lastDragPreviewRefreshMs) < 35) return;
        lastDragPreviewRefreshMs = now;
        ClipPreviewRefreshRequested?.Invoke();
    }

    /// <summary>
    /// Drag-path destructive preview. Re-renders only when the playhead's
    /// frame is inside the edit clip's [StartTime, EndTime) span or inside the
    /// style preview's loop window, and only after the ~28 Hz throttle.
    /// </summary>
    public void NotifyClipDragPreviewRefresh(bool force = false)
    {
        UpdateOverlaps();
        long now = Environment.TickCount64;
        // The timestamp is advanced before the visibility check, so a throttle slot is used up
        // even when nothing ends up being refreshed.
        if (!force && (now - lastDragPreviewRefreshMs) < 35) return;
        lastDragPreviewRefreshMs = now;
        if (ActiveEditClip is not { } c) return;
        bool unionVisible = PlayheadPosition >= c.StartTime && PlayheadPosition < c.EndTime;
        // Both windows are half-open, so a playhead exactly at an end time does not trigger a
        // refresh.
        bool msaaVisible = PlayheadPosition >= MsaaPreviewStart && PlayheadPosition < MsaaPreviewEnd;
        if (unionVisible || msaaVisible)
            ClipPreviewRefreshRequested?.Invoke();
    }

    public TimelineLayer? DropDraggedClipsToNewTrack(IReadOnlyList<(TimelineClip Clip, TimeSpan OriginalStart, int OriginalTrackIndex)> dragged, TimelineClip primaryClip)
    {
        if (dragged == null || dragged.Count == 0 || primaryClip == null) return null;

        var newTrack = CreateTrack();
        // The new track is appended after all existing tracks.
        InsertTrack(newTrack, Tracks.Count, false);

        int newIdx = newTrack.TrackIndex;
        // Every dragged clip is shifted by the primary clip's track offset. For example, if the
        // primary came from track 1 and the new track is 4, then delta is 3: a clip from track 0
        // goes to 3, and a clip from track 2 would go to 5 but is clamped to 4. If primaryClip is
        // not in the list, the default tuple gives an original index of 0.
        int primaryOriginal = dragged.FirstOrDefault(e => ReferenceEquals(e.Clip, primaryClip)).OriginalTrackIndex;
        int delta = newIdx - primaryOriginal;

        foreach (var entry in dragged)
        {
            var clip = entry.Clip;
            int targetIdx = Math.Clamp(entry.OriginalTrackIndex + delta, 0, Tracks.Count - 1);
            
            if (targetIdx == clip.TrackIndex) continue;
            
            var sourceTrack = Tracks[clip.TrackIndex];
            var destTrack = Tracks[targetIdx];
            
            // A clip whose destination track is locked stays where it is. The other clips still
            // move.
            if (destTrack.IsLocked) continue;
            
            // A clip is only moved if its track really holds it, which keeps TrackIndex and track
            // membership consistent.
            if (sourceTrack.Clips.Contains(clip))
            {
                sourceTrack.Clips.Remove(clip);
                clip.TrackIndex = targetIdx;
                destTrack.Clips.Add(clip);
            }
        }

        UpdateTimelineDuration();
        SelectTrack(newTrack, false, false);
        return newTrack;
    }

    public void UpdateOverlaps()
    {
        // This is a reentrancy guard. Any UpdateOverlaps call made while the core pass is running
        // returns immediately, and the finally block clears the flag even if the pass throws.
        if (suppressOverlapUpdate) return;
        suppressOverlapUpdate = true;
        try
        {
            UpdateOverlapsCore();
        }
        finally
        {
            suppressOverlapUpdate = false;
        }
    }

    /// <summary>
    /// A blank transition kind counts as no transition, the same as the sentinel value.
    /// </summary>
    private static bool IsNoTransition(string? kind) =>
        string.IsNullOrWhiteSpace(kind) || string.Equals(kind, TimelineEditConstants.TransitionNoneSentinel, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True while a pin is owned by the in-flight drag and points back at this clip. Once the
    /// pinning clip releases its pin no other clip can consume it, so a pin is never sticky
    /// across releases; it just has to stay live across the recomputation passes one drag
    /// gesture triggers.
    /// </summary>
    private bool IsCrossfadePinActive(TimelineClip clip) =>
        activeCrossfadePins.Any(c => ReferenceEquals(c, clip));

    /// <summary>
    /// The clips an in-flight drag owns for this overlap step; <see cref="UpdateOverlaps"/>
    /// treats them as pin sources until the next call replaces the set.
    /// </summary>
    public void SetActiveCrossfadePins(IEnumerable<TimelineClip> clips)
    {
        activeCrossfadePins.Clear();
        foreach (var c in clips) activeCrossfadePins.Add(c);
    }

    private void UpdateOverlapsCore()
    {
        foreach (var track in Tracks)
        {
            foreach (var clip in track.Clips)
            {
                // Fades hidden by the previous pass are restored first on every clip, so each pass
                // starts from the user's real fade values.
                clip.RestoreShadowedFades();
                // Only clips that carry overlap or crossfade state from an earlier pass need to be
                // reset.
                if (!clip.HasOverlap && !clip.HasAnyCrossfadeEdge) continue;
                clip.HasOverlap = false;
                clip.OverlapStart = TimeSpan.Zero;
                clip.OverlapEnd = TimeSpan.Zero;
                clip.HeadOverlapStart = TimeSpan.Zero;
                clip.HeadOverlapEnd = TimeSpan.Zero;
                clip.TailOverlapStart = TimeSpan.Zero;
                clip.TailOverlapEnd = TimeSpan.Zero;
                clip.CrossfadeEdge = OverlapEdge.None;
                clip.CrossfadeHeadPartnerOpacity = 1.0;
                clip.CrossfadeTailPartnerOpacity = 1.0;
                // Drop a pin that no live drag still owns.
                if (clip.CrossfadeEdgePinned != OverlapEdge.None && !IsCrossfadePinActive(clip))
                    clip.CrossfadeEdgePinned = OverlapEdge.None;
            }

            // Tracks with fewer than two clips, adjustment tracks and motion tracks get their
            // state reset above but are never paired.
            if (track.Clips.Count < 2 || track.IsAdjustmentTrack || track.IsMotionTrack) continue;

            int n = track.Clips.Count;
            crossfadeWorkByClip.Clear();
            crossfadeWorkList.Clear();
            for (int i = 0; i < n; i++)
            {
                crossfadeWorkByClip[track.Clips[i]] = i;
                crossfadeWorkList.Add(track.Clips[i]);
            }

            crossfadeWorkList.Sort(crossfadeWorkComparison);

            // Only neighbours in sorted order are paired, so each clip can blend with at most one
            // clip before it and one after it.
            for (int i = 0; i < crossfadeWorkList.Count - 1; i++)
            {
                var c1 = crossfadeWorkList[i];
                var c2 = crossfadeWorkList[i + 1];

                if (c1.IsAdjustmentClip || c2.IsAdjustmentClip) continue; // Adjustments don't crossfade.
                // Clips that only touch end to start do not overlap.
                if (c1.EndTime <= c2.StartTime) continue;

                bool c1Contains = c1.StartTime <= c2.StartTime && c1.EndTime >= c2.EndTime;
                bool c2Contains = c2.StartTime <= c1.StartTime && c2.EndTime >= c1.EndTime;
                // If one clip lies fully inside the other, there is no head/tail join, so no
                // crossfade is set up.
                if (c1Contains || c2Contains) continue;

                // For example, with c1 at 0–10 s and c2 at 8–15 s, the overlap window is 8–10 s,
                // which gives 2 s available.
                TimeSpan overlapStart = c2.StartTime;
                TimeSpan overlapEnd = (c1.EndTime < c2.EndTime) ? c1.EndTime : c2.EndTime;
                if (overlapEnd <= overlapStart) continue;

                TimeSpan availableOverlap = overlapEnd - overlapStart;
                // Clamp the overlap to the shortest clip's range.
                TimeSpan requested = TransitionMath.ClampOverlapToShortest(availableOverlap, c1, c2);
                if (requested <= TimeSpan.Zero) continue;
                TimeSpan overlap = requested;

                bool c1TailActive = !IsNoTransition(c1.TailCrossfadeTransition);
                bool c2HeadActive = !IsNoTransition(c2.HeadCrossfadeTransition);

                if (AutoCrossfadeOnOverlap)
                {
                    // Mixed-state join: one clip blends, the partner is a cut (Transition=None).
                    // Mirror the active edge onto the partner so both edges blend.
                    if (!c1TailActive && c2HeadActive)
                    {
                        // Mirror c2's head transition onto c1's tail.
                        c1.SetCrossfadeTransition(OverlapEdge.End, c2.HeadCrossfadeTransition);
                        c1.TailCrossfadeEasing = c2.HeadCrossfadeEasing;
                        c1TailActive = true;
                    }
                    else if (c1TailActive && !c2HeadActive)
                    {
                        c2.SetCrossfadeTransition(OverlapEdge.Start, c1.TailCrossfadeTransition);
                        c2.HeadCrossfadeEasing = c1.TailCrossfadeEasing;
                        c2HeadActive = true;
                    }
                    else if (!c1TailActive && !c2HeadActive)
                    {
                        // Freshly-overlapped clips get the defaults on BOTH edges.
                        string defaultType = string.IsNullOrWhiteSpace(DefaultCrossfadeTransition)
                            ? TimelineEditConstants.DefaultCrossfadeTransition
                            : DefaultCrossfadeTransition;
                        string defaultEasing = string.IsNullOrWhiteSpace(DefaultTransitionEasing)
                            ? TimelineEditConstants.DefaultTransitionEasing
                            : DefaultTransitionEasing;
                        c1.SetCrossfadeTransition(OverlapEdge.End, defaultType);
                        c1.TailCrossfadeEasing = defaultEasing;
                        c2.SetCrossfadeTransition(OverlapEdge.Start, defaultType);
                        c2.HeadCrossfadeEasing = defaultEasing;
                        c1TailActive = true;
                        c2HeadActive = true;
                    }
                    else if (c1TailActive && c2HeadActive)
                    {
                        // Sync both edges: a non-default side wins; otherwise the later clip's config wins.
                        if (!string.Equals(c1.TailCrossfadeTransition, c2.HeadCrossfadeTransition, StringComparison.OrdinalIgnoreCase))
                        {
                            bool isC1Default = string.Equals(c1.TailCrossfadeTransition, TimelineEditConstants.DefaultCrossfadeTransition, StringComparison.OrdinalIgnoreCase);
                            bool isC2Default = string.Equals(c2.HeadCrossfadeTransition, TimelineEditConstants.DefaultCrossfadeTransition, StringComparison.OrdinalIgnoreCase);

                            if (!isC1Default && isC2Default)
                            {
                                c2.SetCrossfadeTransition(OverlapEdge.Start, c1.TailCrossfadeTransition);
                                c2.HeadCrossfadeEasing = c1.TailCrossfadeEasing;
                            }
                            else if (isC1Default && !isC2Default)
                            {
                                c1.SetCrossfadeTransition(OverlapEdge.End, c2.HeadCrossfadeTransition);
                                c1.TailCrossfadeEasing = c2.HeadCrossfadeEasing;
                            }
                            else
                            {
                                c1.SetCrossfadeTransition(OverlapEdge.End, c2.HeadCrossfadeTransition);
                                c1.TailCrossfadeEasing = c2.HeadCrossfadeEasing;
                            }
                        }
                        // Whichever transition wins above, the easing of the pair always ends up
                        // as c2's head easing.
                        if (!string.Equals(c1.TailCrossfadeEasing, c2.HeadCrossfadeEasing, StringComparison.OrdinalIgnoreCase))
                        {
                            c1.TailCrossfadeEasing = c2.HeadCrossfadeEasing;
                        }
                    }
                }

                // Whether the pair blends depends on c1's tail. c2's head only decides whether the
                // blend window is written.
                if (!c1TailActive) continue; // Cut-adjacent pair stays a hard cut.

                bool blendEnd = c2HeadActive;

                if (blendEnd)
                {
                    TimeSpan bEnd = TimeSpan.FromSeconds(Math.Min((overlapEnd - overlapStart).TotalSeconds, overlap.TotalSeconds));
                    // The stored offsets are relative to each clip's own start. In the 0–10 s and
                    // 8–15 s example, c1 gets 8–10 s and c2 gets 0–2 s.
                    TimeSpan aStart = overlapEnd - overlap;

                    c1.HasOverlap = true;
                    c1.OverlapStart = aStart - c1.StartTime;
                    c1.OverlapEnd = overlapEnd - c1.StartTime;
                    c1.TailOverlapStart = aStart - c1.StartTime;
                    c1.TailOverlapEnd = overlapEnd - c1.StartTime;
                    // The edge is OR-ed in so a middle clip can keep both its Start and End
                    // crossfade edges.
                    c1.CrossfadeEdge |= OverlapEdge.End;

                    c2.HasOverlap = true;
                    c2.OverlapStart = TimeSpan.Zero;
                    c2.OverlapEnd = bEnd;
                    c2.HeadOverlapStart = TimeSpan.Zero;
                    c2.HeadOverlapEnd = bEnd;
                    c2.CrossfadeEdge |= OverlapEdge.Start;

                    // Capture the partner levels every pass so the blend tracks a live drag.
                    c1.CrossfadeTailPartnerOpacity = c2.Opacity;
                    c2.CrossfadeHeadPartnerOpacity = c1.Opacity;
                    // Shadow both fades so they don't double-darken the overlap window;
                    // they are restored at the start of the next pass.
                    if (c1.HasFadeOut)
                    {
                        c1.ShadowFadeOut();
                        // The fade duration is zeroed only after it has been shadowed, so
                        // RestoreShadowedFades can bring it back on the next pass.
                        c1.FadeOutDuration = TimeSpan.Zero;
                    }
                    if (c2.HasFadeIn)
                    {
                        c2.ShadowFadeIn();
                        c2.FadeInDuration = TimeSpan.Zero;
                    }
                }
            }
        }
    }
}
