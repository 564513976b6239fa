using System.Collections;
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
}
