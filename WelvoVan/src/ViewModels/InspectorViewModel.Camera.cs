/*
 * Edits camera and 3D-object keyframe animation on the inspector's target clip. Each edit writes
 * the current inspector values into the clip's CameraTrack or Space3DTrack at an edit time, which
 * is either the timeline playhead measured from the clip start or a separately kept edit time,
 * clamped to the track duration. Every change to the keys is wrapped in an undo snapshot, either
 * the RecordSnapshotBeforeEdit/CommitSnapshotAfterEdit pair or ClipSnapshot.Capture followed by
 * RecordSnapshotForClip, and is followed by a track-changed notice, a rebuild of the key lists and
 * a preview request. Data also flows the other way: OnCameraPlayheadPositionChanged samples the
 * track back into the properties while _isLoadingFromModel is set, so the record paths ignore
 * those writes. Selected keys are held as times and matched back to keyframes by a small time
 * tolerance.
 */
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Controls;
using WelvoVan.Models;
using WelvoVan.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace WelvoVan.ViewModels
{
    public partial class InspectorViewModel
    {
        /// <summary>
        /// Turns camera animation on: it enables 3D space on the clip, gets or creates the camera
        /// track and enables it. Everything runs between one before-snapshot and one commit, so a
        /// single undo reverts the whole step.
        /// </summary>
        private void EnableCameraAnimation(double? initialKeyTime = null)
        {
            var clip = TargetClip;
            if (null == clip) return;

            RecordSnapshotBeforeEdit();
            EnsureClipSpace3DEnabled();
            var track = _timelineViewModel.EnsureCameraTrack(clip);
            track.Enabled = true;

            // A seed key is added only to an empty track. Re-enabling a track that was disabled
            // but still has keys keeps those keys unchanged.
            if (!track.HasKeyframes)
            {
                // A null initialKeyTime seeds the key at 0 seconds, the clip start.
                double t = initialKeyTime.GetValueOrDefault();
                track.AddOrUpdate(t,
                    CameraPosX, CameraPosY, CameraPosZ,
                    CameraPitch, CameraYaw, CameraRoll,
                    CameraFov, CameraAnchorPoint,
                    autoCenter: false, CameraDofEnabled, CameraFocusDistance, CameraBlurAmount, CameraFocalLength, CameraApertureChangeBlur, CameraApertureChangeLight,
                    ScenePitch, SceneYaw, SceneRoll,
                    easing: WelvoVan.Services.Easing.Linear);
            }

            clip.NotifyCameraTrackChanged();
            OnPropertyChanged(nameof(IsCameraAnimated));
            OnPropertyChanged(nameof(HasCameraKeyframes));
            RefreshCameraKeyframeTimes();
            _requestPreviewUpdate();
            // The commit comes after all changes so the after-state includes the new or enabled
            // track and its seed key.
            CommitSnapshotAfterEdit("Enable camera animation");
        }

        /// <summary>
        /// Only clears Enabled; the keyframes stay on the track, so enabling animation again brings
        /// them back. Returns without a snapshot when the clip has no camera track.
        /// </summary>
        private void DisableCameraAnimation()
        {
            var clip = TargetClip;
            if (clip?.CameraTrack == null) return;

            RecordSnapshotBeforeEdit();
            clip.CameraTrack.Enabled = false;
            clip.NotifyCameraTrackChanged();
            OnPropertyChanged(nameof(IsCameraAnimated));
            OnPropertyChanged(nameof(HasCameraKeyframes));
            // This ends in OnCameraPlayheadPositionChanged, which skips sampling now that the
            // track is disabled, so the inspector keeps its current camera values.
            RefreshCameraKeyframeItems();
            _requestPreviewUpdate();
            CommitSnapshotAfterEdit("Disable camera animation");
        }

        /// <summary>
        /// Writes the current inspector camera values as a keyframe at the current edit time and
        /// turns animation on first if needed. It returns early while the model is being loaded
        /// into the properties, because those sampled values would otherwise be recorded back as
        /// keys. It also returns during playback and while an edit clip is active.
        /// </summary>
        private void RecordCameraKeyframeIfActive()
        {
            if (_isLoadingFromModel || TargetClip == null) return;
            if (_timelineViewModel?.IsPlaying ?? false) return;        // playback drives the camera instead
            if (_timelineViewModel?.ActiveEditClip != null) return;     // entering edit mode — don't record

            var clip = TargetClip;
            var pp = _timelineViewModel?.PlayheadPosition ?? TimeSpan.Zero;
            // When playhead sync is on, or there is no timeline, the time is the playhead relative
            // to the clip start. Otherwise it is the stored edit time. Example: playhead 12.5 s,
            // clip start 10 s and track duration 2 s give 2.5, which is clamped to 2.0.
            double t = (IsCameraSyncPlayhead || null == _timelineViewModel)
                ? Math.Clamp((pp - clip.StartTime).TotalSeconds, 0.0, CameraTrackDuration)
                : Math.Clamp(CameraEditTime, 0.0, CameraTrackDuration);
            // Stores the chosen time so the edit time matches the key about to be written.
            CameraEditTime = t;

            var track = clip.CameraTrack;
            // EnableCameraAnimation may create the track and seed a key at t, so the track is read
            // again afterwards. The AddOrUpdate below then writes the same time again with the
            // same values.
            if (!IsCameraAnimated)
            {
                EnableCameraAnimation(t);
                track = clip.CameraTrack;
            }

            if (null != track)
            {
                // The track is set enabled again so the new key takes effect even if the track was
                // disabled.
                track.Enabled = true;
                track.AddOrUpdate(t,
                    CameraPosX, CameraPosY, CameraPosZ,
                    CameraPitch, CameraYaw, CameraRoll,
                    CameraFov, CameraAnchorPoint,
                    autoCenter: false, CameraDofEnabled, CameraFocusDistance, CameraBlurAmount, CameraFocalLength, CameraApertureChangeBlur, CameraApertureChangeLight,
                    ScenePitch, SceneYaw, SceneRoll,
                    easing: WelvoVan.Services.Easing.Linear);
                WelvoVan.Services.Space3DLogger.Log(
                    "CAMERA",
                    $"RecordKeyframe clip='{clip.Name}' t={t:0.###} pos={CameraPosX:0.##},{CameraPosY:0.##},{CameraPosZ:0.##}" +
                    $" rot={CameraPitch:0.##}/{CameraYaw:0.##}/{CameraRoll:0.##}" +
                    $" sceneRot={ScenePitch:0.##}/{SceneYaw:0.##}/{SceneRoll:0.##}" +
                    $" focal={CameraFocalLength:0.##} dofEnabled={CameraDofEnabled}");
                clip.NotifyCameraTrackChanged();
                RefreshCameraKeyframeTimes();
            }
        }

        /// <summary>
        /// Brings the camera properties in line with the track at the edit time. A null argument
        /// means "follow IsCameraSyncPlayhead". The navigation commands pass false so the key time
        /// they just set is not overwritten from the playhead. With no clip, the edit time resets
        /// to 0.
        /// </summary>
        public void OnCameraPlayheadPositionChanged(bool? updateEditTimeFromTimeline = null)
        {
            var clip = TargetClip;
            if (null == clip)
            {
                CameraEditTime = 0.0;
                return;
            }

            if ((updateEditTimeFromTimeline ?? IsCameraSyncPlayhead))
            {
                var pp = _timelineViewModel?.PlayheadPosition ?? TimeSpan.Zero;
                CameraEditTime = Math.Clamp((pp - clip.StartTime).TotalSeconds, 0.0, CameraTrackDuration);
            }

            var track = clip.CameraTrack;
            // Sampling only happens when the track exists, has keys and is enabled; otherwise the
            // inspector values are left as they are.
            if (null != track && track.HasKeyframes && track.Enabled)
            {
                var sample = track.Sample(CameraEditTime);
                // The flag makes the record paths return early while these setters run. The
                // finally block clears it even if a setter throws, so recording is never left
                // switched off.
                _isLoadingFromModel = true;
                try
                {
                    // Sampled values are rounded to one decimal place before they are shown, e.g.
                    // an interpolated 12.347 becomes 12.3.
                    CameraPosX = Math.Round(sample.PosX, 1);
                    CameraPosY = Math.Round(sample.PosY, 1);
                    CameraPosZ = Math.Round(sample.PosZ, 1);
                    CameraPitch = Math.Round(sample.Pitch, 1);
                    CameraYaw = Math.Round(sample.Yaw, 1);
                    CameraRoll = Math.Round(sample.Roll, 1);
                    ScenePitch = Math.Round(sample.ScenePitch, 1);
                    SceneYaw = Math.Round(sample.SceneYaw, 1);
                    SceneRoll = Math.Round(sample.SceneRoll, 1);
                    CameraAnchorPoint = Math.Round(sample.AnchorPoint, 1);
                    SyncSelectedCameraAnchorOption(sample.AnchorPoint);
                    CameraFov = Math.Round(sample.Fov, 1);
                    // A focal length of zero or less in the sample is replaced with 50.
                    CameraFocalLength = Math.Round(sample.FocalLength > 0 ? sample.FocalLength : 50.0, 1);
                    CameraAutoCenter = false;
                    // Depth-of-field and aperture settings come from the clip, not from the
                    // sample, so they are not interpolated between keys here.
                    CameraDofEnabled = clip.CameraDofEnabled;
                    // Focus distance and blur amount of zero or less fall back to the
                    // CameraKeyframe defaults.
                    CameraFocusDistance = Math.Round(clip.CameraFocusDistance > 0 ? clip.CameraFocusDistance : CameraKeyframe.DefaultFocusDistance, 1);
                    CameraBlurAmount = Math.Round(clip.CameraBlurAmount > 0 ? clip.CameraBlurAmount : CameraKeyframe.DefaultAperture, 1);
                    CameraApertureChangeBlur = clip.CameraApertureChangeBlur;
                    CameraApertureChangeLight = clip.CameraApertureChangeLight;
                }
                finally
                {
                    _isLoadingFromModel = false;
                }
            }
        }

        /// <summary>
        /// Rebuilds the displayed key times and easings from the track in ascending time order. A
        /// key with a null easing is listed as Linear. Both lists are cleared first, so they end up
        /// empty when there is no track or no keys.
        /// </summary>
        public void RefreshCameraKeyframeTimes()
        {
            CameraKeyframeTimes.Clear();
            CameraKeyEasings.Clear();
            var track = TargetClip?.CameraTrack;
            if (null != track && track.HasKeyframes)
            {
                foreach (var kf in track.Keyframes.OrderBy(k => k.Time))
                {
                    CameraKeyframeTimes.Add(kf.Time);
                    CameraKeyEasings.Add(new KeyEasingInfo(kf.Time, kf.Easing ?? WelvoVan.Services.Easing.Linear));
                }
            }
            OnPropertyChanged(nameof(Space3DKeyframeTimes));
            OnPropertyChanged(nameof(IsCameraAnimated));
        }

        public bool HasCameraKeyframes => TargetClip?.CameraTrack?.HasKeyframes ?? false;

        /// <summary>
        /// Raises HasCameraKeyframes, then rebuilds the key lists, then resamples the properties at
        /// the edit time.
        /// </summary>
        public void RefreshCameraKeyframeItems()
        {
            OnPropertyChanged(nameof(HasCameraKeyframes));
            RefreshCameraKeyframeTimes();
            OnCameraPlayheadPositionChanged();
        }

        /// <summary>
        /// Replaces the selection with the given times, in the given order; duplicates are kept.
        /// </summary>
        public void SetCameraSelectedTimes(IReadOnlyList<double> times)
        {
            CameraSelectedTimes.Clear();
            foreach (var t in times)
                CameraSelectedTimes.Add(t);
        }

        /// <summary>
        /// Adds or updates a key at the given time, clamped to the track duration, using the
        /// current inspector values and Linear easing. The clip is captured before AddOrUpdate and
        /// recorded as one undo step afterwards. The new key then becomes the only selected key.
        /// </summary>
        public void AddCameraKeyAt(double seconds)
        {
            var clip = TargetClip;
            if (null == clip) return;

            EnsureClipSpace3DEnabled();
            var track = _timelineViewModel.EnsureCameraTrack(clip);
            track.Enabled = true;
            var before = ClipSnapshot.Capture(clip);
            double t = Math.Clamp(seconds, 0.0, CameraTrackDuration);
            track.AddOrUpdate(t,
                CameraPosX, CameraPosY, CameraPosZ,
                CameraPitch, CameraYaw, CameraRoll,
                CameraFov, CameraAnchorPoint,
                autoCenter: false, CameraDofEnabled, CameraFocusDistance, CameraBlurAmount, CameraFocalLength, CameraApertureChangeBlur, CameraApertureChangeLight,
                ScenePitch, SceneYaw, SceneRoll,
                easing: WelvoVan.Services.Easing.Linear);

            clip.NotifyCameraTrackChanged();
            RecordSnapshotForClip(clip, before, "Edit camera keyframes");
            RefreshCameraKeyframeTimes();
            SetCameraSelectedTimes(new[] { t });
            _requestPreviewUpdate();
        }

        [RelayCommand]
        public void AddCameraKeyAtPlayhead()
        {
            // When a clip exists, the playhead position relative to the clip start is always used,
            // whether or not sync is on. CameraEditTime is used only when there is no clip, and
            // AddCameraKeyAt then returns without doing anything.
            var pp = _timelineViewModel?.PlayheadPosition ?? TimeSpan.Zero;
            double t = TargetClip != null
                ? Math.Clamp((pp - TargetClip.StartTime).TotalSeconds, 0.0, CameraTrackDuration)
                : CameraEditTime;
            AddCameraKeyAt(t);
        }

        [RelayCommand]
        public void DeleteCameraKeyAtPlayhead()
        {
            // If any keys are selected, they are deleted instead of the key at the playhead.
            if (CameraSelectedTimes.Count > 0)
            {
                DeleteSelectedCameraKeys();
                return;
            }

            var clip = TargetClip;
            var track = clip?.CameraTrack;
            if (null == track || !track.HasKeyframes) return;

            var pp = _timelineViewModel?.PlayheadPosition ?? TimeSpan.Zero;
            double t = (null != TargetClip && IsCameraSyncPlayhead)
                ? Math.Clamp((pp - TargetClip.StartTime).TotalSeconds, 0.0, CameraTrackDuration)
                : CameraEditTime;
            // Looks for a keyframe within 0.05 s of t; nothing happens if there is none.
            var kf = track.KeyframeNear(t, 0.05);
            if (null != kf)
            {
                RecordSnapshotBeforeEdit();
                track.Keyframes.Remove(kf);
                // Removing the last key also disables the track.
                track.Enabled = track.Keyframes.Count > 0;
                clip.NotifyCameraTrackChanged();
                RefreshCameraKeyframeTimes();
                CommitSnapshotAfterEdit("Delete camera keyframe");
                _requestPreviewUpdate();
            }
        }

        /// <summary>
        /// Moves to the closest key before the current time. With sync on and a timeline present,
        /// the current time is the playhead relative to the clip start and is not clamped.
        /// Otherwise it is the stored edit time.
        /// </summary>
        [RelayCommand]
        public void GoToPreviousCameraKey()
        {
            var clip = TargetClip;
            var track = clip?.CameraTrack;
            if (null == track || !track.HasKeyframes) return;

            var pp = _timelineViewModel?.PlayheadPosition ?? TimeSpan.Zero;
            double curTime = (IsCameraSyncPlayhead && null != _timelineViewModel)
                ? (pp - clip.StartTime).TotalSeconds
                : CameraEditTime;

            // The 1e-6 margin leaves out a key sitting exactly at the current time, so repeated
            // presses step back. Example: keys at 0, 1 and 2 with the current time at 2.0 select
            // 1.
            var prev = track.Keyframes.Where(k => k.Time < curTime - 1e-6).OrderByDescending(k => k.Time).FirstOrDefault();
            if (null != prev)
            {
                // Converts the key time to an absolute timeline position, keeps it inside the clip
                // and never lets it go below zero.
                var t = clip.StartTime + TimeSpan.FromSeconds(prev.Time);
                t = clip.ClampInsideClip(t);
                if (t < TimeSpan.Zero) t = TimeSpan.Zero;

                // The playhead is moved only when sync is on; otherwise only the edit time
                // changes.
                if (IsCameraSyncPlayhead && null != _timelineViewModel)
                    _timelineViewModel.SetPlayhead(t, notify: true);
                CameraEditTime = prev.Time;
                SetCameraSelectedTimes(new[] { prev.Time });
                // Passing false resamples at the key time just stored, instead of reading the time
                // back from the playhead.
                OnCameraPlayheadPositionChanged(false);
                _requestPreviewUpdate();
            }
        }

        [RelayCommand]
        public void GoToNextCameraKey()
        {
            var clip = TargetClip;
            var track = clip?.CameraTrack;
            if (null == track || !track.HasKeyframes) return;

            var pp = _timelineViewModel?.PlayheadPosition ?? TimeSpan.Zero;
            double curTime = (IsCameraSyncPlayhead && null != _timelineViewModel)
                ? (pp - clip.StartTime).TotalSeconds
                : CameraEditTime;

            var next = track.Keyframes.Where(k => k.Time > curTime + 1e-6).OrderBy(k => k.Time).FirstOrDefault();
            if (null != next)
            {
                var t = clip.StartTime + TimeSpan.FromSeconds(next.Time);
                t = clip.ClampInsideClip(t);
                if (t < TimeSpan.Zero) t = TimeSpan.Zero;

                if (IsCameraSyncPlayhead && null != _timelineViewModel)
                    _timelineViewModel.SetPlayhead(t, notify: true);
                CameraEditTime = next.Time;
                SetCameraSelectedTimes(new[] { next.Time });
                OnCameraPlayheadPositionChanged(false);
                _requestPreviewUpdate();
            }
        }

        /// <summary>
        /// Moves or copies keys in two passes. The first pass finds each source key within 20 ms of
        /// From and clones it at To, clamped to the track duration. The second pass removes the
        /// moved originals and then inserts each clone, replacing any key already within 20 ms of
        /// the clone's time. Originals are removed first so a small move cannot make a clone
        /// replace its own source.
        /// </summary>
        public void MoveCameraKeys(IReadOnlyList<KeyframeMove> moves, bool isCopy = false)
        {
            var clip = TargetClip;
            if (null == clip?.CameraTrack || moves.Count == 0) return;

            var before = ClipSnapshot.Capture(clip);
            var track = clip.CameraTrack;
            var movedClones = new List<WelvoVan.Models.CameraKeyframe>();
            var removedOriginals = new List<WelvoVan.Models.CameraKeyframe>();

            foreach (var m in moves)
            {
                var kf = track.KeyframeNear(m.From, 0.020);
                if (null == kf) continue;
                double target = Math.Clamp(m.To, 0.0, CameraTrackDuration);
                // A move of less than 0.5 ms is skipped. If every move is skipped, nothing changes
                // and no undo step is recorded.
                if (Math.Abs(kf.Time - target) < 0.0005) continue;

                var clone = kf.Clone();
                clone.Time = target;
                movedClones.Add(clone);

                if (!isCopy)
                    removedOriginals.Add(kf);
            }

            if (movedClones.Count > 0)
            {
                foreach (var kf in removedOriginals)
                    track.Keyframes.Remove(kf);

                foreach (var clone in movedClones)
                {
                    var existing = track.KeyframeNear(clone.Time, 0.020);
                    if (null != existing)
                        track.Keyframes.Remove(existing);
                    track.Keyframes.Add(clone);
                }

                // Clones are appended at the end of the list, so the track is sorted afterwards.
                track.Sort();
                clip.NotifyCameraTrackChanged();
                RecordSnapshotForClip(clip, before, isCopy ? "Copy camera keyframes" : "Move camera keyframes");

                // After the move, the selection is the set of new key times.
                CameraSelectedTimes.Clear();
                foreach (var c in movedClones)
                    CameraSelectedTimes.Add(c.Time);
                RefreshCameraKeyframeTimes();
                _requestPreviewUpdate();
            }
        }

        /// <summary>
        /// Removes each key lying within 20 ms of a selected time, then clears the selection. The
        /// undo step is recorded even if no selected time matched a key.
        /// </summary>
        public void DeleteSelectedCameraKeys()
        {
            var clip = TargetClip;
            if (null == clip?.CameraTrack || CameraSelectedTimes.Count == 0) return;

            var before = ClipSnapshot.Capture(clip);
            var times = CameraSelectedTimes.ToList();
            foreach (var t in times)
            {
                var kf = clip.CameraTrack.KeyframeNear(t, 0.020);
                if (null != kf)
                    clip.CameraTrack.Keyframes.Remove(kf);
            }

            clip.NotifyCameraTrackChanged();
            RecordSnapshotForClip(clip, before, "Delete camera keyframes");
            CameraSelectedTimes.Clear();
            RefreshCameraKeyframeTimes();
            _requestPreviewUpdate();
        }

        /// <summary>
        /// Removes all camera keys and disables the track, recording the change as one undo step.
        /// The edit time and the clip's entry in _clipEditTimes are both reset to 0. The resample
        /// that follows then leaves the inspector values unchanged, because the track is disabled.
        /// </summary>
        [RelayCommand]
        public void ClearCameraKeys()
        {
            var clip = TargetClip;
            if (null == clip) return;

            var before = ClipSnapshot.Capture(clip);
            if (null != clip.CameraTrack)
            {
                clip.CameraTrack.Keyframes.Clear();
                clip.CameraTrack.Enabled = false;
            }
            IsCameraAnimated = false;
            OnPropertyChanged(nameof(IsCameraAnimated));
            clip.NotifyCameraTrackChanged();
            RecordSnapshotForClip(clip, before, "Clear camera animation");
            CameraSelectedTimes.Clear();
            RefreshCameraKeyframeTimes();
            CameraEditTime = 0;
            _clipEditTimes[clip.Id] = 0;
            OnCameraPlayheadPositionChanged(false);
            _requestPreviewUpdate();
        }

        /// <summary>
        /// Copies the keys lying within the batch epsilon of any selected time to the clipboard, in
        /// track order. It returns false when nothing is selected or nothing matched, and the cut
        /// path relies on that result.
        /// </summary>
        public bool CopySelectedCameraKeys()
        {
            var clip = TargetClip;
            var track = clip?.CameraTrack;
            if (null == clip || null == track || CameraSelectedTimes.Count == 0) return false;

            var toCopy = track.Keyframes.Where(k => CameraSelectedTimes.Any(t => Math.Abs(t - k.Time) < WelvoVan.Services.AppDefaults.KeyframeBatchTimeEpsilonSeconds)).ToList();
            if (toCopy.Count == 0) return false;

            KeyframeClipboardService.CopyCamera(toCopy);
            return true;
        }

        public void CutSelectedCameraKeys()
        {
            // The delete runs only after a successful copy, so a cut that copies nothing never
            // removes keys.
            if (CopySelectedCameraKeys())
                DeleteSelectedCameraKeys();
        }

        public bool CanPasteCameraKeys()
        {
            return KeyframeClipboardService.CanPaste(KeyframeType.Camera, null);
        }

        /// <summary>
        /// Pastes the clipboard keys starting at targetTime and keeps their spacing relative to the
        /// first clipboard entry. Example: keys at 2.0 and 2.5 pasted at 4.0 land at 4.0 and 4.5,
        /// each clamped to the track duration. The copied easing is kept, unlike new keys, which
        /// get Linear. The pasted times become the selection.
        /// </summary>
        public void PasteCameraKeysAt(double targetTime)
        {
            var clip = TargetClip;
            if (null == clip || KeyframeClipboardService.CopiedCameraKeys == null || KeyframeClipboardService.CopiedCameraKeys.Count == 0) return;

            EnsureClipSpace3DEnabled();
            var before = ClipSnapshot.Capture(clip);
            var track = _timelineViewModel.EnsureCameraTrack(clip);
            track.Enabled = true;

            var keys = KeyframeClipboardService.CopiedCameraKeys;
            double baseTime = keys[0].Time;
            var newTimes = new List<double>();

            foreach (var kf in keys)
            {
                double offset = kf.Time - baseTime;
                double t = Math.Clamp(targetTime + offset, 0.0, CameraTrackDuration);
                track.AddOrUpdate(t,
                    kf.PosX, kf.PosY, kf.PosZ,
                    kf.Pitch, kf.Yaw, kf.Roll,
                    kf.Fov, kf.AnchorPoint,
                    autoCenter: false, kf.DofEnabled, kf.FocusDistance, kf.BlurAmount, kf.FocalLength, kf.ChangeBlur, kf.ChangeLight,
                    kf.ScenePitch, kf.SceneYaw, kf.SceneRoll,
                    kf.Easing);
                newTimes.Add(t);
            }

            clip.NotifyCameraTrackChanged();
            RecordSnapshotForClip(clip, before, "Paste camera keyframes");
            SetCameraSelectedTimes(newTimes);
            RefreshCameraKeyframeTimes();
            _requestPreviewUpdate();
        }

        /// <summary>
        /// Resets the key within 20 ms of the given time to fixed default values. Easing, anchor
        /// point and the aperture change flags are left untouched. When no key is found, nothing is
        /// recorded. Afterwards the properties are resampled so the inspector shows the reset
        /// values if the edit time is on that key.
        /// </summary>
        public void ResetCameraKey(double seconds)
        {
            var clip = TargetClip;
            var track = clip?.CameraTrack;
            if (null == clip || null == track) return;

            var before = ClipSnapshot.Capture(clip);
            var kf = track.KeyframeNear(seconds, 0.020);
            if (null != kf)
            {
                kf.PosX = 0.0;
                kf.PosY = 800.0;
                kf.PosZ = 0.0;
                kf.Pitch = 0.0;
                kf.Yaw = 0.0;
                kf.Roll = 0.0;
                kf.ScenePitch = 0.0;
                kf.SceneYaw = 0.0;
                kf.SceneRoll = 0.0;
                kf.Fov = 68.0;
                kf.FocalLength = 50.0;
                kf.AutoCenter = false;
                kf.DofEnabled = false;
                kf.FocusDistance = CameraKeyframe.DefaultFocusDistance;
                kf.BlurAmount = CameraKeyframe.DefaultAperture;
                clip.NotifyCameraTrackChanged();
                RecordSnapshotForClip(clip, before, "Reset camera key");
                OnCameraPlayheadPositionChanged();
                RefreshCameraKeyframeTimes();
                _requestPreviewUpdate();
            }
        }

        /// <summary>
        /// Applies the given easing name to every key within 20 ms of a selected time, as one undo
        /// step.
        /// </summary>
        public void SetCameraEasingForSelected(string easing)
        {
            var clip = TargetClip;
            var track = clip?.CameraTrack;
            if (null == clip || null == track || CameraSelectedTimes.Count == 0) return;

            var before = ClipSnapshot.Capture(clip);
            foreach (var t in CameraSelectedTimes)
            {
                var kf = track.KeyframeNear(t, 0.020);
                if (null != kf)
                    kf.Easing = easing;
            }

            clip.NotifyCameraTrackChanged();
            RecordSnapshotForClip(clip, before, "Change camera easing");
            RefreshCameraKeyframeTimes();
            _requestPreviewUpdate();
        }

        /// <summary>
        /// The clip duration in seconds, or 5 when there is no clip. The 0.0001 minimum keeps the
        /// upper bound of Math.Clamp above its lower bound of 0.
        /// </summary>
        public double Space3DTrackDuration => Math.Max(0.0001, TargetClip?.Duration.TotalSeconds ?? 5.0);

        public ObservableCollection<double> Space3DKeyframeTimes => _space3DKeyframeTimes;
        public ObservableCollection<KeyEasingInfo> Space3DKeyEasings => _space3DKeyEasings;
        public ObservableCollection<double> Space3DSelectedTimes => _space3DSelectedKeyTimes;

        public bool IsLayerKeyframeTrackVisible => IsLayerSpaceMode;

        /// <summary>
        /// The getter reads the Space3D track's Enabled flag. The setter does nothing when there is
        /// no clip or the value is unchanged; otherwise it calls the enable or disable routine,
        /// each of which records its own undo step.
        /// </summary>
        public bool IsSpace3DAnimated
        {
            get => TargetClip?.Space3DTrack?.Enabled ?? false;
            set
            {
                if (TargetClip == null || value == IsSpace3DAnimated) return;
                if (value) EnableSpace3DAnimation();
                else DisableSpace3DAnimation();
            }
        }

        /// <summary>
        /// Same flow as EnableCameraAnimation, applied to the Space3D track. The seed key, added
        /// only when the track is empty, holds position, scale and rotation at initialKeyTime, or
        /// at 0 when it is null.
        /// </summary>
        private void EnableSpace3DAnimation(double? initialKeyTime = null)
        {
            var clip = TargetClip;
            if (null == clip) return;

            RecordSnapshotBeforeEdit();
            EnsureClipSpace3DEnabled();
            var track = _timelineViewModel.EnsureSpace3DTrack(clip);
            track.Enabled = true;

            if (!track.HasKeyframes)
            {
                double t = initialKeyTime.GetValueOrDefault();
                track.AddOrUpdate(t,
                    Space3DPosX, Space3DPosY, Space3DPosZ,
                    Space3DScale,
                    Space3DRotationX, Space3DRotationY, Space3DRotationZ,
                    easing: WelvoVan.Services.Easing.Linear);
            }

            clip.NotifySpace3DTrackChanged();
            OnPropertyChanged(nameof(IsSpace3DAnimated));
            OnPropertyChanged(nameof(HasSpace3DKeyframes));
            RefreshSpace3DKeyframeTimes();
            _requestPreviewUpdate();
            CommitSnapshotAfterEdit("Enable object animation");
        }

        /// <summary>
        /// Only disables the Space3D track; its keys remain, and no undo step is taken when the
        /// track is missing.
        /// </summary>
        private void DisableSpace3DAnimation()
        {
            var clip = TargetClip;
            if (clip?.Space3DTrack == null) return;

            RecordSnapshotBeforeEdit();
            clip.Space3DTrack.Enabled = false;
            clip.NotifySpace3DTrackChanged();
            OnPropertyChanged(nameof(IsSpace3DAnimated));
            OnPropertyChanged(nameof(HasSpace3DKeyframes));
            RefreshSpace3DKeyframeItems();
            _requestPreviewUpdate();
            CommitSnapshotAfterEdit("Disable object animation");
        }

        /// <summary>
        /// Mirrors RecordCameraKeyframeIfActive for the Space3D track, using Space3DSyncPlayhead,
        /// Space3DEditTime and Space3DTrackDuration to choose and clamp the key time. Example:
        /// playhead 7 s, clip start 4 s and duration 5 s give a key at 3 s.
        /// </summary>
        private void RecordSpace3DKeyframeIfActive()
        {
            if (_isLoadingFromModel || TargetClip == null) return;
            if (_timelineViewModel?.IsPlaying ?? false) return;        // playback drives the object instead
            if (_timelineViewModel?.ActiveEditClip != null) return;     // entering edit mode — don't record

            var clip = TargetClip;
            var pp = _timelineViewModel?.PlayheadPosition ?? TimeSpan.Zero;
            double t = (IsSpace3DSyncPlayhead || null == _timelineViewModel)
                ? Math.Clamp((pp - clip.StartTime).TotalSeconds, 0.0, Space3DTrackDuration)
                : Math.Clamp(Space3DEditTime, 0.0, Space3DTrackDuration);
            Space3DEditTime = t;

            var track = clip.Space3DTrack;
            if (!IsSpace3DAnimated)
            {
                EnableSpace3DAnimation(t);
                track = clip.Space3DTrack;
            }

            if (null != track)
            {
                track.Enabled = true;
                track.AddOrUpdate(t,
                    Space3DPosX, Space3DPosY, Space3DPosZ,
                    Space3DScale,
                    Space3DRotationX, Space3DRotationY, Space3DRotationZ,
                    easing: WelvoVan.Services.Easing.Linear);
                clip.NotifySpace3DTrackChanged();
                RefreshSpace3DKeyframeTimes();
            }
        }
    }
}
