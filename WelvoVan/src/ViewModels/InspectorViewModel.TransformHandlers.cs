/*
 * Property-change handlers for the Inspector's transform controls turn slider and toggle edits
 * into changes on the selected clip. Each handler returns early when _isLoadingFromModel is set or
 * there is no TargetClip, then rounds or clamps the incoming value. The 2D handlers then take one
 * of three routes. If a Transformation effect is the secondary active effect, they write its
 * parameter and may add a keyframe at a clip-relative time. If animating or auto-key is on, they
 * record a clip keyframe. Otherwise they apply the value through ApplyTransform and
 * SyncKeyframeOnPropertyEdited. Scale, ScaleX and ScaleY stay linked while uniform scale is on,
 * with _isLoadingFromModel and _isSyncingUniformScale keeping nested assignments from repeating
 * the edit, and the range-limit handlers copy widened limits to the clip and refresh the dependent
 * slider bounds.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;
using IOPath = System.IO.Path;

namespace WelvoVan.ViewModels
{
    public partial class InspectorViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Applies a vertical position edit. Order matters here: the clip is unfitted, the range
        /// limit is widened, and only then is the value clamped and sent down one of the three
        /// routes. The method always ends with OnSliderDragStart and a preview request.
        /// </summary>
        partial void OnPositionYChanged(double value)
        {
            // _isLoadingFromModel suppresses the handler during programmatic updates. Without a target clip there
            // is nothing to edit.
            if (_isLoadingFromModel || TargetClip == null) return;
            // If the user manually repositioned the clip, unfit it so values reflect their edits.
            if (TargetClip.IsFittedToProject)
            {
                TargetClip.IsFittedToProject = false;
                // RefreshFitToProjectState runs right after the flag is cleared, so it is given
                // the clip in its unfitted state.
                RefreshFitToProjectState(TargetClip);
            }

            // Runs before any route below writes the value, so it applies equally to the effect,
            // keyframe and direct paths.
            EnsureTransformationEnabled();
            // Dynamically extend the slider range if the value exceeds the current limit
            if (Math.Abs(value) > PositionYRangeLimit)
            {
                // Example: value -1234 with a limit of 1000 gives 1234 / 500 = 2.468, ceiling 3,
                // so the new limit is 1500. The limit only grows here. Setting it fires
                // OnPositionYRangeLimitChanged, which pushes the limit to the clip and raises the
                // slider-bound notifications.
                PositionYRangeLimit = Math.Ceiling(Math.Abs(value) / 500) * 500; // Extend by 500 increments
            }
            // The clamp comes after the widening above, so it reads the slider bounds that the new
            // limit produced.
            var clampedValue = Math.Clamp(value, PositionSliderMinY, PositionSliderMaxY);

            // When the active clip is a compound effect, route position edits to the
            // Transformation sub-effect so the Inspector's Position slider controls
            // the per-instance Transformation parameter directly.
            var activeEffect = ActiveTransformationEffect;
            // On this route only the effect's posY parameter changes. The clip's own PositionY is
            // not written.
            if (IsActiveTransformationSecondary && activeEffect != null)
            {
                activeEffect.SetParamValue("posY", clampedValue);
                // Keyframe time on the effect. Example: playhead at 12 s, clip start at 10 s and
                // TrackDuration 5 gives 2 s. A playhead at 8 s gives -2, which is clamped to 0.
                // Without playhead sync, or without a timeline, the effect's EditTime is used.
                var posYSubTime = IsTransformSyncPlayhead && _timelineViewModel != null
                    ? Math.Clamp((_timelineViewModel.PlayheadPosition - TargetClip!.StartTime).TotalSeconds, 0, activeEffect.TrackDuration)
                    : activeEffect.EditTime;
                if (IsBasicAnimateChecked || IsAutoKeyEnabled)
                {
                    // In every animated path the snapshot call comes before the keyframe write.
                    RecordSnapshotBeforeAnimatedEdit();
                    RecordEffectAnimatedProperty(activeEffect, "posY", clampedValue, posYSubTime);
                    // Switching the animate toggle on means later edits also take a keyframe path,
                    // even if auto-key is turned off.
                    IsBasicAnimateChecked = true;
                }
                // Runs whether or not a keyframe was recorded, because the posY parameter was
                // already changed above.
                TargetClip!.NotifyEffectsChanged();
            }
            else if (IsBasicAnimateChecked || IsAutoKeyEnabled)
            {
                RecordSnapshotBeforeAnimatedEdit();
                // Clip-level keyframe under the property name "PositionY". The direct
                // ApplyTransform path is skipped here.
                RecordAnimatedProperty("PositionY", clampedValue);
                IsBasicAnimateChecked = true;
            }
            else
            {
                // Static edit: the clip value is set, then SyncKeyframeOnPropertyEdited is given
                // the same property name the animated path uses.
                ApplyTransform(c => c.PositionY = clampedValue);
                SyncKeyframeOnPropertyEdited("PositionY", clampedValue);
            }
            OnSliderDragStart();
			_requestPreviewUpdate();
        }

        /// <summary>
        /// Applies a uniform scale edit. Scale is a factor on the clip (1 = unchanged), but every
        /// effect parameter written here is that factor times 100. While uniform scale is on, the
        /// ScaleX and ScaleY sliders are brought to the same value at the end.
        /// </summary>
        partial void OnScaleChanged(double value)
        {
            if (_isLoadingFromModel || TargetClip == null) return;
            if (TargetClip.IsFittedToProject)
            {
                TargetClip.IsFittedToProject = false;
                RefreshFitToProjectState(TargetClip);
            }
            EnsureTransformationEnabled();
            // Grows the limit in steps of 5. Example: value 7.3 gives ceiling(1.46) = 2, so the
            // limit becomes 10. Values below the limit never shrink it.
            if (value > ScaleRangeLimit)
            {
                ScaleRangeLimit = Math.Ceiling(value / 5) * 5;
            }
            // Example: 0 is clamped up to 0.01. 1.234 rounds to 1.23. Anything above ScaleMax is
            // cut to ScaleMax.
            double clampedValue = Math.Round(Math.Clamp(value, 0.01, ScaleMax), 2);

            var activeEffect = ActiveTransformationEffect;
            bool _scIsSec = IsActiveTransformationSecondary;
            // The effect parameters are written whenever an effect exists, even when it is not the
            // secondary one. Example: 1.25 is written as 125. With uniform scale on, scaleX and
            // scaleY get the same number.
            if (activeEffect != null)
            {
                activeEffect.SetParamValue("scale", clampedValue * 100);
                if (IsUniformScale)
                {
                    activeEffect.SetParamValue("scaleX", clampedValue * 100);
                    activeEffect.SetParamValue("scaleY", clampedValue * 100);
                }
            }
            // _scIsSec was read before the effect writes, so the route is chosen on the state at
            // the start of the edit.
            if (_scIsSec && activeEffect != null)
            {
                double _scale_subTime = IsTransformSyncPlayhead && _timelineViewModel != null
                    ? Math.Clamp((_timelineViewModel.PlayheadPosition - TargetClip!.StartTime).TotalSeconds, 0, activeEffect.TrackDuration)
                    : activeEffect.EditTime;
                if (IsBasicAnimateChecked || IsAutoKeyEnabled)
                {
                    RecordSnapshotBeforeAnimatedEdit();
                    RecordEffectAnimatedProperty(activeEffect, "scale", clampedValue * 100, _scale_subTime);
                    // With uniform scale on, three keyframes are written at the same sub-time so
                    // the axes animate together.
                    if (IsUniformScale)
                    {
                        RecordEffectAnimatedProperty(activeEffect, "scaleX", clampedValue * 100, _scale_subTime);
                        RecordEffectAnimatedProperty(activeEffect, "scaleY", clampedValue * 100, _scale_subTime);
                    }
                    IsBasicAnimateChecked = true;
                }
                TargetClip!.NotifyEffectsChanged();
            }
            else if (IsBasicAnimateChecked || IsAutoKeyEnabled)
            {
                RecordSnapshotBeforeAnimatedEdit();
                RecordAnimatedProperty("Scale", clampedValue);
                // Clip-level counterpart: keyframes for Scale, ScaleX and ScaleY all get the same
                // clamped value.
                if (IsUniformScale)
                {
                    RecordAnimatedProperty("ScaleX", clampedValue);
                    RecordAnimatedProperty("ScaleY", clampedValue);
                }
                IsBasicAnimateChecked = true;
            }
            else
            {
                ApplyTransform(c => c.Scale = clampedValue);
                SyncKeyframeOnPropertyEdited("Scale", clampedValue);
            }

            if (IsUniformScale)
            {
                // _isLoadingFromModel is raised so the ScaleX and ScaleY handlers return early here. Otherwise
                // their uniform branch would write Scale again and record a second set of
                // keyframes for this one edit.
                _isLoadingFromModel = true;
                ScaleX = clampedValue;
                ScaleY = clampedValue;
                // The remembered per-axis values are set to the new uniform value, in step with
                // the sliders.
                _lastUniformScaleX = clampedValue;
                _lastUniformScaleY = clampedValue;
                _isLoadingFromModel = false;
            }

            OnSliderDragStart();
            _requestPreviewUpdate();
        }

        /// <summary>
        /// Toggles uniform scaling. On the secondary-effect route the flag is stored as the effect
        /// parameter uniformScale (1.0 or 0.0). Otherwise it is stored on the clip through
        /// ApplyTransform. Turning it on also brings the per-axis values into line with the overall
        /// scale.
        /// </summary>
        partial void OnIsUniformScaleChanged(bool value)
        {
            if (_isLoadingFromModel || TargetClip == null) return;

            var activeEffect = ActiveTransformationEffect;
            if (IsActiveTransformationSecondary && activeEffect != null)
            {
                activeEffect.SetParamValue("uniformScale", value ? 1.0 : 0.0);
                if (value)
                {
                    // The effect's current scale (already times 100) is copied into both axes, so
                    // the axes match when uniform scaling starts.
                    double currentScale = activeEffect.GetParamValue("scale", 100.0);
                    activeEffect.SetParamValue("scaleX", currentScale);
                    activeEffect.SetParamValue("scaleY", currentScale);
                }
                // Called after both the flag and the axis values are written, so it sees the final
                // parameter state.
                activeEffect.UpdateTransformationVisibility();
                TargetClip!.NotifyEffectsChanged();
            }
            else
            {
                ApplyTransform(c => c.IsUniformScale = value);
            }

            if (value)
            {
                // With the guard raised, the ScaleX and ScaleY handlers take their early branch.
                // That branch only stores the value in _lastUniformScaleX or _lastUniformScaleY
                // and touches neither the clip nor the effect.
                _isLoadingFromModel = true;
                ScaleX = Scale;
                ScaleY = Scale;
                _isLoadingFromModel = false;
            }

            _requestPreviewUpdate();
            // A toggle is committed as one labelled snapshot. Unlike the slider handlers, it does
            // not call OnSliderDragStart.
            CommitSnapshotAfterEdit(value ? "Enable Uniform Scale" : "Disable Uniform Scale", false);
        }

        /// <summary>
        /// Stores the crop-before-transform flag on the clip, requests a preview and commits a
        /// labelled snapshot. It has no effect routing and no animation path.
        /// </summary>
        partial void OnIsCropBeforeTransformChanged(bool value)
        {
            if (_isLoadingFromModel || TargetClip == null) return;
            ApplyTransform(c => c.IsCropBeforeTransform = value);
            _requestPreviewUpdate();
            CommitSnapshotAfterEdit(value ? "Enable Crop Before Transform" : "Disable Crop Before Transform", false);
        }

        /// <summary>
        /// Applies a horizontal scale edit. With uniform scale on, the same value is pushed to
        /// ScaleY, Scale and all three effect parameters. With it off, only scaleX changes. Range
        /// widening and clamping follow the same rules as OnScaleChanged, using ScaleXRangeLimit
        /// and ScaleXMax.
        /// </summary>
        partial void OnScaleXChanged(double value)
        {
            if (_isLoadingFromModel || TargetClip == null)
            {
                // While _isLoadingFromModel is set or there is no clip, only _lastUniformScaleX is updated, so it tracks the
                // slider without touching the clip. A zero or negative value falls back to 1
                // instead of being stored.
                _lastUniformScaleX = value > 0 ? value : 1;
                return;
            }
            if (TargetClip.IsFittedToProject)
            {
                TargetClip.IsFittedToProject = false;
                RefreshFitToProjectState(TargetClip);
            }
            // Example: 12.2 exceeds a limit of 10, so the limit becomes ceiling(2.44) × 5 = 15.
            if (value > ScaleXRangeLimit)
            {
                ScaleXRangeLimit = Math.Ceiling(value / 5) * 5;
            }
            double clampedValue = Math.Round(Math.Clamp(value, 0.01, ScaleXMax), 2);

            var activeEffect = ActiveTransformationEffect;
            bool _isxSec = IsActiveTransformationSecondary;
            // Re-entrancy guard: setting ScaleY and Scale below fires their handlers, and ScaleY's
            // own uniform branch would otherwise set ScaleX again and recurse. With _isSyncingUniformScale raised,
            // those nested handlers skip their uniform branch and, because IsUniformScale is true,
            // also skip the non-uniform branch.
            if (IsUniformScale && !_isSyncingUniformScale)
            {
                _isSyncingUniformScale = true;
                try
                {
                    ScaleY = clampedValue;
                    Scale = clampedValue;
                    _lastUniformScaleX = clampedValue;
                    _lastUniformScaleY = clampedValue;
                }
                finally
                {
                    // Cleared in finally so an exception in a nested handler cannot leave the
                    // guard stuck. A stuck guard would make every later uniform ScaleX or ScaleY
                    // edit do nothing but the drag-start and _requestPreviewUpdate calls.
                    _isSyncingUniformScale = false;
                }
                // These effect writes run after the guard has been cleared. A nested ScaleY
                // handler under the guard does not reach them.
                if (activeEffect != null)
                {
                    activeEffect.SetParamValue("scale", clampedValue * 100);
                    activeEffect.SetParamValue("scaleX", clampedValue * 100);
                    activeEffect.SetParamValue("scaleY", clampedValue * 100);
                }
                // Same three-parameter keyframing as the uniform Scale path. Each value is times
                // 100 at one shared sub-time.
                if (_isxSec && activeEffect != null)
                {
                    double _scx_subTime = IsTransformSyncPlayhead && _timelineViewModel != null
                        ? Math.Clamp((_timelineViewModel.PlayheadPosition - TargetClip!.StartTime).TotalSeconds, 0, activeEffect.TrackDuration)
                        : activeEffect.EditTime;
                    if (IsBasicAnimateChecked || IsAutoKeyEnabled)
                    {
                        RecordSnapshotBeforeAnimatedEdit();
                        RecordEffectAnimatedProperty(activeEffect, "scale", clampedValue * 100, _scx_subTime);
                        RecordEffectAnimatedProperty(activeEffect, "scaleX", clampedValue * 100, _scx_subTime);
                        RecordEffectAnimatedProperty(activeEffect, "scaleY", clampedValue * 100, _scx_subTime);
                        IsBasicAnimateChecked = true;
                    }
                    TargetClip!.NotifyEffectsChanged();
                }
                else if (IsBasicAnimateChecked || IsAutoKeyEnabled)
                {
                    RecordSnapshotBeforeAnimatedEdit();
                    RecordAnimatedProperty("Scale", clampedValue);
                    RecordAnimatedProperty("ScaleX", clampedValue);
                    RecordAnimatedProperty("ScaleY", clampedValue);
                    IsBasicAnimateChecked = true;
                }
                else
                {
                    // All three clip values are set in one ApplyTransform call, but only "Scale"
                    // is passed to SyncKeyframeOnPropertyEdited.
                    ApplyTransform(c => { c.ScaleX = clampedValue; c.ScaleY = clampedValue; c.Scale = clampedValue; });
                    SyncKeyframeOnPropertyEdited("Scale", clampedValue);
                }
            }
            else if (!IsUniformScale)
            {
                // In non-uniform mode the remembered X value follows each edit.
                _lastUniformScaleX = clampedValue;
                if (activeEffect != null)
                    activeEffect.SetParamValue("scaleX", clampedValue * 100);
                if (_isxSec && activeEffect != null)
                {
                    double _sx_subTime = IsTransformSyncPlayhead && _timelineViewModel != null
                        ? Math.Clamp((_timelineViewModel.PlayheadPosition - TargetClip!.StartTime).TotalSeconds, 0, activeEffect.TrackDuration)
                        : activeEffect.EditTime;
                    if (IsBasicAnimateChecked || IsAutoKeyEnabled)
                    {
                        RecordSnapshotBeforeAnimatedEdit();
                        RecordEffectAnimatedProperty(activeEffect, "scaleX", clampedValue * 100, _sx_subTime);
                        IsBasicAnimateChecked = true;
                    }
                    TargetClip!.NotifyEffectsChanged();
                }
                else if (IsBasicAnimateChecked || IsAutoKeyEnabled)
                {
                    RecordSnapshotBeforeAnimatedEdit();
                    RecordAnimatedProperty("ScaleX", clampedValue);
                    IsBasicAnimateChecked = true;
                }
                else
                {
                    ApplyTransform(c => c.ScaleX = clampedValue);
                    SyncKeyframeOnPropertyEdited("ScaleX", clampedValue);
                }
            }

            // Also reached when both branches are skipped, which happens in a nested call made
            // under _isSyncingUniformScale while uniform scale is on.
            OnSliderDragStart();
            _requestPreviewUpdate();
        }

        /// <summary>
        /// Vertical counterpart of OnScaleXChanged, using ScaleYRangeLimit, ScaleYMax and the
        /// scaleY effect parameter.
        /// </summary>
        partial void OnScaleYChanged(double value)
        {
            if (_isLoadingFromModel || TargetClip == null)
            {
                // Same as the ScaleX case: _lastUniformScaleY follows the slider while updates are suppressed,
                // and values at or below zero are stored as 1.
                _lastUniformScaleY = value > 0 ? value : 1;
                return;
            }
            if (TargetClip.IsFittedToProject)
            {
                TargetClip.IsFittedToProject = false;
                RefreshFitToProjectState(TargetClip);
            }
            if (value > ScaleYRangeLimit)
            {
                ScaleYRangeLimit = Math.Ceiling(value / 5) * 5;
            }
            double clampedValue = Math.Round(Math.Clamp(value, 0.01, ScaleYMax), 2);

            var activeEffect = ActiveTransformationEffect;
            bool _ismSec = IsActiveTransformationSecondary;
            // Mirror of the ScaleX uniform path. Here the nested ScaleX assignment is what the _isSyncingUniformScale
            // guard keeps from bouncing back into this handler.
            if (IsUniformScale && !_isSyncingUniformScale)
            {
                _isSyncingUniformScale = true;
                try
                {
                    ScaleX = clampedValue;
                    Scale = clampedValue;
                    _lastUniformScaleX = clampedValue;
                    _lastUniformScaleY = clampedValue;
                }
                finally
                {
                    _isSyncingUniformScale = false;
                }
                if (activeEffect != null)
                {
                    activeEffect.SetParamValue("scale", clampedValue * 100);
                    activeEffect.SetParamValue("scaleX", clampedValue * 100);
                    activeEffect.SetParamValue("scaleY", clampedValue * 100);
                }
                if (_ismSec && activeEffect != null)
                {
                    double _sc_subTime = IsTransformSyncPlayhead && _timelineViewModel != null
                        ? Math.Clamp((_timelineViewModel.PlayheadPosition - TargetClip!.StartTime).TotalSeconds, 0, activeEffect.TrackDuration)
                        : activeEffect.EditTime;
                    if (IsBasicAnimateChecked || IsAutoKeyEnabled)
                    {
                        RecordSnapshotBeforeAnimatedEdit();
                        RecordEffectAnimatedProperty(activeEffect, "scale", clampedValue * 100, _sc_subTime);
                        RecordEffectAnimatedProperty(activeEffect, "scaleX", clampedValue * 100, _sc_subTime);
                        RecordEffectAnimatedProperty(activeEffect, "scaleY", clampedValue * 100, _sc_subTime);
                        IsBasicAnimateChecked = true;
                    }
                    TargetClip!.NotifyEffectsChanged();
                }
                else if (IsBasicAnimateChecked || IsAutoKeyEnabled)
                {
                    RecordSnapshotBeforeAnimatedEdit();
                    RecordAnimatedProperty("Scale", clampedValue);
                    RecordAnimatedProperty("ScaleX", clampedValue);
                    RecordAnimatedProperty("ScaleY", clampedValue);
                    IsBasicAnimateChecked = true;
                }
                else
                {
                    ApplyTransform(c => { c.ScaleX = clampedValue; c.ScaleY = clampedValue; c.Scale = clampedValue; });
                    SyncKeyframeOnPropertyEdited("Scale", clampedValue);
                }
            }
            else if (!IsUniformScale)
            {
                // In non-uniform mode the remembered Y value follows each edit.
                _lastUniformScaleY = clampedValue;
                if (activeEffect != null)
                    activeEffect.SetParamValue("scaleY", clampedValue * 100);
                if (_ismSec && activeEffect != null)
                {
                    double _sy_subTime = IsTransformSyncPlayhead && _timelineViewModel != null
                        ? Math.Clamp((_timelineViewModel.PlayheadPosition - TargetClip!.StartTime).TotalSeconds, 0, activeEffect.TrackDuration)
                        : activeEffect.EditTime;
                    if (IsBasicAnimateChecked || IsAutoKeyEnabled)
                    {
                        RecordSnapshotBeforeAnimatedEdit();
                        RecordEffectAnimatedProperty(activeEffect, "scaleY", clampedValue * 100, _sy_subTime);
                        IsBasicAnimateChecked = true;
                    }
                    TargetClip!.NotifyEffectsChanged();
                }
                else if (IsBasicAnimateChecked || IsAutoKeyEnabled)
                {
                    RecordSnapshotBeforeAnimatedEdit();
                    RecordAnimatedProperty("ScaleY", clampedValue);
                    IsBasicAnimateChecked = true;
                }
                else
                {
                    ApplyTransform(c => c.ScaleY = clampedValue);
                    SyncKeyframeOnPropertyEdited("ScaleY", clampedValue);
                }
            }

            OnSliderDragStart();
            _requestPreviewUpdate();
        }

        /// <summary>
        /// Applies a 2D rotation edit. Unlike position and scale, the value is only rounded to one
        /// decimal (45.26 becomes 45.3). It is not clamped to a range, and IsFittedToProject is
        /// left unchanged.
        /// </summary>
        partial void OnRotationChanged(double value)
        {
            if (_isLoadingFromModel || TargetClip == null) return;
            EnsureTransformationEnabled();
            double _br_clamped = Math.Round(value, 1);

            var _br_activeEffect = ActiveTransformationEffect;
            var _br_isSec = IsActiveTransformationSecondary;
            if (_br_isSec && _br_activeEffect != null)
            {
                _br_activeEffect.SetParamValue("rotation", _br_clamped);
                double _br_subTime = IsTransformSyncPlayhead && _timelineViewModel != null
                    ? Math.Clamp((_timelineViewModel.PlayheadPosition - TargetClip!.StartTime).TotalSeconds, 0, _br_activeEffect.TrackDuration)
                    : _br_activeEffect.EditTime;
                if (IsBasicAnimateChecked || IsAutoKeyEnabled)
                {
                    RecordSnapshotBeforeAnimatedEdit();
                    RecordEffectAnimatedProperty(_br_activeEffect, "rotation", _br_clamped, _br_subTime);
                    IsBasicAnimateChecked = true;
                }
                TargetClip!.NotifyEffectsChanged();
            }
            else if (IsBasicAnimateChecked || IsAutoKeyEnabled)
            {
                RecordSnapshotBeforeAnimatedEdit();
                RecordAnimatedProperty("Rotation", _br_clamped);
                IsBasicAnimateChecked = true;
            }
            else
            {
                ApplyTransform(c => c.Rotation = _br_clamped);
                SyncKeyframeOnPropertyEdited("Rotation", _br_clamped);
            }
            OnSliderDragStart();
            _requestPreviewUpdate();
        }

        /// <summary>
        /// Applies an edit to the X coordinate of the rotation centre, rounded to one decimal. The
        /// keyframe property name is "RotationZCenterX", not the CenterPointX used on the clip.
        /// </summary>
        partial void OnCenterPointXChanged(double value)
        {
            if (_isLoadingFromModel || TargetClip == null) return;
            EnsureTransformationEnabled();
            double _cpx_clamped = Math.Round(value, 1);

            // When a compound effect is the active clip, prioritize writes to the
            // Transformation sub-effect so the Inspector controls the per-instance parameter directly.
            var _cpx_subEffect = ActiveTransformationEffect;
            var _cpx_isSec = IsActiveTransformationSecondary;
            if (_cpx_isSec && _cpx_subEffect != null)
            {
                _cpx_subEffect.SetParamValue("centerX", _cpx_clamped);
                double _cpx_subTime = IsTransformSyncPlayhead && _timelineViewModel != null
                    ? Math.Clamp((_timelineViewModel.PlayheadPosition - TargetClip!.StartTime).TotalSeconds, 0, _cpx_subEffect.TrackDuration)
                    : _cpx_subEffect.EditTime;
                if (IsBasicAnimateChecked || IsAutoKeyEnabled)
                {
                    RecordSnapshotBeforeAnimatedEdit();
                    RecordEffectAnimatedProperty(_cpx_subEffect, "centerX", _cpx_clamped, _cpx_subTime);
                    IsBasicAnimateChecked = true;
                }
                TargetClip!.NotifyEffectsChanged();
            }
            else
            {
                // Outside the secondary route, an existing effect still has its centerX mirrored,
                // so the effect and clip stay in step.
                if (_cpx_subEffect != null)
                    _cpx_subEffect.SetParamValue("centerX", _cpx_clamped);
                if (IsBasicAnimateChecked || IsAutoKeyEnabled)
                {
                    RecordSnapshotBeforeAnimatedEdit();
                    RecordAnimatedProperty("RotationZCenterX", _cpx_clamped);
                    IsBasicAnimateChecked = true;
                }
                else
                {
                    ApplyTransform(c => c.CenterPointX = _cpx_clamped);
                    SyncKeyframeOnPropertyEdited("RotationZCenterX", _cpx_clamped);
                }
                // Both notifications are raised on the non-secondary route, after the value has
                // gone either to a keyframe or to the clip.
                TargetClip!.NotifyTransformChanged();
                // Force preview render
                TargetClip!.NotifyEffectsChanged();
            }
            OnSliderDragStart();
            _requestPreviewUpdate();
        }

        /// <summary>
        /// Y counterpart of OnCenterPointXChanged, using the effect parameter centerY and the
        /// keyframe name "RotationZCenterY".
        /// </summary>
        partial void OnCenterPointYChanged(double value)
        {
            if (_isLoadingFromModel || TargetClip == null) return;
            EnsureTransformationEnabled();
            double _cpy_clamped = Math.Round(value, 1);

            var _cpy_subEffect = ActiveTransformationEffect;
            var _cpy_isSec = IsActiveTransformationSecondary;
            if (_cpy_isSec && _cpy_subEffect != null)
            {
                _cpy_subEffect.SetParamValue("centerY", _cpy_clamped);
                double _cpy_subTime = IsTransformSyncPlayhead && _timelineViewModel != null
                    ? Math.Clamp((_timelineViewModel.PlayheadPosition - TargetClip!.StartTime).TotalSeconds, 0, _cpy_subEffect.TrackDuration)
                    : _cpy_subEffect.EditTime;
                if (IsBasicAnimateChecked || IsAutoKeyEnabled)
                {
                    RecordSnapshotBeforeAnimatedEdit();
                    RecordEffectAnimatedProperty(_cpy_subEffect, "centerY", _cpy_clamped, _cpy_subTime);
                    IsBasicAnimateChecked = true;
                }
                TargetClip!.NotifyEffectsChanged();
            }
            else
            {
                if (_cpy_subEffect != null)
                    _cpy_subEffect.SetParamValue("centerY", _cpy_clamped);
                if (IsBasicAnimateChecked || IsAutoKeyEnabled)
                {
                    RecordSnapshotBeforeAnimatedEdit();
                    RecordAnimatedProperty("RotationZCenterY", _cpy_clamped);
                    IsBasicAnimateChecked = true;
                }
                else
                {
                    ApplyTransform(c => c.CenterPointY = _cpy_clamped);
                    SyncKeyframeOnPropertyEdited("RotationZCenterY", _cpy_clamped);
                }
                TargetClip!.NotifyTransformChanged();
                // Force preview render
                TargetClip!.NotifyEffectsChanged();
            }
            OnSliderDragStart();
            _requestPreviewUpdate();
        }

        /// <summary>
        /// 3D rotation about X, rounded to one decimal. The 3D handlers depend only on
        /// Is3DAnimateChecked. Auto-key, effect routing, EnsureTransformationEnabled and unfitting
        /// play no part, and the animate toggle is not switched on here. Each edit is logged
        /// through Space3DLogger.
        /// </summary>
        partial void OnRotationXChanged(double value)
        {
            if (_isLoadingFromModel || TargetClip == null) return;
            var snapped = Math.Round(value, 1);
            Space3DLogger.Log("RX", $"ViewModel_SetVal '{TargetClip?.Name}' val={snapped}°");
            if (Is3DAnimateChecked) { RecordSnapshotBeforeAnimatedEdit(); RecordAnimatedProperty("RotationX", snapped); }
            else ApplyTransform(c => c.RotationX = snapped);
            OnSliderDragStart();
            _requestPreviewUpdate();
        }

        /// <summary>
        /// Same as OnRotationXChanged, for the Y axis.
        /// </summary>
        partial void OnRotationYChanged(double value)
        {
            if (_isLoadingFromModel || TargetClip == null) return;
            var snapped = Math.Round(value, 1);
            Space3DLogger.Log("RX", $"ViewModel_SetVal '{TargetClip?.Name}' val={snapped}°");
            if (Is3DAnimateChecked) { RecordSnapshotBeforeAnimatedEdit(); RecordAnimatedProperty("RotationY", snapped); }
            else ApplyTransform(c => c.RotationY = snapped);
            OnSliderDragStart();
            _requestPreviewUpdate();
        }

        /// <summary>
        /// Same as OnRotationXChanged, for the Z axis. This value is separate from the 2D Rotation.
        /// </summary>
        partial void OnRotationZChanged(double value)
        {
            if (_isLoadingFromModel || TargetClip == null) return;
            var snapped = Math.Round(value, 1);
            Space3DLogger.Log("RX", $"ViewModel_SetVal '{TargetClip?.Name}' val={snapped}°");
            if (Is3DAnimateChecked) { RecordSnapshotBeforeAnimatedEdit(); RecordAnimatedProperty("RotationZ", snapped); }
            else ApplyTransform(c => c.RotationZ = snapped);
            OnSliderDragStart();
            _requestPreviewUpdate();
        }

        /// <summary>
        /// 3D depth scale, rounded to two decimals (1.005 and similar midpoints round to even). It
        /// is not clamped.
        /// </summary>
        partial void OnScaleZChanged(double value)
        {
            if (_isLoadingFromModel || TargetClip == null) return;
            var snapped = Math.Round(value, 2);
            Space3DLogger.Log("ZZ", $"ViewModel_SetVal '{TargetClip?.Name}' val={snapped}");
            if (Is3DAnimateChecked) { RecordSnapshotBeforeAnimatedEdit(); RecordAnimatedProperty("ScaleZ", snapped); }
            else ApplyTransform(c => c.ScaleZ = snapped);
            OnSliderDragStart();
            _requestPreviewUpdate();
        }

        /// <summary>
        /// 3D depth position, rounded to one decimal, with the same animate-or-apply choice as the
        /// other 3D handlers.
        /// </summary>
        partial void OnPositionZChanged(double value)
        {
            if (_isLoadingFromModel || TargetClip == null) return;
            var snapped = Math.Round(value, 1);
            Space3DLogger.Log("Z", $"ViewModel_SetVal '{TargetClip?.Name}' val={snapped}");
            if (Is3DAnimateChecked) { RecordSnapshotBeforeAnimatedEdit(); RecordAnimatedProperty("PositionZ", snapped); }
            else ApplyTransform(c => c.PositionZ = snapped);
            OnSliderDragStart();
            _requestPreviewUpdate();
        }

        #region Range Limit Handlers

        /// <summary>
        /// Has no _isLoadingFromModel check, so it runs however the limit was set. The clip
        /// receives the absolute value with a floor of 10: -3 becomes 10 and -250 becomes 250. The
        /// notifications make bindings re-read the derived X slider bounds.
        /// </summary>
        partial void OnPositionXRangeLimitChanged(double value)
        {
            double clampedValue = Math.Max(10, Math.Abs(value));
            if (TargetClip != null)
            {
                TargetClip.PositionXRangeLimit = clampedValue;
            }
            OnPropertyChanged(nameof(PositionSliderMinX));
            OnPropertyChanged(nameof(PositionSliderMaxX));
            OnPropertyChanged(nameof(PositionSliderMinXSafe));
            OnPropertyChanged(nameof(PositionSliderMaxXSafe));
        }

        /// <summary>
        /// Y counterpart of the X limit handler, with the same floor of 10. It also runs when
        /// OnPositionYChanged widens the limit mid-edit.
        /// </summary>
        partial void OnPositionYRangeLimitChanged(double value)
        {
            double clampedValue = Math.Max(10, Math.Abs(value));
            if (TargetClip != null)
            {
                TargetClip.PositionYRangeLimit = clampedValue;
            }
            OnPropertyChanged(nameof(PositionSliderMinY));
            OnPropertyChanged(nameof(PositionSliderMaxY));
            OnPropertyChanged(nameof(PositionSliderMinYSafe));
            OnPropertyChanged(nameof(PositionSliderMaxYSafe));
        }

        /// <summary>
        /// Scale limits use a floor of 0.5 instead of 10. Example: 0.2 becomes 0.5 and -3 becomes
        /// 3. The limit is stored on the clip, then ScaleMax and ScaleMaxSafe are refreshed.
        /// </summary>
        partial void OnScaleRangeLimitChanged(double value)
        {
            double clampedValue = Math.Max(0.5, Math.Abs(value));
            if (TargetClip != null)
            {
                TargetClip.ScaleRangeLimit = clampedValue;
            }
            OnPropertyChanged(nameof(ScaleMax));
            OnPropertyChanged(nameof(ScaleMaxSafe));
        }

        /// <summary>
        /// Same 0.5 floor for the X scale limit. It refreshes ScaleXMax and ScaleXMaxSafe.
        /// </summary>
        partial void OnScaleXRangeLimitChanged(double value)
        {
            double clampedValue = Math.Max(0.5, Math.Abs(value));
            if (TargetClip != null)
                TargetClip.ScaleXRangeLimit = clampedValue;
            OnPropertyChanged(nameof(ScaleXMax));
            OnPropertyChanged(nameof(ScaleXMaxSafe));
        }

        /// <summary>
        /// Same 0.5 floor for the Y scale limit. It refreshes ScaleYMax and ScaleYMaxSafe.
        /// </summary>
        partial void OnScaleYRangeLimitChanged(double value)
        {
            double clampedValue = Math.Max(0.5, Math.Abs(value));
            if (TargetClip != null)
                TargetClip.ScaleYRangeLimit = clampedValue;
            OnPropertyChanged(nameof(ScaleYMax));
            OnPropertyChanged(nameof(ScaleYMaxSafe));
        }

        /// <summary>
        /// 2D rotation limit with a floor of 10. It refreshes BasicRotationMin and
        /// BasicRotationMax.
        /// </summary>
        partial void OnRotationRangeLimitChanged(double value)
        {
            double clampedValue = Math.Max(10, Math.Abs(value));
            if (TargetClip != null)
                TargetClip.RotationRangeLimit = clampedValue;
            OnPropertyChanged(nameof(BasicRotationMin));
            OnPropertyChanged(nameof(BasicRotationMax));
        }

        /// <summary>
        /// Depth scale limit with a floor of 0.5. The refreshed bounds are ZoomZMax and
        /// ZoomZMaxSafe.
        /// </summary>
        partial void OnScaleZRangeLimitChanged(double value)
        {
            double clampedValue = Math.Max(0.5, Math.Abs(value));
            if (TargetClip != null)
                TargetClip.ScaleZRangeLimit = clampedValue;
            OnPropertyChanged(nameof(ZoomZMax));
            OnPropertyChanged(nameof(ZoomZMaxSafe));
        }

        /// <summary>
        /// 3D rotation limit with a floor of 10. It refreshes Rotation3DMin and Rotation3DMax.
        /// </summary>
        partial void OnRotationXRangeLimitChanged(double value)
        {
            double clampedValue = Math.Max(10, Math.Abs(value));
            if (TargetClip != null)
                TargetClip.RotationXRangeLimit = clampedValue;
            OnPropertyChanged(nameof(Rotation3DMin));
            OnPropertyChanged(nameof(Rotation3DMax));
        }

        #endregion
    }
}
