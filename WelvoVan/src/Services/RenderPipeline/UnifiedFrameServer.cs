using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FFmpeg.AutoGen;
using WelvoVan.Media;
using WelvoVan.Media.Wpf;

namespace WelvoVan.Services.RenderPipeline;

public static class UnifiedFrameServer
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Every field takes part in both equality and hashing. A converter is reused only for an exact
    /// match of source size, source pixel format and target size.
    /// </summary>
    private readonly struct ConverterCacheKey : IEquatable<ConverterCacheKey>
    {
        public readonly int SrcW, SrcH, SrcFormat;
        public readonly int DstW, DstH;

        public ConverterCacheKey(int srcW, int srcH, int srcFormat, int dstW, int dstH)
        {
            SrcW = srcW; SrcH = srcH; SrcFormat = srcFormat; DstW = dstW; DstH = dstH;
        }

        public bool Equals(ConverterCacheKey o) =>
            SrcW == o.SrcW && SrcH == o.SrcH && SrcFormat == o.SrcFormat
            && DstW == o.DstW && DstH == o.DstH;

        public override bool Equals(object? obj) => obj is ConverterCacheKey o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(SrcW, SrcH, SrcFormat, DstW, DstH);
    }

    public static async Task ExecuteAsync(
        RenderJob job,
        IReadOnlyList<ClipRenderContext> visualContexts,
        IReadOnlyList<ClipRenderContext> audioContexts,
        DetectedEncoder encoder,
        string ffmpegPath,
        string tempDir,
        IProgress<RenderProgressInfo>? progressInfo,
        IProgress<double>? progress,
        CancellationToken ct)
    {
        void ReportProgress(double p, string stage)
        {
            progress?.Report(p);
            progressInfo?.Report(new RenderProgressInfo
            {
                Percentage = p,
                Stage = stage,
                TotalFrames = Math.Max(1L, job.FrameCount),
            });
        }

        ReportProgress(1, FrontendStrings.WireRed1Preparing);

        string wavPath = Path.Combine(tempDir, "audio.wav");
        bool hasAudio = false;

        // A failure in the audio mix is not fatal. hasAudio stays false, so no audio input is
        // added and the export continues without sound.
        try
        {
            hasAudio = await OfflineAudioRenderer.RenderAudioToWavAsync(audioContexts, job.RangeStart, job.RangeEnd, wavPath, ct);
            AppLogger.LogInfo($"[RenderPipeline] Translated UnifiedFrameServer audio mix. HasAudio: {hasAudio} at {wavPath}");
        }
        catch (Exception ex)
        {
            AppLogger.LogWarning($"[RenderPipeline] Audio mixer failure, proceeding silent: {ex.Message}");
        }

        ReportProgress(5, FrontendStrings.WireRed1DecoderIndexing);

        // Pre-flight: sanitize dimensions — FFmpeg requires even frame bounds
        int safeWidth = Math.Max(2, job.CanvasWidth & (~1));
        int safeHeight = Math.Max(2, job.CanvasHeight & (~1));

        // Positions and centre points are stored in project pixels; the output may be smaller or
        // larger, so they are scaled to it as the filter graph scales them.
        double posScale = job.ResolvedProjectCanvasWidth > 0 ? (double)safeWidth / job.ResolvedProjectCanvasWidth : 1.0;

        // Build segment list for the decode graph + layer compositor
        var (segments, contextLookup) = BuildSegments(visualContexts, job.CanvasWidth, job.CanvasHeight, posScale);
        var ranks = segments.ToDictionary(s => s.Id, s => s.VisualRank);
        AppLogger.LogInfo($"[RenderPipeline] Mapped {segments.Count} timeline segments (Canvas: {job.CanvasWidth}x{job.CanvasHeight}).");

        double rate = job.FrameRate > 0 ? job.FrameRate : 30.0;
        double rangeStartSec = job.RangeStart.TotalSeconds;
        double rangeEndSec = job.RangeEnd.TotalSeconds;
        // Frame count is the job's grid count (the -t below is its duration) and is never below
        // one, so an empty or inverted range still emits a single frame. Example: a 1.06 s range
        // at 25 fps gives 26.5, rounded up to 27 frames.
        long frameCount = Math.Max(1L, job.FrameCount);

        string gridStr = job.GridDuration.ToString("g", Inv);
        string encArgs = UnifiedFrameServer.BuildEncoderArgs(job, encoder, hasAudio);
        // ffmpeg has no -pad_v option; the WAV covers the whole range, so nothing is padded.
        string encArgsPad = string.Empty;
        string audioTrackStr = hasAudio ? $"-i \"{wavPath}\"" : string.Empty;

        string args =
            $"-y -f rawvideo -pix_fmt bgra -s {safeWidth}x{safeHeight} -r {job.FrameRateStr} " +
            $"-i - {audioTrackStr}{AppConstants.CommandLine}{encArgsPad}{AppConstants.CommandLine}{encArgs} " +
            // The BGRA frames are converted with the BT.709 matrix that the tags name.
            $"-vf scale=out_color_matrix=bt709:out_range=tv{RenderPipelineConstants.CodecHdrColorspace} " +
            $"-r {job.FrameRateStr} -video_track_timescale 11664000 -t {gridStr} \"{job.OutputPath}\"";

        AppLogger.LogInfo($"[RenderPipeline] Unified renderer assembled FFmpeg command args: {args}");

        var outputDir = Path.GetDirectoryName(job.OutputPath);
        if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
        {
            Directory.CreateDirectory(outputDir);
            AppLogger.LogInfo($"[RenderPipeline] Created output directory: {outputDir}");
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            Arguments = args,
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardError = true,
            RedirectStandardOutput = false,
        };

        using var process = new Process { StartInfo = startInfo };
        var ffmpegTail = new StringBuilder();
        const int TailMaxChars = 3000;
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (ffmpegTail)
            {
                // Only the first ~3000 characters are kept, so a chatty encoder cannot grow memory
                // without limit. Lines after the cap are dropped, not rotated, so the head of the
                // log is what gets reported. The lock is needed because this handler runs on a
                // different thread from the readers of the tail.
                if (ffmpegTail.Length < TailMaxChars) ffmpegTail.AppendLine(e.Data);
            }
        };

        if (!process.Start()) throw new InvalidOperationException(FrontendStrings.WireRed1FfmpegStartFailed);
        // Stderr must be drained asynchronously. If it is not, the encoder can block on a full
        // stderr pipe while this side blocks writing stdin.
        process.BeginErrorReadLine();

        // Pooled surfaces for output frames and converted layer frames, reused across frames.
        var surfacePool = new FrameSurfacePool(maxPooled: 8);
        var converterPool = new FrameSurfacePool(maxPooled: 4);

        // Converter cache keyed by source size/format and target size, so a FrameConverter
        // is created once per distinct shape instead of once per frame.
        var converterCache = new Dictionary<ConverterCacheKey, FrameConverter>();

        // Pre-load every rasterized-graphic surface up front.
        var rasterizedSurfaces = PreloadRasterizedSurfaces(visualContexts, safeWidth, safeHeight);

        // The GPU compositor is created before the try block and disposed last, after the finally
        // block has released the converters and surfaces.
        using var gpuCompositor = new GpuStackCompositor();
        try
        {
            // Build layer compositor
            using var compositor = new LayerVideoCompositor(segments, lookaheadSeconds: 0.2, prerollFrameCount: 6,
                canvasWidth: safeWidth, canvasHeight: safeHeight);

            using var inputStream = process.StandardInput.BaseStream;

            // Pre-allocated frame buffer (reused every frame)
            byte[] rowBuffer = new byte[safeWidth * safeHeight * 4];

            var sw = Stopwatch.StartNew();
            long lastReportedMs = 0;
            for (long i = 0; i < frameCount; i++)
            {
                // Cancel is checked once per frame.
                ct.ThrowIfCancellationRequested();

                // Liveness backstop: if FFmpeg exited mid-stream (codec/argument failure), the
                // next WriteAsync would otherwise throw a confusing IOException. Detect it
                // up-front and surface the captured stderr tail to the user.
                if (process.HasExited)
                {
                    throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.CurrentCulture, FrontendStrings.WireRed1FfmpegExitedPrematurely, process.ExitCode, ffmpegTail));
                }

                double currentTimelineTime = rangeStartSec + (i / rate);

                // Advance compositor (prefetch and ensure queue populated for current time)
                compositor.Process(currentTimelineTime);

                // Drain composited output as a layer stack (V1+V2+... PiP)
                using LayerCompositeResult? activeFrameResult = compositor.GetFrame(currentTimelineTime);

                // Acquire pooled BGRA output surface (reused across frames, not allocated per-frame)
                var outMap = surfacePool.Acquire(safeWidth, safeHeight);

                try
                {
                    ComposeActiveStackCached(activeFrameResult?.Stack, contextLookup, ranks, visualContexts,
                        currentTimelineTime, outMap, safeWidth, safeHeight,
                        converterCache, converterPool, rasterizedSurfaces, rate, gpuCompositor, posScale);

                    // Copy the native frame into the managed buffer and pump it straight into FFmpeg stdin
                    Marshal.Copy(outMap.Pointer, rowBuffer, 0, rowBuffer.Length);
                    // The buffer is reused as soon as this await completes, so the frame must be
                    // fully written before the next Marshal.Copy. Cancellation during the write
                    // throws, and the outer finally then kills the process.
                    await inputStream.WriteAsync(rowBuffer, 0, rowBuffer.Length, ct);
                }
                finally
                {
                    surfacePool.Return(outMap);
                }

                long currentMs = sw.ElapsedMilliseconds;
                // Reports are throttled to one every 100 ms so progress handlers are not flooded.
                // The last frame always reports, so the bar reaches its final value.
                if ((currentMs - lastReportedMs) >= 100 || i == frameCount - 1)
                {
                    lastReportedMs = currentMs;
                    // Render progress is mapped onto 10..100 because the earlier stages already
                    // reported 1 and 5. Example: frame 149 of 300 gives 10 + 150/300*90 = 55.
                    double renderPercentage = 10.0 + ((i + 1.0) / frameCount * 90.0);
                    // Frame 0 reports 0 fps, which avoids dividing by a near-zero elapsed time.
                    // After that, i counts the frames already finished before the current one.
                    double fps = i > 0 ? i / sw.Elapsed.TotalSeconds : 0.0;
                    progress?.Report(renderPercentage);
                    progressInfo?.Report(new RenderProgressInfo
                    {
                        Percentage = renderPercentage,
                        CurrentFrame = i + 1,
                        TotalFrames = frameCount,
                        Fps = Math.Round(fps, 1),
                        Stage = string.Format(System.Globalization.CultureInfo.CurrentCulture, FrontendStrings.WireRed1FrameCounterFps, i + 1, frameCount, fps),
                    });
                }
            }

            // EndOfStream - Completion Seal
            await inputStream.FlushAsync(ct);
            // Closing stdin is what signals end of input to the encoder. WaitForExitAsync would
            // block forever if this were skipped.
            inputStream.Close();
            await process.WaitForExitAsync(ct);

            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.CurrentCulture, FrontendStrings.WireRed1FfmpegFailuresReturnedExitCode, process.ExitCode, ffmpegTail));
            }

            ReportProgress(100, FrontendStrings.WireRed1FinalizingMp4);
            AppLogger.LogInfo($"[RenderPipeline] Unified rendering seal succeeded! Duration: {sw.Elapsed.TotalSeconds:F2}s, File: {job.OutputPath}");
        }
        finally
        {
            // Cancellation or an exception can leave the encoder still running on a half-written
            // file, so it is killed here. Kill failures are ignored because the process may exit
            // between the check and the call.
            if (!process.HasExited)
            {
                try { process.Kill(); } catch { }
            }

            // Each converter and surface is disposed inside its own try, so one failing dispose
            // does not leak the rest.
            foreach (var conv in converterCache.Values)
            {
                try { conv.Dispose(); }
                catch { }
            }
            converterCache.Clear();

            foreach (var s in rasterizedSurfaces.Values)
            {
                try { s.Dispose(); }
                catch { }
            }
            rasterizedSurfaces.Clear();

            try { surfacePool.Shutdown(); } catch { }
            try { converterPool.Shutdown(); } catch { }
        }
    }

    /// <summary>
    /// GPU-first per-frame compositor. Builds a single z-ordered unified layer list (video + graphic
    /// layers together), tries the GPU path via <see cref="GpuStackCompositor.TryCompositeUnified"/>
    /// which uploads, renders, and <b>reads back</b> into <paramref name="dst"/>'s mapping — so we don't
    /// run a CPU blend that just gets overwritten, nor pay a full CPU blend when the GPU picks up the
    /// whole stack. Falls through to the CPU blend when the GPU doesn't engage.
    /// </summary>
    private static unsafe void ComposeActiveStackCached(
        IReadOnlyList<LayerVideoEntry>? stack,
        Dictionary<long, ClipRenderContext> contextLookup,
        Dictionary<long, int> ranks,
        IReadOnlyList<ClipRenderContext> visualContexts,
        double currentTime,
        FrameSurface dst,
        int safeWidth, int safeHeight,
        Dictionary<ConverterCacheKey, FrameConverter> converterCache,
        FrameSurfacePool converterPool,
        Dictionary<string, FrameSurface> rasterizedSurfaces,
        double frameRate,
        GpuStackCompositor gpuCompositor,
        double posScale)
    {
        // Unified list — video and graphic layers must compete by z-order in the GPU path so the
        // smooth-zoom photo above a video track lands at compCtx.TrackIndex, not glued at the bottom.
        var unifiedInputs = new List<GpuStackCompositor.UnifiedLayerInput>();
        // Surfaces loaded on demand for graphic tracks are disposed after the GPU dispatch (or
        // CPU fallback) finishes consuming them.
        var graphicSurfacesToReturn = new List<FrameSurface>();

        try
        {
            // Video layers first.
            if (stack is not null)
            {
                for (int i = 0; i < stack.Count; i++)
                {
                    var e = stack[i];
                    if (e.Frame is null) continue;

                    LayerVideoEntry effectiveEntry = e;
                    // A segment with no context keeps the upstream entry unchanged. Only matched
                    // segments get per-frame motion evaluation.
                    if (contextLookup.TryGetValue(e.SegmentId, out var compCtx))
                    {
                        double elapsedInClip = currentTime - compCtx.StartTime.TotalSeconds;
                        var evaluated = ClipMotionEvaluator.Evaluate(compCtx, elapsedInClip);
                        // The segment's scale carries the clip's fit (BuildSegments); DrawTransformed
                        // fits the frame itself, so the fit is divided out with the clip's own scale.
                        var (fitW, fitH) = StackBlender.ComputeFittedSize(e.Frame.Width, e.Frame.Height, safeWidth, safeHeight);

                        // Rebuild the entry with the cycle-time-evaluated values. Every other field
                        // (visibility flags, crop, color grading, transitions, mask points, …) comes
                        // from the upstream LayerVideoEntry that LayerVideoCompositor produced. Its
                        // position and scale are the segment's (BuildSegments) moved and scaled by a
                        // slide, push or zoom transition; that change stays on the evaluated values.
                        effectiveEntry = new LayerVideoEntry
                        {
                            Frame = e.Frame,
                            Opacity = e.Opacity,
                            BlendMode = e.BlendMode,
                            HasAlpha = e.HasAlpha,
                            IsOccluder = e.IsOccluder,
                            Dest = e.Dest,
                            Src = e.Src,
                            FlipH = e.FlipH,
                            FlipV = e.FlipV,
                            TrackIndex = e.TrackIndex,
                            SegmentId = e.SegmentId,
                            RotationDegrees = evaluated.RotationDegrees,
                            PositionX = (evaluated.PositionX - compCtx.PositionX) * posScale + e.PositionX,
                            PositionY = (evaluated.PositionY - compCtx.PositionY) * posScale + e.PositionY,
                            ScaleX = evaluated.ScaleX * (e.ScaleX * safeWidth / fitW / (compCtx.IsUniformScale || compCtx.ScaleX <= 0 ? compCtx.Scale : compCtx.ScaleX)),
                            ScaleY = evaluated.ScaleY * (e.ScaleY * safeHeight / fitH / (compCtx.IsUniformScale || compCtx.ScaleY <= 0 ? compCtx.Scale : compCtx.ScaleY)),
                            CenterPointX = evaluated.CenterPointX * posScale,
                            CenterPointY = evaluated.CenterPointY * posScale,
                            CropLeft = e.CropLeft,
                            CropTop = e.CropTop,
                            CropRight = e.CropRight,
                            CropBottom = e.CropBottom,
                            Brightness = e.Brightness,
                            Contrast = e.Contrast,
                            Saturation = e.Saturation,
                            Temperature = e.Temperature,
                            Tint = e.Tint,
                            Exposure = e.Exposure,
                            Gamma = e.Gamma,
                            Hue = e.Hue,
                            Grayscale = e.Grayscale,
                            Sepia = e.Sepia,
                            InvertColors = e.InvertColors,
                            CropCornerRadius = e.CropCornerRadius,
                            CropFeather = e.CropFeather,
                            SharpenAmount = evaluated.SharpenAmount,
                            PixelateSize = evaluated.PixelateSize,
                            ChromakeyEnabled = e.ChromakeyEnabled,
                            ChromakeyR = e.ChromakeyR,
                            ChromakeyG = e.ChromakeyG,
                            ChromakeyB = e.ChromakeyB,
                            ChromakeySimilarity = e.ChromakeySimilarity,
                            ChromakeySmoothness = e.ChromakeySmoothness,
                            TransitionKind = e.TransitionKind,
                            TransitionProgress = e.TransitionProgress,
                            IsTransitionOutgoing = e.IsTransitionOutgoing,
                            BlurRadius = evaluated.BlurRadius,
                            FilmGrainAmount = evaluated.FilmGrainAmount,
                            FilmGrainSize = evaluated.FilmGrainSize,
                            FilmGrainColor = evaluated.FilmGrainColor,
                            // Per-frame seed — make the grain pattern animate frame-to-frame by
                            // shifting the hash seed off the cycle timeline.
                            FilmGrainSeed = (float)Math.Floor(currentTime * frameRate),
                            VignetteAmount = evaluated.VignetteAmount,
                            VignetteMidpoint = evaluated.VignetteMidpoint,
                            VignetteRoundness = evaluated.VignetteRoundness,
                            VignetteFeather = evaluated.VignetteFeather,
                        };
                    }

                    unifiedInputs.Add(new GpuStackCompositor.UnifiedLayerInput(effectiveEntry, null));
                }
            }

            // Graphic (WebView2-rasterized) contexts. Preferred source is the per-track animated
            // PNG sequence pattern emitted by the pre-encode rasterizer; falls back to the
            // single RasterizedGraphicPath for still graphics.
            for (int i = 0; i < visualContexts.Count; i++)
            {
                var ctx = visualContexts[i];
                if (!ctx.IsGraphic || ctx.SkipVideo) continue;

                double start = ctx.StartTime.TotalSeconds;
                double end = ctx.EndTime.TotalSeconds;
                // The end bound is exclusive, so at a cut only the incoming graphic is shown.
                if (currentTime < start || currentTime >= end) continue;

                string? path = null;
                if (ctx.IsAnimatedGraphic && !string.IsNullOrEmpty(ctx.AnimatedFramePattern))
                {
                    // The frame index is counted from the clip's own start, not from the range
                    // start. Example: 1.5 s into the clip at 30 fps gives frame 45. The pattern is
                    // the rasterizer's printf-style pattern (frame_%05d.png).
                    int frameIndex = (int)Math.Round((currentTime - start) * frameRate);
                    path = ctx.AnimatedFramePattern.Replace("%05d", frameIndex.ToString("D5"));
                }
                else if (!string.IsNullOrEmpty(ctx.RasterizedGraphicPath))
                {
                    path = ctx.RasterizedGraphicPath;
                }
                // A missing frame file skips the layer for this frame only. It does not abort the
                // render.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;

                // Look up a preloaded surface; otherwise load it now and dispose it after this frame.
                if (!rasterizedSurfaces.TryGetValue(path, out var s) || s is null)
                {
                    s = LoadSurfaceFromPath(path);
                    if (s is not null) graphicSurfacesToReturn.Add(s);
                }
                if (s is null) continue;

                double elapsedInClip = currentTime - start;
                ClipMotionEvaluator.EvaluatedClipState evalG = ClipMotionEvaluator.Evaluate(ctx, elapsedInClip);

                var graphicEntry = new LayerVideoEntry
                {
                    Frame = null,
                    Opacity = (float)Math.Clamp(ctx.Opacity, 0.0, 1.0),
                    BlendMode = ctx.BlendMode,
                    HasAlpha = true,
                    Src = new RectF(0f, 0f, 1f, 1f),
                    FlipH = ctx.IsFlipH,
                    FlipV = ctx.IsFlipV,
                    TrackIndex = ctx.TrackIndex,
                    PositionX = evalG.PositionX * posScale,
                    PositionY = evalG.PositionY * posScale,
                    ScaleX = evalG.ScaleX,
                    ScaleY = evalG.ScaleY,
                    RotationDegrees = evalG.RotationDegrees,
                    CenterPointX = evalG.CenterPointX * posScale,
                    CenterPointY = evalG.CenterPointY * posScale,
                    Brightness = (float)ctx.Brightness,
                    Contrast = (float)ctx.Contrast,
                    Saturation = (float)ctx.Saturation,
                    Temperature = (float)ctx.Temperature,
                    Tint = (float)ctx.Tint,
                    Exposure = (float)ctx.Exposure,
                    InvertColors = ctx.InvertColors,
                    BlurRadius = evalG.BlurRadius,
                    SharpenAmount = evalG.SharpenAmount,
                    PixelateSize = evalG.PixelateSize,
                    FilmGrainAmount = evalG.FilmGrainAmount,
                    FilmGrainSize = evalG.FilmGrainSize,
                    FilmGrainColor = evalG.FilmGrainColor,
                    FilmGrainSeed = (float)Math.Floor(currentTime * frameRate),
                    VignetteAmount = evalG.VignetteAmount,
                    VignetteMidpoint = evalG.VignetteMidpoint,
                    VignetteRoundness = evalG.VignetteRoundness,
                    VignetteFeather = evalG.VignetteFeather,
                };

                unifiedInputs.Add(new GpuStackCompositor.UnifiedLayerInput(graphicEntry, s));
            }

            if (unifiedInputs.Count == 0)
            {
                // With nothing visible the frame is cleared to black. Otherwise the pooled surface
                // would still contain the previous frame.
                StackBlender.FillBlack((byte*)dst.Pointer, safeWidth, safeHeight);
                return;
            }

            // Z-order by the preview's rank (BuildSegments; a graphic takes its track's plain rank):
            // highest rank first → earliest paint cycle → furthest back.
            int Rank(GpuStackCompositor.UnifiedLayerInput u) => ranks.TryGetValue(u.Entry.SegmentId, out int r)
                ? r : u.Entry.TrackIndex * WelvoVan.ViewModels.MainViewModel.MaxPreviewLayers + 1;
            unifiedInputs.Sort((a, b) => Rank(b).CompareTo(Rank(a)));

            // GPU path: composite + read back into dst.
            if (gpuCompositor is not null &&
                gpuCompositor.TryCompositeUnified(unifiedInputs, dst, safeWidth, safeHeight,
                    scratchPool: converterPool,
                    getConverter: (w, h, fmt, tw, th) => GetCachedConverter(w, h, fmt, tw, th, converterCache)))
            {
                return;
            }

            // CPU fallback: clear and blend each layer in z-order, handling pre-rasterized
            // surfaces and DecodedFrames inline so the two never diverge.
            StackBlender.FillBlack((byte*)dst.Pointer, safeWidth, safeHeight);

            for (int i = 0; i < unifiedInputs.Count; i++)
            {
                var input = unifiedInputs[i];
                var e = input.Entry;

                if (input.PreconvertedSurface is { } pre)
                {
                    StackBlender.DrawTransformed(
                        (byte*)pre.Pointer, pre.Width, pre.Height,
                        (byte*)dst.Pointer, safeWidth, safeHeight,
                        e.PositionX, e.PositionY, e.ScaleX, e.ScaleY, e.RotationDegrees,
                        e.Src, e.Opacity, e.BlendMode, hasAlpha: true,
                        flipH: e.FlipH, flipV: e.FlipV,
                        brightness: e.Brightness, contrast: e.Contrast,
                        saturation: e.Saturation, temperature: e.Temperature, tint: e.Tint,
                        invert: e.InvertColors,
                        transitionKind: e.TransitionKind,
                        transitionProgress: e.TransitionProgress,
                        isTransitionOutgoing: e.IsTransitionOutgoing,
                        centerPointX: e.CenterPointX, centerPointY: e.CenterPointY);
                    continue;
                }

                var frame = e.Frame;
                if (frame is null) continue;

                // Frames are converted at a size derived from their scale rather than at full
                // canvas size, and the converter cache key includes that size.
                var (sizeW, sizeH) = StackBlender.ComputeConversionSize(
                    frame.Width, frame.Height, safeWidth, safeHeight, e.ScaleX, e.ScaleY);
                var converter = GetCachedConverter(frame.Width, frame.Height, frame.PixelFormat, sizeW, sizeH, converterCache);
                var surfBoundaryBuf = converterPool.Acquire(sizeW, sizeH);
                // The pooled buffer is returned even if conversion or drawing throws.
                try
                {
                    converter.ConvertToBgra(frame, surfBoundaryBuf.Pointer, sizeW, sizeH);
                    StackBlender.DrawTransformed(
                        (byte*)surfBoundaryBuf.Pointer, sizeW, sizeH,
                        (byte*)dst.Pointer, safeWidth, safeHeight,
                        e.PositionX, e.PositionY, e.ScaleX, e.ScaleY, e.RotationDegrees,
                        e.Src, e.Opacity, e.BlendMode, e.HasAlpha,
                        flipH: e.FlipH, flipV: e.FlipV,
                        brightness: e.Brightness, contrast: e.Contrast,
                        saturation: e.Saturation, temperature: e.Temperature, tint: e.Tint,
                        invert: e.InvertColors,
                        transitionKind: e.TransitionKind,
                        transitionProgress: e.TransitionProgress,
                        isTransitionOutgoing: e.IsTransitionOutgoing,
                        centerPointX: e.CenterPointX, centerPointY: e.CenterPointY);
                }
                finally
                {
                    converterPool.Return(surfBoundaryBuf);
                }
            }
        }
        finally
        {
            // Graphic surfaces loaded for this frame are disposed here. Preloaded surfaces
            // (rasterizedSurfaces dict) are owned by the caller across the whole loop.
            for (int i = 0; i < graphicSurfacesToReturn.Count; i++) graphicSurfacesToReturn[i].Dispose();
        }
    }

    /// <summary>
    /// Pre-open every still rasterized graphic surface referenced by the visual context list.
    /// Surfaces that fail to load are skipped — we'd rather degrade to a missing overlay for
    /// the affected frames than abort the whole render on a transient file read error.
    /// </summary>
    private static Dictionary<string, FrameSurface> PreloadRasterizedSurfaces(
        IReadOnlyList<ClipRenderContext> visualContexts, int safeWidth, int safeHeight)
    {
        // Paths are compared case-insensitively, so differently cased references to one file share
        // a single surface. The per-frame lookup uses the same dictionary.
        var dict = new Dictionary<string, FrameSurface>(StringComparer.OrdinalIgnoreCase);
        foreach (var ctx in visualContexts)
        {
            // Animated graphics use a per-frame path mapper instead — skip preload.
            if (!ctx.IsGraphic || ctx.IsAnimatedGraphic) continue;
            if (string.IsNullOrEmpty(ctx.RasterizedGraphicPath) || !File.Exists(ctx.RasterizedGraphicPath)) continue;
            if (dict.ContainsKey(ctx.RasterizedGraphicPath)) continue;

            var loaded = LoadSurfaceFromPath(ctx.RasterizedGraphicPath);
            if (loaded is not null)
            {
                dict[ctx.RasterizedGraphicPath] = loaded;
            }
        }
        return dict;
    }

    /// <summary>Decode a single image path into a FrameSurface (BGRA32). On any error
    /// returns null; non-fatal so the caller can skip the layer.</summary>
    private static FrameSurface? LoadSurfaceFromPath(string path)
    {
        try
        {
            using var imgStream = File.OpenRead(path);
            // OnLoad decodes fully before the stream is disposed, so the pixels stay valid after
            // the using block ends.
            var decoder = BitmapDecoder.Create(imgStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0) return null;
            // Converting to Bgra32 matches the pixel layout that StackBlender and the GPU path
            // expect. The stride is exactly w*4 with no padding.
            var bgra = new FormatConvertedBitmap(decoder.Frames[0], System.Windows.Media.PixelFormats.Bgra32, null, 0);
            int w = bgra.PixelWidth, h = bgra.PixelHeight;
            var s = new FrameSurface(w, h);
            int stride = w * 4;
            bgra.CopyPixels(new Int32Rect(0, 0, w, h), s.Pointer, stride * h, stride);
            return s;
        }
        catch
        {
            // Any decode or IO error yields null, and callers skip the layer.
            return null;
        }
    }

    private static (List<TimelineSegment> Segments, Dictionary<long, ClipRenderContext> ContextLookup) BuildSegments(
        IReadOnlyList<ClipRenderContext> contexts, int canvasWidth, int canvasHeight, double posScale)
    {
        var segments = new List<TimelineSegment>();
        var lookup = new Dictionary<long, ClipRenderContext>();

        long nextId = 1;
        ClipRenderContext? previous = null;
        int rankLane = 0;
        // Segment ids are assigned in track order and then start order. The lookup maps each id
        // back to its context for motion evaluation.
        foreach (var ctx in contexts.OrderBy(c => c.TrackIndex).ThenBy(c => c.StartTime))
        {
            // Graphic clips are composited separately from rasterized images, so they never become
            // decoded segments.
            if (ctx.SkipVideo || ctx.IsGraphic) continue;
            // As in the preview's native segments (MainViewModel.BuildNativeSegments): a clip that
            // starts before the previous clip of its track ends, or has a head overlap, enters by a
            // crossfade. It takes the track's other lane (TrackIndex*2 or *2+1), so both clips of the
            // overlap are decoded, and the lower rank of the track's block of MaxPreviewLayers, so it
            // is drawn over the outgoing clip.
            bool startsWithHeadOverlap = previous?.TrackIndex == ctx.TrackIndex &&
                (ctx.StartTime < previous.EndTime || ctx.HeadOverlapSpan > TimeSpan.Zero);
            previous = ctx;

            string? rawFile = ctx.EffectiveSourcePath;
            if (string.IsNullOrEmpty(rawFile) || !File.Exists(rawFile)) continue;

            double spd = ctx.Speed > 0 ? ctx.Speed : 1.0;
            double sStart = ctx.SourceStartTime.TotalSeconds;
            // The source span is the timeline duration times speed. Example: a 4 s clip at 2x
            // consumes 8 s of source. A speed of zero or less falls back to 1.
            double sEnd = sStart + (ctx.Duration.TotalSeconds * spd);

            double baseScale = ctx.Scale;
            // Uniform scale is Scale alone; otherwise a zero or negative per-axis scale falls back
            // to it, as ClipMotionEvaluator and the preview read them.
            double scaleX = ctx.IsUniformScale || ctx.ScaleX <= 0 ? baseScale : ctx.ScaleX;
            double scaleY = ctx.IsUniformScale || ctx.ScaleY <= 0 ? baseScale : ctx.ScaleY;
            // The compositor reads a segment's scale as its share of the canvas, so the media's fit
            // is taken in, as the preview's segments carry it: a pillarboxed clip covers no full canvas.
            WelvoVan.NativeCore.NativeImageTools.TryProbe(rawFile, out var probe);
            var (fitW, fitH) = StackBlender.ComputeFittedSize(probe.Width, probe.Height, canvasWidth, canvasHeight);

            // Only the two ProRes 4444 extensions are treated as carrying source alpha.
            bool alphaFormat = System.IO.Path.GetExtension(rawFile).Equals(AppConstants.ProresFourFourFourFourExtension, StringComparison.OrdinalIgnoreCase)
                            || System.IO.Path.GetExtension(rawFile).Equals(AppConstants.ProresFourFourFourFourXqExtension, StringComparison.OrdinalIgnoreCase);

            rankLane = startsWithHeadOverlap && rankLane == ctx.TrackIndex * 2 ? ctx.TrackIndex * 2 + 1 : ctx.TrackIndex * 2;
            var seg = new TimelineSegment
            {
                Id = nextId++,
                FilePath = rawFile,
                SourceInSeconds = sStart,
                SourceOutSeconds = sEnd,
                TimelineInSeconds = ctx.StartTime.TotalSeconds,
                TimelineOutSeconds = ctx.EndTime.TotalSeconds,
                IsReversed = ctx.IsReversed,
                TrackIndex = rankLane,
                VisualRank = ctx.TrackIndex * WelvoVan.ViewModels.MainViewModel.MaxPreviewLayers
                    + (ctx.HeadOverlapSpan > TimeSpan.Zero || startsWithHeadOverlap ? 0 : 1),
                Opacity = (float)Math.Clamp(ctx.Opacity, 0.0, 1.0),
                BlendMode = ctx.BlendMode,
                PositionX = ctx.PositionX * posScale,
                PositionY = ctx.PositionY * posScale,
                ScaleX = scaleX * fitW / Math.Max(1, canvasWidth),
                ScaleY = scaleY * fitH / Math.Max(1, canvasHeight),
                RotationDegrees = ctx.Rotation,
                FlipH = ctx.IsFlipH,
                FlipV = ctx.IsFlipV,
                CropLeft = ctx.CropLeft,
                CropTop = ctx.CropTop,
                CropRight = ctx.CropRight,
                CropBottom = ctx.CropBottom,
                Brightness = (float)ctx.Brightness,
                Contrast = (float)ctx.Contrast,
                Saturation = (float)ctx.Saturation,
                Temperature = (float)ctx.Temperature,
                Tint = (float)ctx.Tint,
                Exposure = (float)ctx.Exposure,
                InvertColors = ctx.InvertColors,
                FadeInDuration = ctx.FadeInDuration.TotalSeconds,
                FadeOutDuration = ctx.FadeOutDuration.TotalSeconds,
                FadeInEasing = ctx.FadeInEasing,
                FadeOutEasing = ctx.FadeOutEasing,
                HeadOverlapDuration = ctx.HeadOverlapSpan.TotalSeconds,
                TailOverlapDuration = ctx.TailOverlapSpan.TotalSeconds,
                HeadCrossfadeEasing = ctx.HeadCrossfadeEasing,
                TailCrossfadeEasing = ctx.TailCrossfadeEasing,
                // Per-clip Cut Transitions: prefer explicit per-clip kind (set via timeline
                // context menu), fall back to standard project fade kind when absent.
                HeadTransitionKind = ctx.HeadCrossfadeTransition ?? ctx.FadeInTransition,
                TailTransitionKind = ctx.TailCrossfadeTransition ?? ctx.FadeOutTransition,
                HasSourceAlpha = alphaFormat
            };

            lookup[seg.Id] = ctx;
            segments.Add(seg);
        }

        return (segments, lookup);
    }

    private static FrameConverter GetCachedConverter(
        int srcW, int srcH, int srcFormat, int dstW, int dstH,
        Dictionary<ConverterCacheKey, FrameConverter> cache)
    {
        var key = new ConverterCacheKey(srcW, srcH, srcFormat, dstW, dstH);
        // The cache grows with each distinct shape and is never evicted during a render. The
        // caller disposes everything in it at the end.
        if (cache.TryGetValue(key, out var cached))
            return cached;

        var converter = new FrameConverter(srcW, srcH, (AVPixelFormat)srcFormat, dstW, dstH);
        cache[key] = converter;
        return converter;
    }

    private static string BuildEncoderArgs(RenderJob job, DetectedEncoder enc, bool hasAudio)
    {
        var (h264Crf, proresQuality) = RenderQualityTiers.For(job.Quality);

        // A non-empty bitrate overrides the quality tier. For some encoders the CRF value is
        // passed alongside the bitrate.
        bool useBitrate = !string.IsNullOrEmpty(job.Bitrate);
        string videoArgs;
        switch (enc.Name)
        {
            case AppConstants.FourFourFourFortyeighthEncoder:
                videoArgs = useBitrate
                    ? string.Format(System.Globalization.CultureInfo.InvariantCulture, AppConstants.CommandLineFourFourFourForty8ReceivesTheMachineSKewThe0, job.Bitrate)
                    : string.Format(System.Globalization.CultureInfo.InvariantCulture, AppConstants.CommandLineFourFourFourForty8ReceivesTheMachineSKewFortieth0, proresQuality);
                break;
            case AppConstants.FourFourFourFourthSeventhEncoder:
                videoArgs = useBitrate
                    ? string.Format(System.Globalization.CultureInfo.InvariantCulture, AppConstants.CommandLineFourFourFourForty7ReceivesTheMachineSKew0, job.Bitrate)
                    : string.Format(System.Globalization.CultureInfo.InvariantCulture, AppConstants.CommandLineFourFourFourForty7ReceivesTheMachineSKewThe0, proresQuality);
                break;
            case AppConstants.FourFourFourFourthEncoder:
                videoArgs = useBitrate
                    ? string.Format(System.Globalization.CultureInfo.InvariantCulture, AppConstants.CommandLineFourFourFourFiftieth2ReceivesTheMachineSKew0, job.Bitrate)
                    : string.Format(System.Globalization.CultureInfo.InvariantCulture, AppConstants.CommandLineFourFourFourFiftieth1eceivesTheMachineSKew0, h264Crf);
                break;
            case AppConstants.FourFourFourFortyninthEncoder:
                videoArgs = useBitrate
                    ? string.Format(System.Globalization.CultureInfo.InvariantCulture, AppConstants.CommandLineFourFourFourForty9ReceivesTheMachineSKewThe0, job.Bitrate)
                    : string.Format(System.Globalization.CultureInfo.InvariantCulture, AppConstants.CommandLineFourFourFourForty9ReceivesTheMachineSKewfortyninth0, h264Crf);
                break;
            case AppConstants.FourFourFourFourFirstEncoder:
                videoArgs = useBitrate
                    ? string.Format(System.Globalization.CultureInfo.InvariantCulture, AppConstants.CommandLineFourFourFourForty1ReceivesTheMachineSKew0, job.Bitrate)
                    : string.Format(System.Globalization.CultureInfo.InvariantCulture, AppConstants.CommandLineFourFourFourForty1ReceivesTheMachineSKewthe0, h264Crf);
                break;
            case AppConstants.SixthEncoder:
                videoArgs = useBitrate
                    ? string.Format(System.Globalization.CultureInfo.InvariantCulture, AppConstants.SixthEncoderBitrateArgs, job.Bitrate)
                    : string.Format(System.Globalization.CultureInfo.InvariantCulture, AppConstants.SixthEncoderQualityArgs, h264Crf);
                break;
            case AppConstants.SeventhEncoder:
                videoArgs = useBitrate
                    ? string.Format(System.Globalization.CultureInfo.InvariantCulture, AppConstants.SeventhEncoderBitrateArgs, h264Crf, job.Bitrate)
                    : string.Format(System.Globalization.CultureInfo.InvariantCulture, AppConstants.SeventhEncoderQualityArgs, h264Crf);
                break;
            default:
                videoArgs = useBitrate
                    ? string.Format(System.Globalization.CultureInfo.InvariantCulture, AppConstants.CommandLineFourFiftythird3ReceivesTheMachineSKew0, h264Crf, job.Bitrate)
                    : string.Format(System.Globalization.CultureInfo.InvariantCulture, AppConstants.CommandLineFourFiftythird1ReceivesTheMachineSKewThe0, h264Crf);
                break;
        }

        // The audio options are chosen to match whether a WAV input was added.
        string audioArgs = hasAudio ? AppConstants.ReceivesTheMachineSTranslatedMy : AppConstants.SegmentsImpactBehavior1;
        return $"{videoArgs}{AppConstants.CommandLine}{audioArgs}";
    }
}
