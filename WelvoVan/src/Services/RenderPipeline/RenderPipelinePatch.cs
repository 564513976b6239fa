/*
 * Builds FFmpeg afade filter strings for one clip's audio. Fade lengths come from the clip's fade
 * durations and its head and tail overlap spans. Small formatting helpers write numbers with the
 * invariant culture, so decimals always use a dot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace WelvoVan.Services.RenderPipeline
{
    public static class RenderPipelinePatch
    {
        /// <summary>
        /// Produces FFmpeg audio filter chain segments for clip fades, on the preview's equal-power
        /// curves (FadeEvaluation.CalculateAudioGain): a quarter sine in, its mirror out.
        /// </summary>
        public static List<string> BuildAudioFadeFilters(ClipRenderContext ctx)
        {
            // The result is empty when neither fade applies. Otherwise the fade-in entry comes
            // before the fade-out entry.
            var filters = new List<string>();

            // Each fade takes the longer of its fade duration and its overlap span, ignoring
            // non-positive values, and is capped at the clip length. For example, FadeIn 0.5 s,
            // HeadOverlap 1.2 s and Duration 4 s give d=1.2.
            double fadeIn = Math.Max(ctx.FadeInDuration > TimeSpan.Zero ? ctx.FadeInDuration.TotalSeconds : 0,
                                     ctx.HeadOverlapSpan > TimeSpan.Zero ? ctx.HeadOverlapSpan.TotalSeconds : 0);
            double fadeInDur = Math.Min(ctx.Duration.TotalSeconds, fadeIn);
            if (fadeInDur > 0)
                filters.Add($"afade=t=in:ss=0:d={S(fadeInDur)}:curve=qsin");

            double fadeOut = Math.Max(ctx.FadeOutDuration > TimeSpan.Zero ? ctx.FadeOutDuration.TotalSeconds : 0,
                                      ctx.TailOverlapSpan > TimeSpan.Zero ? ctx.TailOverlapSpan.TotalSeconds : 0);
            double fadeOutDur = Math.Min(ctx.Duration.TotalSeconds, fadeOut);
            if (fadeOutDur > 0)
            {
                // The fade-out ends at the clip end: Duration 4 s with a 1.5 s fade gives
                // st=2.5:d=1.5.
                double fadeStart = Math.Max(0, ctx.Duration.TotalSeconds - fadeOutDur);
                filters.Add($"afade=t=out:st={S(fadeStart)}:d={S(fadeOutDur)}:curve=qsin");
            }

            return filters;
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// S writes up to three decimals without trailing zeros (0.33333 gives "0.333", 1.2 gives
        /// "1.2"). F allows up to two decimals, and N always writes exactly one.
        /// </summary>
        private static string S(double v) => v.ToString("0.###", Inv);
        private static string F(double v) => v.ToString("0.##", Inv);
        private static string N(double v) => v.ToString("0.0", Inv);
    }
}
