/*
 * Computes the values the preview layer binds to for cropping and colour: crop masks as brushes,
 * adjusted exposure, brightness, saturation, gamma, tonal ranges, temperature, tint, hue and
 * contrast, and the brush and opacity of the brightness and contrast overlays. Each colour value
 * starts from the layer's own property. It then adds contributions from enabled entries in
 * ActiveEffects, sampled at LayerPlayheadSeconds through SampleParamValue, plus cross-terms from
 * related properties such as levels, curves and the creative look. The crop masks are keyed by a
 * string of all their inputs and cached in separate pre-transform and after-transform fields, so
 * repeated reads with unchanged inputs return the same brush.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Models;

namespace WelvoVan.ViewModels;

public partial class PreviewVisualLayer : ObservableObject
{
/// <summary>
/// Builds the crop mask for one side of the transform. Enabled Crop or CropTrim effects on the
/// chosen side are sampled and intersected. When no such effects exist at all, the layer's own
/// Crop* properties, or CropTrack keyframes, are used instead. Returns null when there is nothing
/// to crop, so no mask applies.
/// </summary>
private Brush? BuildCropBrushFromEffects(bool preTransform)
    {
        // Only enabled effects named Crop or CropTrim, in any letter case, count as crop effects.
        var stackEffects = ActiveEffects
            .Where(e => e.IsEnabled && (string.Equals(e.Name, ClipEffectCatalog.Crop, StringComparison.OrdinalIgnoreCase) ||
                                         string.Equals(e.Name, ClipEffectCatalog.CropTrim, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // The filter ignores the effect itself: every crop effect lands on the side
        // IsCropBeforeTransform selects, so with preTransform false and IsCropBeforeTransform true
        // the list is empty.
        var cropEffects = stackEffects
            .Where(_ => IsCropBeforeTransform == preTransform)
            .ToList();
        // Before the transform the mask is laid over the media's content rect, unless the
        // transform is bypassed; after the transform it covers the whole canvas.
        var mediaRect = preTransform
            ? IsTransformBypassed ? new Rect(0, 0, CanvasWidth, CanvasHeight) : MediaContentRect
            : new Rect(0, 0, CanvasWidth, CanvasHeight);
        // Falls back to the full canvas when the chosen rect has no area.
        if (mediaRect.Width <= 0 || mediaRect.Height <= 0)
        {
            mediaRect = new Rect(0, 0, CanvasWidth, CanvasHeight);
        }

        if (cropEffects.Count == 0)
        {
            // Crop effects exist but sit on the other side, so the layer's own crop properties
            // must not add a second mask here.
            if (stackEffects.Count > 0)
            {
                return null;
            }

            if (IsCropBeforeTransform != preTransform)
            {
                return null;
            }

            var l = CropLeft;
            var r = CropRight;
            var t = CropTop;
            var b = CropBottom;
            var rot = CropRotation;
            var f = CropFeather;
            var track = CropTrack;
            // An enabled keyframed track overrides all six static values with its sample at the
            // playhead.
            if (track is { HasKeyframes: true, Enabled: true })
            {
                var s = track.Sample(LayerPlayheadSeconds);
                l = s.Left;
                r = s.Right;
                t = s.Top;
                b = s.Bottom;
                rot = s.Rotation;
                f = s.Feather;
            }

            // All four insets at or below 0.001 mean no crop, even when rotation or feather is
            // set.
            if (l <= 0.001 && r <= 0.001 && t <= 0.001 && b <= 0.001)
            {
                return null;
            }

            // The key joins canvas size, rect and every crop value in invariant culture, so the
            // same numbers give the same text whatever the UI locale; a change in any of them
            // misses the cache and rebuilds the brush.
            var legacyKey = $"{CanvasWidth}_{CanvasHeight}_{mediaRect}_{l.ToString(CultureInfo.InvariantCulture)}_{r.ToString(CultureInfo.InvariantCulture)}_{t.ToString(CultureInfo.InvariantCulture)}_{b.ToString(CultureInfo.InvariantCulture)}_{rot.ToString(CultureInfo.InvariantCulture)}_{f.ToString(CultureInfo.InvariantCulture)}";
            // Pre- and after-transform masks keep separate key and brush pairs, so both stay
            // cached at once.
            if (preTransform)
            {
                if (legacyKey == _preTransformCropKey && _preTransformCropBrush is not null)
                {
                    return _preTransformCropBrush;
                }

                _preTransformCropKey = legacyKey;
                return _preTransformCropBrush = CreateCropBrush(mediaRect, l, r, t, b, rot, f, 0);
            }

            if (legacyKey == _afterTransformCropKey && _afterTransformCropBrush is not null)
            {
                return _afterTransformCropBrush;
            }

            _afterTransformCropKey = legacyKey;
            return _afterTransformCropBrush = CreateCropBrush(mediaRect, l, r, t, b, rot, f, 0);
        }

        // The key gets one segment per crop effect, including effects skipped below, so editing
        // any crop effect invalidates the cached brush.
        var sb = new System.Text.StringBuilder(128);
        sb.Append(CanvasWidth).Append('_').Append(CanvasHeight).Append('_').Append(mediaRect).Append('_');

        Geometry? combined = null;
        double maxRot = 0;
        // Each effect is sampled at the playhead with default 0 for missing parameters.
        foreach (var fx in cropEffects)
        {
            var left = fx.SampleParamValue(ClipEffectCatalog.CropLeft, LayerPlayheadSeconds, 0);
            var right = fx.SampleParamValue(ClipEffectCatalog.CropRight, LayerPlayheadSeconds, 0);
            // Top and bottom prefer the inset parameters, fall back to the plain CropTop and
            // CropBottom parameters, then to 0.
            var top = fx.SampleParamValue(ClipEffectCatalog.CropTopInset, LayerPlayheadSeconds, fx.SampleParamValue(ClipEffectCatalog.CropTop, LayerPlayheadSeconds, 0));
            var bottom = fx.SampleParamValue(ClipEffectCatalog.CropBottomInset, LayerPlayheadSeconds, fx.SampleParamValue(ClipEffectCatalog.CropBottom, LayerPlayheadSeconds, 0));
            var rotation = fx.SampleParamValue(ClipEffectCatalog.CropRotation, LayerPlayheadSeconds, 0);
            var feather = fx.SampleParamValue(ClipEffectCatalog.Feather, LayerPlayheadSeconds, 0);
            var softness = fx.SampleParamValue(ClipEffectCatalog.FeatherSoftness, LayerPlayheadSeconds, 0);
            sb.Append(left.ToString(CultureInfo.InvariantCulture)).Append('_')
              .Append(right.ToString(CultureInfo.InvariantCulture)).Append('_')
              .Append(top.ToString(CultureInfo.InvariantCulture)).Append('_')
              .Append(bottom.ToString(CultureInfo.InvariantCulture)).Append('_')
              .Append(rotation.ToString(CultureInfo.InvariantCulture)).Append('_')
              .Append(feather.ToString(CultureInfo.InvariantCulture)).Append('_')
              .Append(softness.ToString(CultureInfo.InvariantCulture)).Append(';');
            // Unlike the legacy path, a corner radius (read as rotation) alone keeps an effect
            // active. The turn and the feather alone do not.
            if (left <= 0.001 && right <= 0.001 && top <= 0.001 && bottom <= 0.001 && rotation <= 0.001)
            {
                continue;
            }

            // The largest softness among contributing effects is kept in maxRot and passed to
            // CreateBrushFromGeometry for the whole combined mask.
            maxRot = Math.Max(maxRot, softness);
            var geom = CreateCropGeometry(mediaRect, left, right, top, bottom, feather, rotation);
            // An empty region from any one effect empties the intersection, so a transparent brush
            // hides the layer outright; this result is not cached.
            if (geom is null || geom.IsEmpty())
            {
                return new SolidColorBrush(Colors.Transparent);
            }

            // Each further effect intersects with what is left, so one effect cropping 10 from the
            // left and another 20 from the right leave only the area inside both.
            combined = combined is null
                ? geom
                : new CombinedGeometry(GeometryCombineMode.Intersect, combined, geom);
        }

        // Every effect was skipped as inactive, so no mask applies.
        if (combined is null)
        {
            return null;
        }

        // The key is compared only after the geometry is built, so a cache hit still samples and
        // builds geometry but reuses the brush.
        var key = sb.ToString();
        if (preTransform)
        {
            if (key == _preTransformCropKey && _preTransformCropBrush is not null)
            {
                return _preTransformCropBrush;
            }

            _preTransformCropKey = key;
            return _preTransformCropBrush = CreateBrushFromGeometry(combined, maxRot);
        }

        if (key == _afterTransformCropKey && _afterTransformCropBrush is not null)
        {
            return _afterTransformCropBrush;
        }

        _afterTransformCropKey = key;
        return _afterTransformCropBrush = CreateBrushFromGeometry(combined, maxRot);
    }

    /// <summary>Mask that clips the fully transformed stack.</summary>
    public Brush? EffectiveAfterTransformCropBrush => BuildCropBrushFromEffects(false);

    /// <summary>Mask that clips the raw media rect inside the transform box.</summary>
    public Brush? EffectivePreMaskCropBrush => BuildCropBrushFromEffects(true);

    /// <summary>
    /// True only when Filter names this effect and no entry in ActiveEffects has that name, enabled
    /// or not.
    /// </summary>
    private bool UseLegacyFilter(string name) =>
        string.Equals(Filter, name, StringComparison.OrdinalIgnoreCase) &&
        !ActiveEffects.Any(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Adds up one parameter over every enabled effect with the given name. Each value is sampled
    /// at the playhead with default 0 and multiplied by scale; no match gives 0.
    /// </summary>
    private double SumEffect(string effectName, string paramName, double scale = 1.0)
    {
        var sum = 0.0;
        foreach (var fx in ActiveEffects)
        {
            if (!fx.IsEnabled || !string.Equals(fx.Name, effectName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            sum += fx.SampleParamValue(paramName, LayerPlayheadSeconds, 0) * scale;
        }

        return sum;
    }

    /// <summary>
    /// Same sum across effects matching either name; an effect is counted once even when both names
    /// are equal.
    /// </summary>
    private double SumEffect(string effectNameA, string effectNameB, string paramName, double scale = 1.0)
    {
        var sum = 0.0;
        foreach (var fx in ActiveEffects)
        {
            if (!fx.IsEnabled)
            {
                continue;
            }

            if (string.Equals(fx.Name, effectNameA, StringComparison.OrdinalIgnoreCase))
            {
                sum += fx.SampleParamValue(paramName, LayerPlayheadSeconds, 0) * scale;
            }
            else if (string.Equals(fx.Name, effectNameB, StringComparison.OrdinalIgnoreCase))
            {
                sum += fx.SampleParamValue(paramName, LayerPlayheadSeconds, 0) * scale;
            }
        }

        return sum;
    }

    /// <summary>
    /// True when any enabled effect has either name.
    /// </summary>
    private bool HasEffect(string nameA, string nameB) =>
        ActiveEffects.Any(e => e.IsEnabled &&
            (string.Equals(e.Name, nameA, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(e.Name, nameB, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Exposure combines the property, Exposure effects and the offset wheel's luminance, with no
    /// clamp.
    /// </summary>
    public double EffectiveExposure
    {
        get
        {
            // The effect and its parameter share the Exposure name.
            var v = Exposure + SumEffect(ClipEffectCatalog.Exposure, ClipEffectCatalog.Exposure);
            // Offset luminance adds exposure: OffsetLum 20 gives 20 / 100 * 1.5 = 0.3.
            if (Math.Abs(OffsetLum) > 0.001)
            {
                v += OffsetLum / 100.0 * 1.5;
            }

            return v;
        }
    }

    /// <summary>
    /// Brightness is unclamped and drives the white or black overlay below.
    /// </summary>
    public double EffectiveBrightness
    {
        get
        {
            var v = Brightness;
            // Brightness effects count only while the layer's own Brightness is zero, so a nonzero
            // property overrides them.
            if (Math.Abs(Brightness) < 0.001)
            {
                v += SumEffect(ClipEffectCatalog.Brightness, ClipEffectCatalog.Brightness);
            }

            // Exposure effects also brighten, 20 units per exposure unit; highlight, white and
            // shadow effects add smaller shares.
            v += SumEffect(ClipEffectCatalog.Exposure, ClipEffectCatalog.Exposure, 20);
            v += SumEffect(ClipEffectCatalog.Highlights, ClipEffectCatalog.Highlights, 0.35);
            v += SumEffect(ClipEffectCatalog.Whites, ClipEffectCatalog.Whites, 0.35);
            v += SumEffect(ClipEffectCatalog.Shadows, ClipEffectCatalog.Shadows, 0.25);

            if (Math.Abs(Whites) > 0.001)
            {
                v += Whites * 0.35;
            }

            // Output levels shift brightness by raised black minus lowered white: black 20, white
            // 255 gives (20 - 0) * 0.2 = 4, while black 10, white 245 cancels to 0.
            if (LevelsOutputBlack > 0.001 || Math.Abs(LevelsOutputWhite - 255) > 0.001)
            {
                v += (LevelsOutputBlack - (255 - LevelsOutputWhite)) * 0.2;
            }

            return v;
        }
    }

    /// <summary>
    /// Positive brightness is shown by overlaying white, negative by black;
    /// BrightnessOverlayOpacity sets the strength.
    /// </summary>
    public Brush BrightnessOverlayBrush =>
        (EffectiveBrightness >= 0)
            ? Brushes.White
            : Brushes.Black;

    public double BrightnessOverlayOpacity
    {
        get
        {
            // When HasColorGrading is true the overlay gets no opacity at all.
            if (HasColorGrading)
            {
                return 0;
            }

            var eb = EffectiveBrightness;
            // 160 brightness units map to full strength, capped at 0.85: 80 gives 0.5, and -200
            // gives 1.25, clamped to 0.85.
            return Math.Clamp(Math.Abs(eb) / 160.0, 0, 0.85);
        }
    }

    /// <summary>
    /// Gathers vibrance, sepia, creative looks, grayscale, glow and bloom into one saturation
    /// value.
    /// </summary>
    public double EffectiveSaturation
    {
        get
        {
            var v = Saturation;
            // Same override rule as brightness: saturation effects apply only while Saturation is
            // zero.
            if (Math.Abs(Saturation) < 0.001)
            {
                v += SumEffect(ClipEffectCatalog.Saturation, ClipEffectCatalog.Saturation);
            }

            v += SumEffect(ClipEffectCatalog.Vibrance, ClipEffectCatalog.Vibrance, 0.75);
            if (Math.Abs(Vibrance) > 0.001)
            {
                v += Vibrance * 0.75;
            }

            if (Grayscale > 0.001)
            {
                v -= Grayscale;
            }

            if (Sepia > 0.001)
            {
                v -= Sepia * 0.35;
            }

            // Uses the single-name overload: the ColorIntensity parameter of enabled Sepia
            // effects, scaled by 0.35.
            v -= SumEffect(ClipEffectCatalog.Sepia, ClipEffectCatalog.ColorIntensity, 0.35);

            // Creative looks shift saturation by a fixed amount scaled by intensity percent:
            // Grayscale at 60 takes off 45 * 0.6 = 27. Looks not listed leave it unchanged.
            if (!string.IsNullOrEmpty(CreativeLook) && CreativeLook != ClipEffectCatalog.Creative3DLutNone && CreativeLookIntensity > 0.001)
            {
                var amt = CreativeLookIntensity / 100.0;
                switch (CreativeLook)
                {
                    case ClipEffectCatalog.Creative3DLutGrayscale:
                        v -= 45 * amt;
                        break;
                    case ClipEffectCatalog.Creative3DLutVintageWarm:
                    case ClipEffectCatalog.Creative3DLutColorPop:
                    case ClipEffectCatalog.Creative3DLutWarmBias:
                    case ClipEffectCatalog.Creative3DLutVintage:
                    case ClipEffectCatalog.Creative3DLutCinematic:
                    case ClipEffectCatalog.Creative3DLutVintagePop:
                        v += 15 * amt;
                        break;
                    case ClipEffectCatalog.Creative3DLutTealOrange:
                    case ClipEffectCatalog.Creative3DLutCoolBlue:
                        v -= 15 * amt;
                        break;
                }
            }

            // Enabled grayscale or black-and-white effects desaturate by their ColorIntensity; the
            // legacy Filter is consulted only when none of them is enabled.
            if (HasEffect(ClipEffectCatalog.GrayscaleLegacy, ClipEffectCatalog.BlackWhite))
            {
                v -= SumEffect(ClipEffectCatalog.GrayscaleLegacy, ClipEffectCatalog.BlackWhite, ClipEffectCatalog.ColorIntensity);
            }
            else if (Filter == ClipEffectCatalog.GrayscaleLegacy || Filter == ClipEffectCatalog.BlackWhite)
            {
                // The legacy filter removes 100 only if the bound clip's Effects list has no
                // grayscale or black-and-white effect, enabled or not; with no bound clip the
                // check yields false and the 100 is taken off.
                if (!(BoundClip?.Effects?.Any(e =>
                    string.Equals(e.Name, ClipEffectCatalog.GrayscaleLegacy, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.Name, ClipEffectCatalog.BlackWhite, StringComparison.OrdinalIgnoreCase)) ?? false))
                {
                    v -= 100;
                }
            }

            // Glow and bloom effects each take off a fifth of their ColorIntensity.
            v -= SumEffect(ClipEffectCatalog.Glow, ClipEffectCatalog.Bloom, ClipEffectCatalog.ColorIntensity, 0.2);

            // Saturation is the only colour value clamped here, to -100..100.
            return Math.Clamp(v, -100, 100);
        }
    }

    public double EffectiveGamma
    {
        get
        {
            var v = Gamma + SumEffect(ClipEffectCatalog.Gamma, ClipEffectCatalog.Gamma);
            if (Math.Abs(GammaLum) > 0.001)
            {
                v += GammaLum * 0.35;
            }

            // Levels midpoint 1.2 adds (1.2 - 1) * 40 = 8.
            if (Math.Abs(LevelsMidpoint - 1.0) > 0.001)
            {
                v += (LevelsMidpoint - 1.0) * 40;
            }

            if (Math.Abs(CurvesMidtones - 50) > 0.001)
            {
                v += (CurvesMidtones - 50) * 0.6;
            }

            // Curves effects move gamma by their midtone offset from the neutral 50, which is also
            // the default when the parameter is missing.
            foreach (var fx in ActiveEffects)
            {
                if (!fx.IsEnabled)
                {
                    continue;
                }

                if (string.Equals(fx.Name, ClipEffectCatalog.CurvesRgb, StringComparison.OrdinalIgnoreCase))
                {
                    var mid = fx.SampleParamValue(ClipEffectCatalog.CurvesMidtones, LayerPlayheadSeconds, 50);
                    v += (mid - 50) * 0.8;
                }
                else if (string.Equals(fx.Name, ClipEffectCatalog.CurvesManual, StringComparison.OrdinalIgnoreCase))
                {
                    var mid = fx.SampleParamValue(ClipEffectCatalog.ManualMidtones, LayerPlayheadSeconds, 50);
                    v += (mid - 50) * 0.8;
                }
            }

            return v;
        }
    }

    public double EffectiveHighlights
    {
        get
        {
            var v = Highlights + SumEffect(ClipEffectCatalog.Highlights, ClipEffectCatalog.Highlights);
            if (Math.Abs(Whites) > 0.001)
            {
                v += Whites * 0.4;
            }

            if (Math.Abs(GainLum) > 0.001)
            {
                v += GainLum * 0.5;
            }

            // Highlights curve is neutral at 75: a value of 85 adds 8.
            if (Math.Abs(CurvesHighlights - 75) > 0.001)
            {
                v += (CurvesHighlights - 75) * 0.8;
            }

            // Only manual curves effects count here; the RGB curves effect feeds gamma and
            // contrast instead.
            foreach (var fx in ActiveEffects)
            {
                if (!fx.IsEnabled || !string.Equals(fx.Name, ClipEffectCatalog.CurvesManual, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var hi = fx.SampleParamValue(ClipEffectCatalog.ManualHighlights, LayerPlayheadSeconds, 75);
                v += (hi - 75) * 0.8;
            }

            return v;
        }
    }

    /// <summary>
    /// Passes Midtones through with no effect contribution.
    /// </summary>
    public double EffectiveMidtones => Midtones;

    /// <summary>
    /// Mirrors EffectiveHighlights at the low end: Blacks and LiftLum take the place of Whites and
    /// GainLum, and curves are neutral at 25.
    /// </summary>
    public double EffectiveShadows
    {
        get
        {
            var v = Shadows + SumEffect(ClipEffectCatalog.Shadows, ClipEffectCatalog.Shadows);
            if (Math.Abs(Blacks) > 0.001)
            {
                v += Blacks * 0.4;
            }

            if (Math.Abs(LiftLum) > 0.001)
            {
                v += LiftLum * 0.5;
            }

            if (Math.Abs(CurvesShadows - 25) > 0.001)
            {
                v += (CurvesShadows - 25) * 0.8;
            }

            foreach (var fx in ActiveEffects)
            {
                if (!fx.IsEnabled || !string.Equals(fx.Name, ClipEffectCatalog.CurvesManual, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var sh = fx.SampleParamValue(ClipEffectCatalog.ManualShadows, LayerPlayheadSeconds, 25);
                v += (sh - 25) * 0.8;
            }

            return v;
        }
    }

    public double EffectiveTemperature
    {
        get
        {
            var v = Temperature + SumEffect(ClipEffectCatalog.Temperature, ClipEffectCatalog.Temperature);
            // Each balance channel combines the property with the matching parameter of
            // ColorBalance effects.
            var rgbRed = ColorBalanceRed + SumEffect(ClipEffectCatalog.ColorBalance, ClipEffectCatalog.ColorBalanceRed);
            var rgbBlue = ColorBalanceBlue + SumEffect(ClipEffectCatalog.ColorBalance, ClipEffectCatalog.ColorBalanceBlue);
            // A red-over-blue balance warms the image: red 20, blue 10 gives +5.
            if (Math.Abs(rgbRed) > 0.001 || Math.Abs(rgbBlue) > 0.001)
            {
                v += (rgbRed - rgbBlue) * 0.5;
            }

            if (Sepia > 0.001)
            {
                v += Sepia * 0.4;
            }

            // Sepia effects warm by 0.4 of their ColorIntensity, on top of the Sepia property.
            v += SumEffect(ClipEffectCatalog.Sepia, ClipEffectCatalog.ColorIntensity, 0.4);

            // Same intensity-scaled look shifts as saturation, with its own table: Cinematic at 50
            // adds 9.
            if (!string.IsNullOrEmpty(CreativeLook) && CreativeLook != ClipEffectCatalog.Creative3DLutNone && CreativeLookIntensity > 0.001)
            {
                var amt = CreativeLookIntensity / 100.0;
                switch (CreativeLook)
                {
                    case ClipEffectCatalog.Creative3DLutWarmBias:
                        v += 25 * amt;
                        break;
                    case ClipEffectCatalog.Creative3DLutCinematic:
                        v += 18 * amt;
                        break;
                    case ClipEffectCatalog.Creative3DLutVintage:
                        v += 28 * amt;
                        break;
                    case ClipEffectCatalog.Creative3DLutColdTone:
                        v -= 30 * amt;
                        break;
                    case ClipEffectCatalog.Creative3DLutVintagePop:
                        v -= 10 * amt;
                        break;
                    case ClipEffectCatalog.Creative3DLutTealOrange:
                        v -= 20 * amt;
                        break;
                    case ClipEffectCatalog.Creative3DLutVintageWarm:
                        v += 10 * amt;
                        break;
                }
            }

            return v;
        }
    }

    public double EffectiveTint
    {
        get
        {
            var v = Tint + SumEffect(ClipEffectCatalog.Tint, ClipEffectCatalog.Tint);
            var rgbGreen = ColorBalanceGreen + SumEffect(ClipEffectCatalog.ColorBalance, ClipEffectCatalog.ColorBalanceGreen);
            // More green in the balance moves tint the other way, by half the green value.
            if (Math.Abs(rgbGreen) > 0.001)
            {
                v -= rgbGreen * 0.5;
            }

            if (!string.IsNullOrEmpty(CreativeLook) && CreativeLook != ClipEffectCatalog.Creative3DLutNone && CreativeLookIntensity > 0.001)
            {
                var amt = CreativeLookIntensity / 100.0;
                switch (CreativeLook)
                {
                    case ClipEffectCatalog.Creative3DLutVintage:
                        v += 12 * amt;
                        break;
                    case ClipEffectCatalog.Creative3DLutTealOrange:
                        v -= 8 * amt;
                        break;
                }
            }

            return v;
        }
    }

    /// <summary>
    /// Hue adds Hue effects and the ColorWheelsHue parameter of colour-wheel effects, with no
    /// clamping.
    /// </summary>
    public double EffectiveHue => Hue + SumEffect(ClipEffectCatalog.Hue, ClipEffectCatalog.Hue) + SumEffect(ClipEffectCatalog.ColorWheels, ClipEffectCatalog.ColorWheelsHue);

    /// <summary>
    /// Contrast is unclamped; ContrastOverlayOpacity clamps its own result.
    /// </summary>
    public double EffectiveContrast
    {
        get
        {
            var v = Contrast;
            // Contrast effects apply only while the Contrast property is zero, like brightness and
            // saturation.
            if (Math.Abs(Contrast) < 0.001)
            {
                v += SumEffect(ClipEffectCatalog.Contrast, ClipEffectCatalog.Contrast);
            }

            if (Math.Abs(Gamma) > 0.001)
            {
                v += Gamma * 0.35;
            }

            v += SumEffect(ClipEffectCatalog.Gamma, ClipEffectCatalog.Gamma, 0.35);
            v += SumEffect(ClipEffectCatalog.Levels, ClipEffectCatalog.Levels, 0.3);

            if (Math.Abs(Blacks) > 0.001)
            {
                v -= Blacks * 0.3;
            }

            // Input levels raise contrast by the fraction of range cut off: black point 25.5 with
            // white 255 gives 0.1 * 50 = 5.
            if (LevelsBlackPoint > 0.001 || Math.Abs(LevelsWhitePoint - 255) > 0.001)
            {
                v += ((LevelsBlackPoint / 255.0) + ((255 - LevelsWhitePoint) / 255.0)) * 50;
            }

            // Pushing the curve's highlights up and shadows down adds contrast: highlights 85 and
            // shadows 15 give (10 + 10) * 0.6 = 12.
            if (Math.Abs(CurvesHighlights - 75) > 0.001 || Math.Abs(CurvesShadows - 25) > 0.001)
            {
                v += (CurvesHighlights - 75 - (CurvesShadows - 25)) * 0.6;
            }

            if (!string.IsNullOrEmpty(CreativeLook) && CreativeLook != ClipEffectCatalog.Creative3DLutNone && CreativeLookIntensity > 0.001)
            {
                var amt = CreativeLookIntensity / 100.0;
                switch (CreativeLook)
                {
                    case ClipEffectCatalog.Creative3DLutGrayscale:
                        v += 35 * amt;
                        break;
                    case ClipEffectCatalog.Creative3DLutVintageWarm:
                        v += 15 * amt;
                        break;
                    case ClipEffectCatalog.Creative3DLutTealOrange:
                        v += 18 * amt;
                        break;
                    case ClipEffectCatalog.Creative3DLutCoolBlue:
                        v += 8 * amt;
                        break;
                    case ClipEffectCatalog.Creative3DLutColorPop:
                        v += 20 * amt;
                        break;
                }
            }

            // Positive saturation also adds contrast, so this getter runs the whole saturation
            // calculation; negative saturation adds nothing.
            if (EffectiveSaturation > 0)
            {
                v += EffectiveSaturation * 0.15;
            }

            foreach (var fx in ActiveEffects)
            {
                if (!fx.IsEnabled)
                {
                    continue;
                }

                // RGB curves add contrast from a raised black point or lowered white point on a
                // 0..100 scale: black 10 and white 90 add 10.
                if (string.Equals(fx.Name, ClipEffectCatalog.CurvesRgb, StringComparison.OrdinalIgnoreCase))
                {
                    var black = fx.SampleParamValue(ClipEffectCatalog.CurvesBlackPoint, LayerPlayheadSeconds, 0);
                    var white = fx.SampleParamValue(ClipEffectCatalog.CurvesWhitePoint, LayerPlayheadSeconds, 100);
                    v += (black + (100 - white)) * 0.5;
                }
                else if (string.Equals(fx.Name, ClipEffectCatalog.CurvesManual, StringComparison.OrdinalIgnoreCase))
                {
                    var sh = fx.SampleParamValue(ClipEffectCatalog.ManualShadows, LayerPlayheadSeconds, 25);
                    var hi = fx.SampleParamValue(ClipEffectCatalog.ManualHighlights, LayerPlayheadSeconds, 75);
                    v += (hi - 75 - (sh - 25)) * 0.8;
                }
            }

            return v;
        }
    }

    /// <summary>
    /// The contrast overlay darkens with black for positive contrast and washes toward grey for
    /// negative contrast.
    /// </summary>
    public Brush ContrastOverlayBrush
    {
        get
        {
            // Bleach bypass, as an enabled effect or as the legacy Filter, always uses a black
            // overlay.
            if (ActiveEffects.Any(e => e.IsEnabled && string.Equals(e.Name, ClipEffectCatalog.BleachBypass, StringComparison.OrdinalIgnoreCase)) ||
                Filter == ClipEffectCatalog.BleachBypass)
            {
                return Brushes.Black;
            }

            // A new grey brush is created on each read when contrast is negative.
            return EffectiveContrast >= 0
                ? Brushes.Black
                : new SolidColorBrush(Color.FromRgb(128, 128, 128));
        }
    }

    public double ContrastOverlayOpacity
    {
        get
        {
            // Bleach bypass takes precedence over colour grading and the contrast value.
            var bypass = ActiveEffects.FirstOrDefault(e => e.IsEnabled &&
                string.Equals(e.Name, ClipEffectCatalog.BleachBypass, StringComparison.OrdinalIgnoreCase));
            if (bypass is not null || Filter == ClipEffectCatalog.BleachBypass)
            {
                // With only the Filter set, the amount is 0.5. Amount 50 gives 0.55 + 0.5 * 0.35 =
                // 0.725, and the clamp keeps results within 0.4..0.9.
                var amt = bypass is null ? 0.5 : bypass.SampleParamValue(ClipEffectCatalog.BleachAmount, LayerPlayheadSeconds, 50) / 100.0;
                return Math.Clamp(0.55 + amt * 0.35, 0.4, 0.9);
            }

            if (HasColorGrading)
            {
                return 0;
            }

            // Positive contrast 60 gives 0.18, capped at 0.45.
            if (EffectiveContrast >= 0)
            {
                return Math.Clamp(EffectiveContrast / 100.0 * 0.3, 0, 0.45);
            }

            // Negative contrast weighs more: -50 gives 0.325, capped at 0.8.
            return Math.Clamp(Math.Abs(EffectiveContrast) / 100.0 * 0.65, 0, 0.8);
        }
    }
}
