/*
 * Computes the overlay brushes and opacities that a preview layer shows for color tint, vignette,
 * film grain and pixelate. Each is worked out on read from the enabled entries in ActiveEffects,
 * sampled at LayerPlayheadSeconds, and from the layer's own adjustment properties. The tint color
 * and the tint opacity walk matching priority chains, and the first case in that fixed order that
 * matches decides both. Film grain uses eight prebuilt noise tiles kept in static fields that
 * every layer shares. Calling AdvanceFilmGrainAnimation moves the shared frame index, and
 * NotifyGrainAnimationChanged makes a layer's bindings re-read NoiseGrainBrush.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WelvoVan.Models;

namespace WelvoVan.ViewModels;

public partial class PreviewVisualLayer : ObservableObject
{
    /// <summary>
    /// Picks one tint color from a fixed priority order, and a new brush is built on every read.
    /// ColorTintOpacity tests the same cases in nearly the same order, so a tint's color and its
    /// strength come from the same source; keep the two chains in step when adding a case.
    /// </summary>
    public Brush ColorTintBrush
    {
        get
        {
            // Invert wins over every other case, whether it comes from the InvertColors flag or
            // from an enabled effect. The name match ignores case.
            bool hasInvert = InvertColors || ActiveEffects.Any(e => e.IsEnabled && string.Equals(e.Name, "Invert", StringComparison.OrdinalIgnoreCase));
            if (hasInvert)
            {
                byte val = 250;
                return new SolidColorBrush(Color.FromArgb(255, val, val, val));
            }

            ClipEffect? sepia = ActiveEffects.FirstOrDefault(e => e.IsEnabled && string.Equals(e.Name, "Sepia", StringComparison.OrdinalIgnoreCase));
            if (sepia != null || Filter == "Sepia")
            {
                byte val = 128;
                return new SolidColorBrush(Color.FromArgb(255, val, val, val));
            }

            // Vintage can come from an effect or from UseLegacyFilter. ColorTintOpacity splits
            // these into two checks but keeps the same order.
            bool hasVintage = ActiveEffects.Any(e => e.IsEnabled && string.Equals(e.Name, "Vintage", StringComparison.OrdinalIgnoreCase)) || UseLegacyFilter("Vintage");
            if (hasVintage)
            {
                byte r = 112; byte g = 66; byte b = 20;
                return new SolidColorBrush(Color.FromArgb(255, r, g, b));
            }

            ClipEffect? vignette = ActiveEffects.FirstOrDefault(e => e.IsEnabled && string.Equals(e.Name, "Vignette", StringComparison.OrdinalIgnoreCase));
            if (vignette != null)
            {
                byte g = 235;
                return new SolidColorBrush(Color.FromArgb(255, 30, g, 45));
            }

            ClipEffect? grayscale = ActiveEffects.FirstOrDefault(e => e.IsEnabled && (string.Equals(e.Name, "Grayscale", StringComparison.OrdinalIgnoreCase) || string.Equals(e.Name, "Noir", StringComparison.OrdinalIgnoreCase)));
            if (grayscale != null)
            {
                byte val = 195;
                return new SolidColorBrush(Color.FromArgb(255, 235, val, 125));
            }

            ClipEffect? colorizeAdj = ActiveEffects.FirstOrDefault(e => e.IsEnabled && string.Equals(e.Name, "Colorize Adjustment", StringComparison.OrdinalIgnoreCase));
            if (colorizeAdj != null)
            {
                // The hue is sampled at the layer playhead, so a keyframed hue moves the tint over
                // time. The value 200 is passed as SampleParamValue's default.
                double sampledHue = colorizeAdj.SampleParamValue(EffectKeys.Hue, LayerPlayheadSeconds, 200.0);
                // The three channels are cosines of the hue, 120 degrees apart. For hue 0: r = 128
                // + 127·cos 0 = 255, g = 128 + 127·cos(−120°) = 64.5, cast to 64, and b is also
                // 64.
                byte r = (byte)Math.Clamp(128.0 + 127.0 * Math.Cos((sampledHue * Math.PI) / 180.0), 0, 255);
                byte g = (byte)Math.Clamp(128.0 + 127.0 * Math.Cos((sampledHue - 120.0) * Math.PI / 180.0), 0, 255);
                byte b = (byte)Math.Clamp(128.0 + 127.0 * Math.Cos((sampledHue + 120.0) * Math.PI / 180.0), 0, 255);
                return new SolidColorBrush(Color.FromRgb(r, g, b));
            }

            // Uses the layer's own colorize properties, only once no Colorize Adjustment effect is
            // enabled.
            if (ColorizeAmount > 0.001)
            {
                double h = ColorizeHue;
                double s = Math.Clamp(ColorizeSat / 100.0, 0.0, 1.0);
                // A saturation of 0 falls back to 0.85 rather than giving a flat gray. ColorizeSat
                // 50 gives an intensity of 127 × 0.5 = 63.5 around the 128 midpoint.
                double intensity = 127.0 * (s > 0.001 ? s : 0.85);

                byte r = (byte)Math.Clamp(128.0 + intensity * Math.Cos((h * Math.PI) / 180.0), 0, 255);
                byte g = (byte)Math.Clamp(128.0 + intensity * Math.Cos((h - 120.0) * Math.PI / 180.0), 0, 255);
                byte b = (byte)Math.Clamp(128.0 + intensity * Math.Cos((h + 120.0) * Math.PI / 180.0), 0, 255);
                return new SolidColorBrush(Color.FromRgb(r, g, b));
            }

            ClipEffect? colorSeparate = ActiveEffects.FirstOrDefault(e => e.IsEnabled && string.Equals(e.Name, "Color Separate", StringComparison.OrdinalIgnoreCase));
            if (colorSeparate != null)
            {
                double sampledHue = colorSeparate.SampleParamValue(EffectKeys.Hue, LayerPlayheadSeconds, 0.0);
                // The range, 50 by default and given in percent, scales how far the channels swing
                // from 128. At 50 the swing is ±63.5.
                double sampledRange = Math.Clamp(colorSeparate.SampleParamValue(EffectKeys.ColorSeparateRange, LayerPlayheadSeconds, 50.0) / 100.0, 0.0, 1.0);
                double intensity = 127.0 * sampledRange;

                byte r = (byte)Math.Clamp(128.0 + intensity * Math.Cos((sampledHue * Math.PI) / 180.0), 0, 255);
                byte g = (byte)Math.Clamp(128.0 + intensity * Math.Cos((sampledHue - 120.0) * Math.PI / 180.0), 0, 255);
                byte b = (byte)Math.Clamp(128.0 + intensity * Math.Cos((sampledHue + 120.0) * Math.PI / 180.0), 0, 255);
                return new SolidColorBrush(Color.FromRgb(r, g, b));
            }

            ClipEffect? rgbLevels = ActiveEffects.FirstOrDefault(e => e.IsEnabled && string.Equals(e.Name, "RGB Levels", StringComparison.OrdinalIgnoreCase));
            if (rgbLevels != null)
            {
                double sampledR = rgbLevels.SampleParamValue(EffectKeys.RgbLevelsRed, LayerPlayheadSeconds, 0.0);
                double sampledG = rgbLevels.SampleParamValue(EffectKeys.RgbLevelsGreen, LayerPlayheadSeconds, 0.0);
                double sampledB = rgbLevels.SampleParamValue(EffectKeys.RgbLevelsBlue, LayerPlayheadSeconds, 0.0);

                // Each level moves its channel from 128 by 1.2 per unit, so a red of 50 gives 188
                // and a red of −50 gives 68. The clamp keeps large values inside a byte.
                byte r = (byte)Math.Clamp(128.0 + sampledR * 1.2, 0, 255);
                byte g = (byte)Math.Clamp(128.0 + sampledG * 1.2, 0, 255);
                byte b = (byte)Math.Clamp(128.0 + sampledB * 1.2, 0, 255);
                return new SolidColorBrush(Color.FromRgb(r, g, b));
            }

            // Temperature, tint and hue only take part when HasColorGrading is false. Each prefers
            // an enabled effect of that name and otherwise uses the layer property.
            if (!HasColorGrading)
            {
                ClipEffect? tempEffect = ActiveEffects.FirstOrDefault(e => e.IsEnabled && string.Equals(e.Name, "Temperature", StringComparison.OrdinalIgnoreCase));
                double temp = tempEffect != null ? tempEffect.SampleParamValue(EffectKeys.Temperature, LayerPlayheadSeconds, 0.0) : Temperature;
                // Only the sign of the temperature picks the color here. Its size sets the
                // strength in ColorTintOpacity.
                if (temp > 0)
                {
                    byte r = (byte)Math.Min(255, 255);
                    byte g = 153;
                    byte b = (byte)Math.Max(0, 0);
                    return new SolidColorBrush(Color.FromArgb(255, r, g, b));
                }
                if (temp < 0)
                {
                    byte r = (byte)Math.Max(0, 0);
                    byte g = (byte)Math.Min(255, 136);
                    byte b = (byte)Math.Min(255, 255);
                    return new SolidColorBrush(Color.FromArgb(255, r, g, b));
                }

                ClipEffect? tintEffect = ActiveEffects.FirstOrDefault(e => e.IsEnabled && string.Equals(e.Name, "Tint", StringComparison.OrdinalIgnoreCase));
                double tint = tintEffect != null ? tintEffect.SampleParamValue(EffectKeys.Tint, LayerPlayheadSeconds, 0.0) : Tint;
                if (tint > 0)
                {
                    byte r = (byte)Math.Min(255, 233);
                    byte g = 30;
                    byte b = (byte)Math.Min(255, 99);
                    return new SolidColorBrush(Color.FromArgb(255, r, g, b));
                }
                if (tint < 0)
                {
                    byte r = (byte)Math.Max(0, 76);
                    byte g = 175;
                    byte b = (byte)Math.Max(0, 80);
                    return new SolidColorBrush(Color.FromArgb(255, r, g, b));
                }

                // The hue effect is found by a name equal to the same key used for its parameter.
                ClipEffect? hueEffect = ActiveEffects.FirstOrDefault(e => e.IsEnabled && string.Equals(e.Name, EffectKeys.Hue, StringComparison.OrdinalIgnoreCase));
                double hue = hueEffect != null ? hueEffect.SampleParamValue(EffectKeys.Hue, LayerPlayheadSeconds, 0.0) : Hue;
                if (Math.Abs(hue) > 0.001)
                {
                    byte r = (byte)Math.Clamp(128.0 + 127.0 * Math.Cos((hue * Math.PI) / 180.0), 0, 255);
                    byte g = (byte)Math.Clamp(128.0 + 127.0 * Math.Cos((hue - 120.0) * Math.PI / 180.0), 0, 255);
                    byte b = (byte)Math.Clamp(128.0 + 127.0 * Math.Cos((hue + 120.0) * Math.PI / 180.0), 0, 255);
                    return new SolidColorBrush(Color.FromRgb(r, g, b));
                }
            }

            // No case matched, so the brush is transparent. ColorTintOpacity also returns 0 in
            // that case.
            return Brushes.Transparent;
        }
    }

    /// <summary>
    /// Strength of the tint overlay, matched case by case to ColorTintBrush. Most effects scale
    /// their sampled amount in percent and then clamp it to a range for that case.
    /// </summary>
    public double ColorTintOpacity
    {
        get
        {
            if (InvertColors || ActiveEffects.Any(e => e.IsEnabled && string.Equals(e.Name, "Invert", StringComparison.OrdinalIgnoreCase)))
            {
                ClipEffect? invertEffect = ActiveEffects.FirstOrDefault(e => e.IsEnabled && string.Equals(e.Name, "Invert", StringComparison.OrdinalIgnoreCase));
                // With only the InvertColors flag and no effect, the amount counts as 100, which
                // gives 0.55.
                double invAmt = invertEffect != null ? invertEffect.SampleParamValue(EffectKeys.Amount, LayerPlayheadSeconds, 100.0) : 100.0;
                double baseAlpha = (invAmt / 100.0) * 0.55;
                return Math.Clamp(baseAlpha, 0.00, 0.65);
            }

            ClipEffect? sepia = ActiveEffects.FirstOrDefault(e => e.IsEnabled && string.Equals(e.Name, "Sepia", StringComparison.OrdinalIgnoreCase));
            if (sepia != null || Filter == "Sepia")
            {
                // Sepia from the legacy Filter alone uses 0.5. Clamping to at least 0.25 keeps it
                // visible: an intensity of 20 gives 0.11, which is raised to 0.25.
                double sampledIntensity = sepia != null ? sepia.SampleParamValue(EffectKeys.Intensity, LayerPlayheadSeconds, 50.0) / 100.0 : 0.5;
                double baseAlpha = sampledIntensity * 0.55;
                return Math.Clamp(baseAlpha, 0.25, 0.65);
            }

            ClipEffect? vintage = ActiveEffects.FirstOrDefault(e => e.IsEnabled && string.Equals(e.Name, "Vintage", StringComparison.OrdinalIgnoreCase));
            if (vintage != null)
            {
                // An amount of 100 gives 0.6, and the cap is 0.65.
                return Math.Clamp(vintage.SampleParamValue(EffectKeys.Amount, LayerPlayheadSeconds, 100.0) / 100.0 * 0.6, 0.00, 0.65);
            }

            if (UseLegacyFilter("Vintage")) return 0.40;

            ClipEffect? vignette = ActiveEffects.FirstOrDefault(e => e.IsEnabled && string.Equals(e.Name, "Vignette", StringComparison.OrdinalIgnoreCase));
            if (vignette != null)
            {
                // The default of 80 gives 0.48. The floor of 0.20 keeps a vignette's tint visible
                // even at a low amount.
                return Math.Clamp(vignette.SampleParamValue(EffectKeys.VignetteAmount, LayerPlayheadSeconds, 80.0) / 100.0 * 0.6, 0.20, 0.75);
            }

            ClipEffect? grayscale = ActiveEffects.FirstOrDefault(e => e.IsEnabled && (string.Equals(e.Name, "Grayscale", StringComparison.OrdinalIgnoreCase) || string.Equals(e.Name, "Noir", StringComparison.OrdinalIgnoreCase)));
            if (grayscale != null)
            {
                // The default of 75 gives 75 / 100 × 0.35 = 0.2625.
                return Math.Clamp(grayscale.SampleParamValue(EffectKeys.Amount, LayerPlayheadSeconds, 75.0) / 100.0 * 0.35, 0.10, 0.45);
            }

            ClipEffect? colorizeAdj = ActiveEffects.FirstOrDefault(e => e.IsEnabled && string.Equals(e.Name, "Colorize Adjustment", StringComparison.OrdinalIgnoreCase));
            if (colorizeAdj != null)
            {
                return Math.Clamp(colorizeAdj.SampleParamValue(EffectKeys.Amount, LayerPlayheadSeconds, 80.0) / 100.0 * 0.55, 0.00, 0.65);
            }

            if (ColorizeAmount > 0.001)
            {
                // A ColorizeAmount of 50 gives 0.35. The full 100 gives 0.70, under the 0.80 cap.
                return Math.Clamp((ColorizeAmount / 100.0) * 0.70, 0.0, 0.80);
            }

            ClipEffect? colorSeparate = ActiveEffects.FirstOrDefault(e => e.IsEnabled && string.Equals(e.Name, "Color Separate", StringComparison.OrdinalIgnoreCase));
            if (colorSeparate != null)
            {
                return Math.Clamp(colorSeparate.SampleParamValue(EffectKeys.Amount, LayerPlayheadSeconds, 50.0) / 100.0 * 0.7, 0.0, 0.8);
            }

            ClipEffect? rgbLevels = ActiveEffects.FirstOrDefault(e => e.IsEnabled && string.Equals(e.Name, "RGB Levels", StringComparison.OrdinalIgnoreCase));
            if (rgbLevels != null)
            {
                // The largest absolute channel level decides the opacity, so a level of −90 counts
                // the same as 90.
                double sampledMax = Math.Max(Math.Abs(rgbLevels.SampleParamValue(EffectKeys.RgbLevelsRed, LayerPlayheadSeconds, 0.0)),
                                              Math.Max(Math.Abs(rgbLevels.SampleParamValue(EffectKeys.RgbLevelsGreen, LayerPlayheadSeconds, 0.0)),
                                                       Math.Abs(rgbLevels.SampleParamValue(EffectKeys.RgbLevelsBlue, LayerPlayheadSeconds, 0.0))));
                // When all three levels are near zero, control falls through to the later cases,
                // even though ColorTintBrush has already chosen its RGB Levels color.
                if (sampledMax > 0.001)
                {
                    // A level of 90 or more reaches the 0.5 cap. A level of 45 gives 0.25.
                    return Math.Clamp(sampledMax / 180.0, 0.0, 0.5);
                }
            }

            // This mirrors the HasColorGrading check in ColorTintBrush, so temperature, tint and
            // hue add nothing while grading is active.
            if (HasColorGrading) return 0;

            {
            ClipEffect? tempEffect = ActiveEffects.FirstOrDefault(e => e.IsEnabled && string.Equals(e.Name, "Temperature", StringComparison.OrdinalIgnoreCase));
            double temp = tempEffect != null ? tempEffect.SampleParamValue(EffectKeys.Temperature, LayerPlayheadSeconds, 0.0) : Temperature;
            // A temperature of ±50 gives 50 / 220 ≈ 0.227, and the cap is 0.45.
            if (Math.Abs(temp) > 0.001) return Math.Clamp(Math.Abs(temp) / 220.0, 0.0, 0.45);
            }

            {
            ClipEffect? tintEffect = ActiveEffects.FirstOrDefault(e => e.IsEnabled && string.Equals(e.Name, "Tint", StringComparison.OrdinalIgnoreCase));
            double tint = tintEffect != null ? tintEffect.SampleParamValue(EffectKeys.Tint, LayerPlayheadSeconds, 0.0) : Tint;
            if (Math.Abs(tint) > 0.001) return Math.Clamp(Math.Abs(tint) / 220.0, 0.0, 0.45);
            }

            {
            ClipEffect? hueEffect = ActiveEffects.FirstOrDefault(e => e.IsEnabled && string.Equals(e.Name, EffectKeys.Hue, StringComparison.OrdinalIgnoreCase));
            double hue = hueEffect != null ? hueEffect.SampleParamValue(EffectKeys.Hue, LayerPlayheadSeconds, 0.0) : Hue;
            // A hue of 180 gives 180 / 360 × 0.45 = 0.225. Only 360 or more reaches the 0.45 cap.
            if (Math.Abs(hue) > 0.001) return Math.Clamp(Math.Abs(hue) / 360.0 * 0.45, 0.0, 0.45);
            }

            return 0;
        }
    }

    /// <summary>
    /// Returns null when no vignette applies, so there is nothing to draw.
    /// </summary>
    public Brush? VignetteBrush
    {
        get
        {
            bool hasVignette = UseLegacyFilter("Vignette") || ActiveEffects.Any(e => e.IsEnabled && string.Equals(e.Name, "Vignette", StringComparison.OrdinalIgnoreCase));
            if (!hasVignette) return null;

            // These defaults are for the legacy vignette filter, when no effect is present to
            // sample.
            double intensity = 0.65;
            double size = 50.0;
            ClipEffect? vignette = ActiveEffects.FirstOrDefault(e => e.IsEnabled && string.Equals(e.Name, "Vignette", StringComparison.OrdinalIgnoreCase));
            if (vignette != null)
            {
                // The radius comes from the Size parameter and the clear area from VignetteSize.
                // With both at 50 the radius is 0.95 − 0.275 = 0.675 and the gradient stop is 0.5.
                double sampledAmount = vignette.SampleParamValue(EffectKeys.Size, LayerPlayheadSeconds, 50.0);
                size = vignette.SampleParamValue(EffectKeys.VignetteSize, LayerPlayheadSeconds, 50.0);
                intensity = Math.Clamp(0.95 - sampledAmount / 100.0 * 0.55, 0.20, 0.95);
            }

            // A bigger size moves the stop toward the center, which widens the clear middle. The
            // clamp at 0.95 keeps the stop below the outer stop at 1.0.
            double stopVal = Math.Clamp(1.0 - size / 100.0, 0.0, 0.95);

            var brush = new RadialGradientBrush
            {
                Center = new Point(0.5, 0.5),
                GradientOrigin = new Point(0.5, 0.5),
                RadiusX = intensity,
                RadiusY = intensity,
            };
            // The brush is fully transparent inside the stop and darkens to black at alpha 240 at
            // the rim.
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), stopVal));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(240, 0, 0, 0), 1.0));
            return brush;
        }
    }

    /// <summary>
    /// The vignette effect sets the overlay opacity: the default amount of 50 gives 0.425. The
    /// legacy filter uses a fixed 0.85.
    /// </summary>
    public double VignetteOpacity
    {
        get
        {
            ClipEffect? vignette = ActiveEffects.FirstOrDefault(e => e.IsEnabled && string.Equals(e.Name, "Vignette", StringComparison.OrdinalIgnoreCase));
            if (vignette != null)
            {
                return Math.Clamp(vignette.SampleParamValue(EffectKeys.Amount, LayerPlayheadSeconds, 50.0) / 100.0 * 0.85, 0.0, 0.95);
            }
            if (!UseLegacyFilter("Vignette")) return 0;
            return 0.85;
        }
    }

    /// <summary>
    /// Cycles the shared frame index through 0 to 7. It is static, so one call moves the grain for
    /// every layer at once.
    /// </summary>
    public static void AdvanceFilmGrainAnimation()
    {
        _grainFrameIndex = (_grainFrameIndex + 1) % 8;
    }

    /// <summary>
    /// Moving the index raises no change notification. Each layer shows the new frame only after
    /// this raises PropertyChanged for NoiseGrainBrush.
    /// </summary>
    public void NotifyGrainAnimationChanged()
    {
        OnPropertyChanged(nameof(NoiseGrainBrush));
    }

    /// <summary>
    /// A single size is cached for all layers. Layers that ask for different grain sizes rebuild
    /// both frame sets whenever the requested size changes, and the 0.05 tolerance avoids rebuilds
    /// from tiny float differences.
    /// </summary>
    private static void EnsureGrainFramesForSize(double size)
    {
        if (Math.Abs(_grainFrameSize - size) > 0.05)
        {
            _grainFrameSize = size;
            _monoGrainFrames = CreateGrainFrames(false, size);
            _colorGrainFrames = CreateGrainFrames(true, size);
        }
    }

    /// <summary>
    /// Builds eight 64×64 noise tiles. The seeds are fixed, so a rebuild gives the same pattern and
    /// only the tile scale changes.
    /// </summary>
    private static ImageBrush[] CreateGrainFrames(bool isColor, double size)
    {
        var frames = new ImageBrush[8];
        // The size becomes the on-screen tile width: size 1 gives 64 px and size 10 gives 640 px.
        // The callers here clamp size to 1–10, so the lower bound of 32 px is not reached from
        // them.
        double tileSizePx = Math.Round(Math.Clamp(64.0 * size, 32.0, 640.0));
        for (int frame = 0; frame < 8; frame++)
        {
            byte[] pixels = new byte[64 * 64 * 4];
            // The seed differs for each frame and for color against mono, so the eight frames and
            // the two sets are all distinct patterns.
            var rng = new Random(3000 + frame * 53 + (isColor ? 999 : 0));
            for (int i = 0; i < 4096; i++)
            {
                // About 55% of pixels get a dot, and the rest stay fully transparent, since a new
                // byte array is zero.
                if (rng.NextDouble() < 0.55)
                {
                    // The upper bound of Next is exclusive, so alpha ranges from 45 to 164.
                    byte alpha = (byte)rng.Next(45, 165);
                    int off = i * 4;
                    if (isColor)
                    {
                        pixels[off] = (byte)rng.Next(256);
                        pixels[off + 1] = (byte)rng.Next(256);
                        pixels[off + 2] = (byte)rng.Next(256);
                        pixels[off + 3] = alpha;
                    }
                    else
                    {
                        // Mono grain is pure black or pure white at a random alpha.
                        byte shade = (byte)(rng.Next(2) == 0 ? 255 : 0);
                        pixels[off] = shade;
                        pixels[off + 1] = shade;
                        pixels[off + 2] = shade;
                        pixels[off + 3] = alpha;
                    }
                }
            }

            var bmp = BitmapSource.Create(64, 64, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, 64 * 4);
            // Freezing makes the bitmap and the brush read-only. This lets the static frames be
            // shared and used from any thread, and it is why NoiseGrainBrush clones a frame before
            // giving it a Transform.
            bmp.Freeze();

            // Absolute viewport units fix the tile size in pixels, so the grain does not stretch
            // with the size of the layer.
            var brush = new ImageBrush(bmp)
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, tileSizePx, tileSizePx),
                ViewportUnits = BrushMappingMode.Absolute
            };
            brush.Freeze();
            frames[frame] = brush;
        }
        return frames;
    }

    public Brush? NoiseGrainBrush
    {
        get
        {
            ClipEffect? noiseEffect = ActiveEffects.FirstOrDefault(e => e.IsEnabled && string.Equals(e.Name, "Noise (Grain)", StringComparison.OrdinalIgnoreCase));
            if (noiseEffect != null)
            {
                // Color grain is chosen either by the Method's display text or by its sampled
                // numeric value of 0.5 or more.
                bool isColor = string.Equals(noiseEffect.Parameters.FirstOrDefault(p => p.Name == EffectKeys.Method)?.DisplayValue, CanonicalEffectCatalog.NoiseMethodColor, StringComparison.OrdinalIgnoreCase)
                               || noiseEffect.SampleParamValue(EffectKeys.Method, LayerPlayheadSeconds, 0.0) >= 0.5;

                double size = Math.Clamp(noiseEffect.SampleParamValue(EffectKeys.Size, LayerPlayheadSeconds, 1.0), 1.0, 10.0);
                EnsureGrainFramesForSize(size);

                // Math.Abs guards the index even though AdvanceFilmGrainAnimation keeps _grainFrameIndex in
                // 0..7.
                int frameIdx = Math.Abs(_grainFrameIndex) % 8;
                // The frames are built by the EnsureGrainFramesForSize call just above, so neither
                // array is null here.
                var tileBrush = isColor ? _colorGrainFrames![frameIdx] : _monoGrainFrames![frameIdx];

                // Looks for an enabled transformation that comes before the noise effect in
                // ActiveEffects.
                int noiseIdx = ActiveEffects.IndexOf(noiseEffect);
                int transIdx = ActiveEffects.FindIndex(e => e.IsEnabled && (e.IsTransformation || string.Equals(e.Name, "Transform", StringComparison.OrdinalIgnoreCase)));
                // Only then is the grain counter-transformed: its brush gets the inverse of the
                // effective rotation and scale.
                if (transIdx >= 0 && noiseIdx > transIdx)
                {
                    // A scale near zero is treated as 1, so that 1.0 / scale cannot blow up.
                    double scaleX = EffectiveScaleX > 1e-4 ? EffectiveScaleX : 1.0;
                    double scaleY = EffectiveScaleY > 1e-4 ? EffectiveScaleY : 1.0;
                    // With no real scale or rotation, the shared frozen frame is returned and no
                    // clone is made.
                    if (Math.Abs(scaleX - 1.0) > 1e-3 || Math.Abs(scaleY - 1.0) > 1e-3 || Math.Abs(EffectiveRotation) > 0.01)
                    {
                        var clone = tileBrush.Clone();
                        var group = new TransformGroup();
                        if (Math.Abs(EffectiveRotation) > 0.01)
                        {
                            group.Children.Add(new RotateTransform(-EffectiveRotation));
                        }
                        // The inverse scale undoes the layer scale: a scale of 2 gives 0.5 on the
                        // grain tile.
                        group.Children.Add(new ScaleTransform(1.0 / scaleX, 1.0 / scaleY));
                        clone.Transform = group;
                        return clone;
                    }
                }

                return tileBrush;
            }

            // Without a noise effect the mono frame is still returned; NoiseGrainOpacity is 0
            // then, so it does not show. Before any layer has built the frames there is none.
            int idx = Math.Abs(_grainFrameIndex) % 8;
            return _monoGrainFrames?[idx];
        }
    }

    /// <summary>
    /// Grain opacity grows with both amount and size. With the defaults of 25 and 1: 25 × 0.45 ×
    /// 0.5 = 5.625, then 5.625 / 255 × 1.8 ≈ 0.040.
    /// </summary>
    public double NoiseGrainOpacity
    {
        get
        {
            ClipEffect? noiseEffect = ActiveEffects.FirstOrDefault(e => e.IsEnabled && string.Equals(e.Name, "Noise (Grain)", StringComparison.OrdinalIgnoreCase));
            if (noiseEffect != null)
            {
                double amount = noiseEffect.SampleParamValue(EffectKeys.Amount, LayerPlayheadSeconds, 25.0);
                // An amount below 0.01 turns the grain off, rather than letting the floor of 0.01
                // below keep it faintly visible.
                if (amount < 0.01) return 0;

                // Scale perceived strength with grain size.
                double size = Math.Clamp(noiseEffect.SampleParamValue(EffectKeys.Size, LayerPlayheadSeconds, 1.0), 1.0, 10.0);
                double sizeCompensation = size / 2.0;

                double perceived = amount * 0.45 * sizeCompensation;
                // The inner clamp caps the perceived value at 60, so the result tops out at 60 /
                // 255 × 1.8 ≈ 0.42. An amount of 100 at size 10 reaches that cap.
                return Math.Clamp(Math.Clamp(perceived, 1.0, 60.0) / 255.0 * 1.8, 0.01, 0.55);
            }

            return 0;
        }
    }

    /// <summary>
    /// No pixelate overlay is produced: the brush is always transparent and PixelateOpacity is
    /// always 0.
    /// </summary>
    public Brush? PixelateBrush
    {
        get
        {
            return Brushes.Transparent;
        }
    }

    public double PixelateOpacity => 0;
}
