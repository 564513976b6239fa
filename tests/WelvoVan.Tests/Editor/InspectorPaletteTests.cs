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
        RuntimeHelpers.RunClassConstructor(inspector.TypeHandle);
        var palette = (IEnumerable)inspector.GetField("AllAvailableEffectsMaster")!.GetValue(null)!;
        var names = palette.Cast<object>().Select(e => (string)e.GetType().GetProperty("Name")!.GetValue(e)!).ToList();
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
        field.SetValue(presets, Activator.CreateInstance(field.FieldType));
        presets.GetType().GetField("_isInitialized", Private)!.SetValue(presets, true);
        var inspector = editor.GetType("WelvoVan.ViewModels.InspectorViewModel", true)!;
        object vm = RuntimeHelpers.GetUninitializedObject(inspector);
        inspector.GetField("_transformationPresetService", Private)!.SetValue(vm, presets);

        var names = new ObservableCollection<string> { "Zoom", "Blur", "Mine" };
        string? restored = null;
        inspector.GetMethod("SyncTextAnimationList", Private)!.Invoke(vm,
            [names, "Fx", new[] { "Zoom", "Blur" }, "Blur", (Action<string>)(s => restored = s)]);
        Assert.Equal("Blur", restored);
    }
}
