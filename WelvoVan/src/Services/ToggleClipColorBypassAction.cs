/*
 * Undoable setting of the color-adjust bypass flag on one or more clips. The constructor records
 * each clip's prior flag in a dictionary keyed by clip. Execute sets every clip to the same new
 * value, and Undo restores each clip's own recorded value. Both then run the optional callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelvoVan.Models;

namespace WelvoVan.Services
{
    public class ToggleClipColorBypassAction : IUndoableAction
    {
        private readonly List<TimelineClip> _clips;
        private readonly Dictionary<TimelineClip, bool> _previousStates;
        private readonly bool _newState;
        private readonly Action? _onChanged;

        public string Description => "Toggle Color Bypass on " + _clips.Count + " clip(s)";

        public ToggleClipColorBypassAction(TimelineClip clip, bool newState, Action? onChanged = null)
            : this(new[] { clip }, newState, onChanged)
        {
        }

        public ToggleClipColorBypassAction(IEnumerable<TimelineClip> clips, bool newState, Action? onChanged = null)
        {
            _clips = clips.ToList();
            _newState = newState;
            // ToDictionary throws on a duplicate key, so the clip sequence passed in must not
            // contain the same clip twice.
            _previousStates = _clips.ToDictionary(c => c, c => c.IsColorAdjustBypassed);
            _onChanged = onChanged;
        }

        public void Execute()
        {
            foreach (var clip in _clips)
                clip.IsColorAdjustBypassed = _newState;
            _onChanged?.Invoke();
        }

        public void Undo()
        {
            foreach (var clip in _clips)
                clip.IsColorAdjustBypassed = _previousStates[clip];
            _onChanged?.Invoke();
        }
    }
}
