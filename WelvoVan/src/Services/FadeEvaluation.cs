using System;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services;

/// <summary>
/// Evaluates visual and audio fade curves based on clip timing and fade states.
/// </summary>
public static class FadeEvaluation
{
    /// <summary>
    /// Calculates the video opacity for a given time using a linear fade curve.
    /// </summary>
    public static double CalculateVideoOpacity(
        double currentTime,
        double clipStart,
        double clipEnd,
        double fadeInDuration,
        double fadeOutDuration)
    {
        // Outside clip bounds -> fully transparent
        if (currentTime < clipStart || currentTime > clipEnd)
            return 0;

        // Fade in: ramp from 0 to 1 over fadeInDuration
        double fadeInGain = 1.0;
        if (fadeInDuration > 0)
        {
            // Clamped so times before the clip start give 0; e.g. 0.5 s into a 2 s fade gives
            // 0.25.
            fadeInGain = Math.Clamp((currentTime - clipStart) / fadeInDuration, 0, 1);
        }

        // Fade out: ramp from 1 to 0 over fadeOutDuration
        double fadeOutGain = 1.0;
        if (fadeOutDuration > 0)
        {
            // Measured from the clip end, so 1 s before the end with a 2 s fade-out gives 0.5.
            fadeOutGain = Math.Clamp((clipEnd - currentTime) / fadeOutDuration, 0, 1);
        }

        // Fade-in and fade-out multiply, so where they overlap on a short clip the opacity dips
        // below either alone.
        return Math.Clamp(fadeInGain * fadeOutGain, 0, 1);
    }

    /// <summary>
    /// Calculates the audio gain for a given time using equal-power fade curves.
    /// </summary>
    public static double CalculateAudioGain(double currentTime, double clipStart, double clipEnd, AudioFadeState fadeState)
    {
        if (currentTime < clipStart || currentTime > clipEnd)
            return 0;

        double fadeInGain = 1.0;
        // Progress is passed unclamped here, so the result beyond the fade depends on how
        // EqualPowerIn treats values outside 0..1.
        if (fadeState.EffectiveFadeInDuration.TotalSeconds > 0)
        {
            double progress = (currentTime - clipStart) / fadeState.EffectiveFadeInDuration.TotalSeconds;
            fadeInGain = TransitionMath.EqualPowerIn(progress);
        }

        double fadeOutGain = 1.0;
        if (fadeState.EffectiveFadeOutDuration.TotalSeconds > 0)
        {
            // Progress runs from 0 at the start of the fade-out window to 1 at the clip end; e.g.
            // clip end 10 s, fade 2 s, time 9 s gives 0.5.
            double progress = (currentTime - (clipEnd - fadeState.EffectiveFadeOutDuration.TotalSeconds)) /
                              fadeState.EffectiveFadeOutDuration.TotalSeconds;
            fadeOutGain = TransitionMath.EqualPowerOut(progress);
        }

        return fadeInGain * fadeOutGain;
    }

    /// <summary>
    /// Calculates the crossfade gain for overlapping audio clips (equal-power curves).
    /// </summary>
    public static double CalculateCrossfadeGain(
        double currentTime,
        double clipStart,
        double clipEnd,
        double fadeInDuration,
        double fadeOutDuration,
        double headOverlap,
        double tailOverlap)
    {
        if (currentTime < clipStart || currentTime > clipEnd)
            return 0;

        double fadeInGain = 1.0;
        // An overlap with a neighbouring clip forces a fade at least as long as the overlap, e.g.
        // fade 0.5 s and overlap 1 s gives 1 s.
        double effectiveFadeIn = Math.Max(fadeInDuration, headOverlap);
        if (effectiveFadeIn > 0)
        {
            double progress = Math.Clamp((currentTime - clipStart) / effectiveFadeIn, 0, 1);
            // Equal-power curves are used only when the clip actually overlaps a neighbour; a
            // plain fade stays linear.
            fadeInGain = (headOverlap > 0) ? TransitionMath.EqualPowerIn(progress) : progress;
        }

        double fadeOutGain = 1.0;
        double effectiveFadeOut = Math.Max(fadeOutDuration, tailOverlap);
        if (effectiveFadeOut > 0)
        {
            // Progress counts up toward the clip end, so the linear branch uses 1 - progress to
            // fall to 0 at the end.
            double progress = Math.Clamp((currentTime - (clipEnd - effectiveFadeOut)) / effectiveFadeOut, 0, 1);
            fadeOutGain = (tailOverlap > 0) ? TransitionMath.EqualPowerOut(progress) : (1.0 - progress);
        }

        return fadeInGain * fadeOutGain;
    }

    /// <summary>
    /// Calculates the video opacity for crossfade between two overlapping video clips.
    /// </summary>
    public static double CalculateVideoCrossfadeOpacity(
        double currentTime,
        double clipStart,
        double clipEnd,
        double fadeInDuration,
        double fadeOutDuration,
        double headOverlap,
        double tailOverlap)
    {
        if (currentTime < clipStart || currentTime > clipEnd)
            return 0;

        double fadeInGain = 1.0;
        double effectiveFadeIn = Math.Max(fadeInDuration, headOverlap);
        if (effectiveFadeIn > 0)
        {
            double progress = Math.Clamp((currentTime - clipStart) / effectiveFadeIn, 0, 1);
            fadeInGain = (headOverlap > 0) ? TransitionMath.EqualPowerIn(progress) : progress;
        }

        double fadeOutGain = 1.0;
        double effectiveFadeOut = Math.Max(fadeOutDuration, tailOverlap);
        if (effectiveFadeOut > 0)
        {
            // Unlike the audio version, progress counts down toward the end, so EqualPowerIn is
            // used for both edges and the linear branch is progress itself.
            double progress = Math.Clamp((clipEnd - currentTime) / effectiveFadeOut, 0, 1);
            fadeOutGain = (tailOverlap > 0) ? TransitionMath.EqualPowerIn(progress) : progress;
        }

        // Clamped to 0..1 because the result is used as an opacity.
        return Math.Clamp(fadeInGain * fadeOutGain, 0, 1);
    }
}
