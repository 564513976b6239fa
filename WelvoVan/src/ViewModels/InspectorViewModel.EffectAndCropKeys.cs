/*
 * Handles keyframe editing in the inspector for a clip's effects and for its crop track. It sets
 * easing on selected keys, keeps each effect's clip-relative EditTime in step with the timeline
 * playhead, moves between and clears keys, and adds, moves, deletes, copies, pastes and resets
 * crop keys. The methods share TargetClip, _timelineViewModel and the _isLoadingFromModel flag.
 * That flag is held while inspector fields are filled from sampled tracks, so OnCropParamChanged
 * does not write them back. Most methods that change a clip capture a ClipSnapshot first and
 * record it with the new state for undo. Clip-relative seconds become timeline positions as
 * StartTime plus seconds, clamped inside the clip.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Controls;
using WelvoVan.Models;
using WelvoVan.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
namespace WelvoVan.ViewModels
{
    public partial class InspectorViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Applies one easing name to every key of the effect whose time lies within 0.02 s of a
        /// selected time, then refreshes dependent views and records a full-state undo step.
        /// </summary>
        public void SetEffectEasingForSelected(ClipEffect eff, string easing)
        {
            if (eff?.KeyframeTrack == null) return;

            // The snapshot must be taken before any easing is changed, or undo would restore the
            // new easing. With no target clip there is no snapshot and no undo entry, but the
            // easing still changes.
            var snapshot = TargetClip != null ? ClipSnapshot.Capture(TargetClip) : null;

            foreach (var time in eff.SelectedTimes)
            {
                // Matching uses a 0.02 s tolerance, so a selected time of 1.01 finds a key at
                // 1.00. A selected time with no key that close is skipped without error.
                var kf = eff.KeyframeTrack.KeyframeNear(time, 0.02);
                if (kf != null)
                    kf.Easing = easing;
            }

            eff.RefreshKeyframeTimes();
           

            // For the transformation effect, the clip's motion track is synced from the effect,
            // the transformation panel is refreshed and the timeline is told the clip changed, so
            // all of them show the new easing.
            if (eff.IsTransformation || TimelineClip.IsTransformationEffect(eff))
            {
                TargetClip?.SyncMotionTrackFromEffect(eff);
                Transformation?.Refresh();
                _timelineViewModel?.NotifyClipModified();
            }

            TargetClip?.NotifyEffectsChanged();
            _requestPreviewUpdate();

            if (snapshot != null && TargetClip != null)
            {
                // The undo action holds the snapshots from before and after the change. The lambda
                // passed with it refreshes the timeline, the preview and the selection state, and
                // the description names the easing that was set.
                UndoRedoService?.Record(new ModifyClipFullStateAction(
                    TargetClip,
                    snapshot,
                    ClipSnapshot.Capture(TargetClip),
                    () =>
                    {
                        _timelineViewModel.NotifyClipModified();
                        _requestPreviewUpdate();
                        UpdateSelectionState();
                    },
                    $"Set {easing}"));
            }
        }

        /// <summary>
        /// Replaces the effect's selection with the given times, in the order given, keeping any
        /// duplicates. A null effect is ignored.
        /// </summary>
        public void SetEffectSelectedTimes(ClipEffect eff, IReadOnlyList<double> times)
        {
            if (eff == null) return;
            eff.SelectedTimes.Clear();
            foreach (var t in times)
                eff.SelectedTimes.Add(t);
        }

        /// <summary>
        /// Moves the effect's edit time to the dragged position, clamped to the effect's track.
        /// With a 5 s track, dragging to 7 gives 5 and dragging to -1 gives 0. For the
        /// transformation effect it also loads crop and 3D values sampled at that time, and then
        /// follows the timeline playhead and the effect's sliders.
        /// </summary>
        public void OnEffectPlayheadDragged(ClipEffect eff, double seconds)
        {
            if (eff == null) return;
            var clip = TargetClip;
            if (clip == null) return;

            var effNorm = Math.Clamp(seconds, 0, eff.TrackDuration);
            eff.EditTime = effNorm;

            // An effect counts as the transformation effect if either flag check passes or its
            // name equals either transformation name, ignoring case. An effect recognised only by
            // its name is still handled.
            bool isTransformFx =
                TimelineClip.IsTransformationEffect(eff) || eff.IsTransformation
                || string.Equals(eff.Name, TimelineClip.TransformationEffectName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(eff.Name, TimelineClip.TransformationEffectNameEn, StringComparison.OrdinalIgnoreCase);

            if (isTransformFx)
            {
                Transformation?.SeekEditTime(effNorm);

                if (IsCropAnimateChecked)
                {
                    var cropTrack = TargetClip?.CropTrack;
                    if (cropTrack != null && cropTrack.HasKeyframes && cropTrack.Enabled)
                    {
                        CropEditTime = effNorm;
                        // The crop fields are loaded only when the crop animate toggle is on and
                        // the crop track is enabled and has keys. Otherwise they keep their
                        // current values.
                        var cropSample = TargetClip.CropTrack.Sample(effNorm);
                        // _isLoadingFromModel makes OnCropParamChanged return at once, so filling the crop
                        // properties from the sampled track does not write them back to the clip
                        // or add a keyframe. It is reset in finally so an exception cannot leave
                        // edits suppressed.
                        _isLoadingFromModel = true;
                        try
                        {
                            CropLeft = cropSample.Left;
                            CropTop = cropSample.Top;
                            CropRight = cropSample.Right;
                            CropBottom = cropSample.Bottom;
                            CropCornerRadius = cropSample.CornerRadius;
                            CropRotation = cropSample.Rotation;
                            CropFeather = cropSample.Feather;
                        }
                        finally { _isLoadingFromModel = false; }
                    }
                }

                if (Is3DAnimateChecked)
                {
                    var motionTrack = TargetClip?.MotionTrack;
                    if (motionTrack != null && motionTrack.HasKeyframes && motionTrack.Enabled)
                    {
                        // The 3D values come from the clip's resolved transform at the effect
                        // time. They are read only when 3D animate is on and the motion track is
                        // enabled and has keys.
                        var motionSample = TargetClip.ResolveTransform(effNorm);
                        // The same guard flag is held while the five 3D properties are assigned,
                        // and finally clears it even if an assignment throws.
                        _isLoadingFromModel = true;
                        try
                        {
                            RotationX = motionSample.RotationX;
                            RotationY = motionSample.RotationY;
                            RotationZ = motionSample.RotationZ;
                            // A ScaleZ of zero or less is shown as 1.0. For example, a sample of 0
                            // shows 1.0, while 0.5 is kept.
                            ScaleZ = motionSample.ScaleZ <= 0 ? 1.0 : motionSample.ScaleZ;
                            PositionZ = motionSample.PositionZ;
                        }
                        finally { _isLoadingFromModel = false; }
                    }
                }
            }

            if (ShouldSyncEffectPlayhead(eff) && _timelineViewModel != null)
            {
                // Clip-relative seconds become a timeline position. A clip that starts at 10 s
                // with an effect time of 2.5 s gives 12.5 s, which ClampInsideClip keeps within
                // the clip's span.
                var tl = clip.ClampInsideClip(clip.StartTime + TimeSpan.FromSeconds(effNorm));
                _timelineViewModel.SetPlayhead(tl, true);
            }

            // Sliders are set from keyframes only for an animated effect whose track is enabled
            // and has keys. Otherwise the parameters keep their values.
            if (eff.IsAnimated)
            {
                var track = eff.KeyframeTrack;
                if (track != null && track.HasKeyframes && track.Enabled)
                    SyncEffectSlidersFromKeyframes(eff, effNorm);
            }
        }

        /// <summary>
        /// Adds a key at the effect's EditTime. When effect playhead sync is on, the time comes
        /// from the timeline playhead instead. For example, a playhead at 3 s on a clip starting at
        /// 1 s with a 5 s track gives 2 s, and a playhead before the clip start gives 0.
        /// </summary>
        [RelayCommand]
        public void AddEffectKeyAtPlayhead(ClipEffect eff)
        {
            if (eff == null) return;

            double effTime = eff.EditTime;

            if (IsEffectSyncPlayhead && _timelineViewModel != null && TargetClip != null)
            {
                effTime = Math.Clamp(
                    (_timelineViewModel.PlayheadPosition - TargetClip.StartTime).TotalSeconds,
                    0, eff.TrackDuration);
                // EditTime is written back so the effect's own playhead shows the time where the
                // key was added.
                eff.EditTime = effTime;
            }

            AddEffectKeyAt(eff, effTime);
        }

        /// <summary>
        /// When keys are selected, only the selection is deleted and the playhead is ignored.
        /// Otherwise the selection is replaced by the single edit time, so one key goes through the
        /// same deletion path as a multi-key selection.
        /// </summary>
        [RelayCommand]
        public void DeleteEffectKeyAtPlayhead(ClipEffect eff)
        {
            if (eff?.KeyframeTrack == null) return;

            if (eff.SelectedTimes.Count > 0)
            {
                DeleteSelectedEffectKeys(eff);
                return;
            }

            if (IsEffectSyncPlayhead && _timelineViewModel != null && TargetClip != null)
                eff.EditTime = Math.Clamp(
                    (_timelineViewModel.PlayheadPosition - TargetClip.StartTime).TotalSeconds,
                    0, eff.TrackDuration);

            eff.SelectedTimes.Clear();
            eff.SelectedTimes.Add(eff.EditTime);
            DeleteSelectedEffectKeys(eff);
        }

        /// <summary>
        /// Jumps to the latest key that lies strictly before the reference time. The reference is
        /// the clip-relative playhead when sync is on and EditTime when it is off. That key becomes
        /// the edit time and the only selected key, and the playhead follows it when sync is on.
        /// </summary>
        [RelayCommand]
        public void GoToPreviousEffectKey(ClipEffect eff)
        {
            var clip = TargetClip;
            if (clip == null) return;
            var track = eff?.KeyframeTrack;
            if (track == null || !track.HasKeyframes) return;

            double currentTime = IsEffectSyncPlayhead && _timelineViewModel != null
                ? Math.Clamp((_timelineViewModel.PlayheadPosition - clip.StartTime).TotalSeconds, 0, eff.TrackDuration)
                : eff.EditTime;

            // The 0.001 s margin keeps the key under the playhead from being picked. With keys at
            // 1, 2 and 3 and a current time of 2.0005, key 2 is not below 1.9995, so key 1 is
            // chosen.
            var prev = track.Keyframes
                .Where(k => k.Time < currentTime - 0.001)
                .OrderByDescending(k => k.Time)
                .FirstOrDefault();
            // With no earlier key, nothing changes, including the selection and the preview.
            if (prev == null) return;

            eff.EditTime = prev.Time;
            eff.SelectedTimes.Clear();
            eff.SelectedTimes.Add(prev.Time);

            if (IsEffectSyncPlayhead && _timelineViewModel != null)
            {
                var tl = clip.StartTime + TimeSpan.FromSeconds(prev.Time);
                tl = clip.ClampInsideClip(tl);
                _timelineViewModel.SetPlayhead(tl, true);
            }

            _requestPreviewUpdate();
        }

        /// <summary>
        /// Mirrors GoToPreviousEffectKey, picking the earliest key more than 0.001 s after the
        /// reference time. With keys at 1 and 2 and a current time of 1.0, key 2 is chosen.
        /// </summary>
        [RelayCommand]
        public void GoToNextEffectKey(ClipEffect eff)
        {
            var clip = TargetClip;
            if (clip == null) return;
            var track = eff?.KeyframeTrack;
            if (track == null || !track.HasKeyframes) return;

            var currentTime = IsEffectSyncPlayhead && _timelineViewModel != null
                ? Math.Clamp((_timelineViewModel.PlayheadPosition - clip.StartTime).TotalSeconds, 0, eff.TrackDuration)
                : eff.EditTime;

            var next = track.Keyframes
                .Where(k => k.Time > currentTime + 0.001)
                .OrderBy(k => k.Time)
                .FirstOrDefault();
            if (next == null) return;

            eff.EditTime = next.Time;
            eff.SelectedTimes.Clear();
            eff.SelectedTimes.Add(next.Time);

            if (IsEffectSyncPlayhead && _timelineViewModel != null)
            {
                var tl = clip.StartTime + TimeSpan.FromSeconds(next.Time);
                tl = clip.ClampInsideClip(tl);
                _timelineViewModel.SetPlayhead(tl, true);
            }          

            _requestPreviewUpdate();
        }

        /// <summary>
        /// Clears every key of the effect, disables its track, turns off its animation, clears its
        /// selection and resets its EditTime to 0. One undo step is recorded, and then clip-level
        /// key clearing for the matching effect kind follows.
        /// </summary>
        [RelayCommand]
        public void ClearEffectKeys(ClipEffect eff)
        {
            var clip = TargetClip;
            // A null argument falls back to the selected video effect. If both are null, only the
            // change notifications and the preview request run.
            eff ??= SelectedVideoEffect;
            if (clip == null) return;

            var before = ClipSnapshot.Capture(clip);

            if (eff != null)
            {
                if (eff.KeyframeTrack != null)
                {
                    eff.KeyframeTrack.Keyframes.Clear();
                    eff.KeyframeTrack.Enabled = false;
                }

                eff.IsAnimated = false;
                eff.SelectedTimes.Clear();
                eff.RefreshKeyframeTimes();
                eff.EditTime = 0;

                // This undo entry covers only the effect's own keys. ClearAllTransformKeys,
                // reached below, captures its own snapshot and records a separate entry.
                RecordSnapshotForClip(clip, before, $"Delete all {eff.Name} keyframes");

                // The branches are tested in order and only the first match runs. Transformation
                // is tested first, then crop by flag or name, then deform by name alone, then 3D
                // by flag or name.
                if (TimelineClip.IsTransformationEffect(eff) || eff.IsTransformation)
                {
                    ClearAllTransformKeys();
                }
                else if (eff.IsCropEffect
                      || string.Equals(eff.Name, TimelineClip.CropEffectName, StringComparison.OrdinalIgnoreCase)
                      || string.Equals(eff.Name, TimelineClip.CropEffectNameEn, StringComparison.OrdinalIgnoreCase))
                {
                    ClearCropKeys();

                }
                else if (string.Equals(eff.Name, TimelineClip.DeformEffectName, StringComparison.OrdinalIgnoreCase))
                {
                    ClearDeformKeys();

                }
                else if (eff.Is3DTransform ||
                         string.Equals(eff.Name, TimelineClip.Motion3DEffectName, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(eff.Name, TimelineClip.Motion3DEffectNameEn, StringComparison.OrdinalIgnoreCase))
                {
                    ClearSpace3DKeys();
                }
            }

            clip.NotifyEffectsChanged();
            _requestPreviewUpdate();
        }

        [RelayCommand]
        public void SaveCommonTransformPreset()
        {
            Transformation?.SavePreset();
        }

        /// <summary>
        /// Clears the target clip's motion track and crop track, even though the local is named
        /// track, and resets every related edit time to 0. Undo and the toggle reset happen only
        /// when at least one of the two tracks existed.
        /// </summary>
        [RelayCommand]
        public void ClearAllTransformKeys()
        {
            var track = TargetClip;
            if (track == null) return;

            var before = ClipSnapshot.Capture(track);

            bool cleared = false;


            if (track.MotionTrack != null)
            {
                track.MotionTrack.Keyframes.Clear();
                track.MotionTrack.Enabled = false;
                track.NotifyMotionTrackChanged();
                // These two derived flags are raised explicitly so that bindings depending on the
                // motion track's keys re-read them.
                track.RaisePropertyChanged(nameof(TimelineClip.HasXYAnimation));
                track.RaisePropertyChanged(nameof(TimelineClip.HasZAnimation));
                cleared = true;
            }


            if (track.CropTrack != null)
            {
                track.CropTrack.Keyframes.Clear();
                track.CropTrack.Enabled = false;
                track.NotifyCropTrackChanged();
                cleared = true;
            }

            Transformation?.SeekEditTime(0);

            // The clip's stored edit time, keyed by its Id, is reset alongside the transformation
            // and crop edit times, so every view starts again at 0.
            _clipEditTimes[track.Id] = 0;
            CropEditTime = 0;
            // Passing false keeps CropEditTime at 0 rather than taking it from the playhead. The
            // crop track was just disabled, so no sample is loaded and the crop fields keep their
            // values.
            OnCropPlayheadPositionChanged(false);

            if (SelectedVideoEffect != null)
            {
                if (SelectedVideoEffect.IsTransformation || TimelineClip.IsTransformationEffect(SelectedVideoEffect))
                    SelectedVideoEffect.EditTime = 0;
               
            }

            // Undo is only recorded, and the animate toggles only reset, when a track actually
            // existed. The toggles are set under _isLoadingFromModel so the changes are not taken as crop edits.
            if (cleared)
            {
                RecordSnapshotForClip(track, before, "Clear all transform keys");
                Transformation?.Refresh();
                RefreshCropKeyframeTimes();

                _isLoadingFromModel = true;
                IsBasicAnimateChecked = false;
                Is3DAnimateChecked = false;
                IsCropAnimated = false;
                IsBasicAnimateChecked = false;
                Is3DAnimateChecked = false;
                IsAnimateChecked = false;
                _isLoadingFromModel = false;
                                
                _requestPreviewUpdate();
            }
        }

        /// <summary>
        /// Keys every animated group at the same clip-relative time. The transformation gets a key
        /// when basic or 3D animate is on, and the crop track gets one when crop animate is on. The
        /// panel is refreshed even when nothing was added.
        /// </summary>
        public void AddUnifiedTransformKeyAt(double seconds)
        {
            if (TargetClip == null) return;

            if (IsBasicAnimateChecked || Is3DAnimateChecked)
                Transformation?.AddKeyAt(seconds);

            if (IsCropAnimateChecked)
                AddCropKeyAt(seconds);

            Transformation?.Refresh();
        }

        /// <summary>
        /// The transformation panel always receives the moves, while the crop track is moved only
        /// when crop animate is on. Deleting and resetting below follow the same pattern.
        /// </summary>
        public void MoveUnifiedTransformKeys(IReadOnlyList<KeyframeMove> moves, bool isCopy = false)
        {
            Transformation?.MoveKeys(moves, isCopy);
            if (IsCropAnimateChecked)
                MoveCropKeys(moves, isCopy);
            Transformation?.Refresh();
        }

        public void DeleteUnifiedTransformKeys()
        {
            Transformation?.DeleteSelectedKeys();
            if (IsCropAnimateChecked)
                DeleteSelectedCropKeys();
            Transformation?.Refresh();
        }

        public void ResetUnifiedTransformKey(double seconds)
        {
            Transformation?.ResetKey(seconds);
            if (IsCropAnimateChecked)
                ResetCropKey(seconds);
            Transformation?.Refresh();
        }

        /// <summary>
        /// Unlike the drag handlers, this always moves the timeline playhead and does not check a
        /// sync toggle. The camera edit time is clamped to the camera track's length, while the
        /// seconds given to the panel are not clamped here.
        /// </summary>
        public void JumpToKeyframe(double seconds)
        {
            var track = TargetClip;
            if (track == null || _timelineViewModel == null) return;

            Transformation?.SeekEditTime(seconds);
            CameraEditTime = Math.Clamp(seconds, 0, CameraTrackDuration);

            var tl = track.ClampInsideClip(track.StartTime + TimeSpan.FromSeconds(seconds));
            _timelineViewModel.SetPlayhead(tl, true);
        }

        /// <summary>
        /// When transform sync is on, the timeline playhead moves as well. Otherwise only the edit
        /// times change, and the crop fields are resampled with false, so CropEditTime is not
        /// overwritten from the timeline.
        /// </summary>
        public void OnUnifiedTransformPlayheadDragged(double seconds)
        {
            var clip = TargetClip;
            if (clip == null) return;

            if (IsTransformSyncPlayhead && _timelineViewModel != null)
            {
                var tl = clip.ClampInsideClip(clip.StartTime + TimeSpan.FromSeconds(seconds));
                _timelineViewModel.SetPlayhead(tl, true);
                Transformation?.SeekEditTime(seconds);
                CropEditTime = Math.Clamp(seconds, 0, CropTrackDuration);
            }
            else
            {
                Transformation?.SeekEditTime(seconds);
                CropEditTime = Math.Clamp(seconds, 0, CropTrackDuration);
                OnCropPlayheadPositionChanged(false);
            }
        }


        /// <summary>
        /// The crop track length is the clip's duration, or 5 s when there is no clip. The 0.0001
        /// floor gives every clamp a positive upper bound, even for a zero-length clip.
        /// </summary>
        public double CropTrackDuration => Math.Max(0.0001, TargetClip?.Duration.TotalSeconds ?? 5);
        /// <summary>
        /// These expose the backing collections. RefreshCropKeyframeTimes clears and refills them
        /// in place, so the same instances stay bound.
        /// </summary>
        public ObservableCollection<double> CropKeyframeTimes => _cropKeyframeTimes;
        public ObservableCollection<KeyEasingInfo> CropKeyEasings => _cropKeyEasings;
        public ObservableCollection<double> CropSelectedTimes => _cropSelectedKeyTimes;

        /// <summary>
        /// A null argument lets each effect decide through ShouldSyncEffectPlayhead, while true or
        /// false applies to every effect. Sliders are then set from keys at each effect's EditTime,
        /// even when that time was not updated from the playhead.
        /// </summary>
        public void OnEffectPlayheadPositionChanged(bool? updateEditTimeFromTimeline = null)
        {
            var clip = TargetClip;
            if (clip == null || _timelineViewModel == null) return;

            // A playhead before the clip start gives a negative value, which clamps to 0. A
            // playhead at 4 s on a clip starting at 6 s gives 0.
            double clipRelSeconds = Math.Clamp(
                (_timelineViewModel.PlayheadPosition - clip.StartTime).TotalSeconds,
                0, Math.Max(0.0001, clip.Duration.TotalSeconds));

            if (clip.Effects != null)
                foreach (var eff in clip.Effects)
                {
                    if (eff == null) continue;
                    // Each effect's track length is set again from the clip duration, so later
                    // clamps follow trims to the clip.
                    eff.TrackDuration = Math.Max(0.0001, clip.Duration.TotalSeconds);

                    bool syncEffect = updateEditTimeFromTimeline ??
                                      ShouldSyncEffectPlayhead(eff);

                    if (syncEffect)
                        eff.EditTime = Math.Clamp(clipRelSeconds, 0, eff.TrackDuration);

                    var track = eff.KeyframeTrack;
                    if (track != null && track.HasKeyframes && track.Enabled && eff.Parameters != null)
                        SyncEffectSlidersFromKeyframes(eff, eff.EditTime);
                }
        }



        /// <summary>
        /// Copies the seven crop fields onto the clip. When crop animate is on, it also writes a
        /// linear key at the crop time: the clip-relative playhead when crop sync is on, otherwise
        /// CropEditTime, clamped to the crop track.
        /// </summary>
        private void OnCropParamChanged()
        {
            // _isLoadingFromModel is set while fields are filled from the track, so this returns then and only
            // real user edits reach the clip.
            if (_isLoadingFromModel || TargetClip == null) return;
            TargetClip.CropLeft = CropLeft;
            TargetClip.CropTop = CropTop;
            TargetClip.CropRight = CropRight;
            TargetClip.CropBottom = CropBottom;
            TargetClip.CropCornerRadius = CropCornerRadius;
            TargetClip.CropRotation = CropRotation;
            TargetClip.CropFeather = CropFeather;

            if (IsCropAnimateChecked)
            {

                var cropTrack = _timelineViewModel.EnsureCropTrack(TargetClip);
                cropTrack.Enabled = true;
                double curTime = IsCropSyncPlayhead && _timelineViewModel != null
                    ? Math.Clamp((_timelineViewModel.PlayheadPosition - TargetClip.StartTime).TotalSeconds, 0, CropTrackDuration)
                    : Math.Clamp(CropEditTime, 0, CropTrackDuration);

                // The chosen key time is stored back so the crop playhead shows where the key was
                // written.
                CropEditTime = curTime;
                cropTrack.AddOrUpdate(curTime, CropLeft, CropTop, CropRight, CropBottom, CropCornerRadius, CropRotation, CropFeather, EasingLibrary.Linear);
                TargetClip.NotifyCropTrackChanged();

                RefreshCropKeyframeTimes();
            }

            TargetClip.NotifyCropTrackChanged();
            TargetClip.NotifyTransformChanged();
            _requestPreviewUpdate();
        }


        /// <summary>
        /// With no clip, the crop edit time drops to 0. Otherwise a null argument defers to the
        /// crop sync toggle. Without a timeline view model the playhead counts as zero, which
        /// clamps to 0.
        /// </summary>
        public void OnCropPlayheadPositionChanged(bool? updateEditTimeFromTimeline = null)
        {
            var track = TargetClip;

            if (track == null)
            {
                CropEditTime = 0;
                return;
            }


            bool syncCrop = updateEditTimeFromTimeline ?? IsCropSyncPlayhead;
            if (syncCrop)
            {
                var playhead = _timelineViewModel?.PlayheadPosition ?? TimeSpan.Zero;
                CropEditTime = Math.Clamp((playhead - track.StartTime).TotalSeconds, 0, CropTrackDuration);
            }

            var cropTrack = track.CropTrack;
            if (cropTrack != null && cropTrack.HasKeyframes && cropTrack.Enabled)
            {
                var sample = cropTrack.Sample(CropEditTime);
                _isLoadingFromModel = true;
                try
                {
                    // Sampled values are rounded to two decimals, so 12.3456 shows as 12.35.
                    // OnEffectPlayheadDragged assigns the same fields unrounded.
                    CropLeft = Math.Round(sample.Left, 2);
                    CropTop = Math.Round(sample.Top, 2);
                    CropRight = Math.Round(sample.Right, 2);
                    CropBottom = Math.Round(sample.Bottom, 2);
                    CropCornerRadius = Math.Round(sample.CornerRadius, 2);
                    CropRotation = Math.Round(sample.Rotation, 2);
                    CropFeather = Math.Round(sample.Feather, 2);
                }
                finally { _isLoadingFromModel = false; }
            }
        }

        /// <summary>
        /// Writes the current crop fields as a linear key at the transformation panel's edit time,
        /// or at CropEditTime when there is no panel. The key time list is rebuilt only when the
        /// key count changed, meaning a key was added rather than one replaced in place.
        /// </summary>
        private void RecordCropKeyframeFromEdit()
        {
            var track = TargetClip;
            if (track == null) return;

            var cropTrack = _timelineViewModel.EnsureCropTrack(track);
            cropTrack.Enabled = true;
            double curTime = Math.Clamp(Transformation != null ? Transformation.EditTime : CropEditTime, 0, CropTrackDuration);
            int before = cropTrack.Keyframes.Count;
            cropTrack.AddOrUpdate(curTime,
            
            CropLeft, CropTop, CropRight, CropBottom, CropCornerRadius, CropRotation, CropFeather, EasingLibrary.Linear);
            track.NotifyCropTrackChanged();
            if (cropTrack.Keyframes.Count != before)
                RefreshCropKeyframeTimes();
            Transformation?.Refresh();
        }


        /// <summary>
        /// Rebuilds the displayed key times and their easings from the crop track, sorted by time.
        /// Both lists are filled in the same order, and a key without an easing is listed as
        /// Linear.
        /// </summary>
        public void RefreshCropKeyframeTimes()
        {
            _cropKeyframeTimes.Clear();
            _cropKeyEasings.Clear();
            var cropTrack = TargetClip?.CropTrack;
            if (cropTrack != null && cropTrack.HasKeyframes)
            {
                foreach (var k in cropTrack.Keyframes.OrderBy(k => k.Time))
                {
                    _cropKeyframeTimes.Add(k.Time);
                    _cropKeyEasings.Add(new KeyEasingInfo(k.Time, k.Easing ?? EasingLibrary.Linear));
                }
            }
        }
        public void RefreshCropKeyframeItems()
        {
            // Raising a change for TargetClip makes bindings on it re-read before the list is
            // rebuilt and the fields are resampled under the crop sync toggle.
            OnPropertyChanged(nameof(TargetClip));

            RefreshCropKeyframeTimes();
            OnCropPlayheadPositionChanged();
        }

        /// <summary>
        /// Replaces the crop selection with the given times, in the order given.
        /// </summary>
        public void SetCropSelectedTimes(IReadOnlyList<double> times)
{
    _cropSelectedKeyTimes.Clear();
    foreach (var t in times)
        _cropSelectedKeyTimes.Add(t);
}

        /// <summary>
        /// Turns crop animation on, then writes a linear key from the current crop fields at the
        /// given time, clamped to the crop track. For example, 6 s on a 5 s clip gives 5 s. The
        /// change is recorded as one undo step.
        /// </summary>
        public void AddCropKeyAt(double seconds)
        {
            var track = TargetClip;
            if (track == null) return;

            var cropTrack = _timelineViewModel.EnsureCropTrack(track);
            cropTrack.Enabled = true;
            IsCropAnimated = true;

            var before = ClipSnapshot.Capture(track);
            double time = Math.Clamp(seconds, 0, CropTrackDuration);

            cropTrack.AddOrUpdate(time, CropLeft, CropTop, CropRight, CropBottom, CropCornerRadius, CropRotation, CropFeather, EasingLibrary.Linear);
            track.NotifyCropTrackChanged();
            RecordSnapshotForClip(track, before, "Add Crop Key");

            RefreshCropKeyframeTimes();
            _requestPreviewUpdate();
        }

        /// <summary>
        /// Moves or copies crop keys in two passes. First it clones each source key found within
        /// 0.02 s of From, with its new time. Then it removes the originals, unless copying, and
        /// inserts the clones. Collecting first keeps the removals from affecting the lookups for
        /// later moves.
        /// </summary>
        public void MoveCropKeys(IReadOnlyList<KeyframeMove> moves, bool isCopy = false)
        {
            var track = TargetClip;
            if (track?.CropTrack == null || moves.Count == 0) return;

            var before = ClipSnapshot.Capture(track);
            var cropTrack = track.CropTrack;

            var newKeys = new List<CropKeyframe>();
            var toRemove = new List<CropKeyframe>();

            foreach (var m in moves)
            {
                var kf = cropTrack.KeyframeNear(m.From, 0.02);
                if (kf == null) continue;

                double newTime = Math.Clamp(m.To, 0, CropTrackDuration);
                // A target within 0.0005 s of the key's own time is skipped. If every move is
                // skipped, nothing is recorded and the preview is not refreshed.
                if (Math.Abs(kf.Time - newTime) < 0.0005) continue;

                var newKey = kf.Clone();
                newKey.Time = newTime;
                newKeys.Add(newKey);

                if (!isCopy)
                    toRemove.Add(kf);
            }

            if (newKeys.Count > 0)
            {
                foreach (var kf in toRemove)
                    cropTrack.Keyframes.Remove(kf);

                foreach (var newKey in newKeys)
                {
                    // A clone overwrites any key already within 0.02 s of its new time. Moving 1.0
                    // to 2.0 when a key sits at 2.01 replaces the 2.01 key.
                    var dup = cropTrack.KeyframeNear(newKey.Time, 0.02);
                    if (dup != null) cropTrack.Keyframes.Remove(dup);
                    cropTrack.Keyframes.Add(newKey);
                }

                // Added keys are appended at the end, so the list is sorted by time again and
                // refilled in place.
                var sorted = cropTrack.Keyframes.OrderBy(k => k.Time).ToList();
                cropTrack.Keyframes.Clear();
                foreach (var k in sorted) cropTrack.Keyframes.Add(k);

                track.NotifyCropTrackChanged();
                RecordSnapshotForClip(track, before, isCopy ? "Copy Crop Keys" : "Move Crop Keys");
                RefreshCropKeyframeTimes();

                _requestPreviewUpdate();
            }
        }

        /// <summary>
        /// Each selected time removes at most one key, the one found within 0.02 s. When the track
        /// ends up empty, it is disabled and the crop, basic, 3D and general animate toggles are
        /// all turned off.
        /// </summary>
        public void DeleteSelectedCropKeys()
        {
            var track = TargetClip;
            if (track?.CropTrack == null || _cropSelectedKeyTimes.Count == 0) return;

            var before = ClipSnapshot.Capture(track);

            foreach (var time in _cropSelectedKeyTimes)
            {
                var kf = track.CropTrack.KeyframeNear(time, 0.02);
                if (kf != null)
                    track.CropTrack.Keyframes.Remove(kf);
            }

            if (track.CropTrack.Keyframes.Count == 0)
            {
                track.CropTrack.Enabled = false;
                IsCropAnimated = false;
                IsBasicAnimateChecked = false;
                Is3DAnimateChecked = false;
                IsAnimateChecked = false;
            }
            track.NotifyCropTrackChanged();
            RecordSnapshotForClip(track, before, "Delete Crop Keys");

            // This is the same collection as _cropSelectedKeyTimes, so the selection is empty once
            // the keys are gone.
            CropSelectedTimes.Clear();
            RefreshCropKeyframeTimes();

            _requestPreviewUpdate();
        }

        /// <summary>
        /// Copies every crop key within 0.02 s of any selected time, in track order, to the
        /// clipboard service. It returns false when nothing matches, and CutSelectedCropKeys relies
        /// on that to skip the delete.
        /// </summary>
        public bool CopySelectedCropKeys()
        {
            var track = TargetClip;
            if (track?.CropTrack == null || _cropSelectedKeyTimes.Count == 0) return false;

            var keysToCopy = track.CropTrack.Keyframes
                .Where(k => _cropSelectedKeyTimes.Any(t => Math.Abs(k.Time - t) < 0.02))
                .ToList();

            if (keysToCopy.Count == 0) return false;

            KeyframeClipboardService.CopyCrop(keysToCopy);
            return true;
        }

        public void CutSelectedCropKeys()
        {
            if (CopySelectedCropKeys())
                DeleteSelectedCropKeys();
        }

        public bool CanPasteCropKeys()
        {
            return KeyframeClipboardService.CanPaste(KeyframeType.Crop, null);
        }

        /// <summary>
        /// Pastes copied keys so they keep their spacing from the first copied key, each clamped to
        /// the crop track. Keys copied at 1.0, 1.5 and 3.0 and pasted at 4.0 land at 4.0, 4.5 and
        /// 6.0, and 6.0 becomes 5.0 on a 5 s clip.
        /// </summary>
        public void PasteCropKeysAt(double targetTime)
        {
            var track = TargetClip;
            if (track == null || KeyframeClipboardService.CopiedCropKeys == null || KeyframeClipboardService.CopiedCropKeys.Count == 0) return;

            var before = ClipSnapshot.Capture(track);
            var cropTrack = _timelineViewModel.EnsureCropTrack(track);
            cropTrack.Enabled = true;
            IsCropAnimated = true;

            var copiedKeys = KeyframeClipboardService.CopiedCropKeys;
            double firstCopiedTime = copiedKeys[0].Time;
            var newTimes = new List<double>();

            foreach (var kf in copiedKeys)
            {
                double offset = kf.Time - firstCopiedTime;
                double pastedTime = Math.Clamp(targetTime + offset, 0, CropTrackDuration);
                cropTrack.AddOrUpdate(pastedTime, kf.Left, kf.Top, kf.Right, kf.Bottom, kf.CornerRadius, kf.Rotation, kf.Easing);
                newTimes.Add(pastedTime);
            }

            track.NotifyCropTrackChanged();
            RecordSnapshotForClip(track, before, "Paste Crop Keys");

            // The pasted times become the crop selection, so the new keys can be moved or deleted
            // at once.
            SetCropSelectedTimes(newTimes);
            RefreshCropKeyframeTimes();

            _requestPreviewUpdate();
        }

        /// <summary>
        /// Sets the key nearest the given time, within 0.02 s, to zero left, top, right, bottom,
        /// corner radius and rotation, with linear easing. When no key is that close, nothing
        /// happens and no undo entry is recorded.
        /// </summary>
        public void ResetCropKey(double seconds)
        {
            var track = TargetClip;
            if (track?.CropTrack == null) return;

            var kf = track.CropTrack.KeyframeNear(seconds, 0.02);
            if (kf == null) return;

            var before = ClipSnapshot.Capture(track);
            kf.Left = 0;
            kf.Top = 0;
            kf.Right = 0;
            kf.Bottom = 0;
            kf.CornerRadius = 0;
            kf.Rotation = 0;
            kf.Easing = EasingLibrary.Linear;

            track.NotifyCropTrackChanged();
            RecordSnapshotForClip(track, before, "Reset Crop Key");
            // The fields are resampled and the list rebuilt, so the inspector and the easing
            // display show the reset key.
            OnCropPlayheadPositionChanged();
            RefreshCropKeyframeTimes();
            _requestPreviewUpdate();
        }
    }
}
