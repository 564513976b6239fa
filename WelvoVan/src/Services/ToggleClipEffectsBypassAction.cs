using System;
using System.Collections.Generic;
using System.Linq;
using WelvoVan.Models;

namespace WelvoVan.Services
{
    /// <summary>
    /// Undoable per-clip toggle covering the global FX path: every <see cref="ClipEffect"/>
    /// in the clip's effect chain becomes enabled/disabled as a group, and adjustment clips
    /// toggle their mute flag in tandem (so the adjustment band actually disappears with the
    /// effects).
    /// Multi-clip selections are captured into a per-clip snapshot list so undo restores each
    /// clip back to its own prior bypass state.
    /// </summary>
    public class ToggleClipEffectsBypassAction : IUndoableAction
    {
        private readonly List<TimelineClip> _clips;

        // Per-clip snapshot of (effect → previous IsEnabled) lets undo restore mixed states
        // captured before a multi-select Execute. Empty Effects collections contribute
        // nothing — those clips just toggle their adjustment-mute flag.
        private readonly Dictionary<TimelineClip, List<(ClipEffect Effect, bool PrevEnabled)>> _snapshots;
        private readonly Dictionary<TimelineClip, bool> _previousMuteStates;

        // Applying a uniform target state on Execute (rather than blind toggle) keeps redo
        // idempotent.
        private readonly bool _targetEnabled;
        private readonly Action? _onChanged;

        public string Description => "Toggle Effects on " + _clips.Count + " clip(s)";

        public ToggleClipEffectsBypassAction(TimelineClip clip, bool targetEnabled, Action? onChanged = null)
            : this(new[] { clip }, targetEnabled, onChanged)
        {
        }

        public ToggleClipEffectsBypassAction(IEnumerable<TimelineClip> clips, bool targetEnabled, Action? onChanged = null)
        {
            _clips = clips.ToList();
            _targetEnabled = targetEnabled;
            // A clip with a null Effects list gets an empty snapshot, so Undo only restores its
            // mute flag.
            _snapshots = _clips.ToDictionary(
                c => c,
                c => c.Effects?.Select(e => (e, e.IsEnabled)).ToList()
                     ?? new List<(ClipEffect, bool)>());
            // Mute state is captured for every clip but only used for adjustment clips.
            _previousMuteStates = _clips.ToDictionary(c => c, c => c.IsVideoMuted);
            _onChanged = onChanged;
        }

        public void Execute()
        {
            foreach (var clip in _clips)
            {
                // Effect chain
                if (clip.Effects != null)
                {
                    foreach (var effect in clip.Effects)
                        effect.IsEnabled = _targetEnabled;
                }

                // Adjustment clips: the muted flag is what causes the adjustment band
                // to actually vanish in the renderer. Without this the user would see
                // the effect chain grey out but the visual would not change.
                if (clip.IsAdjustmentClip)
                    clip.IsVideoMuted = !_targetEnabled;

                // Raised for every clip, even without effects, so views refresh the mute change as
                // well.
                clip.NotifyEffectsChanged();
            }
            _onChanged?.Invoke();
        }

        public void Undo()
        {
            foreach (var clip in _clips)
            {
                // Only effects present at construction are restored; an effect added later keeps
                // its current state.
                foreach (var (effect, prev) in _snapshots[clip])
                    effect.IsEnabled = prev;
                if (clip.IsAdjustmentClip)
                    clip.IsVideoMuted = _previousMuteStates[clip];

                clip.NotifyEffectsChanged();
            }
            _onChanged?.Invoke();
        }
    }
}
