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
        var added = (IList)timeline.GetType().GetMethod("AddClips")!.Invoke(timeline, [items, 0, TimeSpan.Zero])!;
        ((dynamic)added[1]!).Volume = 0.0;

        // MainViewModel's constructor applies the theme to the WPF application, which needs Windows;
        // the export reads only its timeline and pool.
        Type mainType = Editor.GetType("WelvoVan.ViewModels.MainViewModel", true)!;
        object main = RuntimeHelpers.GetUninitializedObject(mainType);
        mainType.GetField("_timelineViewModel", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(main, timeline);
        mainType.GetField("_mediaPoolViewModel", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(main, pool);
        mainType.GetField("_projectFps", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(main, 30.0);
        Editor.GetType("WelvoVan.Services.XmemlExportService", true)!.GetMethod("Export")!.Invoke(null, [xml, main]);

        dynamic project = ((dynamic)Editor.GetType("WelvoVan.Services.XmemlImportService", true)!.GetMethod("Import")!.Invoke(null, [xml, null])!).Project;
        var clips = ((IEnumerable<dynamic>)project.Layers[0].Clips).ToList();
        Assert.Equal(["clip0.mp4", "clip1.mp4", "clip2.mp4"], clips
            .Select(c => (string)((IEnumerable<dynamic>)project.MediaItems).Single(m => m.Id == c.MediaItemId).FileName));
        // A whole 30 fps is not NTSC's 29.97, which would stretch every clip time by 1.001.
        Assert.Equal(30.0, (double)project.FrameRate);
        Assert.Equal(TimeSpan.FromSeconds(2), (TimeSpan)clips[1].StartTime);
        // The editor takes the imported clips in through ProjectService.ToTimelineClip, as it opens a project.
        var media = Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(typeof(Guid), Editor.GetType("WelvoVan.Models.MediaItem", true)!));
        dynamic muted = Editor.GetType("WelvoVan.Services.ProjectService", true)!.GetMethod("ToTimelineClip", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [clips[1], media, 1920, 1080, ""])!;
        Assert.Equal(0.0, (double)muted.Volume);
        Directory.Delete(Path.GetDirectoryName(xml)!, true);
    }

    [Theory]
    [InlineData("0.5", 0.5)]
    // A negative level is no linear gain but a cut in dB.
    [InlineData("-1", 0.891)]
    public void AudioLevelsFilterByItsEffectId_SetsTheImportedClipsVolume(string level, double volume)
    {
        // An audio clip as another editor writes it, with no dfx block: its Audio Levels filter is
        // known by the effectid "audiolevels", which the import prefers to the name.
        string xml = Path.Combine(Directory.CreateTempSubdirectory("xml").FullName, "other.xml");
        File.WriteAllText(xml, $"""
            <xmeml version="4"><sequence><name>s</name><rate><timebase>25</timebase></rate><duration>50</duration><media><audio><track>
            <clipitem id="a1"><name>tone</name><start>0</start><end>50</end><in>0</in><out>50</out>
            <file id="f1"><name>tone.wav</name><pathurl>file:///media/tone.wav</pathurl><media><audio/></media></file>
            <filter><effect><name>Audio Levels</name><effectid>audiolevels</effectid>
            <parameter><parameterid>level</parameterid><name>Level</name><value>{level}</value></parameter></effect></filter>
            </clipitem></track></audio></media></sequence></xmeml>
            """);

        dynamic project = ((dynamic)Editor.GetType("WelvoVan.Services.XmemlImportService", true)!.GetMethod("Import")!.Invoke(null, [xml, null])!).Project;
        Directory.Delete(Path.GetDirectoryName(xml)!, true);
        Assert.Equal(volume, (double)((IEnumerable<dynamic>)project.Layers[0].Clips).Single().Volume, 3);
    }
}
