using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.ViewModels;

public partial class TimelineViewModel
{
    // ── Editing commands ──────────────────────────────────────────────────
    private List<TimelineClip> ResolveTargetClips(TimelineClip? clip)
    {
        // Only explicitly selected clips count here; SelectedClip is consulted only when the
        // selection is empty and no clip is passed.
        List<TimelineClip> selected = Tracks.SelectMany(t => t.Clips).Where(c => c.IsSelected).ToList();

        // A passed clip wins over the selection unless it is part of a multi-clip selection, so
        // right-clicking an unselected clip acts on that clip alone.
        if (clip is not null)
        {
            // If multiple clips are selected and this clip is one of them, act on all.
            if (selected.Count > 1 && selected.Contains(clip))
                return selected;

            // Single selection or unselected clip — act on the given clip only.
            return [clip];
        }

        // No explicit target — use current selection if any.
        if (selected.Count > 0)
            return selected;

        // Fall back to SelectedClip for backward compatibility.
        if (SelectedClip is not null)
            return [SelectedClip];

        // Callers must handle an empty list; nothing is selected and there is no fallback clip.
        return [];
    }

    /// <summary>
    /// Expands a list of clips to include all group members. If any clip in
    /// the list belongs to a group, all clips sharing that GroupId are added.
    /// </summary>
    private List<TimelineClip> ExpandToGroupMembers(List<TimelineClip> clips)
    {
        // Clips without a GroupId contribute nothing; duplicate ids collapse so each group is
        // scanned once.
        List<Guid> groupIds = clips
            .Where(c => c.GroupId.HasValue)
            .Select(c => c.GroupId!.Value)
            .Distinct()
            .ToList();

        // Returns the caller's own list instance unchanged, not a copy, when no clip is grouped.
        if (groupIds.Count == 0)
            return clips;

        // Gather all clips in the document that belong to these groups.
        List<TimelineClip> allDocClips = Tracks.SelectMany(t => t.Clips).ToList();
        // Scans every track, so group members on other tracks are pulled in too.
        List<TimelineClip> groupMembers = allDocClips
            .Where(c => c.GroupId.HasValue
                        && groupIds.Contains(c.GroupId.Value))
            .ToList();

        // Union keeps the original clips first, in their order, then appends members not already
        // present.
        return clips.Union(groupMembers).Distinct().ToList();
    }

    /// <summary>
    /// Sets the loop region (in/out) to the bounds of all selected clips.
    /// If no clips are selected, uses the clip under the playhead. Undoable.
    /// </summary>
    [RelayCommand]
    public void SetInOutFromSelection()
    {
        // Resolve target clips: prefer selected clips, fall back to the clip under the playhead.
        List<TimelineClip> clips = Tracks.SelectMany(t => t.Clips).Where(c => c.IsSelected).ToList();

        // Playhead fallback runs only when nothing is selected; a selection always wins even if
        // the playhead is elsewhere.
        if (clips.Count == 0)
        {
            // Prefer the track the user selected in the layers panel. Walking
            // Tracks first-match would otherwise grab a clip on an earlier track
            // that happens to overlap the playhead, even when the user picked a
            // different (empty) track. If nothing is selected, keep the legacy
            // first-match-by-overlap fallback.
            TimelineLayer? selectedTrack = Tracks.FirstOrDefault(t => t.IsSelected)
                                        ?? Tracks.FirstOrDefault(t => t.Clips.Any(c =>
                                            c.StartTime <= PlayheadPosition &&
                                            PlayheadPosition < c.EndTime));
            // The overlap test is half-open: a clip ending exactly at the playhead is not hit, one
            // starting there is. If the chosen track has no clip under the playhead, every track
            // is searched again.
            TimelineClip? atPlayhead = selectedTrack?.Clips.FirstOrDefault(c =>
                                           c.StartTime <= PlayheadPosition &&
                                           PlayheadPosition < c.EndTime)
                                    ?? Tracks.SelectMany(t => t.Clips).FirstOrDefault(c =>
                                           c.StartTime <= PlayheadPosition &&
                                           PlayheadPosition < c.EndTime);
            if (atPlayhead is not null)
                clips.Add(atPlayhead);
        }

        // Still empty means no selection and no clip under the playhead; the loop region is left
        // untouched and no undo entry is made.
        if (clips.Count == 0)
        {
            AppLogger.LogWarning(
                "Set In/Out: select a clip, or position the playhead over one, to set the In/Out region.",
                LogCategories.Playback);
            return;
        }

        // Capture the previous state before any assignment so undo restores it exactly.
        TimeSpan oldIn = LoopInPosition;
        TimeSpan oldOut = LoopOutPosition;
        bool oldHasLoop = HasLoopRegion;

        // The span covers gaps between clips: clips at 0:02-0:04 and 0:10-0:12 give a loop of
        // 0:02-0:12.
        TimeSpan minStart = clips.Min(c => c.StartTime);
        TimeSpan maxEnd = clips.Max(c => c.EndTime);

        LoopInPosition = minStart;
        LoopOutPosition = maxEnd;
        // A zero-length span (clips of zero duration) sets in and out but leaves the loop
        // inactive.
        HasLoopRegion = maxEnd > minStart;

        // Record undo action so the user can revert.
        UndoRedoService?.Record(new SetLoopRegionAction(this, oldIn, oldOut, oldHasLoop,
            LoopInPosition, LoopOutPosition, HasLoopRegion));

        AppLogger.LogInfo(
            $"Set In/Out to {minStart} - {maxEnd}",
            LogCategories.Playback);
    }
    /// <summary>
    /// Sets the loop region (in/out) to the bounds of the specified clip.
    /// This command is bound to "Set In/Out" in the clip context menu and the
    /// Edit menu with "Apply To = Selection". When no clip is supplied, nothing
    /// changes. Undoable.
    /// </summary>
    [RelayCommand]
    public void SetInOutForClip(TimelineClip? clip)
    {
        // Null is a no-op with no undo entry and no log.
        if (clip is null) return;

        TimeSpan oldIn = LoopInPosition;
        TimeSpan oldOut = LoopOutPosition;
        bool oldHasLoop = HasLoopRegion;

        LoopInPosition = clip.StartTime;
        LoopOutPosition = clip.EndTime;
        // Same rule as the selection command: zero-length clips yield no active loop.
        HasLoopRegion = LoopOutPosition > LoopInPosition;

        // Record undo action so the user can revert.
        UndoRedoService?.Record(new SetLoopRegionAction(this, oldIn, oldOut, oldHasLoop,
            LoopInPosition, LoopOutPosition, HasLoopRegion));

        AppLogger.LogInfo(
            $"Set In/Out to '{clip.Name}' ({clip.StartTime} - {clip.EndTime})",
            LogCategories.Playback);
    }

    /// <summary>
    /// Sets the loop region (in/out) to the bounds of all clips in the composition.
    /// This command is bound to "Set In/Out" in the Edit menu with "Apply To = All".
    /// Undoable.
    /// </summary>
    [RelayCommand]
    public void SetInOutForAllClips()
    {
        List<TimelineClip> allClips = Tracks.SelectMany(t => t.Clips).ToList();
        // An empty composition leaves the loop region as is and records no undo entry.
        if (allClips.Count == 0)
        {
            return;
        }

        TimeSpan oldIn = LoopInPosition;
        TimeSpan oldOut = LoopOutPosition;
        bool oldHasLoop = HasLoopRegion;

        // Spans from the earliest start on any track to the latest end on any track.
        TimeSpan minStart = allClips.Min(c => c.StartTime);
        TimeSpan maxEnd = allClips.Max(c => c.EndTime);

        LoopInPosition = minStart;
        LoopOutPosition = maxEnd;
        HasLoopRegion = maxEnd > minStart;

        // Record undo action so the user can revert.
        UndoRedoService?.Record(new SetLoopRegionAction(this, oldIn, oldOut, oldHasLoop,
            LoopInPosition, LoopOutPosition, HasLoopRegion));

        AppLogger.LogInfo(
            $"Set In/Out for all clips to {minStart} - {maxEnd}",
            LogCategories.Playback);
    }
    /// <summary>
    /// Duplicates one or more clips as standalone clips (not grouped with the original).
    /// When <paramref name="clip"/> is null, all selected clips are duplicated.
    /// Delegates to DuplicateSingleClip for each target clip.
    /// </summary>
    [RelayCommand]
    public void DuplicateClip(TimelineClip? clip)
    {
        List<TimelineClip> targets;
        // With no explicit clip, the selection is resolved; an explicit clip is duplicated alone
        // even if others are selected.
        if (clip is null)
        {
            // No explicit target — duplicate all selected clips.
            targets = GetSelectedClips(clip);
        }
        else
        {
            // Explicit target — duplicate only that clip (backward compat).
            targets = [clip];
        }

        if (targets.Count == 0)
        {
            AppLogger.LogWarning("No clip selected to duplicate.", LogCategories.Playback);
            return;
        }

        List<TimelineClip> duplicates = [];
        List<IUndoableAction> allActions = [];
        // Higher track indexes go first, presumably so tracks inserted for them do not shift the
        // indexes of clips still to be processed.
        foreach (TimelineClip target in targets.OrderByDescending(x => x.TrackIndex))
        {
            // Undo is collected instead of recorded per clip so the whole batch undoes in one
            // step.
            TimelineClip? dup = DuplicateSingleClip(target, recordUndo: false, out IUndoableAction? action);
            if (dup is not null)
            {
                duplicates.Add(dup);
                if (action is not null) allActions.Add(action);
            }
        }

        // Record undo action.
        if (allActions.Count == 1)
            UndoRedoService?.Record(allActions[0]);
        else if (allActions.Count > 1)
            UndoRedoService?.Record(new CompoundAction(allActions, $"Duplicate {allActions.Count} Clips"));

        // Selection logic: if duplicating exactly 1 clip, select the duplicate.
        // If duplicating multiple, select the last duplicate (convenient chaining).
        if (duplicates.Count > 0)
        {
            // Last in processing order, which is the duplicate from the lowest track index.
            SelectClip(duplicates.Last());
        }

        // Update timeline bounds and notify all view models so the timeline
        // rebuilds its visual clip containers to reflect the new clips.
        UpdateTimelineDuration();
        // Runs even when nothing was duplicated, e.g. every target lacked a MediaItem.
        NotifyClipModified();
    }

    // ── Stabilize Video ─────────────────────────────────────────────────────
    [RelayCommand]
    private async Task StabilizeVideoAsync()
    {
        List<TimelineClip> targets = GetSelectedClips();
        if (targets.Count == 0)
        {
            AppLogger.LogWarning("No clip selected for Stabilize Video."); return;
        }
        // These fields are set for the duration of the loop and always reset in finally, even if a
        // clip's job throws.
        _multiClipJobSource = "Stabilize Video";
        _multiClipJobTotal = targets.Count;
        try
        {
            // Clips are processed one at a time; a failure on one stops the rest.
            foreach (var target in targets) await StabilizeVideoForClipAsync(target);
        }
        finally { _multiClipJobTotal = 0; _multiClipJobSource = null; }
    }

    // ── Remove Background ───────────────────────────────────────────────────
    [RelayCommand]
    private async Task RemoveBackgroundAsync()
    {
        List<TimelineClip> targets = GetSelectedClips();
        if (targets.Count == 0)
        {
            AppLogger.LogWarning("No clip selected for Background Removal."); return;
        }
        _multiClipJobSource = "Background Removal";
        _multiClipJobTotal = targets.Count;
        try
        {
            foreach (var target in targets) await RemoveBackgroundForClipAsync(target);
        }
        finally { _multiClipJobTotal = 0; _multiClipJobSource = null; }
    }
}
