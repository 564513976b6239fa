/*
 * Undoable edits to a TimelineViewModel's list of timelines: adding, deleting, renaming,
 * reordering and switching the active one. Each action stores the view model, the sequence and the
 * values it needs when it is built, so Execute and Undo can be called again and again in turn. Add
 * and Remove mirror each other: they insert at a remembered index and remove by reference. Each
 * change to the list is followed by a created or closed notice and then a list-changed notice.
 */
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services;

public class AddSequenceAction : IUndoableAction
{
    private readonly TimelineViewModel _timeline;
    private readonly TimelineSequence _sequence;
    private readonly int _index;

    public string Description => $"Add timeline '{_sequence.Name}'";

    public AddSequenceAction(TimelineViewModel timeline, TimelineSequence sequence, int index)
    {
        _timeline = timeline;
        _sequence = sequence;
        // The index is clamped here and again on insert, because when Execute runs again as a redo
        // the list may be shorter. With 3 timelines, an index of 7 inserts at 3, the end.
        _index = Math.Clamp(index, 0, timeline.Timelines.Count);
    }

    public void Execute()
    {
        // The Contains check keeps a repeated Execute from adding the same sequence twice, but the
        // notifications still fire either way.
        if (!_timeline.Timelines.Contains(_sequence))
            _timeline.Timelines.Insert(Math.Clamp(_index, 0, _timeline.Timelines.Count), _sequence);
        _timeline.NotifyTimelineCreated(_sequence);
        _timeline.NotifySequenceListChanged();
    }

    public void Undo()
    {
        _timeline.Timelines.Remove(_sequence);
        _timeline.NotifyTimelineClosed(_sequence);
        _timeline.NotifySequenceListChanged();
    }
}

public class RemoveSequenceAction : IUndoableAction
{
    private readonly TimelineViewModel _timeline;
    private readonly TimelineSequence _sequence;
    private readonly int _index;

    public string Description => $"Delete timeline '{_sequence.Name}'";

    public RemoveSequenceAction(TimelineViewModel timeline, TimelineSequence sequence, int index)
    {
        _timeline = timeline;
        _sequence = sequence;
        // The index is stored unclamped, and Undo clamps it against the list as it stands at that
        // moment.
        _index = index;
    }

    public void Execute()
    {
        _timeline.Timelines.Remove(_sequence);
        _timeline.NotifyTimelineClosed(_sequence);
        _timeline.NotifySequenceListChanged();
    }

    public void Undo()
    {
        if (!_timeline.Timelines.Contains(_sequence))
            _timeline.Timelines.Insert(Math.Clamp(_index, 0, _timeline.Timelines.Count), _sequence);
        _timeline.NotifyTimelineCreated(_sequence);
        _timeline.NotifySequenceListChanged();
    }
}

public class RenameSequenceAction : IUndoableAction
{
    private readonly TimelineViewModel _timeline;
    private readonly TimelineSequence _sequence;
    private readonly string _oldName;
    private readonly string _newName;

    public string Description => $"Rename timeline to '{_newName}'";

    public RenameSequenceAction(TimelineViewModel timeline, TimelineSequence sequence, string oldName, string newName)
    {
        _timeline = timeline;
        _sequence = sequence;
        _oldName = oldName;
        _newName = newName;
    }

    public void Execute()
    {
        _sequence.Name = _newName;
        _timeline.NotifyTimelineMetadataChanged(_sequence);
    }

    public void Undo()
    {
        _sequence.Name = _oldName;
        _timeline.NotifyTimelineMetadataChanged(_sequence);
    }
}

public class ReorderSequenceAction : IUndoableAction
{
    private readonly TimelineViewModel _timeline;
    private readonly TimelineSequence _sequence;
    private readonly int _oldIndex;
    private readonly int _newIndex;

    public string Description => "Reorder timelines";

    public ReorderSequenceAction(TimelineViewModel timeline, TimelineSequence sequence, int oldIndex, int newIndex)
    {
        _timeline = timeline;
        _sequence = sequence;
        _oldIndex = oldIndex;
        _newIndex = newIndex;
    }

    public void Execute() => MoveTo(_newIndex);

    public void Undo() => MoveTo(_oldIndex);

    private void MoveTo(int targetIndex)
    {
        // The sequence is moved by reference, not by its stored old index, so this still works if
        // other edits have shifted it. A sequence that is no longer in the list is left alone. The
        // target is clamped to the last slot, so with 3 timelines a target of 5 becomes 2.
        var currentIndex = _timeline.Timelines.IndexOf(_sequence);
        if (currentIndex < 0)
            return;

        var safeTarget = Math.Clamp(targetIndex, 0, _timeline.Timelines.Count - 1);
        if (safeTarget == currentIndex)
            return;

        _timeline.Timelines.Move(currentIndex, safeTarget);
    }
}

public class SwitchSequenceAction : IUndoableAction
{
    private readonly TimelineViewModel _timeline;
    private readonly TimelineSequence _target;
    private readonly TimelineSequence? _previous;

    public string Description => $"Switch to timeline '{_target?.Name}'";

    public SwitchSequenceAction(TimelineViewModel timeline, TimelineSequence target, TimelineSequence? previous)
    {
        _timeline = timeline;
        _target = target;
        _previous = previous;
    }

    public void Execute()
    {
        if (_target != null)
            _timeline.SwitchToTimeline(_target);
    }

    /// <summary>
    /// If no previous timeline was recorded, undo leaves the current one active.
    /// </summary>
    public void Undo()
    {
        if (_previous != null)
            _timeline.SwitchToTimeline(_previous);
    }
}
