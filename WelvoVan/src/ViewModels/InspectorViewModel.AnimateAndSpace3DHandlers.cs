/*
 * Property-change hooks for the inspector's animation toggles, opacity, text transform, and
 * Space3D sliders. Each `[ObservableProperty]` field gets a generated `On…Changed` partial, which
 * is implemented here. Most hooks return early while `_isUpdating` is set or no `TargetClip` is
 * selected, then write the new value onto the clip or its motion track and call `_refreshCanvas`.
 * The three animate toggles share one motion track per clip. They wrap their work in
 * `RecordSnapshotBeforeEdit` and `CommitSnapshotAfterEdit` so each toggle becomes one undo step.
 * Space3D value hooks call `OnSliderDragStart` and `EnsureClipSpace3DEnabled` before writing, and
 * range-limit hooks clamp the limit before copying it to the clip.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.ViewModels
{
    public partial class InspectorViewModel
    {
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Space3DPositionXLabel))]
        [NotifyPropertyChangedFor(nameof(Space3DRotationXLabel))]
        [NotifyPropertyChangedFor(nameof(FormattedSpace3DPosX))]
        [NotifyPropertyChangedFor(nameof(FormattedSpace3DRotX))]
        double rotationYRangeLimit = 180;
        /// <summary>
        /// Stores the clamped magnitude on the clip, with a floor of 10. For example, -5 stores 10
        /// and 270 stores 270. The view-model property keeps the raw value, and this hook does not
        /// check `_isUpdating`.
        /// </summary>
        partial void OnRotationYRangeLimitChanged(double value)
        {
            var safe = Math.Max(10, Math.Abs(value));
            if (TargetClip is not null) TargetClip.RotationYRangeLimit = safe;
            OnPropertyChanged(nameof(RotationYRangeLimitLabel));
            OnPropertyChanged(nameof(FormattedRotYRangeLimit));
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Space3DPositionZLabel))]
        [NotifyPropertyChangedFor(nameof(Space3DRotationZLabel))]
        [NotifyPropertyChangedFor(nameof(FormattedSpace3DPosZ))]
        [NotifyPropertyChangedFor(nameof(FormattedSpace3DRotZ))]
        double rotationZRangeLimit = 180;
        /// <summary>
        /// Same clamping as the Y limit: the clip receives `Math.Max(10, |value|)`, while this
        /// property keeps whatever was assigned.
        /// </summary>
        partial void OnRotationZRangeLimitChanged(double value)
        {
            var safe = Math.Max(10, Math.Abs(value));
            if (TargetClip is not null) TargetClip.RotationZRangeLimit = safe;
            OnPropertyChanged(nameof(RotationZRangeLimitLabel));
            OnPropertyChanged(nameof(FormattedRotZRangeLimit));
        }

        [ObservableProperty] bool isAnimateChecked;
        /// <summary>
        /// Turns the clip's motion track on or off as one undoable edit. Turning it on creates the
        /// track if needed and seeds it with a keyframe. Turning it off only disables the track, so
        /// its keyframes survive the next re-enable.
        /// </summary>
        partial void OnIsAnimateCheckedChanged(bool value)
        {
            // `_isUpdating` is set while the inspector loads values from a clip. Without this
            // guard, loading would write back to the clip and record spurious undo steps.
            if (_isUpdating || TargetClip is null) return;
            var clip = TargetClip;
            // The snapshot must be taken before any mutation so that `CommitSnapshotAfterEdit` can
            // pair the before and after states.
            RecordSnapshotBeforeEdit();
            if (value)
            {
                // Create or ensure the motion track
                var analogTrack = _timelineVm?.EnsureMotionTrack(clip);
                // `EnsureMotionTrack` yields null when `_timelineVm` is null. In that case no
                // track is touched, but the flags and refreshes below still run.
                if (analogTrack is not null)
                {
                    analogTrack.Enabled = true;
                    // Seeds the track at time 0 only when it is empty, so re-enabling an existing
                    // track keeps its keyframes.
                    if (!analogTrack.HasKeyframes)
                    {
                        // Auto-create keyframe at start of clip with current values
                        var uniformScale = Scale > 0 ? Scale : 1.0;
                        var scaleX = ScaleX > 0 ? ScaleX : uniformScale;
                        var scaleY = ScaleY > 0 ? ScaleY : uniformScale;
                        var scaleZ = ScaleZ > 0 ? ScaleZ : 1.0;
                        analogTrack.AddOrUpdate(0,
                            posX: PositionX, posY: PositionY,
                            scale: uniformScale, rotation: Rotation,
                            rotationX: RotationX, rotationY: RotationY, rotationZ: RotationZ,
                            scaleZ: scaleZ, posZ: PositionZ,
                            easing: "Linear",
                            centerPointX: CenterPointX, centerPointY: CenterPointY,
                            scaleX: scaleX, scaleY: scaleY);
                    }
                    clip.NotifyMotionTrackChanged();
                }
                // Assigning true runs `OnIsBasicAnimateCheckedChanged` if the value was false.
                // That hook records its own snapshot and re-enables the same track, which already
                // has keyframes by now.
                IsBasicAnimateChecked = true;
                OnPropertyChanged(nameof(IsBasicAnimateChecked));
                Transformation.Refresh();
                OnPropertyChanged(nameof(HasSelectedClipUnanimated));
                OnPropertyChanged(nameof(AnimateButtonLabel));
                _refreshCanvas();
            }
            else
            {
                // Disable the motion track
                if (clip.MotionTrack is not null)
                {
                    clip.MotionTrack.Enabled = false;
                    clip.NotifyMotionTrackChanged();
                }
                // Clears both pending-transition flags so that `IsBasicAnimating` and related
                // state stop reporting an in-progress transition once the track is off.
                _is3DAnimationTransitionPending = false;
                _isBasicAnimationTransitionPending = false;
                OnPropertyChanged(nameof(IsBasicAnimateChecked));
                OnPropertyChanged(nameof(IsBasicAnimating));
                Transformation.Refresh();
                OnPropertyChanged(nameof(HasSelectedClipUnanimated));
                OnPropertyChanged(nameof(AnimateButtonLabel));
                _refreshCanvas();
            }
            // `coalesce: false` keeps each toggle as its own undo entry instead of merging it with
            // neighbouring edits.
            CommitSnapshotAfterEdit(value ? "Enable Basic Animation" : "Disable Basic Animation", coalesce: false);
        }

        [ObservableProperty] bool isBasicAnimateChecked;
        /// <summary>
        /// Enables or disables basic animation on one of two targets. When the active
        /// transformation effect is secondary, it works on that effect's own keyframe track.
        /// Otherwise it works on the clip's motion track, which it shares with 3D animation.
        /// </summary>
        partial void OnIsBasicAnimateCheckedChanged(bool value)
        {
            if (_isUpdating || TargetClip is null) return;
            var clip = TargetClip;

            // Effect-level basic animation: if the active transformation effect
            // is not the first in the list, animate the effect itself instead of
            // the clip.  This allows independent animation per transformation effect.
            var effect = ActiveTransformationEffect;
            // Both conditions are required, because a secondary flag with no effect instance falls
            // through to the clip-level path.
            if (IsActiveTransformationSecondary && effect is not null)
            {
                // The effect path takes and commits its own snapshot and returns, so the
                // clip-level snapshot below is never taken twice.
                RecordSnapshotBeforeEdit();
                effect.IsAnimated = value;
                if (value)
                {
                    // Create or ensure the keyframe track on the effect
                    effect.KeyframeTrack ??= new EffectKeyframeTrack();
                    effect.KeyframeTrack.Enabled = true;
                    if (!effect.KeyframeTrack.HasKeyframes)
                    {
                        // Auto-create keyframe at t=0 with current effect values
                        var parms = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["positionX"] = PositionX,
                            ["positionY"] = PositionY,
                            ["scale"] = Scale * 100,   // ViewModel Scale(0–5) → parameter scale(0–500%)
                            ["scaleX"] = ScaleX * 100,   // ViewModel ScaleX(0–5) → parameter scaleX(0–500%)
                            ["scaleY"] = ScaleY * 100,   // ViewModel ScaleY(0–5) → parameter scaleY(0–500%)
                            ["rotation"] = Rotation,
                            ["isUniformScale"] = IsUniformScale ? 1.0 : 0.0,
                            ["centerPointX"] = CenterPointX,
                            ["centerPointY"] = CenterPointY,
                        };
                        // The empty dictionary holds no string parameters for this keyframe, and
                        // the easing is "Linear".
                        effect.KeyframeTrack.AddOrUpdate(0, parms, new Dictionary<string, string>(), "Linear");
                    }
                }
                else
                {
                    // Disabling keeps the track and its keyframes, so turning animation back on
                    // resumes them.
                    if (effect.KeyframeTrack is not null)
                        effect.KeyframeTrack.Enabled = false;
                }
                // Refresh effect keyframe times for any points added before animation was unlocked
                effect.RefreshKeyframeTimes();
                // Raises the clip's effects-changed notification so listeners of the effect list
                // pick up the new animation state.
                clip.NotifyEffectsChanged();
                _refreshCanvas();
                CommitSnapshotAfterEdit(value ? "Enable Basic Animation" : "Disable Basic Animation", coalesce: false);
                return;
            }

            // Clip-level path: the snapshot covers the motion-track edits below.
            RecordSnapshotBeforeEdit();
            // Clip-level basic animation (primary transformation effect)
            if (value)
            {
                {
                    // Create or ensure the motion track
                    var analogTrack = _timelineVm?.EnsureMotionTrack(clip);
                    // A null track (no timeline view model) skips seeding, but
                    // `_isAnimationTransitionPending` is still set below.
                    if (analogTrack is not null)
                    {
                        analogTrack.Enabled = true;
                        // Seeds one keyframe at time 0 from the current inspector values, using
                        // the same scale fallbacks as `OnIsAnimateCheckedChanged`.
                        if (!analogTrack.HasKeyframes)
                        {
                            // Auto-create keyframe at start of clip with current values
                            var uniformScale = Scale > 0 ? Scale : 1.0;
                            var scaleX = ScaleX > 0 ? ScaleX : uniformScale;
                            var scaleY = ScaleY > 0 ? ScaleY : uniformScale;
                            var scaleZ = ScaleZ > 0 ? ScaleZ : 1.0;
                            analogTrack.AddOrUpdate(0,
                                posX: PositionX, posY: PositionY,
                                scale: uniformScale, rotation: Rotation,
                                rotationX: RotationX, rotationY: RotationY, rotationZ: RotationZ,
                                scaleZ: scaleZ, posZ: PositionZ,
                                easing: "Linear",
                                centerPointX: CenterPointX, centerPointY: CenterPointY,
                                scaleX: scaleX, scaleY: scaleY);
                        }
                        clip.NotifyMotionTrackChanged();
                    }
                    // Marks an animation transition as pending, then re-raises `IsAnimating` so
                    // bindings reread it.
                    _isAnimationTransitionPending = true;
                    OnPropertyChanged(nameof(IsAnimating));
                }
            }
            else
            {
                // Disable the motion track only when 3D is not also on
                if (!Is3DAnimateChecked && clip.MotionTrack is not null)
                {
                    clip.MotionTrack.Enabled = false;
                    clip.NotifyMotionTrackChanged();
                    _isAnimationTransitionPending = false;
                    OnPropertyChanged(nameof(IsAnimating));
                }
                // When 3D is on, keep the track intact so the next re-enable reuses its keyframes.
            }
            // Null-conditional here, unlike `OnIsAnimateCheckedChanged`, so a missing
            // `Transformation` does not throw.
            Transformation?.Refresh();
            OnPropertyChanged(nameof(HasSelectedClipUnanimated));
            OnPropertyChanged(nameof(AnimateButtonLabel));
            _refreshCanvas();
            CommitSnapshotAfterEdit(value ? "Enable Basic Animation" : "Disable Basic Animation", coalesce: false);
        }

        [ObservableProperty] bool showAnchorPoint = false;

        /// <summary>
        /// Only redraws the canvas. The value is not copied to the clip, and the hook runs even
        /// while `_isUpdating` is set or no clip is selected.
        /// </summary>
        partial void OnShowAnchorPointChanged(bool value)
        {
            _refreshCanvas();
        }

        [ObservableProperty] bool nativeRendererEnabled;

        // ── 3D animation toggle ──────────────────────────────────────────────────────────

        [ObservableProperty] bool is3DAnimateChecked;

        /// <summary>
        /// Automatically expand the 3D section when 3D animation is enabled.
        /// </summary>
        partial void OnIs3DAnimateCheckedChanged(bool value)
        {
            // Expanding the section happens before the guard, so the section also opens when a
            // loaded clip already has 3D animation on.
            if (value) Is3DSectionExpanded = true;
            if (_isUpdating || TargetClip is null) return;
            var clip = TargetClip;
            RecordSnapshotBeforeEdit();
            // Mirrors the clip-level basic path: it ensures and enables the shared motion track,
            // seeds an empty track at time 0, and flags the transition.
            if (value)
            {
                {
                    // Create or ensure the motion track
                    var motionTrack = _timelineVm?.EnsureMotionTrack(clip);
                    if (motionTrack is not null)
                    {
                        motionTrack.Enabled = true;
                        // The seed keyframe includes rotation X/Y/Z and position Z, so 3D values
                        // at the moment of enabling become the starting pose.
                        if (!motionTrack.HasKeyframes)
                        {
                            // Auto-create keyframe at start of clip with current values
                            var uniformScale = Scale > 0 ? Scale : 1.0;
                            var scaleX = ScaleX > 0 ? ScaleX : uniformScale;
                            var scaleY = ScaleY > 0 ? ScaleY : uniformScale;
                            var scaleZ = ScaleZ > 0 ? ScaleZ : 1.0;
                            motionTrack.AddOrUpdate(0,
                                posX: PositionX, posY: PositionY,
                                scale: uniformScale, rotation: Rotation,
                                rotationX: RotationX, rotationY: RotationY, rotationZ: RotationZ,
                                scaleZ: scaleZ, posZ: PositionZ,
                                easing: "Linear",
                                centerPointX: CenterPointX, centerPointY: CenterPointY,
                                scaleX: scaleX, scaleY: scaleY);
                        }
                        clip.NotifyMotionTrackChanged();
                    }
                    _isAnimationTransitionPending = true;
                    OnPropertyChanged(nameof(IsAnimating));
                }
            }
            else
            {
                // Disable the motion track only when basic animation is not also on
                if (!IsBasicAnimateChecked && clip.MotionTrack is not null)
                {
                    clip.MotionTrack.Enabled = false;
                    clip.NotifyMotionTrackChanged();
                    _isAnimationTransitionPending = false;
                    OnPropertyChanged(nameof(IsAnimating));
                }
                // When BasicAnimate is on, keep the track intact so the next re-enable reuses its keyframes.
            }
            Transformation?.Refresh();
            OnPropertyChanged(nameof(HasSelectedClipUnanimated));
            OnPropertyChanged(nameof(AnimateButtonLabel));
            _refreshCanvas();
            CommitSnapshotAfterEdit(value ? "Enable 3D Animation" : "Disable 3D Animation", coalesce: false);
        }

        /// <summary>
        /// Rounds opacity to two decimals before applying it, for example 0.456 becomes 0.46. The
        /// write goes through `ApplyTransform` rather than assigning `TargetClip` directly.
        /// </summary>
        partial void OnOpacityChanged(double value)
        {
            if (_isUpdating || TargetClip is null) return;
            var _sv = Math.Round(value, 2);
            ApplyTransform(c => c.Opacity = _sv);
            // `OnSliderDragStart` is called on every opacity change, as with the Space3D sliders
            // below.
            OnSliderDragStart();
            _refreshCanvas();
            return;
        }

        // ── Text-scale / offset / rotation ──────────────────────────────────────
        partial void OnSelectedTextScaleChanged(double value)
        {
            if (_isUpdating) return;
            _applyTextTransform?.Invoke(value, null, null, null);
        }

        partial void OnSelectedTextOffsetXChanged(double value)
        {
            if (_isUpdating) return;
            _applyTextTransform?.Invoke(null, value, null, null);
        }

        partial void OnSelectedTextOffsetYChanged(double value)
        {
            if (_isUpdating) return;
            _applyTextTransform?.Invoke(null, null, value, null);
        }

        partial void OnSelectedTextRotationChanged(double value)
        {
            if (_isUpdating) return;
            _applyTextTransform?.Invoke(null, null, null, value);
        }

        /// <summary>
        /// Turns Space3D on or off for the selected clip and updates grouping, preview mode and
        /// tabs to match. Any exception is logged rather than propagated, so a failure partway
        /// leaves earlier steps applied.
        /// </summary>
        partial void OnIsSpace3DChanged(bool value)
        {
            if (_isUpdating || TargetClip is null) return;

            try
            {
                OnSliderDragStart();
                // The clip flag is set first so that the "any 3D clip exists" scan below already
                // sees the new state.
                TargetClip.IsSpace3D = value;

                // For adjustment clips, apply to all selected clips on lower tracks (not just one clip)
                if (TargetClip.IsAdjustmentClip && _timelineVm is not null)
                {
                    // Collects every selected clip on every track, which includes `TargetClip`
                    // itself.
                    var lowerClips = _timelineVm.Tracks.SelectMany(t => t.Clips)
                        .Where(c => c.IsSelected).ToList();
                    // Grouping applies only when more than one clip is selected, the adjustment
                    // clip is among them, and every other selected clip has a larger `TrackIndex`
                    // than it. Otherwise only the adjustment clip itself changes.
                    if (lowerClips.Count > 1 && lowerClips.Contains(TargetClip) && lowerClips.Where(c => !ReferenceEquals(c, TargetClip)).All(c => c.TrackIndex > TargetClip.TrackIndex))
                    {
                        if (value)
                        {
                            // AE Parent-Child: assign shared GroupId + unique color to all Space3D clips
                            var groupId = TargetClip.GroupId ?? Guid.NewGuid();
                            // GroupColor: Assign a unique group color from the palette
                            var existingColors = new HashSet<string>(
                                _timelineVm.Tracks.SelectMany(t => t.Clips)
                                    .Where(c => !string.IsNullOrEmpty(c.Space3DGroupColor))
                                    .Select(c => c.Space3DGroupColor!),
                                StringComparer.OrdinalIgnoreCase);
                            // Takes the first palette colour not yet used. If all are taken, it
                            // wraps by count. For example, with 8 palette colours and 10 used, it
                            // picks index 10 % 8 = 2. The target's own current colour counts as
                            // used.
                            var groupColor = TimelineViewModel.GroupColorPalette
                                .FirstOrDefault(c => !existingColors.Contains(c))
                                ?? TimelineViewModel.GroupColorPalette[existingColors.Count % TimelineViewModel.GroupColorPalette.Length];
                            TargetClip.GroupId = groupId;
                            TargetClip.Space3DGroupColor = groupColor;
                            // The loop also visits `TargetClip`, which is set to 3D and regrouped
                            // but is not made its own child.
                            foreach (var c in lowerClips)
                            {
                                c.IsSpace3D = true;
                                c.GroupId = groupId;
                                c.Space3DGroupColor = groupColor;
                                if (!ReferenceEquals(c, TargetClip))
                                {
                                    c.Space3DParentId = TargetClip.Id;
                                    // The containment check keeps `ChildLayerIds` free of
                                    // duplicates when the same selection is grouped again.
                                    if (!TargetClip.ChildLayerIds.Contains(c.Id))
                                        TargetClip.ChildLayerIds.Add(c.Id);
                                }
                                c.NotifyTransformChanged();
                            }

                            // AE Parent-Child: notify the parent so the Space3D tab refreshes its child list.
                            TargetClip.NotifyChildLayersChanged();
                        }
                        else
                        {
                            // Clears 3D, group and colour on every selected clip. Parent links are
                            // removed only for clips whose parent is this adjustment clip.
                            foreach (var c in lowerClips)
                            {
                                c.IsSpace3D = false;
                                c.GroupId = null;
                                c.Space3DGroupColor = null;
                                if (!ReferenceEquals(c, TargetClip) && c.Space3DParentId == TargetClip.Id)
                                {
                                    c.Space3DParentId = null;
                                    TargetClip.ChildLayerIds.Remove(c.Id);
                                }
                                c.NotifyTransformChanged();
                            }
                            TargetClip.GroupId = null;
                            TargetClip.Space3DGroupColor = null;

                            // AE Parent-Child: notify the parent so the Space3D tab refreshes its child list.
                            TargetClip.NotifyChildLayersChanged();
                        }
                        // Raises the timeline's clip-modified notification once, after all clips
                        // in the group have changed.
                        _timelineVm.NotifyClipModified();
                    }
                }

                // `IsSpace3DTabVisible` follows the toggle, and the dependent visibility
                // properties are re-raised so the tab strip rebuilds.
                IsSpace3DTabVisible = value;
                OnPropertyChanged(nameof(IsSpace3DChecked));
                OnPropertyChanged(nameof(Is3DControlsVisible));
                OnPropertyChanged(nameof(TabVisibilityVersion));

                // Auto-switch Preview.Is3DAvailable when any 3D clips exist
                var mainVm = Application.Current.MainWindow?.DataContext as MainViewModel;
                if (mainVm is not null)
                {
                    // `Is3DAvailable` stays true while any clip in the timeline is still 3D, so
                    // turning off one clip does not disable the 3D preview for others.
                    var any3DExists = _timelineVm?.Tracks.Any(t => t.Clips.Any(c => c.IsSpace3D)) == true;
                    var shouldForce3D = any3DExists || value;
                    mainVm.Preview.Is3DAvailable = shouldForce3D;

                    if (value)
                    {
                        // Enabling switches to the spherical 3D viewport and resets the camera to
                        // face front.
                        mainVm.Preview.SetViewportMode("Spherical3D");
                        Space3DService.Instance.ResetCameraToFront();
                    }
                    else if (!shouldForce3D)
                        mainVm.Preview.SetViewportMode("Normal");
                }

                // Auto-switch to or away from the Space3D tab.
                if (value)
                {
                    SelectedTab = InspectorTab.Space3D;
                }
                else if (SelectedTab == InspectorTab.Space3D)
                {
                    // Leaving the Space3D tab open after it is hidden would show an invisible tab,
                    // so selection moves to the first visible one.
                    SelectedTab = GetFirstVisibleTab();
                }
                _refreshCanvas();
            }
            catch (Exception ex)
            {
                AppLogger.LogError("OnIsSpace3DChanged failed: " + ex.Message, nameof(InspectorViewModel), ex);
            }
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Space3DDepthLabel))]
        [NotifyPropertyChangedFor(nameof(FormattedSpace3DDepth))]
        double space3DDepth = 50;
        /// <summary>
        /// Writes the depth slider value to the clip after `EnsureClipSpace3DEnabled`, then redraws
        /// so handles and 2D sync read the new depth.
        /// </summary>
        partial void OnSpace3DDepthChanged(double value)
        {
            if (_isUpdating || TargetClip is null) return;
            
            // `?.` is redundant here because the guard above already returned when `TargetClip` is
            // null.
            Space3DLogger.Log("[STEP 3-6 - INPUT]", $"For '{TargetClip?.Name}' Co-Depth Set to {value:F1}");

            OnSliderDragStart();
            EnsureClipSpace3DEnabled();
            TargetClip.Space3DDepth = value;
            // Force canvas re-render so handles update and 2D sync can read new value
            _refreshCanvas();
            return;
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Space3DDepthLabel))]
        [NotifyPropertyChangedFor(nameof(FormattedSpace3DDepth))]
        double space3DDepthRangeLimit = 500;
        /// <summary>
        /// Clamps the depth limit to a floor of 100. For example, 40 stores 100 on the clip. This
        /// is the only range-limit hook in this file that also calls `OnSliderDragStart`.
        /// </summary>
        partial void OnSpace3DDepthRangeLimitChanged(double value)
        {
            var safe = Math.Max(100, Math.Abs(value));
            if (TargetClip is not null) { OnSliderDragStart(); TargetClip.Space3DDepthRangeLimit = safe; }
            OnPropertyChanged(nameof(Space3DDepthRangeLimitLabel));
            OnPropertyChanged(nameof(FormattedSpace3DDepthRangeLimit));
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Space3DScaleLabel))]
        [NotifyPropertyChangedFor(nameof(FormattedSpace3DScale))]
        double space3DScale = 1.0;
        /// <summary>
        /// Writes the Space3D scale to the clip, then records a keyframe through
        /// `RecordSpace3DKeyframeIfActive` before redrawing.
        /// </summary>
        partial void OnSpace3DScaleChanged(double value)
        {
            if (_isUpdating || TargetClip is null) return;
            
            Space3DLogger.Log("[STEP 3-6 - INPUT]", $"For '{TargetClip?.Name}' Co-Scale Set to {value:F2}");
            
            OnSliderDragStart();
            EnsureClipSpace3DEnabled();
            TargetClip.Space3DScale = value;
            RecordSpace3DKeyframeIfActive();
            _refreshCanvas();
            return;
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Space3DScaleLabel))]
        [NotifyPropertyChangedFor(nameof(FormattedSpace3DScale))]
        [NotifyPropertyChangedFor(nameof(IsScaleRangeLocked))]
        double space3DScaleRangeLimit = 5.0;
        /// <summary>
        /// Floor of 0.5 for the scale limit. For example, -0.2 stores 0.5 and 3 stores 3.
        /// </summary>
        partial void OnSpace3DScaleRangeLimitChanged(double value)
        {
            var safe = Math.Max(0.5, Math.Abs(value));
            if (TargetClip is not null) { TargetClip.Space3DScaleRangeLimit = safe; }
            OnPropertyChanged(nameof(Space3DScaleRangeLimitLabel));
            OnPropertyChanged(nameof(Space3DScaleRangeLimitDisplay));
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Space3DPositionXLabel))]
        [NotifyPropertyChangedFor(nameof(FormattedSpace3DPosX))]
        double space3DPosX = 0;
        /// <summary>
        /// Writes the X position and grows its range limit when the value exceeds it, rounding up
        /// to the next multiple of 500. For example, 5200 with a limit of 5000 gives ceil(5200 /
        /// 500) × 500 = 5500.
        /// </summary>
        partial void OnSpace3DPosXChanged(double value)
        {
            if (_isUpdating || TargetClip is null) return;
            
            Space3DLogger.Log("[STEP 3-6 - INPUT]", $"For '{TargetClip?.Name}' Co-X Shifted to {value:F1}");
            
            OnSliderDragStart();
            EnsureClipSpace3DEnabled();
            TargetClip.Space3DPosX = value;
            // Assigning the limit runs `OnSpace3DPosXRangeLimitChanged`, which copies the grown
            // limit onto the clip. The limit only grows here and is never shrunk.
            if (Math.Abs(value) > Space3DPosXRangeLimit) Space3DPosXRangeLimit = Math.Ceiling(Math.Abs(value) / 500.0) * 500;
            RecordSpace3DKeyframeIfActive();
            _refreshCanvas();
            return;
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Space3DPositionXLabel))]
        [NotifyPropertyChangedFor(nameof(FormattedSpace3DPosX))]
        double space3DPosXRangeLimit = 5000;
        /// <summary>
        /// Copies `Math.Max(10, |value|)` to the clip. Every position and rotation range-limit hook
        /// below follows this rule, and none of them checks `_isUpdating`.
        /// </summary>
        partial void OnSpace3DPosXRangeLimitChanged(double value)
        {
            var safe = Math.Max(10, Math.Abs(value));
            if (TargetClip is not null) { TargetClip.Space3DPosXRangeLimit = safe; }
            OnPropertyChanged(nameof(Space3DPosXRangeLimitLabel));
            OnPropertyChanged(nameof(FormattedSpace3DPosXRangeLimit));
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Space3DPositionYLabel))]
        [NotifyPropertyChangedFor(nameof(FormattedSpace3DPosY))]
        double space3DPosY = 0;
        /// <summary>
        /// Same flow as X, but also remembers the value in `_lastUserSpace3DPosY` as the last
        /// user-entered Y.
        /// </summary>
        partial void OnSpace3DPosYChanged(double value)
        {
            if (_isUpdating || TargetClip is null) return;
            
            Space3DLogger.Log("[STEP 3-6 - INPUT]", $"For '{TargetClip?.Name}' Co-Y Shifted to {value:F1}");

            OnSliderDragStart();
            EnsureClipSpace3DEnabled();
            TargetClip.Space3DPosY = value;
            _lastUserSpace3DPosY = value;
            OnPropertyChanged(nameof(Space3DPositionYLabel));
            // Same 500-step growth as X. For example, -7100 with a limit of 5000 gives 7500.
            if (Math.Abs(value) > Space3DPosYRangeLimit) Space3DPosYRangeLimit = Math.Ceiling(Math.Abs(value) / 500.0) * 500;
            RecordSpace3DKeyframeIfActive();
            _refreshCanvas();
            return;
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Space3DPositionYLabel))]
        [NotifyPropertyChangedFor(nameof(FormattedSpace3DPosY))]
        double space3DPosYRangeLimit = 5000;
        /// <summary>
        /// Floor of 10 for the Y position limit, copied to the clip.
        /// </summary>
        partial void OnSpace3DPosYRangeLimitChanged(double value)
        {
            var safe = Math.Max(10, Math.Abs(value));
            if (TargetClip is not null) { TargetClip.Space3DPosYRangeLimit = safe; }
            OnPropertyChanged(nameof(Space3DPosYRangeLimitLabel));
            OnPropertyChanged(nameof(FormattedSpace3DPosYRangeLimit));
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Space3DPositionZLabel))]
        [NotifyPropertyChangedFor(nameof(FormattedSpace3DPosZ))]
        double space3DPosZ = 0;
        /// <summary>
        /// Same flow as X for depth position Z, including the 500-step limit growth.
        /// </summary>
        partial void OnSpace3DPosZChanged(double value)
        {
            if (_isUpdating || TargetClip is null) return;
            
            Space3DLogger.Log("[STEP 3-6 - INPUT]", $"For '{TargetClip?.Name}' Co-Z Shifted to {value:F1}");

            OnSliderDragStart();
            EnsureClipSpace3DEnabled();
            TargetClip.Space3DPosZ = value;
            // For example, 12001 with a limit of 5000 gives ceil(24.002) × 500 = 12500.
            if (Math.Abs(value) > Space3DPosZRangeLimit) Space3DPosZRangeLimit = Math.Ceiling(Math.Abs(value) / 500.0) * 500;
            RecordSpace3DKeyframeIfActive();
            _refreshCanvas();
            return;
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Space3DPositionZLabel))]
        [NotifyPropertyChangedFor(nameof(FormattedSpace3DPosZ))]
        double space3DPosZRangeLimit = 5000;
        /// <summary>
        /// Floor of 10 for the Z position limit, copied to the clip.
        /// </summary>
        partial void OnSpace3DPosZRangeLimitChanged(double value)
        {
            var safe = Math.Max(10, Math.Abs(value));
            if (TargetClip is not null) { TargetClip.Space3DPosZRangeLimit = safe; }
            OnPropertyChanged(nameof(Space3DPosZRangeLimitLabel));
            OnPropertyChanged(nameof(FormattedSpace3DPosZRangeLimit));
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Space3DRotationXLabel))]
        [NotifyPropertyChangedFor(nameof(FormattedSpace3DRotX))]
        double space3DRotationX = 0;
        /// <summary>
        /// Rotation hooks write the angle directly. Unlike the positions, they never grow their
        /// range limits.
        /// </summary>
        partial void OnSpace3DRotationXChanged(double value)
        {
            if (_isUpdating || TargetClip is null) return;
            
            Space3DLogger.Log("[STEP 3-6 - INPUT]", $"For '{TargetClip?.Name}' Co-RotX Set to {value:F1}°");

            OnSliderDragStart();
            EnsureClipSpace3DEnabled();
            TargetClip.Space3DRotationX = value;
            RecordSpace3DKeyframeIfActive();
            _refreshCanvas();
            return;
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Space3DRotationXLabel))]
        [NotifyPropertyChangedFor(nameof(FormattedSpace3DRotX))]
        double space3DRotationXRangeLimit = 180;
        /// <summary>
        /// Rotation limits default to 180 and are floored at 10 on the clip, for example 4 stores
        /// 10.
        /// </summary>
        partial void OnSpace3DRotationXRangeLimitChanged(double value)
        {
            var safe = Math.Max(10, Math.Abs(value));
            if (TargetClip is not null) { TargetClip.Space3DRotationXRangeLimit = safe; }
            OnPropertyChanged(nameof(Space3DRotationXRangeLimitLabel));
            OnPropertyChanged(nameof(FormattedSpace3DRotXRangeLimit));
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Space3DRotationYLabel))]
        [NotifyPropertyChangedFor(nameof(FormattedSpace3DRotY))]
        double space3DRotationY = 0;
        /// <summary>
        /// Same flow as the X rotation: ensure Space3D, write, record a keyframe if active, then
        /// redraw.
        /// </summary>
        partial void OnSpace3DRotationYChanged(double value)
        {
            if (_isUpdating || TargetClip is null) return;
            
            Space3DLogger.Log("[STEP 3-6 - INPUT]", $"For '{TargetClip?.Name}' Co-RotY Set to {value:F1}°");

            OnSliderDragStart();
            EnsureClipSpace3DEnabled();
            TargetClip.Space3DRotationY = value;
            RecordSpace3DKeyframeIfActive();
            _refreshCanvas();
            return;
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Space3DRotationYLabel))]
        [NotifyPropertyChangedFor(nameof(FormattedSpace3DRotY))]
        double space3DRotationYRangeLimit = 180;
        /// <summary>
        /// Floor of 10 for the Y rotation limit, copied to the clip.
        /// </summary>
        partial void OnSpace3DRotationYRangeLimitChanged(double value)
        {
            var safe = Math.Max(10, Math.Abs(value));
            if (TargetClip is not null) { TargetClip.Space3DRotationYRangeLimit = safe; }
            OnPropertyChanged(nameof(Space3DRotationYRangeLimitLabel));
            OnPropertyChanged(nameof(FormattedSpace3DRotYRangeLimit));
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Space3DRotationZLabel))]
        [NotifyPropertyChangedFor(nameof(FormattedSpace3DRotZ))]
        double space3DRotationZ = 0;
        /// <summary>
        /// Same flow as the other rotations, for the Z axis.
        /// </summary>
        partial void OnSpace3DRotationZChanged(double value)
        {
            if (_isUpdating || TargetClip is null) return;
            
            Space3DLogger.Log("[STEP 3-6 - INPUT]", $"For '{TargetClip?.Name}' Co-RotZ Set to {value:F1}°");

            OnSliderDragStart();
            EnsureClipSpace3DEnabled();
            TargetClip.Space3DRotationZ = value;
            RecordSpace3DKeyframeIfActive();
            _refreshCanvas();
            return;
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Space3DRotationZLabel))]
        [NotifyPropertyChangedFor(nameof(FormattedSpace3DRotZ))]
        double space3DRotationZRangeLimit = 180;
        /// <summary>
        /// Floor of 10 for the Z rotation limit, copied to the clip.
        /// </summary>
        partial void OnSpace3DRotationZRangeLimitChanged(double value)
        {
            var safe = Math.Max(10, Math.Abs(value));
            if (TargetClip is not null) { TargetClip.Space3DRotationZRangeLimit = safe; }
            OnPropertyChanged(nameof(Space3DRotationZRangeLimitLabel));
            OnPropertyChanged(nameof(FormattedSpace3DRotZRangeLimit));
        }
    }
}
