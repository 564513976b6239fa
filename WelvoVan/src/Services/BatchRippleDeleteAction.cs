/*
 * Deletes clips and moves other clips to earlier start times as one step, and reverses both on
 * undo. The caller supplies the deleted clips with their track indexes and the shifted clips with
 * their old and new start times. The action only applies these recorded values and computes no
 * offsets itself.
 */
using System;
using System.Collections.Generic;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services;

// Action for deleting multiple clips AND rippling subsequent clips left
// Stores: deleted clips (clip, trackIndex) + shifted clips (clip, oldTime, newTime)
public class BatchRippleDeleteAction : IUndoableAction
{
    private readonly TimelineViewModel _timeline;
    private readonly List<(TimelineClip clip, int trackIndex)> _deletedClips;
    private readonly List<(TimelineClip clip, TimeSpan oldTime, TimeSpan newTime)> _shiftedClips;

    public string Description => $"Ripple delete {_deletedClips.Count} clips";

    public BatchRippleDeleteAction(
        TimelineViewModel timeline,
        List<(TimelineClip clip, int trackIndex)> deletedClips,
        List<(TimelineClip clip, TimeSpan oldTime, TimeSpan newTime)> shiftedClips)
    {
        _timeline = timeline;
        _deletedClips = deletedClips;
        _shiftedClips = shiftedClips;
    }

    public void Execute()
    {
        foreach (var (clip, trackIndex) in _deletedClips)
        {
            clip.IsSelected = false;
            clip.IsPrimarySelected = false;
            // Removal is by list index, so an index outside the current tracks leaves that clip in
            // place.
            if (trackIndex >= 0 && trackIndex < _timeline.Tracks.Count)
            {
                _timeline.Tracks[trackIndex].Clips.Remove(clip);
            }
        }
        foreach (var (clip, _, newTime) in _shiftedClips)
        {
            clip.StartTime = newTime;
        }
        _timeline.SelectedClip = null;
        _timeline.UpdateTimelineDuration();
        _timeline.NotifyClipModified();
        _timeline.NotifySelectionChanged();
    }

    public void Undo()
    {
        foreach (var (clip, oldTime, _) in _shiftedClips)
        {
            clip.StartTime = oldTime;
        }
        foreach (var (clip, trackIndex) in _deletedClips)
        {
            if (trackIndex >= 0 && trackIndex < _timeline.Tracks.Count)
            {
                var track = _timeline.Tracks[trackIndex];
                if (!track.Clips.Contains(clip))
                {
                    // Add appends, so a restored clip ends up at the end of its track's clip list
                    // rather than at its former list position.
                    track.Clips.Add(clip);
                }
            }
        }
        // Undo reselects only the first deleted clip, and only when the list is not empty.
        if (_deletedClips.Count > 0)
        {
            _timeline.SelectClipProgrammatically(_deletedClips[0].clip);
        }
        _timeline.UpdateTimelineDuration();
        _timeline.NotifyClipModified();
    }
}
