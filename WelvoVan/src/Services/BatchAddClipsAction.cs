/*
 * Adds several clips, each to the track it names, and removes them as a group on undo, as used for
 * paste.
 */
using System.Collections.Generic;
using System.Linq;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services;

// Batch action for adding multiple clips at once (e.g., paste)
public class BatchAddClipsAction : IUndoableAction
{
    private readonly TimelineViewModel _timeline;
    private readonly List<(TimelineClip clip, int trackIndex)> _clips;

    public string Description => $"Paste {_clips.Count} clips";

    public BatchAddClipsAction(TimelineViewModel timeline, IEnumerable<TimelineClip> clips)
    {
        _timeline = timeline;
        // Each clip's TrackIndex is read now, so later changes to that property do not change
        // where Execute or Undo look.
        _clips = [.. clips.Select(c => (c, c.TrackIndex))];
    }

    public void Execute()
    {
        foreach (var (clip, trackIndex) in _clips)
        {
            // A track index outside the current range skips that clip, on add and on remove alike.
            if (trackIndex >= 0 && trackIndex < _timeline.Tracks.Count)
            {
                var track = _timeline.Tracks[trackIndex];
                // The Contains check keeps redo from adding a clip twice.
                if (!track.Clips.Contains(clip))
                {
                    track.Clips.Add(clip);
                }
            }
        }
        _timeline.UpdateTimelineDuration();
        _timeline.NotifyClipModified();
    }

    public void Undo()
    {
        foreach (var (clip, trackIndex) in _clips)
        {
            if (trackIndex >= 0 && trackIndex < _timeline.Tracks.Count)
            {
                _timeline.Tracks[trackIndex].Clips.Remove(clip);
            }
        }
        _timeline.SelectClipProgrammatically(null);
        _timeline.UpdateTimelineDuration();
        _timeline.NotifyClipModified();
    }
}
