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
        string dir = Directory.CreateTempSubdirectory("fs").FullName;
        object job = FilterGraphExportTests.New("Services.RenderPipeline.RenderJob", ("RangeEnd", TimeSpan.FromSeconds(1.06)), ("FrameRate", 25.0),
            ("CanvasWidth", 64), ("CanvasHeight", 36), ("OutputPath", Path.Combine(dir, "out.mp4")));
        var none = FilterGraphExportTests.Contexts();
        object encoder = FilterGraphExportTests.New("Services.RenderPipeline.DetectedEncoder", ("Name", "libx264"));
        await (Task)FilterGraphExportTests.Editor.GetType("WelvoVan.Services.RenderPipeline.UnifiedFrameServer", true)!.GetMethod("ExecuteAsync")!
            .Invoke(null, [job, none, none, encoder, "ffmpeg", dir, null, null, CancellationToken.None])!;

        // 1.06 s at 25 fps is 26.5 frames on the grid, so the frame server feeds 27 and all of them
        // are written (the -t is 1.08 s).
        using var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -count_frames -show_entries stream=nb_read_frames,color_space -of csv=p=0 \"{Path.Combine(dir, "out.mp4")}\"") { RedirectStandardOutput = true })!;
        Assert.Equal("bt709,27", probe.StandardOutput.ReadToEnd().Trim());
        Directory.Delete(dir, true);
    }

    [Fact]
    public void CrossfadeOfTwoPlainClips_TakesTheFrameServerWithTheIncomingClipOnTheOtherLaneAndOnTop()
    {
        string dir = Directory.CreateTempSubdirectory("fs").FullName, png = Path.Combine(dir, "red.png");
        Process.Start("ffmpeg", $"-v error -f lavfi -i color=red:s=64x36 -frames:v 1 \"{png}\"")!.WaitForExit();
        object Clip(double start, double head) => FilterGraphExportTests.New("Services.RenderPipeline.ClipRenderContext", ("SourcePath", png),
            ("StartTime", TimeSpan.FromSeconds(start)), ("Duration", TimeSpan.FromSeconds(2)), ("HeadOverlapSpan", TimeSpan.FromSeconds(head)));
        var clips = FilterGraphExportTests.Contexts(Clip(0.0, 0.0), Clip(1.5, 0.5));

        // The back-end chosen (PrecomputeStage) for an MP4 of clips with the default look "None".
        object job = FilterGraphExportTests.New("Services.RenderPipeline.RenderJob");
        Type stateType = FilterGraphExportTests.Editor.GetType("WelvoVan.Services.RenderPipeline.Stages.RenderJobState", true)!;
        object state = stateType.GetMethod("Of")!.Invoke(null, [job])!;
        stateType.GetProperty("Encoder")!.SetValue(state, FilterGraphExportTests.New("Services.RenderPipeline.DetectedEncoder", ("Name", "libx264")));
        stateType.GetProperty("VisualContexts")!.SetValue(state, clips);
        object stage = FilterGraphExportTests.New("Services.RenderPipeline.Stages.PrecomputeStage");
        ((Task)stage.GetType().GetMethod("ibe")!.Invoke(stage, [job])!).Wait();
        Assert.True((bool)stateType.GetProperty("UseFrameServer")!.GetValue(state)!);

        // Its segments (BuildSegments), as the preview's: the incoming clip takes the track's other
        // lane, so both clips are decoded in the overlap, and the lower rank, so it is drawn on top.
        Assert.Equal(new[] { (0, 1), (1, 0) }, FilterGraphExportTests.Segments(clips, 1920, 1080, 1.0).Select(s => (s.TrackIndex, s.VisualRank)));
        Directory.Delete(dir, true);
    }
}
