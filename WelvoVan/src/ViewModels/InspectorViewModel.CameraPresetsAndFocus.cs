/*
 * Keeps the inspector's selected tab valid for the chosen clip and drives the 3D camera controls:
 * reset commands, the 3D toggle, camera presets, anchor options and the focus target.
 * ApplyCameraPreset works only on an adjustment clip. It lays the overlapping visual clips out in
 * depth, parents them to that clip and rewrites its camera track with three keys. The focus-target
 * list is built from child, parented, grouped or lower-track clips. Picking a target or turning
 * focus-on-target on recomputes the focus distance from the camera's position and the target
 * layer's 3D position, both on the live camera and on every camera keyframe.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows;
using WelvoVan.Models;
using WelvoVan.Media;
using WelvoVan.Services;
using WelvoVan.Controls;

namespace WelvoVan.ViewModels
{
    public partial class InspectorViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Picks a tab for a single selected clip by a fixed priority. The 3D tab wins whenever it
        /// is visible. Audio-only clips come next, then text, shape and adjustment clips. For text,
        /// shape and adjustment clips, Effects and Color are also acceptable, so a user already on
        /// those tabs stays put. Otherwise the current tab is kept unless it is hidden.
        /// </summary>
        private void EnsureValidSelectedTab(TimelineClip single)
        {
            if (IsSpace3DTabVisible) {
                SelectedTab = InspectorTab.Space3D;
                return;
            }
            
            // AUDIO ONLY: Auto-switch to Audio if it is an audio clip
            if (single.IsAudioClip || (single.HasAudioPresence && !single.HasVisualPresence)) {
                SelectedTab = InspectorTab.Audio;
                return;
            }
            
            if (single.IsTextGraphic)
            {
                if (SelectedTab != InspectorTab.Text && SelectedTab != InspectorTab.Effects && SelectedTab != InspectorTab.Color)
                {
                    SelectedTab = InspectorTab.Text;
                }
                return;
            }
            
            if (single.IsShapeGraphic)
            {
                if (SelectedTab != InspectorTab.Shape && SelectedTab != InspectorTab.Effects && SelectedTab != InspectorTab.Color)
                {
                    SelectedTab = InspectorTab.Shape;
                }
                return;
            }
            
            if (single.IsAdjustmentClip)
            {
                if (SelectedTab != InspectorTab.Effects && SelectedTab != InspectorTab.Color)
                {
                    SelectedTab = InspectorTab.Effects;
                }
                return;
            }
            
            // If tab is currently selected but not visible, switch to first visible tab
            if (!IsTabVisible(SelectedTab))
            {
                SelectedTab = GetFirstVisibleTab();
            }
        }

        /// <summary>
        /// Transform and MotionEffects always report hidden and Presets always reports visible.
        /// Every other tab follows its own visibility flag, and unknown values count as hidden.
        /// </summary>
        public bool IsTabVisible(InspectorTab tab)
        {
            return tab switch
            {
                InspectorTab.Transform => false,
                InspectorTab.Effects => IsEffectsTabVisible,
                InspectorTab.MotionEffects => false,
                InspectorTab.Audio => IsAudioTabVisible,
                InspectorTab.Color => IsColorTabVisible,
                InspectorTab.Text => IsTextTabVisible,
                InspectorTab.Shape => IsShapeTabVisible,
                InspectorTab.Presets => true,
                InspectorTab.Space3D => IsSpace3DTabVisible,
                _ => false
            };
        }

        public void RequestTransformRefresh()
        {
            // Does nothing when no preview callback was supplied.
            _requestPreviewUpdate?.Invoke();
        }


        private void EnsureClipSpace3DEnabled()
        {
        }

        public void EnsurePlayheadAtClip(TimelineClip clip)
        {
            // Both the clip and the timeline are required; with either missing the playhead is
            // left alone.
            if (clip == null || _timelineViewModel == null) return;

            // Ensure the playhead is located within the clip start boundary to avoid out of bounds evaluations
            if (_timelineViewModel.PlayheadPosition < clip.StartTime || _timelineViewModel.PlayheadPosition >= clip.EndTime)
            {
                // Lands a short way into the clip: the smaller of 100 ms and half the duration. A
                // 2 s clip puts the playhead 100 ms in, a 60 ms clip puts it 30 ms in, and a
                // zero-length clip puts it on StartTime.
                _timelineViewModel.PlayheadPosition = clip.StartTime + TimeSpan.FromMilliseconds(Math.Min(100, clip.Duration.TotalMilliseconds / 2));
            }
        }

        [RelayCommand]
        public void ResetCameraPosition()
        {
            CameraPosX = 0;
            // Resets Y to 800, not 0. The camera presets below also start and end at Y 800 by
            // default.
            CameraPosY = 800; // Standard perspective distance
            CameraPosZ = 0;
        }

        [RelayCommand]
        public void ResetCameraRotation()
        {
            CameraPitch = 0;
            CameraYaw = 0;
            CameraRoll = 0;
            CameraAnchorPoint = 0;
            // Setting the option also runs its setter, which writes the option's value into
            // CameraAnchorPoint if it differs from 0 by more than 0.01. The final anchor value is
            // therefore that of the first option, not necessarily 0.
            if (CameraAnchorOptions.Count > 0)
            {
                SelectedCameraAnchorOption = CameraAnchorOptions[0];
            }
        }

        [RelayCommand]
        public void ResetSceneRotation()
        {
            ScenePitch = 0;
            SceneYaw = 0;
            SceneRoll = 0;
        }

        [RelayCommand]
        public void ResetMasterCamera()
        {
            // The position, rotation and scene resets and the lens defaults all run between one
            // RecordSnapshotBeforeEdit and one CommitSnapshotAfterEdit. The nested commands take
            // no snapshots of their own.
            RecordSnapshotBeforeEdit();
            ResetCameraPosition();
            ResetCameraRotation();
            ResetSceneRotation();
            CameraFocalLength = 50;
            CameraFov = 68;
            CameraDofEnabled = false;
            // The focus distance goes back to the keyframe type's default, while blur returns to a
            // fixed 15.
            CameraFocusDistance = CameraKeyframe.DefaultFocusDistance;
            CameraBlurAmount = 15;
            CameraApertureChangeBlur = true;
            CameraApertureChangeLight = true;
            CommitSnapshotAfterEdit(Strings.Bugger_ResetCamera, false);
            _requestPreviewUpdate.Invoke();
        }

        [RelayCommand]
        public void ResetMaster3DLayer()
        {
            // Wraps the plain transform reset in snapshot calls and refreshes the preview.
            // Reset3DLayerTransform alone does neither.
            RecordSnapshotBeforeEdit();
            Reset3DLayerTransform();
            CommitSnapshotAfterEdit(Strings.Bugger_Reset3DTransform, false);
            _requestPreviewUpdate.Invoke();
        }

        [RelayCommand]
        public void Reset3DLayerTransform()
        {
            Space3DPosX = 0;
            Space3DPosY = 0;
            Space3DPosZ = 0;
            Space3DDepth = 0;
            // Scale resets to 1.0, which is identity, while every other field resets to 0.
            Space3DScale = 1.0;
            Space3DRotationX = 0;
            Space3DRotationY = 0;
            Space3DRotationZ = 0;
        }

        [RelayCommand]
        public void Toggle3DSpace()
        {
            // With no target clip the command is a no-op and the flag is not flipped.
            if (TargetClip == null) return;
            
            try 
            {
                IsSpace3D = !IsSpace3D;
                
                // Tab visibility follows the new flag. Turning 3D on jumps to its tab; turning it
                // off moves away only if the 3D tab was the selected one.
                IsSpace3DTabVisible = IsSpace3D;
                if (IsSpace3D)
                {
                    SelectedTab = InspectorTab.Space3D;
                }
                else if (SelectedTab == InspectorTab.Space3D)
                {
                    SelectedTab = GetFirstVisibleTab();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged with their message and swallowed, so the flag can be left
                // flipped if a later step threw.
                AppLogger.LogError(Strings.Bugger_Toggle3DError + ex.Message, Strings.Bugger_Toggle3DFailed, ex);
            }
        }

        // Keyframe Track Properties (Camera Animation) 

        public double CameraTrackDuration
        {
            get
            {
                // Falls back to 5 seconds with no target clip. It is floored at 0.0001 so a
                // zero-length clip still gives a positive track length.
                double dur = Math.Max(0.0001, TargetClip?.Duration.TotalSeconds ?? 5.0);
                return dur;
            }
        }

        public ObservableCollection<double> CameraKeyframeTimes => _cameraKeyframeTimes;

        public ObservableCollection<KeyEasingInfo> CameraKeyEasings => _cameraKeyEasings;

        public ObservableCollection<double> CameraSelectedTimes => _cameraSelectedKeyTimes;

        public bool IsCameraKeyframeTrackVisible => IsCameraSpaceMode;

        // Preset Management
        public ObservableCollection<string> CameraPresetNames => _cameraPresets;

        public string? SelectedCameraPreset
        {
            get => _selectedCameraPreset;
            set
            {
                // Applies a preset only when the selection actually changed and is neither empty
                // nor the blank option. Choosing the same preset again does nothing.
                if (SetProperty(ref _selectedCameraPreset, value) && !string.IsNullOrEmpty(value) && value != Strings.Bugger_BlankOption)
                {
                    ApplyCameraPreset(value);
                }
            }
        }

        public void ApplyCameraPreset(string presetName)
        {
            // Presets apply only to an adjustment clip that has a timeline; any other selection
            // returns before a snapshot is taken.
            if (TargetClip == null || !TargetClip.IsAdjustmentClip || _timelineViewModel == null) return;

            RecordSnapshotBeforeEdit();

            // Sets the flag on the clip model directly rather than through the inspector's
            // IsSpace3D property.
            TargetClip.IsSpace3D = true;

            // 1. Get all available clips on the timeline (excluding audio clips)
            var allClips = _timelineViewModel.Tracks.SelectMany(t => t.Clips).ToList();
            // The candidates are all non-audio clips that overlap the adjustment clip in time,
            // ordered from the lowest track index upward.
            var targets = allClips
                .Where(c => !c.IsAudioClip && c.StartTime < TargetClip.EndTime && c.EndTime > TargetClip.StartTime)
                .OrderBy(c => c.TrackIndex)
                .ToList();

            // If nothing overlaps, every non-audio clip on the timeline is used instead,
            // regardless of time.
            if (targets.Count == 0)
            {
                // If nothing primitive exists, grab standard media/non-audio clips
                targets = allClips.Where(c => !c.IsAudioClip)
                                  .OrderBy(c => c.TrackIndex)
                                  .ToList();
            }

            int count = targets.Count;
            if (count > 0)
            {
                double startZ = -600.0;
                double endZ = 200.0;

                for (int i = 0; i < count; i++)
                {
                    var clip = targets[i];
                    clip.IsSpace3D = true;
                    
                    // Parent to this adjustment camera so 3D Parenting mathematical coordinates align with camera frustum
                    clip.Space3DParentId = TargetClip.Id;
                    
                    // Child IDs are added only when the list exists, and never twice, so applying
                    // a preset repeatedly does not duplicate entries.
                    if (TargetClip.ChildLayerIds != null && !TargetClip.ChildLayerIds.Contains(clip.Id))
                    {
                        TargetClip.ChildLayerIds.Add(clip.Id);
                    }

                    // Spreads depths evenly from -600 for the first clip to 200 for the last. With
                    // three clips, i = 0, 1 and 2 give -600, -200 and 200. A single clip gets
                    // depth 0.
                    double depth = count == 1 ? 0.0 : startZ + (double)i / (count - 1) * (endZ - startZ);
                    
                    // Configure scale product to perfectly compensate perspective shrinking relative to respective nested layer depth
                    double scale = Math.Max(MinScaleValue, (800.0 - depth) / 800.0);

                    // Depth is rounded to one decimal and scale to three before being stored, and
                    // the clip raises its transform change afterwards.
                    clip.Space3DDepth = Math.Round(depth, 1);
                    clip.Space3DScale = Math.Round(scale, 3);
                    clip.NotifyTransformChanged();
                }

                TargetClip.NotifyChildLayersChanged();
            }

            // 2. Clear previous camera tracks and assign perfectly mapped Master Camera parameters at start/end
            var track = _timelineViewModel.EnsureCameraTrack(TargetClip);
            track.Enabled = true;
            track.Keyframes.Clear();

            // The duration is floored at 1 second. A 0.4 s clip still gets keys at 0, 0.5 and 1.0.
            double durationSec = Math.Max(1.0, TargetClip.Duration.TotalSeconds);
            double t0 = 0.0;
            double tMid = Math.Round(durationSec / 2.0, 3);
            double tEnd = Math.Round(durationSec, 3);

            // Default motion is Y 800 to 500 to 800 with the anchor held at 60. These values are
            // overridden by preset-name matching below.
            double camYStart = 800.0;
            double camYMid = 500.0;
            double camYEnd = 800.0;

            double anchorStart = 60.0;
            double anchorMid = 60.0;
            double anchorEnd = 60.0;

            // Presets are matched by substring, and the pull-back text is tested first. Pull-back
            // moves Y 800 to 650 to 500. Track-in moves Y 800 to 450 to 800 and lifts the anchor
            // to 85 at the midpoint. Any other name keeps the defaults.
            if (presetName.Contains(Strings.Bugger_PresetPullBack))
            {
                camYMid = 650.0;
                camYEnd = 500.0;
            }
            else if (presetName.Contains(Strings.Bugger_PresetTrackIn))
            {
                camYMid = 450.0;
                anchorMid = 85.0;
            }

            // A blur of zero or less falls back to the keyframe default aperture, and a
            // non-positive focal length falls back to 50.
            var currentBlur = CameraBlurAmount > 0 ? CameraBlurAmount : CameraKeyframe.DefaultAperture;
            var currentLen = CameraFocalLength > 0 ? CameraFocalLength : 50;

            // The three calls differ only in time, camera Y and anchor value. Depth of field,
            // focus distance, blur, focal length and both aperture flags are passed the same
            // current values in each, with linear easing.
            track.AddOrUpdate(
                t0, 0.0, camYStart,
                0.0, 0.0, 0.0,
                0.0, anchorStart, 0.0,
                false, CameraDofEnabled, CameraFocusDistance, currentBlur, currentLen,
                CameraApertureChangeBlur, CameraApertureChangeLight, 
                0.0, 0.0, 0.0,
                "Linear"
            );
            track.AddOrUpdate(
                tMid, 0.0, camYMid,
                0.0, 0.0, 0.0,
                0.0, anchorMid, 0.0,
                false, CameraDofEnabled, CameraFocusDistance, currentBlur, currentLen,
                CameraApertureChangeBlur, CameraApertureChangeLight, 
                0.0, 0.0, 0.0,
                "Linear"
            );
            track.AddOrUpdate(
                tEnd, 0.0, camYEnd,
                0.0, 0.0, 0.0,
                0.0, anchorEnd, 0.0,
                false, CameraDofEnabled, CameraFocusDistance, currentBlur, currentLen,
                CameraApertureChangeBlur, CameraApertureChangeLight, 
                0.0, 0.0, 0.0,
                "Linear"
            );

            // Notifies the clip and the dependent inspector properties, and rebuilds the keyframe
            // item lists so the track view shows the new keys.
            TargetClip.NotifyCameraTrackChanged();

            OnPropertyChanged(nameof(HasCameraTrack));
            OnPropertyChanged(nameof(CameraHasAudioSource));
            RefreshCameraKeyframeItems();

            _requestPreviewUpdate.Invoke();
            // The snapshot label appends the preset name to the resource string.
            CommitSnapshotAfterEdit(Strings.Bugger_ApplyPreset + presetName, false);
        }

        // ══════════════
        // Anchor Point options
        // ══════════════

        public ObservableCollection<CameraAnchorOption> CameraAnchorOptions => _cameraAnchorOptions;

        public CameraAnchorOption? SelectedCameraAnchorOption
        {
            get
            {
                // The getter lazily falls back to the first option, writing the field without
                // raising a change notification.
                if (_selectedCameraAnchor == null)
                    _selectedCameraAnchor = CameraAnchorOptions.FirstOrDefault();
                return _selectedCameraAnchor;
            }
            set
            {
                if (SetProperty(ref _selectedCameraAnchor, value) && value != null)
                {
                    // The 0.01 tolerance avoids rewriting CameraAnchorPoint when it already
                    // matches the chosen option's value.
                    if (Math.Abs(CameraAnchorPoint - value.Value) > 0.01)
                    {
                        CameraAnchorPoint = value.Value;
                    }
                }
            }
        }

        private void SyncSelectedCameraAnchorOption(double val)
        {
            // Maps a raw anchor value to the nearest preset option. It writes the backing field
            // directly so the setter's write-back to CameraAnchorPoint is skipped, and a custom
            // value such as 60 is not snapped to an option's value.
            if (CameraAnchorOptions.Count == 0) return;

            CameraAnchorOption newOption;
            // Values within 100 of zero map to option 0, and values from 300 to 1300 map to option
            // 1. Anything else maps to option 2, such as 200, -500 or 1500. Fewer options fall
            // back to option 0.
            if (Math.Abs(val) <= 100.0)
            {
                newOption = CameraAnchorOptions[0];
            }
            else if (Math.Abs(val - 800.0) <= 500.0)
            {
                newOption = CameraAnchorOptions.Count > 1 ? CameraAnchorOptions[1] : CameraAnchorOptions[0];
            }
            else
            {
                newOption = CameraAnchorOptions.Count > 2 ? CameraAnchorOptions[2] : CameraAnchorOptions[0];
            }

            if (_selectedCameraAnchor != newOption)
            {
                _selectedCameraAnchor = newOption;
                OnPropertyChanged(nameof(SelectedCameraAnchorOption));
            }
        }

        // ══════════════
        // Focus Target options
        // ══════════════

        public ObservableCollection<FocusTargetItem> FocusTargetOptions => _focusTargets;

        public FocusTargetItem? SelectedFocusTarget
        {
            get => _selectedFocusTarget;
            set
            {
                // Runs only when the selection changes. An option with Guid.Empty is the free-form
                // entry and turns target focus off.
                if (SetProperty(ref _selectedFocusTarget, value))
                {
                    if (TargetClip != null)
                    {
                        BeginEdit("Change Focus Target");
                        bool apply = value != null && value.Id != Guid.Empty;
                        // Setting IsFocusOnTargetObject here runs that property's setter as well.
                        // When it becomes true, that setter refreshes the option list and
                        // recomputes distances itself.
                        IsFocusOnTargetObject = apply;
                        TargetClip.CameraFocusTargetId = apply ? value!.Id : null;
                        TargetClip.IsFocusOnTargetObject = apply;
                    }
                    UpdateFocusOnTarget();

                    if (IsFocusOnTargetObject)
                    {
                        var track = TargetClip?.CameraTrack;
                        if (track != null && value != null && _timelineViewModel != null)
                        {
                            var target = _timelineViewModel.Tracks
                                .SelectMany(t => t.Clips)
                                .FirstOrDefault(c => c.Id == value.Id);

                            if (target != null)
                            {
                                // Each camera key gets the straight-line distance to the target
                                // layer, floored at 10 and rounded to a whole number. A key at (0,
                                // 800, 0) and a layer at position (0, 0) with depth -600 give
                                // sqrt(640000 + 360000) = 1000.
                                foreach (var kf in track.Keyframes)
                                {
                                    double dx = kf.PosX - target.Space3DPosX;
                                    double dy = kf.PosY - target.Space3DPosY;
                                    double dz = kf.PosZ - target.Space3DDepth;
                                    double dist3D = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                                    kf.FocusDistance = Math.Round(Math.Max(10, dist3D), 0);
                                }
                                TargetClip!.NotifyCameraTrackChanged();
                            }
                        }
                    }

                    // Runs whenever the selection changed, even when no target applies, and then
                    // refreshes the preview.
                    RecordCameraKeyframeIfActive();
                    _requestPreviewUpdate.Invoke();
                }
            }
        }

        public bool IsFocusOnTargetObject
        {
            get => _isFocusOnTargetObject;
            set
            {
                // Only a real change proceeds. Enabling rebuilds the target list before computing
                // the distance, so the selected target reflects the current timeline.
                if (SetProperty(ref _isFocusOnTargetObject, value))
                {
                    if (TargetClip != null)
                    {
                        BeginEdit(value ? "Enable Focus on Target" : "Disable Focus on Target");
                        TargetClip.IsFocusOnTargetObject = value;
                    }
                    if (value)
                    {
                        RefreshFocusTargetOptions();
                        UpdateFocusOnTarget();
                    }

                    var track = TargetClip?.CameraTrack;
                    if (track != null)
                    {
                        // Keyframe distances are rewritten only on enable with a selected target.
                        // On disable the track is still notified but the keys keep their last
                        // focus distances.
                        if (value && SelectedFocusTarget != null && _timelineViewModel != null)
                        {
                            // Sync current distance on enable
                            var target = _timelineViewModel.Tracks
                                .SelectMany(t => t.Clips)
                                .FirstOrDefault(c => c.Id == SelectedFocusTarget.Id);

                            if (target != null)
                            {
                                foreach (var kf in track.Keyframes)
                                {
                                    double dx = kf.PosX - target.Space3DPosX;
                                    double dy = kf.PosY - target.Space3DPosY;
                                    double dz = kf.PosZ - target.Space3DDepth;
                                    double dist3D = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                                    kf.FocusDistance = Math.Round(Math.Max(10, dist3D), 0);
                                }
                            }
                        }
                        TargetClip!.NotifyCameraTrackChanged();
                    }

                    RecordCameraKeyframeIfActive();
                    _requestPreviewUpdate.Invoke();
                }
            }
        }

        public void RefreshFocusTargetOptions()
        {
            var current = TargetClip;
            // Without a target clip or timeline the list is emptied and the selection cleared. The
            // cleared selection goes through the SelectedFocusTarget setter.
            if (current == null || _timelineViewModel == null)
            {
                FocusTargetOptions.Clear();
                SelectedFocusTarget = null;
                return;
            }

            var allClips = _timelineViewModel.Tracks.SelectMany(t => t.Clips).ToList();

            var candidates = new List<TimelineClip>();

            // When the clip has child IDs, entries may name either tracks or clips. A clip
            // qualifies if its track is listed, it is listed itself, it is 3D-parented to this
            // clip, or it shares this clip's group. Muted tracks are skipped.
            if (current.ChildLayerIds != null && current.ChildLayerIds.Count > 0)
            {
                // Explicit children tracking
                foreach (var track in _timelineViewModel.Tracks)
                {
                    if (track.IsMuted) continue;
                    bool isTrackChild = current.ChildLayerIds.Contains(track.Id);
                    foreach (var clip in track.Clips)
                    {
                        if (clip.IsAdjustmentClip || clip.IsAudioClip) continue;

                        if (isTrackChild || current.ChildLayerIds.Contains(clip.Id) ||
                            (clip.Space3DParentId.HasValue && clip.Space3DParentId.Value == current.Id) ||
                            (current.GroupId.HasValue && clip.GroupId.HasValue && clip.GroupId.Value == current.GroupId.Value))
                        {
                            if (!candidates.Contains(clip))
                                candidates.Add(clip);
                        }
                    }
                }
            }
            else
            {
                // Default spatial selection: clips on tracks directly below
                for (int i = current.TrackIndex + 1; i < _timelineViewModel.Tracks.Count; i++)
                {
                    var track = _timelineViewModel.Tracks[i];
                    if (track.IsMuted) continue;
                    foreach (var clip in track.Clips)
                    {
                        if (clip.IsAdjustmentClip || clip.IsAudioClip) continue;
                        if (clip.EndTime > current.StartTime && clip.StartTime < current.EndTime)
                        {
                            if (!candidates.Contains(clip))
                                candidates.Add(clip);
                        }
                    }
                }

                // Fallback if nothing spatially synced below: add all non-adjustment non-audio clips below regardless of time overlap
                if (candidates.Count == 0)
                {
                    for (int i = current.TrackIndex + 1; i < _timelineViewModel.Tracks.Count; i++)
                    {
                        var track = _timelineViewModel.Tracks[i];
                        if (track.IsMuted) continue;
                        foreach (var clip in track.Clips)
                        {
                            if (clip.IsAdjustmentClip || clip.IsAudioClip) continue;
                            if (!candidates.Contains(clip))
                                candidates.Add(clip);
                        }
                    }
                }

                // Also add any clips matching child hierarchy relationships
                foreach (var clip in allClips)
                {
                    if (clip.IsAdjustmentClip || clip.IsAudioClip) continue;
                    if (clip.Space3DParentId.HasValue && clip.Space3DParentId.Value == current.Id) {
                        if (!candidates.Contains(clip)) candidates.Add(clip);
                    } else if (current.GroupId.HasValue && clip.GroupId.HasValue && clip.GroupId.Value == current.GroupId.Value) {
                        if (!candidates.Contains(clip)) candidates.Add(clip);
                    }
                }
            }

            // Sorting by track index and then start time gives a stable list order, which the
            // identity check below depends on.
            candidates = candidates.OrderBy(c => c.TrackIndex).ThenBy(c => c.StartTime).ToList();

            // Precompute drop-down display labels safely handling duplicate names
            var nameGroups = candidates.GroupBy(c => c.Name ?? "")
                                      .ToDictionary(g => g.Key, g => g.Count());

            var newOptions = new List<FocusTargetItem>
            {
                new FocusTargetItem { Id = Guid.Empty, DisplayName = Strings.Bugger_FreeForm3DFocus }
            };
            foreach (var candidate in candidates)
            {
                // Clips with a blank name get the layer prefix plus their 1-based track index.
                // Names shared by several candidates also get a layer suffix. Two clips named
                // "Logo" on track indexes 1 and 4 become "Logo (Layer 2)" and "Logo (Layer 5)".
                string baseName = string.IsNullOrWhiteSpace(candidate.Name) ? $"{Strings.Bugger_LayerPrefix}{candidate.TrackIndex + 1}" : candidate.Name;
                string displayLabel = (nameGroups.TryGetValue(candidate.Name ?? "", out int count) && count > 1)
                    ? $"{baseName} ({Strings.Bugger_Layer} {candidate.TrackIndex + 1})"
                    : baseName;

                newOptions.Add(new FocusTargetItem
                {
                    Id = candidate.Id,
                    DisplayName = displayLabel
                });
            }

            // The collection is rebuilt only when an ID or label differs at some position.
            // Otherwise the existing item instances stay in place, so a selected item keeps its
            // identity.
            bool isIdentical = FocusTargetOptions.Count == newOptions.Count &&
                               FocusTargetOptions.Zip(newOptions, (a, b) => a.Id == b.Id && a.DisplayName == b.DisplayName).All(x => x);

            // The current target ID is read before any rebuild, falling back to the ID stored on
            // the clip when nothing is selected yet.
            var currentTargetId = SelectedFocusTarget?.Id ?? current.CameraFocusTargetId;

            if (!isIdentical)
            {
                FocusTargetOptions.Clear();
                foreach (var opt in newOptions)
                {
                    FocusTargetOptions.Add(opt);
                }
            }

            if (FocusTargetOptions.Count > 0)
            {
                // The previous target is re-selected by ID if it is still a candidate. Otherwise
                // the selection falls to the first entry, which is the free-form option.
                var targetOption = currentTargetId.HasValue && currentTargetId.Value != Guid.Empty
                    ? FocusTargetOptions.FirstOrDefault(o => o.Id == currentTargetId.Value)
                    : null;
                SelectedFocusTarget = targetOption ?? FocusTargetOptions[0];
            }
            else
            {
                SelectedFocusTarget = null;
            }
        }

        public void UpdateFocusOnTarget()
        {
            // Does nothing unless focus-on-target is on and a real, non-free-form target is
            // selected.
            if (!IsFocusOnTargetObject || SelectedFocusTarget == null || SelectedFocusTarget.Id == Guid.Empty) return;

            var current = TargetClip;
            if (current == null || _timelineViewModel == null) return;

            var target = _timelineViewModel.Tracks
                .SelectMany(t => t.Clips)
                .FirstOrDefault(c => c.Id == SelectedFocusTarget.Id);

            // A target whose clip is no longer on the timeline leaves the focus distance
            // unchanged.
            if (target == null) return;

            double dx = CameraPosX - target.Space3DPosX;
            // The axes are paired as in the keyframe loops in the focus-target setters:
            // camera Y is measured against the layer's Space3DPosY and camera Z against its
            // Space3DDepth, so both paths give the same distance for the same layer.
            double dy = CameraPosY - target.Space3DPosY;
            double dz = CameraPosZ - target.Space3DDepth;
            double dist3D = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // The same floor of 10 and whole-number rounding as the keyframe loops. A camera
            // sitting on the layer gets focus distance 10, not 0.
            CameraFocusDistance = Math.Round(Math.Max(10, dist3D), 0);
        }

        public bool IsCameraAnimated
        {
            // Animation state is not stored separately; it is read from whether the target clip's
            // camera track exists and is enabled.
            get => TargetClip?.CameraTrack?.Enabled ?? false;
            set
            {
                // Setting the current value, or setting it with no target clip, does nothing, so
                // the enable and disable paths run only on a real change.
                if (TargetClip == null || value == IsCameraAnimated) return;
                if (value)
                {
                    EnableCameraAnimation();
                }
                else
                {
                    DisableCameraAnimation();
                }
            }
        }
    }
}
