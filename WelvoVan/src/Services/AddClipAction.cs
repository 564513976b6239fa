/*
 * Adds one clip to a timeline track and removes it again on undo, keeping selection, timeline
 * duration and change notifications in step. The track is found through GetTrackByUidOrIndex from
 * a uid taken at construction plus the original index. If no track comes back, both Execute and
 * Undo do nothing.
 */
using System;
using System.Collections.Generic;
using WelvoVan.ViewModels;
using WelvoVan.Models;

namespace WelvoVan.Services;

// Action for adding a clip to the timeline
public class AddClipAction : IUndoableAction
{
    private readonly TimelineViewModel _timeline;
    private readonly TimelineClip _clip;
    private readonly int _trackIndex;
    private readonly Guid _targetTrackUid;

    public string Description => "Add clip '" + _clip.Name + "'";

    public AddClipAction(TimelineViewModel timeline, TimelineClip clip, int trackIndex)
    {
        _timeline = timeline;
        _clip = clip;
        _trackIndex = trackIndex;
        // The uid is read once here, from the track at that index when the action is built.
        _targetTrackUid = _timeline.GetTrackUid(trackIndex);
    }

    public void Execute()
    {
        var targetTrack = _timeline.GetTrackByUidOrIndex(_targetTrackUid, _trackIndex);
        if (targetTrack != null)
        {
            // The Contains guard keeps a repeated Execute (redo) from adding the same clip twice.
            if (!targetTrack.Clips.Contains(_clip))
            {
                targetTrack.Clips.Add(_clip);
            }
            _timeline.SelectClipProgrammatically(_clip);
            _timeline.UpdateTimelineDuration();
            _timeline.NotifyClipModified();
        }
    }

    public void Undo()
    {
        var targetTrack = _timeline.GetTrackByUidOrIndex(_targetTrackUid, _trackIndex);
        if (targetTrack != null)
        {
            targetTrack.Clips.Remove(_clip);
            _clip.IsSelected = false;
            _clip.IsPrimarySelected = false;
            if (_timeline.SelectedClip == _clip)
            {
                _timeline.SelectedClip = null;
            }
            _timeline.UpdateTimelineDuration();
            _timeline.NotifyClipModified();
            _timeline.NotifySelectionChanged();
        }
    }
}
