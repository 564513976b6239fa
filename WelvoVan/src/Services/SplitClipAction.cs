/*
 * Undoable split of one clip into a head and a tail on the same track. Execute shortens the first
 * clip to the split duration, marks it as a split tail, adds the second clip to the resolved track
 * if absent and selects the second clip. Undo removes the second clip and rebuilds the first from
 * a snapshot plus its saved duration, split-tail flag and fade-out. On the first Execute
 * _firstClipAfterSnapshot is null, so the head keeps whatever state it already has; later redos
 * apply the state Undo captured.
 */
using System;
using System.ComponentModel;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services
{
    public class SplitClipAction : IUndoableAction
    {
        private readonly TimelineViewModel _timeline;
        private readonly TimelineClip _firstClip;
        private readonly TimelineClip _secondClip;
        private readonly int _trackIndex;
        private readonly Guid _layerId;
        private readonly TimeSpan _originalDuration;
        private readonly TimeSpan _splitDuration;
        private readonly bool _originalSplitTail;
        // Saved so Undo can restore the original right-edge fade.
        private readonly TimeSpan _originalFadeOutDuration;
        private readonly string _originalFadeOutTransition;
        private readonly ClipSnapshot _firstClipSnapshot;
        // The split head as Undo found it, so a redo puts back its trimmed keys and cleared fade.
        private ClipSnapshot? _firstClipAfterSnapshot;

        public string Description => "Split " + _firstClip.Name + ".";

        public SplitClipAction(
            TimelineViewModel timeline,
            TimelineClip firstClip,
            TimelineClip secondClip,
            int trackIndex,
            TimeSpan originalDuration,
            TimeSpan splitDuration,
            bool originalSplitTail,
            TimeSpan? originalFadeOutDuration = null,
            string? originalFadeOutTransition = null,
            ClipSnapshot? firstClipSnapshot = null)
        {
            _timeline = timeline;
            _firstClip = firstClip;
            _secondClip = secondClip;
            _trackIndex = trackIndex;
            _layerId = _timeline.ResolveLayerId(trackIndex);
            _originalDuration = originalDuration;
            _splitDuration = splitDuration;
            _originalSplitTail = originalSplitTail;
            // The optional arguments fall back to the clip's current values, so when they are
            // omitted the action must be built before the split changes the clip.
            _originalFadeOutDuration = originalFadeOutDuration ?? firstClip.FadeOutDuration;
            _originalFadeOutTransition = originalFadeOutTransition ?? firstClip.FadeOutTransition;
            _firstClipSnapshot = firstClipSnapshot ?? ClipSnapshot.Capture(firstClip);
        }

        public void Execute()
        {
            var target = _timeline.ResolveLayer(_layerId, _trackIndex);
            // If the layer cannot be resolved, the whole step is skipped and no clip state
            // changes.
            if (target is null)
                return;

            _firstClipAfterSnapshot?.Apply(_firstClip);
            _firstClip.Duration = _splitDuration;
            _firstClip.IsSplitTail = true;

            // The Contains check means a repeated Execute adds the second clip only once.
            if (!target.Clips.Contains(_secondClip))
                target.Clips.Add(_secondClip);
            _timeline.SelectClipProgrammatically(_secondClip);
            _timeline.RefreshFilmstrip(_firstClip);
            _timeline.UpdateTimelineDuration();
            _timeline.NotifyClipModified();
        }

        public void Undo()
        {
            var target = _timeline.ResolveLayer(_layerId, _trackIndex);
            if (target is null)
                return;

            target.Clips.Remove(_secondClip);
            // Captured after the tail is removed but before the head is restored, so it records
            // the head exactly as the split left it.
            _firstClipAfterSnapshot = ClipSnapshot.Capture(_firstClip);

            // Restore the first clip's source in/out and effects, not just its
            // Duration — otherwise the left half keeps the second half's trimmed
            // window (looks unchanged while tooltip reports the source-time split).
            _firstClipSnapshot.Apply(_firstClip);
            // Duration, flag and fade-out are set after Apply, so these saved values override
            // anything the snapshot holds for the same properties.
            _firstClip.Duration = _originalDuration;
            _firstClip.IsSplitTail = _originalSplitTail;
            _firstClip.FadeOutDuration = _originalFadeOutDuration;
            _firstClip.FadeOutTransition = _originalFadeOutTransition;
            _timeline.SelectClipProgrammatically(_firstClip);
            _timeline.RefreshFilmstrip(_firstClip);
            _timeline.UpdateTimelineDuration();
            _timeline.NotifyClipModified();
        }
    }
}
