using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WelvoVan.Models;

namespace WelvoVan.Services.RenderPipeline
{
    /// <summary>
    /// Compiles keyframe-animated clip effect parameters into an inline, per-frame-evaluated FFmpeg
    /// option expression. Segments between keyframes are nested from the last keyframe backwards;
    /// each segment either holds its value or interpolates it with the keyframe's easing.
    /// Static values fall through to the original constant.
    /// </summary>
    public static class EffectAnimationCompiler
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Invariant culture and a fixed pattern keep decimal points as "." and avoid exponent
        /// notation, which the expression parser would reject; for example, 0.5 gives "0.5" and 2.0
        /// gives "2".
        /// </summary>
        private static string FormatNumber(double a) => a.ToString("0.##################", Invariant);

        /// <summary>
        /// True when the effect has an enabled keyframe track with ≥2 keyframes carrying
        /// <paramref name="paramName"/> whose values differ — i.e. the parameter is animated.
        /// A single keyframe, or a constant across keyframes, is treated as static.
        /// </summary>
        public static bool IsAnimated(ClipEffect effect, string paramName)
        {
            EffectKeyframeTrack? track = effect?.KeyframeTrack;
            if (track == null || !track.Enabled) return false;
            if (track.Keyframes.Count < 2) return false;

            List<EffectKeyframe> keyed = track.Keyframes.Where(a => a.Values.ContainsKey(paramName)).ToList();
            if (keyed.Count < 2) return false;

            // "Differ" is tolerance-bounded, not Equals-based, so tiny float noise reads as constant.
            double first = keyed[0].GetValue(paramName, 0.0);
            // The fallback is the first value itself, so a keyframe missing the parameter can
            // never count as a difference.
            return keyed.Any(a => System.Math.Abs(a.GetValue(paramName, first) - first) > 1e-6);
        }

        public static bool IsAnimated(ClipEffect effect)
        {
            EffectKeyframeTrack? track = effect?.KeyframeTrack;
            if (track == null || !track.Enabled) return false;
            // This is a coarse check: any two keyframes with any values count as animated, even if
            // every value is constant.
            return track.Keyframes.Count >= 2 && track.Keyframes.Any(a => a.Values.Count > 0);
        }

        /// <summary>
        /// Compiles the parameter and passes the raw expression through <paramref name="mapper"/>.
        /// Returns null when the parameter is static.
        /// </summary>
        public static string? Compile(ClipEffect effect, string paramName, double staticFallback,
                                      System.Func<string, string> mapper, string timeExpr = "t")
        {
            string? raw = CompileRaw(effect, paramName, staticFallback, timeExpr);
            return raw == null ? null : mapper(raw);
        }

        /// <summary>
        /// The compiled expression with no param mapper — a bare time expression or a literal.
        /// Returns null when static so the caller falls through to its original constant.
        /// </summary>
        public static string? CompileRaw(ClipEffect effect, string paramName, double staticFallback,
                                          string timeExpr = "t")
        {
            EffectKeyframeTrack? track = effect?.KeyframeTrack;
            if (track == null || !track.Enabled) return null;

            // OrderBy is stable, so keyframes sharing a timestamp keep their list order.
            var kfs = track.Keyframes.Where(a => a.Values.ContainsKey(paramName)).OrderBy(a => a.Time).ToList();
            if (kfs.Count == 0) return null;
            if (kfs.Count == 1)
            {
                // A single keyframe yields a literal rather than null, unlike IsAnimated, which
                // calls it static.
                return FormatNumber(kfs[0].GetValue(paramName, staticFallback));
            }

            double first = kfs[0].GetValue(paramName, staticFallback);
            // The same 1e-6 tolerance as IsAnimated, so both agree on whether keyframed values
            // vary.
            bool varies = kfs.Any(a => System.Math.Abs(a.GetValue(paramName, staticFallback) - first) > 1e-6);
            if (!varies)
            {
                // A constant track equal to the caller's fallback returns null so the caller keeps
                // its own constant instead of emitting a redundant literal.
                if (System.Math.Abs(first - staticFallback) < 1e-6) return null;
                return FormatNumber(first);
            }

            // The fold starts from the last keyframe's value, so past the final keyframe the
            // expression holds that value; each earlier segment wraps the accumulator as its
            // "else" branch.
            string acc = FormatNumber(kfs[kfs.Count - 1].GetValue(paramName, staticFallback));
            for (int i = kfs.Count - 2; i >= 0; i--)
            {
                EffectKeyframe c = kfs[i], n = kfs[i + 1];
                double segLen = n.Time - c.Time;
                double cVal = c.GetValue(paramName, staticFallback);
                double nVal = n.GetValue(paramName, staticFallback);
                // Keyframes closer than 1e-4 are a jump: the earlier value holds until the later
                // keyframe, then the already nested branch takes over, as Sample jumps; no lerp
                // divides by the near-zero length.
                if (segLen <= 1e-4) { acc = $"if(lt({timeExpr}\\,{FormatNumber(n.Time)})\\,{FormatNumber(cVal)}\\,{acc})"; continue; }
                double delta = nVal - cVal;

                string expr;
                // A flat segment needs no lerp and emits a plain step, which keeps the expression
                // shorter.
                if (System.Math.Abs(delta) < 1e-9 || System.Math.Round(segLen, 6) <= 0)
                    expr = $"if(lt({timeExpr}\\,{FormatNumber(n.Time)})\\,{FormatNumber(cVal)}\\,{acc})";
                else
                {
                    // Per-keyframe easing: the segment's easing function applies to the normalised
                    // segment time fed in here, held at 0 before the segment as Sample holds it.
                    string linExpr = $"clip(({timeExpr}-{FormatNumber(c.Time)})/{FormatNumber(segLen)}\\,0\\,1)";
                    string normExpr = RenderPipelineOrchestrator.ApplyClipKeyframeEasing(linExpr, c.Easing);
                    string lerp = $"({FormatNumber(cVal)}+{FormatNumber(delta)}*({normExpr}))";
                    // Before the next keyframe the lerp applies; from it on, the later, already
                    // nested branch. Example: keyframes 0→10 at t=0 and t=2 give
                    // 0+10*(eased clip((t-0)/2,0,1)).
                    string segFull = $"if(lt({timeExpr}\\,{FormatNumber(n.Time)})\\,{lerp}\\,{acc})";
                    expr = segFull;
                }
                acc = expr;
            }

            return acc;
        }

        /// <summary>
        /// Effects whose keyframe streams can be carried into the export.
        /// </summary>
        public static readonly System.Collections.Generic.HashSet<string> ExportableEffects =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                "lut3d",
                "lut3d2",
                "lut3d3",
                "VHSBleedBleed",
                "Unsharpen",
                "HueRotate",
                "ColorBalance",
                "ColorBalance2",
                "ColorBalance3",
                "SplitLumaLatent",
                "SplitLumaLatent2",
                "SplitLumaLatent3",
                "SplitLumaLatent4",
                "StreamingFlashFrame",
                "StreamingWaveFrameTear3Inversion",
                "StreamingFramesSlowSnap",
                "StreamingFramesSlowSnap2",
                "ZebraArtifacts",
                "Preset_TweakRGBSaturationBrightness",
                "Preset_TweakRGBSaturationBrightness2",
                "MinSumAreaThingy",
                "LinearAbs",
                "LinearAbs2",
                "ChromaticFringe",
                "ScrollingArtifacts",
            };

        /// <summary>
        /// Non-exportable effects that carry animated keyframes — surfaced to the user at export
        /// so we do not silently discard keyframe data.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> CollectNonExportableAnimations(
            System.Collections.Generic.IEnumerable<ClipEffect> effects)
        {
            var offenders = new System.Collections.Generic.List<string>();
            // A null sequence gives an empty list rather than throwing.
            if (effects == null) return offenders;
            foreach (ClipEffect e in effects)
            {
                if (!IsAnimated(e)) continue;
                if (ExportableEffects.Contains(e.Name)) continue;
                // The null-forgiving operator relies on IsAnimated having returned true, which
                // guarantees a non-null track.
                var params_ = e.KeyframeTrack!.Keyframes.SelectMany(a => a.Values.Keys)
                              .Where(a => !string.IsNullOrEmpty(a))
                              .Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
                // An effect whose keyframes carry only empty names is not reported.
                if (params_.Count == 0) continue;
                offenders.Add($"{e.Name} [{string.Join(",", params_)}]");
            }
            return offenders;
        }
    }
}
