/*
 * Turns a graphic clip's animation settings and a playback progress value into WPF render state on
 * one element: RenderTransform, Opacity, Effect and Clip. ApplyAnimation splits progress into an
 * entry phase ending at entryEnd, a hold phase, and an exit phase from exitStart to 1. It
 * normalizes progress within the active phase, eases it through EasingEquations.Ease, and lets one
 * of three ref-parameter helpers overwrite identity defaults for translation, scale, rotation,
 * opacity and blur strength. The values are composed into a TransformGroup, after which
 * ApplyBlurEffect and ApplyClipping set the effect and clip from the phase's animation type.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using WelvoVan.Models;

namespace WelvoVan.Services;

public static class TextAnimationEngine
{
    /// <summary>
    /// The fixed seed makes the jitter sequence repeat between runs. Every draw advances this
    /// shared generator, though, so the offsets one element gets depend on how many jitter frames
    /// any element rendered before it.
    /// </summary>
    private static readonly Random JitterRandom = new Random(42);

    // apply preview animations
    public static void ApplyAnimation(FrameworkElement element, GraphicClipData g, double progress, double clipDurationSeconds = 5.0)
    {
        // A null element or null data leaves the element exactly as it was.
        if (element == null || g == null) return;

        // A null type falls back to the vex key, and the checks below treat that key (in any case)
        // or a blank value as no animation.
        string entryType = g.AnimationType ?? q.ahb.vex();
        string exitType = g.AnimationExitType ?? q.ahb.vex();

        bool hasEntry = !string.IsNullOrWhiteSpace(entryType) && !entryType.Equals(q.ahb.vex(), StringComparison.OrdinalIgnoreCase);
        bool hasExit = !string.IsNullOrWhiteSpace(exitType) && !exitType.Equals(q.ahb.vex(), StringComparison.OrdinalIgnoreCase);

        // With no entry and no exit, the element is reset to an untransformed, fully opaque state
        // with no effect or clip.
        if (!hasEntry && !hasExit)
        {
            element.RenderTransform = null;
            element.Opacity = 1.0;
            element.Effect = null;
            element.Clip = null;
            return;
        }

        // render hinting settings
        element.UseLayoutRounding = false;
        element.SnapsToDevicePixels = false;
        RenderOptions.SetBitmapScalingMode(element, BitmapScalingMode.Fant);
        RenderOptions.SetClearTypeHint(element, ClearTypeHint.Enabled);

        string easing = g.AnimationEasing ?? q.ahb.ygf();

        // Example: AnimationEndPercent 30 gives entryEnd 0.3. A value of 0 is raised to 0.05 and
        // 100 is lowered to 0.95, so the entry phase is never empty or the whole clip.
        double entryEnd = Math.Clamp(g.AnimationEndPercent / 100.0, 0.05, 0.95);
        // The lower bound of entryEnd keeps the exit phase from starting before the entry phase
        // ends. Example: 20% with entryEnd 0.3 becomes 0.3.
        double exitStart = Math.Clamp(g.AnimationExitStartPercent / 100.0, entryEnd, 0.99);

        // These are identity values; each helper overwrites only the fields its animation type
        // uses.
        double translateX = 0.0;
        double translateY = 0.0;
        double scaleX = 1.0;
        double scaleY = 1.0;
        double rotationDegrees = 0.0;
        double opacity = 1.0;
        double blurHeight = 0.0;

        if (progress <= entryEnd && hasEntry)
        {
            // Example: entryEnd 0.3 and progress 0.15 give pos 0.5, opacity 0.7 and blurHeight 1 −
            // 0.625 = 0.375. Opacity reaches 1 at pos≈0.714 and blur reaches 0 at pos 0.8.
            double pos = Math.Clamp(progress / entryEnd, 0.0, 1.0);
            double eased = EasingEquations.Ease(easing, pos);

            opacity = Math.Clamp(pos * 1.4, 0.0, 1.0);
            blurHeight = 1.0 - Math.Clamp(pos * 1.25, 0.0, 1.0);

            // The helper gets both the eased value for motion and the linear pos for time-driven
            // effects.
            ApplyEntryTransformParams(entryType, eased, pos,
                ref translateX, ref translateY, ref scaleX, ref scaleY, ref rotationDegrees, ref opacity, ref blurHeight);
        }
        else if (progress < exitStart || !hasExit)
        {
            opacity = 1.0;
            if (hasEntry)
            {
                // Raw clip progress is passed rather than a phase position, so continuous motions
                // run on overall clip time.
                ApplyTransformPhase2Params(entryType, progress,
                    ref translateX, ref translateY, ref scaleX, ref scaleY, ref rotationDegrees, ref opacity);
            }
        }
        else
        {
            // Example: exitStart 0.8 and progress 0.9 give pos 0.5, opacity 0.375 and blurHeight
            // 0.75.
            double pos = Math.Clamp((progress - exitStart) / Math.Max(0.01, 1.0 - exitStart), 0.0, 1.0);
            double eased = EasingEquations.Ease(easing, pos);

            opacity = Math.Clamp(1.0 - (pos * 1.25), 0.0, 1.0);
            blurHeight = Math.Clamp(pos * 1.5, 0.0, 1.0);

            ApplyExitTransformParams(hasExit ? exitType : (hasEntry ? entryType : q.ahb.vbz()), eased, pos,
                ref translateX, ref translateY, ref scaleX, ref scaleY, ref rotationDegrees, ref opacity, ref blurHeight);
        }

        // Blur and clipping follow the exit type from exitStart onward and the entry type before
        // that.
        string activeType = (hasExit && progress >= exitStart) ? exitType : entryType;

        // WPF applies TransformGroup children in order, so scaling and rotation happen first and
        // the translation is not scaled or rotated.
        TransformGroup transformGroup = new TransformGroup();

        if (Math.Abs(scaleX - 1.0) > 0.0001 || Math.Abs(scaleY - 1.0) > 0.0001)
        {
            // RenderTransformOrigin is assigned only when a scale or rotation is present;
            // otherwise the element keeps whatever origin it had.
            element.RenderTransformOrigin = new Point(0.5, 0.5);
            transformGroup.Children.Add(new ScaleTransform(scaleX, scaleY));
        }

        if (Math.Abs(rotationDegrees) > 0.0001)
        {
            // This origin replaces the centre origin set for scaling, because the whole group
            // shares one origin.
            if (activeType.StartsWith(q.ahb.ygg(), StringComparison.OrdinalIgnoreCase))
            {
                element.RenderTransformOrigin = new Point(0.5, 0.0);
            }
            else
            {
                element.RenderTransformOrigin = new Point(0.5, 0.5);
            }

            transformGroup.Children.Add(new RotateTransform(rotationDegrees));
        }

        if (Math.Abs(translateX) > 0.0001 || Math.Abs(translateY) > 0.0001)
        {
            transformGroup.Children.Add(new TranslateTransform(translateX, translateY));
        }

        // An empty group is replaced by null so that no identity transform is attached.
        element.RenderTransform = transformGroup.Children.Count > 0 ? transformGroup : null;
        // The clamp is needed because helpers can push opacity out of range, for example opacity =
        // eased under a back curve that exceeds 1.
        element.Opacity = Math.Clamp(opacity, 0.0, 1.0);

        ApplyBlurEffect(element, activeType, progress, blurHeight);
        ApplyClipping(element, activeType, progress);
    }

    /// <summary>
    /// Because eased runs from 0 to 1, inverse runs from 1 to 0, so offsets start at full distance
    /// and reach rest at the end of entry. The first matching type returns; an unmatched type keeps
    /// the caller's defaults, including its opacity and blur ramps.
    /// </summary>
    private static void ApplyEntryTransformParams(string type, double eased, double t, 
        ref double tx, ref double ty, ref double sx, ref double sy, ref double rotation, ref double opacity, ref double blurHeight)
    {
        double inverse = 1.0 - eased;

        // Example: eased 0.5 gives tx = −140, halfway from −280 to 0.
        if (type.Equals(q.ahb.vrc(), StringComparison.OrdinalIgnoreCase)) { tx = -inverse * 280.0; return; }
        if (type.Equals(q.ahb.vrb(), StringComparison.OrdinalIgnoreCase)) { tx = inverse * 280.0; return; }
        if (type.Equals(q.ahb.vrd(), StringComparison.OrdinalIgnoreCase)) { ty = inverse * 240.0; return; }
        if (type.Equals(q.ahb.vre(), StringComparison.OrdinalIgnoreCase)) { ty = -inverse * 240.0; return; }

        if (type.Equals(q.ahb.vxa(), StringComparison.OrdinalIgnoreCase)) { tx = -inverse * 650.0; sx = 0.9 + 0.1 * eased; return; }
        if (type.Equals(q.ahb.vxc(), StringComparison.OrdinalIgnoreCase)) { tx = inverse * 650.0; sx = 0.9 + 0.1 * eased; return; }
        // At t=0.5 blurHeight is 0.75·1.8 = 1.35; values above 1 are capped by the clamp in
        // ApplyBlurEffect.
        if (type.Equals(q.ahb.vxd(), StringComparison.OrdinalIgnoreCase)) { tx = inverse * 950.0; blurHeight = (1.0 - Math.Pow(t, 2)) * 1.8; return; }
        if (type.Equals(q.ahb.vxf(), StringComparison.OrdinalIgnoreCase)) { tx = -inverse * 950.0; blurHeight = (1.0 - Math.Pow(t, 2)) * 1.8; return; }
        if (type.Equals(q.ahb.vxi(), StringComparison.OrdinalIgnoreCase)) { ty = -inverse * 450.0; return; }

        // The scale grows from 0.1 to 1, and between t 0.65 and 0.9 a sine bump adds up to 0.09.
        // The bump peaks at t=0.775.
        if (type.Equals(q.ahb.vxm(), StringComparison.OrdinalIgnoreCase))
        {
            double factor = 0.1 + 0.9 * eased;
            if (t > 0.65 && t < 0.9)
            {
                double pop = Math.Sin((t - 0.65) / 0.25 * Math.PI);
                factor += pop * 0.09;
            }
            // The 0.01 floor keeps the scale positive when the eased value undershoots.
            sx = Math.Max(0.01, factor);
            sy = Math.Max(0.01, factor);
            return;
        }

        if (type.Equals(q.ahb.vwz(), StringComparison.OrdinalIgnoreCase))
        {
            double factor = 0.7 + 0.3 * eased;
            sx = factor; sy = factor;
            return;
        }

        if (type.Equals(q.ahb.vxj(), StringComparison.OrdinalIgnoreCase))
        {
            // The scale starts at 2.4× and shrinks to 1.
            double factor = 2.4 - 1.4 * eased;
            sx = Math.Max(0.01, factor);
            sy = Math.Max(0.01, factor);
            return;
        }

        if (type.Equals(q.ahb.vwy(), StringComparison.OrdinalIgnoreCase))
        {
            // The element spins from −360° to 0° while scaling from 0.25 to 1.
            rotation = -inverse * 360.0;
            double factor = 0.25 + 0.75 * eased;
            sx = factor; sy = factor;
            return;
        }

        // The swing shrinks with inverse. Example: inverse 0.5 gives sin(1.5π)·0.5·35 = −17.5°.
        if (type.Equals(q.ahb.vxg(), StringComparison.OrdinalIgnoreCase)) { rotation = Math.Sin(inverse * Math.PI * 3.0) * inverse * 35.0; return; }
        // Scale runs from about 0 (floored to 0.01) at the start to 1 at the end, like a card
        // turning to face forward.
        if (type.Equals(q.ahb.vxk(), StringComparison.OrdinalIgnoreCase)) { sy = Math.Max(0.01, Math.Abs(Math.Cos(inverse * Math.PI / 2.0))); return; }
        if (type.Equals(q.ahb.vxl(), StringComparison.OrdinalIgnoreCase)) { sx = Math.Max(0.01, Math.Abs(Math.Cos(inverse * Math.PI / 2.0))); return; }
        
        if (type.Equals(q.ahb.vxp(), StringComparison.OrdinalIgnoreCase))
        {
            rotation = inverse * 90.0;
            ty = -inverse * 220.0;
            double factor = 0.4 + 0.6 * eased;
            sx = factor; sy = factor;
            return;
        }

        // Setting opacity to eased replaces the caller's linear opacity ramp.
        if (type.Equals(q.ahb.vbz(), StringComparison.OrdinalIgnoreCase) || type.Equals(q.ahb.vew(), StringComparison.OrdinalIgnoreCase)) { opacity = eased; return; }
        if (type.Equals(q.ahb.vxs(), StringComparison.OrdinalIgnoreCase))
        {
            // Because && binds tighter than ||, the sine flicker test applies only while t ≤ 0.82;
            // after that the glow is always on. While off, opacity is 0.05.
            bool glow = Math.Sin(t * 85.0) > -0.2 && Math.Sin(t * 190.0) > 0.1 || t > 0.82;
            opacity = glow ? Math.Clamp(t * 1.5, 0.2, 1.0) : 0.05;
            return;
        }
        // Uses expo-out of the linear position and ignores the chosen easing.
        if (type.Equals(q.ahb.vxt(), StringComparison.OrdinalIgnoreCase)) { opacity = EasingEquations.EaseExpoOut(t); return; }
        if (type.Equals(q.ahb.vxu(), StringComparison.OrdinalIgnoreCase)) { ty = inverse * 120.0; return; }
        if (type.Equals(q.ahb.vxo(), StringComparison.OrdinalIgnoreCase)) { ty = -inverse * 120.0; return; }
    }

    /// <summary>
    /// The exit counterpart: here eased grows from 0, so displacement starts at rest and grows to
    /// full distance.
    /// </summary>
    private static void ApplyExitTransformParams(string type, double eased, double t, 
        ref double tx, ref double ty, ref double sx, ref double sy, ref double rotation, ref double opacity, ref double blurHeight)
    {
        if (type.Equals(q.ahb.vrc(), StringComparison.OrdinalIgnoreCase)) { tx = eased * 320.0; return; }
        if (type.Equals(q.ahb.vrb(), StringComparison.OrdinalIgnoreCase)) { tx = -eased * 320.0; return; }
        if (type.Equals(q.ahb.vrd(), StringComparison.OrdinalIgnoreCase)) { ty = -eased * 260.0; return; }
        if (type.Equals(q.ahb.vre(), StringComparison.OrdinalIgnoreCase)) { ty = eased * 260.0; return; }

        if (type.Equals(q.ahb.vxa(), StringComparison.OrdinalIgnoreCase))
        {
            tx = eased * 700.0;
            sx = Math.Max(0.01, 1.0 - 0.15 * eased);
            return;
        }
        if (type.Equals(q.ahb.vxc(), StringComparison.OrdinalIgnoreCase))
        {
            tx = -eased * 700.0;
            sx = Math.Max(0.01, 1.0 - 0.15 * eased);
            return;
        }
        if (type.Equals(q.ahb.vxd(), StringComparison.OrdinalIgnoreCase))
        {
            tx = -eased * 1050.0;
            blurHeight = eased * 2.2;
            return;
        }
        if (type.Equals(q.ahb.vxf(), StringComparison.OrdinalIgnoreCase))
        {
            tx = eased * 1050.0;
            blurHeight = eased * 2.2;
            return;
        }
        if (type.Equals(q.ahb.vxi(), StringComparison.OrdinalIgnoreCase)) { ty = eased * 500.0; return; }

        if (type.Equals(q.ahb.vxm(), StringComparison.OrdinalIgnoreCase))
        {
            // The scale shrinks to 0.05 at the end of exit.
            double factor = Math.Max(0.01, 1.0 - eased * 0.95);
            sx = factor; sy = factor;
            return;
        }

        if (type.Equals(q.ahb.vwz(), StringComparison.OrdinalIgnoreCase))
        {
            double factor = 1.0 + eased * 0.35;
            sx = factor; sy = factor;
            return;
        }

        if (type.Equals(q.ahb.vxj(), StringComparison.OrdinalIgnoreCase))
        {
            double factor = Math.Max(0.01, 1.0 - eased * 0.95);
            sx = factor; sy = factor;
            return;
        }

        if (type.Equals(q.ahb.vwy(), StringComparison.OrdinalIgnoreCase))
        {
            // The element spins a full turn while shrinking to 0.25.
            rotation = eased * 360.0;
            double factor = Math.Max(0.01, 1.0 - eased * 0.75);
            sx = factor; sy = factor;
            return;
        }

        // The swing decays through (1 − eased) while the element drops 100 pixels.
        if (type.Equals(q.ahb.vxg(), StringComparison.OrdinalIgnoreCase)) { rotation = Math.Sin(eased * Math.PI * 2.0) * (1.0 - eased) * 35.0; ty = eased * 100.0; return; }
        if (type.Equals(q.ahb.vxk(), StringComparison.OrdinalIgnoreCase)) { sy = Math.Max(0.01, Math.Abs(Math.Cos(eased * Math.PI / 2.0))); return; }
        if (type.Equals(q.ahb.vxl(), StringComparison.OrdinalIgnoreCase)) { sx = Math.Max(0.01, Math.Abs(Math.Cos(eased * Math.PI / 2.0))); return; }
        
        if (type.Equals(q.ahb.vxp(), StringComparison.OrdinalIgnoreCase))
        {
            rotation = -eased * 90.0;
            ty = eased * 250.0;
            double factor = Math.Max(0.01, 1.0 - eased * 0.6);
            sx = factor; sy = factor;
            return;
        }

        if (type.Equals(q.ahb.vbz(), StringComparison.OrdinalIgnoreCase) || type.Equals(q.ahb.vew(), StringComparison.OrdinalIgnoreCase)) { opacity = 1.0 - eased; return; }
        if (type.Equals(q.ahb.vxs(), StringComparison.OrdinalIgnoreCase))
        {
            // The flicker turns off for good at t 0.75; while on, opacity falls linearly as 1 − t.
            bool flicker = Math.Sin(t * 70.0) > 0.0 && t < 0.75;
            opacity = flicker ? (1.0 - t) : 0.0;
            return;
        }
        // Example: t=0.5 gives 1 − (1 − 2^(−5)) = 0.03125, so the element is nearly gone by
        // mid-exit.
        if (type.Equals(q.ahb.vxt(), StringComparison.OrdinalIgnoreCase)) { opacity = Math.Max(0.0, 1.0 - EasingEquations.EaseExpoOut(t)); return; }
        if (type.Equals(q.ahb.vxn(), StringComparison.OrdinalIgnoreCase)) { blurHeight = eased * 2.5; return; }
        if (type.Equals(q.ahb.vxv(), StringComparison.OrdinalIgnoreCase)) { tx = eased * 180.0; blurHeight = eased * 3.0; return; }
        if (type.Equals(q.ahb.vxu(), StringComparison.OrdinalIgnoreCase)) { ty = -eased * 140.0; return; }
        if (type.Equals(q.ahb.vxo(), StringComparison.OrdinalIgnoreCase)) { ty = eased * 140.0; return; }
        
        // An unmatched type continues its hold-phase motion, with exit time mapped onto 0.75–1.0.
        // Example: t 0.4 becomes 0.85.
        ApplyTransformPhase2Params(type, 0.75 + t * 0.25, ref tx, ref ty, ref sx, ref sy, ref rotation, ref opacity);
    }

    /// <summary>
    /// Only three types produce continuous motion here; any other type leaves every value
    /// untouched.
    /// </summary>
    private static void ApplyTransformPhase2Params(string type, double t, 
        ref double tx, ref double ty, ref double sx, ref double sy, ref double rotation, ref double opacity)
    {
        // A slow drift with at most 3.5 pixels horizontally, 3 pixels vertically and 1° of
        // rotation.
        if (type.Equals(q.ahb.vxw(), StringComparison.OrdinalIgnoreCase)) { tx = Math.Sin(t * 16.0) * 3.5; ty = Math.Cos(t * 20.0) * 3.0; rotation = Math.Sin(t * 12.0) * 1.0; return; }
        // The same pattern at much higher frequencies and amplitudes (12, 10 and 2.5°) gives a
        // shake.
        if (type.Equals(q.ahb.vxh(), StringComparison.OrdinalIgnoreCase)) { tx = Math.Sin(t * 110.0) * 12.0; ty = Math.Cos(t * 125.0) * 10.0; rotation = Math.Sin(t * 90.0) * 2.5; return; }
        if (type.Equals(q.ahb.vxq(), StringComparison.OrdinalIgnoreCase))
        {
            // Jitter fires only where sin(65t) exceeds 0.94. On those frames it offsets by up to
            // ±9 pixels in x and ±3 in y and scales x by up to ±4%. On other frames the defaults
            // remain, so the element snaps back to rest.
            if (Math.Sin(t * 65.0) > 0.94)
            {
                tx = (JitterRandom.NextDouble() - 0.5) * 18.0;
                ty = (JitterRandom.NextDouble() - 0.5) * 6.0;
                sx = 1.0 + (JitterRandom.NextDouble() - 0.5) * 0.08;
            }
        }
    }

    // applies blur effects
    private static void ApplyBlurEffect(FrameworkElement element, string type, double progress, double blurHeight)
    {
        if (type.Equals(q.ahb.vxn(), StringComparison.OrdinalIgnoreCase))
        {
            double blurRadius = 0.0;
            // These windows use overall clip progress, not entryEnd or exitStart. Example:
            // progress 0.125 gives (1 − 0.875)·26 = 3.25.
            if (progress <= 0.25) blurRadius = (1.0 - EasingEquations.EaseCubicOut(progress / 0.25)) * 26.0;
            else if (progress >= 0.75) blurRadius = EasingEquations.EaseCubicIn((progress - 0.75) / 0.25) * 26.0;

            // Radii of 0.5 or less clear the effect rather than attach a barely visible blur.
            if (blurRadius > 0.5) element.Effect = new BlurEffect { Radius = blurRadius, RenderingBias = RenderingBias.Performance };
            else element.Effect = null;
            return;
        }
        if (type.Equals(q.ahb.vxv(), StringComparison.OrdinalIgnoreCase))
        {
            double blurRadius = 0.0;
            // Same windows with quad curves and a maximum of 20. Example: progress 0.125 gives (1
            // − 0.75)·20 = 5.
            if (progress <= 0.25) blurRadius = (1.0 - EasingEquations.EaseQuadOut(progress / 0.25)) * 20.0;
            else if (progress >= 0.75) blurRadius = EasingEquations.EaseQuadIn((progress - 0.75) / 0.25) * 20.0;

            if (blurRadius > 0.5) element.Effect = new BlurEffect { Radius = blurRadius, RenderingBias = RenderingBias.Performance };
            else element.Effect = null;
            return;
        }

        // entry and exit blurs
        if ((type.StartsWith(q.ahb.vfc(), StringComparison.OrdinalIgnoreCase) || type.StartsWith(q.ahb.vfd(), StringComparison.OrdinalIgnoreCase) || type.StartsWith(q.ahb.ygh(), StringComparison.OrdinalIgnoreCase) || type.StartsWith(q.ahb.ygi(), StringComparison.OrdinalIgnoreCase)) && blurHeight > 0.12)
        {
            double maxRadius = type.StartsWith(q.ahb.ygh(), StringComparison.OrdinalIgnoreCase) ? 22.0 : 10.0;
            // The clamp caps blurHeight values above 1, such as 1.8 or 2.2, at the maximum radius.
            double blurRadius = Math.Clamp(blurHeight * maxRadius, 0.0, maxRadius);
            element.Effect = new BlurEffect { Radius = blurRadius, RenderingBias = RenderingBias.Performance };
        }
        else if (element.Effect is BlurEffect)
        {
            element.Effect = null;
        }
    }

    // clipping visibility rects
    private static void ApplyClipping(FrameworkElement element, string type, double progress)
    {
        if (type.Equals(q.ahb.vxu(), StringComparison.OrdinalIgnoreCase))
        {
            // The rectangle extends 20 pixels past each side and 5 pixels past the top and bottom.
            // Before layout, when the actual size is 0, it falls back to 1200×400.
            double width = element.ActualWidth > 0 ? element.ActualWidth + 40.0 : 1200.0;
            double height = element.ActualHeight > 0 ? element.ActualHeight + 10.0 : 400.0;
            element.Clip = new RectangleGeometry(new Rect(-20.0, -5.0, width, height));
        }
        else if (type.Equals(q.ahb.vxo(), StringComparison.OrdinalIgnoreCase))
        {
            double width = element.ActualWidth > 0 ? element.ActualWidth + 40.0 : 1200.0;
            double height = element.ActualHeight > 0 ? element.ActualHeight + 10.0 : 400.0;
            element.Clip = new RectangleGeometry(new Rect(-20.0, -5.0, width, height));
        }
        else if (element.Clip != null)
        {
            element.Clip = null;
        }
    }
}
