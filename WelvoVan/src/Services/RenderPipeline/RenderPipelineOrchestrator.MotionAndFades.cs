/*
 * Turns one clip's settings into FFmpeg filter-graph fragments and appends them, in order, to a
 * caller-owned list of filter strings. AppendClipMotionFilters may emit a perspective step
 * labelled [raw] from input [0:v], either a per-frame 3D warp or a zoom and shift window over
 * square pixels, and then may add a rotate step. AppendFadeFilters picks the head and tail span,
 * kind and easing, and AppendFadeFilterPass turns each into a colour dip, an alpha fade or a wipe
 * mask built by BuildWipeMaskExpr. FindCrossfadeBridges pairs overlapping opaque full-frame clips
 * on a track and records both joined edges in a shared set. AppendPositionOverlay pads the result
 * onto the target canvas at the offset from ComputePlacementOffset.
 */
using System;
using System.Collections.Generic;
using WelvoVan.Models;

namespace WelvoVan.Services.RenderPipeline;

public static partial class RenderPipelineOrchestrator
{
    /// <summary>
    /// True when segment X/Y motion can be applied as a shift of the zoom window,
    /// i.e. expressions exist but no rotation.
    /// </summary>
    private static bool HasStaticPositionMotion(ClipRenderContext ctx) =>
        !ctx.Has3D &&
        !string.IsNullOrEmpty(ctx.MotionScaleExpr) &&
        (!string.IsNullOrWhiteSpace(ctx.MotionShiftXExpr) || !string.IsNullOrWhiteSpace(ctx.MotionShiftYExpr)) &&
        string.IsNullOrEmpty(ctx.MotionRotationExpr) &&
        System.Math.Abs(ctx.Rotation + ctx.RotationZ) <= 0.1;

    /// <summary>
    /// Three exclusive branches handle 3D, a motion-scale expression, or neither; with neither, no
    /// perspective step is added. Rotation is then handled in every case, so any rotate filter
    /// follows the [raw] step when one exists.
    /// </summary>
    private static void AppendClipMotionFilters(
        ClipRenderContext ctx, List<string> parts, int targetW, int targetH, string scale, double segmentDurationSec = 1.0)
    {
        // The setup fragment from FFmpegFilterGenerator goes first, and the perspective filter
        // that follows reads [0:v] and writes [raw].
        if (ctx.Has3D)
        {
            parts.Add(FFmpegFilterGenerator.Build3DPerspectiveSetup());

            // A zero target height falls back to 16:9 to avoid dividing by zero; 1920x1080 gives
            // 1.777…
            double aspectRatio = targetH > 0 ? (double)targetW / targetH : 16.0 / 9.0;
            double focalLength = 2.2;

            // Any one of these four expressions makes the warp time-varying; otherwise the corners
            // are computed once in C# below.
            bool hasDynamic =
                !string.IsNullOrEmpty(ctx.MotionRotationXExpr) ||
                !string.IsNullOrEmpty(ctx.MotionRotationYExpr) ||
                !string.IsNullOrEmpty(ctx.MotionScaleZExpr) ||
                !string.IsNullOrEmpty(ctx.MotionScaleExpr);

            if (hasDynamic)
            {
                // The scale string is wrapped in parentheses so that, once substituted into an
                // expression, it keeps its precedence.
                string scaleToken = $"({scale})";
                string Substitute(string source) => FFmpegFilterGenerator.FormatExpr(source, scaleToken);

                // Each angle is the animated expression when present, else the static value; both
                // are in degrees and are converted to radians inside the FFmpeg expression.
                string rotX = $"({(ctx.MotionRotationXExpr != null ? Substitute(ctx.MotionRotationXExpr) : FmtD(ctx.RotationX))})*PI/180";
                string rotY = $"({(ctx.MotionRotationYExpr != null ? Substitute(ctx.MotionRotationYExpr) : FmtD(ctx.RotationY))})*PI/180";
                string scaleZ = ctx.MotionScaleZExpr != null ? Substitute(ctx.MotionScaleZExpr) : FmtD(ctx.ScaleZ);
                // With no scale expression the multiplier is the literal "1", which leaves the
                // warp unscaled.
                string motionScaleMultiplier = string.IsNullOrEmpty(ctx.MotionScaleExpr)
                    ? "1"
                    : $"({Substitute(ctx.MotionScaleExpr)})";

                string wx(double dx, double dy) =>
                    ComputeWarpX(dx, dy, aspectRatio, focalLength, rotX, rotY, scaleZ, motionScaleMultiplier);
                string wy(double dx, double dy) =>
                    ComputeWarpY(dx, dy, aspectRatio, focalLength, rotX, rotY, scaleZ, motionScaleMultiplier);

                // Corners are in normalised coordinates centred on 0, from -0.5 to 0.5, and are
                // taken in the order top-left, top-right, bottom-left, bottom-right, which matches
                // x0..x3 of the perspective filter.
                string xTL = wx(-0.5, -0.5), yTL = wy(-0.5, -0.5);
                string xTR = wx(0.5, -0.5), yTR = wy(0.5, -0.5);
                string xBL = wx(-0.5, 0.5), yBL = wy(-0.5, 0.5);
                string xBR = wx(0.5, 0.5), yBR = wy(0.5, 0.5);

                // eval=frame makes FFmpeg evaluate the corner expressions again on every frame,
                // which the time-based expressions need; clamp extrapolation fills any area
                // outside the source with edge pixels.
                parts.Add(
                    $"[0:v]format=rgba,eq=gamma=1,perspective=" +
                    $"extrapolation=clamp:" +
                    $"x0={xTL}:y0={yTL}:" +
                    $"x1={xTR}:y1={yTR}:" +
                    $"x2={xBL}:y2={yBL}:" +
                    $"x3={xBR}:y3={yBR}:" +
                    $"interpolation=cubic:eval=frame[raw]");
            }
            else
            {
                // Z rotation is zero here because the Z angle is applied afterwards by the rotate
                // step. A depth scale of 0.001 or less falls back to 1.
                double rotXRad = ctx.RotationX * Math.PI / 180.0;
                double rotYRad = ctx.RotationY * Math.PI / 180.0;
                double rotZRad = 0.0;
                double depthScale = ctx.ScaleZ > 0.001 ? ctx.ScaleZ : 1.0;

                var pTL = ComputeWarpCornerCoords(-0.5, -0.5, rotXRad, rotYRad, rotZRad, depthScale, aspectRatio, focalLength);
                var pTR = ComputeWarpCornerCoords(0.5, -0.5, rotXRad, rotYRad, rotZRad, depthScale, aspectRatio, focalLength);
                var pBL = ComputeWarpCornerCoords(-0.5, 0.5, rotXRad, rotYRad, rotZRad, depthScale, aspectRatio, focalLength);
                var pBR = ComputeWarpCornerCoords(0.5, 0.5, rotXRad, rotYRad, rotZRad, depthScale, aspectRatio, focalLength);

                // Without eval=frame the constant corner values are read once, when the filter is
                // set up.
                parts.Add(
                    $"[0:v]format=rgba,perspective=" +
                    $"extrapolation=clamp:" +
                    $"x0={FmtD(pTL.dx)}:y0={FmtD(pTL.dy)}:" +
                    $"x1={FmtD(pTR.dx)}:y1={FmtD(pTR.dy)}:" +
                    $"x2={FmtD(pBL.dx)}:y2={FmtD(pBL.dy)}:" +
                    $"x3={FmtD(pBR.dx)}:y3={FmtD(pBR.dy)}:" +
                    $"interpolation=cubic[raw]");
            }
        }
        else if (!string.IsNullOrEmpty(ctx.MotionScaleExpr))
        {
            // Non-square pixels are first resampled to square ones: 720x576 with SAR 16/15 becomes
            // 768x576 with SAR 1, labelled [sqpx], so the zoom window is not distorted.
            parts.Add("[0:v]scale=iw*sar:ih:flags=lanczos,setsar=1[sqpx]");

            string scaleToken = $"({scale})";
            string SubstituteScale(string source) => FFmpegFilterGenerator.FormatExpr(source, scaleToken);

            // The window inset is half the frame times (1-1/zoom). Zoom 2 gives an inset of W/4,
            // so the centre half of the frame is stretched to fill it; zoom 1 gives 0, the full
            // frame. Below 1 the inset turns negative and clamp fills the extra area.
            var zoomExpr = SubstituteScale($"({ctx.MotionScaleExpr})");
            var marginExpr = $"(1-1/{zoomExpr})";
            var insetXExpr = $"(W/2*{marginExpr})";
            var insetYExpr = $"(H/2*{marginExpr})";

            string left, right, top, bottom;
            // A shift is applied only with no rotation expression and a static rotation of at most
            // 0.1°; otherwise the window stays centred.
            if (HasStaticPositionMotion(ctx))
            {
                string shiftXExpr;
                if (string.IsNullOrWhiteSpace(ctx.MotionShiftXExpr))
                {
                    shiftXExpr = "0";
                }
                else
                {
                    // Unless the segment lasts 1 s (within 1e-6), the shift expression is
                    // multiplied by the formatted segment duration before the scale token is
                    // substituted.
                    string source = Math.Abs(segmentDurationSec - 1.0) < 1e-6
                        ? $"({ctx.MotionShiftXExpr})"
                        : $"({FormatFixed(segmentDurationSec)}*{ctx.MotionShiftXExpr})";
                    shiftXExpr = SubstituteScale(source);
                }

                string shiftYExpr;
                if (string.IsNullOrWhiteSpace(ctx.MotionShiftYExpr))
                {
                    shiftYExpr = "0";
                }
                else
                {
                    string source = Math.Abs(segmentDurationSec - 1.0) < 1e-6
                        ? $"({ctx.MotionShiftYExpr})"
                        : $"({FormatFixed(segmentDurationSec)}*{ctx.MotionShiftYExpr})";
                    shiftYExpr = SubstituteScale(source);
                }

                // The offset is the shift times the inset, so a shift of 1 moves the window by a
                // full inset. With W=1920 and zoom 2 the inset is 480, and the window spans 0..960
                // instead of 480..1440.
                var offsetX = $"(({shiftXExpr})*{insetXExpr})";
                var offsetY = $"(({shiftYExpr})*{insetYExpr})";

                left = $"({insetXExpr}-{offsetX})";
                right = $"(W-{insetXExpr}-{offsetX})";
                top = $"({insetYExpr}-{offsetY})";
                bottom = $"(H-{insetYExpr}-{offsetY})";
            }
            else
            {
                // With no shift the window is symmetric about the frame centre.
                left = insetXExpr;
                right = "W-" + insetXExpr;
                top = insetYExpr;
                bottom = "H-" + insetYExpr;
            }

            // The window edges feed the four corners in the same top-left, top-right, bottom-left,
            // bottom-right order as the 3D branch.
            parts.Add(
                $"[sqpx]format=rgba,eq=gamma=1,perspective=" +
                $"extrapolation=clamp:" +
                $"x0={left}:y0={top}:" +
                $"x1={right}:y1={top}:" +
                $"x2={left}:y2={bottom}:" +
                $"x3={right}:y3={bottom}:" +
                $"interpolation=cubic:eval=frame[raw]");
        }

        // The static Z angle is the sum of both rotation fields; it is the same sum
        // HasStaticPositionMotion tests against 0.1°.
        double rotBaseZ = ctx.Rotation + ctx.RotationZ;

        if (!string.IsNullOrEmpty(ctx.MotionRotationExpr))
        {
            // With keyframed placement, SourceRotation takes the place of Rotation in the static
            // part that is added to the animated angle.
            double staticOffset = !ctx.HasKeyframedPlacement
                ? rotBaseZ
                : ctx.SourceRotation + ctx.RotationZ;

            // The static offset is added only when it is non-zero beyond 1e-9; an expression
            // "t*30" with offset 45 becomes "(t*30+45)", using FmtD's number format.
            string fullExpr = Math.Abs(staticOffset) > 1e-9
                ? $"({ctx.MotionRotationExpr}+{FmtD(staticOffset)})"
                : ctx.MotionRotationExpr;

            string angleExpr = $"({fullExpr})*PI/180";

            // The output is fixed at the target size so the frame size does not change as the
            // angle varies; c=none leaves the uncovered corners transparent. The quotes keep the
            // whole expression as one option value.
            parts.Add($"rotate='{angleExpr}':c=none:ow={targetW}:oh={targetH}");
        }
        else if (Math.Abs(rotBaseZ) > 0.1)
        {
            string rotConst = FmtD(rotBaseZ * Math.PI / 180.0);
            parts.Add($"rotate={rotConst}:c=none:ow=rotw({rotConst}):oh=roth({rotConst})");
        }
    }

    // ── Shared filter-chain helpers ──────────────────────────────────────────

    // Emits fade-in and/or fade-out from the clip's fields. `extendedHead/Tail` mark
    // edges whose overlap span is already covered elsewhere, so it is not faded again.
    private static void AppendFadeFilters(
        ClipRenderContext ctx,
        List<string> parts,
        List<string>? graphicOpacityParts,
        ref string prevPad,
        int idx,
        int targetW,
        int targetH,
        string trackBaseName,
        bool extendedHead,
        bool extendedTail,
        bool suppressHeadFade = false,
        bool suppressTailFade = false,
        double effectiveDurationSeconds = -1)
    {
        // A positive effective duration overrides the clip's own duration; the default of -1 falls
        // back to ctx.Duration.
        double durSec = effectiveDurationSeconds > 0 ? effectiveDurationSeconds : ctx.Duration.TotalSeconds;

        double headSpan = 0;
        string headKind = ctx.FadeInTransition;
        string headEasing = ctx.FadeInEasing;
        // A clip-level transition kind, or the suppress flag, turns off the plain fade-in
        // duration, but not the overlap span below.
        bool headClipHasKind = HasClipTransition(headKind);
        if (!suppressHeadFade && !headClipHasKind && ctx.FadeInDuration > TimeSpan.Zero)
        {
            headSpan = Math.Max(headSpan, ctx.FadeInDuration.TotalSeconds);
            headKind = ctx.FadeInTransition;
            headEasing = ctx.FadeInEasing;
        }
        // The overlap span is used unless this edge is marked extended. The longer span wins, but
        // whenever the overlap applies the crossfade kind and easing replace the fade's: a 1 s
        // fade-in with a 0.5 s overlap gives a 1 s span of the crossfade kind.
        if (!extendedHead && ctx.HeadOverlapSpan > TimeSpan.Zero)
        {
            headSpan = Math.Max(headSpan, ctx.HeadOverlapSpan.TotalSeconds);
            headKind = ctx.HeadCrossfadeTransition;
            headEasing = ctx.HeadCrossfadeEasing;
        }
        if (headSpan > 0)
        {
            // The span is capped at the clip's duration: a 5 s span on a 3 s clip fades over 3 s.
            double fadeIn = Math.Min(durSec, headSpan);
            // Kinds with no xfade name fall back to "fade".
            string xfade = TransitionKind.ToXFadeName(headKind)
                         ?? "fade";
            AppendFadeFilterPass(parts, xfade,
                duration: fadeIn, start: 0, isFadeIn: true,
                isGraphic: ctx.IsGraphic, kind: headKind, easing: headEasing);
        }

        double tailSpan = 0;
        string tailKind = ctx.FadeOutTransition;
        string tailEasing = ctx.FadeOutEasing;
        bool tailClipHasKind = HasClipTransition(tailKind);
        if (!suppressTailFade && !tailClipHasKind && ctx.FadeOutDuration > TimeSpan.Zero)
        {
            tailSpan = Math.Max(tailSpan, ctx.FadeOutDuration.TotalSeconds);
            tailKind = ctx.FadeOutTransition;
            tailEasing = ctx.FadeOutEasing;
        }
        if (!extendedTail && ctx.TailOverlapSpan > TimeSpan.Zero)
        {
            tailSpan = Math.Max(tailSpan, ctx.TailOverlapSpan.TotalSeconds);
            tailKind = ctx.TailCrossfadeTransition;
            tailEasing = ctx.TailCrossfadeEasing;
        }
        if (tailSpan > 0)
        {
            double fadeOut = Math.Min(durSec, tailSpan);
            // The fade-out ends at the clip's end: with 4 s and a 1.5 s span it starts at 2.5 s.
            // The start never goes below 0.
            double start = Math.Max(0.0, durSec - fadeOut);
            string xfade = TransitionKind.ToXFadeName(tailKind)
                         ?? "fade";
            AppendFadeFilterPass(parts, xfade,
                duration: fadeOut, start: start, isFadeIn: false,
                isGraphic: ctx.IsGraphic, kind: tailKind, easing: tailEasing);
        }
    }

    /// <summary>Progress ramp 0→1 over [start, start + duration] in the given time variable.</summary>
    private static string BuildProgressExpr(double start, double duration, string timeVar = "t")
    {
        // Spans of 0.5 ms or less return a constant 1 instead of dividing by almost zero. With
        // start 2 and duration 0.5 the ramp at t=2.25 is 0.5.
        if (duration <= 0.0005)
            return "1";
        return $"clip(({timeVar}-{FormatDouble(start)})/{FormatDouble(duration)},0,1)";
    }

    private static bool IsLinearEasing(string? easing)
    {
        // A null, blank or any-case "linear" easing counts as linear.
        var value = (easing ?? string.Empty).Trim().ToLowerInvariant();
        return value.Length == 0 || value == "linear";
    }

    /// <summary>
    /// Emits one fade leg: a colour dip, a plain alpha fade, or a wipe mask applied to the alpha.
    /// </summary>
    private static void AppendFadeFilterPass(
        List<string> parts,
        string xfade,
        double duration,
        double start,
        bool isFadeIn,
        bool isGraphic = false,
        string? kind = null,
        string? easing = null)
    {
        // Spans of 1 ms or less, and an empty or "cut" kind, emit nothing.
        if (duration <= 0.001)
            return;

        var kindName = kind?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(kindName) ||
            kindName.Equals("cut", StringComparison.OrdinalIgnoreCase))
            return;

        string direction = isFadeIn ? "in" : "out";

        // Dips use the fade filter with a colour, so the frame fades through white or black
        // instead of to transparent.
        if (TransitionKind.IsDipToWhite(kindName))
        {
            parts.Add($"fade=t={direction}:color=white:st={FormatSeconds(start)}:d={FormatSeconds(duration)}");
            return;
        }

        if (kindName.Equals("DipToBlack", StringComparison.OrdinalIgnoreCase) || kindName == TransitionKind.FadeToBlack)
        {
            parts.Add($"fade=t={direction}:color=black:st={FormatSeconds(start)}:d={FormatSeconds(duration)}");
            return;
        }

        // Named fades, and any kind that maps to the "fade" xfade name and is neither a wipe nor a
        // soft transition, become an alpha opacity ramp.
        if (kindName.Equals("Fade", StringComparison.OrdinalIgnoreCase) ||
            kindName.Equals("CrossDissolve", StringComparison.OrdinalIgnoreCase) ||
            (string.Equals(xfade, "fade", StringComparison.OrdinalIgnoreCase) &&
             !TransitionKind.IsWipeKind(kindName) &&
             !TransitionKind.IsSoftTransition(kindName)))
        {
            // Only a linear easing on a non-graphic clip uses the built-in alpha fade; every other
            // case builds the ramp in geq.
            if (IsLinearEasing(easing) && !isGraphic)
            {
                parts.Add($"fade=t={direction}:alpha=1:st={FormatSeconds(start)}:d={FormatSeconds(duration)}");
                return;
            }

            // geq's T is the frame time in seconds. The enable window keeps the geq step to the
            // fade span, and outside it frames pass through unchanged.
            var easedExpr = ApplyEasing(BuildProgressExpr(start, duration, "T"), easing);
            // A fade-out inverts the eased ramp, so opacity goes from 1 to 0.
            var opacityExpr = "clip(" + (isFadeIn ? easedExpr : "1-(" + easedExpr + ")") + ",0,1)";
            var enableExpr = $":enable='between(t,{FormatDouble(start)},{FormatDouble(start + duration)})'";
            parts.Add("format=rgba,geq=r='r(X,Y)':g='g(X,Y)':b='b(X,Y)':a='alpha(X,Y)*(" + opacityExpr + ")'" + enableExpr);
            return;
        }

        // A wipe mask multiplies the existing alpha, so pixels the clip already made transparent
        // stay transparent.
        var progressExpr = ApplyEasing(BuildProgressExpr(start, duration, "T"), easing);
        var maskExpr = BuildWipeMaskExpr(kindName, progressExpr, isFadeIn);
        if (!string.IsNullOrEmpty(maskExpr))
        {
            var maskEnableExpr = $":enable='between(t,{FormatDouble(start)},{FormatDouble(start + duration)})'";
            parts.Add("format=rgba,geq=r='r(X,Y)':g='g(X,Y)':b='b(X,Y)':a='alpha(X,Y)*(" + maskExpr + ")'" + maskEnableExpr);
            return;
        }

        // Kinds with no mask fall back to the same eased opacity ramp as a plain fade.
        var fallbackEased = ApplyEasing(BuildProgressExpr(start, duration, "T"), easing);
        var fallbackOpacity = "clip(" + (isFadeIn ? fallbackEased : "1-(" + fallbackEased + ")") + ",0,1)";
        var fallbackEnable = $":enable='between(t,{FormatDouble(start)},{FormatDouble(start + duration)})'";
        parts.Add("format=rgba,geq=r='r(X,Y)':g='g(X,Y)':b='b(X,Y)':a='alpha(X,Y)*(" + fallbackOpacity + ")'" + fallbackEnable);
    }

    /// <summary>
    /// Alpha mask for a wipe-style transition, driven by <paramref name="progress"/> (0→1).
    /// Returns null for kinds without a mask.
    /// </summary>
    private static string? BuildWipeMaskExpr(string kind, string progress, bool isFadeIn)
    {
        // The timeline's kinds ("Wipe Right (Soft 30%)", "Circle Out") are spelt as the names below ("WipeRightSoft", "CircleOpen").
        kind = kind.Replace(" (Soft 30%)", "Soft").Replace(TransitionKind.CircleOut, TransitionKind.CircleOpen).Replace(TransitionKind.CircleIn, TransitionKind.CircleClose).Replace(" ", "");
        // A hard wipe gives a 0/1 mask. A fade-in shows pixels with X/W at or below the progress,
        // so at progress 0.25 the left quarter is visible. A fade-out keeps only the pixels right
        // of it.
        if (kind.Equals("WipeRight", StringComparison.OrdinalIgnoreCase) || kind.Equals("wipe-right", StringComparison.OrdinalIgnoreCase))
        {
            if (!isFadeIn)
                return "gt(X/W," + progress + ")";
            return "lte(X/W," + progress + ")";
        }
        // A soft edge ramps over 1/8 of the frame. Progress is scaled by 1.125 so the ramp clears
        // the far edge at progress 1. For a fade-in at progress 0.5 the threshold is 0.5625, and a
        // pixel at X/W=0.5 gets alpha 0.5.
        if (kind.Equals("WipeRightSoft", StringComparison.OrdinalIgnoreCase))
        {
            if (!isFadeIn)
                return "clip((X/W-" + progress + "*1.125)*8+1,0,1)";
            return "clip((" + progress + "*1.125-X/W)*8,0,1)";
        }
        // This mirrors the right wipe with 1-X/W, so the edge travels from the right side.
        if (kind.Equals("WipeLeft", StringComparison.OrdinalIgnoreCase) || kind.Equals("wipe-left", StringComparison.OrdinalIgnoreCase))
        {
            if (!isFadeIn)
                return "gt(1-X/W," + progress + ")";
            return "lte(1-X/W," + progress + ")";
        }
        if (kind.Equals("WipeLeftSoft", StringComparison.OrdinalIgnoreCase))
        {
            if (!isFadeIn)
                return "clip((1-X/W-" + progress + "*1.125)*8+1,0,1)";
            return "clip((" + progress + "*1.125-(1-X/W))*8,0,1)";
        }
        // The same threshold works on Y/H, so the edge moves from the top down; the Up kinds below
        // use 1-Y/H.
        if (kind.Equals("WipeDown", StringComparison.OrdinalIgnoreCase) || kind.Equals("wipe-down", StringComparison.OrdinalIgnoreCase))
        {
            if (!isFadeIn)
                return "gt(Y/H," + progress + ")";
            return "lte(Y/H," + progress + ")";
        }
        if (kind.Equals("WipeDownSoft", StringComparison.OrdinalIgnoreCase))
        {
            if (!isFadeIn)
                return "clip((Y/H-" + progress + "*1.125)*8+1,0,1)";
            return "clip((" + progress + "*1.125-Y/H)*8,0,1)";
        }
        if (kind.Equals("WipeUp", StringComparison.OrdinalIgnoreCase) || kind.Equals("wipe-up", StringComparison.OrdinalIgnoreCase))
        {
            if (!isFadeIn)
                return "gt(1-Y/H," + progress + ")";
            return "lte(1-Y/H," + progress + ")";
        }
        if (kind.Equals("WipeUpSoft", StringComparison.OrdinalIgnoreCase))
        {
            if (!isFadeIn)
                return "clip((1-Y/H-" + progress + "*1.125)*8+1,0,1)";
            return "clip((" + progress + "*1.125-(1-Y/H))*8,0,1)";
        }
        // Distance from the centre is normalised to 1 at the corners, so a fade-in reveals a disc
        // that grows from the centre.
        if (kind.Equals("CircleOpen", StringComparison.OrdinalIgnoreCase) || kind.Equals("circle-open", StringComparison.OrdinalIgnoreCase))
        {
            if (!isFadeIn)
                return "gt(hypot(X-W/2,Y-H/2)/hypot(W/2,H/2)," + progress + ")";
            return "lte(hypot(X-W/2,Y-H/2)/hypot(W/2,H/2)," + progress + ")";
        }
        // The inverted distance makes the reveal start at the corners and close toward the centre.
        if (kind.Equals("CircleClose", StringComparison.OrdinalIgnoreCase) || kind.Equals("circle-close", StringComparison.OrdinalIgnoreCase))
        {
            if (!isFadeIn)
                return "gt(1-hypot(X-W/2,Y-H/2)/hypot(W/2,H/2)," + progress + ")";
            return "lte(1-hypot(X-W/2,Y-H/2)/hypot(W/2,H/2)," + progress + ")";
        }
        // Distance from the vertical centre line is 0 at the middle and 1 at the left and right
        // edges; the Vert kinds below use the horizontal centre line.
        if (kind.Equals("HorzOpen", StringComparison.OrdinalIgnoreCase))
        {
            if (!isFadeIn)
                return "gt(abs(X/W-0.5)*2," + progress + ")";
            return "lte(abs(X/W-0.5)*2," + progress + ")";
        }
        if (kind.Equals("HorzClose", StringComparison.OrdinalIgnoreCase))
        {
            if (!isFadeIn)
                return "gt(1-abs(X/W-0.5)*2," + progress + ")";
            return "lte(1-abs(X/W-0.5)*2," + progress + ")";
        }
        if (kind.Equals("HorzCloseSoft", StringComparison.OrdinalIgnoreCase))
        {
            if (!isFadeIn)
                return "clip((1-abs(X/W-0.5)*2-" + progress + "*1.125)*8+1,0,1)";
            return "clip((" + progress + "*1.125-(1-abs(X/W-0.5)*2))*8,0,1)";
        }
        if (kind.Equals("VertOpen", StringComparison.OrdinalIgnoreCase))
        {
            if (!isFadeIn)
                return "gt(abs(Y/H-0.5)*2," + progress + ")";
            return "lte(abs(Y/H-0.5)*2," + progress + ")";
        }
        if (kind.Equals("VertOpenSoft", StringComparison.OrdinalIgnoreCase))
        {
            if (!isFadeIn)
                return "clip((abs(Y/H-0.5)*2-" + progress + "*1.125)*8+1,0,1)";
            return "clip((" + progress + "*1.125-abs(Y/H-0.5)*2)*8,0,1)";
        }
        if (kind.Equals("VertClose", StringComparison.OrdinalIgnoreCase) || kind.Equals("vert-close", StringComparison.OrdinalIgnoreCase))
        {
            if (!isFadeIn)
                return "gt(1-abs(Y/H-0.5)*2," + progress + ")";
            return "lte(1-abs(Y/H-0.5)*2," + progress + ")";
        }
        if (kind.Equals("VertCloseSoft", StringComparison.OrdinalIgnoreCase))
        {
            if (!isFadeIn)
                return "clip((1-abs(Y/H-0.5)*2-" + progress + "*1.125)*8+1,0,1)";
            return "clip((" + progress + "*1.125-(1-abs(Y/H-0.5)*2))*8,0,1)";
        }
        // The atan2 angle is mapped to 0..1, starting just left of centre, so the sweep runs
        // clockwise on screen with Y pointing down.
        if (kind.Equals("RadialWipe", StringComparison.OrdinalIgnoreCase) || kind.Equals("radial", StringComparison.OrdinalIgnoreCase))
        {
            if (!isFadeIn)
                return "gt((atan2(Y-H/2,X-W/2)+PI)/(2*PI)," + progress + ")";
            return "lte((atan2(Y-H/2,X-W/2)+PI)/(2*PI)," + progress + ")";
        }
        if (kind.Equals("RadialWipeSoft", StringComparison.OrdinalIgnoreCase))
        {
            if (!isFadeIn)
                return "clip(((atan2(Y-H/2,X-W/2)+PI)/(2*PI)-" + progress + "*1.125)*8+1,0,1)";
            return "clip((" + progress + "*1.125-(atan2(Y-H/2,X-W/2)+PI)/(2*PI))*8,0,1)";
        }
        // Unmatched kinds return null, and the caller falls back to an opacity ramp.
        return null;
    }

    /// <summary>
    /// Whether a clip is a plain full-frame video clip that a crossfade bridge can join:
    /// no timing, motion, 3D or placement effects, no blend mode, fully opaque, unscaled
    /// and centred.
    /// </summary>
    private static bool IsBridgeableClip(ClipRenderContext ctx)
    {
        // Each test rejects the clip as soon as one effect is present; any blend mode that maps to
        // an FFmpeg name also rejects it.
        if (ctx.IsGraphic || ctx.IsAnimatedGraphic || ctx.SkipVideo)
            return false;
        if (ctx.HasSpeedEffect || ctx.IsReversed || ctx.Has3D || ctx.HasMotionEffects || ctx.HasKeyframedPlacement)
            return false;
        if (!string.IsNullOrEmpty(FFmpegFilterGenerator.MapBlendModeToFFmpeg(ctx.BlendMode)))
            return false;
        // The tolerances allow opacity down to 0.99, scale within 0.01 of 1, and a position within
        // 0.5 of centre on each axis.
        if (ctx.Opacity < 0.99)
            return false;
        if (Math.Abs(ctx.Scale - 1.0) > 0.01)
            return false;
        if (Math.Abs(ctx.PositionX) > 0.5 || Math.Abs(ctx.PositionY) > 0.5)
            return false;
        return true;
    }

    /// <summary>
    /// Pairs each clip that has a head overlap with the latest-ending clip on the same
    /// track that it overlaps, and records both bridged edges.
    /// </summary>
    private static List<CrossfadeBridge> FindCrossfadeBridges(
        List<ClipRenderContext> clips, HashSet<(Guid, bool)> bridgedEdges)
    {
        var bridges = new List<CrossfadeBridge>();
        // Each clip is compared with every other clip, so the cost grows with the square of the
        // clip count.
        for (int i = 0; i < clips.Count; i++)
        {
            var next = clips[i];
            if (next.IsGraphic || next.IsAnimatedGraphic || next.HeadOverlapSpan <= TimeSpan.Zero)
                continue;

            double headOverlap = next.HeadOverlapSpan.TotalSeconds;
            ClipRenderContext? prev = null;
            int prevIndex = -1;
            for (int j = 0; j < clips.Count; j++)
            {
                var candidate = clips[j];
                // Candidates must be non-graphic and on the same track as the clip being joined.
                if (candidate.IsGraphic || candidate.IsAnimatedGraphic || candidate.TrackIndex != next.TrackIndex)
                    continue;
                // A candidate must start strictly before this clip and end strictly after this
                // clip starts, which means it really overlaps the head.
                if (candidate.StartTime >= next.StartTime || candidate.EndTime <= next.StartTime)
                    continue;
                // The latest-ending candidate wins; on equal end times the first in list order is
                // kept.
                if (prev == null || candidate.EndTime > prev.EndTime)
                {
                    prev = candidate;
                    prevIndex = j;
                }
            }

            if (prev == null)
                continue;

            // The bridge length is the smaller of the declared head overlap and the real overlap:
            // a 1 s overlap with the previous clip ending 0.6 s in gives 0.6 s. Anything under 20
            // ms is skipped.
            double overlapSeconds = Math.Min(headOverlap, (prev.EndTime - next.StartTime).TotalSeconds);
            if (overlapSeconds < 0.02 || !IsBridgeableClip(prev) || !IsBridgeableClip(next))
                continue;

            // The kind comes from this clip's head crossfade, then its general crossfade. The
            // xfade name falls back to the previous clip's tail or general crossfade, then to
            // "fade".
            string? kind = next.HeadCrossfadeTransition ?? next.CrossfadeTransition;
            string xfade = TransitionKind.ToXFadeName(kind)
                         ?? TransitionKind.ToXFadeName(prev.TailCrossfadeTransition ?? prev.CrossfadeTransition)
                         ?? "fade";
            bridges.Add(new CrossfadeBridge(prevIndex, i, prev, next, overlapSeconds, xfade, kind));
            // Edges are stored as (clip id, isHead): false marks the previous clip's tail and true
            // marks this clip's head. The set ignores duplicates.
            bridgedEdges.Add((prev.ClipId, false));
            bridgedEdges.Add((next.ClipId, true));
        }
        return bridges;
    }

    /// <summary>
    /// Placement offset in pixels; a static scale and rotation about an off-centre pivot add
    /// the pivot's displacement.
    /// </summary>
    private static (double x, double y) ComputePlacementOffset(ClipRenderContext ctx, double scale)
    {
        // Position is multiplied by the same scale factor that is applied to the pivot below.
        double x = ctx.PositionX * scale;
        double y = ctx.PositionY * scale;
        // The pivot correction is added only for a static rotation; with an animated rotation,
        // position alone is returned.
        if (string.IsNullOrEmpty(ctx.MotionRotationExpr))
        {
            // A pivot within 0.001 of the centre on both axes adds no correction.
            if (Math.Abs(ctx.CenterPointX) > 0.001 || Math.Abs(ctx.CenterPointY) > 0.001)
            {
                double rotationDeg = ctx.Rotation + ctx.RotationZ;
                double radians = rotationDeg * Math.PI / 180.0;
                double cos = Math.Cos(radians);
                double sin = Math.Sin(radians);
                double pivotX = ctx.CenterPointX * scale;
                double pivotY = ctx.CenterPointY * scale;
                // The clip's own scale, as ApplyClipVisualFiltersWithPostTransform sizes it (sy, sy2).
                double sx = ctx.IsUniformScale ? ctx.Scale : (ctx.ScaleX > 0.0 ? ctx.ScaleX : ctx.Scale);
                double sy = ctx.IsUniformScale ? ctx.Scale : (ctx.ScaleY > 0.0 ? ctx.ScaleY : ctx.Scale);
                // This is the offset from scaling and rotating about the pivot instead of the
                // centre, as the preview does. With pivot (100,0), scale 1 and 90°, x gains 100
                // and y loses 100; with scale 0.5 and no rotation, x gains 50.
                x += pivotX * (1.0 - sx * cos) + pivotY * sy * sin;
                y += pivotY * (1.0 - sy * cos) - pivotX * sx * sin;
            }
        }
        return (x, y);
    }

    /// <summary>
    /// The frame is centred on the target canvas, moved by the placement offset, and padded with
    /// transparent black. A 1280x720 frame on 1920x1080 with offset (100, -50) lands at x=420,
    /// y=130.
    /// </summary>
    private static void AppendPositionOverlay(
        List<string> parts, ClipRenderContext ctx, int targetW, int targetH, double scale = 1.0)
    {
        var (offsetX, offsetY) = ComputePlacementOffset(ctx, scale);
        parts.Add(
            $"pad=w={targetW}:h={targetH}:x='(ow-iw)/2+{FormatFixed(offsetX)}':" +
            $"y='(oh-ih)/2+{FormatFixed(offsetY)}':color=black@0.0,format=rgba");
    }
}
