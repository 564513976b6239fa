/*
 * Turns a clip's fade settings and its effect parameters into numbers a preview renderer can apply
 * at a given time: an opacity factor, a transform tuple (scale, offsets, rotation, blur) and a
 * strobe brightness. Every evaluator normalises time to a 0–1 progress value and passes it through
 * EvaluateEasing, which GetEasingCurveName feeds with a curve name taken from the effect's own
 * parameters. All members are static and pure, reading only their arguments, so they can be called
 * per frame in any order without shared state. Curve and effect names are compared against entries
 * of the q.ahb string table.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Views;
using Microsoft.Win32;
using WpfColor   = global::System.Windows.Media.Color;
using WpfBrushes = global::System.Windows.Media.Brushes;

namespace WelvoVan.ViewModels
{
    using StringTable = global::q.ahb;
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Fade-in covers [StartTime, StartTime+FadeInDuration) and fade-out covers
        /// (EndTime−FadeOutDuration, EndTime]; a fade counts only when its transition is empty,
        /// equals the table's vey() name, or is a dip-to-colour kind, so other transition kinds
        /// leave the factor at 1.
        /// </summary>
        private static double ComputeClipFadeFactor(TimelineClip clip, TimeSpan playhead)
        {
            double factor = 1.0;
            if ((string.IsNullOrEmpty(clip.FadeInTransition) || string.Equals(clip.FadeInTransition, StringTable.vey(), StringComparison.OrdinalIgnoreCase) ||
                 TransitionKind.IsDipToColour(clip.FadeInTransition)) &&
                clip.FadeInDuration > TimeSpan.Zero &&
                playhead >= clip.StartTime &&
                playhead < clip.StartTime + clip.FadeInDuration)
            {
                double fadeInTotal = clip.FadeInDuration.TotalSeconds;
                if (fadeInTotal > 0)
                {
                    // With a 2 s fade-in and the playhead 0.5 s past StartTime, p is 0.25 and the
                    // factor becomes the eased value of 0.25.
                    double p = (playhead - clip.StartTime).TotalSeconds / fadeInTotal;
                    factor = Clamp01(EvaluateEasing(p, clip.FadeInEasing));
                }
            }
            if ((string.IsNullOrEmpty(clip.FadeOutTransition) || string.Equals(clip.FadeOutTransition, StringTable.vey(), StringComparison.OrdinalIgnoreCase) ||
                 TransitionKind.IsDipToColour(clip.FadeOutTransition)) &&
                clip.FadeOutDuration > TimeSpan.Zero &&
                playhead > clip.EndTime - clip.FadeOutDuration &&
                playhead <= clip.EndTime)
            {
                double fadeOutTotal = clip.FadeOutDuration.TotalSeconds;
                if (fadeOutTotal > 0)
                {
                    // localT counts up from the start of the fade-out window, so easing runs
                    // forward and is then inverted; 1.5 s into a 2 s fade-out gives 1 −
                    // eased(0.75).
                    double localT = (playhead - (clip.EndTime - clip.FadeOutDuration)).TotalSeconds;
                    double easedOut = EvaluateEasing(localT / fadeOutTotal, clip.FadeOutEasing);
                    double outFactor = 1.0 - easedOut;
                    // Taking the minimum means that when the fade-in and fade-out windows overlap
                    // on a short clip, the darker of the two wins.
                    if (outFactor < factor) factor = outFactor;
                }
            }
            // The final clamp matters because elastic easing can return values above 1.
            return Clamp01(factor);
        }

        /// <summary>
        /// A NaN passes through unchanged, since both comparisons are false for it.
        /// </summary>
        private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

        /// <summary>Returns a fade factor using linear interpolation (no easing curve).</summary>
        private static double ComputeClipFadeFactorLinear(TimelineClip clip, TimeSpan playhead)
        {
            double factor = 1.0;
            if ((string.IsNullOrEmpty(clip.FadeInTransition) || string.Equals(clip.FadeInTransition, StringTable.vey(), StringComparison.OrdinalIgnoreCase) ||
                 TransitionKind.IsDipToColour(clip.FadeInTransition)) &&
                clip.FadeInDuration > TimeSpan.Zero &&
                playhead >= clip.StartTime &&
                playhead < clip.StartTime + clip.FadeInDuration)
            {
                double fadeInTotal = clip.FadeInDuration.TotalSeconds;
                if (fadeInTotal > 0)
                    factor = Math.Clamp((playhead - clip.StartTime).TotalSeconds / fadeInTotal, 0, 1);
            }
            if ((string.IsNullOrEmpty(clip.FadeOutTransition) || string.Equals(clip.FadeOutTransition, StringTable.vey(), StringComparison.OrdinalIgnoreCase) ||
                 TransitionKind.IsDipToColour(clip.FadeOutTransition)) &&
                clip.FadeOutDuration > TimeSpan.Zero &&
                playhead > clip.EndTime - clip.FadeOutDuration &&
                playhead <= clip.EndTime)
            {
                double fadeOutTotal = clip.FadeOutDuration.TotalSeconds;
                if (fadeOutTotal > 0)
                {
                    // Measured as time remaining until EndTime, so the factor is 0 exactly at
                    // EndTime; with a 2 s fade-out and 0.5 s left it is 0.25.
                    double outFactor = Math.Clamp((clip.EndTime - playhead).TotalSeconds / fadeOutTotal, 0, 1);
                    if (outFactor < factor) factor = outFactor;
                }
            }
            return factor;
        }

        /// <summary>
        /// Evaluates an effect that affects visual transform (position/zoom/blur).
        /// Returns (scale, dx, dy, rotationDeg, blur).
        /// </summary>
        public static (double scale, double dx, double dy, double rot, double blur) EvaluateMotionEffect(
            ClipEffect eff, double elapsed, double clipDuration, double canvasW, double canvasH)
        {
            // The first parameter is a percentage of the clip length, limited to 1–100 %, over
            // which the effect runs; with a 4 s clip and 50, effDur is 2 s and elapsed 1 s gives p
            // = 0.5.
            double durFrac = Math.Clamp(eff.GetParamValue(StringTable.wji(), 100) / 100.0, 0.01, 1.0);
            double effDur = clipDuration * durFrac;
            // A zero-length clip yields p = 1, so the effect shows its end state instead of
            // dividing by zero.
            double p = effDur > 0 ? Math.Clamp(elapsed / effDur, 0, 1) : 1;

            // Resolve easing curve
            var curve = GetEasingCurveName(eff);
            double eased = EvaluateEasing(p, curve);

            string name = eff.Name ?? string.Empty;

            // ── Zoom In ───────────────────────────────────────────────────────
            if (string.Equals(name, StringTable.uhq(), StringComparison.OrdinalIgnoreCase))
            {
                // The zoom amount is a percentage with a floor of 10, so the scale always changes
                // by at least 0.1; the default 30 runs the scale from 1.0 to 1.3.
                double maxZoom = Math.Max(10, eff.GetParamValue(StringTable.wuj(), 30)) / 100.0;
                double s = 1.0 + eased * maxZoom;
                // The pivot offsets are percentages of half the canvas: on a 1920-wide canvas a
                // value of 50 gives cx = 480, and at s = 1.3 the returned dx is −144.
                double cx = eff.GetParamValue(StringTable.wuk(), 0) / 100.0 * (canvasW / 2.0);
                double cy = eff.GetParamValue(StringTable.wul(), 0) / 100.0 * (canvasH / 2.0);
                // Pan-to-zoom: offset scales with (s-1) so pivot appears to move from
                // clip-centre toward the picked point as zoom increases.
                return (s, dx: -cx * (s - 1), dy: -cy * (s - 1), rot: 0, 0);
            }

            // ── Zoom Out ──────────────────────────────────────────────────────
            if (string.Equals(name, StringTable.uhr(), StringComparison.OrdinalIgnoreCase))
            {
                double maxZoom = Math.Max(10, eff.GetParamValue(StringTable.wuj(), 30)) / 100.0;
                // Mirror of the preceding branch: the scale starts at 1 + maxZoom and eases down
                // to exactly 1.0 at p = 1.
                double s = 1.0 + maxZoom - eased * maxZoom;
                double cx = eff.GetParamValue(StringTable.wuk(), 0) / 100.0 * (canvasW / 2.0);
                double cy = eff.GetParamValue(StringTable.wul(), 0) / 100.0 * (canvasH / 2.0);
                return (s, dx: -cx * (s - 1), dy: -cy * (s - 1), rot: 0, 0);
            }

            // ── Ken Burns ─────────────────────────────────────────────────────
            if (string.Equals(name, StringTable.vyq(), StringComparison.OrdinalIgnoreCase))
            {
                // This branch ignores eased progress and uses raw elapsed seconds; the first value
                // acts as an oscillation frequency, pan as a pixel amplitude, and the scale stays
                // fixed at 1 plus the third value divided by 100.
                double zoom = eff.GetParamValue(StringTable.wum(), 8);
                double pan  = eff.GetParamValue(StringTable.wun(), 15);
                double rot  = eff.GetParamValue(StringTable.wuo(), 8) / 100.0;
                double handheld = eff.GetParamValue(StringTable.wup(), 1.5);
                double scape = 1.0 + rot;
                // Each axis sums two sines at non-integer frequency ratios, so the path wanders
                // without an obvious repeat; the 0.65/0.35 weights cap the offset at ±pan.
                double dx = pan * (0.65 * Math.Sin(2 * Math.PI * zoom * elapsed) + 0.35 * Math.Sin(2 * Math.PI * zoom * 1.618 * elapsed));
                double dy = pan * (0.65 * Math.Cos(2 * Math.PI * zoom * 1.23 * elapsed) + 0.35 * Math.Cos(2 * Math.PI * zoom * 2.17 * elapsed));
                // Rotation is in degrees and peaks at ±handheld because its weights also sum to 1.
                double hhRot = handheld * (0.7 * Math.Sin(2 * Math.PI * zoom * 0.85 * elapsed) + 0.3 * Math.Sin(2 * Math.PI * zoom * 1.414 * elapsed));
                return (scape, dx, dy, hhRot, 0);
            }

            // ── Flash In ─────────────────────────────────────────────────────
            if (string.Equals(name, StringTable.vyp(), StringComparison.OrdinalIgnoreCase))
            {
                // No geometric transform; the caller checks the effect name separately for the overlay.
                return (1, 0, 0, 0, 0);
            }
            // ── Camera Shake ──────────────────────────────────────────────
            // Preview implementation for camera-shake so timeline preview includes this effect.
            if (string.Equals(name, StringTable.vxq(), StringComparison.OrdinalIgnoreCase))
            {
                // Nested GetParamValue calls make the second key the fallback for the first, so
                // either parameter name is honoured; the same pattern is used for speed and blur.
                double intensity = Math.Clamp(eff.GetParamValue(StringTable.wuq(), eff.GetParamValue(StringTable.wur(), 50)) / 100.0, 0.0, 1.0);
                double maxOffset = Math.Clamp(eff.GetParamValue(StringTable.wus(), 12), 0, 60);
                double speed = Math.Clamp(eff.GetParamValue(StringTable.wut(), eff.GetParamValue(StringTable.tpl(), 6)), 1, 20);
                double smoothness = Math.Clamp(eff.GetParamValue(StringTable.wuu(), 30) / 100.0, 0.0, 1.0);

                // Use deterministic pseudo-noise from elapsed time.
                // Camera-shake: sharp discrete jumps, like a cat walking on a keyboard
                if (intensity > 0.01)
                {
                    // Each window produces a full jump or a brief pause
                    double windowIdx = elapsed * speed;
                    // Floor(windowIdx * 7) changes 7 × speed times per second, and the
                    // large-multiplier sine acts as a hash, giving one pseudo-random seed per step
                    // that is deterministic for a given time.
                    double windowSeed = Math.Sin(Math.Floor(windowIdx * 7) * 43758.5453);
                    // Subtracting the floor also maps negative sines into 0–1, e.g. −0.3 becomes
                    // 0.7.
                    windowSeed = windowSeed - Math.Floor(windowSeed); // 0-1
                    // Only fire a jump in ~48% of windows
                    bool jumping = windowSeed > 0.52;
                    // With defaults (offset 12, intensity 0.5) a jump moves 10.8 px horizontally;
                    // the sign comes from a continuous sine of windowIdx, so it can flip within a
                    // single step.
                    if (jumping)
                    {
                        // Max amplitude proportional to intensity, but with a hard step
                        double jmag = maxOffset * intensity * 1.8;
                        // Sign alternates based on window position
                        double sign = Math.Sin(windowIdx * 29.0) > 0 ? 1.0 : -1.0;
                        double sx = sign * jmag;
                        double sy = 0; // keep vertical stable; remove big pitch tilt
                        double scale = 1.0; // no zoom pulsing on jump
                        double srot = 0;    // no rotation
                        return (scale, sx, sy, srot, 0);
                    }
                    // Between jumps: completely still (the eerie pause)
                    return (1.0, 0, 0, 0, 0);
                }

                // Intensity at or below 1 % disables the shake entirely.
                return (1.0, 0, 0, 0, 0);
            }

            // ── Blur In / Blur Out ──────────────────────────────────────────
            if (string.Equals(name, StringTable.uhn(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, StringTable.uho(), StringComparison.OrdinalIgnoreCase))
            {
                // Start blur is limited to 1–100; the uho() name eases blur from that value down
                // to 0, and the uhn() name eases it from 0 up to that value.
                double startBlur = Math.Clamp(eff.GetParamValue(StringTable.wuv(), eff.GetParamValue(StringTable.wuw(), 30)), 1, 100);
                double isOut = string.Equals(name, StringTable.uho(), StringComparison.OrdinalIgnoreCase) ? 1.0 : 0.0;
                // One variant goes from startBlur down to 0, the other from 0 up to startBlur
                double blur = isOut > 0.5 ? startBlur * (1.0 - eased) : startBlur * eased;
                return (1.0, 0, 0, 0, Math.Max(0, blur));
            }

            // All other effects: no visual transform
            return (1, 0, 0, 0, 0);
        }

        /// <summary>
        /// Evaluates the envelope of the strobe effect at a given elapsed time.
        /// Returns 1.0 when the strobe flash is bright, 0.0 when dark.
        /// </summary>
        public static double EvaluateStrobeEnvelope(ClipEffect eff, double elapsed)
        {
            // Zero or negative time and near-zero intensity both return dark, so a strobe never
            // lights before its start.
            if (elapsed <= 0) return 0;
            double intensity = System.Math.Clamp(eff.GetParamValue(StringTable.wuz(), 85) / 100.0, 0, 1);
            if (intensity <= 0.001) return 0;

            // Flash rate is 0.1-60 per second
            double fps = System.Math.Clamp(eff.GetParamValue(StringTable.wva(), 8), 0.1, 60.0);
            double period = 1.0 / fps;
            // Flash length, attack and release are given in milliseconds; the length is capped at
            // one period so flashes never overlap, and attack and release are capped at the flash
            // length.
            double dur = System.Math.Clamp(eff.GetParamValue(StringTable.wvb(), 60) / 1000.0, 0.001, period);
            double attack = System.Math.Clamp(eff.GetParamValue(StringTable.wkc(), 20) / 1000.0, 0, dur);
            double release = System.Math.Clamp(eff.GetParamValue(StringTable.wkb(), 40) / 1000.0, 0, dur);
            // phase is elapsed modulo period; at 8 flashes/s the period is 0.125 s, and with the
            // default 60 ms length the light is off for the remaining 65 ms.
            double phase = elapsed - System.Math.Floor(elapsed / period) * period;

            if (phase >= dur) return 0;

            // Envelope: eased attack and release within each flash
            double env;
            // Attack and release ratios above 1 saturate because EvaluateEasing clamps its input,
            // so mid-flash the envelope is 1; at phase 0.01 s with a 20 ms attack, the attack
            // factor is eased(0.5).
            if (attack > 0.0001)
                env = EvaluateEasing(phase / attack, StringTable.wvc());
            else
                env = 1.0;
            if (release > 0.0001)
                env *= EvaluateEasing((dur - phase) / release, StringTable.wvc());
            return System.Math.Clamp(env * intensity, 0, 1);
        }

        /// <summary>
        /// The curve name is trimmed and lower-cased before comparison, so only table entries that
        /// are already lower-case can match; null or unknown names fall to the cosine curve, which
        /// gives 0.5 at p = 0.5.
        /// </summary>
        public static double EvaluateEasing(double p, string curve)
        {
            p = Math.Clamp(p, 0, 1);
            string? c = curve?.Trim().ToLowerInvariant();
            return c switch
            {
                _ when c == StringTable.wvd() => p,
                _ when c == StringTable.wve() => Math.Sin(p * Math.PI * 0.5),
                _ when c == StringTable.wvf() => 1 - Math.Cos(p * Math.PI * 0.5),
                _ when c == StringTable.wvg() => p < 0.5 ? 4 * p * p * p : 1 - Math.Pow(-2 * p + 2, 3) / 2,
                _ when c == StringTable.wvh() => BounceEaseOut(p),
                _ when c == StringTable.wvi() => ElasticEaseOut(p),
                _        => 0.5 * (1 - Math.Cos(p * Math.PI))
            };
        }
        /// <summary>
        /// Four parabolic arcs joined at p = 1/2.75, 2/2.75 and 2.5/2.75; the last arc lands
        /// exactly on 1 at p = 1.
        /// </summary>
        private static double BounceEaseOut(double p)
        {
            // Standard bounce ease-out
            const double n1 = 7.5625; const double d1 = 2.75;
            if (p < 1 / d1) return n1 * p * p;
            if (p < 2 / d1) { double t = p - 1.5 / d1; return n1 * t * t + 0.75; }
            if (p < 2.5 / d1) { double t = p - 2.25 / d1; return n1 * t * t + 0.9375; }
            double t2 = p - 2.625 / d1; return n1 * t2 * t2 + 0.984375;
        }
        /// <summary>
        /// For p between 0 and 1 the result oscillates around 1 and overshoots it, so callers
        /// needing 0–1 must clamp.
        /// </summary>
        private static double ElasticEaseOut(double p)
        {
            // Standard elastic ease-out
            if (p <= 0) return 0;
            if (p >= 1) return 1;
            return Math.Pow(2, -10 * p) * Math.Sin((p * 10 - 0.75) * (2 * Math.PI / 3)) + 1;
        }


        /// <summary>Returns the easing curve name for an effect, reading from the Curve param if present.</summary>
        public static string GetEasingCurveName(ClipEffect eff)
        {
            // Prefer the Curve combo param if it exists
            EffectParameter? curveParam = eff.GetParam(StringTable.wvj()) ?? eff.GetParam(StringTable.wvk());
            // With neither curve parameter present, the uov() default name is returned.
            if (curveParam == null) return StringTable.uov();
            // The selected option is returned raw; trimming and case folding happen later in
            // EvaluateEasing.
            if (!string.IsNullOrWhiteSpace(curveParam.SelectedOption)) return curveParam.SelectedOption;
            // Fall back to numeric index
            int idx = (int)Math.Clamp(Math.Round(curveParam.Value), 0, 6);
            return idx switch { 1 => StringTable.uou(), 2 => StringTable.wvl(), 3 => StringTable.wvm(), 4 => StringTable.wvn(), 5 => StringTable.vbr(), 6 => StringTable.wvo(), _ => StringTable.uov() };
        }
    }
}
