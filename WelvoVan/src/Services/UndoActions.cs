/*
 * Undoable edits to timeline clips, where each action writes either new values or earlier values
 * onto the clips it was given. The toggle and ungroup actions record each clip's current value in
 * a dictionary keyed by clip when they are constructed. Undo then restores every clip to its own
 * earlier state, even if the clips began in mixed states. The trim actions instead take old and
 * new values from the caller, then ask the TimelineViewModel to select, refresh, recompute
 * duration and notify. Because the toggle and ungroup snapshots are taken in the constructor,
 * those actions must be built before their clips are changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services
{
    /// <summary>
    /// UndoableAction for toggling a clip's lock state.
    /// </summary>
    public class ToggleClipLockAction : IUndoableAction
    {
        /// <summary>
        /// The caller's sequence is copied once with ToList, so later changes to that sequence do
        /// not alter which clips this action touches.
        /// </summary>
        private readonly List<TimelineClip> _clips;
        private readonly bool _newState;
        private readonly Dictionary<TimelineClip, bool> _oldStates;

        public string Description => $"Toggle Lock ({_clips.Count} clip(s))";

        public ToggleClipLockAction(IEnumerable<TimelineClip> clips, bool newState)
        {
            _clips = clips.ToList();
            _newState = newState;
            // The snapshot maps each clip to its current lock state, e.g. A locked and B unlocked
            // with newState true: Execute locks both, and Undo gives A true and B false again.
            // ToDictionary throws on a duplicate clip in the input.
            _oldStates = _clips.ToDictionary(c => c, c => c.IsLocked);
        }

        public void Execute()
        {
            foreach (var clip in _clips)
                clip.IsLocked = _newState;
        }

        public void Undo()
        {
            foreach (var clip in _clips)
            {
                // A clip with no recorded state is left unchanged rather than forced to a value.
                if (_oldStates.TryGetValue(clip, out var oldState))
                    clip.IsLocked = oldState;
            }
        }
    }

    /// <summary>
    /// UndoableAction for toggling a clip's mute state (video or audio).
    /// </summary>
    public class ToggleClipMuteAction : IUndoableAction
    {
        private readonly List<TimelineClip> _clips;
        private readonly bool _isVideo;
        private readonly bool _newState;
        /// <summary>
        /// The optional callback runs once after all clips are updated, in both Execute and Undo,
        /// not once per clip.
        /// </summary>
        private readonly Action? _onChanged;
        private readonly Dictionary<TimelineClip, bool> _oldStates;

        public string Description => $"Toggle {(_isVideo ? "Video" : "Audio")} Mute ({_clips.Count} clip(s))";

        public ToggleClipMuteAction(IEnumerable<TimelineClip> clips, bool isVideo, bool newState, Action? onChanged = null)
        {
            _clips = clips.ToList();
            _isVideo = isVideo;
            _newState = newState;
            _onChanged = onChanged;
            // GetMuteState reads _isVideo, so _isVideo must be assigned before this snapshot line,
            // or audio states would be recorded for a video toggle.
            _oldStates = _clips.ToDictionary(c => c, c => GetMuteState(c));
        }

        public void Execute()
        {
            foreach (var clip in _clips)
            {
                if (_isVideo)
                    clip.IsVideoMuted = _newState;
                else
                    clip.IsAudioMuted = _newState;
            }
            _onChanged?.Invoke();
        }

        public void Undo()
        {
            foreach (var clip in _clips)
            {
                // If a clip has no recorded state, the fallback is the opposite of the new state.
                var oldState = _oldStates.TryGetValue(clip, out var oldValue) ? oldValue : !_newState;
                if (_isVideo)
                    clip.IsVideoMuted = oldState;
                else
                    clip.IsAudioMuted = oldState;
            }
            _onChanged?.Invoke();
        }

        /// <summary>
        /// Picks the video or audio flag by _isVideo, the same choice Execute and Undo make when
        /// writing.
        /// </summary>
        private bool GetMuteState(TimelineClip clip) => _isVideo ? clip.IsVideoMuted : clip.IsAudioMuted;
    }

    /// <summary>
    /// UndoableAction for toggling a clip's transform bypass state (For both single and multi selection of clips).
    /// </summary>
    public class ToggleClipTransformBypassAction : IUndoableAction
    {
        private readonly List<TimelineClip> _clips;
        private readonly Dictionary<TimelineClip, bool> _oldStates;
        private readonly bool _newState;
        private readonly Action? _onChanged;

        public string Description => $"Toggle Transform Bypass ({_clips.Count} clip(s))";

        /// <summary>
        /// The single-clip overload wraps the clip in a one-element array and reuses the list
        /// constructor.
        /// </summary>
        public ToggleClipTransformBypassAction(TimelineClip clip, bool newState, Action? onChanged = null)
            : this(new[] { clip }, newState, onChanged)
        {
        }

        public ToggleClipTransformBypassAction(IEnumerable<TimelineClip> clips, bool newState, Action? onChanged = null)
        {
            _clips = clips.ToList();
            _newState = newState;
            // Per-clip snapshot of the bypass flag, so mixed selections undo to their individual
            // values.
            _oldStates = _clips.ToDictionary(c => c, c => c.IsTransformBypassed);
            _onChanged = onChanged;
        }

        public void Execute()
        {
            foreach (var clip in _clips)
            {
                clip.IsTransformBypassed = _newState;
            }
            _onChanged?.Invoke();
        }

        public void Undo()
        {
            foreach (var clip in _clips)
            {
                // Unlike the other toggles, this uses the indexer, which throws
                // KeyNotFoundException if a clip has no snapshot entry.
                clip.IsTransformBypassed = _oldStates[clip];
            }
            _onChanged?.Invoke();
        }
    }

    /// <summary>
    /// UndoableAction for trimming a single clip (start and/or end edge).
    /// Supports undo/redo by storing both old and new trim values.
    /// Used for direct single-clip edge dragging (no ripple).
    /// </summary>
    public class TrimClipAction : IUndoableAction
    {
        private readonly TimelineViewModel _timeline;
        private readonly TimelineClip _clip;
        private readonly TimeSpan _oldStartTime;
        private readonly TimeSpan _newStartTime;
        private readonly TimeSpan _oldDuration;
        private readonly TimeSpan _newDuration;
        private readonly TimeSpan _oldSourceStartTime;
        private readonly TimeSpan _newSourceStartTime;

        public string Description => $"Trim Clip \"{_clip.Name}\"";

        /// <summary>
        /// All old and new values come from the caller, and nothing is read from the clip here. The
        /// caller must therefore capture the old values before the drag changes the clip.
        /// </summary>
        public TrimClipAction(
            TimelineViewModel timeline,
            TimelineClip clip,
            TimeSpan oldStartTime,
            TimeSpan newStartTime,
            TimeSpan oldDuration,
            TimeSpan newDuration,
            TimeSpan oldSourceStartTime,
            TimeSpan newSourceStartTime)
        {
            _timeline = timeline;
            _clip = clip;
            _oldStartTime = oldStartTime;
            _newStartTime = newStartTime;
            _oldDuration = oldDuration;
            _newDuration = newDuration;
            _oldSourceStartTime = oldSourceStartTime;
            _newSourceStartTime = newSourceStartTime;
        }

        public void Execute()
        {
            // All three clip times are set before the timeline calls below, so the filmstrip and
            // duration are computed from the final values.
            _clip.StartTime = _newStartTime;
            _clip.Duration = _newDuration;
            _clip.SourceStartTime = _newSourceStartTime;
            // Selecting the clip keeps the trimmed clip selected after each redo.
            _timeline.SelectClipProgrammatically(_clip);
            _timeline.RefreshFilmstrip(_clip);
            _timeline.UpdateTimelineDuration();
            _timeline.NotifyClipModified();
        }

        public void Undo()
        {
            _clip.StartTime = _oldStartTime;
            _clip.Duration = _oldDuration;
            _clip.SourceStartTime = _oldSourceStartTime;
            // The same timeline steps as Execute, in the same order, run after the old values are
            // restored.
            _timeline.SelectClipProgrammatically(_clip);
            _timeline.RefreshFilmstrip(_clip);
            _timeline.UpdateTimelineDuration();
            _timeline.NotifyClipModified();
        }
    }

    /// <summary>
    /// UndoableAction for trimming a clip on the timeline with ripple.
    /// Supports undo/redo by storing both old and new trim values plus shifted clip positions.
    /// </summary>
    public class TrimClipWithRippleAction : IUndoableAction
    {
        private readonly TimelineViewModel _timeline;
        private readonly TimelineClip _clip;
        private readonly TimeSpan _oldStartTime;
        private readonly TimeSpan _newStartTime;
        private readonly TimeSpan _oldDuration;
        private readonly TimeSpan _newDuration;
        private readonly TimeSpan _oldSourceStartTime;
        private readonly TimeSpan _newSourceStartTime;
        /// <summary>
        /// Each entry holds another clip moved by the ripple, with its start before and after. The
        /// list is kept as the same instance the caller passed in, not copied.
        /// </summary>
        private readonly List<(TimelineClip Clip, TimeSpan OldStartTime, TimeSpan NewStartTime)> _shiftedClips;

        public string Description => $"Trim Clip \"{_clip.Name}\"";

        public TrimClipWithRippleAction(
            TimelineViewModel timeline,
            TimelineClip clip,
            TimeSpan oldStartTime,
            TimeSpan newStartTime,
            TimeSpan oldDuration,
            TimeSpan newDuration,
            TimeSpan oldSourceStartTime,
            TimeSpan newSourceStartTime,
            List<(TimelineClip Clip, TimeSpan OldStartTime, TimeSpan NewStartTime)> shiftedClips)
        {
            _timeline = timeline;
            _clip = clip;
            _oldStartTime = oldStartTime;
            _newStartTime = newStartTime;
            _oldDuration = oldDuration;
            _newDuration = newDuration;
            _oldSourceStartTime = oldSourceStartTime;
            _newSourceStartTime = newSourceStartTime;
            _shiftedClips = shiftedClips;
        }

        public void Execute()
        {
            _clip.StartTime = _newStartTime;
            _clip.Duration = _newDuration;
            _clip.SourceStartTime = _newSourceStartTime;

            // Only the start times of shifted clips change, for example an entry (C, 10s, 8s)
            // moves C to 8s, while their durations stay as they are.
            foreach (var (shiftedClip, _, newTime) in _shiftedClips)
            {
                shiftedClip.StartTime = newTime;
            }

            _timeline.RefreshFilmstrip(_clip);
            _timeline.UpdateTimelineDuration();
            _timeline.NotifyClipModified();
            // Called last, after the timeline has been notified of the new clip times.
            _clip.UpdateStartThumbnailAsync();
        }

        public void Undo()
        {
            _clip.StartTime = _oldStartTime;
            _clip.Duration = _oldDuration;
            _clip.SourceStartTime = _oldSourceStartTime;

            // Shifted clips return to their recorded starts, e.g. C back to 10s, before the
            // timeline is refreshed.
            foreach (var (shiftedClip, oldTime, _) in _shiftedClips)
            {
                shiftedClip.StartTime = oldTime;
            }

            _timeline.RefreshFilmstrip(_clip);
            _timeline.UpdateTimelineDuration();
            _timeline.NotifyClipModified();
            _clip.UpdateStartThumbnailAsync();
        }
    }

    /// <summary>
    /// UndoableAction for ungrouping clips (removing their GroupIds).
    /// Supports undo to restore the original group associations.
    /// </summary>
    public class UngroupClipsAction : IUndoableAction
    {
        private readonly List<TimelineClip> _clips;
        private readonly Dictionary<TimelineClip, Guid?> _oldGroupIds;

        public string Description => $"Ungroup {_clips.Count} Clip(s)";

        public UngroupClipsAction(IEnumerable<TimelineClip> clips)
        {
            _clips = clips.ToList();
            // GroupId is nullable, so a clip that had no group is recorded as null and stays null
            // after Undo.
            _oldGroupIds = _clips.ToDictionary(c => c, c => c.GroupId);
        }

        public void Execute()
        {
            foreach (var clip in _clips)
            {
                // Execute clears every clip's group, whatever group it belonged to.
                clip.GroupId = null;
            }
        }

        public void Undo()
        {
            foreach (var clip in _clips)
            {
                // A clip missing from the snapshot is left ungrouped.
                clip.GroupId = _oldGroupIds.TryGetValue(clip, out var oldId) ? oldId : null;
            }
        }
    }

    /// <summary>
    /// UndoableAction for modifying a clip's child layer list (add/reorder/remove).
    /// Stores old and new ordered lists of layer IDs.
    /// </summary>
    public class ModifyClipChildLayersAction : IUndoableAction
    {
        private readonly TimelineClip _clip;
        private readonly Action _onChanged;
        private readonly List<Guid> _oldLayerIds;
        private readonly List<Guid> _newLayerIds;
        private readonly string _description;

        public string Description => _description;

        public ModifyClipChildLayersAction(
            TimelineClip clip,
            IEnumerable<Guid> oldLayerIds,
            IEnumerable<Guid> newLayerIds,
            Action onChanged)
        {
            _clip = clip;
            // Both ID lists are copied, so later edits to the caller's collections do not change
            // what Execute or Undo apply.
            _oldLayerIds = oldLayerIds.ToList();
            _newLayerIds = newLayerIds.ToList();
            _onChanged = onChanged;
            // The description is fixed text built from the clip name at construction, whether the
            // change adds, reorders or removes layers.
            _description = $"New Layer on \"{_clip.Name}\"";
        }

        public void Execute() => ApplyLayerIds(_newLayerIds);

        public void Undo() => ApplyLayerIds(_oldLayerIds);

        private void ApplyLayerIds(List<Guid> ids)
        {
            // The whole list is replaced rather than diffed, which keeps the stored order. For
            // example, old [A, B] and new [A, B, C] give A, B, C on Execute and A, B on Undo.
            _clip.ChildLayerIds.Clear();
            foreach (var id in ids)
                _clip.ChildLayerIds.Add(id);
            // Notification happens once, after the list is fully rebuilt, so listeners never see a
            // partly filled list.
            _clip.NotifyChildLayersChanged();
            _onChanged?.Invoke();
        }
    }
}
