using Xunit;

namespace WelvoVan.Tests.Editor;

/// <summary>The preview finds each catalog effect and parameter under the names its own tables read.</summary>
public class EffectNameJoinTests
{
    private static string Const(string type, string name) =>
        (string)Export.FilterGraphExportTests.Editor.GetType("WelvoVan.Models." + type, true)!.GetField(name)!.GetValue(null)!;

    [Fact]
    public void PreviewReadersFindTheCatalogsEffectsAndParameters()
    {
        var catalog = Export.FilterGraphExportTests.Editor.GetType("WelvoVan.Models.ClipEffectCatalog", true)!;
        foreach (var (effect, param) in new[]
        {
            (Const("BuiltInEffectNames", "Pixelate"), Const("BuiltInEffectParams", "Size")),
            (Const("BuiltInEffectNames", "EdgeSharpen"), Const("BuiltInEffectParams", "Intensity")),
            (Const("BuiltInEffectNames", "MotionBlur"), Const("BuiltInEffectParams", "Radius")),
            (Const("ClipEffectCatalog", "Sepia"), Const("ClipEffectCatalog", "ColorIntensity")),
            (Const("ClipEffectCatalog", "Crop"), Const("ClipEffectCatalog", "CropRotation")),
            (Const("ClipEffectCatalog", "Crop"), Const("ClipEffectCatalog", "Feather")),
            (Const("ClipEffectCatalog", "Crop"), Const("ClipEffectCatalog", "FeatherSoftness")),
            (Const("ClipEffectCatalog", "CurvesManual"), Const("ClipEffectCatalog", "ManualShadows")),
            (Const("ClipEffectCatalog", "CurvesManual"), Const("ClipEffectCatalog", "ManualMidtones")),
            (Const("ClipEffectCatalog", "CurvesManual"), Const("ClipEffectCatalog", "ManualHighlights")),
        })
        {
            var fx = catalog.GetMethod("CreateEffect")!.Invoke(null, new object[] { effect });
            Assert.True(fx != null, effect);
            Assert.True((bool)fx!.GetType().GetMethod("HasParam")!.Invoke(fx, new object[] { param })!, effect + " / " + param);
        }
    }
}
