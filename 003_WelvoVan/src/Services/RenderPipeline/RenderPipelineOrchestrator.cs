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

        private static string FormatDouble1(double a) => a.ToString(q.ahb.aakm(), orm);
        private static string FormatDouble2(double a) => a.ToString(q.ahb.aapn(), orm);
        private static string FormatDouble3(double a) => a.ToString(q.ahb.zej(), orm);
        private static string FormatDouble4(double a) => a.ToString(q.ahb.ulf(), orm);
        private static string FormatDouble5(double a) => a.ToString(q.ahb.vei(), orm);
        /// <summary>
        /// Rounds to the nearest integer before the cast, so 2.6 becomes "3".
        /// </summary>
        private static string FormatRoundedInt(double a) => ((int)System.Math.Round(a)).ToString(orm);

        /// <summary>
        /// Core FFmpeg execution wrapper.
        /// </summary>
        internal static async Task<string> RunFfmpegAsync(string a, CancellationToken b = default)
        {
            string al = "ffmpeg";

            using Process bw = new Process();
            bw.StartInfo.FileName = al;
            // Overwrites outputs without prompting and limits log output to errors, which are the
            // only text returned.
            bw.StartInfo.Arguments = $"-y -hide_banner -loglevel error {a}";
            bw.StartInfo.UseShellExecute = false;
            bw.StartInfo.CreateNoWindow = true;
            bw.StartInfo.RedirectStandardError = true;


            bw.Start();
            // Standard error is read to the end before waiting for exit, so a full pipe cannot
            // stall the encoder.
            string back = await bw.StandardError.ReadToEndAsync();
            // The token cancels only the wait for exit; the encoder process is not stopped here.
            await bw.WaitForExitAsync(b);
            return back;
        }

        public static Task ExecuteAsync(RenderJob job, IProgress<double> progress) =>
            ExecuteAsync(job, null, progress);

        public static async Task ExecuteAsync(
            RenderJob job,
            IProgress<RenderProgressInfo> progressInfo,
            IProgress<double> progress = null)
        {
            // Stage progress is given as units out of 20, so 4.0 / StageUnits means 0.20 complete.
            const double StageUnits = 20.0;

            await job.hd(1.0 / StageUnits);
            RenderJobState.Of(job).Progress = progressInfo;

            string ac = null;
            List<string> ad = null;

            try
            {
                var ah = new ValidationStage();
                // Masking runs before validation, between the 1/20 and 2/20 progress marks.
                await new MaskingStage().ibe(job);
                await job.hd(2.0 / StageUnits);
                await ah.ibe(job);
                await job.hd(3.0 / StageUnits);

                var ai = new PreProcessStage();
                await ai.ibe(job);

                var am = new MetadataExtractionStage();
                await am.ibe(job);

                var ag = new GeminiStructuralStage();
                await ag.ibe(job);

                await job.hd(4.0 / StageUnits);

                await job.DecodeAndCacheStage.ibe(job);
                await job.hd(5.0 / StageUnits);

                await job.PrecomputeStage.ibe(job);
                await job.hd(6.0 / StageUnits);

                await job.LutBakeStage.ibe(job);
                await job.hd(8.0 / StageUnits);
                await job.ded(job);

                // The theater mask stage runs only when the job has theater mask assets.
                if (job.TheaterMaskAssets.Any())
                    await job.TheaterMaskStage.ibe(job);

                // Composition reports progress from 8/20 (0.40) upward at 0.75/20 per track, so
                // track 2 reports 0.40 + 0.075 = 0.475.
                var an = new VideoCompositionStage(
                    track => progress?.Report(
                        8.0 / StageUnits + track * 0.75 / StageUnits));
                var aj = await an.iar(job);

                ac = aj.OutputPath;
                ad = aj.TempFiles;

                await job.dee(job);
            }
            finally
            {
                // The in-progress flag is cleared only when composition produced an output path;
                // if an earlier stage throws, the flag is left unchanged.
                if (ac != null) q.aeh.IsVideoRenderInProgress = false;
            }
        }

        /// <summary>
        /// Collect valid (renderable) clips, sorted by depth, track index, ZIndex and start time.
        /// </summary>
        internal static List<ClipRenderContext> CollectRenderableClips(RenderJob a, RenderSourcePolicy b = RenderSourcePolicy.OriginalOnly)
        {
            var an = a.CanvasWidth;
            var ao = a.CanvasHeight;

            // Compute the centroid of 3D clips so they always project to the dead center.
            // This prevents clips at X=0 from slamming into the left edge of split-screens.
            double ap = double.MaxValue, aq = double.MinValue;
            double ar = double.MaxValue, au = double.MinValue;
            double av = double.MaxValue, aw = double.MinValue;
            bool ax = false;
            // Only clips flagged 3D or with a non-negligible depth or Z offset (0.001 or more)
            // widen the bounds; if none do, the centre stays at 0,0,0.
            foreach (var ay in a.VideoClips)
            {
                if (ay.IsSpace3D || Math.Abs(ay.Space3DDepth) >= 0.001 || Math.Abs(ay.PositionZ) >= 0.001)
                {
                    var az = ay.Space3DDepth + ay.PositionZ;
                    var ba = ay.Space3DPosX + ay.PositionX;
                    var bb = ay.Space3DPosY + ay.PositionY;
                    if (az < ap) ap = az; if (az > aq) aq = az;
                    if (ba < ar) ar = ba; if (ba > au) au = ba;
                    if (bb < av) av = bb; if (bb > aw) aw = bb;
                    ax = true;
                }
            }
            // The centre on each axis is the midpoint of its min and max, e.g. X from -4 to 10
            // gives 3.
            var bc = ax ? (ar + au) / 2.0 : 0.0;
            var bd = ax ? (av + aw) / 2.0 : 0.0;
            var be = ax ? (ap + aq) / 2.0 : 0.0;

            var bi = a.VideoClips.Where(bj =>
                (bj.Type == ClipType.Video || bj.Type == ClipType.Image || bj.Type == ClipType.GIF)
                && (bj.IsGraphic || System.IO.File.Exists(MediaSourceResolver.Resolve(bj.MediaItem, b))))
                .Select(bl => jl(bl, an, ao, a, b))
                .Where(bm => (bm.IsSpace3D || Math.Abs(bm.Space3DDepth) >= 0.001 || Math.Abs(bm.PositionZ) >= 0.001) ? !(bm.Space3DDepth == 0 && bm.PositionZ == 0) : true)
                .OrderBy(bn => bn, System.Collections.Generic.Comparer<ClipRenderContext>.Create(CompareClips))
                .ToList();

            return bi;
        }

        private static int CompareClips(ClipRenderContext a, ClipRenderContext b)
        {
            // If both are 3D, sort by depth DESCENDING (furthest first)
            if (a.IsSpace3D && b.IsSpace3D)
            {
                int c = b.Space3DCenterDist.CompareTo(a.Space3DCenterDist);
                // Centre distances within 0.1 of each other are treated as equal depth, so those
                // clips fall through to the track, ZIndex and start-time order.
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
