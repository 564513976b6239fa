using System.Collections;
using System.Diagnostics;
using Xunit;

namespace WelvoVan.Tests.Export;

// The frame server (UnifiedFrameServer.ExecuteAsync) of the editor's own build, run with an empty
// timeline through Debian's ffmpeg: it feeds the job's grid frame count, and its YUV is BT.709-tagged.
public class FrameServerExportTests
{
    [Fact]
    public async Task FrameServerWritesTheGridFrameCountWithBt709Tags()
    {
        var editor = FilterGraphExportTests.Editor;
        string dir = Directory.CreateTempSubdirectory("fs").FullName;
        object job = Activator.CreateInstance(editor.GetType("WelvoVan.Services.RenderPipeline.RenderJob", true)!)!;
        foreach (var (name, value) in new (string, object)[] { ("RangeEnd", TimeSpan.FromSeconds(1.06)), ("FrameRate", 25.0),
                     ("CanvasWidth", 64), ("CanvasHeight", 36), ("OutputPath", Path.Combine(dir, "out.mp4")) })
            job.GetType().GetProperty(name)!.SetValue(job, value);
        var none = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(editor.GetType("WelvoVan.Services.RenderPipeline.ClipRenderContext", true)!))!;
        object encoder = Activator.CreateInstance(editor.GetType("WelvoVan.Services.RenderPipeline.DetectedEncoder", true)!)!;
        encoder.GetType().GetProperty("Name")!.SetValue(encoder, "libx264");
        await (Task)editor.GetType("WelvoVan.Services.RenderPipeline.UnifiedFrameServer", true)!.GetMethod("ExecuteAsync")!
            .Invoke(null, [job, none, none, encoder, "ffmpeg", dir, null, null, CancellationToken.None])!;

        // 1.06 s at 25 fps is 26.5 frames on the grid, so 27 (the -t is 1.08 s); the frame server fed 26.
        using var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -count_frames -show_entries stream=nb_read_frames,color_space -of csv=p=0 \"{Path.Combine(dir, "out.mp4")}\"") { RedirectStandardOutput = true })!;
        Assert.Equal("bt709,27", probe.StandardOutput.ReadToEnd().Trim());
        Directory.Delete(dir, true);
    }
}
