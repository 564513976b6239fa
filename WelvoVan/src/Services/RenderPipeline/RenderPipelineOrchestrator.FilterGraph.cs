using System.Globalization;
using System.IO;
using WelvoVan.Models;

namespace WelvoVan.Services.RenderPipeline;

/// <summary>
/// The ffmpeg filter-graph back-end: one input and one labelled chain per clip (and an input per
/// mask matte), overlaid, or blended for a clip with a blend mode, in stacking order on a black
/// canvas of the job's size, plus the audio mix. Used for the video jobs
/// the frame server does not take and for the GIF, APNG and image-sequence stems.
/// </summary>
public static partial class RenderPipelineOrchestrator
{
    private static CultureInfo Invariant => ArgumentCulture;

    internal static (List<string> inputs, List<string> filters, string outputMap, string audioMap) BuildFFmpegFilters(
        RenderJob job, List<ClipRenderContext> visualClips, List<ClipRenderContext> audioClips, string tempDir)
    {
        int w = Math.Max(2, job.CanvasWidth & ~1), h = Math.Max(2, job.CanvasHeight & ~1);
        double fps = job.FrameRate > 0 ? job.FrameRate : 30.0;
        double duration = job.GridDuration;
        // Positions and offsets are stored in project pixels; the output may be smaller or larger.
        double scaleFactor = job.ResolvedProjectCanvasWidth > 0 ? (double)w / job.ResolvedProjectCanvasWidth : 1.0;
        var inputs = new List<string>();
        var filters = new List<string> { $"color=c=black:s={w}x{h}:r={job.FrameRateStr}:d={F(duration)},format=rgba[base0]" };
        var bridgedEdges = new HashSet<(Guid, bool)>();
        // Two overlapping clips of a track are joined by one xfade instead of fading each on its own.
        var bridges = FindCrossfadeBridges(visualClips, bridgedEdges);
        var outgoing = new Dictionary<ClipRenderContext, (string Label, double Start)>();

        string baseLabel = "[base0]";
        int clipIndex = 0;
        // CollectRenderableClips sorts back to front, so each clip is overlaid on those before it.
        foreach (var clip in visualClips)
        {
            string path = !string.IsNullOrEmpty(clip.CapturedSequencePath) ? clip.CapturedSequencePath! : clip.EffectiveSourcePath;
            double start = (clip.StartTime - job.RangeStart).TotalSeconds;
            double end = (clip.EndTime - job.RangeStart).TotalSeconds;
            if (clip.SkipVideo || string.IsNullOrEmpty(path) || end <= 0 || start >= duration) continue;

            inputs.Add(BuildClipInput(clip, path, fps, Math.Max(0.0, -start)));
            string clipInput = $"[{inputs.Count - 1}:v]";
            // Each enabled mask that MaskingStage rasterized is an input of its own, for the chain's alphamerge step.
            foreach (var e in clip.Effects)
            {
                e.MaskInputIndex = e.IsEnabled && File.Exists(e.RasterizedMaskPath) ? inputs.Count : null;
                if (e.MaskInputIndex != null) inputs.Add($"-i \"{e.RasterizedMaskPath}\"");
            }
            string outLabel = string.Empty;
            BuildClipFilterChain(clip, filters, bridgedEdges, ref outLabel, w, h, clipInput, fps, clipIndex == 0,
                TimeSpan.FromSeconds(start), clipIndex, $"track{clip.TrackIndex}", null, tempDir, scaleFactor);
            // The clip a crossfade leads into joins the outgoing clip's held-back chain, drawn from that clip's start.
            // xfade takes frames of one size, so each side (a turned clip is larger) is centred on the canvas as the overlay centres it.
            if (bridges.Find(b => b.Next == clip) is { } into && outgoing.Remove(into.Prev, out var from))
            {
                string fit = $"pad='max(iw,{w})':'max(ih,{h})':(ow-iw)/2:(oh-ih)/2:color=black@0,crop={w}:{h}";
                filters.Add($"{from.Label}{fit}[xa{clipIndex}];{outLabel}{fit}[xb{clipIndex}];[xa{clipIndex}][xb{clipIndex}]xfade=transition={into.XFade}:duration={F(into.OverlapSeconds)}:offset={F(start - Math.Max(0.0, from.Start))}[xf{clipIndex}]");
                (outLabel, start) = ($"[xf{clipIndex}]", from.Start);
            }
            // A clip that crossfades into a later one within the range waits for it.
            if (bridges.Find(b => b.Prev == clip) is { } onward && onward.NextIndex > onward.PrevIndex && (onward.Next.StartTime - job.RangeStart).TotalSeconds < duration)
            {
                outgoing[clip] = (outLabel, start);
                clipIndex++;
                continue;
            }

            // Clips that went through the post-transform path already carry their placement.
            bool placed = clip.IsTransformBeforeMask || clip.HasPostTransformEffects;
            var (ox, oy) = placed ? (0.0, 0.0) : ComputePlacementOffset(clip, scaleFactor);
            string x = $"(W-w)/2+{F(ox)}", y = $"(H-h)/2+{F(oy)}";
            // Keyframed positions run on the export range's time base, which is the overlay's t.
            if (!placed && !ShouldRetainSingleMotionExprForOptimizedPath(clip))
            {
                if (!string.IsNullOrWhiteSpace(clip.MotionShiftXExpr)) x += $"+{F(scaleFactor)}*({clip.MotionShiftXExpr})";
                if (!string.IsNullOrWhiteSpace(clip.MotionShiftYExpr)) y += $"+{F(scaleFactor)}*({clip.MotionShiftYExpr})";
            }
            // A clip shows from its start up to, not at, its end, as the preview's segments do.
            string next = $"[base{clipIndex + 1}]", enable = $"enable='gte(t,{F(Math.Max(0.0, start))})*lt(t,{F(end)})'";
            string? mode = FFmpegFilterGenerator.MapBlendModeToFFmpeg(clip.BlendMode);
            if (mode == null)
                filters.Add($"{baseLabel}{outLabel}overlay=x='{x}':y='{y}':eval=frame:{enable}{next}");
            else
            {
                // A blend mode: the clip is placed on a clear canvas and blended over what lies below (the
                // first input, as StackBlender's destination) at its opacity, in RGB; the result is kept
                // where the clip covers.
                int n = clipIndex;
                filters.Add($"color=c=black@0:s={w}x{h}:r={job.FrameRateStr}:d={F(duration)},format=rgba[cv{n}]");
                filters.Add($"[cv{n}]{outLabel}overlay=x='{x}':y='{y}':eval=frame:format=auto:{enable},format=gbrap,split[pa{n}][pb{n}]");
                filters.Add($"{baseLabel}format=gbrap,split[ba{n}][bb{n}]");
                filters.Add($"[ba{n}][pa{n}]blend=all_mode={mode}:all_opacity={F(Math.Clamp(clip.Opacity, 0.0, 1.0))}[bl{n}]");
                filters.Add($"[pb{n}]alphaextract[am{n}]");
                filters.Add($"[bl{n}][am{n}]alphamerge[bm{n}]");
                filters.Add($"[bb{n}][bm{n}]overlay=format=auto:{enable}{next}");
            }
            baseLabel = next;
            clipIndex++;
        }
        // HD output is tagged BT.709 (BuildNativeCodecArgs), so it is converted with that matrix too.
        string hdMatrix = h >= 720 || w >= 1280 ? "scale=out_color_matrix=bt709:out_range=tv," : string.Empty;
        filters.Add($"{baseLabel}{hdMatrix}format=yuv420p[vout]");

        string audioMap = job.IncludeAudio ? BuildAudioMix(job, audioClips, inputs, filters) : string.Empty;
        return (inputs, filters, "-map \"[vout]\"", audioMap);
    }

    /// <summary>The ffmpeg input of one clip: a looped still, a frame sequence, or the used window of a video as stored (the chain turns it by its SourceRotation, as the preview does).</summary>
    private static string BuildClipInput(ClipRenderContext clip, string path, double fps, double headTrim)
    {
        double length = Math.Max(0.01, clip.Duration.TotalSeconds - headTrim);
        if (clip.IsStillForRead)
            return $"-loop 1 -framerate {F(fps)} -t {F(length)} -i \"{path}\"";
        if (path.Contains('%'))
            return $"-framerate {F(fps)} -i \"{path}\"";
        double speed = Math.Abs(clip.Speed) > 0.0001 ? Math.Abs(clip.Speed) : 1.0;
        double from = clip.SourceStartTime.TotalSeconds + (clip.IsReversed ? 0.0 : headTrim * speed);
        return $"-noautorotate -ss {F(from)} -t {F(length * speed)} -i \"{path}\"";
    }

    /// <summary>
    /// Builds one clip's chain from <paramref name="inputLabel"/>: the visual filters, its fades,
    /// then the shift to its place on the output timeline. The chain is added to
    /// <paramref name="filters"/> and its label handed back in <paramref name="outputLabel"/>.
    /// </summary>
    private static void BuildClipFilterChain(
        ClipRenderContext clip,
        List<string> filters,
        HashSet<(Guid, bool)>? bridgedEdges,
        ref string outputLabel,
        int outputWidth,
        int outputHeight,
        string inputLabel,
        double fps,
        bool isFirstClip,
        TimeSpan offset,
        int clipIndex,
        string? trackBaseName,
        List<string>? graphicOpacityParts,
        string? tempDir = null,
        double scaleFactor = 1.0)
    {
        // The crop is cut from the source, as the frame server does; then the source is fitted inside
        // the canvas, so the scale step keeps its aspect ratio.
        // The chain's t is the clip's own time (keyed turns and scales and the fades run on it): a head
        // that the input left out, where the range begins inside the clip, is put back in its timestamps.
        double headTrim = Math.Max(0.0, -offset.TotalSeconds), speed = Math.Abs(clip.Speed) > 0.0001 ? clip.Speed : 1.0;
        var chain = new List<string> { $"setpts=PTS-STARTPTS+{F(headTrim * (clip.HasSpeedEffect ? Math.Abs(speed) : 1.0))}/TB", $"format=rgba{BuildSourceCrop(clip)},scale={outputWidth}:{outputHeight}:force_original_aspect_ratio=decrease," +
            $"pad={outputWidth}:{outputHeight}:(ow-iw)/2:(oh-ih)/2:color=black@0" };
        string currentLabel = inputLabel;
        // The clip starts at offset on the output timeline (before 0 when the range begins inside it).
        ApplyClipVisualFiltersWithPostTransform(clip, chain, filters, ref currentLabel, outputWidth, outputHeight, string.Empty,
            speed, false, offset, clipIndex, null, null, tempDir, scaleFactor, fps);

        AppendFadeFilters(clip, chain, graphicOpacityParts, ref currentLabel, clipIndex, outputWidth, outputHeight,
            trackBaseName ?? string.Empty,
            extendedHead: bridgedEdges?.Contains((clip.ClipId, true)) == true,
            extendedTail: bridgedEdges?.Contains((clip.ClipId, false)) == true);

        // The clip's frames from the range's start on start at its place on the output timeline.
        chain.Add($"fps={F(fps)},trim=start={F(headTrim)},setpts=PTS-STARTPTS+{F(Math.Max(0.0, offset.TotalSeconds))}/TB");
        outputLabel = $"[clip{clipIndex}]";
        filters.Add(currentLabel + Chain(chain) + outputLabel);
    }

    /// <summary>Steps of one chain: some end in ';' (flips, copy); inside one chain every step is separated by ','.</summary>
    private static string Chain(IEnumerable<string> steps) =>
        string.Join(",", steps.Select(f => f.Trim().TrimEnd(';')).Where(f => f.Length > 0));

    /// <summary>
    /// The crop of the 2D path, on the source frame: crop amounts are percentages of each edge, and
    /// the cut-away part becomes transparent.
    /// </summary>
    private static string BuildSourceCrop(ClipRenderContext clip)
    {
        if (clip.IsTransformBypassed || clip.IsSpace3D || !string.IsNullOrEmpty(clip.CapturedSequencePath) ||
            !(clip.CropLeft > 0.01 || clip.CropTop > 0.01 || clip.CropRight > 0.01 || clip.CropBottom > 0.01)) return string.Empty;
        double l = clip.CropLeft / 100.0, t = clip.CropTop / 100.0, r = clip.CropRight / 100.0, b = clip.CropBottom / 100.0;
        return $",geq=r='r(X,Y)':g='g(X,Y)':b='b(X,Y)':a='alpha(X,Y)*between(X/W,{F(l)},{F(1 - r)})*between(Y/H,{F(t)},{F(1 - b)})'";
    }

    /// <summary>A clip's audio fades, which run on its own time: a head left out before the range is put back in the timestamps around them.</summary>
    private static IEnumerable<string> BuildClipTimeAudioFades(ClipRenderContext clip, double headTrim) => headTrim > 0
        ? [$"asetpts=PTS-STARTPTS+{F(headTrim)}/TB", .. RenderPipelinePatch.BuildAudioFadeFilters(clip), "asetpts=PTS-STARTPTS"]
        : RenderPipelinePatch.BuildAudioFadeFilters(clip);

    /// <summary>Mixes every audible clip into [aout]; returns the map argument, or empty when none is audible.</summary>
    private static string BuildAudioMix(RenderJob job, List<ClipRenderContext> audioClips, List<string> inputs, List<string> filters)
    {
        var labels = new List<string>();
        foreach (var s in audioClips)
        {
            double start = (s.StartTime - job.RangeStart).TotalSeconds;
            double end = (s.EndTime - job.RangeStart).TotalSeconds;
            if (s.SkipAudio || !s.HasAudio || string.IsNullOrEmpty(s.SourcePath) || end <= 0 || start >= job.GridDuration) continue;
            double headTrim = Math.Max(0.0, -start);
            inputs.Add(BuildClipInput(s, s.SourcePath!, job.FrameRate, headTrim));
            var chain = new List<string> { "asetpts=PTS-STARTPTS" };
            if (s.HasSpeedEffect && job.RetimeAudio)
            {
                double k = s.Speed;
                for (; k < 0.5; k /= 0.5) chain.Add("atempo=0.5");
                for (; k > 2.0; k /= 2.0) chain.Add("atempo=2.0");
                chain.Add("atempo=" + FormatAudioFilterValue(k));
            }
            if (s.IsReversed) chain.Add("areverse");
            if (s.HasVolume) chain.Add("volume=" + FormatVolumeFilterValue(s.Volume));
            if (s.HasPan) chain.Add(FFmpegFilterGenerator.BuildAudioPanFilter(s.Pan));
            chain.AddRange(s.Effects.Where(e => e.IsEnabled && Constants.EffectToAudioFilter.ContainsKey(e.EffectType)).Select(BuildAudioFilterString));
            chain.AddRange(BuildClipTimeAudioFades(s, headTrim));
            long delayMs = (long)Math.Round(Math.Max(0.0, start) * 1000.0);
            if (delayMs > 0) chain.Add($"adelay={delayMs}|{delayMs}");
            chain.Add("aformat=sample_rates=48000:channel_layouts=stereo");
            string label = $"[a{labels.Count}]";
            filters.Add($"[{inputs.Count - 1}:a]" + string.Join(",", chain.Where(f => !string.IsNullOrEmpty(f))) + label);
            labels.Add(label);
        }
        if (labels.Count == 0) return string.Empty;
        filters.Add(labels.Count == 1
            ? $"{labels[0]}atrim=end={FormatInvariantFloat(job.GridDuration)}[aout]"
            : $"{string.Join("", labels)}amix=inputs={labels.Count}:duration=longest:dropout_transition=0:normalize=0,atrim=end={FormatInvariantFloat(job.GridDuration)}[aout]");
        return "-map \"[aout]\"";
    }

    /// <summary>
    /// The transform step of the 2D path: the 3D tilt as a perspective warp of the frame corners,
    /// the rotation and the keyframed scale (the crop was cut from the source, see BuildSourceCrop).
    /// </summary>
    private static void ApplyClipTransform(ClipRenderContext clip, List<string> videoFilters, int width, int height, string outputLabel, double scale)
    {
        if (clip.IsTransformBypassed) return;
        if (clip.Has3D && !clip.IsSpace3D)
        {
            double aspect = height > 0 ? (double)width / height : 16.0 / 9.0;
            string rotX = $"({(clip.MotionRotationXExpr ?? FmtD(clip.RotationX))})*PI/180";
            string rotY = $"({(clip.MotionRotationYExpr ?? FmtD(clip.RotationY))})*PI/180";
            string scaleZ = clip.MotionScaleZExpr ?? FmtD(clip.ScaleZ > 0.001 ? clip.ScaleZ : 1.0);
            string Corner(double dx, double dy, int i) =>
                $"x{i}='{ComputeWarpX(dx, dy, aspect, 2.2, rotX, rotY, scaleZ, "1")}':y{i}='{ComputeWarpY(dx, dy, aspect, 2.2, rotX, rotY, scaleZ, "1")}'";
            videoFilters.Add("perspective=" + Corner(-0.5, -0.5, 0) + ":" + Corner(0.5, -0.5, 1) + ":" + Corner(-0.5, 0.5, 2) + ":" +
                             Corner(0.5, 0.5, 3) + ":sense=destination:interpolation=cubic:eval=frame");
        }
        double rotBase = clip.Rotation + clip.RotationZ;
        if (!string.IsNullOrEmpty(clip.MotionRotationExpr))
        {
            double staticOffset = clip.HasKeyframedPlacement ? clip.SourceRotation + clip.RotationZ : rotBase;
            string expr = Math.Abs(staticOffset) > 1e-9 ? $"({clip.MotionRotationExpr}+{FmtD(staticOffset)})" : clip.MotionRotationExpr!;
            // The output is the frame's diagonal square, so no angle cuts a corner off.
            videoFilters.Add($"rotate='({expr})*PI/180':c=none:ow='hypot(iw,ih)':oh='hypot(iw,ih)'");
        }
        else if (Math.Abs(rotBase) > 0.1)
        {
            string a = FmtD(rotBase * Math.PI / 180.0);
            videoFilters.Add($"rotate={a}:c=none:ow=rotw({a}):oh=roth({a})");
        }
        // Keyframed scale, on the clip's own time, about the middle of the frame (the placement
        // keeps it centred).
        if (!string.IsNullOrWhiteSpace(clip.MotionScaleExpr))
            videoFilters.Add($"scale=w='max(2,iw*({clip.MotionScaleExpr}))':h='max(2,ih*({clip.MotionScaleExpr}))':eval=frame");
    }

    /// <summary>The static shift of a clip on the canvas, in output pixels.</summary>
    private static (double dx, double dy) ComputeLocalShift(ClipRenderContext clip, double scale) => ComputePlacementOffset(clip, scale);

    /// <summary>
    /// True when the position motion is already carried by a zoom window. This back-end's chain has
    /// none (AppendClipMotionFilters is not part of it), so keyframed shifts always apply.
    /// </summary>
    private static bool ShouldRetainSingleMotionExprForOptimizedPath(ClipRenderContext clip) => false;

    /// <summary>
    /// Extra shift terms from a 3D tilt. The tilt turns the frame about its own centre, which stays
    /// in place, so there are none.
    /// </summary>
    private static (string rotX, string rotY) ComputeRotate3DOrMotionExprs(ClipRenderContext clip, TimeSpan startTime, int width, int height) =>
        (string.Empty, string.Empty);

    /// <summary>The filter of a clip's named Filter: a flip, or a LUT when the name is a LUT file.</summary>
    private static string ResolveLutPath(string filter)
    {
        if (filter == Constants.Filters.FlipH) return "hflip";
        if (filter == Constants.Filters.FlipV) return "vflip";
        if (string.IsNullOrEmpty(filter) || !File.Exists(filter)) return string.Empty;
        return $"lut3d=file='{filter.Replace('\\', '/').Replace(":", "\\:").Replace(",", "\\,")}'";
    }

    /// <summary>The clip's colour correction (see BuildCorrectionFilter), unless it is bypassed.</summary>
    private static string BuildColorAdjustFilterWithScale(ClipRenderContext clip, string? tempDir, int clipIndex) =>
        clip.IsColorAdjustBypassed ? string.Empty : BuildCorrectionFilter(clip, tempDir, clipIndex);

    /// <summary>
    /// True when a clip's fade kind is drawn by a clip-level transition pass. This back-end has none,
    /// so every kind (slides, pushes and zooms too) takes the clip's own fade pass.
    /// </summary>
    private static bool HasClipTransition(string? kind) => false;

    private static string ApplyEasing(string progressExpr, string? easing) => WrapEasedExpression(progressExpr, easing);

    internal static string ApplyClipKeyframeEasing(string progressExpr, string? easing) => WrapEasedExpression(progressExpr, easing);

    private static int CompareRenderOrder(ClipRenderContext a, ClipRenderContext b) => CompareClips(a, b);

    private static string BuildAudioFilterString(ClipEffect effect) => ClipEffectToFilter(effect);

    // The colour wheels: a hue and amount as red, green and blue offsets.
    private static double GetRYLocal(double hue, double amount) => WheelRedOffset(hue, amount);
    private static double GetMGLocal(double hue, double amount) => WheelGreenOffset(hue, amount);
    private static double GetGBLocal(double hue, double amount) => WheelBlueOffset(hue, amount);

    /// <summary>Adds one colorbalance option when its value is not zero, limited to the filter's -1..1.</summary>
    private static void AppendColorBalanceCmd(string option, double value, ref List<string> parts)
    {
        if (Math.Abs(value) > 0.001)
            parts.Add(option + "=" + Inv(Math.Clamp(value, -1.0, 1.0)));
    }

    private static (bool isAffine, double cz, (double x, double y) tl, (double x, double y) tr, (double x, double y) bl, (double x, double y) br)
        ProjectCorners(double posX, double posY, double posZ, double scale, double rotX, double rotY, double rotZ,
            double camX, double camY, double camZ, double camFov, double camPitch, double camYaw, double camRoll, bool camAutoCenter,
            double scenePitch, double sceneYaw, double sceneRoll, double camFocalLength, double pivotX, double pivotY, double pivotZ, int w, int h) =>
        AnalyzeStaticDataMosh3D(posX, posY, posZ, scale, rotX, rotY, rotZ, camX, camY, camZ, camFov, camPitch, camYaw, camRoll, camAutoCenter,
            scenePitch, sceneYaw, sceneRoll, camFocalLength, pivotX, pivotY, pivotZ, w, h);

    private static bool IsProjectionIdentity(IReadOnlyList<double> p0x, IReadOnlyList<double> p0y, IReadOnlyList<double> p1x, IReadOnlyList<double> p1y,
        IReadOnlyList<double> p2x, IReadOnlyList<double> p2y, IReadOnlyList<double> p3x, IReadOnlyList<double> p3y, int w, int h, double align) =>
        IsAshlarSafeStatic(p0x, p0y, p1x, p1y, p2x, p2y, p3x, p3y, w, h, align);

    // A frame corner (dx, dy in -0.5..0.5 of the frame) tilted about X and Y, scaled, and seen
    // through a pinhole at focal distance f (in frame heights). The expression forms give pixels (W, H).
    private static string ComputeWarpX(double dx, double dy, double aspect, double f, string rotX, string rotY, string scaleZ, string mult) =>
        $"(W/2+W/{F(aspect)}*{WarpX(dx, dy, aspect, rotX, rotY, scaleZ, mult)}*{WarpK(dx, dy, aspect, f, rotX, rotY, scaleZ, mult)})";

    private static string ComputeWarpY(double dx, double dy, double aspect, double f, string rotX, string rotY, string scaleZ, string mult) =>
        $"(H/2+H*{WarpY(dx, dy, aspect, rotX, rotY, scaleZ, mult)}*{WarpK(dx, dy, aspect, f, rotX, rotY, scaleZ, mult)})";

    private static string WarpX(double dx, double dy, double aspect, string rx, string ry, string s, string m) =>
        $"({F(dx * aspect)}*cos({ry})*{s}*{m})";

    private static string WarpY(double dx, double dy, double aspect, string rx, string ry, string s, string m) =>
        $"(({F(dy)}*cos({rx})-{F(-dx * aspect)}*sin({ry})*sin({rx}))*{s}*{m})";

    private static string WarpK(double dx, double dy, double aspect, double f, string rx, string ry, string s, string m) =>
        $"({F(f)}/({F(f)}+({F(dy)}*sin({rx})+{F(-dx * aspect)}*sin({ry})*cos({rx}))*{s}*{m}))";

    /// <summary>The same projection with constant angles (radians), as a position in 0..1 of the frame.</summary>
    private static (double dx, double dy) ComputeWarpCornerCoords(double dx, double dy, double rotX, double rotY, double rotZ, double depth, double aspect, double f)
    {
        double x = dx * aspect, y = dy;
        (x, y) = (x * Math.Cos(rotZ) - y * Math.Sin(rotZ), x * Math.Sin(rotZ) + y * Math.Cos(rotZ));
        double z = -x * Math.Sin(rotY);
        x *= Math.Cos(rotY);
        (y, z) = (y * Math.Cos(rotX) - z * Math.Sin(rotX), y * Math.Sin(rotX) + z * Math.Cos(rotX));
        double k = f / (f + z * depth);
        return (0.5 + x * depth * k / aspect, 0.5 + y * depth * k);
    }

    /// <summary>Depth-of-field alpha terms of a Space3D clip, one per blur event.</summary>
    private sealed class StrBuildBlur3D
    {
        public string DofStr = string.Empty;
        /// <summary>Playback speed: event times are in source seconds.</summary>
        public double fps = 1.0;
        public string GetDof3DBlurChange((double Time, double Blur) e) => $"{F(e.Blur)}*gte(t,{F(e.Time / fps)})";
    }
}
