/*
 * Turns a clip's effect list into FFmpeg filter text, and also provides helpers for blend modes,
 * audio pan and a rounded-corner alpha mask. BuildFilterChain keeps the enabled effects and asks
 * BuildSingleEffectFilter for one fragment per effect, then joins the non-blank fragments with
 * commas in list order. BuildSingleEffectFilter picks a single branch from the trimmed,
 * case-insensitive effect name (or the mask flag). Each branch reads parameters through
 * GetParamValue with a default, and asks EffectAnimationCompiler for a keyframe expression,
 * falling back to a formatted static value when that returns null. Mask terms are nested with
 * SumTree and PairTree. All members are static; the only shared state is the invariant culture,
 * though the mask and gradient branches load data into the effect object before reading it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WelvoVan.Models;
using WelvoVan.Services.RenderPipeline;

namespace WelvoVan.Services
{
    /// <summary>
    /// Maps internal effect state to FFmpeg filter strings.
    /// Keyframe animation is compiled into filter expressions.
    /// </summary>
    public static class FFmpegFilterGenerator
    {
        /// <summary>
        /// Numbers and hex pairs are formatted and parsed with the invariant culture. This keeps
        /// the decimal mark a period whatever the user's locale, so a decimal comma can never split
        /// an FFmpeg option list, where commas separate filters.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Formats a double with no thousands separator and at most sixteen fraction digits,
        /// dropping trailing zeros. For example, 2.0 becomes "2", 1.25 stays "1.25", and one third
        /// becomes 0.3333333333333333. Integers such as target sizes and kernel widths are spliced
        /// in directly instead.
        /// </summary>
        private static string Dbl(double v) => v.ToString("0.################", Inv);

        /// <summary>Appended to the audio mix so the summed peaks stay below full scale.</summary>
        public const string LimiterFilter = ",alimiter=limit=0.95:level=disabled";

        /// <summary>The first step of the 3D tilt chain: the frame as RGBA, so the warp leaves transparent edges.</summary>
        public static string Build3DPerspectiveSetup() => "format=rgba";

        /// <summary>A motion expression with its scale placeholder {scale} replaced by <paramref name="scaleToken"/>.</summary>
        public static string FormatExpr(string expr, string scaleToken) => expr.Replace("{scale}", scaleToken);

        // Generate FFmpeg video filter chain
        public static string BuildFilterChain(IEnumerable<ClipEffect> effects, int targetW = 1920, int targetH = 1080, double clipDuration = 5.0)
        {
            // A null sequence yields an empty chain, so callers can splice the result without null
            // checks.
            if (effects == null) return string.Empty;
            // Null entries and disabled effects are dropped here, before any per-effect work. If
            // nothing is left, the result is an empty string, not a lone comma.
            var activeEffects = effects.Where(e => e != null && e.IsEnabled).ToList();
            if (activeEffects.Count == 0) return string.Empty;

            var filters = new List<string>();
            // Effects are processed in enumeration order, and that order becomes the order of the
            // FFmpeg chain. Every effect receives the same target size and clip duration.
            foreach (var ef in activeEffects)
            {
                var filter = BuildSingleEffectFilter(ef, targetW, targetH, clipDuration);
                // A branch that decides its effect is neutral returns blank text. Skipping it here
                // stops the join from producing doubled or trailing commas. For example, fragments
                // "a", "" and "c" join to "a,c".
                if (!string.IsNullOrWhiteSpace(filter))
                {
                    filters.Add(filter);
                }
            }

            return string.Join(",", filters);
        }

        /// <summary>
        /// Builds the filter text for one effect. The first branch whose name test matches returns,
        /// so branch order decides which effect type wins. The exception is colour grading, which
        /// falls through to the later tests when it produced nothing. If no branch matches, the
        /// result is an empty string.
        /// </summary>
        public static string BuildSingleEffectFilter(ClipEffect effect, int targetW = 1920, int targetH = 1080, double clipDuration = 5.0)
        {
            // This check repeats the chain's filter because the method is public and may be called
            // for a single effect directly.
            if (effect == null || !effect.IsEnabled) return string.Empty;

            // A null name becomes empty and surrounding spaces are trimmed before the
            // case-insensitive name comparisons below.
            string name = effect.Name?.Trim() ?? string.Empty;

            // Color grading
            if (string.Equals(name, DynamicEffectEngine.FxColorGrade, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, DynamicEffectEngine.FxColorCorrection, StringComparison.OrdinalIgnoreCase))
            {
                var parts = new List<string>();

                // Brightness, contrast and saturation are percentages with 100 as the neutral
                // default. Dividing by 100 gives the ratio written to the filter.
                double brightness = effect.GetParamValue(DynamicEffectEngine.PBrightness, 100.0);
                double contrast = effect.GetParamValue(DynamicEffectEngine.PContrast, 100.0);
                double saturation = effect.GetParamValue(DynamicEffectEngine.PSaturation, 100.0);

                // A missing enable parameter defaults to 1.0, so grading is on unless the stored
                // value is below 0.5.
                bool gradeEnabled = effect.GetParamValue(DynamicEffectEngine.PGradeEnable, 1.0) >= 0.5;

                // For each parameter, a null compile result is treated as "not animated" and the
                // static value is used instead. The selector prefixes the compiled text with an
                // opening parenthesis.
                string brightnessAnim = EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PBrightness, brightness, v => "(" + v, "");
                string contrastAnim = EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PContrast, contrast, v => "(" + v, "");
                string saturationAnim = EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PSaturation, saturation, v => "(" + v, "");

                if (gradeEnabled)
                {
                    // With grading on, an animated brightness takes precedence. Otherwise the
                    // static level is brightness / 100, so 150 gives 1.5. Values within 0.1 of 100
                    // count as neutral and add no eq fragment.
                    if (brightnessAnim != null)
                    {
                        parts.Add($"eq=brightness='{brightnessAnim}':contrast='{brightnessAnim}' @tval");
                    }
                    else if (Math.Abs(brightness - 100.0) > 0.1)
                    {
                        double level = brightness / 100.0;
                        parts.Add($"eq=brightness={Dbl(level)}:contrast={Dbl(level)}");
                    }
                }
                else if (contrastAnim != null || saturationAnim != null)
                {
                    string contrastExpr = contrastAnim ?? Dbl(contrast / 100.0);
                    string saturationExpr = saturationAnim ?? Dbl(saturation / 100.0);
                    parts.Add($"eq=brightness='{contrastExpr}':contrast='{saturationExpr}' @tval");
                }
                else if (Math.Abs(contrast - 100.0) > 0.1 || Math.Abs(saturation - 100.0) > 0.1)
                {
                    parts.Add($"eq=brightness={Dbl(contrast / 100.0)}:contrast={Dbl(saturation / 100.0)}");
                }

                double rotation = effect.GetParamValue(DynamicEffectEngine.PRotation, 0.0);
                double tintSat = effect.GetParamValue(DynamicEffectEngine.PGradeTintSat, 0.0);
                double tintTemp = effect.GetParamValue(DynamicEffectEngine.PGradeTintTemp, 0.0);

                // The tint pieces are built only when their value exceeds 0.01 in magnitude. They
                // are spliced only into the hue fragment, so with no hue rotation (static or
                // animated) they are not emitted.
                string tintSatPart = Math.Abs(tintSat) > 0.01 ? ", colorbalance=rs='" + Dbl(tintSat) + "'" : "";
                string tintTempPart = Math.Abs(tintTemp) > 0.01 ? ", colorbalance=rh='" + Dbl(tintTemp) + "'" : "";

                string rotationAnim = EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PRotation, rotation, v => "(" + v, "");
                if (rotationAnim != null)
                {
                    parts.Add($"hue=h='360*{rotationAnim}{rotationAnim}{rotationAnim}'{tintSatPart}{tintTempPart}");
                }
                else if (Math.Abs(rotation) > 0.01)
                {
                    // A static hue rotation is converted from degrees to radians. For example, 90
                    // becomes 1.5707963267948966. Rotations within 0.01 of zero add nothing.
                    double rotationRad = rotation * Math.PI / 180.0;
                    parts.Add($"hue=h='{Dbl(rotationRad)}{Dbl(rotationRad)}{Dbl(rotationRad)}){tintSatPart}{tintTempPart}");
                }

                double posX = effect.GetParamValue(DynamicEffectEngine.PPosX, 0.0);
                double posY = effect.GetParamValue(DynamicEffectEngine.PPosY, 0.0);
                // Animated positions are wrapped in parentheses so they stay grouped when spliced
                // into the crop offsets. Static positions are formatted as plain numbers.
                string posXAnim = EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PPosX, posX, v => v ?? "", "");
                string posYAnim = EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PPosY, posY, v => v ?? "", "");
                string posXExpr = posXAnim != null ? "(" + posXAnim + ")" : Dbl(posX);
                string posYExpr = posYAnim != null ? "(" + posYAnim + ")" : Dbl(posY);

                // The scale-and-crop fragment is added whenever a position is set or animated, and
                // also whenever any earlier part exists. Any grading output therefore also fills
                // the target size. force_original_aspect_ratio=increase scales the frame up until
                // it covers targetW by targetH, and the crop then trims it to exactly that size.
                if (posXAnim != null || posYAnim != null || Math.Abs(posX) > 0.01 || Math.Abs(posY) > 0.01 || parts.Count > 0)
                {
                    parts.Add($"[0:v]scale={targetW}:{targetH}:force_original_aspect_ratio=increase,crop={targetW}:{targetH}{posXExpr}{posYExpr}'");
                }

                // Only a non-empty part list returns here. A neutral grade falls through to the
                // remaining name tests instead of returning.
                if (parts.Count > 0)
                {
                    return string.Join(",", parts);
                }
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                // The top and bottom values each read one key with a second key as the fallback
                // default, so either stored name supplies the edge.
                double left = effect.GetParamValue("", 0.0);
                double right = effect.GetParamValue("", 0.0);
                double top = effect.GetParamValue("", effect.GetParamValue("", 0.0));
                double bottom = effect.GetParamValue("", effect.GetParamValue("", 0.0));
                double feather = effect.GetParamValue("", 0.0);
                double angle = effect.GetParamValue(DynamicEffectEngine.PRotation, 0.0);
                double softness = effect.GetParamValue("", 0.0);

                string leftAnim = EffectAnimationCompiler.Compile(effect, "", left, v => "(" + v + ")", "");
                string rightAnim = EffectAnimationCompiler.Compile(effect, "", right, v => "(" + v + ")", "");
                // The same two-key fallback applies to animation: the first key's keyframes are
                // tried, then the second key's.
                string topAnim = EffectAnimationCompiler.Compile(effect, "", top, v => "(" + v + ")", "")
                                 ?? EffectAnimationCompiler.Compile(effect, "", top, v => "(" + v + ")", "");
                string bottomAnim = EffectAnimationCompiler.Compile(effect, "", bottom, v => "(" + v + ")", "")
                                    ?? EffectAnimationCompiler.Compile(effect, "", bottom, v => "(" + v + ")", "");
                string featherAnim = EffectAnimationCompiler.Compile(effect, "", feather, v => "(" + v + ")", "");
                string angleAnim = EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PRotation, angle, v => "(" + v + ")", "");
                string softnessAnim = EffectAnimationCompiler.Compile(effect, "", softness, v => "(" + v + ")", "");

                // An edge counts only when it is animated or its static value is above 0.001. Zero
                // or negative insets are treated as absent.
                bool anyAnimated = leftAnim != null || rightAnim != null || topAnim != null || bottomAnim != null || featherAnim != null || angleAnim != null || softnessAnim != null;
                bool hasLeft = leftAnim != null || left > 0.001;
                bool hasRight = rightAnim != null || right > 0.001;
                bool hasTop = topAnim != null || top > 0.001;
                bool hasBottom = bottomAnim != null || bottom > 0.001;
                bool hasFeather = featherAnim != null || feather > 0.001;

                // With no animation and no positive edge or feather, the effect is neutral and
                // yields nothing.
                if (!anyAnimated && !hasLeft && !hasRight && !hasTop && !hasBottom && !hasFeather) return string.Empty;

                string leftExpr = leftAnim ?? Dbl(left);
                string rightExpr = rightAnim ?? Dbl(right);
                string topExpr = topAnim ?? Dbl(top);
                string bottomExpr = bottomAnim ?? Dbl(bottom);
                string softnessExpr = softnessAnim ?? Dbl(softness);

                // A static angle is negated and converted to radians; for example, 30 degrees
                // becomes -0.5235987755982988. Rotation changes only the coordinate text the edge
                // tests are written against.
                bool rotated = angleAnim != null || Math.Abs(angle) > 0.001;
                string xCoord = "";
                string yCoord = "";
                if (rotated)
                {
                    string angleExpr = angleAnim != null ? angleAnim : Dbl(-angle * Math.PI / 180.0);
                    xCoord = $"{angleExpr}{angleExpr}";
                    yCoord = $"{angleExpr}{angleExpr}";
                }

                // One condition is collected per active edge. If only the angle or softness is
                // animated, there is no edge condition, so four bare coordinate conditions are
                // added in its place to keep the list non-empty.
                var conditions = new List<string>();
                if (hasLeft) conditions.Add($"({xCoord}{leftExpr}");
                if (hasRight) conditions.Add($"{rightExpr}{xCoord}");
                if (hasTop) conditions.Add($"({yCoord}{topExpr}");
                if (hasBottom) conditions.Add($"{bottomExpr}{yCoord}");
                if (conditions.Count == 0)
                {
                    conditions.Add("(" + xCoord);
                    conditions.Add(xCoord);
                    conditions.Add("(" + yCoord);
                    conditions.Add(yCoord);
                }

                // The conditions are folded left to right, each wrapping the previous result. For
                // three conditions c0, c1 and c2 this gives "c0,c1),c2)". The list is never empty
                // at this point, so conditions[0] always exists.
                string combined = conditions[0];
                for (int i = 1; i < conditions.Count; i++)
                {
                    combined = $"{combined},{conditions[i]})";
                }

                // Feathering adds one more wrapped term built from the edge expressions and the
                // feather width, either animated or static. It is combined after all edge
                // conditions.
                if (hasFeather)
                {
                    string featherExpr = featherAnim ?? Dbl(feather);
                    string innerX = $"{leftExpr}{rightExpr}";
                    string innerY = $"{topExpr}{bottomExpr}";
                    string spanX = $"{leftExpr}{rightExpr}";
                    string spanY = $"{topExpr}{bottomExpr}";
                    string distX = $"({xCoord}{spanX}";
                    string distY = $"({yCoord}{spanY}";
                    string edge = $"{featherExpr}{innerX},{innerY}";
                    string rampX = $"{distX}{innerX}{edge}";
                    string rampY = $"{distY}{innerY}{edge}";
                    string ramp = $"({edge}{rampX},{rampY}";
                    combined = $"{combined},{ramp})";
                }

                string mask;
                // Softness is appended only when it is animated or above 0.01. The closing quote
                // added on return ends the quoted expression in every case.
                if (softnessAnim != null || softness > 0.01)
                {
                    mask = $"{combined}{softnessExpr}";
                }
                else
                {
                    mask = combined;
                }
                return mask + "'";
            }

            // Mask
            if (string.Equals(name, DynamicEffectEngine.FxMask, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "Máscara", StringComparison.OrdinalIgnoreCase) ||
                effect.IsMask)
            {
                // When the mask is fed from a separate input index, this builder emits nothing for
                // it.
                if (effect.MaskInputIndex.HasValue) return string.Empty;

                // Mask data is loaded into the effect before Masks is read. Shapes with zero or
                // negative width or height are dropped, and if none remain the mask yields
                // nothing.
                effect.InitOrLoadMasks(false);
                var masks = effect.Masks.Where(m => m.Width > 0 && m.Height > 0).ToList();
                if (masks.Count == 0) return string.Empty;

                // Mask geometry is stored on a 1920×1080 reference and rescaled to the target. For
                // example, a 1280-wide target gives scaleX of about 0.6667. A non-positive target
                // keeps a factor of 1.
                double scaleX = targetW > 0 ? targetW / 1920.0 : 1.0;
                double scaleY = targetH > 0 ? targetH / 1080.0 : 1.0;

                var drawMasks = new List<string>();
                var invertedMasks = new List<string>();

                for (int i = 0; i < masks.Count; i++)
                {
                    var m = masks[i];
                    // Centre and half-size come from the mask's box. For example, X=100 and
                    // Width=200 at scaleX 0.6667 give a centre of about 133.33 and a radiusX of
                    // about 66.67. Radii are floored at half a pixel, and the feather is scaled by
                    // the larger factor.
                    double centerX = (m.X + m.Width / 2.0) * scaleX;
                    double centerY = (m.Y + m.Height / 2.0) * scaleY;
                    double radiusX = Math.Max(0.5, (m.Width / 2.0) * scaleX);
                    double radiusY = Math.Max(0.5, (m.Height / 2.0) * scaleY);
                    double feather = Math.Max(0.0, m.Feather * Math.Max(scaleX, scaleY));

                    // The mask's rotation is negated before use, so pixel coordinates are turned
                    // by the opposite angle into the mask's own axes.
                    double rotRad = -(m.Rotation) * Math.PI / 180.0;
                    double cos = Math.Cos(rotRad);
                    double sin = Math.Sin(rotRad);

                    // Rotations within 0.001 of zero skip the trigonometry and use a plain offset
                    // from the centre.
                    string localX = Math.Abs(m.Rotation) > 0.001 ? $"{Dbl(cos)}{Dbl(centerX)}{Dbl(sin)}{Dbl(centerY)}" : "X-" + Dbl(centerX) + ")";
                    string localY = Math.Abs(m.Rotation) > 0.001 ? $"{Dbl(sin)}{Dbl(centerX)}{Dbl(cos)}{Dbl(centerY)}" : "Y-" + Dbl(centerY) + ")";

                    string maskExpr;
                    if (m.ShapeType == MaskShapeType.Circle)
                    {
                        // A feather of half a pixel or less gives a hard-edged ellipse. A larger
                        // feather is expressed relative to the smaller radius and floored at
                        // 0.001. For example, feather 10 with radii 50 and 30 gives 0.3333, with
                        // half of that (0.1667) also passed.
                        if (feather <= 0.5)
                        {
                            maskExpr = $"{localX}{Dbl(radiusX)},{localY}{Dbl(radiusY)}";
                        }
                        else
                        {
                            double softness = Math.Max(0.001, feather / Math.Min(radiusX, radiusY));
                            maskExpr = $"{localX}{Dbl(radiusX)},{localY}{Dbl(radiusY)}{Dbl(softness / 2.0)}{Dbl(softness)}";
                        }
                    }
                    else if (m.ShapeType == MaskShapeType.Freeform && m.Points != null && m.Points.Count >= 3)
                    {
                        var flat = new List<(double, double)>();
                        for (int p = 0; p < m.Points.Count; p++)
                        {
                            var p1 = m.Points[p];
                            var p2 = m.Points[(p + 1) % m.Points.Count];
                            // A point with a control point adds a quadratic Bézier from itself to
                            // the next point, with the last point wrapping to the first. t runs
                            // from 0 up to but not including 1, so the end point is added by the
                            // next vertex, not twice.
                            if (p1.HasControlPoint)
                            {
                                double segmentLength = Math.Sqrt(Math.Pow(p2.X - p1.X, 2) + Math.Pow(p2.Y - p1.Y, 2));
                                double curveLength = Math.Sqrt(Math.Pow(p1.ControlX - p1.X, 2) + Math.Pow(p1.ControlY - p1.Y, 2)) + Math.Sqrt(Math.Pow(p2.X - p1.ControlX, 2) + Math.Pow(p2.Y - p1.ControlY, 2));
                                // The sample count grows with the chord plus the control-polygon
                                // length and is clamped to 3–10. For example, a chord of 100 and a
                                // control path of 120 give ceil(220 / 2 / 24) = 5 steps.
                                int steps = Math.Clamp((int)Math.Ceiling((segmentLength + curveLength) / 2.0 / 24.0), 3, 10);
                                for (int s = 0; s < steps; s++)
                                {
                                    double t = (double)s / steps;
                                    double xt = (1.0 - t) * (1.0 - t) * p1.X + 2.0 * (1.0 - t) * t * p1.ControlX + t * t * p2.X;
                                    double yt = (1.0 - t) * (1.0 - t) * p1.Y + 2.0 * (1.0 - t) * t * p1.ControlY + t * t * p2.Y;
                                    // Curves are sampled in reference coordinates and then scaled,
                                    // so the sample count does not depend on the output size.
                                    flat.Add((xt * scaleX, yt * scaleY));
                                }
                            }
                            else
                            {
                                flat.Add((p1.X * scaleX, p1.Y * scaleY));
                            }
                        }

                        var edges = new List<string>();
                        // Every consecutive pair of flattened points forms an edge, including the
                        // closing edge from the last point back to the first.
                        for (int e = 0; e < flat.Count; e++)
                        {
                            var a = flat[e];
                            var b = flat[(e + 1) % flat.Count];
                            double deltaY = b.Item2 - a.Item2;
                            // Edges with almost no vertical extent are skipped, so no term ever
                            // carries a near-zero deltaY. If every edge is horizontal, the term
                            // list is empty and so is the expression.
                            if (Math.Abs(deltaY) < 0.0001) continue;
                            double deltaX = b.Item1 - a.Item1;
                            edges.Add($"{Dbl(a.Item2)}{Dbl(b.Item2)}{Dbl(deltaX)}{Dbl(a.Item2)}{Dbl(deltaY)}{Dbl(a.Item1)}");
                        }

                        // The edge terms are summed in nested groups of eight rather than as one
                        // flat sum.
                        string edgeSum = SumTree(edges, 8);
                        maskExpr = edgeSum;
                    }
                    else
                    {
                        // The corner radius is scaled like the feather and capped at the smaller
                        // half-size, so rounding can never exceed the box. Corners of half a pixel
                        // or less give a plain box.
                        double cornerRadius = Math.Min(m.CornerRadius * Math.Max(scaleX, scaleY), Math.Min(radiusX, radiusY));
                        if (cornerRadius > 0.5)
                        {
                            // segX and segY measure how far a pixel lies beyond the straight part
                            // of each side, that is, beyond the half-size minus the corner radius.
                            string segX = $"{localX}{Dbl(radiusX - cornerRadius)}";
                            string segY = $"{localY}{Dbl(radiusY - cornerRadius)}";
                            if (feather <= 0.5)
                            {
                                maskExpr = $"{segX}{segY}{segX},{segY}{Dbl(cornerRadius)}{localX}{Dbl(radiusX)}{localY}{Dbl(radiusY)}";
                            }
                            else
                            {
                                maskExpr = $"{segX}{segY}{Dbl(cornerRadius)}{segX},{segY}{Dbl(feather / 2.0)}{Dbl(feather)}" +
                                           $"{Dbl(radiusX)}{localX}{Dbl(feather / 2.0)}{Dbl(feather)}" +
                                           $"{Dbl(radiusY)}{localY}{Dbl(feather / 2.0)}{Dbl(feather)}";
                            }
                        }
                        else if (feather <= 0.5)
                        {
                            maskExpr = $"{localX}{Dbl(radiusX)}{localY}{Dbl(radiusY)})";
                        }
                        else
                        {
                            maskExpr = $"{Dbl(radiusX)}{localX}{Dbl(feather / 2.0)}{Dbl(feather)}{Dbl(radiusY)}{localY}{Dbl(feather / 2.0)}{Dbl(feather)}";
                        }
                    }

                    // Inverted shapes are kept apart from normal ones so the two groups can be
                    // combined separately below.
                    if (m.IsInverted)
                    {
                        invertedMasks.Add(maskExpr);
                    }
                    else
                    {
                        drawMasks.Add(maskExpr);
                    }
                }

                string composite;
                // At least one list is non-empty, because masks.Count was positive. Normal and
                // inverted shapes are each folded pairwise and then joined. The last branch is
                // reached only when every shape is inverted.
                if (drawMasks.Count > 0 && invertedMasks.Count > 0)
                {
                    string drawExpr = PairTree(drawMasks);
                    string invertedExpr = PairTree(invertedMasks);
                    composite = $"{drawExpr}{invertedExpr}";
                }
                else if (drawMasks.Count > 0)
                {
                    composite = PairTree(drawMasks);
                }
                else
                {
                    string invertedExpr = PairTree(invertedMasks);
                    composite = invertedExpr + ")";
                }

                return composite + "'";
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                double pitch = effect.GetParamValue("", 0.0);
                double yaw = effect.GetParamValue("", 0.0);
                double roll = effect.GetParamValue("", 0.0);
                double distance = effect.GetParamValue("", 0.0);
                // The field of view defaults to 50, which gives a focal factor of 2.2 below.
                // Pitch, yaw, roll and distance default to 0.
                double fieldOfView = effect.GetParamValue("", 50.0);

                string pitchAnim = EffectAnimationCompiler.Compile(effect, "", pitch, v => "(" + v, "");
                string yawAnim = EffectAnimationCompiler.Compile(effect, "", yaw, v => "(" + v, "");
                string rollAnim = EffectAnimationCompiler.Compile(effect, "", roll, v => "(" + v, "");
                string distanceAnim = EffectAnimationCompiler.Compile(effect, "", distance, v => v, "");

                // The effect is neutral only when nothing is animated, every angle is within 0.01
                // of zero, and distance is within 0.1 of zero.
                if (!(pitchAnim != null || yawAnim != null || rollAnim != null || distanceAnim != null) &&
                    Math.Abs(pitch) < 0.01 && Math.Abs(yaw) < 0.01 && Math.Abs(roll) < 0.01 && Math.Abs(distance) < 0.1)
                {
                    return string.Empty;
                }

                // The aspect ratio comes from the target size, falling back to 16:9 when the
                // height is not positive.
                double aspect = targetH > 0 ? (double)targetW / targetH : 1.7777777777777777;
                // The focal factor is the field of view divided by 50, times 2.2, floored at 0.1.
                // So 50 gives 2.2, 25 gives 1.1, and 0 gives 0.1. Static zoom is 1 + distance /
                // 1000, so 500 gives 1.5.
                double focal = Math.Max(0.1, fieldOfView / 50.0 * 2.2);
                string pitchExpr = pitchAnim ?? Dbl(pitch * Math.PI / 180.0);
                string yawExpr = yawAnim ?? Dbl(yaw * Math.PI / 180.0);
                string zoomExpr = distanceAnim ?? Dbl(1.0 + distance / 1000.0);

                // A depth term for a normalised corner (u, v), built from the pitch and yaw
                // expressions and the aspect ratio. Both projections add it to the focal factor to
                // form their divisor text.
                string Depth(string u, string v) => $"({v}{pitchExpr}{u}{Dbl(aspect)}{yawExpr}{pitchExpr}";

                string ProjectX(double x, double y)
                {
                    string u = Dbl(x);
                    string v = Dbl(y);
                    string scale = $"{Dbl(focal)}+{Depth(u, v)})";
                    return $"{u}{yawExpr}{Dbl(focal)}{scale}{zoomExpr}";
                }

                string ProjectY(double x, double y)
                {
                    string u = Dbl(x);
                    string v = Dbl(y);
                    string scale = $"{Dbl(focal)}+{Depth(u, v)})";
                    return $"{v}{pitchExpr}{u}{Dbl(aspect)}{yawExpr}{pitchExpr}{Dbl(focal)}{scale}{zoomExpr}";
                }

                // The four corners of a unit square centred on zero are projected, in the order
                // (-0.5,-0.5), (0.5,-0.5), (-0.5,0.5), (0.5,0.5). The x/y pairs are emitted in
                // that order.
                string x0 = ProjectX(-0.5, -0.5);
                string y0 = ProjectY(-0.5, -0.5);
                string x1 = ProjectX(0.5, -0.5);
                string y1 = ProjectY(0.5, -0.5);
                string x2 = ProjectX(-0.5, 0.5);
                string y2 = ProjectY(-0.5, 0.5);
                string x3 = ProjectX(0.5, 0.5);
                string y3 = ProjectY(0.5, 0.5);
                string prefix = "";
                string corners = $"{x0}{y0}{x1}{y1}{x2}{y2}{x3}{y3}";

                // An animated roll is spliced three times after the corners. A static roll is
                // given in radians; for example, 45 degrees becomes 0.7853981633974483. With no
                // roll, only the corner list follows the prefix.
                if (rollAnim != null)
                {
                    return $"{prefix},{corners}{rollAnim}{rollAnim}{rollAnim}'";
                }
                if (Math.Abs(roll) > 0.01)
                {
                    double rollRad = roll * Math.PI / 180.0;
                    return $"{prefix},{corners}{Dbl(rollRad)}{Dbl(rollRad)}{Dbl(rollRad)})";
                }
                return prefix + "," + corners;
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                double amount = effect.GetParamValue("", 0.0);
                // An animated value is returned as its compiled text. A static amount is divided
                // by 120, so 60 gives 0.5, and values within 0.01 of zero yield nothing.
                string anim = EffectAnimationCompiler.Compile(effect, "", amount, v => "(" + v, "");
                if (anim != null) return anim;
                if (Math.Abs(amount) < 0.01) return string.Empty;
                double level = amount / 120.0;
                return Dbl(level);
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                double amount = effect.GetParamValue("", 0.0);
                string anim = EffectAnimationCompiler.Compile(effect, "", amount, v => v, "");
                if (anim != null) return anim;
                if (Math.Abs(amount) < 0.01) return string.Empty;
                // The level is 1 + amount / 150, floored at 0.01. So 75 gives 1.5, and -150 or
                // lower gives 0.01.
                double level = 1.0 + amount / 150.0;
                return Dbl(Math.Max(0.01, level));
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                double amount = effect.GetParamValue("", 0.0);
                // Animation is checked before the zero test, so an animated amount still emits
                // even when its static value is zero. A static value is returned unscaled.
                if (Math.Abs(amount) < 0.01 && !EffectAnimationCompiler.IsAnimated(effect, "")) return string.Empty;
                string anim = EffectAnimationCompiler.Compile(effect, "", amount, v => v, "");
                if (anim != null) return anim;
                return Dbl(amount);
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                double amount = effect.GetParamValue("", 0.0);
                string anim = EffectAnimationCompiler.Compile(effect, "", amount, v => $"{v}{v}{v}", "");
                if (anim != null) return anim;
                if (Math.Abs(amount) < 0.01) return string.Empty;
                // Positive amounts scale by amount / 100, so 50 gives 1.5. Negative amounts use
                // amount / 150, floored at 0.1, so -75 gives 0.5 and -200 gives 0.1.
                double factor = amount >= 0.0 ? 1.0 + amount / 100.0 : Math.Max(0.1, 1.0 + amount / 150.0);
                return Dbl(factor);
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                double amount = effect.GetParamValue("", 0.0);
                if (Math.Abs(amount) < 0.01) return string.Empty;
                // Positive amounts lower the low bound and negative amounts lower the high bound,
                // each by amount / 300, clamped to 0.5–1. For example, 60 gives low 0.8, and ±150
                // or more reaches 0.5.
                double low = amount >= 0.0 ? Math.Clamp(1.0 - amount / 300.0, 0.5, 1.0) : 1.0;
                double high = amount >= 0.0 ? 1.0 : Math.Clamp(1.0 + amount / 300.0, 0.5, 1.0);
                return $"{Dbl(low)}{Dbl(high)}'";
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                double amount = effect.GetParamValue("", 0.0);
                if (Math.Abs(amount) < 0.01) return string.Empty;
                // Only one side moves at a time, by |amount| / 300, capped at 0.4. For example, 60
                // gives 0.2, and 150 is capped at 0.4.
                double low = amount < 0.0 ? Math.Clamp(-amount / 300.0, 0.0, 0.4) : 0.0;
                double high = amount >= 0.0 ? Math.Clamp(amount / 300.0, 0.0, 0.4) : 0.0;
                return $"{Dbl(low)}{Dbl(high)}";
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                double amount = effect.GetParamValue("", 0.0);
                if (Math.Abs(amount) < 0.01) return string.Empty;
                // This is the same split as the /300 case but divided by 250. So 50 gives a low
                // bound of 0.8, and ±125 or more reaches 0.5.
                double low = amount >= 0.0 ? Math.Clamp(1.0 - amount / 250.0, 0.5, 1.0) : 1.0;
                double high = amount >= 0.0 ? 1.0 : Math.Clamp(1.0 + amount / 250.0, 0.5, 1.0);
                return $"{Dbl(low)}{Dbl(high)}'";
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                double amount = effect.GetParamValue("", 0.0);
                if (Math.Abs(amount) < 0.01) return string.Empty;
                // This is the same one-sided shift as above, divided by 250 and capped at 0.4. For
                // example, -50 gives a low value of 0.2.
                double low = amount < 0.0 ? Math.Clamp(-amount / 250.0, 0.0, 0.4) : 0.0;
                double high = amount >= 0.0 ? Math.Clamp(amount / 250.0, 0.0, 0.4) : 0.0;
                return $"{Dbl(low)}{Dbl(high)}";
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                double amount = effect.GetParamValue("", 0.0);
                string anim = EffectAnimationCompiler.Compile(effect, "", amount, v => v, "");
                if (anim != null) return anim;
                if (Math.Abs(amount) < 0.01) return string.Empty;
                // The level is 1 + amount / 100, floored at zero. So -50 gives 0.5, and -100 or
                // lower gives 0.
                double level = Math.Max(0.0, 1.0 + amount / 100.0);
                return Dbl(level);
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                double amount = effect.GetParamValue("", 0.0);
                bool animated = EffectAnimationCompiler.IsAnimated(effect, "");
                if (!animated && Math.Abs(amount) < 0.01) return string.Empty;
                // Compilation is attempted only when the parameter is animated. If it still
                // returns null, the static level is used. That level is amount / 100 clamped to
                // ±1, so 250 gives 1.
                if (animated)
                {
                    string anim = EffectAnimationCompiler.Compile(effect, "", amount, v => v, "");
                    if (anim != null) return anim;
                }
                double level = Math.Clamp(amount / 100.0, -1.0, 1.0);
                return Dbl(level);
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                double amount = effect.GetParamValue("", 0.0);
                if (!EffectAnimationCompiler.IsAnimated(effect, "") && Math.Abs(amount) < 0.01) return string.Empty;
                // Animated or not, the expression is followed by a closing quote, so the caller's
                // filter text must open the quote.
                string expr = EffectAnimationCompiler.Compile(effect, "", amount, v => v ?? "", "") ?? Dbl(amount);
                return expr + "'";
            }

            // Color temperature
            if (string.Equals(name, DynamicEffectEngine.FxColorTemperature, StringComparison.OrdinalIgnoreCase))
            {
                double amount = effect.GetParamValue(DynamicEffectEngine.FxColorTemperature, 0.0);
                if (Math.Abs(amount) < 0.01) return string.Empty;
                // The amount moves the temperature from 6500 K at 35 K per unit, clamped to
                // 1000–40000 K. For example, 20 gives 7200, and -200 gives 1000. The parameter key
                // is the same as the effect name.
                double temperature = Math.Clamp(6500.0 + amount * 35.0, 1000.0, 40000.0);
                return "colortemperature=temperature=" + Dbl(temperature);
            }

            // Tint
            if (string.Equals(name, DynamicEffectEngine.FxTint, StringComparison.OrdinalIgnoreCase))
            {
                double amount = effect.GetParamValue(DynamicEffectEngine.FxTint, 0.0);
                if (Math.Abs(amount) < 0.01) return string.Empty;
                // Green is amount / 200, clamped to ±0.5. Red and blue both move opposite by 0.35
                // of that, so 40 gives green 0.2 and red and blue -0.07.
                double green = Math.Clamp(amount / 200.0, -0.5, 0.5);
                double red = -green * 0.35;
                double blue = -green * 0.35;
                return $"{Dbl(red)}{Dbl(green)}{Dbl(blue)}";
            }

            // Color balance
            if (string.Equals(name, DynamicEffectEngine.FxColorBalance, StringComparison.OrdinalIgnoreCase))
            {
                double red = effect.GetParamValue(DynamicEffectEngine.PCbRed, 0.0);
                double green = effect.GetParamValue(DynamicEffectEngine.PCbGreen, 0.0);
                double blue = effect.GetParamValue(DynamicEffectEngine.PCbBlue, 0.0);
                // If any channel is animated, all three go through the compiler. Those left static
                // fall back to an unclamped percent / 100, while the fully static path clamps each
                // channel to ±1 (150 gives 1).
                bool animated = EffectAnimationCompiler.IsAnimated(effect, DynamicEffectEngine.PCbRed) ||
                                EffectAnimationCompiler.IsAnimated(effect, DynamicEffectEngine.PCbGreen) ||
                                EffectAnimationCompiler.IsAnimated(effect, DynamicEffectEngine.PCbBlue);
                if (!animated && Math.Abs(red) < 0.01 && Math.Abs(green) < 0.01 && Math.Abs(blue) < 0.01) return string.Empty;

                if (animated)
                {
                    string redExpr = EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PCbRed, red, v => v, "") ?? Dbl(red / 100.0);
                    string greenExpr = EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PCbGreen, green, v => v, "") ?? Dbl(green / 100.0);
                    string blueExpr = EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PCbBlue, blue, v => v, "") ?? Dbl(blue / 100.0);
                    return $"{redExpr}{greenExpr}{blueExpr}";
                }

                double redLevel = Math.Clamp(red / 100.0, -1.0, 1.0);
                double greenLevel = Math.Clamp(green / 100.0, -1.0, 1.0);
                double blueLevel = Math.Clamp(blue / 100.0, -1.0, 1.0);
                return $"{Dbl(redLevel)}{Dbl(greenLevel)}{Dbl(blueLevel)}";
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                // Black is clamped to 0–0.9, and white is kept at least 0.05 above it. The white
                // clamp's minimum is therefore at most 0.95, never above its maximum of 1. For
                // example, black 95 and white 50 give 0.9 and 0.95.
                double black = Math.Clamp(effect.GetParamValue("", 0.0) / 100.0, 0.0, 0.9);
                double white = Math.Clamp(effect.GetParamValue("", 100.0) / 100.0, black + 0.05, 1.0);
                // The compiler receives the clamped levels converted back to percentages, not the
                // raw stored values.
                string blackAnim = EffectAnimationCompiler.Compile(effect, "", black * 100.0, v => v, "");
                string whiteAnim = EffectAnimationCompiler.Compile(effect, "", white * 100.0, v => v, "");
                if (blackAnim != null || whiteAnim != null)
                {
                    string blackExpr = blackAnim ?? Dbl(black);
                    string whiteExpr = whiteAnim ?? Dbl(white);
                    string range = $"{whiteExpr}{blackExpr}";
                    return $"{blackExpr}{range}";
                }
                return $"{Dbl(black)}{Dbl(black)}{Dbl(black)}{Dbl(white)}{Dbl(white)}{Dbl(white)}";
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                // Shadows, midtones and highlights default to 25, 50 and 75 percent (0.25, 0.5 and
                // 0.75). This branch always returns text, even at the defaults.
                double shadows = Math.Clamp(effect.GetParamValue("", 25.0) / 100.0, 0.0, 1.0);
                double midtones = Math.Clamp(effect.GetParamValue("", 50.0) / 100.0, 0.0, 1.0);
                double highlights = Math.Clamp(effect.GetParamValue("", 75.0) / 100.0, 0.0, 1.0);
                return $"{Dbl(shadows)}{Dbl(midtones)}{Dbl(highlights)}";
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                // The result is the unused share, 1 - strength. For example, intensity 30 gives
                // 0.7, and full intensity gives "0" rather than an empty string.
                double strength = Math.Clamp(effect.GetParamValue(DynamicEffectEngine.PIntensity, 100.0) / 100.0, 0.0, 1.0);
                double remaining = Math.Max(0.0, 1.0 - strength);
                string anim = EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PIntensity, strength * 100.0, v => v, "");
                if (anim != null) return anim;
                return Dbl(remaining);
            }

            // Sepia
            if (string.Equals(name, DynamicEffectEngine.FxSepia, StringComparison.OrdinalIgnoreCase))
            {
                double strength = Math.Clamp(effect.GetParamValue(DynamicEffectEngine.PIntensity, 100.0) / 100.0, 0.0, 1.0);

                // An animated intensity is checked before the strength test, so an animated sepia
                // emits even when its static strength is near zero.
                string anim = EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PIntensity, strength * 100.0, v => v, "");
                if (anim != null)
                {
                    string s = "(" + anim + ")";
                    string rr = $"{s}{s})";
                    string rg = s + ")";
                    string rb = s + ")";
                    string gr = s + ")";
                    string gg = $"{s}{s})";
                    string gb = s + ")";
                    string br = s + ")";
                    string bg = s + ")";
                    string bb = $"{s}{s})";
                    return $"{rr}{rg}{rb}{gr}{gg}{gb}{br}{bg}{bb}";
                }

                if (strength < 0.01) return string.Empty;

                // Each row blends the identity with the common sepia coefficients by strength. At
                // strength 1 the red row is 0.393, 0.769, 0.189; at 0.5 its diagonal term is
                // 0.6965.
                double rr0 = 1.0 - strength + 0.393 * strength;
                double rg0 = 0.769 * strength;
                double rb0 = 0.189 * strength;

                double gr0 = 0.349 * strength;
                double gg0 = 1.0 - strength + 0.686 * strength;
                double gb0 = 0.168 * strength;

                double br0 = 0.272 * strength;
                double bg0 = 0.534 * strength;
                double bb0 = 1.0 - strength + 0.131 * strength;

                // The lutrgb result is clipped to 0–1 in each channel expression.
                return $"lutrgb=" +
                       $"r='clip({Dbl(rr0)}*val+{Dbl(rg0)}*st(0,floor(val*255+0.5))+{Dbl(rb0)}*st(1,floor(val*255+0.5)), 0, 1)':" +
                       $"g='clip({Dbl(gr0)}*val+{Dbl(gg0)}*st(0,floor(val*255+0.5))+{Dbl(gb0)}*st(1,floor(val*255+0.5)), 0, 1)':" +
                       $"b='clip({Dbl(br0)}*val+{Dbl(bg0)}*st(0,floor(val*255+0.5))+{Dbl(bb0)}*st(1,floor(val*255+0.5)), 0, 1)'";
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                double hue = Math.Clamp(effect.GetParamValue("", 180.0), 0.0, 360.0);
                double amount = Math.Clamp(effect.GetParamValue("", 50.0) / 100.0, 0.0, 1.0);
                double strength = Math.Clamp(effect.GetParamValue(DynamicEffectEngine.PIntensity, 100.0) / 100.0, 0.0, 1.0);
                // A near-zero static intensity yields nothing, unless intensity is animated. Hue
                // and amount animation alone do not bypass this test.
                if (strength < 0.01 && !EffectAnimationCompiler.IsAnimated(effect, DynamicEffectEngine.PIntensity)) return string.Empty;

                string hueAnim = EffectAnimationCompiler.Compile(effect, "", hue, v => "(" + v, "");
                string amountAnim = EffectAnimationCompiler.Compile(effect, "", amount * 100.0, v => v, "");
                string strengthAnim = EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PIntensity, strength * 100.0, v => v, "");

                if (hueAnim != null || amountAnim != null || strengthAnim != null)
                {
                    string hueExpr = hueAnim ?? Dbl(hue * Math.PI / 180.0);
                    string amountExpr = amountAnim ?? Dbl(amount);
                    string strengthExpr = strengthAnim ?? Dbl(strength * 0.7);
                    string redExpr = $"{amountExpr}{hueExpr}";
                    string greenExpr = $"{amountExpr}{hueExpr}";
                    string blueExpr = $"{amountExpr}{hueExpr}";
                    return $"{strengthExpr}{redExpr}{strengthExpr}{strengthExpr}{greenExpr}{strengthExpr}{strengthExpr}{blueExpr}{strengthExpr}";
                }

                double radius = 127.0 * amount;
                // The tint colour comes from three cosines 120 degrees apart around mid-grey with
                // radius 127 × amount. For example, hue 0 at amount 1 gives red 255 and green and
                // blue 64.5, each clamped to 0–255.
                double red = Math.Clamp(128.0 + radius * Math.Cos(hue * Math.PI / 180.0), 0.0, 255.0);
                double green = Math.Clamp(128.0 + radius * Math.Cos((hue - 120.0) * Math.PI / 180.0), 0.0, 255.0);
                double blue = Math.Clamp(128.0 + radius * Math.Cos((hue + 120.0) * Math.PI / 180.0), 0.0, 255.0);
                // The mix is 0.7 × strength. Each channel keeps 1 - mix of itself plus colour ×
                // mix, so strength 1 gives 0.3 and a red offset of 178.5.
                double mix = Math.Clamp(strength * 0.7, 0.0, 0.8);
                return $"{Dbl(1.0 - mix)}+{Dbl(red * mix)}{Dbl(1.0 - mix)}+{Dbl(green * mix)}{Dbl(1.0 - mix)}+{Dbl(blue * mix)}";
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                double strength = Math.Clamp(effect.GetParamValue(DynamicEffectEngine.PIntensity, 100.0) / 100.0, 0.0, 1.0);
                if (strength < 0.01 && !EffectAnimationCompiler.IsAnimated(effect, DynamicEffectEngine.PIntensity)) return string.Empty;

                string anim = EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PIntensity, strength * 100.0, v => v, "");
                if (anim != null)
                {
                    string s = anim;
                    string mixed = s + ")";
                    return $"{mixed}{s}{mixed}{s}{mixed}{s}";
                }

                // A static strength of 0.98 or more returns blank text. The animated case above is
                // not subject to this test.
                if (strength >= 0.98) return "";

                // The scale is 1 - 2 × strength and the offset is 255 × strength. So 0.25 gives
                // 0.5 and 63.75, and 0.5 gives 0 and 127.5.
                double scale = 1.0 - 2.0 * strength;
                double offset = strength * 255.0;
                string scaleExpr = Dbl(scale);
                string offsetExpr = Dbl(offset);
                return $"{scaleExpr}+{offsetExpr}{scaleExpr}+{offsetExpr}{scaleExpr}+{offsetExpr}'";
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                // The radius is clamped to 1–100. When animated, the expression is used twice and
                // the target size is appended. Otherwise the sigma is radius / 3, floored at 0.5,
                // so 15 gives 5 and 1 gives 0.5.
                double radius = Math.Clamp(effect.GetParamValue("", 15.0), 1.0, 100.0);
                if (EffectAnimationCompiler.IsAnimated(effect, ""))
                {
                    string expr = EffectAnimationCompiler.Compile(effect, "", radius, v => v, "") ?? Dbl(radius);
                    return $"{expr}{expr}{targetW}:{targetH}";
                }
                double sigma = Math.Max(0.5, radius / 3.0);
                return Dbl(sigma);
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                double amount = Math.Clamp(effect.GetParamValue(DynamicEffectEngine.PIntensity, 50.0), 0.0, 100.0);
                double size = Math.Clamp(effect.GetParamValue("", 3.0), 1.0, 6.0);
                if (amount < 0.01) return string.Empty;
                // The kernel is round(size) × 2 + 1, clamped to 3–13. Math.Round rounds halves to
                // even, so size 2.5 gives 5 and size 3 gives 7. The strength is amount / 100 ×
                // 1.5, so 50 gives 0.75.
                int kernel = Math.Clamp((int)Math.Round(size) * 2 + 1, 3, 13);
                if (kernel % 2 == 0) kernel++;
                double strength = Math.Clamp(amount / 100.0 * 1.5, 0.0, 1.5);
                return $"{kernel}{kernel}{Dbl(strength)}";
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                // These names are reported through the logger and produce no filter text.
                AppLogger.LogWarning("", "", null);
                return string.Empty;
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                double strength = Math.Clamp(effect.GetParamValue(DynamicEffectEngine.PIntensity, 60.0) / 100.0, 0.0, 1.0);
                double spread = Math.Clamp(effect.GetParamValue("", 50.0) / 100.0, 0.1, 1.0);
                double softness = Math.Clamp(effect.GetParamValue("", 50.0) / 100.0, 0.1, 1.0);
                // The falloff is 1 - softness / 2, which lies in 0.5–0.95. With the defaults
                // (strength 0.6, spread 0.5, softness 0.5) the angle is 0.58 × 0.7854 × 0.75,
                // about 0.3416, floored at 0.1.
                double falloff = 1.0 - softness * 0.5;
                // The compiler's selector embeds the static spread and falloff, so only intensity
                // can be animated in this branch.
                string anim = EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PIntensity, strength * 100.0,
                    v => $"{v}{Dbl(spread)}{Dbl(falloff)})", "");
                if (anim != null) return anim;
                if (strength < 0.01) return string.Empty;
                double angle = Math.Max(0.1, (1.0 - strength * 0.7) * (spread * Math.PI / 2.0) * falloff);
                return Dbl(angle);
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                double amount = Math.Clamp(effect.GetParamValue(DynamicEffectEngine.PIntensity, 25.0), 0.0, 100.0);
                double scale = Math.Clamp(effect.GetParamValue("", 1.0), 1.0, 10.0);
                if (amount < 0.01) return string.Empty;
                // The radius is amount × 0.45 × scale / 2, clamped to 1–60. So the defaults of 25
                // and 1 give 5.625.
                double radius = Math.Clamp(amount * 0.45 * (scale / 2.0), 1.0, 60.0);
                // The option counts as on when either a parameter's display text matches or
                // another parameter is at least 0.5. Off returns the radius once; on returns it
                // three times.
                bool enabled = string.Equals(effect.Parameters.FirstOrDefault(p => p.Name == "")?.DisplayValue, "", StringComparison.OrdinalIgnoreCase) ||
                               effect.GetParamValue("", 0.0) >= 0.5;
                if (!enabled)
                {
                    return Dbl(radius);
                }
                return $"{Dbl(radius)}{Dbl(radius)}{Dbl(radius)}";
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                // The level count is clamped to 2–128 and then truncated, so 16.9 gives 16. The
                // compiler receives that integer.
                int levels = (int)Math.Clamp(effect.GetParamValue("", 16.0), 2.0, 128.0);
                string anim = EffectAnimationCompiler.Compile(effect, "", levels, v => v, "");
                if (anim != null)
                {
                    string s = "(" + anim + ")";
                    string low = $"{s}{s}";
                    string high = $"{s}{s}";
                    return $"{low},{high}{low},{high}{low},{high}{low},{high}'";
                }
                return $"{levels}";
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                double shift = Math.Clamp(effect.GetParamValue("", 0.0), -100.0, 100.0);
                double gain = Math.Clamp(effect.GetParamValue(DynamicEffectEngine.PBrightness, 100.0) / 100.0, 0.2, 2.5);
                bool animated = EffectAnimationCompiler.IsAnimated(effect, "") || EffectAnimationCompiler.IsAnimated(effect, DynamicEffectEngine.PBrightness);
                // The effect is neutral only when nothing is animated, the shift is within 0.01 of
                // zero, and the gain is within 0.01 of 1. The gain is brightness / 100 clamped to
                // 0.2–2.5, so 300 gives 2.5.
                if (!animated && Math.Abs(shift) < 0.01 && Math.Abs(gain - 1.0) < 0.01) return string.Empty;

                // The compiler is skipped when neither parameter is animated, leaving both
                // expressions static. The static shift is passed as a fraction, so 50 gives 0.5.
                string shiftAnim = animated ? EffectAnimationCompiler.Compile(effect, "", shift, v => v, "") : null;
                string gainAnim = animated ? EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PBrightness, gain * 100.0, v => v, "") : null;
                string shiftExpr = shiftAnim ?? Dbl(shift / 100.0);
                string gainExpr = gainAnim != null ? "(" + gainAnim + ")" : Dbl(gain);
                string baseExpr = "";
                string curve = $"{shiftExpr}{baseExpr}{gainExpr}";
                string lowExpr = curve + ")";
                string highExpr = curve + ")";
                string lowClamp = lowExpr;
                string highClamp = highExpr;
                return $"{lowClamp},{highClamp}{lowClamp},{highClamp}{lowClamp},{highClamp}{lowExpr}{highExpr}{lowClamp},{highClamp}";
            }

            // Fast blur
            if (string.Equals(name, DynamicEffectEngine.FxFastBlur, StringComparison.OrdinalIgnoreCase))
            {
                double radius = Math.Clamp(effect.GetParamValue("", 10.0), 1.0, 50.0);
                // The pass count is read from the blend-mode key, clamped to 1–5, and truncated.
                int passes = (int)Math.Clamp(effect.GetParamValue(DynamicEffectEngine.PBlendMode, 2.0), 1.0, 5.0);

                if (EffectAnimationCompiler.IsAnimated(effect, ""))
                {
                    string expr = EffectAnimationCompiler.Compile(effect, "", radius, v => v, "") ?? Dbl(radius);
                    return $"{expr}{expr}{targetW}:{targetH}";
                }

                // The blur is split across passes, with radius / passes floored at 0.5. So 10 over
                // 2 passes gives 5, and 1 over 5 passes gives 0.5. Each pass count is written as
                // the boxblur power, which is how many times FFmpeg applies the box.
                double boxRadius = Math.Max(0.5, radius / Math.Max(1, passes));

                return $"boxblur=luma_radius='{Dbl(boxRadius)}':luma_power={passes}:chroma_radius='{Dbl(boxRadius)}':chroma_power={passes}";
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                // A leading '#' is stripped, and only the length is checked. Anything other than
                // six characters is replaced, while the characters themselves are passed through
                // unchecked.
                string keyHex = effect.KeyColorHex?.TrimStart('#') ?? "";
                if (keyHex.Length != 6) keyHex = "";
                // Similarity is clamped to 0.01–1 and blend to 0–0.5. So the defaults of 25 and 10
                // give 0.25 and 0.1.
                double similarity = Math.Clamp(effect.GetParamValue("", 25.0) / 100.0, 0.01, 1.0);
                double blend = Math.Clamp(effect.GetParamValue("", 10.0) / 100.0, 0.0, 0.5);
                return $"{keyHex}{Dbl(similarity)}{Dbl(blend)}";
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                double hue = Math.Clamp(effect.GetParamValue("", 0.0), -180.0, 180.0);
                // The hue is clamped to ±180. A static value within 0.1 of zero yields nothing
                // unless the hue is animated.
                if (!EffectAnimationCompiler.IsAnimated(effect, "") && Math.Abs(hue) < 0.1) return string.Empty;
                string expr = EffectAnimationCompiler.Compile(effect, "", hue, v => v ?? "", "") ?? Dbl(hue);
                return expr + "'";
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                // Gradient stops are loaded before parameters are read, and loaded again below if
                // fewer than two exist.
                effect.InitOrLoadGradientStops();
                // Here intensity is read as a 0–1 fraction with a default of 1. When only the
                // other strength key exists, that key is read as a percentage and divided by 100
                // instead.
                double strength = Math.Clamp(effect.GetParamValue(DynamicEffectEngine.PIntensity, 1.0), 0.0, 1.0);
                if (effect.HasParam("") && !effect.HasParam(DynamicEffectEngine.PIntensity))
                {
                    strength = Math.Clamp(effect.GetParamValue("", 100.0) / 100.0, 0.0, 1.0);
                }
                if (strength < 0.001) return string.Empty;

                // Without the mode key, the mode is derived from another parameter: values of 12
                // or more give 1, anything lower gives 0.
                double mode = effect.GetParamValue("", 0.0);
                if (effect.HasParam("") && !effect.HasParam(""))
                {
                    mode = effect.GetParamValue("", 0.0) >= 12.0 ? 1.0 : 0.0;
                }

                if (effect.GradientStops.Count < 2)
                {
                    effect.InitOrLoadGradientStops();
                }

                // Stops are sorted by position and at most the first eight are used. Fewer than
                // two yields nothing.
                var stops = effect.GradientStops.OrderBy(s => s.Position).ToList();
                int stopCount = Math.Min(stops.Count, 8);
                if (stopCount < 2) return string.Empty;

                string lumExpr = "";

                // Builds one channel's mapping from the byte that the selector picks from each
                // stop. Each segment's span is floored at 0.0001, so two stops at the same
                // position never give a zero span.
                string BuildChannel(Func<GradientMapStop, byte> channel)
                {
                    if (stopCount == 2)
                    {
                        double p1 = stops[0].Position;
                        double p2 = stops[1].Position;
                        double span = Math.Max(0.0001, p2 - p1);
                        int c1 = channel(stops[0]);
                        int c2 = channel(stops[1]);
                        string t = $"{lumExpr}{Dbl(p1)}{Dbl(span)}";
                        return $"{c1}{c2}{c1}{t}";
                    }

                    // With three or more stops, the chain is built backwards from the last stop's
                    // colour. Each earlier segment wraps the result so far with its end position.
                    // For example, stops at 0, 0.5 and 1 wrap the [0.5,1] segment first and then
                    // [0,0.5].
                    string result = channel(stops[stopCount - 1]).ToString();
                    for (int n = stopCount - 2; n >= 0; n--)
                    {
                        double start = stops[n].Position;
                        double end = stops[n + 1].Position;
                        double span = Math.Max(0.0001, end - start);
                        int c1 = channel(stops[n]);
                        int c2 = channel(stops[n + 1]);
                        string t = $"{lumExpr}{Dbl(start)}{Dbl(span)}";
                        string segment = $"{c1}{c2}{c1}{t}";
                        result = $"{lumExpr},{Dbl(end)}{segment},{result})";
                    }
                    return result;
                }

                string redMap = BuildChannel(s => s.R);
                string greenMap = BuildChannel(s => s.G);
                string blueMap = BuildChannel(s => s.B);

                string redExpr, greenExpr, blueExpr;
                // A mode of 0.5 or more places the strength after the mapped channel. Lower modes
                // also place it before.
                if (mode >= 0.5)
                {
                    redExpr = $"{redMap}{Dbl(strength)}";
                    greenExpr = $"{greenMap}{Dbl(strength)}";
                    blueExpr = $"{blueMap}{Dbl(strength)}";
                }
                else
                {
                    redExpr = $"{Dbl(strength)}{redMap}{Dbl(strength)}";
                    greenExpr = $"{Dbl(strength)}{greenMap}{Dbl(strength)}";
                    blueExpr = $"{Dbl(strength)}{blueMap}{Dbl(strength)}";
                }
                return $"{redExpr}{greenExpr}{blueExpr}";
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                double amount = Math.Clamp(effect.GetParamValue("", 50.0) / 100.0, 0.0, 1.0);
                // Softness is kept positive, at least 0.001. absCos and absSin are floored at
                // 0.0001, so at 90 degrees the near-zero cosine becomes 0.0001.
                double softness = Math.Max(0.001, Math.Clamp(effect.GetParamValue("", 20.0) / 100.0, 0.0, 1.0));
                double angle = effect.GetParamValue("", 0.0);
                bool inverted = effect.GetParamValue("", 0.0) >= 0.5;
                double angleRad = angle * Math.PI / 180.0;
                double cos = Math.Cos(angleRad);
                double sin = Math.Sin(angleRad);
                double absCos = Math.Max(0.0001, Math.Abs(cos));
                double absSin = Math.Max(0.0001, Math.Abs(sin));
                string amountAnim = EffectAnimationCompiler.Compile(effect, "", amount * 100.0, v => v, "");
                string coord = $"{Dbl(cos)}{Dbl(sin)}{Dbl(absCos)}{Dbl(absSin)}";
                string amountExpr = amountAnim ?? Dbl(amount);
                // Inversion only swaps the order of the amount and coordinate pieces around the
                // softness.
                string ramp = !inverted
                    ? $"{amountExpr}{coord}{Dbl(softness)}"
                    : $"{coord}{amountExpr}{Dbl(softness)}";
                return ramp;
            }

            // VHS
            if (string.Equals(name, DynamicEffectEngine.FxVhsRetro, StringComparison.OrdinalIgnoreCase))
            {
                // Noise and scanlines each fall back to a second key when their main key is
                // missing. Noise is clamped to 0–100, scanlines are floored at 1, and bleed is
                // floored at 0.
                double noise = Math.Clamp(effect.GetParamValue(DynamicEffectEngine.PVhsNoise, effect.GetParamValue("", 15.0)), 0.0, 100.0);
                double scanlines = Math.Max(1.0, effect.GetParamValue(DynamicEffectEngine.PVhsScanlines, effect.GetParamValue("", 40.0)));
                double bleed = Math.Max(0.0, effect.GetParamValue(DynamicEffectEngine.PBoxMaxRadius, 2.0));
                string mode = effect.GetParam("")?.SelectedOption ?? effect.GetParam("")?.DisplayValue ?? "";
                bool vertical = string.Equals(mode, "", StringComparison.OrdinalIgnoreCase);
                double tilt = effect.GetParamValue("", 0.0) * Math.PI / 180.0;
                // The noise test comes before any compilation, so an animated noise whose static
                // value is below 0.1 still yields nothing.
                if (noise < 0.1) return string.Empty;

                string noiseAnim = EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PVhsNoise, noise, v => v, "")
                                   ?? EffectAnimationCompiler.Compile(effect, "", noise, v => v, "");
                string scanlinesAnim = EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PVhsScanlines, scanlines, v => v + ")", "")
                                       ?? EffectAnimationCompiler.Compile(effect, "", scanlines, v => v + ")", "");
                string bleedAnim = EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PBoxMaxRadius, bleed, v => v + ")", "");

                string noiseExpr = noiseAnim ?? Dbl(noise);
                string scanlinesExpr = scanlinesAnim ?? Dbl(scanlines);
                string bleedExpr = bleedAnim ?? Dbl(bleed);
                string tiltExpr = Dbl(tilt);
                string lineTerm = scanlinesExpr;
                string noiseTerm = noiseExpr;

                if (vertical)
                {
                    string offset = $"{noiseTerm}{lineTerm}{bleedExpr}{tiltExpr})";
                    return $"{offset}{offset}{offset}{offset}";
                }

                string shift = $"{noiseTerm}{lineTerm}{bleedExpr}{tiltExpr})";
                return $"{shift}{shift}{shift}{shift}";
            }

            // Gaussian blur
            if (string.Equals(name, DynamicEffectEngine.FxBlurGaussian, StringComparison.OrdinalIgnoreCase))
            {
                // Strength is read from the box-height key, falling back to the blur-strength key
                // and then 50, so the default gives 0.5. Stretch falls back from its own key to
                // the box-radius key and then 6, clamped to 1–20.
                double strength = Math.Clamp(effect.GetParamValue(DynamicEffectEngine.PBoxHeight, effect.GetParamValue(DynamicEffectEngine.PBlurStrength, 50.0)) / 100.0, 0.0, 1.0);
                double size = Math.Clamp(effect.GetParamValue(DynamicEffectEngine.PBlurSize, 12.0), 0.0, 60.0);
                double stretch = Math.Clamp(effect.GetParamValue(DynamicEffectEngine.PStretch, effect.GetParamValue(DynamicEffectEngine.PBoxMaxRadius, 6.0)), 1.0, 20.0);
                double glow = Math.Clamp(effect.GetParamValue("", 30.0) / 100.0, 0.0, 1.0);
                // The effect is dropped only when both strength and size are near zero, so a size
                // alone keeps it.
                if (strength < 0.01 && size < 0.1) return string.Empty;

                string strengthAnim = EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PBoxHeight, strength * 100.0, v => v, "")
                                      ?? EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PBlurStrength, strength * 100.0, v => v, "");
                string sizeAnim = EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PBlurSize, size, v => v, "");
                string stretchAnim = EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PStretch, stretch, v => v, "")
                                     ?? EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PBoxMaxRadius, stretch, v => v, "");
                string glowAnim = EffectAnimationCompiler.Compile(effect, "", glow * 100.0, v => v, "");

                string strengthExpr = strengthAnim ?? Dbl(strength);
                string sizeExpr = sizeAnim ?? Dbl(size);
                // A static glow is scaled by 25, so the default of 30 percent gives 7.5.
                string glowExpr = glowAnim ?? Dbl(glow * 25.0);
                string sizeMix = $"{sizeExpr}{strengthExpr}";
                string glowMix = $"{glowExpr}{strengthExpr}";
                string stretchExpr = stretchAnim ?? Dbl(stretch);
                string horizontal = stretchExpr;
                string vertical = stretchExpr;
                string sum = $"({sizeMix}{horizontal}+{glowMix}{vertical})";
                string other = $"{sizeMix}{horizontal}{glowMix}{vertical})";
                return $"{sum}{other}{sum}";
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                // The amount falls back to intensity and then 30, clamped to 1–100.
                double amount = Math.Clamp(effect.GetParamValue("", effect.GetParamValue(DynamicEffectEngine.PIntensity, 30.0)), 1.0, 100.0);
                string curve = effect.GetParam("")?.SelectedOption ?? effect.GetParam("")?.DisplayValue ?? "";
                double fraction = Math.Clamp(effect.GetParamValue("", 100.0) / 100.0, 0.01, 1.0);
                // The duration is clip duration × fraction, floored at 0.1 seconds. For example, a
                // 5-second clip at 50 percent gives 2.5, and the fraction itself is clamped to
                // 0.01–1.
                double duration = Math.Max(0.1, clipDuration * fraction);
                string progress = Dbl(duration);

                string curveKey = curve.ToLowerInvariant();
                string eased;
                if (curveKey == "")
                {
                    eased = progress;
                }
                else if (curveKey == "")
                {
                    eased = progress;
                }
                else if (curveKey == "")
                {
                    eased = progress;
                }
                else
                {
                    eased = progress;
                }

                // The amount is taken from the first key's animation, then intensity's animation,
                // then the static value.
                string amountExpr = EffectAnimationCompiler.Compile(effect, "", amount, v => v, "")
                                    ?? EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PIntensity, amount, v => v, "")
                                    ?? Dbl(amount);
                string scaled = !string.Equals(name, "", StringComparison.OrdinalIgnoreCase)
                    ? $"({amountExpr}{eased})"
                    : $"({amountExpr}{eased}";
                return $"{scaled}{scaled}{targetW}:{targetH}";
            }

            // Glitch
            if (string.Equals(name, DynamicEffectEngine.FxGlitch, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                // Intensity defaults to 85 percent. At or below 0.001 the effect yields nothing.
                double intensity = Math.Clamp(effect.GetParamValue("", 85.0) / 100.0, 0.0, 1.0);
                if (intensity <= 0.001) return string.Empty;

                // The colour is read as hex without '#', and anything other than six characters
                // falls back to the default red. Each pair is parsed as hex with int.Parse, which
                // throws FormatException for non-hex characters; for example, "FF8000" gives 255,
                // 128 and 0.
                string colorHex = effect.GetParamColorHex(DynamicEffectEngine.PGlitchColor, DynamicEffectEngine.DefRed).TrimStart('#');
                if (colorHex.Length != 6) colorHex = DynamicEffectEngine.DefRed;
                double red = int.Parse(colorHex.Substring(0, 2), NumberStyles.HexNumber, Inv);
                double green = int.Parse(colorHex.Substring(2, 2), NumberStyles.HexNumber, Inv);
                double blue = int.Parse(colorHex.Substring(4, 2), NumberStyles.HexNumber, Inv);

                // The period is 1 / frequency, with the frequency clamped to 0.1–60 Hz. So the
                // default of 8 gives 0.125 s.
                double period = 1.0 / Math.Clamp(effect.GetParamValue(DynamicEffectEngine.PFrequency, 8.0), 0.1, 60.0);
                // The burst length in milliseconds is clamped to 0.001 s up to the period. Split
                // and offset are clamped to the burst. Every minimum stays at or below its
                // maximum, so these clamps never throw; for example, a 200 ms burst at 8 Hz
                // becomes 0.125.
                double burst = Math.Clamp(effect.GetParamValue(DynamicEffectEngine.PGlitchDuration, 60.0) / 1000.0, 0.001, period);
                double split = Math.Clamp(effect.GetParamValue(DynamicEffectEngine.PDuration, 20.0) / 1000.0, 0.0, burst);
                double offset = Math.Clamp(effect.GetParamValue(DynamicEffectEngine.POffset, 40.0) / 1000.0, 0.0, burst);

                string intensityAnim = EffectAnimationCompiler.Compile(effect, "", intensity * 100.0, v => v, "");
                // The compiler receives the clamped frequency (1 / period), and a closing
                // parenthesis is appended to an animated result.
                string frequencyAnim = EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PFrequency, 1.0 / period, v => v + ")", "");
                string burstAnim = EffectAnimationCompiler.Compile(effect, DynamicEffectEngine.PGlitchDuration, burst * 1000.0, v => v, "");

                string intensityExpr = intensityAnim ?? Dbl(intensity);
                string periodExpr = frequencyAnim != null ? frequencyAnim : Dbl(period);
                string burstExpr = burstAnim ?? Dbl(burst);

                string phase = periodExpr + ")";
                string active = $"{phase},{burstExpr})";

                var terms = new List<string> { active };
                // The active-window term is always present. Split and offset terms are added only
                // when they exceed 0.0001 s.
                if (split > 0.0001)
                {
                    terms.Add($"{phase}{Dbl(split)}");
                }
                if (offset > 0.0001)
                {
                    terms.Add($"{burstExpr}{phase}{Dbl(offset)}");
                }

                string weight = intensityExpr + string.Join("", terms);
                string gate = weight + ")";
                return $"{gate}{weight}{Dbl(red)}{gate}{weight}{Dbl(green)}{gate}{weight}{Dbl(blue)}";
            }

            if (string.Equals(name, "", StringComparison.OrdinalIgnoreCase))
            {
                bool IsParamAnimated(string key) => EffectAnimationCompiler.IsAnimated(effect, key);

                // Wraps a parameter as a compiled expression. When the compiler returns null, the
                // static value is wrapped in parentheses instead. Every call below passes an empty
                // suffix.
                string ParamExpr(string key, double value, string suffix) =>
                    EffectAnimationCompiler.Compile(effect, key, value, v => $"{v}){suffix})", "") ?? "(" + Dbl(value) + suffix + ")";

                double offsetX = effect.GetParamValue("", 0.0);
                double offsetY = effect.GetParamValue("", 0.0);
                double contrastLevel = effect.GetParamValue(DynamicEffectEngine.PContrast, 100.0) / 100.0;
                double saturationLevel = effect.GetParamValue(DynamicEffectEngine.PSaturation, 100.0) / 100.0;
                double pivotShift = effect.GetParamValue("", 0.0) / 100.0;
                double pivotWidth = Math.Max(0.01, effect.GetParamValue("", 50.0) / 100.0);
                double gainR = effect.GetParamValue("", 100.0) / 100.0;
                double gainG = effect.GetParamValue("", 100.0) / 100.0;
                double gainB = effect.GetParamValue("", 100.0) / 100.0;
                double gainA = effect.GetParamValue("", 100.0) / 100.0;
                double liftR = effect.GetParamValue("", 0.0) / 100.0;
                double liftG = effect.GetParamValue("", 0.0) / 100.0;
                double liftB = effect.GetParamValue("", 0.0) / 100.0;
                double liftA = effect.GetParamValue("", 0.0) / 100.0;
                // Each glow channel tries three keys in turn, ending with a default of 0.
                double glowR = effect.GetParamValue("", effect.GetParamValue("", effect.GetParamValue("", 0.0)));
                double glowG = effect.GetParamValue("", effect.GetParamValue("", effect.GetParamValue("", 0.0)));
                double glowB = effect.GetParamValue("", effect.GetParamValue("", effect.GetParamValue("", 0.0)));
                double glowA = effect.GetParamValue("", effect.GetParamValue("", effect.GetParamValue("", 0.0)));

                // A neutral setting has every offset, lift and pivot near zero, every gain,
                // contrast and saturation near 1, and every glow below 0.001.
                bool isNeutral = Math.Abs(offsetX) < 0.001 && Math.Abs(offsetY) < 0.001 &&
                                 Math.Abs(contrastLevel - 1.0) < 0.001 && Math.Abs(saturationLevel - 1.0) < 0.001 &&
                                 Math.Abs(pivotShift) < 0.001 &&
                                 Math.Abs(gainR - 1.0) < 0.001 && Math.Abs(gainG - 1.0) < 0.001 && Math.Abs(gainB - 1.0) < 0.001 && Math.Abs(gainA - 1.0) < 0.001 &&
                                 Math.Abs(liftR) < 0.001 && Math.Abs(liftG) < 0.001 && Math.Abs(liftB) < 0.001 && Math.Abs(liftA) < 0.001 &&
                                 glowR < 0.001 && glowG < 0.001 && glowB < 0.001 && glowA < 0.001;
                bool anyAnimated = new[]
                {
                    "", "", DynamicEffectEngine.PContrast, DynamicEffectEngine.PSaturation, "", "",
                    "", "", "", "", "", "", "", ""
                }.Any(IsParamAnimated);
                // Neutral settings are dropped only when none of the listed keys is animated. Any
                // one animated key keeps the full expression.
                if (isNeutral && !anyAnimated) return string.Empty;

                bool animOffsetX = EffectAnimationCompiler.IsAnimated(effect, "");
                bool animOffsetY = EffectAnimationCompiler.IsAnimated(effect, "");
                bool animContrast = EffectAnimationCompiler.IsAnimated(effect, DynamicEffectEngine.PContrast);
                bool animSaturation = EffectAnimationCompiler.IsAnimated(effect, DynamicEffectEngine.PSaturation);
                bool animPivot = EffectAnimationCompiler.IsAnimated(effect, "");
                bool animLiftR = EffectAnimationCompiler.IsAnimated(effect, "");
                bool animLiftG = EffectAnimationCompiler.IsAnimated(effect, "");
                bool animLiftB = EffectAnimationCompiler.IsAnimated(effect, "");
                bool animLiftA = EffectAnimationCompiler.IsAnimated(effect, "");
                bool animGainR = EffectAnimationCompiler.IsAnimated(effect, "");
                bool animGainG = EffectAnimationCompiler.IsAnimated(effect, "");
                bool animGainB = EffectAnimationCompiler.IsAnimated(effect, "");
                bool animGainA = EffectAnimationCompiler.IsAnimated(effect, "");

                bool useOffsetX = animOffsetX || Math.Abs(offsetX) > 0.001;
                bool useOffsetY = animOffsetY || Math.Abs(offsetY) > 0.001;
                bool useContrast = animContrast || Math.Abs(contrastLevel - 1.0) > 0.001;
                bool useSaturation = animSaturation || Math.Abs(saturationLevel - 1.0) > 0.001;
                bool usePivot = animPivot || Math.Abs(pivotShift) > 0.001;
                // The non-short-circuit | evaluates every animation flag, though all are already
                // computed above. Lift or gain is used as soon as any channel is animated or off
                // neutral.
                bool useLift = animLiftR | animLiftG | animLiftB | animLiftA ||
                               Math.Abs(liftR) > 0.001 || Math.Abs(liftG) > 0.001 || Math.Abs(liftB) > 0.001 || Math.Abs(liftA) > 0.001;
                bool useGain = animGainR | animGainG | animGainB | animGainA ||
                               Math.Abs(gainR - 1.0) > 0.001 || Math.Abs(gainG - 1.0) > 0.001 || Math.Abs(gainB - 1.0) > 0.001 || Math.Abs(gainA - 1.0) > 0.001;

                string offsetXExpr = useOffsetX ? ParamExpr("", offsetX, "") + ")" : "";
                string offsetYExpr = useOffsetY ? ParamExpr("", offsetY, "") + ")" : "";
                string contrastExpr = useContrast ? ParamExpr(DynamicEffectEngine.PContrast, contrastLevel * 100.0, "") : "";
                string saturationExpr = useSaturation ? ParamExpr(DynamicEffectEngine.PSaturation, saturationLevel * 100.0, "") : "";

                string xTerm;
                // Each axis term starts from whichever of offset and contrast (or saturation, for
                // the y axis) is active. It stays empty when neither is.
                if (!useOffsetX)
                {
                    xTerm = !useContrast ? "" : contrastExpr;
                }
                else
                {
                    xTerm = !useContrast ? offsetXExpr + ")" : $"{offsetXExpr}{contrastExpr}";
                }

                string yTerm;
                if (!useOffsetY)
                {
                    yTerm = !useSaturation ? "" : saturationExpr;
                }
                else
                {
                    yTerm = !useSaturation ? offsetYExpr + ")" : $"{offsetYExpr}{saturationExpr}";
                }

                string xGain, yGain;
                // Gain and lift each wrap both axis terms when active. Otherwise the terms pass
                // through unchanged, so the order is always gain, then lift, then pivot.
                if (useGain)
                {
                    string gainRExpr = ParamExpr("", gainR * 100.0, "");
                    string gainGExpr = ParamExpr("", gainG * 100.0, "");
                    string gainBExpr = ParamExpr("", gainB * 100.0, "");
                    string gainAExpr = ParamExpr("", gainA * 100.0, "");
                    xGain = $"{xTerm}{gainRExpr}{gainGExpr}";
                    yGain = $"{yTerm}{gainBExpr}{gainAExpr}";
                }
                else
                {
                    xGain = xTerm;
                    yGain = yTerm;
                }

                string xLift, yLift;
                if (useLift)
                {
                    string liftRExpr = ParamExpr("", liftR * 100.0, "");
                    string liftGExpr = ParamExpr("", liftG * 100.0, "");
                    string liftBExpr = ParamExpr("", liftB * 100.0, "");
                    string liftAExpr = ParamExpr("", liftA * 100.0, "");
                    xLift = $"({xGain}{liftBExpr}{liftAExpr}";
                    yLift = $"({yGain}{liftRExpr}{liftGExpr}";
                }
                else
                {
                    xLift = xGain;
                    yLift = yGain;
                }

                string xFinal, yFinal;
                // The pivot adds a shifted term built from both axes and the pivot width. The
                // width is floored at 0.01 (1 percent) and passed to the compiler as a percentage.
                if (usePivot)
                {
                    string shiftExpr = ParamExpr("", pivotShift * 100.0, "");
                    string widthExpr = ParamExpr("", pivotWidth * 100.0, "") + ")";
                    string xPivot = $"{shiftExpr}{xLift}{widthExpr}{yLift}{widthExpr}{xLift}";
                    string yPivot = $"{shiftExpr}{xLift}{widthExpr}{yLift}{widthExpr}{yLift}";
                    xFinal = $"{xLift}+{xPivot}";
                    yFinal = $"{yLift}+{yPivot}";
                }
                else
                {
                    xFinal = xLift;
                    yFinal = yLift;
                }

                string remap;
                // Glow uses the largest channel value divided by 100, so 50 gives 0.5. Only
                // positive glow values enable it.
                if (glowR > 0.0 || glowG > 0.0 || glowB > 0.0 || glowA > 0.0)
                {
                    double glowAmount = Math.Max(Math.Max(glowR, glowG), Math.Max(glowB, glowA)) * 0.01;
                    string glowExpr = "(" + Dbl(glowAmount);
                    string glowTerm = $"{glowExpr}{glowExpr}{glowExpr})";
                    remap = $"{xFinal},{yFinal}{glowTerm}";
                }
                else
                {
                    remap = $"{xFinal},{yFinal})";
                }

                return $"{xFinal},{yFinal}{xFinal},{yFinal}{xFinal},{yFinal}{remap}'";
            }

            return string.Empty;
        }

        // Helper for EMF to FFmpeg BlendMode strings
        public static string MapBlendModeToFFmpeg(string blendMode)
        {
            // Null, empty or whitespace input returns null rather than a name.
            if (string.IsNullOrWhiteSpace(blendMode)) return null;
            // Input is trimmed and lower-cased before matching, and underscore spellings and "add"
            // map to FFmpeg blend mode names. For example, " Color_Burn " gives "colorburn".
            // Unknown names return null.
            return blendMode.Trim().ToLowerInvariant() switch
            {
                "multiply" => "multiply",
                "screen" => "screen",
                "overlay" => "overlay",
                "darken" => "darken",
                "lighten" => "lighten",
                "add" or "addition" => "addition",
                "colorburn" or "color_burn" => "colorburn",
                "colordodge" or "color_dodge" => "colordodge",
                "hardlight" or "hard_light" => "hardlight",
                "softlight" or "soft_light" => "softlight",
                "difference" => "difference",
                "exclusion" => "exclusion",
                _ => null
            };
        }

        // Audio pan helper: builds FFmpeg pan filter from pan parameter (-1.0 to 1.0)
        public static string BuildAudioPanFilter(double pan)
        {
            // Pans within 0.01 of centre produce no filter.
            if (Math.Abs(pan) < 0.01) return string.Empty;

            // The pan is clamped to ±1 before formatting, so 1.5 is written as 1.
            double balance = Math.Clamp(pan, -1.0, 1.0);
            return "pan=stereo|FL=FL" + Dbl(balance);
        }

        // Corner radius alpha mask builder for FFmpeg
        public static string BuildCornerRadiusAlphaMask(double cornerRadiusPct)
        {
            // Radii below 0.01 percent produce no mask.
            if (cornerRadiusPct < 0.01) return string.Empty;
            // The percentage becomes a fraction capped at 0.5, so 25 gives 0.25 and 80 gives 0.5.
            double radius = Math.Clamp(cornerRadiusPct / 100.0, 0.0, 0.5);

            string r = "(" + Dbl(radius);
            string left = "X-" + r + ")";
            string right = r;
            string top = "Y-" + r + ")";
            string bottom = r;

            // The same four-piece pattern is repeated once per corner, pairing each of left and
            // right with each of top and bottom.
            string corners = $"{r}{r}{left}{top}{r}" +
                             $"{r}{r}{right}{top}{r}" +
                             $"{r}{r}{left}{bottom}{r}" +
                             $"{r}{r}{right}{bottom}{r}";
            return $"geq=lum='{corners}'";
        }

        // Sums items as a balanced tree of bracketed groups
        private static string SumTree(IReadOnlyList<string> items, int batchSize = 8)
        {
            // Empty or null input gives an empty string, and a single item is returned unwrapped.
            if (items == null || items.Count == 0) return string.Empty;
            if (items.Count == 1) return items[0];
            var current = new List<string>(items);
            while (current.Count > 1)
            {
                var next = new List<string>();
                // Each pass wraps up to batchSize items in one parenthesised sum. A lone leftover
                // moves up unwrapped. For example, 20 items at 8 give groups of 8, 8 and 4, then
                // one group of those three.
                for (int n = 0; n < current.Count; n += batchSize)
                {
                    int count = Math.Min(batchSize, current.Count - n);
                    if (count == 1) { next.Add(current[n]); continue; }
                    var batch = current.GetRange(n, count);
                    next.Add($"({string.Join("+", batch)})");
                }
                current = next;
            }
            return current[0];
        }

        // Combines items pairwise as a balanced tree
        private static string PairTree(IReadOnlyList<string> items)
        {
            // Empty or null input gives an empty string, and a single item is returned unwrapped.
            if (items == null || items.Count == 0) return string.Empty;
            if (items.Count == 1) return items[0];
            var current = new List<string>(items);
            while (current.Count > 1)
            {
                var next = new List<string>();
                // Each pass joins neighbours into "(a,b)", and an odd last item moves up
                // unchanged. For example, five items give ((a,b),(c,d)),e after two passes, then
                // one final wrap.
                for (int n = 0; n < current.Count; n += 2)
                {
                    next.Add(n + 1 < current.Count ? $"({current[n]},{current[n + 1]})" : current[n]);
                }
                current = next;
            }
            return current[0];
        }
    }
}
