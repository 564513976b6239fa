/*
 * Edits the 3D-space keyframe track of the inspector's target clip: it samples the track into the
 * Space3D* properties, and it adds, deletes, moves, duplicates, copies, pastes, resets and
 * re-eases keys; it also holds tab-visibility helpers, audio detach, crossfade transitions for
 * selected clips and batched transform edits. Most key edits follow one sequence: capture a
 * ClipSnapshot, change the track, call clip.NotifySpace3DTrackChanged, record undo with
 * RecordSnapshotForClip, rebuild the indicator lists, then call _requestPreviewUpdate. Selection
 * is kept as times in Space3DSelectedTimes and matched back to keyframes by tolerance: 0.0001 s in
 * some methods and KeyframeNear with 0.02 s in others. Edit time is clip-relative seconds, clamped
 * to 0..Space3DTrackDuration where it is derived from the playhead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Controls;

namespace WelvoVan.ViewModels
{
    public partial class InspectorViewModel : ObservableObject, IDisposable
    {
        /// <summary>Called when the timeline playhead moves; resamples the 3D track at the edit time.</summary>
        public void OnSpace3DPlayheadPositionChanged(bool? updateEditTimeFromTimeline = default)
        {
            // With no target clip the edit time drops to 0 and nothing is sampled.
            if (TargetClip == null)
            {
                Space3DEditTime = 0;
                return;
            }
            // A null argument defers to IsSpace3DSyncPlayhead; passing false keeps the current
            // Space3DEditTime, which callers that have just set it themselves rely on.
            if (updateEditTimeFromTimeline ?? IsSpace3DSyncPlayhead)
            {
                var rel = _timelineViewModel?.PlayheadPosition ?? TimeSpan.Zero;
                // Converts the absolute playhead into clip-relative seconds, for example playhead
                // 12.5 s, clip start 10 s, duration 4 s gives 2.5; playhead 9 s gives -1, clamped
                // to 0.
                Space3DEditTime = Math.Clamp((rel - TargetClip.StartTime).TotalSeconds, 0, Space3DTrackDuration);
            }
            var track = TargetClip.Space3DTrack;
            // Only an enabled track with keys is sampled; otherwise the inspector properties keep
            // whatever values they already hold.
            if (track != null && track.HasKeyframes && track.Enabled)
            {
                var s = track.Sample(Space3DEditTime);
                // The flag is raised for the whole block of assignments and is lowered by the
                // finally block even if a setter throws.
                _isLoadingFromModel = true;
                try
                {
                    Space3DPosX = Math.Round(s.PosX, 1);
                    Space3DPosY = Math.Round(s.PosY, 1);
                    Space3DPosZ = Math.Round(s.PosZ, 1);
                    // Depth mirrors the already rounded Y position rather than a separate sampled
                    // value.
                    Space3DDepth = Space3DPosY;
                    // A non-positive sampled scale falls back to 1.0, and other scales are rounded
                    // to three places, for example 1.23456 becomes 1.235.
                    Space3DScale = Math.Round(s.Scale > 0 ? s.Scale : 1.0, 3);
                    Space3DRotationX = Math.Round(s.RotX, 1);
                    Space3DRotationY = Math.Round(s.RotY, 1);
                    Space3DRotationZ = Math.Round(s.RotZ, 1);
                }
                finally
                {
                    _isLoadingFromModel = false;
                }
            }
        }

        /// <summary>Rebuilds the 3D keyframe indicator positions (called when the clip's keyframes change).</summary>
        public void RefreshSpace3DKeyframeTimes()
        {
            // Both lists are rebuilt from scratch in ascending time order, whatever order the
            // track's keyframe list holds, and a null easing is shown as KeyframeEasing.Default.
            Space3DKeyframeTimes.Clear();
            Space3DKeyEasings.Clear();
            var track = TargetClip?.Space3DTrack;
            if (track != null && track.HasKeyframes)
            {
                foreach (var k in track.Keyframes.OrderBy(k => k.Time))
                {
                    Space3DKeyframeTimes.Add(k.Time);
                    Space3DKeyEasings.Add(new KeyEasingInfo(k.Time, k.Easing ?? KeyframeEasing.Default));
                }
            }
            // Raised unconditionally, so bindings re-read both flags even when the clip has no
            // track at all.
            OnPropertyChanged(nameof(HasSpace3DKeyframes));
            OnPropertyChanged(nameof(IsSpace3DAnimated));
        }

        /// <summary>
        /// True only when the target clip has a track with keys; unlike sampling, it does not look
        /// at the track's Enabled flag.
        /// </summary>
        public bool HasSpace3DKeyframes
        {
            get
            {
                var track = TargetClip?.Space3DTrack;
                return track != null && track.HasKeyframes;
            }
        }

        /// <summary>
        /// Notifies, rebuilds the indicator lists, then resamples using the sync setting to pick
        /// the edit time.
        /// </summary>
        public void RefreshSpace3DKeyframeItems()
        {
            OnPropertyChanged(nameof(Space3DKeyframeTimes));
            RefreshSpace3DKeyframeTimes();
            OnSpace3DPlayheadPositionChanged();
        }

        /// <summary>
        /// Replaces the selection's contents in place, keeping the same collection instance;
        /// duplicate times are not filtered.
        /// </summary>
        public void SetSpace3DSelectedTimes(IReadOnlyList<double> times)
        {
            Space3DSelectedTimes.Clear();
            foreach (var t in times)
            {
                Space3DSelectedTimes.Add(t);
            }
        }

        public void AddSpace3DKeyAt(double t)
        {
            var clip = TargetClip;
            if (clip == null)
            {
                return;
            }
            // The snapshot is taken before the 3D state is switched on and the track is created,
            // so undo also reverts those changes.
            var before = ClipSnapshot.Capture(clip);
            EnsureClipSpace3DEnabled();
            var track = _timelineViewModel.EnsureSpace3DTrack(clip);
            track.Enabled = true;
            // The current inspector values are written as the key at time t with default easing.
            track.AddOrUpdate(
                t,
                Space3DPosX, Space3DPosY, Space3DPosZ, Space3DScale,
                Space3DRotationX, Space3DRotationY, Space3DRotationZ,
                KeyframeEasing.Default);
            clip.NotifySpace3DTrackChanged();
            RecordSnapshotForClip(clip, before, "Add 3D Key");
            RefreshSpace3DKeyframeTimes();
            // The new key becomes the only selected key.
            SetSpace3DSelectedTimes(new[] { t });
            _requestPreviewUpdate();
        }

        [RelayCommand]
        public void AddSpace3DKeyAtPlayhead()
        {
            if (TargetClip == null)
            {
                return;
            }
            // Clamps the edit time again so the key cannot land outside the track duration.
            var t = Math.Clamp(Space3DEditTime, 0, Space3DTrackDuration);
            AddSpace3DKeyAt(t);
        }

        [RelayCommand]
        public void DeleteSpace3DKeyAtPlayhead()
        {
            // When keys are selected, the selection is deleted instead of the key at the edit
            // time.
            if (Space3DSelectedTimes.Count > 0)
            {
                DeleteSelectedSpace3DKeys();
                return;
            }
            var clip = TargetClip;
            if (clip?.Space3DTrack == null)
            {
                return;
            }
            var track = clip.Space3DTrack;
            var t = Space3DEditTime;
            // Looks up a key within the 0.02 s tolerance of the edit time, for example a key at
            // 1.00 s is found from edit time 1.01 s.
            var k = track.KeyframeNear(t, 0.02);
            if (k != null)
            {
                // This path uses the RecordSnapshotBeforeEdit and CommitSnapshotAfterEdit pair
                // rather than a captured ClipSnapshot.
                RecordSnapshotBeforeEdit();
                track.Keyframes.Remove(k);
                // The track is disabled once its last key is gone, which stops playhead sampling.
                track.Enabled = track.Keyframes.Count > 0;
                clip.NotifySpace3DTrackChanged();
                RefreshSpace3DKeyframeTimes();
                CommitSnapshotAfterEdit("Delete 3D Key", false);
                _requestPreviewUpdate();
            }
        }

        [RelayCommand]
        public void GoToPreviousSpace3DKey()
        {
            var clip = TargetClip;
            if (clip?.Space3DTrack == null || !clip.Space3DTrack.HasKeyframes)
            {
                return;
            }
            var track = clip.Space3DTrack;
            var t = Space3DEditTime;
            // Picks the latest key at least 1 ms before the edit time, so a key under the edit
            // time is skipped; for keys 0, 1 and 2 with edit time 1.0005 the cutoff is 0.9995 and
            // key 0 is chosen.
            var k = track.Keyframes.Where(k => k.Time < t - 0.001).OrderByDescending(k => k.Time).FirstOrDefault();
            if (k != null)
            {
                // When synced, the timeline playhead is moved to the absolute time, clip start
                // plus key time.
                if (IsSpace3DSyncPlayhead && _timelineViewModel != null)
                {
                    _timelineViewModel.PlayheadPosition = clip.StartTime + TimeSpan.FromSeconds(k.Time);
                }
                Space3DEditTime = k.Time;
                SetSpace3DSelectedTimes(new[] { k.Time });
                // False keeps the edit time just set to the key instead of re-reading the
                // playhead.
                OnSpace3DPlayheadPositionChanged(false);
                _requestPreviewUpdate();
            }
        }

        [RelayCommand]
        public void GoToNextSpace3DKey()
        {
            var clip = TargetClip;
            if (clip?.Space3DTrack == null || !clip.Space3DTrack.HasKeyframes)
            {
                return;
            }
            var track = clip.Space3DTrack;
            var t = Space3DEditTime;
            // Mirrors the previous-key search: the earliest key more than 1 ms after the edit
            // time.
            var k = track.Keyframes.Where(k => k.Time > t + 0.001).OrderBy(k => k.Time).FirstOrDefault();
            if (k != null)
            {
                if (IsSpace3DSyncPlayhead && _timelineViewModel != null)
                {
                    _timelineViewModel.PlayheadPosition = clip.StartTime + TimeSpan.FromSeconds(k.Time);
                }
                Space3DEditTime = k.Time;
                SetSpace3DSelectedTimes(new[] { k.Time });
                OnSpace3DPlayheadPositionChanged(false);
                _requestPreviewUpdate();
            }
        }

        /// <summary>
        /// Shifts every selected key by delta seconds, clamping each one separately into the track
        /// duration.
        /// </summary>
        public void MoveSpace3DKeyframes(double delta)
        {
            var clip = TargetClip;
            if (clip?.Space3DTrack == null || Space3DSelectedTimes.Count == 0) return;

            var before = ClipSnapshot.Capture(clip);
            var track = clip.Space3DTrack;
            var dirty = false;

            // Selected times are matched to keyframe objects within 0.0001 s.
            var selectedKeys = track.Keyframes.Where(k => Space3DSelectedTimes.Any(t => Math.Abs(t - k.Time) < 0.0001)).ToList();
            foreach (var k in selectedKeys)
            {
                // For example, a key at 3.8 s with delta 0.5 s and duration 4 s moves to 4.0 s; a
                // key already at 4.0 s does not move and does not mark the edit dirty.
                var newTime = Math.Clamp(k.Time + delta, 0.0, Space3DTrackDuration);
                if (Math.Abs(newTime - k.Time) > 0.0001)
                {
                    k.Time = newTime;
                    dirty = true;
                }
            }

            if (dirty)
            {
                // Re-sorts because shifted and clamped keys can change order or pile up at a
                // boundary.
                clip.Space3DTrack.Sort();
                clip.NotifySpace3DTrackChanged();
                RecordSnapshotForClip(clip, before, "Move 3D Keys");
                // The selection is re-read from the moved key objects so it follows their new
                // times.
                SetSpace3DSelectedTimes(selectedKeys.Select(k => k.Time).ToList());
                RefreshSpace3DKeyframeTimes();
                _requestPreviewUpdate();
            }
        }

        /// <summary>
        /// Each move locates its source key within 0.02 s of From, clones it at the clamped To
        /// time, and removes the source unless isCopy is set.
        /// </summary>
        public void MoveSpace3DKeys(IReadOnlyList<KeyframeMove> moves, bool isCopy = false)
        {
            var clip = TargetClip;
            if (clip?.Space3DTrack == null || moves.Count == 0)
            {
                return;
            }
            var before = ClipSnapshot.Capture(clip);
            var track = clip.Space3DTrack;
            var additions = new List<Space3DKeyframe>();
            var removals = new List<Space3DKeyframe>();
            foreach (var m in moves)
            {
                var source = track.KeyframeNear(m.From, 0.02);
                if (source == null)
                {
                    continue;
                }
                var newTime = Math.Clamp(m.To, 0, Space3DTrackDuration);
                // Moves of less than 0.5 ms are ignored.
                if (Math.Abs(source.Time - newTime) < 0.0005)
                {
                    continue;
                }
                var clone = source.Clone();
                clone.Time = newTime;
                additions.Add(clone);
                if (!isCopy)
                {
                    removals.Add(source);
                }
            }
            // If every move was skipped, nothing changes and no undo entry is recorded.
            if (additions.Count == 0)
            {
                return;
            }

            // Sources are removed first; then each clone replaces any key within 0.02 s of its
            // time, which can include a clone added earlier in this loop.
            foreach (var remove in removals)
            {
                track.Keyframes.Remove(remove);
            }
            foreach (var add in additions)
            {
                var existing = track.KeyframeNear(add.Time, 0.02);
                if (existing != null)
                {
                    track.Keyframes.Remove(existing);
                }
                track.Keyframes.Add(add);
            }

            track.Sort();
            clip.NotifySpace3DTrackChanged();
            // The undo label depends on whether keys were moved or duplicated.
            RecordSnapshotForClip(clip, before, isCopy ? "Duplicate 3D Keys" : "Move 3D Keys");
            // The selection becomes exactly the new clone times.
            Space3DSelectedTimes.Clear();
            foreach (var add in additions)
            {
                Space3DSelectedTimes.Add(add.Time);
            }
            RefreshSpace3DKeyframeTimes();
            _requestPreviewUpdate();
        }

        /// <summary>
        /// Copy runs before delete because delete clears the selection that copy reads.
        /// </summary>
        public void CutSelectedSpace3DKeys()
        {
            CopySelectedSpace3DKeys();
            DeleteSelectedSpace3DKeys();
        }

        public bool CopySelectedSpace3DKeys()
        {
            var clip = TargetClip;
            var track = clip?.Space3DTrack;
            if (clip == null || track == null || Space3DSelectedTimes.Count == 0)
            {
                return false;
            }
            // The clipboard receives the keyframe objects matched to the selection within 0.0001
            // s.
            var copies = track.Keyframes.Where(k => Space3DSelectedTimes.Any(t => Math.Abs(t - k.Time) < 0.0001)).ToList();
            if (copies.Count == 0)
            {
                return false;
            }
            KeyframeClipboardService.CopySpace3D(copies);
            return true;
        }

        public bool CanPasteSpace3DKeys() => KeyframeClipboardService.CanPaste(KeyframeType.Space3D, null);

        public void PasteSpace3DKeysAt(double targetTime)
        {
            var clip = TargetClip;
            if (clip == null || KeyframeClipboardService.CopiedSpace3DKeys == null || KeyframeClipboardService.CopiedSpace3DKeys.Count == 0)
            {
                return;
            }
            EnsureClipSpace3DEnabled();
            var before = ClipSnapshot.Capture(clip);
            var track = _timelineViewModel.EnsureSpace3DTrack(clip);
            track.Enabled = true;
            // Offsets are measured from the first clipboard key, which lands on targetTime;
            // clipboard keys at 2.0 and 2.5 pasted at 1.0 land at 1.0 and 1.5, and with a 1.2 s
            // duration the second clamps to 1.2.
            var first = KeyframeClipboardService.CopiedSpace3DKeys[0].Time;
            var pasted = new List<double>();
            foreach (var k in KeyframeClipboardService.CopiedSpace3DKeys)
            {
                var offset = k.Time - first;
                var newTime = Math.Clamp(targetTime + offset, 0, Space3DTrackDuration);
                // Each pasted key keeps its copied values and easing.
                track.AddOrUpdate(newTime, k.PosX, k.PosY, k.PosZ, k.Scale, k.RotX, k.RotY, k.RotZ, k.Easing);
                pasted.Add(newTime);
            }
            clip.NotifySpace3DTrackChanged();
            RecordSnapshotForClip(clip, before, "Paste 3D Keyframes");
            SetSpace3DSelectedTimes(pasted);
            RefreshSpace3DKeyframeTimes();
            _requestPreviewUpdate();
        }

        public void DeleteSelectedSpace3DKeys()
        {
            var clip = TargetClip;
            if (clip?.Space3DTrack == null || Space3DSelectedTimes.Count == 0)
            {
                return;
            }
            var before = ClipSnapshot.Capture(clip);
            var track = clip.Space3DTrack;
            // Matched by the same 0.0001 s tolerance used for copying and moving.
            var toRemove = track.Keyframes.Where(k => Space3DSelectedTimes.Any(t => Math.Abs(t - k.Time) < 0.0001)).ToList();
            foreach (var k in toRemove)
            {
                track.Keyframes.Remove(k);
            }
            // An emptied track is disabled, as in single-key deletion.
            track.Enabled = track.Keyframes.Count > 0;
            clip.NotifySpace3DTrackChanged();
            RecordSnapshotForClip(clip, before, "Delete 3D Key");
            Space3DSelectedTimes.Clear();
            RefreshSpace3DKeyframeTimes();
            _requestPreviewUpdate();
        }

        [RelayCommand]
        public void ClearSpace3DKeys()
        {
            var clip = TargetClip;
            if (clip == null)
            {
                return;
            }
            // The snapshot is recorded even if the clip has no track, so the clear still appears
            // in undo history.
            var before = ClipSnapshot.Capture(clip);
            if (clip.Space3DTrack != null)
            {
                clip.Space3DTrack.Keyframes.Clear();
                clip.Space3DTrack.Enabled = false;
            }
            // IsSpace3DAnimated is set to false and its change is also raised explicitly.
            IsSpace3DAnimated = false;
            OnPropertyChanged(nameof(IsSpace3DAnimated));
            clip.NotifySpace3DTrackChanged();
            RecordSnapshotForClip(clip, before, "Clear 3D Keys");
            Space3DSelectedTimes.Clear();
            RefreshSpace3DKeyframeTimes();
            Space3DEditTime = 0;
            // The per-clip stored edit time for this clip's Id is reset to 0 along with the live
            // edit time.
            _clipEditTimes[clip.Id] = 0;
            // False keeps the edit time at 0; the emptied, disabled track is not sampled.
            OnSpace3DPlayheadPositionChanged(false);
            _requestPreviewUpdate();
        }

        /// <summary>
        /// Sets the key near the given time to identity values: positions 0, scale 1, rotations 0.
        /// With no key found, the notify and undo record still run.
        /// </summary>
        public void ResetSpace3DKey(double seconds)
        {
            var clip = TargetClip;
            if (clip?.Space3DTrack == null)
            {
                return;
            }
            var before = ClipSnapshot.Capture(clip);
            var k = clip.Space3DTrack.KeyframeNear(seconds, 0.02);
            if (k != null)
            {
                k.PosX = k.PosY = k.PosZ = 0;
                k.Scale = 1;
                k.RotX = k.RotY = k.RotZ = 0;
            }
            clip.NotifySpace3DTrackChanged();
            RecordSnapshotForClip(clip, before, "Reset 3D Key");
            // Resamples so the inspector shows the reset values when the edit time sits on that
            // key.
            OnSpace3DPlayheadPositionChanged();
            RefreshSpace3DKeyframeTimes();
            _requestPreviewUpdate();
        }

        /// <summary>
        /// Each selected time finds its key within 0.02 s, so one key can be matched by more than
        /// one selected time.
        /// </summary>
        public void SetSpace3DEasingForSelected(string easing)
        {
            var clip = TargetClip;
            if (clip?.Space3DTrack == null || Space3DSelectedTimes.Count == 0)
            {
                return;
            }
            var before = ClipSnapshot.Capture(clip);
            var track = clip.Space3DTrack;
            foreach (var t in Space3DSelectedTimes)
            {
                var k = track.KeyframeNear(t, 0.02);
                if (k != null)
                {
                    k.Easing = easing;
                }
            }
            clip.NotifySpace3DTrackChanged();
            RecordSnapshotForClip(clip, before, "Set 3D Key Easing");
            RefreshSpace3DKeyframeTimes();
            _requestPreviewUpdate();
        }

        /// <summary>
        /// The index-based overload returns false for an out-of-range index instead of throwing.
        /// </summary>
        public bool IsTabVisible(int index)
        {
            return index >= 0 && index < TabOrder.Count && IsTabVisible(TabOrder[index]);
        }

        /// <summary>
        /// Returns the first visible tab in TabOrder and falls back to Transform when none is
        /// visible.
        /// </summary>
        public InspectorTab GetFirstVisibleTab()
        {
            foreach (var tab in TabOrder)
            {
                if (IsTabVisible(tab))
                {
                    return tab;
                }
            }
            return InspectorTab.Transform;
        }

        /// <summary>
        /// IndexOf gives -1 if the fallback tab is not in TabOrder.
        /// </summary>
        public int GetFirstVisibleTabIndex()
        {
            var tab = GetFirstVisibleTab();
            return TabOrder.IndexOf(tab);
        }

        [RelayCommand]
        public void DetachAudioFromInspector()
        {
            // Only clips flagged IsVAClip are detached.
            if (TargetClip != null && TargetClip.IsVAClip)
            {
                _timelineViewModel.DetachAudio(TargetClip);
            }
        }

        [RelayCommand]
        public void ApplyTransitionToSelectedClips(string transitionName)
        {
            // A null, empty or "None" transition name does nothing.
            if (string.IsNullOrEmpty(transitionName) || transitionName == "None") return;

            // The edit set is every selected clip on every track, plus the target clip if it is
            // not already selected.
            var clipsToEdit = _timelineViewModel.Tracks.SelectMany(t => t.Clips).Where(c => c.IsSelected).ToList();
            if (TargetClip != null && !clipsToEdit.Contains(TargetClip))
            {
                clipsToEdit.Add(TargetClip);
            }

            var affectedClips = new List<TimelineClip>();
            // Adds a clip to the affected list at most once and ignores null.
            void AddAffected(TimelineClip? c)
            {
                if (c != null && !affectedClips.Contains(c))
                {
                    affectedClips.Add(c);
                }
            }

            foreach (var clip in clipsToEdit)
            {
                // Graphic and audio clips receive no transition.
                if (clip.IsGraphic || clip.IsAudioClip) continue;

                AddAffected(clip);
                var track = _timelineViewModel.Tracks.FirstOrDefault(t => t.Clips.Contains(clip));
                if (track == null) continue;

                if (clip.TailOverlapSpan > TimeSpan.Zero)
                {
                    // The tail neighbour is the first clip in the track's list order whose
                    // effective start is after this clip's effective end.
                    AddAffected(track.Clips.FirstOrDefault(c => c.EffectiveStart > clip.EffectiveEnd));
                }
                if (clip.HeadOverlapSpan > TimeSpan.Zero)
                {
                    // The head neighbour is the clip ending latest among those ending before this
                    // clip's effective start.
                    AddAffected(track.Clips.Where(c => c.EffectiveEnd < clip.EffectiveStart).OrderByDescending(c => c.EffectiveEnd).FirstOrDefault());
                }
            }

            // Before-states for every clip that may change are captured before any transition is
            // applied.
            var neighborSnapshots = affectedClips.ToDictionary(c => c, c => ClipSnapshot.Capture(c));

            foreach (var clip in clipsToEdit)
            {
                if (clip.IsGraphic || clip.IsAudioClip) continue;

                var track = _timelineViewModel.Tracks.FirstOrDefault(t => t.Clips.Contains(clip));
                if (track == null) continue;

                if (clip.TailOverlapSpan > TimeSpan.Zero)
                {
                    // Both sides of an overlap get the same transition, at the End edge of the
                    // earlier clip and the Start edge of the later one.
                    clip.SetCrossfadeTransition(OverlapEdge.End, transitionName);
                    var nextClip = track.Clips.FirstOrDefault(c => c.EffectiveStart > clip.EffectiveEnd);
                    if (nextClip != null)
                    {
                        nextClip.SetCrossfadeTransition(OverlapEdge.Start, transitionName);
                    }
                }
                
                if (clip.HeadOverlapSpan > TimeSpan.Zero)
                {
                    clip.SetCrossfadeTransition(OverlapEdge.Start, transitionName);
                    var prevClip = track.Clips.Where(c => c.EffectiveEnd < clip.EffectiveStart).OrderByDescending(c => c.EffectiveEnd).FirstOrDefault();
                    if (prevClip != null)
                    {
                        prevClip.SetCrossfadeTransition(OverlapEdge.End, transitionName);
                    }
                }
            }

            // One full-state action per affected clip pairs its earlier snapshot with its current
            // state; a single action is recorded alone, several as one compound action, and
            // nothing is recorded when UndoRedoService is null.
            var actions = affectedClips
                .Select<TimelineClip, IUndoableAction>(c => new ModifyClipFullStateAction(c, neighborSnapshots[c], ClipSnapshot.Capture(c), description: "Apply Transition"))
                .ToList();

            if (actions.Count > 0)
            {
                UndoRedoService?.Record(actions.Count == 1 
                    ? actions[0] 
                    : new CompoundAction(actions, "Apply Transition to Selected Clips: " + transitionName));
            }
        }

        /// <summary>
        /// With more than one selected clip, all of them are edited; otherwise the target clip
        /// alone; otherwise the selection, which then holds at most one clip.
        /// </summary>
        private List<TimelineClip> GetClipsToEdit()
        {
            var allSelectedClips = _timelineViewModel.Tracks.SelectMany(t => t.Clips).Where(c => c.IsSelected).ToList();
            if (allSelectedClips.Count > 1) return allSelectedClips;
            if (TargetClip != null) return new List<TimelineClip> { TargetClip };
            return allSelectedClips;
        }

        private void AutoEnableTransformationEffect(TimelineClip? clip = null)
        {
            clip ??= TargetClip;
            if (clip?.Effects == null) return;

            // The transformation effect is found by its IsTransformation flag or by either name,
            // ignoring case.
            var tEffect = clip.Effects.FirstOrDefault(e => e.IsTransformation || string.Equals(e.Name, "Transformation", StringComparison.OrdinalIgnoreCase) || string.Equals(e.Name, "TransformationEffect", StringComparison.OrdinalIgnoreCase));
            // Only a disabled effect is touched, and enabling it also clears the clip's transform
            // bypass.
            if (tEffect != null && !tEffect.IsEnabled)
            {
                tEffect.IsEnabled = true;
                clip.IsTransformBypassed = false; // Engage effect
                clip.NotifyEffectsChanged();
                _requestPreviewUpdate();
            }
        }

        /// <summary>
        /// Mutate the inspector's target clips after recording an undo snapshot.
        /// </summary>
        private void ApplyTransform(Action<TimelineClip> apply)
        {
            // The clip set is fixed before the undo snapshot is recorded.
            var clipsToEdit = GetClipsToEdit();
            RecordSnapshotBeforeEdit();
            // Batch structural mutation while the whole set of clips is modified.
            _timelineViewModel.IsBatchModifying = true;
            try
            {
                foreach (var clip in clipsToEdit)
                {
                    // Each clip is changed and then has its transformation effect enabled if
                    // needed.
                    apply(clip);
                    AutoEnableTransformationEffect(clip);
                }
            }
            finally
            {
                // The batch flag is cleared in finally, so an exception from apply cannot leave it
                // set.
                _timelineViewModel.IsBatchModifying = false;
            }
        }
    }
}
