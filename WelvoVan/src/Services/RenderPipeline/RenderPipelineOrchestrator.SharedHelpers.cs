using System.Globalization;
using System.Text.RegularExpressions;
using WelvoVan.Models;

namespace WelvoVan.Services.RenderPipeline;

/// <summary>
/// The orchestrator's small shared pieces: number formatting for filter strings, the short
/// overloads of orp, the time substitution SubstituteTime, and the clip context builder BuildClipContext.
/// </summary>
public static partial class RenderPipelineOrchestrator
{
    /// <summary>Culture of every number written into an ffmpeg argument.</summary>
    private static readonly CultureInfo ArgumentCulture = CultureInfo.InvariantCulture;

    /// <summary>The -hwaccel method, always auto (see ResolveHardwareAccelerationAsync).</summary>
    private static string? _resolvedHardwareAcceleration;

    /// <summary>Two neighbouring clips of one track joined by an xfade instead of two fades.</summary>
    private sealed record CrossfadeBridge(int PrevIndex, int NextIndex, ClipRenderContext Prev, ClipRenderContext Next,
        double OverlapSeconds, string XFade, string? Kind);

    // Every number in a filter string is written with a dot and without exponent.
    private static string F(double v) => v.ToString("0.######", ArgumentCulture);
    private static string FmtD(double v) => F(v);
    private static string FormatDouble(double v) => F(v);
    private static string FormatValue(double v) => F(v);
    private static string FormatTime(double v) => F(v);
    private static string FormatSeconds(double v) => F(v);
    private static string FormatConstant(double v) => F(v);
    private static string FormatLightLaw(double v) => F(v);
    private static string FormatScalerDouble(double v) => F(v);
    private static string FormatAudioFilterValue(double v) => F(v);
    private static string FormatVolumeFilterValue(double v) => F(v);
    private static string FormatInvariantDouble(double v) => v.ToString("0.##########", ArgumentCulture);
    private static string FormatInvariantFloat(double v) => v.ToString("0.000000", ArgumentCulture);
    private static string FormatFixed(double v) => v.ToString("0.000", ArgumentCulture);

    /// <summary>A time or value as an expression constant.</summary>
    private static string orp(double value) => F(value);

    /// <summary>An eased form of a 0..1 progress expression (see WrapEasedExpression).</summary>
    private static string orp(string progressExpr, string? easing) => WrapEasedExpression(progressExpr, easing);

    /// <summary>The expression of <paramref name="inside"/> within [start, end] and <paramref name="outside"/> elsewhere.</summary>
    private static string orp(double start, double end, string inside, string outside) =>
        BuildNumericFFmpegExpression(start, end, inside, outside);

    private static string orp(MotionKeyframeTrack track, Func<MotionKeyframe, double> value, double timelineOffset, double fallback) =>
        BuildKeyframeExpression(track, value, timelineOffset, fallback);

    private static string orp(CameraKeyframeTrack track, Func<CameraKeyframe, double> value, double timelineOffset, double fallback) =>
        BuildKeyframeExpression(track, value, timelineOffset, fallback);

    /// <summary>
    /// An effect parameter as an expression, keyframed or constant: max(floor, value) * scale,
    /// e.g. intensity 30 with scale 0.01 gives 0.3.
    /// </summary>
    private static string orp(ClipEffect? effect, string param, double fallback, double scale, double? floor)
    {
        string? animated = effect == null ? null : EffectAnimationCompiler.CompileRaw(effect, param, fallback);
        if (animated == null)
        {
            double value = effect?.GetParamValue(param, fallback) ?? fallback;
            return F((floor is { } f ? Math.Max(f, value) : value) * scale);
        }
        string bounded = floor is { } min ? $"max({F(min)},{animated})" : $"({animated})";
        return $"({bounded}*{F(scale)})";
    }

    /// <summary>The expression with its time variable t replaced by <paramref name="timeTerm"/>.</summary>
    private static string SubstituteTime(string expr, string timeTerm) =>
        Regex.Replace(expr, @"(?<![A-Za-z0-9_])t(?![A-Za-z0-9_(])", timeTerm);

    /// <summary>The export context of a clip, with its motion expressions (see orp).</summary>
    private static ClipRenderContext BuildClipContext(TimelineClip clip, int width, int height, RenderJob job, RenderSourcePolicy policy)
    {
        var (scale, shiftX, shiftY, rotation, rotationX, rotationY, scaleZ) = orp(clip, job, width, height, job.VideoClips);
        return ClipRenderContext.From(clip, job.TrackStates, policy, scale, shiftX, shiftY, rotation, rotationX, rotationY, scaleZ);
    }
}
