/*
 * Three reflection tests on the editor's InspectorViewModel. The first runs its type initialiser
 * and looks for the stabilizer name in the static palette. The second rebuilds a preset list and
 * checks which entry is restored. The third edits one crop parameter and checks the clip's other
 * crop edges. Objects made by RuntimeHelpers.GetUninitializedObject skip their constructors, so
 * each test fills in by hand only the private fields it relies on.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

namespace WelvoVan.Tests.Editor;

// MainViewModel builds its InspectorViewModel at start-up; the inspector's type initialiser builds
// the effect palette from the catalog, leaving out the names its other part excludes.
public class InspectorPaletteTests
{
    [Fact]
    public void TypeInitialiser_BuildsThePaletteWithTheStabilizer()
    {
        var editor = Export.FilterGraphExportTests.Editor;
        var inspector = editor.GetType("WelvoVan.ViewModels.InspectorViewModel", true)!;
        // RunClassConstructor does nothing if the type initialiser has already run, so the palette
        // can be read whichever test touched the type first.
        RuntimeHelpers.RunClassConstructor(inspector.TypeHandle);
        var palette = (IEnumerable)inspector.GetField("AllAvailableEffectsMaster")!.GetValue(null)!;
        // The palette holds the editor's own effect type, so each Name is read through reflection.
        var names = palette.Cast<object>().Select(e => (string)e.GetType().GetProperty("Name")!.GetValue(e)!).ToList();
        // The expected name is read from TimelineClip.HeroStabilizeEffectName in the editor's
        // build, so a change to that constant changes what this test looks for.
        Assert.Contains(editor.GetType("WelvoVan.Models.TimelineClip", true)!.GetField("HeroStabilizeEffectName")!.GetValue(null), names);
    }

    // A saved preset that goes away rebuilds its preset list; the user's selection, not the
    // list's first entry, is put back.
    [Fact]
    public void PresetListRebuild_PutsBackTheUsersSelection()
    {
        var editor = Export.FilterGraphExportTests.Editor;
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        var presets = RuntimeHelpers.GetUninitializedObject(editor.GetType("WelvoVan.Services.TransformationPresetService", true)!);
        var field = presets.GetType().GetField("_effectPresets", Private)!;
        // The field gets a new empty instance of its own declared type, so the service has no
        // saved presets and is marked as initialised.
        field.SetValue(presets, Activator.CreateInstance(field.FieldType));
        presets.GetType().GetField("_isInitialized", Private)!.SetValue(presets, true);
        var inspector = editor.GetType("WelvoVan.ViewModels.InspectorViewModel", true)!;
        object vm = RuntimeHelpers.GetUninitializedObject(inspector);
        inspector.GetField("_transformationPresetService", Private)!.SetValue(vm, presets);

        // "Mine" is not among the new names { "Zoom", "Blur" }, so the list differs and must be
        // rebuilt; the expected result is the selection "Blur" and not the first entry "Zoom".
        var names = new ObservableCollection<string> { "Zoom", "Blur", "Mine" };
        string? restored = null;
        inspector.GetMethod("SyncTextAnimationList", Private)!.Invoke(vm,
            [names, "Fx", new[] { "Zoom", "Blur" }, "Blur", (Action<string>)(s => restored = s)]);
        Assert.Equal("Blur", restored);
    }

    // Editing one edge of a clip's crop effect keeps the clip's other crop edges.
    [Fact]
    public void CropEffectEdgeEdit_KeepsTheOtherEdges()
    {
        var editor = Export.FilterGraphExportTests.Editor;
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        // Parameter and property names come from parameterless static methods of q.ahb in the
        // editor's build, so the test uses the same strings as the editor.
        string Hidden(string name) => (string)editor.GetType("q.ahb", true)!.GetMethod(name)!.Invoke(null, null)!;
        dynamic left = Export.FilterGraphExportTests.New("Models.EffectParameter", ("Name", Hidden("wgd")), ("Value", 30.0));
        dynamic crop = Export.FilterGraphExportTests.New("Models.ClipEffect", ("Name", "Crop"), ("IsEnabled", true));
        crop.Parameters.Add(left);
        // Only CropTop is set on the clip, so it checks whether the edit of the other edge leaves
        // it alone.
        dynamic clip = Export.FilterGraphExportTests.New("Models.TimelineClip", ("CropTop", 20.0));
        clip.Effects.Add(crop);
        var inspector = editor.GetType("WelvoVan.ViewModels.InspectorViewModel", true)!;
        object vm = RuntimeHelpers.GetUninitializedObject(inspector);
        inspector.GetProperty("TargetClip")!.SetValue(vm, clip);
        // During playback the edit records no undo step, which needs WPF's dispatcher.
        object timeline = RuntimeHelpers.GetUninitializedObject(editor.GetType("WelvoVan.ViewModels.TimelineViewModel", true)!);
        timeline.GetType().GetField("_isPlaying", Private)!.SetValue(timeline, true);
        inspector.GetField("_timelineViewModel", Private)!.SetValue(vm, timeline);
        // A no-op preview request lets the handler finish without a preview window.
        inspector.GetField("_requestPreviewUpdate", Private)!.SetValue(vm, (Action)(() => { }));

        // The handler is called directly, as the parameter's PropertyChanged event would call it;
        // the parameter's value of 30 should arrive in CropLeft.
        inspector.GetMethod("OnEffectParameterPropertyChanged", Private)!.Invoke(vm, [left, new System.ComponentModel.PropertyChangedEventArgs(Hidden("tdy"))]);
        Assert.Equal(30.0, (double)clip.CropLeft);
        Assert.Equal(20.0, (double)clip.CropTop);
    }
}
