/*
 * Turns a clip's render context into a flat per-frame state, and decides whether a render job can
 * go through the unified GPU clip pipeline. Evaluate starts from the context's static transform
 * and lets an enabled, keyframed motion track replace it. It then walks the enabled effects in
 * list order: Warp Stabilizer changes the transform, and the other recognised effects set blur,
 * sharpen, pixelate, grain and vignette values. CanUseUnifiedGpuPipeline checks motion clips,
 * adjustment clips and visual contexts, and returns false at the first feature it finds. The
 * SupportedEffects name set is read only by that check.
 */
using System.Collections.Generic;
using WelvoVan.Models;

namespace WelvoVan.Services.RenderPipeline;

/// <summary>
/// Evaluates a clip's keyframed motion/effect data (transform, effects) at a local time,
/// based on the values carried by a <see cref="ClipRenderContext"/>.
/// </summary>
public static class ClipMotionEvaluator
{
    /// <summary>Effects the unified GPU clip pipeline implements.</summary>
    private static readonly HashSet<string> SupportedEffects = new(StringComparer.OrdinalIgnoreCase)
    {
        "Blur", "Warp Stabilizer", "Camera Shake", "Shake", "Wave Warp", "Pixelate",
        "Film Grain", "Vignette", "Cartoon", "Ghost",
        "Glitch Slices", "RGB Split", "Digital Noise", "Scan Lines", "Stutter Frames",
        "Cross Dissolve", "Wipe Reveal", "Directional Blur", "Trail Ghost",
        "Hard Flash", "Light Leak"
    };

    /// <summary>
    /// The flattened result. Transform values are doubles and effect values are floats, and an
    /// effect field keeps its default when no matching effect is enabled (blur 0, grain size 1,
    /// vignette midpoint and feather 50).
    /// </summary>
    public readonly record struct EvaluatedClipState(
        double PositionX,
        double PositionY,
        double ScaleX,
        double ScaleY,
        double RotationDegrees,
        double CenterPointX,
        double CenterPointY,
        float BlurRadius,
        float SharpenAmount,
        float PixelateSize,
        float FilmGrainAmount,
        float FilmGrainSize,
        bool FilmGrainColor,
        float VignetteAmount,
        float VignetteMidpoint,
        float VignetteRoundness,
        float VignetteFeather);

    /// <summary>
    /// Evaluates a clip's transform and effects at <paramref name="localSeconds"/> (the
    /// clip-local timeline cursor). Starts from the static context values and lets an enabled,
    /// keyframed motion track override transform pieces; effects (Warp Stabilizer perturbs the
    /// transform, the others feed their layer amounts) are applied afterwards.
    /// </summary>
    public static EvaluatedClipState Evaluate(ClipRenderContext ctx, double localSeconds)
    {
        // Negative local time is clamped to 0, so a cursor at -0.2 s samples keyframes and
        // oscillators as at the clip's first frame.
        double t = Math.Max(0, localSeconds);

        double px = ctx.PositionX;
        double py = ctx.PositionY;
        // A non-positive scale counts as 1. Per-axis scales are used only for non-uniform clips,
        // and only when positive. For example, Scale 0 with ScaleX 2 and ScaleY 0 gives msx 2 and
        // msy 1.
        double baseScale = ctx.Scale > 0 ? ctx.Scale : 1.0;
        double msx = ctx.IsUniformScale ? baseScale : (ctx.ScaleX is > 0 ? ctx.ScaleX : baseScale);
        double msy = ctx.IsUniformScale ? baseScale : (ctx.ScaleY is > 0 ? ctx.ScaleY : baseScale);
        double rot = ctx.Rotation;
        double cpx = ctx.CenterPointX;
        double cpy = ctx.CenterPointY;

        // An enabled, animated motion track is the source of truth: the sampled frame replaces
        // the context's static transform values.
        if (ctx.MotionTrack is { Enabled: true, HasKeyframes: true } track)
        {
            MotionTransformSample motionSample = track.Sample(t);
            px = motionSample.PositionX;
            py = motionSample.PositionY;
            // The same fallback as the static path, applied to the sampled scale, so a sample with
            // zero scale cannot collapse the clip.
            double baseMotionScale = motionSample.Scale > 0 ? motionSample.Scale : 1.0;
            msx = ctx.IsUniformScale ? baseMotionScale : (motionSample.ScaleX > 0 ? motionSample.ScaleX : baseMotionScale);
            msy = ctx.IsUniformScale ? baseMotionScale : (motionSample.ScaleY > 0 ? motionSample.ScaleY : baseMotionScale);
            // The source's own rotation stays under the keyed turn, as in the preview and the filter graph.
            rot = motionSample.Rotation + ctx.SourceRotation;
            cpx = motionSample.CenterPointX;
            cpy = motionSample.CenterPointY;
        }

        // Starting values used when no matching effect is enabled; 1 is also the lower bound of
        // the grain size clamp further down.
        float blur = 0f;
        float sharpen = 0f;
        float pixelate = 0f;
        float grain = 0f;
        float grainSize = 1f;
        bool grainColorEnabled = false;
        float vignetteAmount = 0f;
        float vignetteMidpoint = 50f;
        float vignetteRoundness = 0f;
        float vignetteFeather = 50f;

        if (ctx.Effects != null)
        {
            for (int i = 0; i < ctx.Effects.Count; i++)
            {
                ClipEffect? eff = ctx.Effects[i];
                if (eff == null || !eff.IsEnabled)
                    continue;

                // Each enabled Warp Stabilizer applies its own changes, so two of them multiply
                // the scale twice and add their offsets.
                if (string.Equals(eff.Name, "Warp Stabilizer", StringComparison.OrdinalIgnoreCase))
                {
                    double freq = eff.SampleParamValue("Frequency", t, 8.0);
                    double amp = eff.SampleParamValue("Amplitude", t, 15.0);
                    // Smooth Ratio is a percentage. The default of 8 gives a factor of 1.08 on
                    // both axes, a slight zoom-in applied on top of whatever scale was chosen
                    // above.
                    double smoothRatio = eff.SampleParamValue("Smooth Ratio", t, 8.0) / 100.0;
                    double rotAmp = eff.SampleParamValue("Rotation Amplitude", t, 1.5);

                    double stabScale = 1.0 + smoothRatio;
                    msx *= stabScale;
                    msy *= stabScale;

                    // Two sines at frequencies with a 1:1.618 ratio give an irregular sway. At t =
                    // 0 both are zero, so X is unchanged.
                    px += amp * (0.65 * Math.Sin(2.0 * Math.PI * freq * t)
                                 + 0.35 * Math.Sin(2.0 * Math.PI * (freq * 1.618) * t));

                    // Cosines are 1 at t = 0, so Y starts shifted by the full amplitude: 15 ×
                    // (0.65 + 0.35) = 15 with the defaults.
                    py += amp * (0.65 * Math.Cos(2.0 * Math.PI * (freq * 1.23) * t)
                                 + 0.35 * Math.Cos(2.0 * Math.PI * (freq * 2.17) * t));

                    // Rotation uses sines, so the added turn is zero at t = 0 and reaches at most
                    // rotAmp degrees (1.5 by default).
                    double rotFreq = freq * 0.85;
                    rot += rotAmp * (0.70 * Math.Sin(2.0 * Math.PI * rotFreq * t)
                                     + 0.30 * Math.Sin(2.0 * Math.PI * (freq * 1.414) * t));
                }
                else if (string.Equals(eff.Name, "Camera Shake", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(eff.Name, "Shake", StringComparison.OrdinalIgnoreCase))
                {
                    // Shake becomes blur. Taking the maximum means the strongest of several shake
                    // effects wins, rather than their sum.
                    blur = Math.Max(blur, (float)eff.SampleParamValue("Intensity", t, 15.0));
                }
                else if (string.Equals(eff.Name, "Wave Warp", StringComparison.OrdinalIgnoreCase))
                {
                    // Wave Warp feeds the sharpen amount; the largest Amount among such effects is
                    // kept.
                    sharpen = Math.Max(sharpen, (float)eff.SampleParamValue("Amount", t, 0.5));
                }
                else if (string.Equals(eff.Name, "Pixelate", StringComparison.OrdinalIgnoreCase))
                {
                    // The largest Size among enabled Pixelate effects is kept.
                    pixelate = Math.Max(pixelate, (float)eff.SampleParamValue("Size", t, 10.0));
                }
                else if (string.Equals(eff.Name, "Film Grain", StringComparison.OrdinalIgnoreCase))
                {
                    // Amount keeps the maximum, but size and colour come from the last enabled
                    // Film Grain in the list. Size is clamped to 1–10 (0.3 becomes 1), and Color
                    // counts as on at 0.5 or above.
                    grain = Math.Max(grain, (float)eff.SampleParamValue("Amount", t, 25.0));
                    grainSize = (float)Math.Clamp(eff.SampleParamValue("Grain size", t, 1.0), 1.0, 10.0);
                    grainColorEnabled = eff.SampleParamValue("Color", t, 0.0) >= 0.5;
                }
                else if (string.Equals(eff.Name, "Vignette", StringComparison.OrdinalIgnoreCase))
                {
                    // Vignette values are overwritten, not maximised, so the last enabled Vignette
                    // in the list decides all four.
                    vignetteAmount = (float)eff.SampleParamValue("Amount", t, 50.0);
                    vignetteMidpoint = (float)eff.SampleParamValue("Midpoint", t, 50.0);
                    vignetteRoundness = (float)eff.SampleParamValue("Roundness", t, 0.0);
                    vignetteFeather = (float)eff.SampleParamValue("Feather", t, 50.0);
                }
            }
        }

        return new EvaluatedClipState(
            px,
            py,
            msx,
            msy,
            rot,
            cpx,
            cpy,
            blur,
            sharpen,
            pixelate,
            grain,
            grainSize,
            grainColorEnabled,
            vignetteAmount,
            vignetteMidpoint,
            vignetteRoundness,
            vignetteFeather);
    }

    /// <summary>
    /// Whether the unified GPU clip pipeline can run this job. Motion clips, 3D or animated
    /// adjustment clips, clips with motion effects, filters, a LUT, a non-neutral look, color
    /// adjustments, a rounded or rotated crop, or any effect outside the supported set rule it out.
    /// </summary>
    public static bool CanUseUnifiedGpuPipeline(RenderJob job, IReadOnlyList<ClipRenderContext> visualContexts)
    {
        // Any motion clip rules the pipeline out, whatever its state.
        if (job.MotionClips is { Count: > 0 }) return false;

        if (job.AdjustmentClips is { Count: > 0 })
        {
            foreach (TimelineClip adjClip in job.AdjustmentClips)
            {
                // Muted adjustment clips are ignored. Bypassing the transform exempts only the
                // motion track; animated crop or deform tracks still disqualify.
                if (adjClip.IsVideoMuted) continue;
                if (adjClip.IsSpace3D) return false;
                if (!adjClip.IsTransformBypassed && adjClip.MotionTrack is { HasKeyframes: true, Enabled: true }) return false;
                if ((adjClip.CropTrack is { HasKeyframes: true, Enabled: true }) ||
                    (adjClip.DeformTrack is { HasKeyframes: true, Enabled: true }))
                {
                    return false;
                }

                if (adjClip.Effects != null)
                {
                    foreach (ClipEffect? effect in adjClip.Effects)
                    {
                        // Null and disabled effects pass. An enabled effect must match a name in
                        // the set, ignoring case.
                        if (effect is { IsEnabled: true } && !SupportedEffects.Contains(effect.Name))
                        {
                            return false;
                        }
                    }
                }
            }
        }

        foreach (ClipRenderContext ctx in visualContexts)
        {
            // Contexts that skip video are not checked at all.
            if (ctx.SkipVideo) continue;
            if (ctx.Has3D || ctx.HasMotionEffects || ctx.HasFilter) return false;
            if (!string.IsNullOrEmpty(ctx.LutPath)) return false;
            // Only an empty look, the None constant, or "Flex Neutral" (any case) counts as
            // neutral.
            if (!string.IsNullOrEmpty(ctx.CreativeLook) && ctx.CreativeLook != Constants.CreativeLooks.None &&
                !string.Equals(ctx.CreativeLook, "Flex Neutral", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Each colour control must stay within 0.001 of zero in either direction, so 0.0005
            // passes and -0.002 fails.
            if (Math.Abs(ctx.LiftSaturation) > 0.001 || Math.Abs(ctx.LiftLuminance) > 0.001 ||
                Math.Abs(ctx.GammaSaturation) > 0.001 || Math.Abs(ctx.GammaLuminance) > 0.001 ||
                Math.Abs(ctx.GainSaturation) > 0.001 || Math.Abs(ctx.GainLuminance) > 0.001 ||
                Math.Abs(ctx.OffsetSaturation) > 0.001 || Math.Abs(ctx.OffsetLuminance) > 0.001 ||
                Math.Abs(ctx.ColorBalanceRed) > 0.001 || Math.Abs(ctx.ColorBalanceGreen) > 0.001 ||
                Math.Abs(ctx.ColorBalanceBlue) > 0.001)
            {
                return false;
            }
            // A crop is allowed only with square corners (radius at most 0.001) and a rotation of
            // exactly zero.
            if (ctx.HasCrop && (ctx.CropCornerRadius > 0.001 || ctx.CropRotation != 0)) return false;
            if (ctx.Effects != null)
            {
                foreach (ClipEffect? effect in ctx.Effects)
                {
                    if (effect is { IsEnabled: true } && !SupportedEffects.Contains(effect.Name))
                    {
                        return false;
                    }
                }
            }
        }

        // Reached only when no check failed, including when there are no adjustment clips and no
        // visual contexts.
        return true;
    }
}
