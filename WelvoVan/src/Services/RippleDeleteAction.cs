/*
 * Undoable ripple delete that removes one clip from a track and moves a caller-supplied list of
 * clips to new start times, then recomputes the timeline duration and raises change notifications.
 * The layer id and the clip's position in the track are resolved once in the constructor. Execute
 * and Undo each look the track up again through ResolveLayer with that id and the original index.
 * Undo puts the old start times back, reinserts the clip at its recorded position and selects it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services
{
    public class RippleDeleteAction : IUndoableAction
    {
        private readonly TimelineViewModel _timeline;
        private readonly TimelineClip _deletedClip;
        private readonly int _trackIndex;
        private readonly Guid _layerId;
        private readonly int _clipIndex;
        private readonly List<(TimelineClip clip, TimeSpan oldStartTime, TimeSpan newStartTime)> _shiftedClips;

        public string Description => "Ripple Delete " + _deletedClip.Name + ".";

        public RippleDeleteAction(TimelineViewModel timeline, TimelineClip deletedClip, int trackIndex, List<(TimelineClip clip, TimeSpan oldStartTime, TimeSpan newStartTime)> shiftedClips)
        {
            _timeline = timeline;
            _deletedClip = deletedClip;
            _trackIndex = trackIndex;
            _layerId = _timeline.ResolveLayerId(trackIndex);
            _clipIndex = _timeline.ResolveClipIndex(trackIndex, deletedClip);
            _shiftedClips = shiftedClips;
        }

        public void Execute()
        {
            // Both selection flags are cleared before removal so the removed clip is not left
            // marked as selected.
            _deletedClip.IsSelected = false;
            _deletedClip.IsPrimarySelected = false;

            var track = _timeline.ResolveLayer(_layerId, _trackIndex);
            track?.Clips.Remove(_deletedClip);

            foreach (var (clip, oldStartTime, newStartTime) in _shiftedClips)
            {
                clip.StartTime = newStartTime;
            }

            if (_timeline.SelectedClip == _deletedClip)
                _timeline.SelectedClip = null;

            _timeline.UpdateTimelineDuration();
            _timeline.NotifyClipModified();
            _timeline.NotifySelectionChanged();
        }

        public void Undo()
        {
            foreach (var (clip, oldStartTime, newStartTime) in _shiftedClips)
            {
                clip.StartTime = oldStartTime;
            }

            var track = _timeline.ResolveLayer(_layerId, _trackIndex);
            if (track != null && !track.Clips.Contains(_deletedClip))
            {
                // Clamp keeps the insert in range when the track now holds fewer clips than when
                // the index was recorded; for example, a saved index of 5 on a track with 3 clips
                // inserts at 3, the end.
                var insertIndex = Math.Clamp(_clipIndex, 0, track.Clips.Count);
                track.Clips.Insert(insertIndex, _deletedClip);
            }

            _timeline.SelectClipProgrammatically(_deletedClip);
            _timeline.UpdateTimelineDuration();
            _timeline.NotifyClipModified();
        }
    }
}
