using System;

namespace WelvoVan.Models;

/// <summary>
/// Snapshot of the audio-fade/mute parameters a single <see cref="TimelineClip"/>
/// carries, captured as a value.
/// </summary>
public record AudioFadeState(
    TimeSpan FadeInDuration,
    TimeSpan FadeOutDuration,
    TimeSpan HeadOverlapSpan,
    TimeSpan TailOverlapSpan,
    double Volume,
    double Pan,
    bool IsMuted)
{
    /// <summary>
    /// The head fade extent actually rendered: the longer of the drawn
    /// FadeInDuration and the HeadOverlapSpan transition.
    /// </summary>
    public TimeSpan EffectiveFadeInDuration =>
        FadeInDuration > HeadOverlapSpan ? FadeInDuration : HeadOverlapSpan;

    /// <summary>
    /// The tail fade extent actually rendered; see
    /// <see cref="EffectiveFadeInDuration"/> for the max(drawn, overlap) rule.
    /// </summary>
    public TimeSpan EffectiveFadeOutDuration =>
        FadeOutDuration > TailOverlapSpan ? FadeOutDuration : TailOverlapSpan;
}

/// <summary>
/// Bridge from the live timeline model to <see cref="AudioFadeState"/>.
/// </summary>
public static class AudioFadeStateExtensions
{
    /// <summary>
    /// Captures the audio-fade/mute parameters from a live
    /// <see cref="TimelineClip"/> as a <see cref="AudioFadeState"/> value.
    /// </summary>
    public static AudioFadeState ToAudioFadeState(this TimelineClip clip) =>
        new(
            clip.FadeInDuration,
            clip.FadeOutDuration,
            clip.HeadOverlapSpan,
            clip.TailOverlapSpan,
            clip.Volume,
            clip.Pan,
            clip.IsAudioMuted);
}
