/*
 * Runs the editor's ProjectCollectorService.CollectProjectAsync through reflection on two media
 * pool items that share one source file, and checks that a failed copy for the first item does not
 * stop the second from getting its own copy. The folder made under archive/media by the file's
 * name blocks the first copy. MainViewModel is made without running its constructor, and only its
 * timeline, pool and frame rate fields are filled in.
 */
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;
using WelvoVan.Tests.Export;
using static WelvoVan.Tests.Export.FilterGraphExportTests;

namespace WelvoVan.Tests.Editor;

// File > Collect Project (ProjectCollectorService) on the editor's build.
public class CollectProjectTests
{
    private static readonly Assembly Editor = FilterGraphExportTests.Editor;

    [Fact]
    public async Task SharedFileThatFailsToCopy_IsCopiedAgainForTheNextItem()
    {
        string dir = Directory.CreateTempSubdirectory("collect").FullName;
        string source = Path.Combine(dir, "clip.mp4");
        File.WriteAllText(source, "video");
        // A folder by the file's name in the archive's media folder makes the first copy fail.
        Directory.CreateDirectory(Path.Combine(dir, "archive", "media", "clip.mp4"));
        // The pool's constructor takes the editor's FFmpegService and DialogService, made through
        // the shared New helper.
        var pool = Activator.CreateInstance(Editor.GetType("WelvoVan.ViewModels.MediaPoolViewModel", true)!,
            [New("Services.FFmpegService"), New("Services.DialogService")])!;
        var items = (IList)pool.GetType().GetProperty("MediaItems")!.GetValue(pool)!;
        // Each item has its own Id but the same FilePath, so the second item reaches the same file
        // after the first copy has failed.
        for (int i = 0; i < 2; i++)
            items.Add(New("Models.MediaItem", ("Id", Guid.NewGuid()), ("FilePath", source), ("FileName", "clip.mp4"), ("Duration", TimeSpan.FromSeconds(2))));

        Type mainType = Editor.GetType("WelvoVan.ViewModels.MainViewModel", true)!;
        object main = RuntimeHelpers.GetUninitializedObject(mainType);
        mainType.GetField("_timelineViewModel", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(main, New("ViewModels.TimelineViewModel"));
        mainType.GetField("_mediaPoolViewModel", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(main, pool);
        mainType.GetField("_projectFps", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(main, 30.0);
        await (Task)Editor.GetType("WelvoVan.Services.ProjectCollectorService", true)!.GetMethod("CollectProjectAsync")!
            .Invoke(null, [main, Path.Combine(dir, "archive", "project.flex"), New("Services.CollectProjectOptions"), false])!;

        // The first item's copy failed, so its path must still be the original source.
        Assert.Equal(source, (string)((dynamic)items[0]!).FilePath);
        // Reading the text shows that the second item's new path is a real copy of the file, with
        // the content "video".
        Assert.Equal("video", File.ReadAllText((string)((dynamic)items[1]!).FilePath));
        Directory.Delete(dir, true);
    }
}
