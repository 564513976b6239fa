using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;
using WelvoVan.Tests.Export;
using static WelvoVan.Tests.Export.FilterGraphExportTests;

namespace WelvoVan.Tests.Editor;

// File > Export XML (XmemlExportService) and File > Import XML (XmemlImportService) on the editor's build.
public class XmlExportTests
{
    private static readonly Assembly Editor = FilterGraphExportTests.Editor;

    [Fact]
    public void ThreeClipsAddedFromThePool_ExportToXmlAndImportBack()
    {
        string xml = Path.Combine(Directory.CreateTempSubdirectory("xml").FullName, "project.xml");
        var pool = Activator.CreateInstance(Editor.GetType("WelvoVan.ViewModels.MediaPoolViewModel", true)!,
            [New("Services.FFmpegService"), New("Services.DialogService")])!;
        var items = (IList)pool.GetType().GetProperty("MediaItems")!.GetValue(pool)!;
        for (int i = 0; i < 3; i++)
            items.Add(New("Models.MediaItem", ("Id", Guid.NewGuid()), ("FilePath", $"/media/clip{i}.mp4"), ("FileName", $"clip{i}.mp4"), ("Duration", TimeSpan.FromSeconds(2))));
        var timeline = New("ViewModels.TimelineViewModel");
        timeline.GetType().GetMethod("AddClips")!.Invoke(timeline, [items, 0, TimeSpan.Zero]);

        // MainViewModel's constructor applies the theme to the WPF application, which needs Windows;
        // the export reads only its timeline and pool.
        Type mainType = Editor.GetType("WelvoVan.ViewModels.MainViewModel", true)!;
        object main = RuntimeHelpers.GetUninitializedObject(mainType);
        mainType.GetField("_timelineViewModel", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(main, timeline);
        mainType.GetField("_mediaPoolViewModel", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(main, pool);
        Editor.GetType("WelvoVan.Services.XmemlExportService", true)!.GetMethod("Export")!.Invoke(null, [xml, main]);

        dynamic project = ((dynamic)Editor.GetType("WelvoVan.Services.XmemlImportService", true)!.GetMethod("Import")!.Invoke(null, [xml, null])!).Project;
        Assert.Equal(["clip0.mp4", "clip1.mp4", "clip2.mp4"], ((IEnumerable<dynamic>)project.Layers[0].Clips)
            .Select(c => (string)((IEnumerable<dynamic>)project.MediaItems).Single(m => m.Id == c.MediaItemId).FileName));
        Directory.Delete(Path.GetDirectoryName(xml)!, true);
    }
}
