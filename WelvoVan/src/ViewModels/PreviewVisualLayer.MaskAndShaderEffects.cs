/*
 * Turns a preview layer's clip effects and color settings into an opacity-mask brush, a
 * gradient-map overlay brush and a set of WPF shader effects, each recomputed whenever its getter
 * is read. Most getters scan ActiveEffects for enabled effects whose names match,
 * case-insensitively, a name returned by a q.ahb method. Animated parameters are sampled at
 * LayerPlayheadSeconds, while others read a fixed value. Shader getters lazily create one cached
 * instance in a backing field and overwrite its properties on every read, so all callers share and
 * see the same object. EffectiveMaskBrush also calls ApplyKeyframeAtTime on mask effects, so
 * reading it has side effects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Effects;
using WelvoVan.Models;

namespace WelvoVan.ViewModels
{
    public partial class PreviewVisualLayer : ObservableObject
    {
        /// <summary>
        /// Returns the brush that should be applied to Canvas.OpacityMask.
        /// Priority:
        /// 1. Any enabled effect with IsMask true, keyframes sampled at the layer playhead.
        /// 2. An enabled gradient wipe effect.
        /// 3. Active soft transition wipes.
        /// </summary>
        public Brush? EffectiveMaskBrush
        {
            get
            {
                // Mask effects on the bound clip win. ActiveEffects is only used when the clip,
                // its effect list or its enabled mask effects come up empty.
                List<ClipEffect>? maskEffects = BoundClip?.Effects?.Where(e => e.IsEnabled && e.IsMask).ToList();
                if (maskEffects == null || maskEffects.Count == 0)
                {
                    maskEffects = ActiveEffects.Where(e => e.IsEnabled && e.IsMask).ToList();
                }

                foreach (ClipEffect effect in maskEffects)
                {
                    // InitOrLoadMasks(false) runs on each mask effect before its Masks are
                    // gathered below.
                    effect.InitOrLoadMasks(false);
                    EffectKeyframeTrack track = effect.KeyframeTrack;
                    // The `!= true` test lets a null ParentPreview count as not interacting. So
                    // keyframes are applied on every read unless the preview reports
                    // IsMaskInteracting.
                    if (track != null && track.HasKeyframes && track.Enabled && ParentPreview?.IsMaskInteracting != true)
                    {
                        effect.ApplyKeyframeAtTime(LayerPlayheadSeconds);
                    }
                }

                List<MaskItem> masks = maskEffects.SelectMany(e => e.Masks).ToList();

                // The mask being drawn live is added only for the layer whose clip is the
                // inspector target or the timeline selection. A null BoundClip also matches a null
                // TargetClip or SelectedClip.
                if (ParentPreview?.LiveDrawingMask != null
                    && (ParentPreview?.Inspector?.TargetClip == BoundClip || ParentPreview?.Timeline?.SelectedClip == BoundClip))
                {
                    masks.Add(ParentPreview.LiveDrawingMask);
                }

                if (masks.Count > 0)
                {
                    // Editing mode needs all three: the Effects tab is open, the selected video
                    // effect is a mask, and this layer's clip is targeted or selected.
                    bool isEditingMask = ParentPreview?.Inspector?.SelectedTab == InspectorTab.Effects
                        && (ParentPreview?.Inspector?.SelectedVideoEffect?.IsMask ?? false)
                        && (ParentPreview?.Inspector?.TargetClip == BoundClip || ParentPreview?.Timeline?.SelectedClip == BoundClip);

                    // Passed to BuildMaskBrush as the alpha outside the masks. It is 64 of 255
                    // (about 25%) while editing and 0 otherwise.
                    byte outsideAlpha = isEditingMask ? (byte)64 : (byte)0;
                    // Without a parent preview the mask is built for a 1920 by 1080 canvas.
                    double canvasWidth = ParentPreview?.CanvasWidth ?? 1920;
                    double canvasHeight = ParentPreview?.CanvasHeight ?? 1080;
                    Brush maskBrush = MaskEffectHelper.BuildMaskBrush(masks, canvasWidth, canvasHeight, outsideAlpha);
                    // A null result from BuildMaskBrush does not end the getter. Control falls
                    // through to the wipe and transition cases.
                    if (maskBrush != null)
                    {
                        return maskBrush;
                    }
                }

                // Only the first enabled effect named by q.ahb.zoy() is used. Later ones with the
                // same name are ignored.
                ClipEffect? wipe = ActiveEffects.FirstOrDefault(e => e.IsEnabled && string.Equals(e.Name, q.ahb.zoy(), StringComparison.OrdinalIgnoreCase));
                if (wipe != null)
                {
                    // Completion and feather are stored as percentages and scaled to 0..1, with
                    // defaults of 50 and 20. Feather has a floor of 0.001, so halfFeather is
                    // always positive. Since completion is also clamped to 0..1, solidEnd stays
                    // below clearStart.
                    double completion = Math.Clamp(wipe.SampleParamValue(q.ahb.xiz(), LayerPlayheadSeconds, 50d) / 100d, 0d, 1d);
                    double feather = Math.Max(0.001, Math.Clamp(wipe.SampleParamValue(q.ahb.xio(), LayerPlayheadSeconds, 20d) / 100d, 0d, 1d));
                    double angle = wipe.SampleParamValue(q.ahb.xja(), LayerPlayheadSeconds, 0d);
                    // The parameter acts as a flag: any sampled value of 0.5 or more inverts the
                    // wipe.
                    bool invert = wipe.SampleParamValue(q.ahb.uyn(), LayerPlayheadSeconds, 0d) >= 0.5;

                    // The angle in degrees becomes a unit direction. Start and end are opposite
                    // ends of a diameter centred at (0.5, 0.5) in relative box space. Angle 0 runs
                    // from (0, 0.5) to (1, 0.5), left to right. Angle 90 runs from (0.5, 0) to
                    // (0.5, 1), top to bottom, because WPF's y axis points down. At 45 degrees the
                    // corners lie past the endpoints and take the end colors through the brush's
                    // default Pad spread.
                    double radians = angle * Math.PI / 180d;
                    double cos = Math.Cos(radians);
                    double sin = Math.Sin(radians);
                    var wipeBrush = new LinearGradientBrush
                    {
                        StartPoint = new Point(0.5 - cos * 0.5, 0.5 - sin * 0.5),
                        EndPoint = new Point(0.5 + cos * 0.5, 0.5 + sin * 0.5),
                        MappingMode = BrushMappingMode.RelativeToBoundingBox
                    };

                    // Example: completion 0.5 and feather 0.2 give solidEnd 0.4 and clearStart
                    // 0.6. Opaque black then covers 0 to 0.4 and ramps to transparent by 0.6. In
                    // an opacity mask, opaque areas show the layer and transparent areas hide it.
                    double halfFeather = feather / 2d;
                    double solidEnd = Math.Clamp(completion - halfFeather, 0d, 1d);
                    double clearStart = Math.Clamp(completion + halfFeather, 0d, 1d);
                    Color fromColor = invert ? Colors.Transparent : Colors.Black;
                    Color toColor = invert ? Colors.Black : Colors.Transparent;

                    // The extra stops at 0 and 1 are added only when the solid or clear span does
                    // not already touch that end. This avoids two stops at the same offset.
                    if (solidEnd > 0d)
                    {
                        wipeBrush.GradientStops.Add(new GradientStop(fromColor, 0d));
                    }
                    wipeBrush.GradientStops.Add(new GradientStop(fromColor, solidEnd));
                    wipeBrush.GradientStops.Add(new GradientStop(toColor, clearStart));
                    if (clearStart < 1d)
                    {
                        wipeBrush.GradientStops.Add(new GradientStop(toColor, 1d));
                    }
                    return wipeBrush;
                }

                // Transition masks apply only when no mask or wipe brush was produced and the
                // active transition kind counts as soft.
                if (!string.IsNullOrEmpty(ActiveTransitionKind) && TransitionKind.IsSoftTransition(ActiveTransitionKind))
                {
                    // Near either end the gradient is skipped. At the finish the outgoing layer
                    // becomes fully transparent and the incoming layer gets null (no mask, fully
                    // visible). At the start the roles are reversed.
                    if (TransitionProgress >= 0.999)
                    {
                        return IsTransitionOutgoing ? new SolidColorBrush(Colors.Transparent) : null;
                    }
                    if (TransitionProgress <= 0.001)
                    {
                        return IsTransitionOutgoing ? null : new SolidColorBrush(Colors.Transparent);
                    }

                    double progress = Math.Clamp(TransitionProgress, 0d, 1d);
                    // A softness of 1 makes the ramp as wide as the whole layer.
                    double softness = 1d;
                    string kind = ActiveTransitionKind;
                    Point start;
                    Point end;
                    // Each kind picks the direction the front travels, from start toward end. Any
                    // kind not listed falls back to left to right, the same points as the
                    // q.ahb.vra() case.
                    if (kind == q.ahb.vqz())
                    {
                        start = new Point(1d, 0.5);
                        end = new Point(0d, 0.5);
                    }
                    else if (kind == q.ahb.xjb())
                    {
                        start = new Point(0.5, 0d);
                        end = new Point(0.5, 1d);
                    }
                    else if (kind == q.ahb.vra())
                    {
                        start = new Point(0d, 0.5);
                        end = new Point(1d, 0.5);
                    }
                    else if (kind == q.ahb.xjc())
                    {
                        start = new Point(0.5, 1d);
                        end = new Point(0.5, 0d);
                    }
                    else if (kind == q.ahb.xjd())
                    {
                        start = new Point(0d, 0d);
                        end = new Point(1d, 1d);
                    }
                    else if (kind == q.ahb.xje())
                    {
                        start = new Point(1d, 0d);
                        end = new Point(0d, 1d);
                    }
                    else if (kind == q.ahb.xjf())
                    {
                        start = new Point(0d, 1d);
                        end = new Point(1d, 0d);
                    }
                    else if (kind == q.ahb.xjg())
                    {
                        start = new Point(1d, 1d);
                        end = new Point(0d, 0d);
                    }
                    else
                    {
                        start = new Point(0d, 0.5);
                        end = new Point(1d, 0.5);
                    }

                    var transitionBrush = new LinearGradientBrush
                    {
                        StartPoint = start,
                        EndPoint = end,
                        MappingMode = BrushMappingMode.RelativeToBoundingBox
                    };

                    // The front's centre is remapped so the whole ramp enters and leaves the
                    // layer. With softness 1, center is 2 × progress − 0.5. Progress 0.25 gives
                    // center 0, solidEnd 0 and clearStart 0.5. Progress 0.5 gives a ramp across
                    // the full width, from 0 to 1.
                    double center = progress * (1d + softness) - softness / 2d;
                    double solidEnd = Math.Clamp(center - softness / 2d, 0d, 1d);
                    double clearStart = Math.Clamp(center + softness / 2d, 0d, 1d);
                    // The incoming layer is opaque behind the front and transparent ahead of it.
                    // The outgoing layer uses the reverse colors at the same offsets, so at each
                    // point their mask alphas add up to full.
                    Color fromColor = IsTransitionOutgoing ? Colors.Transparent : Colors.Black;
                    Color toColor = IsTransitionOutgoing ? Colors.Black : Colors.Transparent;

                    if (solidEnd > 0d)
                    {
                        transitionBrush.GradientStops.Add(new GradientStop(fromColor, 0d));
                    }
                    transitionBrush.GradientStops.Add(new GradientStop(fromColor, solidEnd));
                    transitionBrush.GradientStops.Add(new GradientStop(toColor, clearStart));
                    if (clearStart < 1d)
                    {
                        transitionBrush.GradientStops.Add(new GradientStop(toColor, 1d));
                    }
                    return transitionBrush;
                }

                // Null means the layer gets no opacity mask.
                return null;
            }
        }

        public Brush? EffectiveForEffectsMaskBrush => null;
        public bool HasForEffectsMask => false;

        /// <summary>
        /// True for an enabled effect named by either q.ahb.vyo() or q.ahb.zoy(). The mask getter
        /// also reads the q.ahb.zoy() name as its wipe.
        /// </summary>
        public bool HasGradientMap => ActiveEffects.Any(e => e.IsEnabled
            && (string.Equals(e.Name, q.ahb.vyo(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(e.Name, q.ahb.zoy(), StringComparison.OrdinalIgnoreCase)));

        public double EffectiveGradientMapOpacity
        {
            get
            {
                // This uses the same name match as HasGradientMap. The opacity is a percentage
                // read without sampling at the playhead, so keyframes do not affect it. The
                // default of 100 gives 1.0.
                ClipEffect? effect = ActiveEffects.FirstOrDefault(e => e.IsEnabled
                    && (string.Equals(e.Name, q.ahb.vyo(), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(e.Name, q.ahb.zoy(), StringComparison.OrdinalIgnoreCase)));
                if (effect == null)
                {
                    return 0d;
                }
                return Math.Clamp(effect.GetParamValue(q.ahb.tmm(), 100d) / 100d, 0d, 1d);
            }
        }

        public Brush? EffectiveGradientMapBrush
        {
            get
            {
                ClipEffect? effect = ActiveEffects.FirstOrDefault(e => e.IsEnabled
                    && (string.Equals(e.Name, q.ahb.vyo(), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(e.Name, q.ahb.zoy(), StringComparison.OrdinalIgnoreCase)));
                if (effect == null)
                {
                    return null;
                }

                // The stop count is rounded, then clamped to 2..5 (default 3). For example, 7.4
                // rounds to 7 and is clamped to 5.
                int stopCount = (int)Math.Clamp(Math.Round(effect.GetParamValue(q.ahb.xjh(), 3d)), 2d, 5d);
                double angle = effect.GetParamValue(q.ahb.xja(), 90d);
                bool reverse = effect.GetParamValue(q.ahb.xji(), 0d) >= 0.5;

                var colors = new List<Color>();
                for (int index = 1; index <= stopCount; index++)
                {
                    // Color keys are a prefix plus a 1-based index. Each index has its own
                    // fallback hex, and index 5 takes the default arm.
                    string key = $"{q.ahb.xjj()}{index}";
                    string fallbackHex = index switch
                    {
                        1 => q.ahb.xjm(),
                        2 => q.ahb.wot(),
                        3 => q.ahb.xjl(),
                        4 => q.ahb.wou(),
                        _ => q.ahb.xjk()
                    };
                    string hex = effect.GetParamColorHex(key, fallbackHex);
                    try
                    {
                        // ConvertFromString throws on text it cannot parse. Such a stop becomes
                        // white instead of failing the getter.
                        colors.Add((Color)ColorConverter.ConvertFromString(hex));
                    }
                    catch
                    {
                        colors.Add(Colors.White);
                    }
                }

                if (reverse)
                {
                    // Reversing changes only the color order. Offsets are spaced evenly
                    // afterwards, so positions do not move.
                    colors.Reverse();
                }

                // This uses the same angle-to-endpoint geometry as the wipe. The default of 90
                // runs top to bottom.
                double radians = angle * Math.PI / 180d;
                double cos = Math.Cos(radians);
                double sin = Math.Sin(radians);
                var brush = new LinearGradientBrush
                {
                    StartPoint = new Point(0.5 - cos * 0.5, 0.5 - sin * 0.5),
                    EndPoint = new Point(0.5 + cos * 0.5, 0.5 + sin * 0.5),
                    MappingMode = BrushMappingMode.RelativeToBoundingBox
                };

                for (int i = 0; i < colors.Count; i++)
                {
                    // Stops are spaced evenly. For example, three colors sit at offsets 0, 0.5 and
                    // 1.
                    double offset = colors.Count <= 1 ? 0d : (double)i / (colors.Count - 1);
                    brush.GradientStops.Add(new GradientStop(colors[i], offset));
                }
                return brush;
            }
        }

        public System.Windows.Media.Effects.Effect? EffectiveColorEffect
        {
            get
            {
                if (!HasColorGrading)
                {
                    return null;
                }

                // The instance is created once and reused. Each read overwrites all eleven grading
                // properties from the Effective values, so an earlier returned reference reflects
                // the latest state.
                ColorAdjustEffect effect = _colorAdjustEffect ??= new ColorAdjustEffect();
                effect.Exposure = EffectiveExposure;
                effect.Brightness = EffectiveBrightness;
                effect.Contrast = EffectiveContrast;
                effect.Saturation = EffectiveSaturation;
                effect.Gamma = EffectiveGamma;
                effect.Highlights = EffectiveHighlights;
                effect.Midtones = EffectiveMidtones;
                effect.Shadows = EffectiveShadows;
                effect.Temperature = EffectiveTemperature;
                effect.Tint = EffectiveTint;
                effect.Hue = EffectiveHue;
                return effect;
            }
        }

        public System.Windows.Media.Effects.Effect? EffectiveColorWheelsEffect
        {
            get
            {
                if (!HasColorWheels)
                {
                    return null;
                }

                // Each of the four wheels turns its hue and saturation pair into a red, green and
                // blue triple through HueSatToRgb. The shader receives twelve channel values in
                // total.
                ColorWheelsEffect effect = _colorWheelsEffect ??= new ColorWheelsEffect();
                var (liftRed, liftGreen, liftBlue) = HueSatToRgb(LiftHue, LiftSat);
                var (gammaRed, gammaGreen, gammaBlue) = HueSatToRgb(GammaHue, GammaSat);
                var (gainRed, gainGreen, gainBlue) = HueSatToRgb(GainHue, GainSat);
                var (offsetRed, offsetGreen, offsetBlue) = HueSatToRgb(OffsetHue, OffsetSat);

                effect.LiftRed = liftRed;
                effect.LiftGreen = liftGreen;
                effect.LiftBlue = liftBlue;
                effect.GammaRed = gammaRed;
                effect.GammaGreen = gammaGreen;
                effect.GammaBlue = gammaBlue;
                effect.GainRed = gainRed;
                effect.GainGreen = gainGreen;
                effect.GainBlue = gainBlue;
                effect.OffsetRed = offsetRed;
                effect.OffsetGreen = offsetGreen;
                effect.OffsetBlue = offsetBlue;
                return effect;
            }
        }

        public System.Windows.Media.Effects.Effect? EffectiveSelectiveColorEffect
        {
            get
            {
                if (!HasSelectiveColor)
                {
                    return null;
                }

                SelectiveColorEffect effect = _selectiveColorEffect ??= new SelectiveColorEffect();
                // Null arrays are treated as empty, so every band then takes its default value.
                double[] hues = SelectiveHues ?? Array.Empty<double>();
                double[] sats = SelectiveSats ?? Array.Empty<double>();
                double[] lums = SelectiveLums ?? Array.Empty<double>();
                double[] ranges = SelectiveRanges ?? Array.Empty<double>();
                double[] shades = SelectiveShades ?? Array.Empty<double>();
                double[] smooths = SelectiveSmooths ?? Array.Empty<double>();
                // CreativeLook is matched case-insensitively against two preset names. The
                // intensity is a percentage, clamped to 0..1.
                bool lookPresetA = string.Equals(CreativeLook, q.ahb.xhl(), StringComparison.OrdinalIgnoreCase);
                bool lookPresetB = string.Equals(CreativeLook, q.ahb.xhm(), StringComparison.OrdinalIgnoreCase);
                double lookIntensity = Math.Clamp(CreativeLookIntensity / 100d, 0d, 1d);

                effect.HueShift0 = hues.Length > 0 ? hues[0] : 0d;
                effect.HueShift1 = hues.Length > 1 ? hues[1] : 0d;
                effect.HueShift2 = hues.Length > 2 ? hues[2] : 0d;
                // Only band 3 takes look values, and only when its own shift is within 0.001 of
                // zero. Preset A adds hue −35 and saturation +20; preset B adds hue +15,
                // saturation +25 and luminance −10; all are scaled by intensity. At intensity 50,
                // preset A gives a hue shift of −17.5.
                effect.HueShift3 = hues.Length > 3 && Math.Abs(hues[3]) > 0.001 ? hues[3]
                    : lookPresetA ? -35d * lookIntensity
                    : lookPresetB ? 15d * lookIntensity
                    : 0d;
                effect.HueShift4 = hues.Length > 4 ? hues[4] : 0d;
                effect.HueShift5 = hues.Length > 5 ? hues[5] : 0d;
                effect.HueShift6 = hues.Length > 6 ? hues[6] : 0d;
                effect.HueShift7 = hues.Length > 7 ? hues[7] : 0d;

                effect.SatShift0 = sats.Length > 0 ? sats[0] : 0d;
                effect.SatShift1 = sats.Length > 1 ? sats[1] : 0d;
                effect.SatShift2 = sats.Length > 2 ? sats[2] : 0d;
                effect.SatShift3 = sats.Length > 3 && Math.Abs(sats[3]) > 0.001 ? sats[3]
                    : lookPresetA ? 20d * lookIntensity
                    : lookPresetB ? 25d * lookIntensity
                    : 0d;
                effect.SatShift4 = sats.Length > 4 ? sats[4] : 0d;
                effect.SatShift5 = sats.Length > 5 ? sats[5] : 0d;
                effect.SatShift6 = sats.Length > 6 ? sats[6] : 0d;
                effect.SatShift7 = sats.Length > 7 ? sats[7] : 0d;

                effect.LumShift0 = lums.Length > 0 ? lums[0] : 0d;
                effect.LumShift1 = lums.Length > 1 ? lums[1] : 0d;
                effect.LumShift2 = lums.Length > 2 ? lums[2] : 0d;
                effect.LumShift3 = lums.Length > 3 && Math.Abs(lums[3]) > 0.001 ? lums[3]
                    : lookPresetB ? -10d * lookIntensity
                    : 0d;
                effect.LumShift4 = lums.Length > 4 ? lums[4] : 0d;
                effect.LumShift5 = lums.Length > 5 ? lums[5] : 0d;
                effect.LumShift6 = lums.Length > 6 ? lums[6] : 0d;
                effect.LumShift7 = lums.Length > 7 ? lums[7] : 0d;

                // A missing range, or one at or below 0.001 (negatives included), becomes 50.
                effect.Range0 = ranges.Length > 0 && ranges[0] > 0.001 ? ranges[0] : 50d;
                effect.Range1 = ranges.Length > 1 && ranges[1] > 0.001 ? ranges[1] : 50d;
                effect.Range2 = ranges.Length > 2 && ranges[2] > 0.001 ? ranges[2] : 50d;
                effect.Range3 = ranges.Length > 3 && ranges[3] > 0.001 ? ranges[3] : 50d;
                effect.Range4 = ranges.Length > 4 && ranges[4] > 0.001 ? ranges[4] : 50d;
                effect.Range5 = ranges.Length > 5 && ranges[5] > 0.001 ? ranges[5] : 50d;
                effect.Range6 = ranges.Length > 6 && ranges[6] > 0.001 ? ranges[6] : 50d;
                effect.Range7 = ranges.Length > 7 && ranges[7] > 0.001 ? ranges[7] : 50d;

                // ShadeRange is one value for the whole shader, taken from the lowest-indexed band
                // that has a hue, saturation or luminance shift. The look preset values are not
                // counted here. Example: hues [0, 0, 5] and shades [10, 20, 30] give 30. With no
                // adjusted band it stays 100.
                double shadeRange = 100d;
                for (int i = 0; i < shades.Length; i++)
                {
                    if (i < hues.Length && IsBandAdjusted(hues, sats, lums, i))
                    {
                        shadeRange = shades[i];
                        break;
                    }
                }
                effect.ShadeRange = shadeRange;

                double[] centerHues = SelectiveCenterHues ?? Array.Empty<double>();
                // Each band's default centre hue is given in degrees, used when the array is
                // short.
                effect.CenterHue0 = centerHues.Length > 0 ? centerHues[0] : 0d;
                effect.CenterHue1 = centerHues.Length > 1 ? centerHues[1] : 30d;
                effect.CenterHue2 = centerHues.Length > 2 ? centerHues[2] : 60d;
                effect.CenterHue3 = centerHues.Length > 3 ? centerHues[3] : 120d;
                effect.CenterHue4 = centerHues.Length > 4 ? centerHues[4] : 180d;
                effect.CenterHue5 = centerHues.Length > 5 ? centerHues[5] : 240d;
                effect.CenterHue6 = centerHues.Length > 6 ? centerHues[6] : 280d;
                effect.CenterHue7 = centerHues.Length > 7 ? centerHues[7] : 320d;

                // Smoothness uses the same first-adjusted-band rule as ShadeRange, with a default
                // of 50.
                double smoothness = 50d;
                for (int i = 0; i < smooths.Length; i++)
                {
                    if (i < hues.Length && IsBandAdjusted(hues, sats, lums, i))
                    {
                        smoothness = smooths[i];
                        break;
                    }
                }
                effect.Smoothness = smoothness;
                return effect;

                // h is indexed without a bounds check, so callers must ensure band < h.Length. The
                // loops above check this before calling. s and l are bounds-checked here.
                static bool IsBandAdjusted(double[] h, double[] s, double[] l, int band) =>
                    Math.Abs(h[band]) > 0.001
                    || (band < s.Length && Math.Abs(s[band]) > 0.001)
                    || (band < l.Length && Math.Abs(l[band]) > 0.001);
            }
        }

        public System.Windows.Media.Effects.Effect? EffectiveInvertEffect
        {
            get
            {
                // InvertColors forces full inversion. Otherwise the strongest matching effect
                // wins, not the sum. Amounts of 40 and 70 give 0.7.
                double amount = 0d;
                if (InvertColors)
                {
                    amount = 1d;
                }
                else
                {
                    int matches = 0;
                    List<ClipEffect> effects = ActiveEffects;
                    for (int i = 0; i < effects.Count; i++)
                    {
                        ClipEffect clipEffect = effects[i];
                        if (!clipEffect.IsEnabled)
                        {
                            continue;
                        }
                        if (string.Equals(clipEffect.Name, q.ahb.uhl(), StringComparison.OrdinalIgnoreCase)
                            || string.Equals(clipEffect.Name, q.ahb.uyn(), StringComparison.OrdinalIgnoreCase))
                        {
                            amount = Math.Max(amount, Math.Clamp(clipEffect.SampleParamValue(q.ahb.wuw(), LayerPlayheadSeconds, 100d) / 100d, 0d, 1d));
                            matches++;
                        }
                    }

                    // If no effect matches, UseLegacyFilter decides between full inversion and no
                    // effect at all. If some effect matches with amount 0, an effect with Amount 0
                    // is still returned.
                    if (matches == 0 && UseLegacyFilter(q.ahb.uyn()))
                    {
                        amount = 1d;
                    }
                    else if (matches == 0)
                    {
                        return null;
                    }
                }

                InvertEffect effect = _invertEffect ??= new InvertEffect();
                effect.Amount = amount;
                return effect;
            }
        }

        public System.Windows.Media.Effects.Effect? EffectiveGradientMapEffect
        {
            get
            {
                // Unlike HasGradientMap, this matches only the q.ahb.vyo() name.
                ClipEffect? clipEffect = ActiveEffects.FirstOrDefault(e => e.IsEnabled && string.Equals(e.Name, q.ahb.vyo(), StringComparison.OrdinalIgnoreCase));
                if (clipEffect == null)
                {
                    return null;
                }

                // InitOrLoadGradientStops runs before GradientStops is read below.
                clipEffect.InitOrLoadGradientStops();
                GradientMapEffect effect = _gradientMapEffect ??= new GradientMapEffect();

                // The amount is normally a 0..1 value that defaults to 1. When only the percentage
                // parameter exists, that value is used instead, divided by 100. For example, 60
                // becomes 0.6.
                double amount = Math.Clamp(clipEffect.GetParamValue(q.ahb.wuw(), 1d), 0d, 1d);
                if (clipEffect.HasParam(q.ahb.tmm()) && !clipEffect.HasParam(q.ahb.wuw()))
                {
                    amount = Math.Clamp(clipEffect.GetParamValue(q.ahb.tmm(), 100d) / 100d, 0d, 1d);
                }

                // The mode defaults to 0. When only the q.ahb.vib() parameter exists, a value of
                // 12 or more becomes mode 1 and anything lower becomes 0.
                double mode = clipEffect.GetParamValue(q.ahb.xjn(), 0d);
                if (clipEffect.HasParam(q.ahb.vib()) && !clipEffect.HasParam(q.ahb.xjn()))
                {
                    mode = clipEffect.GetParamValue(q.ahb.vib(), 0d) >= 12d ? 1d : 0d;
                }

                effect.Amount = amount;
                effect.Mode = mode;

                var stops = clipEffect.GradientStops;
                // With fewer than two stops the shader gets a fixed two-stop ramp from black at 0
                // to red at 1.
                if (stops == null || stops.Count < 2)
                {
                    effect.StopCount = 2d;
                    effect.Pos0 = 0d;
                    effect.Color0 = Colors.Black;
                    effect.Pos1 = 1d;
                    effect.Color1 = Colors.Red;
                }
                else
                {
                    // At most eight stops are copied, and extras are ignored. Slots at or beyond
                    // count are not written, so they keep whatever this cached instance last held.
                    int count = Math.Min(stops.Count, 8);
                    effect.StopCount = count;
                    for (int i = 0; i < count; i++)
                    {
                        GradientMapStop stop = stops[i];
                        double position = Math.Clamp(stop.Position, 0d, 1d);
                        Color color = stop.Color;
                        switch (i)
                        {
                            case 0:
                                effect.Pos0 = position;
                                effect.Color0 = color;
                                break;
                            case 1:
                                effect.Pos1 = position;
                                effect.Color1 = color;
                                break;
                            case 2:
                                effect.Pos2 = position;
                                effect.Color2 = color;
                                break;
                            case 3:
                                effect.Pos3 = position;
                                effect.Color3 = color;
                                break;
                            case 4:
                                effect.Pos4 = position;
                                effect.Color4 = color;
                                break;
                            case 5:
                                effect.Pos5 = position;
                                effect.Color5 = color;
                                break;
                            case 6:
                                effect.Pos6 = position;
                                effect.Color6 = color;
                                break;
                            case 7:
                                effect.Pos7 = position;
                                effect.Color7 = color;
                                break;
                        }
                    }
                }
                return effect;
            }
        }

        public System.Windows.Media.Effects.Effect? EffectiveChromakeyEffect
        {
            get
            {
                // The key color defaults to pure green. It comes only from the first matching
                // effect, and only if that effect has a non-empty hex value that parses. Because
                // matches is already nonzero after that effect, later key colors are ignored even
                // when the first was empty.
                Color keyColor = Color.FromRgb(0, 255, 0);
                double similarity = 1d;
                double blend = 0d;
                int matches = 0;
                List<ClipEffect> effects = ActiveEffects;
                for (int i = 0; i < effects.Count; i++)
                {
                    ClipEffect clipEffect = effects[i];
                    if (!clipEffect.IsEnabled)
                    {
                        continue;
                    }
                    if (string.Equals(clipEffect.Name, q.ahb.vyn(), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(clipEffect.Name, q.ahb.wwr(), StringComparison.OrdinalIgnoreCase))
                    {
                        if (matches == 0 && !string.IsNullOrEmpty(clipEffect.KeyColorHex))
                        {
                            try
                            {
                                if (ColorConverter.ConvertFromString(clipEffect.KeyColorHex) is Color parsed)
                                {
                                    keyColor = parsed;
                                }
                            }
                            catch
                            {
                            }
                        }
                        // Similarity starts at 1 and keeps the smallest value across matches. Each
                        // value is clamped to 0.01..1, so the tightest key wins.
                        similarity = Math.Min(similarity, Math.Clamp(clipEffect.SampleParamValue(q.ahb.wws(), LayerPlayheadSeconds, 25d) / 100d, 0.01, 1d));
                        // Blend values are added together, each clamped to 0..0.5, and the total
                        // is clamped again below. For example, 30 and 40 sum to 0.7 and become
                        // 0.5.
                        blend += Math.Clamp(clipEffect.SampleParamValue(q.ahb.wwu(), LayerPlayheadSeconds, 10d) / 100d, 0d, 0.5);
                        matches++;
                    }
                }

                if (matches == 0)
                {
                    return null;
                }

                ChromakeyEffect effect = _chromakeyEffect ??= new ChromakeyEffect();
                effect.KeyColor = keyColor;
                effect.Similarity = similarity;
                effect.Blend = Math.Clamp(blend, 0d, 0.5);
                return effect;
            }
        }

        public System.Windows.Media.Effects.Effect? EffectiveLensDistortionEffect
        {
            get
            {
                // Distortion values add up and scale factors multiply, each clamped separately and
                // then clamped again as a total. For example, scales of 150 and 200 give 1.5 × 2 =
                // 3, which is clamped to 2.5.
                double distortion = 0d;
                double scale = 1d;
                int matches = 0;
                List<ClipEffect> effects = ActiveEffects;
                for (int i = 0; i < effects.Count; i++)
                {
                    ClipEffect clipEffect = effects[i];
                    if (clipEffect.IsEnabled && string.Equals(clipEffect.Name, q.ahb.uhs(), StringComparison.OrdinalIgnoreCase))
                    {
                        distortion += Math.Clamp(clipEffect.SampleParamValue(q.ahb.xjo(), LayerPlayheadSeconds, 0d) / 100d, -1d, 1d);
                        scale *= Math.Clamp(clipEffect.SampleParamValue(q.ahb.tgr(), LayerPlayheadSeconds, 100d) / 100d, 0.2, 2.5);
                        matches++;
                    }
                }

                if (matches == 0)
                {
                    return null;
                }

                LensDistortionEffect effect = _lensDistortionEffect ??= new LensDistortionEffect();
                effect.Distortion = Math.Clamp(distortion, -1d, 1d);
                effect.Scale = Math.Clamp(scale, 0.2, 2.5);
                return effect;
            }
        }
    }
}
