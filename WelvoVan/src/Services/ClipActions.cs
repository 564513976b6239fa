/*
 * Reversible timeline edits, each of which records at construction what it needs, applies the
 * change in Execute (which also serves as redo) and reverts it in Undo. Most actions reach tracks
 * and clips through a shared TimelineViewModel, locating a track by reference, by id or by a
 * stored index checked against Tracks.Count. Contains checks before adding or inserting let an
 * action run again without duplicating clips or tracks. Several actions finish by asking the
 * timeline to recompute its duration and announce the change. CompoundAction runs a list of child
 * actions as one step and undoes them in reverse order.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services
{
    /// <summary>
    /// Undo/redo action for splitting a ModifierMotion clip at a given point.
    /// Records enough information to revert the split and restore the original state.
    /// </summary>
    public class SplitModifierAction : IUndoableAction
    {
        /// <summary>
        /// The split is stored as a head clip that was shortened in place plus a separate tail
        /// clip. Undo restores the head from its snapshot and removes the tail; redo shortens the
        /// head again from its snapshot after the split.
        /// </summary>
        private readonly TimelineViewModel _timeline;
        /// <summary>
        /// The clip that stays on the track and gets shorter; both snapshots are applied to this
        /// same instance.
        /// </summary>
        private readonly TimelineClip _headModifier;
        /// <summary>
        /// Kept by reference, so redo puts back the very object that undo removed.
        /// </summary>
        private readonly TimelineClip _tailModifier;
        private readonly ClipSnapshot _headBefore;
        /// <summary>
        /// Holding both the before and the after state lets Execute and Undo set the head to a
        /// fixed state instead of deriving it from the tail.
        /// </summary>
        private readonly ClipSnapshot _headAfter;
        /// <summary>
        /// The head's track index at construction, used only when the head is found on no track.
        /// </summary>
        private readonly int _trackIndex;

        public string Description => FlexStrings.Undo_SplitModifier;

        /// <summary>
        /// The caller captures headBefore before shortening the head and builds this action after;
        /// if the action were built first, _headAfter would hold the unsplit length and redo would
        /// not shorten the head.
        /// </summary>
        public SplitModifierAction(TimelineViewModel timeline, TimelineClip headModifier, TimelineClip tailModifier, ClipSnapshot headBefore)
        {
            _timeline = timeline;
            _headModifier = headModifier;
            _tailModifier = tailModifier;
            _headBefore = headBefore;
            // The action is built once the head has been shortened.
            _headAfter = ClipSnapshot.Capture(headModifier);
            _trackIndex = headModifier.TrackIndex;
        }

        public void Execute()
        {
            // The tail goes onto the track that holds the head now, which may differ from the
            // track at construction if tracks were reordered.
            int? currentTrackIndex = FindCurrentTrackIndex();
            // A null result or an index outside the list skips re-adding the tail, but the head is
            // still reset to its split length below.
            if (currentTrackIndex is int idx && idx >= 0 && idx < _timeline.Tracks.Count)
            {
                var track = _timeline.Tracks[idx];
                // If the tail is already on the track, as it may be on the first run, it is not
                // added a second time.
                if (!track.Clips.Contains(_tailModifier))
                    track.Clips.Add(_tailModifier);
            }

            _headAfter.Apply(_headModifier);
            _headModifier.NotifyMotionTrackChanged();
            _timeline.UpdateTimelineDuration();
            _timeline.NotifyClipModified();
        }

        public void Undo()
        {
            // Removal is tried on every track, so the tail is taken off whichever track it now
            // sits on.
            foreach (var track in _timeline.Tracks)
                track.Clips.Remove(_tailModifier);

            _headBefore.Apply(_headModifier);
            _headModifier.NotifyMotionTrackChanged();
            _timeline.UpdateTimelineDuration();
            _timeline.NotifyClipModified();
        }

        /// <summary>
        /// The head is found by membership first, e.g. a head that has moved from track 2 to track
        /// 0 gives 0; if it is on no track, the stored index is returned while it is below
        /// Tracks.Count, otherwise null.
        /// </summary>
        private int? FindCurrentTrackIndex()
        {
            for (int i = 0; i < _timeline.Tracks.Count; i++)
            {
                if (_timeline.Tracks[i].Clips.Contains(_headModifier))
                    return i;
            }

            return _trackIndex >= 0 && _trackIndex < _timeline.Tracks.Count ? _trackIndex : null;
        }
    }

    /// <summary>
    /// Undo/redo action that executes a sequence of child actions as one unit.
    /// </summary>
    public class CompoundAction : IUndoableAction
    {
        /// <summary>
        /// The caller's list is stored by reference, so later changes to that list change what
        /// Execute and Undo run.
        /// </summary>
        private readonly List<IUndoableAction> _actions;

        public string Description { get; }

        public CompoundAction(List<IUndoableAction> actions, string description)
        {
            _actions = actions;
            Description = description;
        }

        public void Execute()
        {
            foreach (var action in _actions)
                action.Execute();
        }

        /// <summary>
        /// Reverse order lets each child undo from the state its own Execute left, e.g. children A,
        /// B, C are undone as C, B, A.
        /// </summary>
        public void Undo()
        {
            for (int i = _actions.Count - 1; i >= 0; i--)
                _actions[i].Undo();
        }
    }

    /// <summary>
    /// Undo/redo action for deleting a clip from a track.
    /// Stores track reference and clip index to restore the clip to its original position.
    /// </summary>
    public class DeleteClipAction : IUndoableAction
    {
        private readonly TimelineViewModel _timeline;
        private readonly TimelineClip _clip;
        /// <summary>
        /// Fallback position passed to FindTrackById alongside the id.
        /// </summary>
        private readonly int _trackIndex;
        private readonly Guid _trackId;
        /// <summary>
        /// The clip's position within its track at construction, used to put it back in the same
        /// slot.
        /// </summary>
        private readonly int _clipIndex;

        public string Description => FlexStrings.Apply1SP3_Action_DeleteClipPrefix + _clip.Name + FlexStrings.Apply1SP3_Action_DefaultExportPrefixSuffix;

        /// <summary>
        /// The track id and the clip's position are read while the action is being built, so they
        /// reflect the track as it stands at that moment.
        /// </summary>
        public DeleteClipAction(TimelineViewModel timeline, TimelineClip clip, int trackIndex)
        {
            _timeline = timeline;
            _clip = clip;
            _trackIndex = trackIndex;
            _trackId = _timeline.GetTrackId(trackIndex);
            _clipIndex = _timeline.GetClipIndex(trackIndex, clip);
        }

        /// <summary>For a clip on a track of any sequence, the open one or another.</summary>
        public DeleteClipAction(TimelineViewModel timeline, TimelineClip clip, TimelineLayer track)
            : this(timeline, clip, timeline.Tracks.IndexOf(track))
        {
            // The chained constructor first gives values based on the open sequence's Tracks,
            // where IndexOf is -1 for a track outside it; the id and position are then taken from
            // the track object itself.
            _trackId = track.Id;
            _clipIndex = track.Clips.IndexOf(clip);
        }

        public void Execute()
        {
            var targetTrack = _timeline.FindTrackById(_trackId, _trackIndex);
            // If no track is found, nothing is changed and no notifications are sent.
            if (targetTrack != null)
            {
                targetTrack.Clips.Remove(_clip);
                // The removed clip loses its selection flags, and SelectedClip is cleared, so the
                // timeline does not keep a clip that sits on no track as selected.
                _clip.IsSelected = false;
                _clip.IsPrimarySelected = false;

                if (_timeline.SelectedClip == _clip)
                    _timeline.SelectedClip = null;

                _timeline.UpdateTimelineDuration();
                _timeline.NotifyClipModified();
                _timeline.NotifySelectionChanged();
            }
        }

        public void Undo()
        {
            // Undo uses the same lookup as Execute, so it restores the clip to the track it was
            // deleted from even when tracks have moved.
            var targetTrack = _timeline.FindTrackById(_trackId, _trackIndex);
            if (targetTrack != null)
            {
                // The Contains check allows Undo to run when the clip is already back without
                // inserting it twice.
                if (!targetTrack.Clips.Contains(_clip))
                {
                    // The position is clamped to the current clip count, e.g. a recorded index of
                    // 5 on a track now holding 3 clips inserts at 3, and -1 inserts at 0.
                    int insertIndex = Math.Clamp(_clipIndex, 0, targetTrack.Clips.Count);
                    targetTrack.Clips.Insert(insertIndex, _clip);
                }

                // Undo selects the restored clip through SelectClipProgrammatically rather than
                // calling NotifySelectionChanged as Execute does.
                _timeline.SelectClipProgrammatically(_clip);
                _timeline.UpdateTimelineDuration();
                _timeline.NotifyClipModified();
            }
        }
    }

    /// <summary>
    /// Undo/redo action for deleting a track from the timeline.
    /// Stores track reference and index to restore the track at its original position.
    /// </summary>
    public class DeleteTrackAction : IUndoableAction
    {
        private readonly TimelineViewModel _timeline;
        private readonly TimelineLayer _track;
        /// <summary>
        /// Supplied by the caller rather than read from the timeline, so it must be the track's
        /// position before removal.
        /// </summary>
        private readonly int _originalIndex;

        public string Description => FlexStrings.Apply1MP4_Action_DeleteTrackPrefix + _track.Name + FlexStrings.Apply1SP3_Action_DefaultExportPrefixSuffix;

        public DeleteTrackAction(TimelineViewModel timeline, TimelineLayer track, int originalIndex)
        {
            _timeline = timeline;
            _track = track;
            _originalIndex = originalIndex;
        }

        public void Execute()
        {
            // If the track is already gone, Execute does nothing, including no reindex or duration
            // update.
            if (_timeline.Tracks.Contains(_track))
            {
                _timeline.Tracks.Remove(_track);
                _timeline.ReindexAndRenameTracks();
                _timeline.UpdateTimelineDuration();
            }
        }

        public void Undo()
        {
            if (!_timeline.Tracks.Contains(_track))
            {
                // Insert at original position to preserve track order
                // Append instead if the original index is no longer valid
                if (_originalIndex >= 0 && _originalIndex <= _timeline.Tracks.Count)
                    _timeline.Tracks.Insert(_originalIndex, _track);
                else
                    _timeline.Tracks.Add(_track);
                    
                // Tracks are reindexed after insertion just as after removal; an index equal to
                // Tracks.Count is valid and appends, e.g. 2 with two tracks, while 5 with three
                // tracks falls to Add.
                _timeline.ReindexAndRenameTracks();
                _timeline.UpdateTimelineDuration();
            }
        }
    }

    /// <summary>
    /// Undo/redo action for detaching audio from video clips.
    /// Applies to the ENTIRE selection as a single action.
    /// Handles track creation/removal automatically.
    /// </summary>
    public class DetachAudioAction : IUndoableAction
    {
        private readonly TimelineViewModel _timeline;
        /// <summary>
        /// One entry per source clip; several entries may share one created track, which Undo
        /// allows for.
        /// </summary>
        private readonly List<DetachedAudioEntry> _entries;

        public string Description => FlexStrings.MusicToolRow8DetachAudio;

        public DetachAudioAction(TimelineViewModel timeline, List<DetachedAudioEntry> entries)
        {
            _timeline = timeline;
            _entries = entries;
        }

        /// <summary>
        /// On the first run the caller may already have made these changes; each step checks
        /// membership before adding, so repeating it adds nothing twice.
        /// </summary>
        public void Execute()
        {
            // Phase 1: Re-insert the tracks created by this action, highest index first.
            foreach (var entry in _entries.OrderByDescending(e => e.CreatedTrackIndex))
            {
                if (entry.CreatedTrack != null && !_timeline.Tracks.Contains(entry.CreatedTrack))
                {
                    // An index equal to Tracks.Count inserts at the end; any index outside
                    // 0..Count falls back to appending.
                    if (entry.CreatedTrackIndex >= 0 && entry.CreatedTrackIndex <= _timeline.Tracks.Count)
                        _timeline.Tracks.Insert(entry.CreatedTrackIndex, entry.CreatedTrack);
                    else
                        _timeline.Tracks.Add(entry.CreatedTrack);
                }
            }

            // Reindexing runs only when at least one entry created a track, so a detach onto
            // existing tracks leaves track names and indices alone.
            if (_entries.Any(e => e.CreatedTrack != null))
                _timeline.ReindexAndRenameTracks();

            // Phase 2: Apply clip modifications to all tracks (new tracks are now in the list)
            // and mark source clips.
            foreach (var entry in _entries)
            {
                // The destination is the created track when there is one, else the track at
                // TargetTrackIndex if in range; with neither, the duplicate is not placed but the
                // source clip is still changed below.
                var targetTrack = entry.CreatedTrack ??
                    (entry.TargetTrackIndex >= 0 && entry.TargetTrackIndex < _timeline.Tracks.Count ? _timeline.Tracks[entry.TargetTrackIndex] : null);

                if (targetTrack != null && !targetTrack.Clips.Contains(entry.DuplicateClip))
                {
                    // The duplicate takes the destination's TrackIndex, which the reindex above
                    // has already brought up to date for created tracks.
                    entry.DuplicateClip.TrackIndex = targetTrack.TrackIndex;
                    targetTrack.Clips.Add(entry.DuplicateClip);
                }

                // The source keeps its picture but loses its sound, and takes the duplicate's
                // group id and colour so the two clips are grouped.
                entry.SourceClip.IsAudioMuted = true;
                entry.SourceClip.IsVideoMuted = false;
                entry.SourceClip.GroupId = entry.DuplicateClip.GroupId;
                entry.SourceClip.Space3DGroupColor = entry.DuplicateClip.Space3DGroupColor;
            }

            _timeline.UpdateTimelineDuration();
            _timeline.NotifyClipModified();
        }

        public void Undo()
        {
            // Phase 1: Remove the duplicate clips from their tracks and restore the source clips.
            foreach (var entry in _entries)
            {
                // The destination is resolved exactly as in Execute so the duplicate is removed
                // from the track it was added to.
                var targetTrack = entry.CreatedTrack ??
                    (entry.TargetTrackIndex >= 0 && entry.TargetTrackIndex < _timeline.Tracks.Count ? _timeline.Tracks[entry.TargetTrackIndex] : null);
                
                if (targetTrack != null)
                    targetTrack.Clips.Remove(entry.DuplicateClip);

                // The source clip gets back the mute flags, group id and colour recorded before
                // the detach.
                entry.SourceClip.IsAudioMuted = entry.OldSourceAudioMuted;
                entry.SourceClip.IsVideoMuted = entry.OldSourceVideoMuted;
                entry.SourceClip.GroupId = entry.OldSourceGroupId;
                entry.SourceClip.Space3DGroupColor = entry.OldSourceGroupColor;
            }

            // Phase 2: Remove the tracks that this action created.
            var createdTracks = _entries
                .Where(e => e.CreatedTrack != null)
                .Select(e => e.CreatedTrack!)
                .Distinct()
                .ToList();

            foreach (var track in createdTracks)
            {
                if (_timeline.Tracks.Contains(track))
                    _timeline.Tracks.Remove(track);
            }

            if (createdTracks.Count > 0)
                _timeline.ReindexAndRenameTracks();
            

            _timeline.UpdateTimelineDuration();
            _timeline.NotifyClipModified();
        }
    }

    /// <summary>
    /// Data holder for a single clip's detach-audio operation within a DetachAudioAction batch.
    /// Stores enough information to re-apply or undo the operation for one source clip → duplicate clip pair.
    /// </summary>
    public class DetachedAudioEntry
    {
        /// <summary>
        /// Both clip properties start as null! and must be set before the entry reaches a
        /// DetachAudioAction.
        /// </summary>
        public TimelineClip SourceClip { get; set; } = null!;
        public TimelineClip DuplicateClip { get; set; } = null!;
        /// <summary>
        /// Read only when CreatedTrack is null.
        /// </summary>
        public int TargetTrackIndex { get; set; }
        /// <summary>
        /// These four Old values are the source clip's state before detaching and are written back
        /// by Undo.
        /// </summary>
        public bool OldSourceAudioMuted { get; set; }
        public bool OldSourceVideoMuted { get; set; }
        public Guid? OldSourceGroupId { get; set; }
        public string? OldSourceGroupColor { get; set; }
        /// <summary>
        /// Null when the duplicate goes onto an existing track; otherwise this track is inserted on
        /// redo and removed on undo.
        /// </summary>
        public TimelineLayer? CreatedTrack { get; set; }
        /// <summary>
        /// Position at which redo inserts CreatedTrack.
        /// </summary>
        public int CreatedTrackIndex { get; set; }
    }

    /// <summary>
    /// Undo/redo action for grouping clips together.
    /// </summary>
    public class GroupClipsAction : IUndoableAction
    {
        private readonly List<TimelineClip> _clips;
        private readonly Guid _groupId;
        private readonly string? _groupColor;

        public string Description => FlexStrings.Action_GroupClipsPrefix + _clips.Count + FlexStrings.Action_ClipsSuffix;

        // Store old group IDs for undo
        private readonly Dictionary<TimelineClip, Guid?> _oldGroupIds;
        /// <summary>
        /// Keyed by clip; the old values are captured in the constructor, so the action must be
        /// built before the clips are regrouped.
        /// </summary>
        private readonly Dictionary<TimelineClip, string?> _oldGroupColors;

        public GroupClipsAction(IEnumerable<TimelineClip> clips, Guid groupId, string? groupColor = null)
        {
            // The clips are copied into a list so the action does not depend on the caller's
            // sequence later; a sequence holding the same clip twice makes ToDictionary throw.
            _clips = clips.ToList();
            _groupId = groupId;
            _groupColor = groupColor;
            _oldGroupIds = _clips.ToDictionary(c => c, c => c.GroupId);
            _oldGroupColors = _clips.ToDictionary(c => c, c => c.Space3DGroupColor);
        }

        public void Execute()
        {
            foreach (var clip in _clips)
            {
                clip.GroupId = _groupId;
                // With no colour given, each clip keeps its current colour and only the group id
                // changes.
                if (_groupColor != null)
                    clip.Space3DGroupColor = _groupColor;
            }
        }

        public void Undo()
        {
            foreach (var clip in _clips)
            {
                clip.GroupId = _oldGroupIds.TryGetValue(clip, out var oldId) ? oldId : null;
                // Undo writes back the recorded colour for every clip, including when Execute did
                // not change it.
                clip.Space3DGroupColor = _oldGroupColors.TryGetValue(clip, out var oldColor) ? oldColor : null;
            }
        }
    }

    /// <summary>
    /// Undo/redo action for locking or unlocking a track.
    /// </summary>
    public class LockTrackAction : IUndoableAction
    {
        private readonly TimelineLayer _track;
        private readonly bool _isLocked;
        private readonly bool _wasLocked;

        public string Description => (_isLocked ? FlexStrings.Action_LockTrackPrefix : FlexStrings.Action_UnlockTrackPrefix) + FlexStrings.Action_TrackPrefix + _track.Name + FlexStrings.Apply1SP3_Action_DefaultExportPrefixSuffix;

        public LockTrackAction(TimelineLayer track, bool isLocked)
        {
            _track = track;
            _isLocked = isLocked;
            // The prior state is taken as the opposite of the new one, not read from the track, so
            // Undo with isLocked true always unlocks.
            _wasLocked = !isLocked; // Toggle
        }

        public void Execute()
        {
            _track.IsLocked = _isLocked;
        }

        public void Undo()
        {
            _track.IsLocked = _wasLocked;
        }
    }

    /// <summary>
    /// Undo/redo action for modifying clip speed with duration change.
    /// </summary>
    public class ModifyClipSpeedAction : IUndoableAction
    {
        private readonly TimelineClip _clip;
        private readonly TimelineViewModel _timeline;
        private readonly double _oldSpeed;
        private readonly bool _oldIsReversed;
        private readonly TimeSpan _oldDuration;
        private readonly double _newSpeed;
        private readonly bool _newIsReversed;
        private readonly TimeSpan _newDuration;
        private readonly TimeSpan _oldStartTime;
        private readonly TimeSpan _newStartTime;

        /// <summary>
        /// Optional callback run after every Execute and Undo.
        /// </summary>
        private readonly Action? _onChanged;

        public string Description => FlexStrings.Apply1SP3_Action_ModifyClipSpeedSpeedPrefix + _clip.Name + FlexStrings.Apply1SP3_Action_DefaultExportPrefixSuffix;

        /// <summary>
        /// The new speed, direction and duration are read from the clip, so this form is used after
        /// the clip has already been changed; both start times become the clip's current StartTime.
        /// </summary>
        public ModifyClipSpeedAction(
            TimelineClip clip,
            TimelineViewModel timeline,
            double oldSpeed,
            bool oldIsReversed,
            TimeSpan oldDuration,
            Action? onChanged = null)
            : this(clip, timeline, oldSpeed, oldIsReversed, oldDuration,
                   clip.Speed, clip.IsReversed, clip.Duration,
                   onChanged)
        {
        }

        /// <summary>
        /// When oldStartTime or newStartTime is omitted it becomes the clip's StartTime at
        /// construction, so a change that does not move the clip leaves StartTime as it was.
        /// </summary>
        public ModifyClipSpeedAction(
            TimelineClip clip,
            TimelineViewModel timeline,
            double oldSpeed,
            bool oldIsReversed,
            TimeSpan oldDuration,
            double newSpeed,
            bool newIsReversed,
            TimeSpan newDuration,
            Action? onChanged = null,
            TimeSpan? oldStartTime = null,
            TimeSpan? newStartTime = null)
        {
            _clip = clip;
            _timeline = timeline;
            _oldSpeed = oldSpeed;
            _oldIsReversed = oldIsReversed;
            _oldDuration = oldDuration;
            _newSpeed = newSpeed;
            _newIsReversed = newIsReversed;
            _newDuration = newDuration;
            _oldStartTime = oldStartTime ?? clip.StartTime;
            _newStartTime = newStartTime ?? clip.StartTime;
            _onChanged = onChanged;
        }

        public void Execute()
        {
            // All four properties are set before the filmstrip refresh and duration update so they
            // read the final values; the callback runs last.
            _clip.Speed = _newSpeed;
            _clip.IsReversed = _newIsReversed;
            _clip.Duration = _newDuration;
            _clip.StartTime = _newStartTime;
            _timeline.RefreshFilmstrip(_clip);
            _timeline.UpdateTimelineDuration();
            _timeline.NotifyClipModified();
            _onChanged?.Invoke();
        }

        public void Undo()
        {
            // Undo mirrors Execute with the recorded old values and the same refresh order.
            _clip.Speed = _oldSpeed;
            _clip.IsReversed = _oldIsReversed;
            _clip.Duration = _oldDuration;
            _clip.StartTime = _oldStartTime;
            _timeline.RefreshFilmstrip(_clip);
            _timeline.UpdateTimelineDuration();
            _timeline.NotifyClipModified();
            _onChanged?.Invoke();
        }
    }

    /// <summary>
    /// Generic undo action for changing a full clip property snapshot.
    /// </summary>
    public class ModifyClipFullStateAction : IUndoableAction
    {
        private readonly TimelineClip _clip;
        private readonly ClipSnapshot _oldState;
        private readonly ClipSnapshot _newState;
        private readonly Action? _onChanged;
        private readonly string _description;

        public string Description => _description;

        /// <summary>
        /// The description defaults to "Modify Clip" when the caller gives none.
        /// </summary>
        public ModifyClipFullStateAction(
            TimelineClip clip,
            ClipSnapshot oldState,
            ClipSnapshot newState,
            Action? onChanged = null,
            string description = "Modify Clip")
        {
            _clip = clip;
            _oldState = oldState;
            _newState = newState;
            _onChanged = onChanged;
            _description = description;
        }

        /// <summary>
        /// Only the snapshot is applied; the action makes no timeline calls, so any refresh has to
        /// come through the callback.
        /// </summary>
        public void Execute()
        {
            _newState.Apply(_clip);
            _onChanged?.Invoke();
        }

        public void Undo()
        {
            _oldState.Apply(_clip);
            _onChanged?.Invoke();
        }
    }

    /// <summary>
    /// Undo/redo action for moving a clip.
    /// </summary>
    public class MoveClipAction : IUndoableAction
    {
        private readonly TimelineViewModel _timeline;
        private readonly TimelineClip _clip;
        private readonly int _fromTrack;
        private readonly int _toTrack;
        private readonly TimeSpan _fromTime;
        private readonly TimeSpan _toTime;

        public string Description => FlexStrings.Apply1SP3_Action_MoveClipPrefix + _clip.Name + FlexStrings.Apply1SP3_Action_DefaultExportPrefixSuffix;

        public MoveClipAction(TimelineViewModel timeline, TimelineClip clip, int fromTrack, int toTrack, TimeSpan fromTime, TimeSpan toTime)
        {
            _timeline = timeline;
            _clip = clip;
            _fromTrack = fromTrack;
            _toTrack = toTrack;
            _fromTime = fromTime;
            _toTime = toTime;
        }

        public void Execute()
        {
            // MoveTo returns early for a target outside the track list, so in that case even the
            // start time is left unchanged.
            MoveTo(_toTrack, _toTime);
        }

        public void Undo()
        {
            // The clip is found by membership rather than by its TrackIndex; it is moved only when
            // TrackIndex differs from the original track, and if it is on no track only the start
            // time is restored.
            int currentTrackIndex = _timeline.Tracks.ToList().FindIndex(IsOnTrack);
            if (currentTrackIndex >= 0 && _clip.TrackIndex != _fromTrack)
            {
                _timeline.Tracks[currentTrackIndex].Clips.Remove(_clip);
                _clip.TrackIndex = _fromTrack;
                // The clip is added to its original track only when that index is in range and the
                // track does not already hold it.
                if (_fromTrack >= 0 && _fromTrack < _timeline.Tracks.Count && !_timeline.Tracks[_fromTrack].Clips.Contains(_clip))
                    _timeline.Tracks[_fromTrack].Clips.Add(_clip);
            }

            _clip.StartTime = _fromTime;
        }

        private void MoveTo(int targetTrack, TimeSpan targetTime)
        {
            if (targetTrack < 0 || targetTrack >= _timeline.Tracks.Count)
                return;

            if (_clip.TrackIndex != targetTrack)
            {
                // The clip's TrackIndex is used to pick the track to remove it from, so it must
                // name an existing track.
                var originalTrack = _timeline.Tracks[_clip.TrackIndex];
                var destinationTrack = _timeline.Tracks[targetTrack];
                originalTrack.Clips.Remove(_clip);

                // TrackIndex is updated before the add, so the clip already carries its new index
                // when the destination's collection changes.
                _clip.TrackIndex = targetTrack;
                if (!destinationTrack.Clips.Contains(_clip))
                    destinationTrack.Clips.Add(_clip);
            }

            _clip.StartTime = targetTime;
            _timeline.SelectClipProgrammatically(_clip);
            _timeline.UpdateTimelineDuration();
            _timeline.NotifyClipModified();
        }

        private bool IsOnTrack(TimelineLayer track)
        {
            return track.Clips.Contains(_clip);
        }
    }

    /// <summary>
    /// Undo/redo action for moving a marker.
    /// </summary>
    public class MoveMarkerAction : IUndoableAction
    {
        /// <summary>
        /// The shared marker collection, edited in place.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<TimelineMarker> _markers;
        private readonly TimeSpan _oldTime;
        private readonly TimeSpan _newTime;
        /// <summary>
        /// The instance put in place by the last move is remembered, so later calls move that same
        /// marker even when another marker shares the time.
        /// </summary>
        private TimelineMarker? _attachedMarker;

        public string Description => FlexStrings.Apply1SP3_Action_MoveMarkerPrefix + _oldTime.ToString(FlexStrings.Time_ConstructorHmmssFFF) + FlexStrings.Apply1SP3_Action_ToSegment1 + _newTime.ToString(FlexStrings.Time_ConstructorHmmssFFF);

        public MoveMarkerAction(System.Collections.ObjectModel.ObservableCollection<TimelineMarker> markers, TimeSpan oldTime, TimeSpan newTime)
        {
            _markers = markers;
            _oldTime = oldTime;
            _newTime = newTime;
        }

        public void Execute()
        {
            MoveMarker(_oldTime, _newTime);
        }

        public void Undo()
        {
            MoveMarker(_newTime, _oldTime);
        }

        private void MoveMarker(TimeSpan fromTime, TimeSpan toTime)
        {
            // The marker placed by the last move is used while it is still in the collection;
            // otherwise the first marker at fromTime is taken, e.g. of two markers at 5 s, Execute
            // moves the first found and Undo moves that same one back.
            var marker = _attachedMarker;
            if (marker == null || !_markers.Contains(marker))
                marker = _markers.FirstOrDefault(m => m.Time == fromTime);

            // With no marker at fromTime nothing changes and the remembered marker stays as it
            // was.
            if (marker == null)
                return;

            // A new instance replaces the marker, as the ruler drag does, so the collection's
            // replace notification makes the ruler redraw it at its new time.
            _attachedMarker = new TimelineMarker { Time = toTime, Name = marker.Name };
            // Setting by index keeps the marker's place in the collection; only Time and Name are
            // set on the new instance.
            _markers[_markers.IndexOf(marker)] = _attachedMarker;
        }
    }
}
