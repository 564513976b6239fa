/*
 * Removes a set of clips from their tracks without shifting other clips, and on undo puts each
 * back at its former place in the track's clip list. For each clip the constructor records its
 * track index, that track's uid and the clip's index within the track.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services;

// Action for deleting multiple clips (without ripple effect)
// Preserves the original index of each clip for proper undo to the same position
public class BatchDeleteClipsAction : IUndoableAction
{
    private readonly TimelineViewModel _timeline;
    private readonly List<(TimelineClip clip, int trackIndex, Guid trackUid, int originalIndex)> _deletedClips;

    public string Description => $"Delete {_deletedClips.Count} clips";

    public BatchDeleteClipsAction(TimelineViewModel timeline, IEnumerable<TimelineClip> clips)
    {
        _timeline = timeline;
        _deletedClips = [.. clips.Select(c => (c, c.TrackIndex, _timeline.GetTrackUid(c.TrackIndex), _timeline.GetClipIndex(c.TrackIndex, c)))];
    }

    public void Execute()
    {
        foreach (var (clip, trackIndex, trackUid, _) in _deletedClips)
        {
            // Selection flags are cleared before removal, and SelectedClip is reset after the
            // loop, so no removed clip stays selected.
            clip.IsSelected = false;
            clip.IsPrimarySelected = false;
            var track = _timeline.GetTrackByUidOrIndex(trackUid, trackIndex);
            track?.Clips.Remove(clip);
        }
        _timeline.SelectedClip = null;
        _timeline.UpdateTimelineDuration();
        _timeline.NotifyClipModified();
        _timeline.NotifySelectionChanged();
    }

    public void Undo()
    {
        foreach (var (clip, trackIndex, trackUid, originalIndex) in _deletedClips)
        {
            var track = _timeline.GetTrackByUidOrIndex(trackUid, trackIndex);
            if (track != null)
            {
                if (!track.Clips.Contains(clip))
                {
                    // Clamping keeps the insert in range: an original index of 5 on a track now
                    // holding 2 clips inserts at 2, the end.
                    int insertIdx = Math.Clamp(originalIndex, 0, track.Clips.Count);
                    track.Clips.Insert(insertIdx, clip);
                }
                // TrackIndex is recomputed from the track's current position, which may differ
                // from the recorded index.
                clip.TrackIndex = _timeline.Tracks.IndexOf(track);
                clip.IsSelected = true;
            }
        }
        _timeline.UpdateTimelineDuration();
        _timeline.NotifyClipModified();
    }
}
