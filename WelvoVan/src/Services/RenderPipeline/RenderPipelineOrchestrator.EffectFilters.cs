/*
 * Turns a clip's grading and effect settings into FFmpeg filter-graph text. BuildCorrectionFilter
 * reads a ClipRenderContext and turns each control into a filter fragment in a fixed order,
 * skipping values that are neutral within a small tolerance, then joins the fragments with commas
 * so FFmpeg runs them in that order. ClipEffectToFilter turns a single enabled ClipEffect into a
 * parameter string, using the first name test that matches. ApplySingleEffect maps one name
 * constant to another, and ApplyBicycleTemperature rotates a two-channel offset into a clamped
 * pair. The only state touched outside memory is the directory where the selective-colour cube
 * file is written.
 */
using System.IO;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Services.EffectsPipeline;


namespace WelvoVan.Services.RenderPipeline
{
    // ── Full color grading + effects pipeline ────────────────────────────────
    public static partial class RenderPipelineOrchestrator
    {
        /// <summary>
        /// Builds a single unified FFmpeg video filter string for the clip's colour correction.
        ///
        /// Order of operations:
        ///   1. Exposure
        ///   2. Brightness / Contrast / Saturation / Gamma — eq filter
        ///   2b. Vibrance
        ///   3. Colour wheels (lift / gamma / gain / offset) with temperature, tint and colour balance
        ///   4. Levels
        ///   5. Curves
        ///   6. Global hue rotation
        ///   7. Colorize
        ///   8. Grayscale
        ///   9. Sepia
        ///  10. CreativeLook preset
        ///  LUTs (selective colour cube, user LUT file)
        ///  11. Invert colours
        ///  12. Final format step for 3D models
        /// </summary>
        private static string BuildCorrectionFilter(ClipRenderContext ctx, string? tempDir = null, int clipIndex = 0)
        {
            // Fragments are appended in pipeline order and joined at the end, so an untouched clip
            // returns an empty string rather than a null filter.
            var filters = new List<string>();

            // ── 1. Exposure ───────────────────────────────────────────────────
            var mergedExp = Math.Clamp(
                ctx.Exposure + ctx.OffsetLuminance / 100.0 * 1.5, -5.0, 5.0);
            // Luminance offset folds into exposure at 1.5 stops per 100: Exposure 1.0 with
            // OffsetLuminance 100 gives 2.5. The value is clamped to ±5 here and again to ±3 when
            // emitted, so Exposure 4 is written as 3.
            if (Math.Abs(mergedExp) > 0.001)
            {
                // The exposure filter is preceded by a float planar RGB conversion so it runs on
                // that pixel format.
                filters.Add(
                    "format=gbrapf32le," +
                    $"exposure=exposure={Inv(Math.Clamp(mergedExp, -3, 3))}");
            }

            // ── 2. Brightness / Contrast / Gamma ─────────────────────────────
            var eqParts = new List<string>();
            // Brightness, contrast, saturation and gamma share one eq filter, and each sub-option
            // is added only when it is non-zero.
            var bri = Math.Clamp(ctx.Brightness, -100, 100);
            var con = Math.Clamp(ctx.Contrast, -100, 100);
            var sat = Math.Clamp(ctx.Saturation, -100, 100);
            var gma = Math.Clamp(ctx.Gamma, -100, 100);

            // LevelsMidpoint (from Levels cube) contributes to gamma.
            gma += (ctx.LevelsMidpoint - 1.0) * 40.0;
            gma = Math.Clamp(gma, -100, 100);

            if (Math.Abs(bri) > 0.001)
                eqParts.Add("brightness=" + Inv(bri / 100.0));

            if (Math.Abs(con) > 0.001)
            {
                const double cd = 50.0;
                // Contrast is asymmetric: positive values reach 3.0 at +100 (50 gives 2.0), while
                // negative values only fall to 0.5 at -100 (-50 gives 0.75). The Max(0) guard
                // keeps the value non-negative.
                var cv = con >= 0 ? 1.0 + con / cd : 1.0 + con / (cd * 2.0);
                eqParts.Add("contrast=" + Inv(Math.Max(0.0, cv)));
            }

            // Saturation maps -100..100 to 0..2, so -100 fully desaturates.
            if (Math.Abs(sat) > 0.001)
                eqParts.Add("saturation=" + Inv(Math.Max(0.0, 1.0 + sat / 100.0)));

            if (Math.Abs(gma) > 0.001)
            {
                // Positive gamma grows linearly (50 gives 2.0, 100 gives 3.0), while negative
                // gamma uses the reciprocal (-50 gives 0.5, -100 gives about 0.333). This keeps
                // brightening and darkening symmetric on a log scale, and the 0.1 floor bounds the
                // result.
                var safe = gma >= 0 ? 1.0 + gma / 50.0 : 1.0 / Math.Max(0.01, 1.0 - gma / 50.0);
                eqParts.Add("gamma=" + Inv(Math.Max(0.1, safe)));
            }

            if (eqParts.Count > 0)
                filters.Add("eq=" + string.Join(":", eqParts));

            // ── 2b. Vibrance ──────────────────────────────────────────────────
            if (Math.Abs(ctx.Vibrance) > 0.001)
            {
                // Vibrance is rescaled from percent to -1..1 and written as the intensity option.
                var vib = Math.Clamp(ctx.Vibrance / 100.0, -1, 1);
                filters.Add("vibrance=intensity=" + Inv(vib));
            }

            // ── 3. Temperature + White Balance Tint ──────────────────────────
            var temp = Math.Clamp(ctx.Temperature, -100, 100);
            // Temperature and tint are only clamped here. They take effect below, as signed shifts
            // in the per-range colour balance values.
            var tint = Math.Clamp(ctx.Tint, -100, 100);

            // ── 3. Colour Hierarchy Grading ──────────────────────────────────
            // Lift
            var liftR = GetRYLocal(ctx.LiftHue, ctx.LiftSaturation);
            var liftM = GetMGLocal(ctx.LiftHue, ctx.LiftSaturation);
            var liftY = GetGBLocal(ctx.LiftHue, ctx.LiftSaturation);

            // Gamma
            var gammaR = GetRYLocal(ctx.GammaHue, ctx.GammaSaturation);
            var gammaM = GetMGLocal(ctx.GammaHue, ctx.GammaSaturation);
            var gammaY = GetGBLocal(ctx.GammaHue, ctx.GammaSaturation);

            // Gain
            var gainR = GetRYLocal(ctx.GainHue, ctx.GainSaturation);
            var gainM = GetMGLocal(ctx.GainHue, ctx.GainSaturation);
            var gainY = GetGBLocal(ctx.GainHue, ctx.GainSaturation);

            // Offset
            var offsetR = GetRYLocal(ctx.OffsetHue, ctx.OffsetSaturation);
            var offsetM = GetMGLocal(ctx.OffsetHue, ctx.OffsetSaturation);
            var offsetY = GetGBLocal(ctx.OffsetHue, ctx.OffsetSaturation);
            // Offset acts on every tonal range, so it is scaled down to 80% before it is added to
            // each of the lift, gamma and gain triples.
            offsetR *= 0.8; offsetY *= 0.8; offsetM *= 0.8;
            // Colour balance percentages become fractions that are added to all three ranges, at
            // half weight in shadows and highlights and at 0.7 in midtones.
            var colorBalR = ctx.ColorBalanceRed / 100.0;
            var colorBalG = ctx.ColorBalanceGreen / 100.0;
            var colorBalB = ctx.ColorBalanceBlue / 100.0;

            // Temperature and tint are halved into ±0.5. For example, temperature 100 gives 0.5,
            // which adds 0.1 to shadow red, 0.2 to midtone red and 0.3 to highlight red, and
            // subtracts the same amounts from blue.
            var tSign = temp / (100.0 * 2.0);
            var tintSign = tint / (100.0 * 2.0);

            // Lift Colorwheel Mapping
            var lMidR = (liftR + offsetR) + (tSign * 0.2) + (tintSign * 0.1) + (colorBalR * 0.5);
            var lMidG = (liftM + offsetM) - (tintSign * 0.3) + (colorBalG * 0.5);
            var lMidB = (liftY + offsetY) - (tSign * 0.2) + (tintSign * 0.1) + (colorBalB * 0.5);

            // Gamma Colorwheel Mapping (+ Color Balance)
            var gMidR = (gammaR + offsetR) + (tSign * 0.4) + (tintSign * 0.2) + (colorBalR * 0.7);
            var gMidG = (gammaM + offsetM) - (tintSign * 0.5) + (colorBalG * 0.7);
            var gMidB = (gammaY + offsetY) - (tSign * 0.4) + (tintSign * 0.2) + (colorBalB * 0.7);

            // Gain Colorwheel Mapping (+ Color Balance)
            var gaMidR = (gainR + offsetR) + (tSign * 0.6) + (tintSign * 0.3) + (colorBalR * 0.5);
            var gaMidG = (gainM + offsetM) - (tintSign * 0.6) + (colorBalG * 0.5);
            var gaMidB = (gainY + offsetY) - (tSign * 0.6) + (tintSign * 0.3) + (colorBalB * 0.5);

            // The nine range-by-channel values are collected through AppendColorBalanceCmd, and a
            // filter is emitted only if at least one of them produced a part.
            var parts = new List<string>();
            AppendColorBalanceCmd(C.ShadowsRed, lMidR, ref parts);
            AppendColorBalanceCmd(C.ShadowsGreen, lMidG, ref parts);
            AppendColorBalanceCmd(C.ShadowsBlue, lMidB, ref parts);
            AppendColorBalanceCmd(C.MidtonesRed, gMidR, ref parts);
            AppendColorBalanceCmd(C.MidtonesGreen, gMidG, ref parts);
            AppendColorBalanceCmd(C.MidtonesBlue, gMidB, ref parts);
            AppendColorBalanceCmd(C.HighlightsRed, gaMidR, ref parts);
            AppendColorBalanceCmd(C.HighlightsGreen, gaMidG, ref parts);
            AppendColorBalanceCmd(C.HighlightsBlue, gaMidB, ref parts);
            if (parts.Count > 0)
                filters.Add(C.Cc + string.Join(":", parts));

            // ── 4. Levels ─────────────────────────────────────────────────────
            var hasLevels = Math.Abs(ctx.LevelsBlackPoint - 0) > 0.001
                         || Math.Abs(ctx.LevelsWhitePoint - 255) > 0.001
                         || Math.Abs(ctx.LevelsOutputBlack - 0) > 0.001
                         || Math.Abs(ctx.LevelsOutputWhite - 255) > 0.001;
            // Levels counts as active when any input or output point moves away from the default
            // 0..255 mapping by more than 0.001.
            if (hasLevels)
            {
                // The black point is capped at 0.95 and the white point is forced at least 0.02
                // above it, so the input range never collapses. For example, black 16 and white 10
                // give inMin 0.063 and inMax 0.083. The same bounds apply to the output range.
                var inMin = Math.Clamp(ctx.LevelsBlackPoint / 255.0, 0, 0.95);
                var inMax = Math.Clamp(ctx.LevelsWhitePoint / 255.0, inMin + 0.02, 1.0);
                var outMin = Math.Clamp(ctx.LevelsOutputBlack / 255.0, 0, 0.95);
                var outMax = Math.Clamp(ctx.LevelsOutputWhite / 255.0, outMin + 0.02, 1.0);
                // The same range is written to the red, green and blue channels, so levels here
                // never shift colour.
                filters.Add(
                    $"colorlevels=rimin={Inv(inMin)}:gimin={Inv(inMin)}:bimin={Inv(inMin)}" +
                    $":rimax={Inv(inMax)}:gimax={Inv(inMax)}:bimax={Inv(inMax)}" +
                    $":romin={Inv(outMin)}:gomin={Inv(outMin)}:bomin={Inv(outMin)}" +
                    $":romax={Inv(outMax)}:gomax={Inv(outMax)}:bomax={Inv(outMax)}");
            }

            // ── 5. Curves — tone LUT ─────────────────────────────────────────
            var shadowIn = Math.Clamp((ctx.CurvesShadows + (ctx.Shadows + ctx.Blacks * 0.5 + ctx.LiftLuminance * 0.4) * 0.25) / 100.0, 0, 1);
            // The curve's three control points combine the dedicated Curves values with
            // quarter-weighted tonal sliders. For example, CurvesShadows 25 plus Shadows 20 gives
            // (25 + 5) / 100 = 0.30 for the 0.25 input point.
            var midIn = Math.Clamp((ctx.CurvesMidtones + (ctx.Midtones * 0.25)) / 100.0, 0, 1);
            var highIn = Math.Clamp((ctx.CurvesHighlights + (ctx.Highlights + ctx.Whites * 0.5 + ctx.GainLuminance * 0.4) * 0.25) / 100.0, 0, 1);

            // The curve is emitted only when a point moves more than 0.002 from the identity
            // diagonal at 0.25, 0.5 and 0.75.
            if (Math.Abs(shadowIn - 0.25) > 0.002 || Math.Abs(midIn - 0.50) > 0.002 || Math.Abs(highIn - 0.75) > 0.002)
            {
                filters.Add(
                    $"curves=master='0/0 0.25/{Inv(shadowIn)} 0.5/{Inv(midIn)} 0.75/{Inv(highIn)} 1/1'");
            }

            // ── 6. HSL Hue — global hue rotation ─────────────────────────────
            if (Math.Abs(ctx.Hue) > 0.001)
                filters.Add("huesaturation=hue=" + Inv(Math.Clamp(ctx.Hue, -180, 180)) + ":strength=100");

            // ── 7. Colorize ───────────────────────────────────────────────────
            if (ctx.ColorizeAmount > 0.01)
            {
                // ctx.ColorizeHue is 0..360, ctx.ColorizeSaturation is 0..100, ctx.ColorizeAmount is 0..100
                var hue = Math.Clamp(ctx.ColorizeHue, 0.0, 360.0);
                // Saturation and amount are converted from percent to 0..1 to fit the colorize
                // options, and hue stays in degrees.
                var colSat = Math.Clamp(ctx.ColorizeSaturation / 100.0, 0.0, 1.0);
                var str = Math.Clamp(ctx.ColorizeAmount / 100.0, 0.0, 1.0);
                filters.Add($"colorize=hue={Inv(hue)}:saturation={Inv(colSat)}:mix={Inv(str)}");
            }

            // ── 8. Grayscale ──────────────────────────────────────────────────
            if (ctx.Grayscale > 0.01)
            {
                // Grayscale is written as the remaining saturation, so 40 gives s=0.6 and 100
                // gives s=0.
                var d = Math.Max(0.0, 1.0 - ctx.Grayscale / 100.0);
                filters.Add("hue=s=" + Inv(d));
            }

            // ── 9. Sepia ──────────────────────────────────────────────────────
            if (ctx.Sepia > 0.01)
            {
                // Each matrix entry is blended between the identity and the standard sepia
                // coefficients by t. At t = 1 the red row is 0.393, 0.769, 0.189, and at t = 0.5
                // the red row is 0.6965, 0.3845, 0.0945. The fourth column, which takes alpha, is
                // kept at zero.
                var t = Math.Clamp(ctx.Sepia / 100.0, 0, 1);
                var sr = (1 - t) + 0.393 * t;
                var sg = 0.769 * t;
                var sb = 0.189 * t;
                var sr2 = 0.349 * t;
                var sg2 = (1 - t) + 0.686 * t;
                var sb2 = 0.168 * t;
                var sr3 = 0.272 * t;
                var sg3 = 0.534 * t;
                var sb3 = (1 - t) + 0.131 * t;
                filters.Add(
                    $"colorchannelmixer=" +
                    $"{Inv(sr)}:{Inv(sg)}:{Inv(sb)}:0:" +
                    $"{Inv(sr2)}:{Inv(sg2)}:{Inv(sb2)}:0:" +
                    $"{Inv(sr3)}:{Inv(sg3)}:{Inv(sb3)}");
            }

            // ── 10. CreativeLook (preset look filter) ─────────────────────────
            // Uses distinct FFmpeg filter sequences for each look — not just tint colour.
            if (!string.IsNullOrEmpty(ctx.CreativeLook) && ctx.CreativeLook != "Normal")
            {
                // A look string may contain several comma-separated filters. These go into the
                // chain as one entry, and an unknown name yields empty and adds nothing.
                var look = ctx.CreativeLook switch
                {
                    "Cinematic" => "curves=r='0/0 0.25/0.23 0.5/0.50 0.75/0.77 1/1'"
                                        + ":g='0/0 0.25/0.24 0.5/0.51 0.75/0.78 1/1'"
                                        + ":b='0/0 0.25/0.28 0.5/0.52 0.75/0.74 1/1'"
                                        + ",eq=saturation=0.88:contrast=1.05",
                    "Vintage" => "colorbalance=rs=0.20:gs=0.05:bs=-0.20:rm=0.12:gm=0.05:bm=-0.12:rh=0.10:gh=0.06:bh=-0.08"
                                        + ",curves=r='0/0.02 0.5/0.52 1/0.96':g='0/0.01 0.5/0.50 1/0.93':b='0/0.03 0.5/0.44 1/0.80'",
                    "Cold" => "eq=gamma_b=1.12:gamma_r=0.86"
                                        + ",curves=r='0/0 0.5/0.46 1/0.84':b='0/0.02 0.5/0.54 1/1.0'",
                    "Warm" => "eq=gamma_r=1.12:gamma_b=0.86"
                                        + ",curves=r='0/0.02 0.5/0.56 1/1.0':b='0/0 0.5/0.46 1/0.84'",
                    "HighContrast" => "eq=contrast=1.12",
                    "SoftLight" => "eq=contrast=0.94:gamma=1.05",
                    _ => string.Empty,
                };
                if (!string.IsNullOrEmpty(look)) filters.Add(look);
            }

            // ── LUT / LUX ─────────────────────────────────────────────────────
            // 1. Selective Color per-hue cube
            if (ctx.HasAnySelectiveColor)
            {
                // When tempDir is missing or does not exist, the cube is written under the system
                // temp path instead, and clipIndex is passed on to GenerateCubeFile.
                var safeTempDir = !string.IsNullOrEmpty(tempDir) && Directory.Exists(tempDir)
                    ? tempDir 
                    : Path.Combine(Path.GetTempPath(), "FLEX_Workspace");

                // CreateDirectory does nothing if the directory already exists, so it is safe to
                // call before every write.
                Directory.CreateDirectory(safeTempDir);

                var cubePath = SelectiveColorLutGenerator.GenerateCubeFile(ctx, safeTempDir, clipIndex);
                
                // Sanitize path for FFmpeg filter string
                var safePath = cubePath.Replace('\\', '/').Replace(":", "\\:").Replace(",", "\\,");
                filters.Add($"lut3d=file='{safePath}'");
            }
            // 2. Standard user-added .cube / .3dl LUT file
            if (!string.IsNullOrEmpty(ctx.LutPath) && File.Exists(ctx.LutPath))
            {
                // A user LUT path that no longer exists on disk is skipped without error, and it
                // gets the same escaping as the generated cube.
                var safe = ctx.LutPath.Replace('\\', '/').Replace(":", "\\:").Replace(",", "\\,");
                filters.Add($"lut3d=file='{safe}'");
            }

            // ── 11. Invert Colors ─────────────────────────────────────────────
            if (ctx.InvertColors)
                filters.Add(C.Rgbinv);

            // ── 12. Unpremultiply for 3D transparent PNG sequences ────────────
            if (ctx.IsSpace3D && filters.Count > 0)
                filters.Add(C.Fmt);

            return string.Join(",", filters);
        }
        #region ApplySingleEffect
        /// <summary>
        /// Compares the name for exact, case-sensitive equality against a fixed set of constants
        /// and returns the paired constant. Two different inputs map to the same result, and any
        /// unmatched name returns an empty string.
        /// </summary>
        private static string ApplySingleEffect(string name)
        {
            return name switch
            {
                string n when n == C.Crr => C.Eed,
                string n when n == C.Crv => C.Eec,
                string n when n == C.Tai => C.Eal,
                string n when n == C.Lor => C.Elo,
                string n when n == C.Rjv => C.Erj,
                string n when n == C.Grm => C.Egg,
                string n when n == C.Dsc => C.Hsd,
                string n when n == C.Cc => C.Hde,
                string n when n == C.Igv => C.Inv,
                string n when n == C.Cil => C.Hcp,
                string n when n == C.Mhr => C.Hmh,
                string n when n == C.Mix => C.Hmx,
                string n when n == C.Ini => C.Hin,
                string n when n == C.Mle => C.Hml,
                string n when n == C.Frl => C.Hfr,
                string n when n == C.Mpl => C.Hmp,
                string n when n == C.Fri => C.Hfr,
                _ => string.Empty,
            };
        }
        #endregion

        // ── ClipEffect → FFmpeg filter string ────────────────────────────────

        private static string ClipEffectToFilter(ClipEffect e)
        {
            // Disabled effects produce no filter. A null name is treated as empty so that the
            // substring tests below cannot throw.
            if (!e.IsEnabled) return string.Empty;
            var name = e.Name ?? string.Empty;

            // Branches are tried top to bottom as case-insensitive substring tests, and the first
            // match returns. Because of this, their order decides which branch handles a name that
            // contains more than one key.
            if (name.Contains(C.Crr, StringComparison.OrdinalIgnoreCase))
            {
                var amount = Math.Clamp(e.GetParamValue(C.Crc, 50.0), 0, 100);
                if (amount <= 0.001) return string.Empty;
                // Amount 0..100 maps to sigma 0.01..50, so the default 50 gives 25. An amount of
                // zero returns an empty string instead of a filter.
                var sigma = Math.Clamp(amount * 0.5, 0.01, 50.0);
                var quality = Math.Clamp(e.GetParamValue(C.Crp, 30.0), 0, 100);

                // Trigger-sensitivity threshold
                var triggerT = -70.0 + quality / 100.0 * 40.0;

                return $"sbr={Inv(sigma)}:" +
                       $"{Inv(triggerT)}" +
                       "";
            }

            if (name.Contains("", StringComparison.OrdinalIgnoreCase))
            {
                // Both parameters default to 50 and are scaled to 10 and 12 respectively.
                var first = Math.Clamp(e.GetParamValue("", 50.0), 0, 100);
                var second = Math.Clamp(e.GetParamValue("", 50.0), 0, 100);
                var items = new[]
                {
                    "" + Inv(first * 0.2),
                    "" + Inv(second * 0.24),
                    "",
                };
                return string.Join(",", items);
            }

            if (name.Contains("", StringComparison.OrdinalIgnoreCase))
            {
                // All four controls are percentages normalised to 0..1, and a wet level of zero
                // disables the effect.
                var size = Math.Clamp(e.GetParamValue("", 30.0), 0, 100) / 100.0;
                var damping = Math.Clamp(e.GetParamValue("", 50.0), 0, 100) / 100.0;
                var wet = Math.Clamp(e.GetParamValue("", 30.0), 0, 100) / 100.0;
                var dry = Math.Clamp(e.GetParamValue("", 80.0), 0, 100) / 100.0;
                if (wet <= 0.001) return string.Empty;
                // The first delay grows from 40 to 160 with size, and the second is 2.2 to 4 times
                // the first. For example, size 0.3 gives 76 and 76 × 2.74 = 208.24.
                var delay1 = 40.0 + size * 120.0;
                var delay2 = delay1 * (2.2 + size * 1.8);
                // More damping shortens decay and lowers the cutoff. Damping 0.5 gives decay1 0.5,
                // decay2 0.275 and a cutoff of 10000.
                var decay1 = Math.Clamp(0.75 - damping * 0.5, 0.1, 0.75);
                var decay2 = Math.Clamp(decay1 * 0.55, 0.05, 0.5);
                var cutoff = 18000.0 - damping * 16000.0;
                return "" + Inv(wet) + ":" + Inv(dry) + ":" + Inv(delay1) + "" + Inv(delay2) +
                       ":" + Inv(decay1) + "" + Inv(decay2) + "" + Inv(cutoff);
            }

            if (name.Contains(C.Ctr, StringComparison.OrdinalIgnoreCase))
            {
                // Delay is clamped to 1..2000 and decay to at most 0.95, and a zero level returns
                // empty.
                var delay = Math.Clamp(e.GetParamValue(C.Cts, 250.0), 1, 2000);
                var decay = Math.Clamp(e.GetParamValue(C.Ctu, 40.0), 0, 95) / 100.0;
                var level = Math.Clamp(e.GetParamValue(C.Ctt, 30.0), 0, 100) / 100.0;
                if (level <= 0.001) return string.Empty;
                // Strength is the level capped at 0.95, and the multiplier is fixed at 1.
                var strength = Math.Min(0.95, level);
                var multiply = 1.0;
                return "" + Inv(strength) + ":" + Inv(multiply) + ":" + Inv(delay) + ":" + Inv(decay);
            }

            // ── Pitch: semitones plus cents → frequency ratio ─────────────
            if (name.Contains("", StringComparison.OrdinalIgnoreCase))
            {
                var semitones = Math.Clamp(e.GetParamValue("", 0.0), -24.0, 24.0);
                var cents = Math.Clamp(e.GetParamValue("", 0.0), -100.0, 100.0);
                if (Math.Abs(semitones) < 0.001 && Math.Abs(cents) < 0.001) return string.Empty;
                // Cents are folded into fractional semitones before conversion to a ratio, with
                // 2^(n/12) per semitone. For example, +12 gives 2.0, -12 gives 0.5, and 7
                // semitones give about 1.498.
                var ratio = Math.Pow(2.0, (semitones + cents / 100.0) / 12.0);
                return "" + Inv(ratio) + "";
            }

            // ── Three-band equalizer ──────────────────────────────────────
            if (name.Contains("", StringComparison.OrdinalIgnoreCase))
            {
                var low = Math.Clamp(e.GetParamValue("", 0.0), -12.0, 12.0);
                var mid = Math.Clamp(e.GetParamValue("", 0.0), -12.0, 12.0);
                var high = Math.Clamp(e.GetParamValue("", 0.0), -12.0, 12.0);
                if (Math.Abs(low) < 0.01 && Math.Abs(mid) < 0.01 && Math.Abs(high) < 0.01) return string.Empty;
                var lowFreq = Math.Clamp(e.GetParamValue("", 200.0), 20.0, 20000.0);
                var highFreq = Math.Clamp(e.GetParamValue("", 4000.0), 20.0, 20000.0);
                // If the high corner is not above the low one, it is moved 100 above it, capped at
                // 20000. With a low corner of 20000 the two stay equal.
                if (highFreq <= lowFreq) highFreq = Math.Min(20000.0, lowFreq + 100.0);
                // Middle band sits at the geometric mean of the outer bands
                var midFreq = Math.Sqrt(lowFreq * highFreq);
                var bands = new List<string>();
                // Only bands with a non-zero gain are emitted, so the joined result can hold one,
                // two or three bands.
                if (Math.Abs(low) >= 0.01)
                    bands.Add("" + Inv(lowFreq) + "" + Inv(low));
                if (Math.Abs(mid) >= 0.01)
                    bands.Add("" + Inv(midFreq) + "" + Inv(mid));
                if (Math.Abs(high) >= 0.01)
                    bands.Add("" + Inv(highFreq) + "" + Inv(high));
                return string.Join(",", bands);
            }

            // ── Level (percent → dB) with optional limiter ────────────────
            if (name.Contains("", StringComparison.OrdinalIgnoreCase))
            {
                var level = Math.Clamp(e.GetParamValue("", 100.0), 0.0, 200.0) / 100.0;
                if (Math.Abs(level - 1.0) < 0.001) return string.Empty;
                // The level percentage becomes decibels as 20·log10(level). For example, 200%
                // gives about +6.02 dB and 50% about -6.02 dB, while 0% is floored at 0.0001 and
                // gives -80 dB.
                var gainDb = 20.0 * Math.Log10(Math.Max(0.0001, level));
                var limit = Math.Clamp(e.GetParamValue("", 80.0), 0.0, 100.0) / 100.0;
                if (limit <= 0.001)
                    return "" + Inv(gainDb) + "";
                // Limit 0..1 maps to a threshold from -24 to -1 dB, which is then converted to
                // linear and clamped to 0.0625..1. For example, the default 0.8 gives -5.6 dB,
                // which is about 0.525.
                var limitDb = -24.0 + limit * 23.0;
                var limitLinear = Math.Clamp(Math.Pow(10.0, limitDb / 20.0), 0.0625, 1.0);
                return "" + Inv(gainDb) + "" + Inv(limitLinear) + "";
            }

            // ── Gain in dB ────────────────────────────────────────────────
            if (name.Contains("", StringComparison.OrdinalIgnoreCase) || name.Contains("", StringComparison.OrdinalIgnoreCase))
            {
                // The inner lookup supplies the default for the outer one, so the first parameter
                // wins when present and the second is the fallback. The result is clamped to
                // -60..24 dB.
                var gain = Math.Clamp(e.GetParamValue("", e.GetParamValue("", 0.0)), -60.0, 24.0);
                if (Math.Abs(gain) < 0.001) return string.Empty;
                return "" + Inv(gain) + "";
            }

            // ── Fades ─────────────────────────────────────────────────────
            if (name.Contains("", StringComparison.OrdinalIgnoreCase) || name.Contains("", StringComparison.OrdinalIgnoreCase))
            {
                var fades = new List<string>();
                var fadeIn = e.GetParamValue("", 0.0);
                var fadeOut = e.GetParamValue("", 0.0);
                // Each fade is added only when its duration is non-zero, so the result may be
                // empty, one fade or both.
                if (Math.Abs(fadeIn) > 0.001)
                    fades.Add("" + Inv(fadeIn) + "");
                if (Math.Abs(fadeOut) > 0.001)
                    fades.Add("" + Inv(fadeOut) + "");
                return string.Join(",", fades);
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds the vector (minR·scale, minG, 0), rotates it by angleY about the second axis and
        /// then by angleX about the first, and adds the resulting third component to tempBase with
        /// a floor of 0.1. The first two components are divided by that value, multiplied by tempM,
        /// shifted by 0.5 and clamped to -0.5..1.5. With both angles at zero and tempBase at least
        /// 0.1, the result reduces to (minR·tempM + 0.5, minG·tempM + 0.5).
        /// </summary>
        private static (double X, double Y) ApplyBicycleTemperature(double minR, double minG, double angleX, double angleY, double reserved, double tempM, double scale, double tempBase)
        {
            double dR = minR * scale;
            double dG = minG;
            double dB = 0.0;

            double rRot = dR * Math.Cos(angleY) + dB * Math.Sin(angleY);
            double gRot = dG;
            double bRot = -dR * Math.Sin(angleY) + dB * Math.Cos(angleY);

            double oR = rRot;
            double oG = gRot * Math.Cos(angleX) - bRot * Math.Sin(angleX);
            double oB = gRot * Math.Sin(angleX) + bRot * Math.Cos(angleX);

            double tempFinal = tempBase + oB;
            // The floor keeps the divisor below positive when the rotated component pulls tempBase
            // down.
            if (tempFinal < 0.1) tempFinal = 0.1;

            double finalR = (oR * tempBase / (tempFinal * scale)) * tempM;
            double finalG = (oG * tempBase / tempFinal) * tempM;

            double _lmsR = Math.Clamp(finalR + 0.5, -0.5, 1.5);
            double _lmsG = Math.Clamp(finalG + 0.5, -0.5, 1.5);

            return (_lmsR, _lmsG);
        }
    }
}
