/*
 * Snapshots and restores a timeline's marker list so edits that move markers can be undone.
 * Capture turns the live collection into a list of value entries, and Restore rebuilds the
 * collection from such a list. RestoreMarkersAction holds a before list and an after list and
 * calls Restore with one or the other, so Execute and Undo each replace the whole collection
 * rather than adjusting markers in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using WelvoVan.Models;

namespace WelvoVan.Services
{
    /// <summary>Snapshot of a marker's time and name for undo/redo.</summary>
    public readonly record struct MarkerStateEntry(TimeSpan Time, string Name);

    public static class MarkerState
    {
        /// <summary>Capture the current marker collection as a list of (time, name) snapshots.</summary>
        public static List<MarkerStateEntry> Capture(ObservableCollection<TimelineMarker>? markers)
        {
            // A null collection yields an empty list rather than null, so callers can store the
            // result without a check.
            if (markers is null) return new();
            return markers.Select(m => new MarkerStateEntry(m.Time, m.Name)).ToList();
        }

        /// <summary>Restore markers from a snapshot, replacing the collection contents.</summary>
        public static void Restore(ObservableCollection<TimelineMarker>? markers, List<MarkerStateEntry> state)
        {
            if (markers is null) return;
            // The collection is cleared and refilled with newly created TimelineMarker objects, so
            // marker instances held elsewhere before the call are no longer in it afterward.
            markers.Clear();
            foreach (var s in state)
                markers.Add(new TimelineMarker { Time = s.Time, Name = s.Name });
        }
    }

    public class RestoreMarkersAction : IUndoableAction
    {
        private readonly ObservableCollection<TimelineMarker> _markers;
        private readonly List<MarkerStateEntry> _oldState;
        private readonly List<MarkerStateEntry> _newState;

        public string Description => "Ripple Markers.";

        public RestoreMarkersAction(
            ObservableCollection<TimelineMarker> markers,
            List<MarkerStateEntry> before,
            List<MarkerStateEntry> after)
        {
            _markers = markers;
            _oldState = before;
            _newState = after;
        }

        public void Execute() => MarkerState.Restore(_markers, _newState);
        public void Undo()    => MarkerState.Restore(_markers, _oldState);
    }
}
