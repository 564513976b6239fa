using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

namespace WelvoVan.Tests.Export;

// The export's ffmpeg filter graph (RenderPipelineOrchestrator.BuildFFmpegFilters) lives in the WPF
// editor, whose clip model needs WPF and can't be compiled into this net10.0 project. The editor's
// own build is loaded instead, and the graph it builds for clips made with lavfi runs through
// Debian's ffmpeg as VideoCompositionStage runs it.
public class FilterGraphExportTests : IDisposable
{
    private const int W = 320, H = 180;
    internal static readonly Assembly Editor = LoadEditor();
    private readonly string _dir = Directory.CreateTempSubdirectory("graph").FullName;
    private TimeSpan _from; // the export range's start

    public void Dispose() => Directory.Delete(_dir, true);

    private static Assembly LoadEditor()
    {
        string bin = AppContext.BaseDirectory.Replace(Path.Combine("tests", "WelvoVan.Tests", "bin"), Path.Combine("WelvoVan", "bin"))
            .TrimEnd(Path.DirectorySeparatorChar) + "-windows";
        return new EditorContext(bin).LoadFromAssemblyPath(Path.Combine(bin, "WelvoVan.dll"));
    }

    /// <summary>
    /// Loads the editor with WPF's own assemblies from the Windows runtime pack, so its models (MediaItem
    /// holds a Color) load here. Those assemblies are precompiled for Windows, so each is written again
    /// as plain IL, without its module initialiser, which starts Windows' C++ runtime. WelvoVan.Media
    /// is the tests' own copy, so the segments the frame server builds are the tests' type.
    /// </summary>
    private sealed class EditorContext(string bin) : AssemblyLoadContext
    {
        private static readonly string Wpf = typeof(EditorContext).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "WpfRuntime").Value!;

        protected override Assembly? Load(AssemblyName name)
        {
            string path = Path.Combine(Wpf, name.Name + ".dll");
            if (File.Exists(path))
            {
                using var wpf = Mono.Cecil.AssemblyDefinition.ReadAssembly(path, new() { AssemblyResolver = Resolver });
                wpf.MainModule.Attributes = Mono.Cecil.ModuleAttributes.ILOnly;
                wpf.MainModule.Architecture = Mono.Cecil.TargetArchitecture.I386;
                var module = wpf.MainModule.GetType("<Module>");
                module.Methods.Remove(module.Methods.FirstOrDefault(m => m.IsConstructor));
                var il = new MemoryStream();
                wpf.Write(il);
                il.Position = 0;
                return LoadFromStream(il);
            }
            path = Path.Combine(bin, name.Name + ".dll");
            return name.Name != "WelvoVan.Media" && File.Exists(path) ? LoadFromAssemblyPath(path) : null;
        }

        private static readonly Mono.Cecil.DefaultAssemblyResolver Resolver = NewResolver();
        private static Mono.Cecil.DefaultAssemblyResolver NewResolver()
        {
            var resolver = new Mono.Cecil.DefaultAssemblyResolver();
            resolver.AddSearchDirectory(Wpf);
            return resolver;
        }
    }

    internal static object New(string type, params (string Name, object Value)[] values)
    {
        object o = Activator.CreateInstance(Editor.GetType("WelvoVan." + type, true)!)!;
        foreach (var (name, value) in values) o.GetType().GetProperty(name)!.SetValue(o, value);
        return o;
    }

    /// <summary>A List&lt;ClipRenderContext&gt; of the clips, as the stages hand them on.</summary>
    internal static IList Contexts(params object[] clips)
    {
        var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(Editor.GetType("WelvoVan.Services.RenderPipeline.ClipRenderContext", true)!))!;
        foreach (var c in clips) list.Add(c);
        return list;
    }

    /// <summary>The frame server's segments of the clips (UnifiedFrameServer.BuildSegments) at an export size and its scale from the project.</summary>
    internal static List<WelvoVan.Media.TimelineSegment> Segments(IList clips, int w, int h, double posScale)
    {
        var built = Editor.GetType("WelvoVan.Services.RenderPipeline.UnifiedFrameServer", true)!
            .GetMethod("BuildSegments", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [clips, w, h, posScale])!;
        return (List<WelvoVan.Media.TimelineSegment>)built.GetType().GetField("Item1")!.GetValue(built)!;
    }

    internal static byte[] Run(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y " + args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var err = p.StandardError.ReadToEndAsync();
        var output = new MemoryStream();
        p.StandardOutput.BaseStream.CopyTo(output);
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err.Result);
        return output.ToArray();
    }

    internal string Make(string name, string lavfi)
    {
        string path = Path.Combine(_dir, name);
        Run($"-f lavfi -i \"{lavfi}\" -frames:v 10 {(name.EndsWith(".png") ? "-frames:v 1" : "-c:v libx264 -pix_fmt yuv444p -qp 0")} \"{path}\"");
        return path;
    }

    internal static object Clip(string path, int track, params (string, object)[] values) =>
        New("Services.RenderPipeline.ClipRenderContext", [("ClipId", Guid.NewGuid()), ("SourcePath", path), ("TrackIndex", track),
            ("Duration", TimeSpan.FromSeconds(1)), ("IsStillImage", path.EndsWith(".png")), ("IsTransformBeforeMask", true), .. values]);

    /// <summary>
    /// Builds and runs the graph of a 1 s, 10 fps, 320x180 export from _from; returns frame 5 (t = 0.5 s) as RGB,
    /// and writes the mixed audio from 0.45 to 0.55 s, when a clip has any, to frame.rgb.pcm.
    /// </summary>
    internal byte[] Export(params object[] clips)
    {
        var job = New("Services.RenderPipeline.RenderJob", ("RangeStart", _from), ("RangeEnd", _from + TimeSpan.FromSeconds(1)), ("FrameRate", 10.0), ("IncludeAudio", true),
            ("CanvasWidth", W), ("CanvasHeight", H));
        var list = Contexts(clips);
        var graph = Editor.GetType("WelvoVan.Services.RenderPipeline.RenderPipelineOrchestrator", true)!
            .GetMethod("BuildFFmpegFilters", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [job, list, list, _dir])!;
        var (inputs, filters) = ((List<string>)graph.GetType().GetField("Item1")!.GetValue(graph)!, (List<string>)graph.GetType().GetField("Item2")!.GetValue(graph)!);
        string audioMap = (string)graph.GetType().GetField("Item4")!.GetValue(graph)!;
        File.WriteAllText(Path.Combine(_dir, "filter.txt"), string.Join(";\n", filters));
        string frame = Path.Combine(_dir, "frame.rgb");
        Run($"{string.Join(" ", inputs)} -filter_complex_script \"{Path.Combine(_dir, "filter.txt")}\" -map \"[vout]\" -ss 0.5 -frames:v 1 -f rawvideo -pix_fmt rgb24 \"{frame}\"" +
            (audioMap.Length > 0 ? $" {audioMap} -ss 0.45 -t 0.1 -ac 1 -f f32le \"{frame}.pcm\"" : ""));
        return File.ReadAllBytes(frame);
    }

    /// <summary>The RGB of pixel (x, y) of an exported frame.</summary>
    internal static byte[] Px(byte[] rgb, int x, int y) => rgb[((y * W + x) * 3)..((y * W + x) * 3 + 3)];

    /// <summary>Pixel (x, y) of an exported frame is the expected RGB, each channel within the tolerance.</summary>
    private static void AssertPixel(byte[] rgb, int x, int y, int tolerance, params int[] expected) =>
        Assert.All(Px(rgb, x, y).Zip(expected), p => Assert.InRange(p.First, p.Second - tolerance, p.Second + tolerance));

    /// <summary>The indices of an exported frame's red pixels.</summary>
    private static List<int> Reds(byte[] rgb) => Enumerable.Range(0, W * H).Where(i => rgb[i * 3] > 200 && rgb[i * 3 + 2] < 60).ToList();

    [Fact]
    public void KeyframedTurnedCroppedMaskedClip_LandsWhereThePreviewPutsIt()
    {
        string matte = Make("matte.png", $"color=black:s={W}x{H},drawbox=x=0:y=0:w={W}:h=130:c=white:t=fill");
        var mask = New("Models.ClipEffect", ("Name", "Mask"), ("IsEnabled", true), ("RasterizedMaskPath", matte));
        var red = Clip(Make("red.mp4", $"color=red:s={W}x{H}:r=10"), 0, ("StartTime", TimeSpan.FromSeconds(0.2)), ("Scale", 0.5),
            ("IsUniformScale", true), ("CropLeft", 20.0), ("CenterPointX", 10.0), ("CenterPointY", 10.0),
            ("Rotation", 90.0), ("MotionRotationExpr", "(300*t)"), ("MotionScaleExpr", "(0.9-0.5*t)"), ("MotionShiftXExpr", "(80*t)"));
        ((IList)red.GetType().GetProperty("Effects")!.GetValue(red)!).Add(mask);

        byte[] rgb = Export(Clip(Make("blue.png", $"color=blue:s={W}x{H}"), 1), red);

        // At t = 0.5, 0.3 s into the clip (rotation and scale run on the clip's time, the shift on
        // the export's): the 160x90 clip with its source's left 20 % cut, scaled by 0.75 (0.375 in
        // all) and turned 90° still and 90° by key (the cut now on its right) about the anchor
        // (10, 10), so its middle moves by (10, 10)·(1 + 0.375) = (13.75, 13.75), and moved 40 px
        // right; the matte keeps y < 130.
        var reds = Reds(rgb);
        Assert.InRange(reds.Min(i => i % W), 152, 156);
        Assert.InRange(reds.Max(i => i % W), 245, 250);
        Assert.InRange(reds.Min(i => i / W), 68, 72);
        Assert.InRange(reds.Max(i => i / W), 127, 131);
        Assert.True(rgb[(10 * W + 10) * 3 + 2] > 200, "the matte must not cover the track below where the clip is not");
    }

    [Fact]
    public void DnxhdExport_IsEncodedAsTheFilterGraphBackEndRunsIt()
    {
        var job = New("Services.RenderPipeline.RenderJob", ("RangeEnd", TimeSpan.FromSeconds(1)), ("FrameRate", 10.0), ("CanvasWidth", W), ("CanvasHeight", H),
            ("Format", Enum.Parse(Editor.GetType("WelvoVan.Services.RenderPipeline.RenderOutputFormat", true)!, "MovDnxhd")));
        var list = Contexts(Clip(Make("red.png", $"color=red:s={W}x{H}"), 0));
        var orchestrator = Editor.GetType("WelvoVan.Services.RenderPipeline.RenderPipelineOrchestrator", true)!;
        dynamic graph = orchestrator.GetMethod("BuildFFmpegFilters", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [job, list, list, _dir])!;
        File.WriteAllText(Path.Combine(_dir, "filter.txt"), string.Join(";\n", (List<string>)graph.Item2));
        // VideoCompositionStage: the job's software encoder (SelectFor) and its arguments (BuildNativeCodecArgs).
        object encoder = Editor.GetType("WelvoVan.Services.RenderPipeline.HardwareEncoderDetector", true)!.GetMethod("SelectFor")!
            .Invoke(null, [job, Activator.CreateInstance(typeof(List<>).MakeGenericType(Editor.GetType("WelvoVan.Services.RenderPipeline.DetectedEncoder", true)!))])!;
        string codec = (string)orchestrator.GetMethod("BuildNativeCodecArgs", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [job, encoder, false])!;

        Run($"{string.Join(" ", (List<string>)graph.Item1)} -filter_complex_script \"{Path.Combine(_dir, "filter.txt")}\" {graph.Item3} {codec} -t 1 \"{Path.Combine(_dir, "out.mov")}\"");
    }

    [Fact]
    public void ImageSequences_AreNamedAsThePngSequenceFolderIs()
    {
        // Each sequence writes numbered frames into a folder named by ExtensionFor, not a video file's name.
        var formats = Editor.GetType("WelvoVan.Services.RenderPipeline.RenderOutputFormat", true)!;
        var ext = Editor.GetType("WelvoVan.Services.RenderPipeline.RenderJob", true)!.GetMethod("ExtensionFor")!;
        foreach (string format in new[] { "JpegSequence", "TiffSequence", "Exr16Sequence" })
            Assert.Equal(ext.Invoke(null, [Enum.Parse(formats, "PngSequence")]), ext.Invoke(null, [Enum.Parse(formats, format)]));
    }

    [Fact]
    public void HalfSizeClipWithAnchor_ShrinksTowardsItsAnchorAsThePreviewDoes()
    {
        var red = Clip(Make("red.mp4", $"color=red:s={W}x{H}:r=10"), 0, ("Scale", 0.5), ("IsUniformScale", true), ("CenterPointX", 40.0));

        byte[] rgb = Export(Clip(Make("blue.png", $"color=blue:s={W}x{H}"), 1), red);

        // The preview scales about the anchor 40 px right of the middle: the 160 px wide clip's
        // middle moves 40·(1-0.5) = 20 px right, to x = 100..260.
        var reds = Reds(rgb);
        Assert.InRange(reds.Min(i => i % W), 98, 102);
        Assert.InRange(reds.Max(i => i % W), 257, 261);
    }

    [Fact]
    public void PhoneClipWithRotationTag_IsTurnedOnceAsThePreviewTurnsIt()
    {
        string rot = Path.Combine(_dir, "rot.mp4");
        Run($"-i \"{Make("plain.mp4", $"color=blue:s={W}x{H}:r=10,drawbox=x=0:y=0:w=80:h=45:c=red:t=fill")}\" -c copy -metadata:s:v rotate=90 \"{rot}\"");

        // The probe reads the tag as 270°, which ClipRenderContext.FromClip adds to the clip's 0°.
        byte[] rgb = Export(Clip(rot, 0, ("Rotation", 270.0), ("SourceRotation", 270.0)));

        // The preview decodes the stored 320x180 frame, red in its top left, and turns it by 270°
        // once: it stands 180 wide at x = 70..250 with the red corner at its bottom left.
        var reds = Reds(rgb);
        Assert.InRange(reds.Min(i => i % W), 68, 72);
        Assert.InRange(reds.Max(i => i % W), 112, 117);
        Assert.InRange(reds.Min(i => i / W), 168, 173);
    }

    [Fact]
    public void FrameServerSegments_KeepAHalfSizeClipNearTheEdgeVisible()
    {
        // The frame server's segments (UnifiedFrameServer.BuildSegments) decide which layers its
        // compositor skips. A half-size clip 1300 px right on a 1920x1080 canvas spans 1780..2740,
        // so 140 px of it show in the preview.
        var clip = Clip(Make("red.png", $"color=red:s={W}x{H}"), 0, ("Scale", 0.5), ("ScaleX", 0.5), ("ScaleY", 0.5), ("IsUniformScale", true), ("PositionX", 1300.0));
        Assert.Equal(WelvoVan.Media.LayerOcclusion.Kind.Transparent, FrameServerCover(clip));
        // Exported at 1280x720, the same clip at full size stands 1300·2/3 = 867 px right and still
        // shows; left in project pixels it would lie past the canvas and be skipped.
        clip = Clip(Make("red.png", $"color=red:s={W}x{H}"), 0, ("PositionX", 1300.0));
        Assert.Equal(WelvoVan.Media.LayerOcclusion.Kind.Transparent, FrameServerCover(clip, 1280, 720, 1280 / 1920.0));
        // A 4:3 clip at scale 1 is fitted to 1440x1080 on a 1920x1080 canvas, so the track below
        // shows on either side and must not be skipped.
        Assert.Equal(WelvoVan.Media.LayerOcclusion.Kind.Transparent, FrameServerCover(Clip(Make("red.png", "color=red:s=240x180"), 0)));
    }

    /// <summary>How the frame server's compositor takes the clip's one segment (UnifiedFrameServer.BuildSegments) on a 1920x1080 canvas, or a given export size and its scale from the project.</summary>
    private static WelvoVan.Media.LayerOcclusion.Kind FrameServerCover(object clip, int w = 1920, int h = 1080, double posScale = 1.0) =>
        WelvoVan.Media.LayerOcclusion.Classify(Segments(Contexts(clip), w, h, posScale).Single(), w, h, out _);

    [Fact]
    public void BlendModeClip_MultipliesWhatLiesBelowAtItsOpacity()
    {
        var below = Clip(Make("below.png", $"color=0xC87828:s={W}x{H}"), 1);
        var top = Clip(Make("top.mp4", $"color=0x643BC8:s={W}x{H}:r=10"), 0, ("Scale", 0.5), ("IsUniformScale", true),
            ("BlendMode", "Multiply"), ("Opacity", 0.5));

        byte[] rgb = Export(below, top);

        // StackBlender: (200,120,40) + ((200,120,40)·(100,59,200)/255 - (200,120,40))·0.5 = (139,74,36); outside the clip, the colour below.
        AssertPixel(rgb, 160, 90, 5, 139, 74, 36);
        AssertPixel(rgb, 10, 10, 5, 200, 120, 40);
    }

    [Fact]
    public void SmallClipsColourCorrectionAndSlideFade_KeepTheTrackBelowAroundThem()
    {
        var below = Clip(Make("below.png", $"color=blue:s={W}x{H}"), 2);
        var graded = Clip(Make("grey.mp4", $"color=gray:s={W}x{H}:r=10"), 1, ("Scale", 0.5), ("IsUniformScale", true),
            ("Exposure", 0.5), ("ColorizeHue", 120.0), ("ColorizeSaturation", 100.0), ("ColorizeAmount", 100.0));
        var sliding = Clip(Make("red.mp4", $"color=red:s={W}x{H}:r=10"), 0, ("Scale", 0.25), ("IsUniformScale", true),
            ("PositionX", 120.0), ("Duration", TimeSpan.FromSeconds(10)), ("FadeOutDuration", TimeSpan.FromSeconds(10)),
            ("FadeOutTransition", "Slide Left"), ("FadeOutEasing", "Elastic"));

        byte[] rgb = Export(below, graded, sliding);

        // The graded clip turns green and the area around it stays blue; 5 % into its elastic slide
        // fade-out (eased 1+2^-0.5·sin(-π/6) = 0.646), the red clip is at 0.354 over the blue.
        byte[] middle = Px(rgb, 160, 90);
        Assert.True(middle[1] > 2 * middle[0] && middle[1] > 2 * middle[2], "graded clip: " + string.Join(",", middle));
        Assert.True(Px(rgb, 10, 10)[2] > 200, "around the graded clip: " + string.Join(",", Px(rgb, 10, 10)));
        AssertPixel(rgb, 280, 90, 20, 90, 0, 165);
    }

    [Fact]
    public void ShadowsAtTheSlidersEndAndHue_LiftAndTurnAsThePreviewShaderDoes()
    {
        var turned = Clip(Make("orange.mp4", $"color=0xC87828:s={W}x{H}:r=10"), 1, ("Hue", 90.0));
        var lifted = Clip(Make("dark.mp4", $"color=0x1E1E1E:s={W}x{H}:r=10"), 0, ("Scale", 0.5), ("IsUniformScale", true), ("Shadows", 100.0));

        byte[] rgb = Export(turned, lifted);

        // ColorAdjustEffect.hlsl: shadows 100 puts 0.5 out at the quarter mark, so 30 is lifted to 60;
        // hue 90 turns (200,120,40) about the grey axis to (74,212,74).
        Assert.All(Px(rgb, 160, 90), p => Assert.InRange(p, 50, 85));
        AssertPixel(rgb, 10, 10, 15, 74, 212, 74);
    }

    [Fact]
    public void CrossfadeOfTwoClipsOnATrack_IsOneDissolveWithNoDipInItsMiddle()
    {
        var red = Clip(Make("red.mp4", $"color=red:s={W}x{H}:r=10"), 0, ("Duration", TimeSpan.FromSeconds(0.7)), ("TailOverlapSpan", TimeSpan.FromSeconds(0.4)));
        var blue = Clip(Make("blue.mp4", $"color=blue:s={W}x{H}:r=10"), 0, ("StartTime", TimeSpan.FromSeconds(0.3)), ("HeadOverlapSpan", TimeSpan.FromSeconds(0.4)));

        byte[] rgb = Export(red, blue);

        // Halfway through the 0.3..0.7 s overlap, the export's one xfade dissolve (FindCrossfadeBridges) shows each clip at one half.
        AssertPixel(rgb, 160, 90, 3, 128, 0, 128);
    }

    [Fact]
    public void RangeBeginningInsideClips_TheyKeepTheirOwnTimeAndLeaveAtTheirOutPoint()
    {
        _from = TimeSpan.FromSeconds(2);
        string tone = Path.Combine(_dir, "tone.wav");
        Run($"-f lavfi -i sine=f=440:d=4 \"{tone}\"");
        var fadeOut = new (string, object)[] { ("Duration", TimeSpan.FromSeconds(4)), ("FadeOutDuration", TimeSpan.FromSeconds(2)), ("FadeOutTransition", "Fade"), ("FadeOutEasing", "Linear") };
        var below = Clip(Make("blue.png", $"color=blue:s={W}x{H}"), 2, ("Duration", TimeSpan.FromSeconds(4)));
        var turning = Clip(Make("red.png", $"color=red:s={W}x{H}"), 1, [("Scale", 0.5), ("IsUniformScale", true), ("MotionRotationExpr", "(36*t)"), .. fadeOut]);
        var ending = Clip(Make("green.png", $"color=lime:s={W}x{H}"), 0, ("Duration", TimeSpan.FromSeconds(2.5)), ("Scale", 0.25), ("IsUniformScale", true), ("PositionX", -120.0));
        var sound = Clip(tone, 0, [("HasAudio", true), ("SkipVideo", true), .. fadeOut]);

        byte[] rgb = Export(below, turning, ending, sound);

        // At 2.5 s, 2.5 s into each clip: the red clip has turned 90° (160x90 stands as 90x160, so it covers
        // (160, 30)) and is 1/4 through its fade-out (0.75 over blue); the green clip ended at 2.5 s, so the
        // blue below shows where it stood; the tone (amplitude 1/8) is at cos(π/8) = 0.924 of it, on the
        // preview's equal-power fade-out (FadeEvaluation.CalculateAudioGain).
        AssertPixel(rgb, 160, 30, 12, 191, 0, 64);
        AssertPixel(rgb, 40, 90, 12, 0, 0, 255);
        float[] pcm = new float[new FileInfo(Path.Combine(_dir, "frame.rgb.pcm")).Length / 4];
        Buffer.BlockCopy(File.ReadAllBytes(Path.Combine(_dir, "frame.rgb.pcm")), 0, pcm, 0, pcm.Length * 4);
        Assert.InRange(Math.Sqrt(pcm.Average(v => v * v)) * Math.Sqrt(2) * 8, 0.89, 0.96);
    }
}
