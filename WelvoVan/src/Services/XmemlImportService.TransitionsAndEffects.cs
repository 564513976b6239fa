/*
 * Maps parsed FCP7 filter effects onto the properties and catalog effects of a ProjectClip.
 * ApplyEffectToClip matches each effect's normalised name against fixed groups of names, sets
 * fields such as opacity, motion, speed or colour values, or adds a catalog effect through
 * GetProjectEffect, and records unmatched named effects in the report.
 * ApplyAudioFiltersToProjectClip handles gain and pan from the merged audio part instead, and
 * animated Motion parameters are sampled into motion keyframes by ApplyAnimatedMotion and
 * GetKeyframeAt. Most values are assigned rather than added, so a later effect of the same kind
 * overwrites an earlier one; Offset adds, and catalog effects stack.
 */
using WelvoVan.Models;

namespace WelvoVan.Services;

public static partial class XmemlImportService
{
    /// <summary>
    /// Effects run in list order, so a later level or pan filter replaces the value set by an
    /// earlier one.
    /// </summary>
    private static void ApplyAudioFiltersToProjectClip(ProjectClip clip, XmemlClipItem audioClipItem)
    {
        foreach (var effect in audioClipItem.Effects)
        {
            string lower = NormalizeEffectName(effect);
            if (lower.Contains("audio levels") || lower.Contains("audiolevels") || lower == "level" || lower == "volume")
            {
                // Levels are stored in dB; values from 0 to 2.0 are taken as linear gain and -60 dB or less as silence.
                var param = effect.FindParameter("Level", "level", "sequencegain", "volume", "gain", "Volume");
                if (param != null)
                {
                    double dB = param.Scalar;
                    // Examples: -6 dB gives about 0.50, 1.5 is kept as 1.5, +6 dB gives about 2.0,
                    // and -80 dB gives 0; the result is then clamped to 0..4.
                    double linear = dB >= 0.0 && dB <= 2.0 ? dB : dB <= -60.0 ? 0.0 : Math.Pow(10.0, dB / 20.0);
                    clip.Volume = Math.Clamp(linear, 0.0, 4.0);
                }
            }
            else if (lower.Contains("balance") || lower.Contains("pan") || lower.Contains("panorama"))
            {
                var param = effect.FindParameter("balance", "pan", "stereopan", "leftright", "panorama");
                if (param != null)
                {
                    // Pan arrives either as -1..1 or as -100..100.
                    double scalar = param.Scalar;
                    // Examples: 0.5 becomes 50 and then 0.5, -100 stays -100 and becomes -1, and
                    // 150 is clamped to 1.
                    if (Math.Abs(scalar) <= 1.0)
                    {
                        scalar *= 100.0;
                    }
                    clip.Pan = Math.Clamp(scalar / 100.0, -1.0, 1.0);
                }
            }
        }
    }

    private static string NormalizeEffectName(XmemlEffect effect)
    {
        // EffectId takes precedence over Name. The three removed substrings are dropped wherever
        // they occur in the lowercased identifier, not only at its start.
        string identifier = !string.IsNullOrEmpty(effect.EffectId) ? effect.EffectId : effect.Name;
        if (string.IsNullOrEmpty(identifier))
        {
            return string.Empty;
        }

        return identifier.Trim().ToLowerInvariant().Replace("afo", string.Empty).Replace("afi", string.Empty).Replace("antares", string.Empty);
    }

    /// <summary>
    /// Only top-level effects are iterated here; nested effects are reached through the recursion
    /// in the overload below.
    /// </summary>
    private static void ApplyEffectToClip(ProjectClip clip, XmemlClipItem clipItem, int sequenceHeight, double frameRate, XmemlImportReport report)
    {
        foreach (var effect in clipItem.Effects)
        {
            ApplyEffectToClip(clip, effect, sequenceHeight, frameRate, report);
        }
    }

    private static void ApplyEffectToClip(ProjectClip clip, XmemlEffect effect, int sequenceHeight, double frameRate, XmemlImportReport report)
    {
        // Every animated effect is counted, whether or not it is mapped below.
        if (effect.IsAnimated)
        {
            report.AnimatedParameterCount++;
        }

        // Sub-effects are applied before their parent, so a parent that maps to the same property
        // overwrites them.
        foreach (var subEffect in effect.Effects)
        {
            ApplyEffectToClip(clip, subEffect, sequenceHeight, frameRate, report);
        }

        string normalized = NormalizeEffectName(effect);
        string lowerName = (effect.Name ?? string.Empty).Trim();

        // Audio filters are taken from the audio part of the clip in ApplyAudioFiltersToProjectClip.
        bool isAudioEffect = normalized.Contains("audio") ||
            normalized is "pan" or "balance" or "level" or "gain" or "volume" or "panner" or "channelpan";
        // Besides the exact names listed, any normalised name that contains audio is skipped here.
        if (isAudioEffect)
        {
            return;
        }

        if (normalized == "opacity")
        {
            var opParam = effect.FindParameter("opacity", "amount");
            if (opParam != null)
            {
                // Example: 75 becomes 0.75, and values outside 0..100 clamp to 0 or 1.
                clip.Opacity = Math.Clamp(opParam.Scalar / 100.0, 0.0, 1.0);
            }
            return;
        }

        // --- Basic Motion (Position / Scale) ---
        if (normalized is "motion" or "basic motion" or "basicmotion" or "transform" or "basic")
        {
            // ApplyMotion replaces position and scale rather than combining them with earlier
            // values.
            ApplyMotion(clip, effect, frameRate, report);
            return;
        }

        if (normalized is "scale" or "resize")
        {
            var p = effect.FindParameter("scale", "amount");
            if (p != null && Math.Abs(p.Scalar) > 0.001)
            {
                // The value scales the current scale by a percentage: 20 on a scale of 1.0 gives
                // 1.2 and -50 halves it, with a floor of 0.01. Values within 0.001 of zero are
                // skipped.
                clip.Scale = Math.Max(0.01, clip.Scale * (1.0 + p.Scalar / 100.0));
                report.Warn($"Clip '{clip.Name}' has a custom Scale filter; applied multiplicative gain to FLEX scale.");
            }
            return;
        }

        // The native crop filter is not imported.
        if (normalized is "crop" or "cropping" or "bewcrop")
        {
            // The effect returns here without being recorded as unmapped.
            return;
        }

        // --- Speed ---
        if (normalized is "timeremap" or "speed" or "constantspeed" or "variablespeed" or "retime")
        {
            var speedParam = effect.FindParameter("speed", "percent", "speedpercent", "timeremap", "rate");
            if (speedParam != null && speedParam.Scalar > 0.001)
            {
                // Values above 1.5 are taken as a percent and others as a fraction, so 50 and 0.5
                // both mean 50%. Speed becomes 100 divided by the percent, which is 2.0 for 50%
                // and 0.5 for 200%, clamped to 0.05..20; exactly 100% leaves Speed unchanged.
                double percent = speedParam.Scalar > 1.5 ? speedParam.Scalar : speedParam.Scalar * 100.0;
                if (Math.Abs(percent - 100.0) > 0.01)
                {
                    clip.Speed = Math.Clamp(100.0 / percent, 0.05, 20.0);
                    report.Warn($"Clip '{clip.Name}' has a speed change of {percent:F1}%; imported as a constant speed.");
                }
            }
            return;
        }

        // --- Rotation ---
        if (normalized is "rotate" or "rotation" or "spin" or "roll")
        {
            var rotParam = effect.FindParameter("angle", "rotation angle", "degrees", "rotation", "rotate");
            // Without an angle parameter, the rotation is reset to 0.
            clip.Rotation = rotParam != null ? rotParam.Scalar : 0.0;
            return;
        }

        // --- Offset ---
        if (normalized is "offset" or "position")
        {
            var offsetParam = effect.FindParameter("position", "offset", "shift");
            if (offsetParam != null)
            {
                // Offset is added to the current position rather than replacing it. Without Horiz
                // or Vert, the single scalar moves both axes.
                clip.PositionX += offsetParam.Horiz ?? offsetParam.Scalar;
                clip.PositionY += offsetParam.Vert ?? offsetParam.Scalar;
            }
            return;
        }

        // --- Color correction ---
        if (normalized is "brightnessandcontrast" or "brightness" or "contrast")
        {
            // Both values map 0..100, with 50 as neutral, onto -100..100: 75 gives 50 and 0 gives
            // -100.
            ApplyParameterValue(effect, "Brightness", "brightness", v => clip.Brightness = Math.Clamp((v - 50.0) * 2.0, -100.0, 100.0));
            ApplyParameterValue(effect, "Contrast", "contrast", v => clip.Contrast = Math.Clamp((v - 50.0) * 2.0, -100.0, 100.0));
            return;
        }

        if (normalized is "saturation" or "desaturate")
        {
            ApplyParameterValue(effect, "amount", "intensity", v => clip.Saturation = Math.Clamp(v, -100.0, 100.0));
            // The second lookup runs after the first, so when both parameters exist the sat or
            // saturation value wins.
            ApplyParameterValue(effect, "sat", "saturation", v => clip.Saturation = Math.Clamp(v, -100.0, 100.0));
            return;
        }

        if (normalized is "temperature" or "colortemperature" or "warmth")
        {
            ApplyParameterValue(effect, "amount", "intensity", v => clip.Temperature = Math.Clamp(v, -100.0, 100.0));
            // As with saturation, a temp or temperature parameter overrides amount or intensity
            // when both exist.
            ApplyParameterValue(effect, "temp", "temperature", v => clip.Temperature = Math.Clamp(v, -100.0, 100.0));
            return;
        }

        if (normalized == "tint")
        {
            ApplyParameterValue(effect, "amount", "intensity", v => clip.Tint = Math.Clamp(v, -100.0, 100.0));
            return;
        }

        if (normalized is "gamma" or "gammacorrection")
        {
            ApplyParameterValue(effect, "amount", "intensity", v => clip.Gamma = Math.Clamp(v, -100.0, 100.0));
            return;
        }

        if (normalized is "shadowhighlight" or "shadowsandhighlights" or "shadowshighlights")
        {
            ApplyParameterValue(effect, "highlightamount", "highlights", v => clip.Highlights = Math.Clamp(v, -100.0, 100.0));
            ApplyParameterValue(effect, "shadowamount", "shadows", v => clip.Shadows = Math.Clamp(v, -100.0, 100.0));
            return;
        }

        if (normalized is "invert" or "negative" or "invertcolors")
        {
            clip.InvertColors = true;
            return;
        }

        // --- Effects mapped to the app catalog ---
        if (normalized is "blur" or "gaussianblur" or "fastblur" or "boxblur" or "radialblur")
        {
            // GetParamValue adds a catalog effect and sets the named parameter only when a source
            // value was found; otherwise the parameter keeps its catalog value.
            GetParamValue(clip, "GaussianBlur", report, "amount", effect.FindParameter("amount", "intensity", "blurriness", "size", "radius")?.Scalar);
            return;
        }

        if (normalized is "sharpen" or "unsharpmask")
        {
            GetParamValue(clip, "Sharpen", report, "strength", effect.FindParameter("strength", "sharpness", "radius", "size")?.Scalar);
            return;
        }

        if (normalized is "vignette" or "edgevignette")
        {
            GetParamValue(clip, "Vignette", report, "amount", effect.FindParameter("amount", "intensity")?.Scalar);
            return;
        }

        if (normalized is "grayscale" or "blackandwhite" or "monochrome")
        {
            // These effects are added with their catalog values, and no source parameter is read.
            GetParamValue(clip, "Grayscale", report, null, null);
            return;
        }

        if (normalized is "posterize" or "posterise" or "colorreduce")
        {
            GetParamValue(clip, "Posterize", report, null, null);
            return;
        }

        if (normalized is "sepia" or "sepiatone")
        {
            GetParamValue(clip, "Sepia", report, null, null);
            return;
        }

        if (normalized is "mirror" or "reflect" or "kaleidoscope")
        {
            GetParamValue(clip, "Mirror", report, null, null);
            return;
        }

        if (normalized is "glow" or "bloom" or "lightrays" or "softglow")
        {
            // Glow sets its two parameters itself, each one only when the source has a matching
            // parameter.
            var glowEffect = GetProjectEffect(clip, "Glow", report);
            if (glowEffect != null)
            {
                double? radius = effect.FindParameter("radius", "softness", "spread")?.Scalar;
                double? intensity = effect.FindParameter("amount", "intensity", "brightness")?.Scalar;
                if (radius.HasValue)
                {
                    SetEffectParameter(glowEffect, "radius", radius.Value);
                }
                if (intensity.HasValue)
                {
                    SetEffectParameter(glowEffect, "Intensity", intensity.Value);
                }
            }
            return;
        }

        if (normalized is "noise" or "addnoise" or "grain" or "filmgrain")
        {
            GetParamValue(clip, "Noise", report, "amount", effect.FindParameter("amount", "intensity")?.Scalar);
            return;
        }

        if (normalized is "pixelate" or "mosaic" or "pixelize")
        {
            GetParamValue(clip, "Pixelate", report, "blocksize", effect.FindParameter("blocksize", "cellsize", "tilesize")?.Scalar);
            return;
        }

        if (normalized is "emboss" or "relief")
        {
            GetParamValue(clip, "Emboss", report, "amount", effect.FindParameter("amount", "intensity")?.Scalar);
            return;
        }

        if (normalized is "chromakey" or "greenscreen" or "bluescreen")
        {
            GetParamValue(clip, "ChromaKey", report, null, null);
            return;
        }

        // --- Rounded corners → CornerRadius (relative to the sequence height) ---
        if (normalized is "roundedcorners" or "roundcorners" or "cornerradius")
        {
            var radiusParam = effect.FindParameter("radius", "size", "roundness");
            if (radiusParam != null && radiusParam.Scalar > 0.0)
            {
                // The radius is taken as pixels of the sequence height and stored as a percent: 54
                // on a height of 1080 gives 5, clamped to 0..50. When there is no height, the raw
                // value is kept.
                double radius = sequenceHeight > 0 ? radiusParam.Scalar / sequenceHeight * 100.0 : radiusParam.Scalar;
                clip.CropCornerRadius = Math.Clamp(radius, 0, 50);
            }
            return;
        }

        // Transition-type effects are neither applied nor recorded as unmapped, and neither are
        // effects with an empty name.
        if (effect.EffectType.Equals("transition", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (lowerName.Length == 0)
        {
            return;
        }

        report.AddUnmappedEffect(effect.Name);
    }

    private static void ApplyParameterValue(XmemlEffect effect, string parameterName, string fallbackName, Action<double> apply)
    {
        // The fallback name is looked up only when the first name finds nothing; when neither
        // matches, the clip is left unchanged.
        var param = effect.FindParameter(parameterName) ?? effect.FindParameter(fallbackName);
        if (param != null)
        {
            apply(param.Scalar);
        }
    }

    private static void ApplyMotion(ProjectClip clip, XmemlEffect effect, double frameRate, XmemlImportReport report)
    {
        var posParam = effect.FindParameter("Center", "center", "position", "anchor point");
        if (posParam != null)
        {
            // Position is assigned outright from the centre parameter, using Horiz and Vert when
            // present and otherwise the single scalar for both axes.
            clip.PositionX = posParam.Horiz ?? posParam.Scalar;
            clip.PositionY = posParam.Vert ?? posParam.Scalar;
        }

        var scaleParam = effect.FindParameter("Scale", "scale");
        if (scaleParam != null && scaleParam.Scalar > 0.001)
        {
            // Example: 150 gives 1.5, clamped to 0.01..20.
            clip.Scale = Math.Clamp(scaleParam.Scalar / 100.0, 0.01, 20.0);
        }

        var scaleHorizParam = effect.FindParameter("scale height", "height", "aspect");
        if (scaleHorizParam != null && scaleHorizParam.Scalar > 0.001)
        {
            // The second scale lookup, when present and above 0.001, replaces the scale set just
            // above.
            clip.Scale = Math.Clamp(scaleHorizParam.Scalar / 100.0, 0.01, 20.0);
        }
        // Rotation is reset to 0 each time a Motion effect is applied.
        clip.Rotation = 0.0;

        if (effect.IsAnimated)
        {
            // When keyframes were written, their first values replace the static ones just set and
            // the warning is skipped.
            int imported = ApplyAnimatedMotion(clip, effect, posParam, scaleParam, scaleHorizParam, null, frameRate, report);
            if (imported > 0)
            {
                report.ImportedKeyframeCount += imported;
                return;
            }
            report.Warn($"Clip '{clip.Name}' Motion parameters are animated but could not be reconstructed into keyframes.");
        }
    }

    private static int ApplyAnimatedMotion(ProjectClip clip, XmemlEffect effect, XmemlParameter? posParam, XmemlParameter? scaleParam, XmemlParameter? scaleHorizParam, XmemlParameter? rotParam, double frameRate, XmemlImportReport report)
    {
        var animated = new List<XmemlParameter>();
        if (posParam is { IsAnimated: true }) animated.Add(posParam);
        if (scaleParam is { IsAnimated: true }) animated.Add(scaleParam);
        if (scaleHorizParam is { IsAnimated: true }) animated.Add(scaleHorizParam);
        if (rotParam is { IsAnimated: true }) animated.Add(rotParam);
        // Only animated parameters take part; when there are none, no keyframe is written.
        if (animated.Count == 0) return 0;

        var allWhens = new SortedSet<double>();
        foreach (var ap in animated)
        {
            foreach (var k in ap.Keyframes)
            {
                allWhens.Add(k.When);
            }
        }

        // At least two distinct keyframe times across the animated parameters are needed.
        if (allWhens.Count < 2) return 0;

        // Static values form the base that a parameter without its own keyframe at a given time
        // keeps. As in ApplyMotion, the scale prefers the second scale parameter.
        double baseX = posParam?.Horiz ?? posParam?.Scalar ?? 0.0;
        double baseY = posParam?.Vert ?? posParam?.Scalar ?? 0.0;
        double baseScale = 1.0;
        if (scaleHorizParam != null && scaleHorizParam.Scalar > 0.001)
        {
            baseScale = Math.Clamp(scaleHorizParam.Scalar / 100.0, 0.01, 20.0);
        }
        else if (scaleParam != null && scaleParam.Scalar > 0.001)
        {
            baseScale = Math.Clamp(scaleParam.Scalar / 100.0, 0.01, 20.0);
        }
        double baseRot = rotParam?.Scalar ?? 0.0;

        // Keyframes are appended to any list the clip already has.
        clip.MotionKeyframes ??= new List<ProjectMotionKeyframe>();

        // Example: position keyed at 0 and 50 and scale keyed at 25 give times 0, 25 and 50, and
        // at 25 the position holds its frame-0 value. At 25 fps these times become 0, 1 and 2
        // seconds.
        foreach (var when in allWhens)
        {
            double x = baseX;
            double y = baseY;
            double s = baseScale;
            double rot = baseRot;
            // Easing comes from the last parameter sampled at this time, in the order position,
            // scale, second scale, rotation.
            string easing = "Linear";

            if (posParam is { IsAnimated: true })
            {
                var kf = GetKeyframeAt(posParam, when);
                if (kf != null)
                {
                    x = kf.Horiz ?? kf.Value ?? x;
                    y = kf.Vert ?? kf.Value ?? y;
                    easing = kf.Easing;
                }
            }
            if (scaleParam is { IsAnimated: true })
            {
                var kf = GetKeyframeAt(scaleParam, when);
                if (kf != null)
                {
                    s = Math.Clamp((kf.Value ?? s) / 100.0, 0.01, 20.0);
                    easing = kf.Easing;
                }
            }
            if (scaleHorizParam is { IsAnimated: true })
            {
                var kf = GetKeyframeAt(scaleHorizParam, when);
                if (kf != null)
                {
                    s = Math.Clamp((kf.Value ?? s) / 100.0, 0.01, 20.0);
                    easing = kf.Easing;
                }
            }
            if (rotParam is { IsAnimated: true })
            {
                var kf = GetKeyframeAt(rotParam, when);
                if (kf != null)
                {
                    rot = kf.Value ?? rot;
                    easing = kf.Easing;
                }
            }

            // Keyframe times are divided by the frame rate, or by 25 when the rate is not
            // positive, and negative results clamp to 0.
            double t = when / (frameRate > 0 ? frameRate : 25.0);
            clip.MotionKeyframes.Add(new ProjectMotionKeyframe
            {
                Time = Math.Max(0.0, t),
                PositionX = x,
                PositionY = y,
                Scale = s,
                Rotation = rot,
                Easing = easing
            });
        }

        if (clip.MotionKeyframes.Count == 0)
        {
            return 0;
        }

        // The clip's static transform is set from the first keyframe in the list, and the returned
        // count is the length of the whole list.
        var first = clip.MotionKeyframes[0];
        clip.PositionX = first.PositionX;
        clip.PositionY = first.PositionY;
        clip.Scale = first.Scale;
        clip.Rotation = first.Rotation;
        return clip.MotionKeyframes.Count;
    }

    private static XmemlKeyframe? GetKeyframeAt(XmemlParameter param, double when)
    {
        // Return the latest keyframe whose When is at or before `when`, else the earliest keyframe.
        XmemlKeyframe? best = null;
        foreach (var kf in param.Keyframes)
        {
            // The small tolerance lets a keyframe just after when still count. Among keyframes at
            // the same time, the later one in the list wins.
            if (kf.When <= when + 0.0001 && (best == null || kf.When >= best.When))
            {
                best = kf;
            }
        }
        // Returns null only when the parameter has no keyframes.
        return best ?? param.Keyframes.OrderBy(k => k.When).FirstOrDefault();
    }

    private static void GetParamValue(ProjectClip clip, string effectNameOrId, XmemlImportReport report, string? parameterName = null, double? scalarValue = null)
    {
        // Every call adds a new effect, so two blur filters on one clipitem give two GaussianBlur
        // entries.
        var matched = GetProjectEffect(clip, effectNameOrId, report);
        if (matched == null) return;
        if (parameterName != null && scalarValue.HasValue)
        {
            SetEffectParameter(matched, parameterName, scalarValue.Value);
        }
    }

    private static ProjectClipEffect? GetProjectEffect(ProjectClip clip, string effectNameOrId, XmemlImportReport report)
    {
        // Create the catalog effect and add it to the clip as a ProjectClipEffect.
        var catalogEffect = Models.ClipEffectCatalog.CreateEffect(effectNameOrId);
        // A name the catalog does not know produces a warning, and the caller then skips the
        // effect.
        if (catalogEffect is null)
        {
            report.Warn($"Unknown FCP7 effect '{effectNameOrId}' could not be mapped to the app catalog and was skipped.");
            return null;
        }

        // Order is the clip's effect count before the add, so effects are numbered 0, 1, 2 in the
        // order they are added.
        var projectEffect = new ProjectClipEffect
        {
            Id = catalogEffect.Id,
            Name = catalogEffect.Name,
            Category = catalogEffect.Category,
            SubCategory = catalogEffect.SubCategory,
            Description = catalogEffect.Description,
            IconGeometry = catalogEffect.IconGeometry,
            IsEnabled = true,
            IsExpanded = true,
            Order = clip.Effects.Count,
        };

        foreach (var param in catalogEffect.Parameters)
        {
            // Parameters start at the catalog values, and the options array is cloned so the
            // project's copy is separate from the catalog's array.
            projectEffect.Parameters.Add(new ProjectEffectParameter
            {
                Name = param.Name,
                DisplayName = param.DisplayName,
                Value = param.Value,
                MinValue = param.MinValue,
                MaxValue = param.MaxValue,
                DefaultValue = param.DefaultValue,
                Step = param.Step,
                Unit = param.Unit,
                Options = param.Options is { } opts ? (string[])opts.Clone() : null,
            });
        }

        clip.Effects.Add(projectEffect);
        report.EffectCount++;
        return projectEffect;
    }

    private static void SetEffectParameter(ProjectClipEffect effect, string parameterName, double value)
    {
        var param = effect.Parameters.FirstOrDefault(p => string.Equals(p.Name, parameterName, StringComparison.OrdinalIgnoreCase));
        if (param == null) return;
        // Names are matched case-insensitively and an unknown name is ignored. The value is
        // clamped to the parameter's range, so a value above MaxValue is stored as MaxValue.
        param.Value = Math.Clamp(value, param.MinValue, param.MaxValue);
    }
}
