/*
 * Turns graphic timeline clips into PNG files that later rendering can read as ordinary image
 * sources. RasterizeAllAsync picks the graphic clips that are not skipped and adds up the work
 * units, one per static clip and one per frame for animated clips. It then processes the clips one
 * after another. Each clip is rendered in scaled form and its output path is written back into the
 * clip context. Pixel rendering runs on the WPF dispatcher and PNG encoding on the thread pool, so
 * a running Application with a dispatcher is required.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using WelvoVan.Models;
namespace WelvoVan.Services.RenderPipeline;

public static class GraphicsRasterizer
{
    private static class FileDiagnostics { public const string ModuleName = "GraphicsRasterizer"; }

    /// <summary>
    /// Batch-rasterize all graphic clips in the timeline to PNG files.
    /// Animated graphics are rendered to a numbered frame sequence; static graphics to a single PNG.
    /// </summary>
    public static async Task RasterizeAllAsync(
        IReadOnlyList<ClipRenderContext> clips,
        int canvasW, int canvasH, double fps,
        string tempDir,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        var graphicClips = new List<(int Index, ClipRenderContext Ctx)>();
        var totalWork = 0;
        for (int i = 0; i < clips.Count; i++)
        {
            var ctx = clips[i];
            if (!ctx.IsGraphic || ctx.GraphicData == null || ctx.SkipVideo)
                continue;
            graphicClips.Add((i, ctx));
            // The frame count uses the same formula as the animated branch below, so the progress
            // total matches the units actually reported. For example, 2.5 s at 30 fps gives 75
            // units, and a 0.01 s clip still counts as 1.
            totalWork += ctx.IsAnimatedGraphic
                ? Math.Max(1, (int)Math.Round(ctx.Duration.TotalSeconds * fps))
                : 1;
        }

        if (graphicClips.Count == 0) return;

        int completedWork = 0;
        // Interlocked is used because frame-render continuations can call this from several
        // threads at once.
        var reportProgress = () =>
        {
            var completed = Interlocked.Increment(ref completedWork);
            if (totalWork > 0)
                progress?.Report((double)completed / totalWork);
        };

        for (int gi = 0; gi < graphicClips.Count; gi++)
        {
            ct.ThrowIfCancellationRequested();
            var (idx, ctx) = graphicClips[gi];
            // The clip's position among graphic clips (gi) is passed as the index, so output names
            // such as graphic_0 and graphic_anim_0 follow graphic order rather than timeline
            // order.
            await RasterizeGraphicClipAsync(ctx, canvasW, canvasH, fps, tempDir, gi, reportProgress, ct)
                .ConfigureAwait(false);
        }
    }

    private static async Task RasterizeGraphicClipAsync(
        ClipRenderContext ctx,
        int canvasW, int canvasH,
        double fps,
        string tempDir, int clipIndex,
        Action reportProgress,
        CancellationToken ct)
    {
        var g = ctx.GraphicData!;
        var userScale = ctx.Scale;
        // A ScaleX or ScaleY of zero or less counts as unset and falls back to the uniform scale.
        // For example, Scale 1.5 with ScaleX 2 gives scaleX 3.
        var scaleX = ctx.ScaleX > 0 ? userScale * ctx.ScaleX : userScale;
        var scaleY = ctx.ScaleY > 0 ? userScale * ctx.ScaleY : userScale;
        var clipScale = Math.Max(scaleX, scaleY);
        // Shrunken clips still render at 1x and large ones are capped at 2x. For example, 0.5
        // becomes 1.0 and 3 becomes 2.0.
        var graphicDisplayScale = Math.Clamp(clipScale, 1.0, 2.0);
        if (ctx.IsAnimatedGraphic)
        {
            // Pre-render animation frames and update SourcePath to the frame directory.
            var frameDir = Path.Combine(tempDir, $"graphic_anim_{clipIndex}");
            Directory.CreateDirectory(frameDir);
            var totalDurSec = ctx.Duration.TotalSeconds;
            var totalFrames = Math.Max(1, (int)Math.Round(totalDurSec * fps));
            const int batchSize = 16;

            // Up to 16 frames render concurrently, and each batch must finish before the next one
            // starts.
            for (int startFrame = 0; startFrame < totalFrames; startFrame += batchSize)
            {
                ct.ThrowIfCancellationRequested();
                var endFrame = Math.Min(startFrame + batchSize, totalFrames);
                var batchTasks = new List<Task>();
                for (int fi = startFrame; fi < endFrame; fi++)
                {
                    var thisFrame = fi;
                    // The normalized time runs from 0 on the first frame to exactly 1 on the last.
                    // Five frames give 0, 0.25, 0.5, 0.75 and 1. A single frame uses 1.0, the same
                    // final state a static graphic gets.
                    var t = totalFrames > 1 ? (double)thisFrame / (totalFrames - 1) : 1.0;
                    var frameProgress = g.MapProgress(t);
                    var path = Path.Combine(frameDir, $"frame_{thisFrame:D5}.png");
                    // Frames already on disk are reused, so a rerun into the same tempDir resumes
                    // earlier work, and those frames still advance progress.
                    if (File.Exists(path))
                    {
                        reportProgress();
                        continue;
                    }
                    // Progress is reported even when rendering fails, and GetResult then rethrows
                    // so the failure surfaces through Task.WhenAll.
                    batchTasks.Add(
                        RenderGraphicToFileAsync(g, canvasW, canvasH, path, frameProgress, graphicDisplayScale)
                            .ContinueWith(rt => { reportProgress(); rt.GetAwaiter().GetResult(); },
                                TaskContinuationOptions.ExecuteSynchronously));
                }
                await Task.WhenAll(batchTasks).ConfigureAwait(false);
            }

            // Point the clip to the frame directory.
            ctx.AnimatedFramePattern = Path.Combine(frameDir, "frame_%05d.png");
            ctx.SourcePath = ctx.AnimatedFramePattern;
            AppLogger.LogInfo($"Rasterized animated graphic clip {clipIndex} to {totalFrames} frames (scale={graphicDisplayScale:F2}x) in {frameDir}",
                FileDiagnostics.ModuleName);
        }
        else
        {
            // Static graphic: render single frame.
            var path = Path.Combine(tempDir, $"graphic_{clipIndex}.png");
            await RenderGraphicToFileAsync(g, canvasW, canvasH, path, 1.0, graphicDisplayScale).ConfigureAwait(false);
            reportProgress();
            ctx.RasterizedGraphicPath = path;
            ctx.SourcePath = path;
            AppLogger.LogInfo($"Rasterized static graphic clip {clipIndex} to {path} (scale={graphicDisplayScale:F2}x)",
                FileDiagnostics.ModuleName);
        }
    }

    /// <summary>
    /// Render a graphic to a pixel buffer on the WPF UI thread,
    /// then save it as a single-frame PNG on a thread-pool thread.
    /// </summary>
    public static async Task RenderGraphicToFileAsync(
        GraphicClipData g,
        int width, int height,
        string outputPath,
        double progress = 1.0,
        double scaleFactor = 1.0)
    {
        // In this case the method returns without writing a file, and the caller still records the
        // output path.
        if (Application.Current?.Dispatcher == null)
        {
            AppLogger.LogWarning("No UI dispatcher available; graphic rasterization skipped.", FileDiagnostics.ModuleName, null);
            return;
        }

        try
        {
            // Rendering the graphic uses WPF objects, so it runs on the UI thread.
            var pixels = await Application.Current.Dispatcher.InvokeAsync(() =>
                FFmpegService.RenderGraphicClipToPixels(g, width, height, progress, scaleFactor),
                DispatcherPriority.Background);

            // An empty pixel buffer also ends the method without creating a file.
            if (pixels.Bytes == null || pixels.Bytes.Length == 0) return;

            // Offload the blocking PNG encoding and file write to a thread-pool thread.
            await Task.Run(() => FFmpegService.SavePixelsToPngFile(
                pixels.Bytes, pixels.Width, pixels.Height, pixels.Premultiplied, pixels.Stride, outputPath));
        }
        catch (Exception ex)
        {
            // Errors are logged and passed on to the caller.
            AppLogger.LogError($"Failed to rasterize graphic to {outputPath}: {ex.Message}", FileDiagnostics.ModuleName, ex);
            // A bare throw keeps the original stack trace.
            throw;
        }
    }

    /// <summary>
    /// The result is only set once RasterizeGraphicClipAsync has processed this clip. Before that
    /// it returns whatever the context held.
    /// </summary>
    public static string GetGraphicSourcePath(ClipRenderContext ctx)
    {
        if (ctx.IsAnimatedGraphic)
            return ctx.AnimatedFramePattern;
        return ctx.RasterizedGraphicPath;
    }
}
