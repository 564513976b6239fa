/*
 * Removes a given list of tracks and reinserts them on undo, renumbering tracks and updating the
 * duration after each step. The caller supplies each track's original position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services;

// Batch action for removing multiple tracks at once
// Tracks are restored at their original display index on undo.
public class BatchDeleteTracksAction : IUndoableAction
{
    private readonly TimelineViewModel _timeline;
    private readonly List<(TimelineLayer track, int originalTrackIndex)> _deletedTracks;

    public string Description => $"Delete {_deletedTracks.Count} tracks";

    public BatchDeleteTracksAction(TimelineViewModel timeline, List<(TimelineLayer track, int originalTrackIndex)> deletedTracks)
    {
        _timeline = timeline;
        _deletedTracks = deletedTracks;
    }

    public void Execute()
    {
        foreach (var (track, _) in _deletedTracks)
        {
            _timeline.Tracks.Remove(track);
        }
        _timeline.ReindexAndRenameTracks();
        _timeline.UpdateTimelineDuration();
    }

    public void Undo()
    {
        // Restore in ORIGINAL display order
        foreach (var (track, originalTrackIndex) in _deletedTracks.OrderBy(x => x.originalTrackIndex))
        {
            // Ascending order lets each insert land at its own index: with A,B,C,D and B(1), D(3)
            // deleted, inserting B at 1 gives A,B,C, then D at 3 gives A,B,C,D.
            int insertIdx = Math.Clamp(originalTrackIndex, 0, _timeline.Tracks.Count);
            _timeline.Tracks.Insert(insertIdx, track);
        }
        _timeline.ReindexAndRenameTracks();
        _timeline.UpdateTimelineDuration();
    }
}
