using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.ViewModels;

public partial class TimelineViewModel
{
    // ── Clone Overload ──────────────────────────────────────────────────────────
    /// <summary>
    /// Duplicates a single clip and records the resulting undo action.
    /// </summary>
    public TimelineClip? DuplicateSingleClip(TimelineClip? source)
    {
        // The undo action is recorded here, so the out value is not needed.
        IUndoableAction? ignored;
        return DuplicateSingleClip(source, recordUndo: true, out ignored);
    }

    public TimelineClip? DuplicateSingleClip(TimelineClip? source, bool recordUndo, out IUndoableAction? outAction)
    {
        outAction = null;
        // Clips without media cannot be duplicated; null signals this to callers, which then skip
        // them.
        if (source is null || source.MediaItem is null)
            return null;

        // The track that actually holds the clip is trusted over the clip's stored TrackIndex,
        // which may be stale.
        TimelineLayer? existingTargetTrack = Tracks.FirstOrDefault(t => t.Clips.Contains(source));
        int sourceTrackIndex = existingTargetTrack is not null
            ? Tracks.IndexOf(existingTargetTrack)
            : source.TrackIndex;
        // An out-of-range index falls back to the first track.
        if (sourceTrackIndex < 0 || sourceTrackIndex >= Tracks.Count)
            sourceTrackIndex = 0;

        TimelineLayer? targetTrack = null;
        // The track just above (lower index) is tried first; it is used only if unlocked and free
        // of overlap with the source's time span.
        int trackInsertIndex = sourceTrackIndex - 1;
        if (trackInsertIndex >= 0 && trackInsertIndex < Tracks.Count)
        {
            TimelineLayer aboveTrack = Tracks[trackInsertIndex];
            if (!aboveTrack.IsLocked && !aboveTrack.Clips.Any(c => c.DoesOverlap(source)))
            {
                targetTrack = aboveTrack;
            }
        }

        TimelineLayer? addedTrack = null;
        int addedTrackInsertPos = -1;
        if (targetTrack is null)
        {
            // The new track goes at the source's index, pushing the source track down, so the
            // duplicate sits directly above it.
            int insertPos = Math.Max(0, sourceTrackIndex);
            targetTrack = CreateTrack();
            addedTrack = targetTrack;
            addedTrackInsertPos = insertPos;
            InsertTrack(targetTrack, insertPos, recordUndo: false);
            AppLogger.LogInfo($"Created new track '{targetTrack.Name}' for duplicated clip.", LogCategories.Timeline);
        }

        TimelineClip dup = source.Clone();
        dup.Id = Guid.NewGuid();
        // The copy is standalone: it joins no group of the original.
        dup.GroupId = null;
        dup.TrackIndex = targetTrack.TrackIndex;
        dup.StartTime = source.StartTime;
        // One above the source so the duplicate draws over it.
        dup.ZIndex = source.ZIndex + 1;

        // Clone the MediaItem so grading/effects are fully independent on the duplicate
        if (dup.MediaItem is not null)
        {
            // Graphic and adjustment clips get a fresh MediaItem so edits to one do not affect the
            // other; other clip types keep the cloned reference.
            if (dup.IsGraphic || dup.IsAdjustmentClip)
            {
                dup.MediaItem = new MediaItem
                {
                    Id = Guid.NewGuid(),
                    FileName = dup.MediaItem.FileName,
                    FilePath = dup.MediaItem.FilePath,
                    Type = dup.MediaItem.Type,
                    Duration = dup.MediaItem.Duration,
                    Width = dup.MediaItem.Width,
                    Height = dup.MediaItem.Height,
                };
            }
        }

        // An adjustment clip refers to its target via a clip ID; the duplicate
        // does not inherit that reference.
        if (dup.IsAdjustmentClip)
            dup.ModifiesClipId = null;

        targetTrack.Clips.Add(dup);

        List<IUndoableAction> actions = [];
        // Track creation comes before the clip add so undo removes the clip before the track.
        if (addedTrack is not null)
            actions.Add(new AddTrackAction(this, addedTrack, addedTrackInsertPos));
        actions.Add(new AddClipAction(this, dup, targetTrack.TrackIndex));

        // Duplicate the bound modifier so the new clip stays linked to its own
        // copied effect rather than to the original's.
        RecordIfAnyInto(actions, DuplicateModifierForClip(source, dup));

        AppLogger.LogInfo($"Duplicated clip '{source.Name}' as '{targetTrack.Name}' at {dup.StartTime}", LogCategories.Playback);

        // Wrap in compound action if there are multiple sub-actions
        List<IUndoableAction> validActions = actions.Where(a => a is not null).Select(a => a!).ToList();
        if (validActions.Count == 1)
        {
            outAction = validActions[0];
        }
        else if (validActions.Count > 1)
        {
            outAction = new CompoundAction(validActions, "Duplicate Clip");
        }

        if (recordUndo && outAction is not null)
            UndoRedoService?.Record(outAction);

        return dup;
    }

    /// <summary>
    /// Duplicates the modifier bound (as an adjustment clip) to
    /// <paramref name="source"/> as a standalone clip bound to
    /// <paramref name="duplicate"/>, so the duplicated clip keeps a working
    /// copy of its grading/effect instead of becoming unbound.
    /// Returns null when the source clip has no bound modifier.
    /// </summary>
    public IUndoableAction? DuplicateModifierForClip(TimelineClip source, TimelineClip duplicate)
    {
        // No bound modifier means nothing to copy and no undo sub-action.
        TimelineClip? existingModifier = FindBoundModifier(source);
        if (existingModifier is null)
            return null;

        TimelineLayer? existingTargetTrack = Tracks.FirstOrDefault(t => t.Clips.Contains(existingModifier));
        if (existingTargetTrack is null)
            return null;

        // The copy is retargeted to the duplicate and matched to its start and duration, so the
        // effect covers exactly the new clip.
        TimelineClip newModifier = existingModifier.Clone();
        newModifier.Id = Guid.NewGuid();
        newModifier.ModifiesClipId = duplicate.Id;
        newModifier.StartTime = duplicate.StartTime;
        newModifier.Duration = duplicate.Duration;
        // The copy stays on the modifier's track, not the duplicate's, so it may overlap existing
        // clips there.
        newModifier.TrackIndex = existingModifier.TrackIndex; // keep the modifier on its own track
        existingTargetTrack.Clips.Add(newModifier);

        return new AddClipAction(this, newModifier, newModifier.TrackIndex);
    }
}
