/*
 * Empties the marker collection and, on undo, refills it from copies of the markers taken when the
 * action was built.
 */
using System.Collections.ObjectModel;
using System.Linq;
using WelvoVan.Models;

namespace WelvoVan.Services;

// Action for clearing all markers
public class ClearMarkersAction : IUndoableAction
{
    private readonly ObservableCollection<TimelineMarker> _markers;
    private readonly System.Collections.Generic.List<TimelineMarker> _clearedMarkers;

    public string Description => $"Clear {_clearedMarkers.Count} markers";

    public ClearMarkersAction(ObservableCollection<TimelineMarker> markers)
    {
        _markers = markers;
        // Copies keep only Time and Name. The snapshot, and the count shown in Description, are
        // fixed here.
        _clearedMarkers = [.. markers.Select(m => new TimelineMarker { Time = m.Time, Name = m.Name })];
    }

    public void Execute()
    {
        _markers.Clear();
    }

    public void Undo()
    {
        foreach (var marker in _clearedMarkers)
        {
            // Each undo adds fresh instances, so markers restored after a redo are new objects.
            _markers.Add(new TimelineMarker { Time = marker.Time, Name = marker.Name });
        }
    }
}
