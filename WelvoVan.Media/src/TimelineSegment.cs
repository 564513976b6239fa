/*
 * Describes one clip placed on an editing timeline: the span of a source file it plays, where that
 * span sits on the timeline, its track, and its transform, crop, color, effect and chroma key
 * settings, along with head and tail transitions and fades. Most members are plain data. The
 * behavior lies in ComputeOpacity, which takes a timeline time and multiplies the clip's Opacity
 * by a ramp at each end. IsOpacityFade decides from a transition kind whether an end ramps opacity
 * at all. ApplyEasing, with BounceOut and ElasticOut, shapes each ramp from a progress value
 * between 0 and 1.
 */
namespace WelvoVan.Media;

public sealed class TimelineSegment
{
    public required long Id { get; init; }
    public required string FilePath { get; init; }
    /// <summary>
    /// Source times locate the played span within the file, while timeline times place it on the
    /// timeline; every ramp in ComputeOpacity is measured from TimelineInSeconds or
    /// TimelineOutSeconds.
    /// </summary>
    public required double SourceInSeconds { get; init; }
    public required double SourceOutSeconds { get; init; }
    public required double TimelineInSeconds { get; init; }
    public required double TimelineOutSeconds { get; init; }
    public bool IsReversed { get; init; }
    public int TrackIndex { get; init; }
    public int VisualRank { get; set; }
    public float Opacity { get; set; } = 1f;
    public double PositionX { get; set; }
    public double PositionY { get; set; }
    public double ScaleX { get; set; } = 1d;
    public double ScaleY { get; set; } = 1d;
    public double RotationDegrees { get; set; }
    public double CenterPointX { get; set; }
    public double CenterPointY { get; set; }
    public bool FlipH { get; set; }
    public bool FlipV { get; set; }
    public string BlendMode { get; set; } = "normal";
    public double CropLeft { get; set; }
    public double CropTop { get; set; }
    public double CropRight { get; set; }
    public double CropBottom { get; set; }

    // Color adjust parameters
    public float Brightness { get; set; }
    public float Contrast { get; set; }
    public float Saturation { get; set; }
    public float Temperature { get; set; }
    public float Tint { get; set; }
    public float Exposure { get; set; }
    public float Gamma { get; set; } = 1.0f;
    public float Hue { get; set; }
    public float Grayscale { get; set; }
    public float Sepia { get; set; }
    public bool InvertColors { get; set; }

    // Effect parameters
    public float CropCornerRadius { get; set; }
    public float CropFeather { get; set; }
    public float SharpenAmount { get; set; }
    public float PixelateSize { get; set; }
    public float FilmGrainAmount { get; set; }
    public float FilmGrainSize { get; set; } = 1.0f;
    public bool FilmGrainColor { get; set; }
    public float FilmGrainSeed { get; set; }
    public float VignetteAmount { get; set; }
    public float VignetteMidpoint { get; set; } = 50.0f;
    public float VignetteRoundness { get; set; }
    public float VignetteFeather { get; set; } = 50.0f;

    // Chromakey parameters
    public bool ChromakeyEnabled { get; set; }
    public float ChromakeyR { get; set; }
    public float ChromakeyG { get; set; }
    public float ChromakeyB { get; set; }
    public float ChromakeySimilarity { get; set; }
    public float ChromakeySmoothness { get; set; }
    public Func<double, SegmentMotionSample>? MotionSampler { get; set; }
    public string? HeadTransitionKind { get; set; }
    public string? TailTransitionKind { get; set; }

    /// <summary>
    /// Retained for legacy callers. New code uses HeadTransitionKind and
    /// TailTransitionKind so a clip can retain independent in/out behavior.
    /// </summary>
    public string? TransitionKind
    {
        // Reading prefers the head kind and falls back to the tail, but setting writes only the
        // head, so after setting null the getter still returns any tail kind.
        get => HeadTransitionKind ?? TailTransitionKind;
        set => HeadTransitionKind = value;
    }
    /// <summary>
    /// True when any of these six adjustments differs from zero by more than 0.001, or when colors
    /// are inverted; Gamma, Hue, Grayscale and Sepia don't affect this flag.
    /// </summary>
    public bool HasColorAdjust => Math.Abs(Brightness) > 0.001f
        || Math.Abs(Contrast) > 0.001f
        || Math.Abs(Saturation) > 0.001f
        || Math.Abs(Temperature) > 0.001f
        || Math.Abs(Tint) > 0.001f
        || Math.Abs(Exposure) > 0.001f
        || InvertColors;

    public bool HasMaskEffect { get; set; }
    public bool HasSourceAlpha { get; set; }
    public bool HasTransparentFilter { get; set; }

    /// <summary>
    /// Timeline-space opacity ramps. These are not part of Opacity so they
    /// compose with source alpha, masks and editable clip opacity.
    /// </summary>
    public double FadeInDuration { get; set; }
    public double FadeOutDuration { get; set; }
    public string? FadeInEasing { get; set; }
    public string? FadeOutEasing { get; set; }
    /// <summary>
    /// Overlap windows are measured inward from the clip's timeline ends and are shaped by the
    /// crossfade easings, not the fade easings.
    /// </summary>
    public double HeadOverlapDuration { get; set; }
    public double TailOverlapDuration { get; set; }
    public string? HeadCrossfadeEasing { get; set; }
    public string? TailCrossfadeEasing { get; set; }
    /// <summary>
    /// Looks only at the four durations, not at the transition kinds.
    /// </summary>
    public bool HasFadeOrTransition =>
        FadeInDuration > 0.0001 || FadeOutDuration > 0.0001 ||
        HeadOverlapDuration > 0.0001 || TailOverlapDuration > 0.0001;

    public static bool IsOpacityFade(string? transitionKind)
    {
        // A missing kind counts as an opacity fade, so an end with only durations set still ramps.
        if (string.IsNullOrWhiteSpace(transitionKind)) return true;
        // Spaces are dropped, so the timeline's "Cross Dissolve" reads as crossdissolve and its
        // "Fade to Black" as fadetoblack, the dip to black.
        var normalized = transitionKind.Trim().ToLowerInvariant().Replace(" ", string.Empty);
        // Hyphens are kept, so only the exact hyphenated form dip-to-black matches that name,
        // while any kind starting with roll or crossdissolve also matches.
        return normalized is "fade" or "crossfade" or "dip-to-black" or "fadetoblack"
            || normalized.StartsWith("roll")
            || normalized.StartsWith("crossdissolve");
    }

    public float ComputeOpacity(double timelineSeconds)
    {
        var result = Opacity;
        // An opacity at or below 0.001 returns fully transparent before any ramp is computed.
        if (result <= 0.001f) return 0f;

        // Each end may lower this factor and the smaller value wins, so where head and tail ramps
        // meet in a short clip the lower one applies.
        double multiplier = 1.0;
        if (IsOpacityFade(HeadTransitionKind))
        {
            // The overlap window takes precedence, and the fade-in branch runs whenever this one
            // doesn't, including after a shorter overlap window has passed while the fade-in is
            // still running.
            if (HeadOverlapDuration > 0.0001 && timelineSeconds < TimelineInSeconds + HeadOverlapDuration)
            {
                // raw is the elapsed fraction of the overlap: with TimelineInSeconds 10, overlap 2
                // and time 11.5 it is 0.75.
                var raw = Math.Clamp((timelineSeconds - TimelineInSeconds) / HeadOverlapDuration, 0, 1);
                // The kind crossfade, compared without normalizing, stays at 0 for the first half
                // of the overlap and rises linearly in the second half, so raw 0.75 gives 0.5.
                // Other kinds ease raw and are floored at 0.001, and the default cosine curve
                // turns raw 0.75 into about 0.854.
                var paired = string.Equals(HeadTransitionKind, "crossfade", StringComparison.OrdinalIgnoreCase)
                    ? Math.Clamp((raw - 0.5) * 2.0, 0, 1)
                    : Math.Max(0.001, ApplyEasing(raw, HeadCrossfadeEasing));
                multiplier = Math.Min(multiplier, paired);
            }
            else if (FadeInDuration > 0.0001 && timelineSeconds < TimelineInSeconds + FadeInDuration)
            {
                var raw = Math.Clamp((timelineSeconds - TimelineInSeconds) / FadeInDuration, 0, 1);
                multiplier = Math.Min(multiplier, ApplyEasing(raw, FadeInEasing));
            }
        }

        if (IsOpacityFade(TailTransitionKind))
        {
            // Mirrors the head: the window opens TailOverlapDuration before TimelineOutSeconds,
            // and the fade-out branch applies outside it.
            if (TailOverlapDuration > 0.0001 && timelineSeconds >= TimelineOutSeconds - TailOverlapDuration)
            {
                // Here raw is the remaining fraction, 1 when the overlap opens and 0 at
                // TimelineOutSeconds.
                var raw = Math.Clamp((TimelineOutSeconds - timelineSeconds) / TailOverlapDuration, 0, 1);
                // crossfade falls from 1 to 0 over the first half of the overlap and stays at 0
                // for the second half, the reverse of the head curve.
                var paired = string.Equals(TailTransitionKind, "crossfade", StringComparison.OrdinalIgnoreCase)
                    ? Math.Clamp(raw * 2.0 - 1.0, 0, 1)
                    : Math.Max(0.001, ApplyEasing(raw, TailCrossfadeEasing));
                multiplier = Math.Min(multiplier, paired);
            }
            else if (FadeOutDuration > 0.0001 && timelineSeconds >= TimelineOutSeconds - FadeOutDuration)
            {
                // One less the eased elapsed part, as the preview and the export fade out.
                var raw = Math.Clamp((TimelineOutSeconds - timelineSeconds) / FadeOutDuration, 0, 1);
                // With TimelineOutSeconds 20, FadeOutDuration 2 and time 19.5, raw is 0.25 and the
                // elapsed part is 0.75, so linear easing gives 0.25. A curve that overshoots 1,
                // such as elastic, can make this negative.
                multiplier = Math.Min(multiplier, 1.0 - ApplyEasing(1.0 - raw, FadeOutEasing));
            }
        }

        // Clamping catches an Opacity above 1 and a negative multiplier from an overshooting
        // fade-out, which ends as 0.
        return (float)Math.Clamp(result * multiplier, 0d, 1d);
    }

    private static double ApplyEasing(double t, string? easing)
    {
        t = Math.Clamp(t, 0d, 1d);
        // Input is clamped to [0, 1]. Names are compared after trimming, ignoring case and dropping
        // spaces and hyphens, so the timeline's "Ease In-Out" reads as easeinout. Null or unknown
        // names fall back to a cosine curve: 0 at t=0, 0.5 at t=0.5, 1 at t=1.
        return easing?.Trim().ToLowerInvariant().Replace(" ", string.Empty).Replace("-", string.Empty) switch
        {
            "linear" => t,
            "easein" => Math.Sin(t * Math.PI * 0.5),
            "easeout" => 1.0 - Math.Cos(t * Math.PI * 0.5),
            "easeinout" => t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2,
            "bounce" => BounceOut(t),
            "elastic" => ElasticOut(t),
            _ => 0.5 * (1.0 - Math.Cos(t * Math.PI))
        };
    }

    private static double BounceOut(double t)
    {
        // n1 equals d1 squared, so the first parabola reaches exactly 1 at t = 1/d1, about 0.364.
        const double n1 = 7.5625;
        const double d1 = 2.75;
        if (t < 1.0 / d1) return n1 * t * t;
        // Each later segment is a smaller parabola with its low point at 0.75, 0.9375 and then
        // 0.984375, and the last one reaches 1 at t = 1.
        if (t < 2.0 / d1)
        {
            var x = t - 1.5 / d1;
            return n1 * x * x + 0.75;
        }
        if (t < 2.5 / d1)
        {
            var x = t - 2.25 / d1;
            return n1 * x * x + 0.9375;
        }
        var y = t - 2.625 / d1;
        return n1 * y * y + 0.984375;
    }

    private static double ElasticOut(double t)
    {
        // Both ends are pinned to 0 and 1. Between them a sine decaying by 2^(-10t) swings around
        // 1, so t = 0.1 gives 1.25, above 1.
        if (t <= 0) return 0;
        if (t >= 1) return 1;
        return Math.Pow(2, -10 * t) * Math.Sin((t * 10 - 0.75) * (2 * Math.PI / 3)) + 1;
    }
}
