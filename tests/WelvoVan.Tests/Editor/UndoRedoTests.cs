using System.Collections.ObjectModel;
using WelvoVan.Models;
using WelvoVan.Services;
using Xunit;

namespace WelvoVan.Tests.Editor;

// Undo and redo of timeline edits (J17), here with the marker actions (J16).
public class UndoRedoTests
{
    private sealed class FailingUndo : IUndoableAction
    {
        public string Description => "fails";
        public void Execute() { }
        public void Undo() => throw new InvalidOperationException();
    }

    [Fact]
    public void MarkerEdits_UndoAndRedoInOrder()
    {
        var markers = new ObservableCollection<TimelineMarker>();
        var undo = new UndoRedoService();
        undo.Execute(new AddMarkerAction(markers, TimeSpan.FromSeconds(1), "A"));
        undo.Execute(new AddMarkerAction(markers, TimeSpan.FromSeconds(2), "B"));
        Assert.True(undo.Undo());
        Assert.Equal(new[] { "A" }, markers.Select(m => m.Name));
        Assert.True(undo.Redo());
        Assert.Equal(new[] { "A", "B" }, markers.Select(m => m.Name));
        undo.Execute(new ClearMarkersAction(markers));
        Assert.Empty(markers);
        Assert.True(undo.Undo());
        Assert.Equal(new[] { "A", "B" }, markers.Select(m => m.Name));

        // A new edit ends the redo branch.
        undo.Execute(new AddMarkerAction(markers, TimeSpan.FromSeconds(3), "C"));
        Assert.False(undo.CanRedo);
        Assert.False(undo.Redo());
    }

    [Fact]
    public void AddedMarker_RenamedOnTheRuler_IsRemovedByUndo()
    {
        var markers = new ObservableCollection<TimelineMarker>();
        var undo = new UndoRedoService();
        undo.Execute(new AddMarkerAction(markers, TimeSpan.FromSeconds(1), "Marker"));
        // The name editor swaps in a new instance, as TimelineView.CommitMarkerName does.
        markers[0] = new TimelineMarker { Time = TimeSpan.FromSeconds(1), Name = "Intro" };
        Assert.True(undo.Undo());
        Assert.Empty(markers);
    }

    [Fact]
    public void FailedUndo_StaysUndoableAndHistoryKeepsTheNewest500()
    {
        var undo = new UndoRedoService();
        undo.Record(new FailingUndo());
        Assert.False(undo.Undo());
        Assert.True(undo.CanUndo);
        Assert.False(undo.CanRedo);

        var markers = new ObservableCollection<TimelineMarker>();
        for (int i = 0; i < 501; i++) undo.Execute(new AddMarkerAction(markers, TimeSpan.FromSeconds(i), i.ToString()));
        int undone = 0;
        while (undo.Undo()) undone++;
        Assert.Equal(500, undone);
        Assert.Equal(new[] { "0" }, markers.Select(m => m.Name));
    }
}
