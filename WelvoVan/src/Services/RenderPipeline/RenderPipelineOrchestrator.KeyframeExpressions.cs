/*
 * Turns keyframe tracks into FFmpeg expressions in t and prepares clip lists for the render
 * pipeline. The two BuildKeyframeExpression overloads sort keys by time and nest if(lt(t,...))
 * branches from the last key backward, calling WrapEasedExpression to shape each segment's 0..1
 * progress. BuildNumericFFmpegExpression gates a value to a time window. CollectAudioContexts
 * merges audio-bearing video contexts with audio-only clips, and ReplaceSpace3DGroupsWithCaptures
 * swaps each captured Space3D group's layer clip for a flat clip that plays the captured image
 * sequence, then re-sorts by render order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelvoVan.Models;

namespace WelvoVan.Services.RenderPipeline
{
    public static partial class RenderPipelineOrchestrator
    {
        /// <summary>
        /// Yields insideExpr while t lies in the window (FFmpeg's between includes both ends) and
        /// outsideExpr otherwise; both are pasted in unchanged, so they must already be valid
        /// FFmpeg expressions.
        /// </summary>
        private static string BuildNumericFFmpegExpression(double startTime, double endTime, string insideExpr, string outsideExpr)
        {
            return $"if(between(t,{F(startTime)},{F(endTime)}),{insideExpr},{outsideExpr})";
        }

        /// <summary>
        /// Returns one expression whose value at time t follows the track: the first key's value
        /// before it, an eased blend within each segment, and the last key's value after it. Key
        /// times are shifted by timelineOffset into timeline seconds; score picks which keyframe
        /// property is animated.
        /// </summary>
        private static string BuildKeyframeExpression(MotionKeyframeTrack track, Func<MotionKeyframe, double> score, double timelineOffset, double fallback)
        {
            var keys = track.Keyframes.OrderBy(k => k.Time).ToList();
            if (keys.Count == 0)
                return F(fallback);

            if (keys.Count == 1)
                return F(score(keys[0]));

            // A track whose keys all score within 1e-6 of the first collapses to a constant, so no
            // branches are emitted.
            if (keys.All(k => Math.Abs(score(k) - score(keys[0])) < 0.000001))
                return F(score(keys[0]));

            double firstValue = score(keys[0]);
            // The innermost branch is the hold after the last key; each loop pass wraps result in
            // a new outer if, so segments read in time order from the outside in.
            string result = F(score(keys[keys.Count - 1]));

            for (int i = keys.Count - 2; i >= 0; i--)
            {
                var start = keys[i];
                var end = keys[i + 1];
                // Keys at (almost) one time are a jump: the later key's segment, already in
                // result, takes over from it, as Sample jumps to the later key.
                if (end.Time - start.Time <= 0.0001)
                {
                    continue;
                }

                double pieceStart = timelineOffset + start.Time;
                double pieceEnd = timelineOffset + end.Time;
                double v0 = score(start);
                double deltaV = score(end) - v0;
                double pieceDuration = pieceEnd - pieceStart;

                // Flat hold or zero-duration: emit a constant branch
                if (Math.Abs(deltaV) < 1e-9 || Math.Round(pieceDuration, 6) <= 0)
                {
                    // Flat segment: returns v0 until the end key's time, then defers to the later
                    // branches already in result.
                    result = $"if(lt(t,{F(pieceEnd)}),{F(v0)},{result})";
                    continue;
                }

                // Normalised progress is 0 at pieceStart and 1 at pieceEnd; the easing comes from
                // the segment's start key, not its end key.
                string normT = $"(t-{F(pieceStart)})/{F(pieceDuration)}";
                string eased = WrapEasedExpression(normT, start.Easing);
                string segmentExpr = $"{F(v0)}+{F(deltaV)}*({eased})";
                // For keys at 0 (value 10) and 2 (value 30) with offset 5 and linear easing,
                // result goes from 30 to if(lt(t,7),10+20*((t-5)/2),30), and the final wrap adds
                // if(lt(t,5),10,...), with numbers written as F formats them.
                result = $"if(lt(t,{F(pieceEnd)}),{segmentExpr},{result})";
            }

            // Pre-start static hold
            double firstTime = timelineOffset + keys[0].Time;
            // Before the first key, the first key's value is held.
            return $"if(lt(t,{F(firstTime)}),{F(firstValue)},{result})";
        }

        /// <summary>
        /// Same construction as the motion overload, for camera keyframes, but with no all-equal
        /// shortcut: a track of identical values still yields nested branches, each constant
        /// through the flat-segment case.
        /// </summary>
        private static string BuildKeyframeExpression(CameraKeyframeTrack track, Func<CameraKeyframe, double> score, double timelineOffset, double fallback)
        {
            var keys = track.Keyframes.OrderBy(k => k.Time).ToList();
            if (keys.Count == 0)
                return F(fallback);

            if (keys.Count == 1)
                return F(score(keys[0]));

            double firstValue = score(keys[0]);
            string result = F(score(keys[keys.Count - 1]));
            for (int i = keys.Count - 2; i >= 0; i--)
            {
                var start = keys[i];
                var end = keys[i + 1];
                // Near-coincident keys are skipped as in the motion overload, leaving the later
                // key's segment in control.
                if (end.Time - start.Time <= 0.0001)
                {
                    continue;
                }

                double pieceStart = timelineOffset + start.Time;
                double pieceEnd = timelineOffset + end.Time;
                double v0 = score(start);
                double deltaV = score(end) - v0;
                double pieceDuration = pieceEnd - pieceStart;

                if (Math.Abs(deltaV) < 1e-9 || Math.Round(pieceDuration, 6) <= 0)
                {
                    result = $"if(lt(t,{F(pieceEnd)}),{F(v0)},{result})";
                    continue;
                }

                string inner = $"(t-{F(pieceStart)})/{F(pieceDuration)}";
                string eased = WrapEasedExpression(inner, start.Easing);
                string segmentExpr = $"{F(v0)}+{F(deltaV)}*({eased})";
                result = $"if(lt(t,{F(pieceEnd)}),{segmentExpr},{result})";
            }

            double firstTime = timelineOffset + keys[0].Time;
            return $"if(lt(t,{F(firstTime)}),{F(firstValue)},{result})";
        }

        /// <summary>
        /// Maps a progress expression, expected in 0..1, to an eased progress that starts at 0 and
        /// ends at 1. expr is repeated inside the result, each time wrapped in parentheses so an
        /// expression containing operators keeps its grouping.
        /// </summary>
        internal static string WrapEasedExpression(string expr, string? curve)
        {
            // The curve name is trimmed, lower-cased and stripped of spaces and hyphens before
            // matching, so the keyframe menu's "Ease In-Out" reads as easeinout, with the curve the
            // native preview (TimelineSegment) gives that name. A null or unrecognised name uses
            // the same cosine ease as "sine".
            switch (curve?.Trim().ToLowerInvariant().Replace(" ", string.Empty).Replace("-", string.Empty))
            {
                case "linear":
                    return expr;
                case "easein":
                    return $"sin(({expr})*PI/2)";
                case "easeout":
                    return $"1-cos(({expr})*PI/2)";
                case "easeinout":
                    // Cubic in/out split at the midpoint; both halves give 0.5 there (4*0.5^3 =
                    // 0.5 and 1-1^3/2 = 0.5), so the curve has no jump.
                    return $"if(lt(({expr}),0.5),4*pow(({expr}),3),1-pow(2-2*({expr}),3)/2)";
                case "cubic":
                    // The editor's cubic ease (EasingEquations.EaseCubicOut): 1-(1-t)^3.
                    return $"1-pow(1-({expr}),3)";
                case "bounce":
                    // Standard ease-out bounce: 4 arcs returning to 1.
                    return $"if(lt(({expr}),{FormatConstant(4.0 / 11.0)}),7.5625*({expr})*({expr}),if(lt(({expr}),{FormatConstant(8.0 / 11.0)}),7.5625*(({expr})-{FormatConstant(6.0 / 11.0)})*(({expr})-{FormatConstant(6.0 / 11.0)})+0.75,if(lt(({expr}),{FormatConstant(10.0 / 11.0)}),7.5625*(({expr})-{FormatConstant(9.0 / 11.0)})*(({expr})-{FormatConstant(9.0 / 11.0)})+0.9375,7.5625*(({expr})-{FormatConstant(21.0 / 22.0)})*(({expr})-{FormatConstant(21.0 / 22.0)})+0.984375)))";
                case "elastic":
                    // The preview's elastic ease-out: 0 at 0, 1 at 1, overshooting past 1 between.
                    return $"1+pow(2,-10*({expr}))*sin((({expr})*10-0.75)*2*PI/3)";
                case "sine":
                    // Classic 0.5*(1-cos(πt)) sine ease in/out.
                    return "0.5*(1-cos((" + expr + ")*PI))";
                default:
                    return "0.5*(1-cos((" + expr + ")*PI))";
            }
        }

        /// <summary>
        /// True when curve equals, ignoring case, the Hold, Linear, EaseIn, EaseOut or Sine name
        /// from EasingCurve.Names; any other name gives false.
        /// </summary>
        private static bool IsLiveMotionEndpointEasing(string? curve)
        {
            return string.Equals(curve, WelvoVan.Models.EasingCurve.Names.Hold, StringComparison.OrdinalIgnoreCase)
                || string.Equals(curve, WelvoVan.Models.EasingCurve.Names.Linear, StringComparison.OrdinalIgnoreCase)
                || string.Equals(curve, WelvoVan.Models.EasingCurve.Names.EaseIn, StringComparison.OrdinalIgnoreCase)
                || string.Equals(curve, WelvoVan.Models.EasingCurve.Names.EaseOut, StringComparison.OrdinalIgnoreCase)
                || string.Equals(curve, WelvoVan.Models.EasingCurve.Names.Sine, StringComparison.OrdinalIgnoreCase);
        }

        internal static List<ClipRenderContext> CollectAudioContexts(RenderJob job, List<ClipRenderContext> videoContexts)
        {
            // With audio disabled, nothing is returned, not even the video contexts.
            if (!job.IncludeAudio)
                return new List<ClipRenderContext>();

            // Build the set of video clip IDs so audio already present in the video manifest is not counted twice.
            var videoClipIds = new HashSet<Guid>(videoContexts.Select(c => c.SourceClip.Id));
            // Video contexts are kept only when their source clip carries an audio stream; they
            // come first in the result, in their given order.
            var videoOnly = videoContexts.Where(c => c.SourceClip.HasAudioStream).ToList();

            // Audio clips whose id matches a video context are dropped; the rest are built from
            // original media and kept only if they have an audio stream. Ids repeated within
            // AudioClips itself are not merged.
            var audioOnly = job.AudioClips
                .Where(a => !videoClipIds.Contains(a.Id))
                .Select(a => ClipRenderContext.From(a, job.TrackStates, WelvoVan.Models.RenderSourcePolicy.OriginalOnly))
                .Where(c => c.SourceClip.HasAudioStream)
                .ToList();

            return videoOnly.Concat(audioOnly).ToList();
        }

        /// <summary>
        /// Returns the manifest clips with each captured group's layer clip replaced by a clip
        /// playing the capture's image sequence, sorted by CompareRenderOrder. A capture that finds
        /// no layer clip leaves the manifest untouched for that group.
        /// </summary>
        internal static List<ClipRenderContext> ReplaceSpace3DGroupsWithCaptures(List<ClipRenderContext> manifestVideoClips, RenderJob job, Dictionary<Guid, Space3DRasterizer.GroupCapture> groupCaptures)
        {
            var renderedClips = new List<ClipRenderContext>();
            var layerClipByCaptureId = new Dictionary<Guid, ClipRenderContext>();

            foreach (var (captureClipId, capture) in groupCaptures)
            {
                // Match the capture's clip id first; otherwise fall back to the visible clip
                // that is the capture's own source clip.
                var layerClip = manifestVideoClips
                    .Where(c => c.SourceClip.Id == captureClipId)
                    .OrderBy(c => c.EffectiveZOrder())
                    .FirstOrDefault()
                    ?? manifestVideoClips.FirstOrDefault(c => !c.SkipVideo && ReferenceEquals(c.SourceClip, capture.SourceClip));

                // With no layer clip, the capture stays out of layerClipByCaptureId, so neither
                // removal nor synthesis happens for it.
                if (layerClip?.SourceClip == null)
                {
                    AppLogger.LogWarning($"Space3D composite group {captureClipId} has no live or original source clip; keeping its manifest base image.");
                    continue;
                }
                layerClipByCaptureId[captureClipId] = layerClip;
            }

            // Drops every manifest clip that some capture chose as its layer clip, compared by
            // reference; all others pass through in their order.
            foreach (var clip in manifestVideoClips)
            {
                if (!groupCaptures.Keys.Any(captureClipId => layerClipByCaptureId.TryGetValue(captureClipId, out var layerClip)
                    && ReferenceEquals(clip, layerClip)))
                    renderedClips.Add(clip);
            }

            foreach (var (captureClipId, capture) in groupCaptures)
            {
                if (!layerClipByCaptureId.TryGetValue(captureClipId, out var layerClip))
                    continue;

                // The replacement is rebuilt from the layer clip's source clip with original-only
                // media, then pointed at the capture: its sequence pattern becomes both the
                // captured path and the source path, and its start and duration come from the
                // capture window.
                var synthesized = ClipRenderContext.From(
                    layerClip.SourceClip,
                    job.TrackStates,
                    WelvoVan.Models.RenderSourcePolicy.OriginalOnly);
                synthesized.CapturedSequencePath = capture.SequencePattern;
                synthesized.IsSpace3D = false;
                synthesized.StartTime = capture.Start;
                synthesized.Duration = capture.End - capture.Start;
                // Clear transform so the captured frame renders 1:1.
                synthesized.PositionX = 0;
                synthesized.PositionY = 0;
                synthesized.Scale = 1;
                synthesized.ScaleX = 1;
                synthesized.ScaleY = 1;
                synthesized.Rotation = 0;
                synthesized.RotationX = 0;
                synthesized.RotationY = 0;
                synthesized.RotationZ = 0;
                synthesized.PositionZ = 0;
                synthesized.ScaleZ = 1;
                synthesized.Opacity = 1;
                synthesized.SourcePath = capture.SequencePattern;
                synthesized.SkipVideo = false;
                renderedClips.Add(synthesized);
            }

            // OrderBy is a stable sort, so clips that CompareRenderOrder ranks equal keep list
            // order, with synthesized clips after the surviving manifest clips.
            return renderedClips
                .OrderBy(c => c, Comparer<ClipRenderContext>.Create(CompareRenderOrder))
                .ToList();
        }
    }
}
