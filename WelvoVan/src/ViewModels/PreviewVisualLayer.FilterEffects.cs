/*
 * Builds the preview layer's WPF shader effects and flash overlays from its clip effect list. Each
 * getter scans ActiveEffects, samples parameters at LayerPlayheadSeconds and combines stacked
 * instances, using max, sum, root-sum-square or product depending on the parameter. It then writes
 * the result into a shader instance that is created once and reused on later reads. Wave, blur and
 * deform each come as a pre-mask and post-mask pair, and IsEffectAfterMask decides which one of
 * the pair may return an effect. Reset puts the layer back to idle defaults but keeps the cached
 * shader instances.
 */
using System.Windows.Media;
using System.Windows.Media.Effects;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Effects;

namespace WelvoVan.ViewModels;

/// <summary>
/// Represents a single visual media layer on the preview canvas.
/// Each video track renders one PreviewVisualLayer, bound to the active clip on that track.
/// </summary>
public partial class PreviewVisualLayer : ObservableObject
{
    [ObservableProperty]
    private int _layerIndex;

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private bool _isVideo;

    [ObservableProperty]
    private bool _isImage;

    [ObservableProperty]
    private bool _isGraphic;

    [ObservableProperty]
    private string? _videoSourceUri;

    /// <summary>
    /// Besides seeking, BuildWaveEffect uses this offset as the wave time whenever
    /// LayerPlayheadSeconds is zero or negative.
    /// </summary>
    [ObservableProperty]
    private TimeSpan _videoSeekOffset;

    [ObservableProperty]
    private string? _nextVideoSourceUri;

    /// <summary>
    /// Hex string the cached strobe brush was last built from. StrobeFlashBrush compares it
    /// case-insensitively, and Reset empties it together with the brush.
    /// </summary>
    private string _strobeFlashBrushHex = string.Empty;

    /// <summary>
    /// Frozen brush reused by StrobeFlashBrush until the colour changes. A null value forces a
    /// rebuild on the next read.
    /// </summary>
    private System.Windows.Media.Brush? _strobeFlashBrush;

    public Effect? EffectivePixelateEffect
    {
        get
        {
            // Intentionally ignores the mask state: the pixelate effect keeps rendering across
            // a mask transition.
            //
            // Per-effect strength via Size param; compose max across stacked instances.
            double strength = 0;
            int count = 0;
            foreach (var effect in ActiveEffects)
            {
                if (!effect.IsEnabled) continue;
                if (!string.Equals(effect.Name, Models.BuiltInEffectNames.Pixelate, StringComparison.OrdinalIgnoreCase)) continue;
                // Size is sampled with default 16 and clamped to 2..128 before the max is taken,
                // so stacked pixelates use the coarsest clamped size rather than a sum.
                strength = Math.Max(strength, Math.Clamp(effect.SampleParamValue(BuiltInEffectParams.Size, LayerPlayheadSeconds, 16.0), 2, 128));
                count++;
            }

            // With no enabled pixelate entry the getter returns null and no pixelate shader is
            // attached.
            if (count == 0) return null;

            // A zero or negative canvas dimension falls back to 1920x1080, so the divisions below
            // stay finite.
            double w = CanvasWidth > 0 ? CanvasWidth : 1920.0;
            double h = CanvasHeight > 0 ? CanvasHeight : 1080.0;
            // Converts pixel size into a fraction of the canvas. For example, sizes 16 and 40 on a
            // 1920x1080 canvas give strength 40, so pw = 40/1920 ≈ 0.021 and ph = 40/1080 ≈ 0.037,
            // each within the 0.001..0.2 clamp.
            double pw = Math.Clamp(strength / w, 0.001, 0.2);
            double ph = Math.Clamp(strength / h, 0.001, 0.2);
            // The shader object is created on first use and updated in place on every later read.
            var pe = _wpfPixelate ??= new PixelateEffect();
            pe.PixelWidth = pw;
            pe.PixelHeight = ph;
            return pe;
        }
    }

    // True when an enabled mask effect is on this layer.
    public bool HasActiveMask => ActiveEffects.Any(e => e.IsEnabled &&
        string.Equals(e.Name, Models.BuiltInEffectNames.Mask, StringComparison.OrdinalIgnoreCase));

    /// <summary>True when the named effect sits AFTER the active mask in stack order.</summary>
    private bool IsEffectAfterMask(string effectName)
    {
        // Returns false for a null or empty effect list, so nothing counts as post-mask.
        var effects = ActiveEffects;
        if (effects == null || effects.Count == 0) return false;
        int maskIdx = -1, targetIdx = -1;
        for (int i = 0; i < effects.Count; i++)
        {
            var e = effects[i];
            if (e == null || !e.IsEnabled) continue;
            // Records only the first enabled mask, whether found by the IsMask flag or by the name
            // "mask". Disabled and null entries never count.
            if (maskIdx < 0 && (e.IsMask || string.Equals(e.Name, "mask", StringComparison.OrdinalIgnoreCase)))
                maskIdx = i;
            // Records the first enabled match for effectName. The alias names are accepted only
            // when effectName is exactly the lower-case literal "wave" or "blur".
            if (targetIdx < 0 && (string.Equals(e.Name, effectName, StringComparison.OrdinalIgnoreCase)
                || (effectName == "wave" && string.Equals(e.Name, "waveok", StringComparison.OrdinalIgnoreCase))
                || (effectName == "blur" && (string.Equals(e.Name, "motionblur", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(e.Name, "motionblurcv", StringComparison.OrdinalIgnoreCase)))))
                targetIdx = i;
        }
        // Requires both indexes and a strict order. For example, [mask, blur] gives maskIdx 0 and
        // targetIdx 1, so true; [blur, mask] gives false; with no mask it is always false.
        return maskIdx >= 0 && targetIdx >= 0 && targetIdx > maskIdx;
    }

    /// <summary>
    /// Pre-mask wave. It returns an effect only when an enabled wave entry exists and
    /// IsEffectAfterMask says wave does not follow the mask.
    /// </summary>
    public Effect? EffectiveWaveEffect
    {
        get
        {
            // Returns null when (a) no enabled wave effect OR (b) wave sits after mask.
            var wave = ActiveEffects.FirstOrDefault(e => e.IsEnabled
                && (string.Equals(e.Name, BuiltInEffectNames.Wave, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(e.Name, BuiltInEffectNames.WaveOk, StringComparison.OrdinalIgnoreCase)));
            // The lookup accepts Wave or WaveOk, and BuildWaveEffect sums entries under either name.
            if (wave == null || IsEffectAfterMask(BuiltInEffectNames.Wave)) return null;
            // At least one matching entry exists here, so BuildWaveEffect's count is at least 1
            // and it returns a shader.
            return BuildWaveEffect();
        }
    }

    /// <summary>Post-mask wave effect, used when wave sits after mask.</summary>
    public Effect? EffectivePostMaskWaveEffect
    {
        get
        {
            var wave = ActiveEffects.FirstOrDefault(e => e.IsEnabled
                && (string.Equals(e.Name, BuiltInEffectNames.Wave, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(e.Name, BuiltInEffectNames.WaveOk, StringComparison.OrdinalIgnoreCase)));
            // Mirror of EffectiveWaveEffect with the mask test inverted. For any given effect
            // list, at most one of the pair returns a shader, and both share the same instance.
            if (wave == null || !IsEffectAfterMask(BuiltInEffectNames.Wave)) return null;
            return BuildWaveEffect();
        }
    }

    /// <summary>
    /// Amplitudes from all wave entries are summed and the smallest wavelength wins. Speed, angle
    /// and mode come only from the first enabled entry.
    /// </summary>
    private Effect? BuildWaveEffect()
    {
        // Per-param amplitude/wavelength; the sweep advances with timeline
        // time via Phase so frame-stepping produces a deterministic moving band.
        double combinedAmplitude = 0;
        double maxWavelength = 0;
        double tracksPerSecond = 0;
        double directionRad = 0;
        bool isAlongTrack = false;
        int count = 0;
        foreach (var effect in ActiveEffects)
        {
            if (!effect.IsEnabled) continue;
            if (!string.Equals(effect.Name, BuiltInEffectNames.Wave, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(effect.Name, BuiltInEffectNames.WaveOk, StringComparison.OrdinalIgnoreCase)) continue;
            // AmplitudeX is tried first, falling back to the sampled Amplitude param, which itself
            // defaults to 15. Wavelength uses the same nesting with default 40.
            double amplitude = effect.SampleParamValue(BuiltInEffectParams.AmplitudeX, LayerPlayheadSeconds,
                                                      effect.SampleParamValue(BuiltInEffectParams.Amplitude, LayerPlayheadSeconds, 15));
            double wavelength = effect.SampleParamValue(BuiltInEffectParams.WavelengthX, LayerPlayheadSeconds,
                                                       effect.SampleParamValue(BuiltInEffectParams.Wavelength, LayerPlayheadSeconds, 40));
            combinedAmplitude += amplitude;
            // The first entry seeds the value; later entries replace it only when their wavelength
            // is smaller.
            if (count == 0 || wavelength < maxWavelength) maxWavelength = wavelength;
            if (count == 0)
            {
                tracksPerSecond = effect.SampleParamValue(BuiltInEffectParams.Speed, LayerPlayheadSeconds, 2.0);
                // Angle is stored in degrees and converted to radians; it is added to the phase
                // below.
                directionRad = effect.SampleParamValue(BuiltInEffectParams.Angle, LayerPlayheadSeconds, 0.0) * Math.PI / 180.0;
                // A missing Mode param counts as Mode_Normal; Direction becomes 1 only for
                // Mode_AlongTrack.
                isAlongTrack = string.Equals(effect.GetParam(BuiltInEffectParams.Mode)?.SelectedOption ?? BuiltInEffectOptions.Mode_Normal, BuiltInEffectOptions.Mode_AlongTrack, StringComparison.OrdinalIgnoreCase);
            }
            count++;
        }
        if (count == 0)
            return null;

        // Time-dependent phase offset; falls back to the seek offset while the
        // playhead is at zero.
        double t = LayerPlayheadSeconds > 0
            ? LayerPlayheadSeconds
            : VideoSeekOffset.TotalSeconds;
        // Worked example: speed 2, t = 0.25 s and angle 0 give phase = 2π·2·0.25 = π. Because
        // phase depends only on time, the same frame always renders the same band.
        double phase = 2.0 * Math.PI * tracksPerSecond * t + directionRad;

        // Combined amplitude is scaled to UV units. Two entries of 15 give 30/400 = 0.075, and the
        // 0.25 cap is reached at a combined 100.
        double amplitudeUv = Math.Clamp(combinedAmplitude / 400.0, 0.0, 0.25);
        // Wavelength 40 gives frequency 1.5. Wavelengths of 60 or more give 1, and a wavelength
        // below 1 is treated as 1, giving 60, which is clamped to 50.
        double frequency = Math.Clamp(60.0 / Math.Max(1.0, maxWavelength), 1.0, 50.0);

        var wave = _wpfWave ??= new WaveEffect();
        wave.Amplitude = amplitudeUv;
        wave.Frequency = frequency;
        wave.Phase = phase;
        wave.Direction = isAlongTrack ? 1.0 : 0.0;
        return wave;
    }

    /// <summary>Edge Sharpen effect for this track (unsharp mask).</summary>
    public Effect? EffectiveSharpenEffect
    {
        // Sharpen has no post-mask variant and ignores mask order.
        get
        {
            double amount = 0;
            double radiusPx = 0;
            int count = 0;
            foreach (var effect in ActiveEffects)
            {
                if (!effect.IsEnabled) continue;
                if (!string.Equals(effect.Name, BuiltInEffectNames.EdgeSharpen, StringComparison.OrdinalIgnoreCase)) continue;
                // Intensity param is %; convert to the Amount scale.
                amount += Math.Clamp(effect.SampleParamValue(BuiltInEffectParams.Intensity, LayerPlayheadSeconds, 50.0) / 100.0, 0.0, 2.0);
                // Stacked radii take the largest value, each clamped to 0.5..10 pixels.
                radiusPx = Math.Max(radiusPx, Math.Clamp(effect.SampleParamValue(BuiltInEffectParams.Radius, LayerPlayheadSeconds, 3.0), 0.5, 10.0));
                count++;
            }
            // Legacy sharpen looks come through Filter instead of a real effect entry.
            if (count == 0 && !UseLegacyFilter(BuiltInEffectNames.EdgeSharpen)) return null;
            // The legacy look uses a fixed amount of 0.5 and a radius of 1.5.
            if (count == 0) { amount = 0.5; radiusPx = 1.5; }
            double canvasW = CanvasWidth > 0 ? CanvasWidth : 1920;
            double canvasH = CanvasHeight > 0 ? CanvasHeight : 1080;
            var sharpen = _wpfSharpen ??= new SharpenEffect();
            sharpen.Amount = Math.Clamp(amount, 0.0, 2.0);
            sharpen.Radius = radiusPx;
            // The shader receives the canvas size, or 1920x1080 when it is unset, alongside the
            // pixel radius.
            sharpen.Width = canvasW;
            sharpen.Height = canvasH;
            return sharpen;
        }
    }

    public Effect? EffectiveBlurEffect
    {
        get
        {
            bool hasEnabledBlur = ActiveEffects.Any(e => e.IsEnabled &&
                (string.Equals(e.Name, BuiltInEffectNames.MotionBlur, StringComparison.OrdinalIgnoreCase)
                || string.Equals(e.Name, BuiltInEffectNames.MotionBlurCv, StringComparison.OrdinalIgnoreCase)));
            // A blur source is an enabled MotionBlur or MotionBlurCv entry, or Filter equal to the
            // Blur name. BuildBlurEffect can still return null, for example when the only entries
            // are flagged IsMotionEffect.
            if ((!hasEnabledBlur && Filter != BuiltInEffectNames.Blur) || IsEffectAfterMask(BuiltInEffectNames.Blur)) return null;
            return BuildBlurEffect();
        }
    }

    /// <summary>Post-mask blur effect, used when blur sits after mask in the chain.
    /// Symmetric with <see cref="EffectivePostMaskWaveEffect"/>.</summary>
    public Effect? EffectivePostMaskBlurEffect
    {
        get
        {
            bool hasEnabledBlur = ActiveEffects.Any(e => e.IsEnabled &&
                (string.Equals(e.Name, BuiltInEffectNames.MotionBlur, StringComparison.OrdinalIgnoreCase)
                || string.Equals(e.Name, BuiltInEffectNames.MotionBlurCv, StringComparison.OrdinalIgnoreCase)));
            // Same source test as EffectiveBlurEffect, but it returns only when blur follows the
            // mask. Both getters share the _wpfBlur instance.
            if ((!hasEnabledBlur && Filter != BuiltInEffectNames.Blur) || !IsEffectAfterMask(BuiltInEffectNames.Blur)) return null;
            return BuildBlurEffect();
        }
    }

    /// <summary>
    /// Worked example: entry radii 3 and 4 give sqrt(9 + 16) = 5, and adding MotionBlurRadius 2
    /// gives a radius of 7.
    /// </summary>
    private Effect? BuildBlurEffect()
    {
        // Combined radius = base MotionBlurRadius + RSS of all motion-blur effect instances.
        double rssSum = 0;
        int count = 0;
        foreach (var effect in ActiveEffects)
        {
            // Entries flagged IsMotionEffect are skipped here even though they match the blur
            // names.
            if (!effect.IsEnabled || effect.IsMotionEffect) continue;
            if (!(string.Equals(effect.Name, BuiltInEffectNames.MotionBlur, StringComparison.OrdinalIgnoreCase)
                  || string.Equals(effect.Name, BuiltInEffectNames.MotionBlurCv, StringComparison.OrdinalIgnoreCase))) continue;
            // Each radius defaults to 15 and is clamped to 0.5..150 before squaring.
            double r = Math.Clamp(effect.SampleParamValue(BuiltInEffectParams.Radius, LayerPlayheadSeconds, 15.0), 0.5, 150.0);
            rssSum += r * r;
            count++;
        }

        double radius = Math.Sqrt(rssSum) + MotionBlurRadius;

        // Needs either a contributing entry or a base motion radius above 0.05, and a total above
        // 0.05. The applied radius is clamped again to 0.5..150.
        if ((count > 0 || MotionBlurRadius > 0.05) && radius > 0.05)
        {
            // RenderingBias is set only when the instance is first created; later reads change
            // only Radius.
            var blur = _wpfBlur ??= new BlurEffect { RenderingBias = RenderingBias.Performance };
            blur.Radius = Math.Clamp(radius, 0.5, 150.0);
            return blur;
        }

        // Legacy filter fallback: when no motion-blur entry applies, Filter=='blur'
        // renders a fixed radius of 16.
        if (Filter == BuiltInEffectNames.Blur)
        {
            var blur = _wpfBlur ??= new BlurEffect { RenderingBias = RenderingBias.Performance };
            blur.Radius = 16.0;
            return blur;
        }
        return null;
    }

    public Effect? EffectiveDeformEffect
    {
        get
        {
            // Unlike wave, an enabled Deform entry is optional here, because BuildDeformEffect can
            // build from the clip's keyframed DeformTrack alone. With no Deform entry,
            // IsEffectAfterMask is false, so the keyframed baseline always renders pre-mask.
            var defEff = ActiveEffects.FirstOrDefault(e =>
                e.IsEnabled && string.Equals(e.Name, BuiltInEffectNames.Deform, StringComparison.OrdinalIgnoreCase));
            // Deform after the mask is rendered by the post-mask path instead.
            if (IsEffectAfterMask(BuiltInEffectNames.Deform)) return null;
            return BuildDeformEffect(defEff);
        }
    }

    /// <summary>Post-mask deform effect, used when deform sits after mask.
    /// Symmetric with EffectivePostMaskWaveEffect.</summary>
    public Effect? EffectivePostMaskDeformEffect
    {
        get
        {
            var defEff = ActiveEffects.FirstOrDefault(e =>
                e.IsEnabled && string.Equals(e.Name, BuiltInEffectNames.Deform, StringComparison.OrdinalIgnoreCase));
            // Returns a shader only when an enabled Deform entry follows the mask.
            if (!IsEffectAfterMask(BuiltInEffectNames.Deform)) return null;
            return BuildDeformEffect(defEff);
        }
    }

    private Effect? BuildDeformEffect(ClipEffect? defEff)
    {
        var track = BoundClip?.DeformTrack;
        // The keyframed baseline is used only if the track exists, has keyframes and is enabled.
        bool hasKeyframedBaseline = track != null && track.HasKeyframes && track.Enabled;

        if (defEff == null && !hasKeyframedBaseline) return null;

        // Neutral starting values: 0 for skew, pinch, curves and corner radii; 100 percent for
        // scale and edges; 50 for the pinch radius.
        double skewX = 0, skewY = 0, pinch = 0, pinchRadius = 50;
        double scaleW = 100, scaleH = 100;
        double edgeL = 100, edgeR = 100, edgeT = 100, edgeB = 100;
        double curveT = 0, curveB = 0, curveL = 0, curveR = 0;
        double radTL = 0, radTR = 0, radBR = 0, radBL = 0;

        if (hasKeyframedBaseline)
        {
            // The playhead is clamped into the clip, and a negative duration collapses the range
            // to 0.
            double t = Math.Clamp(LayerPlayheadSeconds, 0.0, Math.Max(0, ClipDuration.TotalSeconds));
            // The track is non-null here because hasKeyframedBaseline checked it.
            var sample = track!.Sample(t);
            skewX = sample.SkewX;
            skewY = sample.SkewY;
            pinch = sample.Pinch;
            pinchRadius = sample.PinchRadius;
            scaleW = sample.ScaleWidth;
            scaleH = sample.ScaleHeight;
            edgeL = sample.EdgeLeft;
            edgeR = sample.EdgeRight;
            edgeT = sample.EdgeTop;
            edgeB = sample.EdgeBottom;
            curveT = sample.CurveTop;
            curveB = sample.CurveBottom;
            curveL = sample.CurveLeft;
            curveR = sample.CurveRight;
            radTL = sample.RadiusTopLeft;
            radTR = sample.RadiusTopRight;
            radBR = sample.RadiusBottomRight;
            radBL = sample.RadiusBottomLeft;
        }

        foreach (var effect in ActiveEffects)
        {
            if (!effect.IsEnabled) continue;
            if (!string.Equals(effect.Name, BuiltInEffectNames.Deform, StringComparison.OrdinalIgnoreCase)) continue;
            // If this param set belongs to the baseline clip.Effects entry (keyframed path),
            // the sampler above is authoritative; skip the param loop to avoid double-add.
            if (hasKeyframedBaseline)
            {
                var effectCollectionRef = BoundClip?.Effects;
                if (effectCollectionRef != null && effectCollectionRef.Contains(effect))
                    continue;
            }
            // Skew, pinch and curves add across stacked entries on top of the baseline.
            skewX    += effect.SampleParamValue(BuiltInEffectParams.DeformSkewX,      LayerPlayheadSeconds, 0);
            skewY    += effect.SampleParamValue(BuiltInEffectParams.DeformSkewY,      LayerPlayheadSeconds, 0);
            pinch    += effect.SampleParamValue(BuiltInEffectParams.DeformPinch,      LayerPlayheadSeconds, 0);
            // Pinch radius is last-wins. Because its default is the current value, an entry
            // without the param keeps the earlier radius.
            pinchRadius = effect.SampleParamValue(BuiltInEffectParams.DeformPinchRadius, LayerPlayheadSeconds, pinchRadius);

            // Scale and Edge multiply so two stacked values of 100 still give 100.
            // Skew/Pinch/Curve remain additive.
            scaleW   = scaleW   * effect.SampleParamValue(BuiltInEffectParams.DeformWidth,    LayerPlayheadSeconds, 100) / 100.0;
            scaleH   = scaleH   * effect.SampleParamValue(BuiltInEffectParams.DeformHeight,   LayerPlayheadSeconds, 100) / 100.0;

            edgeL    = edgeL    * effect.SampleParamValue(BuiltInEffectParams.DeformEdgeLeft, LayerPlayheadSeconds, 100) / 100.0;
            edgeR    = edgeR    * effect.SampleParamValue(BuiltInEffectParams.DeformEdgeRight, LayerPlayheadSeconds, 100) / 100.0;
            edgeT    = edgeT    * effect.SampleParamValue(BuiltInEffectParams.DeformEdgeTop,   LayerPlayheadSeconds, 100) / 100.0;
            edgeB    = edgeB    * effect.SampleParamValue(BuiltInEffectParams.DeformEdgeBottom, LayerPlayheadSeconds, 100) / 100.0;

            curveT   += effect.SampleParamValue(BuiltInEffectParams.DeformCurveTop,    LayerPlayheadSeconds, 0);
            curveB   += effect.SampleParamValue(BuiltInEffectParams.DeformCurveBottom, LayerPlayheadSeconds, 0);
            curveL   += effect.SampleParamValue(BuiltInEffectParams.DeformCurveLeft,   LayerPlayheadSeconds, 0);
            curveR   += effect.SampleParamValue(BuiltInEffectParams.DeformCurveRight,  LayerPlayheadSeconds, 0);

            // Corner radius composes as max. Accept either parameter name and take the
            // larger sampled value.
            radTL = Math.Max(radTL, Math.Max(
                effect.SampleParamValue(BuiltInEffectParams.DeformRadiusTopLeft,     LayerPlayheadSeconds, 0),
                effect.SampleParamValue(BuiltInEffectParams.DeformRadiusTopLeftLite, LayerPlayheadSeconds, 0)));
            radTR = Math.Max(radTR, Math.Max(
                effect.SampleParamValue(BuiltInEffectParams.DeformRadiusTopRight,     LayerPlayheadSeconds, 0),
                effect.SampleParamValue(BuiltInEffectParams.DeformRadiusTopRightLite, LayerPlayheadSeconds, 0)));
            radBR = Math.Max(radBR, Math.Max(
                effect.SampleParamValue(BuiltInEffectParams.DeformRadiusBottomRight,     LayerPlayheadSeconds, 0),
                effect.SampleParamValue(BuiltInEffectParams.DeformRadiusBottomRightLite, LayerPlayheadSeconds, 0)));
            radBL = Math.Max(radBL, Math.Max(
                effect.SampleParamValue(BuiltInEffectParams.DeformRadiusBottomLeft,     LayerPlayheadSeconds, 0),
                effect.SampleParamValue(BuiltInEffectParams.DeformRadiusBottomLeftLite, LayerPlayheadSeconds, 0)));
        }

        // Additive values and radii use a 0.001 tolerance, and percentage values use 0.01 around
        // 100.
        bool allNeutral = Math.Abs(skewX) < 0.001 && Math.Abs(skewY) < 0.001 && Math.Abs(pinch) < 0.001
            && Math.Abs(scaleW - 100) < 0.01 && Math.Abs(scaleH - 100) < 0.01
            && Math.Abs(edgeL - 100) < 0.01 && Math.Abs(edgeR - 100) < 0.01 && Math.Abs(edgeT - 100) < 0.01 && Math.Abs(edgeB - 100) < 0.01
            && Math.Abs(curveT) < 0.001 && Math.Abs(curveB) < 0.001 && Math.Abs(curveL) < 0.001 && Math.Abs(curveR) < 0.001
            && radTL < 0.001 && radTR < 0.001 && radBR < 0.001 && radBL < 0.001;

        // A neutral result returns null, so no deform shader is attached.
        if (allNeutral) return null;

        // Falls back to 16:9 when either canvas dimension is unset.
        double aspectRatio = CanvasWidth > 0 && CanvasHeight > 0 ? (double)CanvasWidth / CanvasHeight : 16.0 / 9.0;
        var deform = _wpfDeform ??= new DeformEffect();
        // Skew degrees become a tangent; for example, 45° gives a shear factor of 1.0.
        deform.SkewX = Math.Tan(skewX * Math.PI / 180.0);
        deform.SkewY = Math.Tan(skewY * Math.PI / 180.0);
        // Pinch and curves pass through as signed fractions of 100.
        deform.Pinch = pinch / 100.0;
        deform.PinchRadius = Math.Max(0.01, pinchRadius / 100.0);
        // Scale and edge factors are floored at 0.01, so a 0 or negative percentage becomes 0.01
        // instead of collapsing the image.
        deform.ScaleWidth = Math.Max(0.01, scaleW / 100.0);
        deform.ScaleHeight = Math.Max(0.01, scaleH / 100.0);
        deform.EdgeLeft = Math.Max(0.01, edgeL / 100.0);
        deform.EdgeRight = Math.Max(0.01, edgeR / 100.0);
        deform.EdgeTop = Math.Max(0.01, edgeT / 100.0);
        deform.EdgeBottom = Math.Max(0.01, edgeB / 100.0);
        deform.CurveTop = curveT / 100.0;
        deform.CurveBottom = curveB / 100.0;
        deform.CurveLeft = curveL / 100.0;
        deform.CurveRight = curveR / 100.0;
        // Corner radii are limited to 0..0.5 of the layer; for example, 80 becomes 0.5.
        deform.RadiusTopLeft = Math.Clamp(radTL / 100.0, 0.0, 0.5);
        deform.RadiusTopRight = Math.Clamp(radTR / 100.0, 0.0, 0.5);
        deform.RadiusBottomRight = Math.Clamp(radBR / 100.0, 0.0, 0.5);
        deform.RadiusBottomLeft = Math.Clamp(radBL / 100.0, 0.0, 0.5);
        deform.AspectRatio = aspectRatio;
        return deform;
    }

    public Effect? EffectiveStylizeEffect
    {
        get
        {
            return null;
        }
    }

    /// <summary>White dip plate brush for dip-to-white transitions, rendered behind the
    /// content via <see cref="DipPlateZIndex"/>.</summary>
    public Brush DipPlateBrush => System.Windows.Media.Brushes.White;

    /// <summary>
    /// Non-zero only during dip-to-white. Progress is clamped to 0..1.
    /// </summary>
    public double DipPlateOpacity
    {
        get
        {
            if (!TransitionKind.IsDipToWhite(ActiveTransitionKind)) return 0.0;
            double local = Math.Clamp(TransitionProgress, 0.0, 1.0);
            // The outgoing side hides the plate once progress reaches 0.999.
            if (IsTransitionOutgoing && local >= 0.999) return 0.0;
            // The outgoing side fades the plate in and the incoming side fades it out. For
            // example, progress 0.3 gives 0.3 outgoing and 0.7 incoming.
            return IsTransitionOutgoing ? local : 1.0 - local;
        }
    }

    /// <summary>
    /// One below the layer's ZIndex, so the plate draws directly behind this layer's content.
    /// </summary>
    public int DipPlateZIndex => ZIndex - 1;

    /// <summary>Active strobe effect on this layer, used to drive the
    /// dedicated StrobeFlashBrush. null when no strobe is on this layer.</summary>
    private ClipEffect? ActiveStrobeEffect => ActiveEffects.FirstOrDefault(e => e.IsEnabled
        && (string.Equals(e.Name, Models.BuiltInEffectNames.Strobe, StringComparison.OrdinalIgnoreCase)
            || string.Equals(e.Name, Models.BuiltInEffectNames.StrobeAb, StringComparison.OrdinalIgnoreCase)
            || string.Equals(e.Name, Models.BuiltInEffectNames.StrobeMf, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Dedicated strobe flash brush. Colours the flash from the active strobe's
    /// `color` param (defaults to the default strobe colour). Opacity comes from
    /// EvaluateStrobeEnvelope.</summary>
    public System.Windows.Media.Brush StrobeFlashBrush
    {
        get
        {
            var strobe = ActiveStrobeEffect;
            // Without a strobe, or without a colour param, the default strobe colour is used.
            string hex = strobe?.GetParamColorHex(Models.BuiltInEffectParams.Color, Models.BuiltInEffectDefaults.DefaultStrobeColor)
                         ?? Models.BuiltInEffectDefaults.DefaultStrobeColor;
            // Cache keyed on hex; rebuild and refreeze only when the color actually changes.
            if (_strobeFlashBrush == null || !string.Equals(hex, _strobeFlashBrushHex, StringComparison.OrdinalIgnoreCase))
            {
                _strobeFlashBrushHex = hex;
                try
                {
                    var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                    _strobeFlashBrush = new System.Windows.Media.SolidColorBrush(color);
                    // Freezing makes the brush immutable, which lets WPF skip change tracking on
                    // it.
                    _strobeFlashBrush.Freeze();
                }
                catch
                {
                    // On a parse failure the brush becomes Brushes.White and the cache key records
                    // the default colour.
                    _strobeFlashBrushHex = Models.BuiltInEffectDefaults.DefaultStrobeColor;
                    _strobeFlashBrush = System.Windows.Media.Brushes.White;
                }
            }
            return _strobeFlashBrush;
        }
    }

    public double StrobeFlashOpacity
    {
        get
        {
            var strobe = ActiveStrobeEffect;
            if (strobe is null) return 0.0;
            // Opacity comes from the shared envelope in MainViewModel, sampled at this layer's
            // playhead.
            return MainViewModel.EvaluateStrobeEnvelope(strobe, LayerPlayheadSeconds);
        }
    }

    /// <summary>
    /// Puts every bound property back to its idle value. Most become 0, null or false; the
    /// exceptions are scale, speed, volume and LevelsMidpoint at 1, white points at 255, curves at
    /// 25/50/75, look intensity 100 and transition progress 1. The cached shader instances are kept
    /// and reconfigured on later reads.
    /// </summary>
    public void Reset()
    {
        BoundClip = null;
        NestHost = null;
        IsActive = false;
        IsVideo = false;
        IsImage = false;
        IsGraphic = false;
        VideoSourceUri = null;
        VideoSeekOffset = TimeSpan.Zero;
        ImageSource = null;
        ImageUri = null;
        GraphicData = null;
        TranslateX = 0;
        TranslateY = 0;
        Scale = 1.0;
        MotionScaleMultiplier = 1.0;
        MotionTranslateX = 0;
        MotionTranslateY = 0;
        MotionRotation = 0;
        MotionBlurRadius = 0;
        CropTrack = null;
        CropLeft = 0;
        CropTop = 0;
        CropRight = 0;
        CropBottom = 0;
        CropCornerRadius = 0;
        CropRotation = 0;
        // Clearing both the key and the brush forces StrobeFlashBrush to rebuild on the next read.
        _strobeFlashBrushHex = string.Empty;
        _strobeFlashBrush = null;
        Rotation = 0;
        // Opacity 0 keeps a released layer invisible until it is bound again.
        Opacity = 0;
        BlendMode = "normal";
        EffectiveBlendEffect = null;
        Speed = 1.0;
        FadeInDuration = TimeSpan.Zero;
        FadeOutDuration = TimeSpan.Zero;
        FadeOutTransition = "none";
        Volume = 1.0;
        Pan = 0;
        Filter = "default";
        IsFlippedHorizontally = false;
        IsFlippedVertically = false;
        MediaWidth = 0;
        MediaHeight = 0;
        Exposure = 0;
        Brightness = 0;
        Contrast = 0;
        Saturation = 0;
        Gamma = 0;
        Highlights = 0;
        Midtones = 0;
        Shadows = 0;
        Temperature = 0;
        Tint = 0;
        Hue = 0;
        Vibrance = 0;
        InvertColors = false;
        Whites = 0;
        Blacks = 0;
        LiftHue = 0;
        LiftSat = 0;
        LiftLum = 0;
        GammaHue = 0;
        GammaSat = 0;
        GammaLum = 0;
        GainHue = 0;
        GainSat = 0;
        GainLum = 0;
        OffsetHue = 0;
        OffsetSat = 0;
        OffsetLum = 0;
        LevelsBlackPoint = 0;
        LevelsMidpoint = 1;
        LevelsWhitePoint = 255;
        LevelsOutputBlack = 0;
        LevelsOutputWhite = 255;
        ColorBalanceRed = 0;
        ColorBalanceGreen = 0;
        ColorBalanceBlue = 0;
        CurvesShadows = 25;
        CurvesMidtones = 50;
        CurvesHighlights = 75;
        ColorizeHue = 0;
        ColorizeSat = 0;
        ColorizeAmount = 0;
        Grayscale = 0;
        Sepia = 0;
        CreativeLook = "default";
        CreativeLookIntensity = 100;
        LutPath = null;
        SelectiveHues = null;
        SelectiveSats = null;
        SelectiveLums = null;
        // A new empty list instead of null lets every effect getter enumerate ActiveEffects
        // without a null check, and each returns its empty-list result.
        ActiveEffects = new List<ClipEffect>();
        ActiveTransitionKind = null;
        // With no transition kind set, DipPlateOpacity returns 0 whatever the progress.
        TransitionProgress = 1.0;
        IsTransitionOutgoing = false;
        NextVideoSourceUri = null;
        NextVideoSeekOffset = TimeSpan.Zero;
    }
}
