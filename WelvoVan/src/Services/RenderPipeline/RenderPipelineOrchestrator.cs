/*
 * Runs a render job through a fixed sequence of stages, from masking and validation to decode, LUT
 * baking, optional theater masking and video composition, reporting progress in twentieths along
 * the way. The stages share state through the job object, so their order matters. The file also
 * gathers the clips to render and orders them for drawing, and wraps a single ffmpeg call that
 * captures its error output.
 */
using WelvoVan.Models;
using WelvoVan.Services.RenderPipeline.Stages;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelvoVan.Services.RenderPipeline
{
    public static partial class RenderPipelineOrchestrator
    {
        private const int MaxInputsPerFilter = 32767;
        private static string _ffmpegPath = null;
        private const double FallbackImageDuration = 0.5;

        private static string FormatDouble1(double a) => a.ToString(q.ahb.aakm(), ArgumentCulture);
        private static string FormatDouble2(double a) => a.ToString(q.ahb.aapn(), ArgumentCulture);
        private static string FormatDouble3(double a) => a.ToString(q.ahb.zej(), ArgumentCulture);
        private static string FormatDouble4(double a) => a.ToString(q.ahb.ulf(), ArgumentCulture);
        private static string FormatDouble5(double a) => a.ToString(q.ahb.vei(), ArgumentCulture);
        /// <summary>
        /// Math.Round defaults to banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4 before the
        /// int cast.
        /// </summary>
        private static string FormatRoundedInt(double a) => ((int)System.Math.Round(a)).ToString(ArgumentCulture);

        /// <summary>
        /// Core FFmpeg execution wrapper.
        /// </summary>
        internal static async Task<string> RunFfmpegAsync(string arguments, CancellationToken cancellationToken = default)
        {
            string ffmpegPath = "ffmpeg";

            using Process process = new Process();
            process.StartInfo.FileName = ffmpegPath;
            // -y overwrites existing output files without prompting. -loglevel error limits stderr
            // to error messages, so the returned text is normally empty on success.
            process.StartInfo.Arguments = $"-y -hide_banner -loglevel error {arguments}";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardError = true;


            process.Start();
            // Standard error is read to the end before waiting for exit, so a full pipe buffer
            // cannot stall ffmpeg. The cancellation token only affects the wait that follows.
            string errorOutput = await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync(cancellationToken);
            return errorOutput;
        }

        public static Task ExecuteAsync(RenderJob job, IProgress<double> progress) =>
            ExecuteAsync(job, null, progress);

        public static async Task ExecuteAsync(
            RenderJob job,
            IProgress<RenderProgressInfo> progressInfo,
            IProgress<double> progress = null)
        {
            const double StageUnits = 20.0;

            // Each stage boundary reports a fraction of 20 units. For example, 1/20 = 0.05 at the
            // start and 8/20 = 0.4 after the LUT bake.
            await job.ReportProgress(1.0 / StageUnits);
            // The progress sink is attached before any stage runs, so the stages can reach it
            // through the job's state.
            RenderJobState.Of(job).Progress = progressInfo;

            string outputPath = null;
            List<string> tempFiles = null;

            try
            {
                var validationStage = new ValidationStage();
                // Masking runs before validation, even though the validation stage object is
                // created first.
                await new MaskingStage().ibe(job);
                await job.ReportProgress(2.0 / StageUnits);
                await validationStage.ibe(job);
                await job.ReportProgress(3.0 / StageUnits);

                var preProcessStage = new PreProcessStage();
                await preProcessStage.ibe(job);

                var metadataStage = new MetadataExtractionStage();
                await metadataStage.ibe(job);

                var structuralStage = new GeminiStructuralStage();
                await structuralStage.ibe(job);

                await job.ReportProgress(4.0 / StageUnits);

                await job.DecodeAndCacheStage.ibe(job);
                await job.ReportProgress(5.0 / StageUnits);

                await job.PrecomputeStage.ibe(job);
                await job.ReportProgress(6.0 / StageUnits);

                await job.LutBakeStage.ibe(job);
                await job.ReportProgress(8.0 / StageUnits);
                await job.BeginEncode(job);

                // The theater mask stage is skipped entirely when there are no assets for it.
                if (job.TheaterMaskAssets.Any())
                    await job.TheaterMaskStage.ibe(job);

                var compositionStage = new VideoCompositionStage(
                    track => progress?.Report(
                        8.0 / StageUnits + track * 0.75 / StageUnits));
                var result = await compositionStage.ComposeAsync(job);

                outputPath = result.OutputPath;
                tempFiles = result.TempFiles;

                await job.FinishEncode(job);
            }
            finally
            {
                // If any stage throws before composition returns, outputPath stays null and this
                // flag is left unchanged.
                if (outputPath != null) q.RenderFlags.IsVideoRenderInProgress = false;
            }
        }

        /// <summary>
        /// Collect valid (renderable) clips, sorted by depth, track index, ZIndex and start time.
        /// </summary>
        internal static List<ClipRenderContext> CollectRenderableClips(RenderJob job, RenderSourcePolicy policy = RenderSourcePolicy.OriginalOnly)
        {
            var width = job.CanvasWidth;
            var height = job.CanvasHeight;

            // Compute the centroid of 3D clips so they always project to the dead center.
            // This prevents clips at X=0 from slamming into the left edge of split-screens.
            double minZ = double.MaxValue, maxZ = double.MinValue;
            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            bool any3D = false;
            foreach (var clip in job.VideoClips)
            {
                if (clip.IsSpace3D || Math.Abs(clip.Space3DDepth) >= 0.001 || Math.Abs(clip.PositionZ) >= 0.001)
                {
                    var z = clip.Space3DDepth + clip.PositionZ;
                    var x = clip.Space3DPosX + clip.PositionX;
                    var y = clip.Space3DPosY + clip.PositionY;
                    if (z < minZ) minZ = z; if (z > maxZ) maxZ = z;
                    if (x < minX) minX = x; if (x > maxX) maxX = x;
                    if (y < minY) minY = y; if (y > maxY) maxY = y;
                    any3D = true;
                }
            }
            var centerX = any3D ? (minX + maxX) / 2.0 : 0.0;
            var centerY = any3D ? (minY + maxY) / 2.0 : 0.0;
            var centerZ = any3D ? (minZ + maxZ) / 2.0 : 0.0;

            var clips = job.VideoClips.Where(c =>
                (c.Type == ClipType.Video || c.Type == ClipType.Image || c.Type == ClipType.GIF)
                && (c.IsGraphic || System.IO.File.Exists(MediaSourceResolver.Resolve(c.MediaItem, policy))))
                .Select(c => BuildClipContext(c, width, height, job, policy))
                .Where(c => (c.IsSpace3D || Math.Abs(c.Space3DDepth) >= 0.001 || Math.Abs(c.PositionZ) >= 0.001) ? !(c.Space3DDepth == 0 && c.PositionZ == 0) : true)
                .OrderBy(c => c, System.Collections.Generic.Comparer<ClipRenderContext>.Create(CompareClips))
                .ToList();

            return clips;
        }

        private static int CompareClips(ClipRenderContext a, ClipRenderContext b)
        {
            // If both are 3D, sort by depth DESCENDING (furthest first)
            if (a.IsSpace3D && b.IsSpace3D)
            {
                // Any nonzero difference in centre distance is returned by one of the next two
                // checks. For example, 5.05 against 5.0 still puts the 5.05 clip first. Only exact
                // ties fall through to the track comparison.
                int c = b.Space3DCenterDist.CompareTo(a.Space3DCenterDist);
                if (Math.Abs(b.Space3DCenterDist - a.Space3DCenterDist) > 0.1) return c;
                if (c != 0) return c;
            }

            // Otherwise sort by track index descending, then ZIndex
            int d = b.TrackIndex.CompareTo(a.TrackIndex);
            if (d != 0) return d;

            int e = a.ZIndex.CompareTo(b.ZIndex);
            if (e != 0) return e;

            return a.StartTime.CompareTo(b.StartTime);
        }
    }
}
