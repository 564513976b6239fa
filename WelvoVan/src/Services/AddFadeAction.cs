/*
 * Sets a fade-in or fade-out on a group of clips and restores the earlier durations on undo. The
 * constructor copies the clip list and records each clip's old fade, so Undo returns to the values
 * present when the action was built, not when Execute last ran.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelvoVan.Models;

namespace WelvoVan.Services;

// Action for applying a fade-in or fade-out to one or more clips
public class AddFadeAction : IUndoableAction
{
    private readonly List<TimelineClip> _clips;
    private readonly bool _isFadeIn;
    private readonly Dictionary<TimelineClip, TimeSpan> _previousValues;

    public string Description =>
        $"Add {(_isFadeIn ? "fade in" : "fade out")} to {_clips.Count} clip(s)";

    public AddFadeAction(IEnumerable<TimelineClip> clips, bool isFadeIn)
    {
        _clips = [.. clips];
        _isFadeIn = isFadeIn;
        // ToDictionary throws if the same clip appears twice in the input.
        _previousValues = _clips.ToDictionary(c => c, c => _isFadeIn ? c.FadeInDuration : c.FadeOutDuration);
    }

    public void Execute()
    {
        foreach (var clip in _clips)
        {
            // Prefer a 1-second default fade, but never exceed the clip length
            double seconds = clip.Duration.TotalSeconds;
            // For example, a 3 s clip gets a 1 s fade, a 0.4 s clip gets 0.4 s, and a zero or
            // negative duration gets no fade.
            var fade = TimeSpan.FromSeconds(seconds > 0 ? Math.Min(1.0, seconds) : 0.0);

            if (_isFadeIn)
            {
                clip.FadeInDuration = fade;
            }
            else
            {
                clip.FadeOutDuration = fade;
            }
        }
    }

    public void Undo()
    {
        foreach (var clip in _clips)
        {
            if (_previousValues.TryGetValue(clip, out var previouFadeValue))
            {
                if (_isFadeIn)
                {
                    clip.FadeInDuration = previouFadeValue;
                }
                else
                {
                    clip.FadeOutDuration = previouFadeValue;
                }
            }
        }
    }
}
