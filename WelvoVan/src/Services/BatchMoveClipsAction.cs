/*
 * Moves clips between tracks and to new start times as one step, and Undo runs the same logic
 * backwards. Each entry carries the clip, its source and target track indexes, and its start times
 * before and after.
 */
using System;
using System.Collections.Generic;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services;

// Batch action for moving multiple clips at once (e.g., paste with mixed track positions)
// Stores (clip, fromTrackIndex, toTrackIndex, fromTime, toTime) tuples.
public class BatchMoveClipsAction : IUndoableAction
{
    private readonly TimelineViewModel _timeline;
    private readonly List<(TimelineClip Clip, int FromIndex, int ToIndex, TimeSpan FromTime, TimeSpan ToTime)> _moves;

    public string Description => $"Paste {_moves.Count} clips";

    public BatchMoveClipsAction(TimelineViewModel timeline, List<(TimelineClip Clip, int FromIndex, int ToIndex, TimeSpan FromTime, TimeSpan ToTime)> moves)
    {
        _timeline = timeline;
        _moves = moves;
    }

    public void Execute()
    {
        foreach (var (clip, origTrackIdx, targetTrackIdx, _, toTime) in _moves)
        {
            // The clip changes track only if it is not already on the target and the target
            // exists. Otherwise only its start time changes: a clip already on track 2 with
            // ToIndex 2 keeps its track and just gets ToTime.
            if (clip.TrackIndex != targetTrackIdx && targetTrackIdx >= 0 && targetTrackIdx < _timeline.Tracks.Count)
            {
                // A source index that is out of range skips the removal, but the clip is still
                // added to the target.
                if (origTrackIdx >= 0 && origTrackIdx < _timeline.Tracks.Count)
                {
                    _timeline.Tracks[origTrackIdx].Clips.Remove(clip);
                }
                clip.TrackIndex = targetTrackIdx;
                if (!_timeline.Tracks[targetTrackIdx].Clips.Contains(clip))
                {
                    _timeline.Tracks[targetTrackIdx].Clips.Add(clip);
                }
            }

            clip.StartTime = toTime;
        }
        _timeline.UpdateTimelineDuration();
        _timeline.NotifyClipModified();
    }

    public void Undo()
    {
        foreach (var (clip, origTrackIdx, targetTrackIdx, fromTime, _) in _moves)
        {
            // Undo mirrors Execute: the clip goes back to FromIndex only if it sits elsewhere and
            // FromIndex exists, and FromTime is applied either way.
            if (clip.TrackIndex != origTrackIdx && origTrackIdx >= 0 && origTrackIdx < _timeline.Tracks.Count)
            {
                if (targetTrackIdx >= 0 && targetTrackIdx < _timeline.Tracks.Count)
                {
                    _timeline.Tracks[targetTrackIdx].Clips.Remove(clip);
                }
                clip.TrackIndex = origTrackIdx;
                if (!_timeline.Tracks[origTrackIdx].Clips.Contains(clip))
                {
                    _timeline.Tracks[origTrackIdx].Clips.Add(clip);
                }
            }

            clip.StartTime = fromTime;
        }
        _timeline.UpdateTimelineDuration();
        _timeline.NotifyClipModified();
    }
}
