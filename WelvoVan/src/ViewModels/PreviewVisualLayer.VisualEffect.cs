/*
 * Works out how one layer is drawn on the preview canvas: which single WPF Effect it carries and
 * the rectangle left visible after cropping. ActiveVisualEffect checks candidates in a fixed
 * order: creative blur, blur filter, motion blur, glow, then drop shadow. If none apply, it falls
 * back to a reused ColorAdjustEffect fed from the Effective* grading values, or null when there is
 * no grading. CropRect starts from the media content rectangle and shrinks it by percentage
 * insets. Both properties sample parameters at LayerPlayheadSeconds, so they must be re-read
 * whenever the playhead moves.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Effects;
using WelvoVan.Models;

namespace WelvoVan.ViewModels;

/// <summary>
/// Lightweight per-layer data model for the preview canvas.
/// </summary>
public partial class PreviewVisualLayer : ObservableObject
{
    /// <summary>
    /// Current rendered effect for this layer (color-adjust if grading is active).
    /// </summary>
    public Effect ActiveVisualEffect
    {
        // Only the first matching branch is returned, since an element holds one Effect. A layer
        // with both glow and drop shadow enabled therefore shows only the glow.
        get
        {
            // ── Creative blur effect (preview) ─────────────────────────────
            ClipEffect creativeBlurEffect = ActiveEffects.FirstOrDefault(e => e.IsEnabled &&
                (string.Equals(e.Name, CeConstants.EffectCreativeBlur, StringComparison.OrdinalIgnoreCase) ||
                 e.Name.Contains(CeConstants.EffectBlur, StringComparison.OrdinalIgnoreCase)));
            if (creativeBlurEffect != null)
            {
                // The sampled radius defaults to 15 and is clamped to 0.5–150, so a keyed value of
                // 200 renders as 150.
                double radius = System.Math.Clamp(
                    creativeBlurEffect.SampleParamValue(CeConstants.ParamRadius, LayerPlayheadSeconds, 15), 0.5, 150);
                return new System.Windows.Media.Effects.BlurEffect { Radius = radius,
                    RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance };
            }

            // Creative blur preset (quick apply)
            if (Filter == CeConstants.EffectBlur)
                return new System.Windows.Media.Effects.BlurEffect { Radius = 16,
                    RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance };

            // ── Motion Blur ────────────────────────────────────────────────
            ClipEffect motionBlurEffect = ActiveEffects.FirstOrDefault(e => e.IsEnabled &&
                string.Equals(e.Name, CeConstants.EffectMotionBlur, StringComparison.OrdinalIgnoreCase));
            if (motionBlurEffect != null)
            {
                double strength = motionBlurEffect.SampleParamValue(CeConstants.ParamStrength, LayerPlayheadSeconds, 16);
                // Strength is scaled by 0.4 and clamped to 1–30. The default 16 gives radius 6.4,
                // 100 gives 40 capped to 30, and 1 gives 0.4 raised to 1.
                return new System.Windows.Media.Effects.BlurEffect { Radius = System.Math.Clamp(strength * 0.4, 1, 30),
                    RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance };
            }

            // ── Glow preset ────────────────────────────────────────────────
            // A cyan drop-shadow with zero offset acts as a glow.
            ClipEffect glowEffect = ActiveEffects.FirstOrDefault(e => e.IsEnabled &&
                string.Equals(e.Name, CeConstants.EffectGlow, StringComparison.OrdinalIgnoreCase));
            if (glowEffect != null || Filter == CeConstants.EffectGlow)
            {
                // The intensity parameter is a percentage turned into a fraction; the default 50
                // gives 0.5. A layer with only the Glow filter and no effect uses a fixed 0.5.
                double intensity = glowEffect != null
                    ? glowEffect.SampleParamValue(CeConstants.ParamIntensity, LayerPlayheadSeconds, 50) / 100.0
                    : 0.5;
                // At intensity 0.5 this gives BlurRadius 3 and Opacity 0.475. At 1.0 it gives 6
                // and 0.95. The radius only reaches its cap of 12 at a parameter value of 200.
                return new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Color.FromRgb(0, 240, 255),
                    BlurRadius = System.Math.Clamp(intensity * 6, 1, 12),
                    ShadowDepth = 0,
                    Opacity = System.Math.Clamp(intensity * 0.95, 0.35, 0.98),
                    RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance,
                };
            }

            // ── Drop Shadow preset ─────────────────────────────────────────
            ClipEffect dropShadowEffect = ActiveEffects.FirstOrDefault(e => e.IsEnabled &&
                string.Equals(e.Name, CeConstants.EffectDropShadow, StringComparison.OrdinalIgnoreCase));
            if (dropShadowEffect != null || Filter == CeConstants.EffectDropShadow)
            {
                double intensity = dropShadowEffect != null
                    ? dropShadowEffect.SampleParamValue(CeConstants.ParamIntensity, LayerPlayheadSeconds, 50) / 100.0
                    : 0.5;
                // Direction falls back to 135 both when the parameter is not set and when the
                // shadow comes only from the Filter.
                double dir = dropShadowEffect != null
                    ? dropShadowEffect.SampleParamValue(CeConstants.ParamDirection, LayerPlayheadSeconds, 135)
                    : 135;
                // At intensity 0.5, depth is 3 and opacity 0.45. At 0.1, the clamps raise them to
                // 1.5 and 0.3, so a weak shadow stays visible.
                return new System.Windows.Media.Effects.DropShadowEffect
                {
                    Direction = dir,
                    ShadowDepth = System.Math.Clamp(intensity * 6, 1.5, 8),
                    BlurRadius = 2,
                    Color = System.Windows.Media.Colors.Black,
                    Opacity = System.Math.Clamp(intensity * 0.9, 0.3, 0.95),
                    RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance,
                };
            }

            // Null means the layer is drawn with no effect at all.
            if (!HasColorGrading) return null;

            // Lazily create — reused across sampling calls on the same layer.
            ColorAdjustEffect fx = _colorAdjustEffect ?? (_colorAdjustEffect = new ColorAdjustEffect());
            // Every grading property is reassigned on each read. The shared instance therefore
            // never keeps a value from an earlier playhead time, and any holder of the earlier
            // return value sees the new values.
            fx.Exposure = EffectiveExposure;
            fx.Brightness = EffectiveBrightness;
            fx.Contrast = EffectiveContrast;
            fx.Saturation = EffectiveSaturation;
            fx.Gamma = EffectiveGamma;
            fx.Highlights = EffectiveHighlights;
            fx.Midtones = EffectiveMidtones;
            fx.Shadows = EffectiveShadows;
            fx.Temperature = EffectiveTemperature;
            fx.Tint = EffectiveTint;
            fx.Hue = EffectiveHue;
            return fx;
        }
    }

    // ── Transform + Crop ──

    public double CanvasCenterX => CanvasWidth / 2.0;
    public double CanvasCenterY => CanvasHeight / 2.0;

    public Rect CropRect
    {
        get
        {
            // With transforms bypassed, cropping is measured against the whole canvas instead of
            // the media's placed rectangle.
            Rect mrect = IsTransformBypassed
                ? new Rect(0, 0, CanvasWidth, CanvasHeight)
                : MediaContentRect;
            // An empty or negative-size rectangle is returned unchanged, since percentage insets
            // of it mean nothing.
            if (mrect.Width <= 0 || mrect.Height <= 0) return mrect;

            // Look for the pre-transform crop effect this layer owns.
            ClipEffect cropEffect = ActiveEffects.FirstOrDefault(e => e.IsEnabled &&
                (string.Equals(e.Name, CeConstants.EffectCrop, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(e.Name, CeConstants.EffectCropViewfinder, StringComparison.OrdinalIgnoreCase)) &&
                IsCropPreTransform(e));

            double cl, ct, cr, cb;
            if (cropEffect != null)
            {
                // The Crop* properties are passed as defaults, so an effect without that parameter
                // keeps the host-set value.
                cl = cropEffect.SampleParamValue(CeConstants.ParamCropLeft, LayerPlayheadSeconds, CropLeft);
                cr = cropEffect.SampleParamValue(CeConstants.ParamCropRight, LayerPlayheadSeconds, CropRight);
                // Top and bottom try the crop parameter first, then the scale parameter, then the
                // plain property.
                ct = cropEffect.SampleParamValue(CeConstants.ParamCropTop, LayerPlayheadSeconds,
                     cropEffect.SampleParamValue(CeConstants.ParamScaleTop, LayerPlayheadSeconds, CropTop));
                cb = cropEffect.SampleParamValue(CeConstants.ParamCropBottom, LayerPlayheadSeconds,
                     cropEffect.SampleParamValue(CeConstants.ParamScaleBottom, LayerPlayheadSeconds, CropBottom));
            }
            else
            {
                // No local crop effect — fall back to values set by the host.
                // CropTrack keyframes take priority over the plain crop values.
                CropKeyframeTrack track = CropTrack;
                // The keyframe track is used only when it is enabled, has keyframes and the crop
                // applies before the transform.
                if (track != null && track.HasKeyframes && track.Enabled && IsCropBeforeTransform)
                {
                    CropSample s = track.Sample(LayerPlayheadSeconds);
                    cl = s.Left;
                    ct = s.Top;
                    cr = s.Right;
                    cb = s.Bottom;
                }
                else if (IsCropBeforeTransform && (CropLeft > 0.0001 || CropTop > 0.0001 || CropRight > 0.0001 || CropBottom > 0.0001))
                {
                    // Plain values are used only if at least one exceeds 0.0001; otherwise the
                    // uncropped rectangle is returned.
                    cl = CropLeft;
                    ct = CropTop;
                    cr = CropRight;
                    cb = CropBottom;
                }
                else return mrect;
            }
            // Insets that are all effectively zero leave the rectangle untouched, whichever source
            // supplied them.
            if (cl <= 0.0001 && ct <= 0.0001 && cr <= 0.0001 && cb <= 0.0001) return mrect;
            // Values are percentages of the media size, clamped to 0–100. With width 1000, left 10
            // and right 20, the left inset is 100 px and the right inset 200 px.
            double pxl = mrect.Width * Math.Clamp(cl / 100.0, 0, 1);
            double pxr = mrect.Width * Math.Clamp(cr / 100.0, 0, 1);
            double pxt = mrect.Height * Math.Clamp(ct / 100.0, 0, 1);
            double pxb = mrect.Height * Math.Clamp(cb / 100.0, 0, 1);
            double x = mrect.X + pxl;
            double y = mrect.Y + pxt;
            // If opposite insets add up past 100%, the size is floored at zero. For example, 60%
            // left plus 60% right gives width 0 instead of a negative value.
            double w = Math.Max(0, mrect.Width - pxl - pxr);
            double h = Math.Max(0, mrect.Height - pxt - pxb);
            // Continuing the example, x becomes mrect.X + 100 and the width becomes 700.
            return new Rect(x, y, w, h);
        }
    }
}
