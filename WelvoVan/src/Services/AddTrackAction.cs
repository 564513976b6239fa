/*
 * Inserts a track into the timeline and takes it out again on undo, renumbering and renaming
 * tracks after each change.
 */
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services;

// Action for adding a new track to the timeline
public class AddTrackAction : IUndoableAction
{
    private readonly TimelineViewModel _timeline;
    private readonly TimelineLayer _track;
    private readonly int _insertIndex;

    public string Description => "Add '" + _track.Name + "'";

    public AddTrackAction(TimelineViewModel timeline, TimelineLayer track, int insertIndex)
    {
        _timeline = timeline;
        _track = track;
        _insertIndex = insertIndex;
    }

    public void Execute()
    {
        // The Contains check makes a repeated Execute a no-op, so redo cannot insert the track
        // twice.
        if (!_timeline.Tracks.Contains(_track))
        {
            // Count itself is a valid position and means the end. Anything else, such as 5 with
            // three tracks or -1, falls back to appending.
            if (_insertIndex >= 0 && _insertIndex <= _timeline.Tracks.Count)
            {
                _timeline.Tracks.Insert(_insertIndex, _track);
            }
            else
            {
                _timeline.Tracks.Add(_track);
            }
            _timeline.ReindexAndRenameTracks();
        }
    }

    public void Undo()
    {
        if (_timeline.Tracks.Contains(_track))
        {
            _timeline.Tracks.Remove(_track);
            _timeline.ReindexAndRenameTracks();
            _timeline.UpdateTimelineDuration();
        }
    }
}
