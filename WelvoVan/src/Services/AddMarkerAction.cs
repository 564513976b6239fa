using System;
using System.Collections.ObjectModel;
using System.Linq;
using WelvoVan.Models;

namespace WelvoVan.Services;

// Action for adding a marker at the playhead position
public class AddMarkerAction : IUndoableAction
{
    private readonly ObservableCollection<TimelineMarker> _markers;
    private readonly TimeSpan _position;
    private readonly string _name;
    /// <summary>
    /// Holds the marker instance that was added, so Undo removes that exact object and not another
    /// marker at the same time. A rename or drag on the ruler swaps in a new instance; Undo then
    /// removes the marker at the added time.
    /// </summary>
    private TimelineMarker? _createdMarker;

    public string Description => $"Add marker at {_position:hh\\:mm\\:ss\\.fff}";

    public AddMarkerAction(ObservableCollection<TimelineMarker> markers, TimeSpan position, string name = "")
    {
        _markers = markers;
        _position = position;
        // A null name is stored as empty text so the marker never receives a null Name.
        _name = name ?? "";
    }

    public void Execute()
    {
        // Each Execute builds a new marker, so after redo _createdMarker points to the latest
        // instance.
        _createdMarker = new TimelineMarker
        {
            Time = _position,
            Name = _name
        };
        _markers.Add(_createdMarker);
    }

    public void Undo()
    {
        var marker = _createdMarker != null && _markers.Contains(_createdMarker)
            ? _createdMarker
            : _markers.FirstOrDefault(m => m.Time == _position);
        if (marker != null)
        {
            _markers.Remove(marker);
        }
    }
}
