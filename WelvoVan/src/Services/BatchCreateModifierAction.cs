using System;
using System.Linq;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services;

// Action for creating a modifier clip on a new track
// and placing it there. Supports proper undo/redo.
public class BatchCreateModifierAction : IUndoableAction
{
    private readonly TimelineViewModel _timeline;
    private readonly TimelineClip _clip;
    /// <summary>
    /// May be null when no new track was created; the track steps are then skipped and only the
    /// clip is placed.
    /// </summary>
    private readonly TimelineLayer? _createdTrack;
    private readonly int _originalTrackIndex;

    public string Description => "Create modifier track";

    public BatchCreateModifierAction(TimelineViewModel timeline, TimelineClip clip, TimelineLayer? createdTrack)
    {
        _timeline = timeline;
        _clip = clip;
        _createdTrack = createdTrack;
        _originalTrackIndex = clip.TrackIndex;
    }

    public void Execute()
    {
        // Re-insert the created track at the position where the modifier track was before undo
        if (_createdTrack != null && !_timeline.Tracks.Contains(_createdTrack))
        {
            // Counts the tracks with a lower TrackIndex than the created track to find its insert
            // position; the clamp keeps the index within 0..Count.
            int insertIndex = System.Math.Clamp(_timeline.Tracks.Count(t => t.TrackIndex < _createdTrack.TrackIndex), 0, _timeline.Tracks.Count);
            _timeline.Tracks.Insert(insertIndex, _createdTrack);
            // Reindexing must run before GetClipTrackIndex so the clip is placed by the created
            // track's current position.
            _timeline.ReindexAndRenameTracks();
        }

        // Ensure the modifier clip is on the created track
        var finalTrackIndex = GetClipTrackIndex();
        if (finalTrackIndex >= 0 && finalTrackIndex < _timeline.Tracks.Count)
        {
            var track = _timeline.Tracks[finalTrackIndex];
            if (!track.Clips.Contains(_clip))
            {
                track.Clips.Add(_clip);
            }
        }

        _timeline.UpdateTimelineDuration();
        _timeline.NotifyClipModified();
    }

    public void Undo()
    {
        // Remove the modifier clip from the created track
        foreach (var track in _timeline.Tracks)
        {
            // The clip is removed from every track because its host track may have changed since
            // Execute.
            track.Clips.Remove(_clip);
        }

        // Remove the created track if it's empty and was newly created
        if (_createdTrack != null && _timeline.Tracks.Contains(_createdTrack) && !_createdTrack.Clips.Any())
        {
            _timeline.Tracks.Remove(_createdTrack);
        }

        _timeline.ReindexAndRenameTracks();
        _timeline.UpdateTimelineDuration();
        _timeline.NotifyClipModified();
    }

    private int GetClipTrackIndex()
    {
        if (_createdTrack != null && _timeline.Tracks.Contains(_createdTrack))
        {
            return _timeline.Tracks.IndexOf(_createdTrack);
        }

        for (int i = 0; i < _timeline.Tracks.Count; i++)
        {
            if (_timeline.Tracks[i].Clips.Contains(_clip))
            {
                return i;
            }
        }
        // Falls back to the index from construction time when the clip is on no track and there is
        // no created track.
        return _originalTrackIndex;
    }
}
