/*
 * Maps a normalized time t to an eased progress value using sine, quad, cubic, quart, expo, circ,
 * back, elastic and bounce curves, each in in, out and in-out forms. Ease and EaseIn clamp t to
 * [0,1], then pick a curve by testing the lowercased name for substrings and returning on the
 * first hit. The individual curve methods are public and do not clamp t themselves. Each curve
 * returns 0 at t=0 and 1 at t=1, up to floating-point rounding, while the back and elastic curves
 * leave that range in between.
 */
using System;

namespace WelvoVan.Services;

public static class EasingEquations
{
    // back overshoot constants
    private const double BackOvershoot = 1.70158;
    private const double BackOvershootPlusOne = 2.70158;
    private const double BackInOutOvershoot = 2.5949095;

    // entry point
    public static double Ease(string easingName, double t)
    {
        // A blank name falls back to cubic out, the same curve as an unmatched name at the end.
        t = Math.Clamp(t, 0.0, 1.0);
        if (string.IsNullOrWhiteSpace(easingName))
            return EaseCubicOut(t);

        // Lowercasing makes the substring checks ignore case for lowercase keys. The first key
        // found decides the curve, so when one key contains another, the containing key must be
        // tested first or it can never match.
        string e = easingName.ToLowerInvariant();

        if (e.Contains(q.ahb.wvd())) return t;
        
        if (e.Contains(q.ahb.yfg())) return EaseBackInOut(t);
        if (e.Contains(q.ahb.yfh())) return EaseBackIn(t);
        if (e.Contains(q.ahb.yfi())) return EaseBackOut(t);

        if (e.Contains(q.ahb.yfj())) return EaseElasticInOut(t);
        if (e.Contains(q.ahb.yfk())) return EaseElasticIn(t);
        if (e.Contains(q.ahb.wvi())) return EaseElasticOut(t);

        if (e.Contains(q.ahb.yfl())) return EaseBounceInOut(t);
        if (e.Contains(q.ahb.yfm())) return EaseBounceIn(t);
        if (e.Contains(q.ahb.wvh())) return EaseBounceOut(t);

        if (e.Contains(q.ahb.yfn())) return EaseSineInOut(t);
        if (e.Contains(q.ahb.yfo())) return EaseSineIn(t);
        if (e.Contains(q.ahb.yfp())) return EaseSineOut(t);

        if (e.Contains(q.ahb.yfq())) return EaseQuadInOut(t);
        if (e.Contains(q.ahb.yfr())) return EaseQuadIn(t);
        if (e.Contains(q.ahb.yfs())) return EaseQuadOut(t);

        if (e.Contains(q.ahb.yft())) return EaseCubicInOut(t);
        if (e.Contains(q.ahb.yfu())) return EaseCubicIn(t);
        if (e.Contains(q.ahb.yfv())) return EaseCubicOut(t);

        if (e.Contains(q.ahb.yfw())) return EaseQuartInOut(t);
        if (e.Contains(q.ahb.yfx())) return EaseQuartIn(t);
        if (e.Contains(q.ahb.yfy())) return EaseQuartOut(t);

        if (e.Contains(q.ahb.yfz())) return EaseExpoInOut(t);
        if (e.Contains(q.ahb.yga())) return EaseExpoIn(t);
        if (e.Contains(q.ahb.ygb())) return EaseExpoOut(t);

        if (e.Contains(q.ahb.ygc())) return EaseCircInOut(t);
        if (e.Contains(q.ahb.ygd())) return EaseCircIn(t);
        if (e.Contains(q.ahb.yge())) return EaseCircOut(t);

        // Names that match no key get the same default as a blank name.
        return EaseCubicOut(t);
    }

    // entry point in
    public static double EaseIn(string easingName, double t)
    {
        // Only in curves are returned here; a blank or unmatched name gives cubic in.
        t = Math.Clamp(t, 0.0, 1.0);
        if (string.IsNullOrWhiteSpace(easingName))
            return EaseCubicIn(t);

        string e = easingName.ToLowerInvariant();

        if (e.Contains(q.ahb.wvd())) return t;
        
        // Each key tested here is one that Ease maps to an out curve (for example, yfp selects
        // EaseSineOut there), yet here it selects the matching in curve.
        if (e.Contains(q.ahb.yfp())) return EaseSineIn(t);
        if (e.Contains(q.ahb.yfs())) return EaseQuadIn(t);
        if (e.Contains(q.ahb.yfv())) return EaseCubicIn(t);
        if (e.Contains(q.ahb.yfy())) return EaseQuartIn(t);
        if (e.Contains(q.ahb.ygb())) return EaseExpoIn(t);
        if (e.Contains(q.ahb.yge())) return EaseCircIn(t);
        if (e.Contains(q.ahb.yfi())) return EaseBackIn(t);
        if (e.Contains(q.ahb.wvi())) return EaseElasticIn(t);
        if (e.Contains(q.ahb.wvh())) return EaseBounceIn(t);

        return EaseCubicIn(t);
    }

    // sine easing equations
    public static double EaseSineIn(double t) { return 1.0 - Math.Cos(t * Math.PI / 2.0); }
    public static double EaseSineOut(double t) { return Math.Sin(t * Math.PI / 2.0); }
    public static double EaseSineInOut(double t) { return -(Math.Cos(Math.PI * t) - 1.0) / 2.0; }

    // quad
    public static double EaseQuadIn(double t) { return t * t; }
    public static double EaseQuadOut(double t) { return 1.0 - (1.0 - t) * (1.0 - t); }
    /// <summary>
    /// Both halves meet at t=0.5: 2·0.25 = 0.5 and 1 − 1²/2 = 0.5, so the curve has no jump.
    /// </summary>
    public static double EaseQuadInOut(double t) { return t < 0.5 ? 2.0 * t * t : 1.0 - Math.Pow(-2.0 * t + 2.0, 2) / 2.0; }

    // cubic
    public static double EaseCubicIn(double t) { return t * t * t; }
    public static double EaseCubicOut(double t) { return 1.0 - Math.Pow(1.0 - t, 3); }
    /// <summary>
    /// At t=0.25 the first half gives 4·0.015625 = 0.0625.
    /// </summary>
    public static double EaseCubicInOut(double t) { return t < 0.5 ? 4.0 * t * t * t : 1.0 - Math.Pow(-2.0 * t + 2.0, 3) / 2.0; }

    // quart
    public static double EaseQuartIn(double t) { return t * t * t * t; }
    public static double EaseQuartOut(double t) { return 1.0 - Math.Pow(1.0 - t, 4); }
    public static double EaseQuartInOut(double t) { return t < 0.5 ? 8.0 * Math.Pow(t, 4) : 1.0 - Math.Pow(-2.0 * t + 2.0, 4) / 2.0; }

    // expo exponential easings
    public static double EaseExpoIn(double t) { return t == 0.0 ? 0.0 : Math.Pow(2, 10 * t - 10); }
    public static double EaseExpoOut(double t) { return t >= 1.0 ? 1.0 : 1.0 - Math.Pow(2, -10 * t); }
    public static double EaseExpoInOut(double t) { if (t <= 0.0) return 0.0; if (t >= 1.0) return 1.0; return t < 0.5 ? Math.Pow(2, 20 * t - 10) / 2.0 : (2.0 - Math.Pow(2, -20 * t + 10)) / 2.0; }

    // circ circular easings
    public static double EaseCircIn(double t) { return 1.0 - Math.Sqrt(1.0 - Math.Pow(t, 2)); }
    public static double EaseCircOut(double t) { return Math.Sqrt(1.0 - Math.Pow(t - 1.0, 2)); }
    public static double EaseCircInOut(double t) { return t < 0.5 ? (1.0 - Math.Sqrt(1.0 - Math.Pow(2.0 * t, 2))) / 2.0 : (Math.Sqrt(1.0 - Math.Pow(-2.0 * t + 2.0, 2)) + 1.0) / 2.0; }

    // back overshoot easings
    public static double EaseBackIn(double t) { return BackOvershootPlusOne * t * t * t - BackOvershoot * t * t; }
    public static double EaseBackOut(double t) { return 1.0 + BackOvershootPlusOne * Math.Pow(t - 1.0, 3) + BackOvershoot * Math.Pow(t - 1.0, 2); }
    public static double EaseBackInOut(double t) { return t < 0.5 ? (Math.Pow(2.0 * t, 2) * ((BackInOutOvershoot + 1.0) * 2.0 * t - BackInOutOvershoot)) / 2.0 : (Math.Pow(2.0 * t - 2.0, 2) * ((BackInOutOvershoot + 1.0) * (t * 2.0 - 2.0) + BackInOutOvershoot) + 2.0) / 2.0; }

    // elastic springy easings
    public static double EaseElasticIn(double t) { if (t <= 0.0) return 0.0; if (t >= 1.0) return 1.0; return -Math.Pow(2, 10 * t - 10) * Math.Sin((t * 10.0 - 10.75) * ((2.0 * Math.PI) / 3.0)); }
    public static double EaseElasticOut(double t) { if (t <= 0.0) return 0.0; if (t >= 1.0) return 1.0; return Math.Pow(2, -10 * t) * Math.Sin((t * 10.0 - 0.75) * ((2.0 * Math.PI) / 3.0)) + 1.0; }
    /// <summary>
    /// c15 = 2π/4.5 gives the in-out form a longer oscillation period than the 2π/3 used by the
    /// single-sided forms.
    /// </summary>
    public static double EaseElasticInOut(double t) { if (t <= 0.0) return 0.0; if (t >= 1.0) return 1.0; double c15 = ((2.0 * Math.PI) / 4.5); return t < 0.5 ? -(Math.Pow(2, 20 * t - 10) * Math.Sin((20.0 * t - 11.125) * c15)) / 2.0 : (Math.Pow(2, -20 * t + 10) * Math.Sin((20.0 * t - 11.125) * c15)) / 2.0 + 1.0; }

    // bounce easings
    public static double EaseBounceOut(double t) { const double n1 = 7.5625; const double d1 = 2.75; if (t < 1.0 / d1) return n1 * t * t; if (t < 2.0 / d1) return n1 * (t -= 1.5 / d1) * t + 0.75; if (t < 2.5 / d1) return n1 * (t -= 2.25 / d1) * t + 0.9375; return n1 * (t -= 2.625 / d1) * t + 0.984375; }
    /// <summary>
    /// Mirrors bounce-out in both axes, so the bounces happen at the start.
    /// </summary>
    public static double EaseBounceIn(double t) { return 1.0 - EaseBounceOut(1.0 - t); }
    /// <summary>
    /// Each half replays bounce-out over half the time and half the height, joining at 0.5.
    /// </summary>
    public static double EaseBounceInOut(double t) { return t < 0.5 ? (1.0 - EaseBounceOut(1.0 - 2.0 * t)) / 2.0 : (1.0 + EaseBounceOut(2.0 * t - 1.0)) / 2.0; }
}
