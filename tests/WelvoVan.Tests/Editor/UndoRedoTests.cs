using System.Collections;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using WelvoVan.Models;
using WelvoVan.Services;
using Xunit;
using WelvoVan.Tests.Export;
using static WelvoVan.Tests.Export.FilterGraphExportTests;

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

    /// <summary>The editor's timeline (its own build) with clips of these lengths in seconds, end to end on track 0.</summary>
    private static dynamic Timeline(out IList clips, params double[] seconds)
    {
        var items = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(FilterGraphExportTests.Editor.GetType("WelvoVan.Models.MediaItem", true)!))!;
        foreach (double s in seconds)
            items.Add(New("Models.MediaItem", ("Id", Guid.NewGuid()), ("FilePath", "/media/a.mp4"), ("FileName", "a.mp4"), ("Duration", TimeSpan.FromSeconds(s))));
        object timeline = New("ViewModels.TimelineViewModel");
        clips = (IList)timeline.GetType().GetMethod("AddClips")!.Invoke(timeline, [items, 0, TimeSpan.Zero])!;
        // An edit marks the project modified; the editor's MainViewModel needs WPF's application, so
        // a bare one with marking off stands in.
        Type mainType = FilterGraphExportTests.Editor.GetType("WelvoVan.ViewModels.MainViewModel", true)!;
        object main = RuntimeHelpers.GetUninitializedObject(mainType);
        mainType.GetField("_suppressMarkModified", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(main, true);
        timeline.GetType().GetProperty("MainViewModel")!.SetValue(timeline, main);
        return timeline;
    }

    [Fact]
    public void CutWithNoClipSelected_KeepsTheSelectedTrack()
    {
        dynamic timeline = Timeline(out var clips, 4);
        ((dynamic)clips[0]!).IsSelected = true;
        timeline.CopyClips();
        ((dynamic)clips[0]!).IsSelected = false;
        timeline.SelectedClip = null;
        timeline.AddTrack();
        int tracks = timeline.Tracks.Count;
        timeline.Tracks[tracks - 1].IsSelected = true;
        // The clipboard still holds the copied clip, but nothing is selected to cut.
        timeline.CutClips();
        Assert.Equal(tracks, (int)timeline.Tracks.Count);
    }

    [Fact]
    public void TrimStart_ThenCloseGap_MovesTheTrimmedClipBack()
    {
        dynamic timeline = Timeline(out var clips, 4, 4);
        timeline.PlayheadPosition = TimeSpan.FromSeconds(1);
        timeline.TrimStart((dynamic)clips[0]!);
        timeline.ExecuteRippleDelete();
        Assert.Equal([0.0, 3.0], clips.Cast<dynamic>().Select(c => ((TimeSpan)c.StartTime).TotalSeconds));
    }

    [Fact]
    public void SplitOfAClipWithAModifier_RedoneAfterUndo_ShortensTheModifierAgain()
    {
        dynamic timeline = Timeline(out var clips, 4);
        timeline.UndoRedoService = (dynamic)New("Services.UndoRedoService");
        // Split clears the main view model's nest cache, which the bare stand-in lacks.
        object main = timeline.MainViewModel;
        main.GetType().GetField("_nestedExpander", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(main, New("Services.NestedTimelineExpander"));
        timeline.AddTrack();
        dynamic modifier = New("Models.TimelineClip", ("Name", "Motion"), ("Duration", TimeSpan.FromSeconds(4)), ("ModifiesClipId", (Guid?)((dynamic)clips[0]!).Id));
        timeline.Tracks[timeline.Tracks.Count - 1].Clips.Add(modifier);
        timeline.PlayheadPosition = TimeSpan.FromSeconds(1);
        timeline.SplitClipAtPlayhead((dynamic)clips[0]!);
        timeline.UndoRedoService.Undo();
        timeline.UndoRedoService.Redo();
        // The modifier's head ends where its tail starts, as after the split itself.
        Assert.Equal(TimeSpan.FromSeconds(1), (TimeSpan)modifier.Duration);
    }

    [Fact]
    public void RippleTrimStart_KeepsMarkersBeforeTheClip()
    {
        dynamic timeline = Timeline(out var clips, 2, 4);
        timeline.Markers.Add((dynamic)New("Models.TimelineMarker", ("Time", TimeSpan.FromSeconds(1))));
        timeline.Markers.Add((dynamic)New("Models.TimelineMarker", ("Time", TimeSpan.FromSeconds(7))));
        timeline.IsRippleDeleteEnabled = true;
        timeline.PlayheadPosition = TimeSpan.FromSeconds(3);
        timeline.TrimStart((dynamic)clips[1]!);
        // The clip ends a second earlier, so the marker after it moves a second left with the clips.
        Assert.Equal([1.0, 6.0], ((IEnumerable)timeline.Markers).Cast<dynamic>().Select(m => ((TimeSpan)m.Time).TotalSeconds));
    }

    [Fact]
    public void RippleDeleteOfTheFirstClip_ClosesItsGapAndLeavesTheToggleOff()
    {
        dynamic timeline = Timeline(out var clips, 4, 4);
        // Delete clears the main view model's nest cache, which the bare stand-in lacks.
        object main = timeline.MainViewModel;
        main.GetType().GetField("_nestedExpander", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(main, New("Services.NestedTimelineExpander"));
        // Ripple delete is on as a preference only; the session toggle is off.
        timeline.RippleDelete = true;
        timeline.SelectClip((dynamic)clips[0]!);
        timeline.DeleteSelectedClipWithRipple();
        Assert.Equal(TimeSpan.Zero, (TimeSpan)((dynamic)clips[1]!).StartTime);
        Assert.False((bool)timeline.IsRippleDeleteEnabled);
    }
}
