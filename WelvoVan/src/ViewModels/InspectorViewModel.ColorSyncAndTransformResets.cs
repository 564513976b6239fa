/*
 * Keeps the inspector's transform and color controls in step with the target clip, in both
 * directions. A transform slider edit becomes a keyframe on the clip's transformation effect track
 * and on its motion track, but only when auto-key is on or animation already exists. A color edit
 * creates, updates or removes a named color effect and then copies the view model's values to the
 * clip's legacy color properties. Reset commands send each value to a broken component, a text
 * transform or the generic slider reset, while OnTimelinePlayheadMoved samples animation back into
 * the sliders. The shared _isSyncing flag makes the edit handlers return early, so slider writes
 * made during a sync are not keyed again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Media;

namespace WelvoVan.ViewModels
{
    public partial class InspectorViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// The edited property takes value and every other channel comes from the view model's
        /// current properties, so each keyframe stores the whole transform and not only the changed
        /// channel.
        /// </summary>
        private void SyncKeyframeOnPropertyEdited(string propertyName, double value)
        {
            // While _isSyncing is set, the playhead sync is writing sliders, and those writes must
            // not be turned back into keyframes.
            if (_isSyncing || TargetClip is null)
                return;

            var clip = TargetClip;
            // Uses the selected effect if it is a transformation, otherwise the clip's first
            // transformation effect; effect stays null when the clip has none.
            var effect = SelectedVideoEffect is not null &&
                         (SelectedVideoEffect.IsTransformation || TimelineClip.IsTransformationEffect(SelectedVideoEffect))
                ? SelectedVideoEffect
                : clip.Effects?.FirstOrDefault(e => e.IsTransformation || TimelineClip.IsTransformationEffect(e));

            // Without an effect, or with playhead sync on, time is the playhead minus the clip
            // start, clamped to the clip length; a null provider gives 0. For example, playhead
            // 12.5 s and start 10 s give 2.5, and playhead 16 s on a 4 s clip clamps to 4. The
            // 0.0001 floor keeps the upper bound positive for a zero-length clip. Otherwise the
            // effect's EditTime is clamped to its TrackDuration.
            double localTime = effect is null
                ? Math.Clamp((playheadProvider?.PlayheadPosition - clip.StartTime)?.TotalSeconds ?? 0,
                    0, Math.Max(0.0001, clip.Duration.TotalSeconds))
                : IsTransformSyncPlayhead && playheadProvider is { } provider
                    ? Math.Clamp((provider.PlayheadPosition - clip.StartTime).TotalSeconds, 0,
                        Math.Max(0.0001, clip.Duration.TotalSeconds))
                    : Math.Clamp(effect.EditTime, 0, effect.TrackDuration);

            // Because && binds tighter than ||, this is true for an enabled effect track with
            // keyframes, or for an enabled motion track with keyframes.
            bool hasAnimationKey = effect?.KeyframeTrack?.HasKeyframes == true && effect.KeyframeTrack.Enabled
                || (clip.MotionTrack is { HasKeyframes: true, Enabled: true });

            // With auto-key off and no existing keyframes, neither track is touched here.
            if (IsAutoKeyEnabled || hasAnimationKey)
            {
                if (effect is not null)
                {
                    // Turns the effect and the clip transform back on and creates the track
                    // lazily, so the new key takes effect even on a bypassed or disabled effect.
                    effect.IsEnabled = true;
                    clip.IsTransformBypassed = false;
                    effect.KeyframeTrack ??= new EffectKeyframeTrack();
                    effect.KeyframeTrack.Enabled = true;
                    effect.IsAnimated = true;

                    // With uniform scale on, an edit to any of Scale, ScaleX or ScaleY writes
                    // value into all three; an unedited stored scale that is zero or negative
                    // falls back to 1. For example, with uniform scale on and ScaleX set to 1.5,
                    // all three become 1.5; with it off, scaleY keeps ScaleY.
                    double scale = propertyName == PropertyNames.Scale
                        ? value
                        : IsUniformScale && (propertyName == PropertyNames.ScaleX || propertyName == PropertyNames.ScaleY)
                            ? value
                            : Scale <= 0 ? 1 : Scale;
                    double scaleX = propertyName == PropertyNames.ScaleX
                        ? value
                        : IsUniformScale && (propertyName == PropertyNames.Scale || propertyName == PropertyNames.ScaleY)
                            ? value
                            : ScaleX <= 0 ? 1 : ScaleX;
                    double scaleY = propertyName == PropertyNames.ScaleY
                        ? value
                        : IsUniformScale && (propertyName == PropertyNames.Scale || propertyName == PropertyNames.ScaleX)
                            ? value
                            : ScaleY <= 0
                                ? 1
                                : ScaleY;

                    // Effect keyframes store scale as a percentage, so 1.5 becomes 150. The
                    // case-insensitive keys mix PropertyNames and EffectPropertyKeys names, and
                    // KeyframeUniformScale records the link state as 1 or 0.
                    var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                    {
                        [EffectPropertyKeys.PositionX] = propertyName == PropertyNames.PositionX ? value : PositionX,
                        [EffectPropertyKeys.PositionY] = propertyName == PropertyNames.PositionY ? value : PositionY,
                        [PropertyNames.Scale] = scale * 100d,
                        [EffectPropertyKeys.ScaleX] = scaleX * 100d,
                        [EffectPropertyKeys.ScaleY] = scaleY * 100d,
                        [PropertyNames.Rotation] = propertyName == PropertyNames.Rotation ? value : Rotation,
                        [EffectPropertyKeys.CenterPointX] = propertyName == PropertyNames.CenterPointX ? value : CenterPointX,
                        [EffectPropertyKeys.CenterPointY] = propertyName == PropertyNames.CenterPointY ? value : CenterPointY,
                        [EffectPropertyKeys.KeyframeUniformScale] = IsUniformScale ? 1 : 0
                    };

                    // Adds or overwrites the key at localTime with an empty string map and the
                    // inspector tag, then refreshes the effect's key times before the clip
                    // announces the change.
                    effect.KeyframeTrack.AddOrUpdate(localTime, values, new Dictionary<string, string>(), InspectorKeyframeTag);
                    effect.RefreshKeyframeTimes();
                    clip.NotifyEffectsChanged();
                }

                // The motion track is keyed whether or not a transformation effect exists. The
                // provider's track is preferred; without a provider, or if it returns null, the
                // clip's own track is created when missing.
                var motion = playheadProvider?.EnsureMotionTrack(clip) ?? (clip.MotionTrack ??= new MotionKeyframeTrack());
                motion.Enabled = true;

                var posX = propertyName == PropertyNames.PositionX ? value : PositionX;
                var posY = propertyName == PropertyNames.PositionY ? value : PositionY;
                // Same linking rules as the effect values above, but kept as plain factors (1
                // means unscaled), the same units ResetTransformationAtCurrentKey writes into
                // motion keys.
                var trackScale = propertyName == PropertyNames.Scale
                    ? value
                    : IsUniformScale && (propertyName == PropertyNames.ScaleX || propertyName == PropertyNames.ScaleY)
                        ? value
                        : Scale <= 0
                            ? 1
                            : Scale;
                var trackRotation = propertyName == PropertyNames.Rotation
                    ? value
                    : Rotation;
                var trackScaleX = propertyName == PropertyNames.ScaleX
                    ? value
                    : IsUniformScale && (propertyName == PropertyNames.Scale || propertyName == PropertyNames.ScaleY)
                        ? value
                        : ScaleX <= 0 ? 1 : ScaleX;
                var trackScaleY = propertyName == PropertyNames.ScaleY
                    ? value
                    : IsUniformScale && (propertyName == PropertyNames.Scale || propertyName == PropertyNames.ScaleX)
                        ? value
                        : ScaleY <= 0 ? 1 : ScaleY;
                var centerX = propertyName == PropertyNames.CenterPointX ? value : CenterPointX;
                var centerY = propertyName == PropertyNames.CenterPointY ? value : CenterPointY;

                // The 3D channels are stored from the current sliders unchanged, except that a
                // ScaleZ of zero or below is stored as 1.
                motion.AddOrUpdate(
                    localTime,
                    posX,
                    posY,
                    trackScale,
                    trackRotation,
                    RotationX,
                    RotationY,
                    RotationZ,
                    ScaleZ <= 0 ? 1 : ScaleZ,
                    PositionZ,
                    InspectorKeyframeTag,
                    centerPointX: centerX,
                    centerPointY: centerY,
                    scaleX: trackScaleX,
                    scaleY: trackScaleY);

                // Turning the basic animate toggle on lets later playhead moves resample this
                // track into the sliders.
                clip.NotifyMotionTrackChanged();
                IsBasicAnimateChecked = true;
                clip.RaisePropertyChanged(nameof(TimelineClip.IsInspectorKeyframeAnimationDirty));
                clip.RaisePropertyChanged(nameof(TimelineClip.IsInspectorPositionKeyframeAnimationDirty));
                Transformation?.Refresh();
                RefreshInlineKeyframeProperties();
            }
        }

        private void UpdateAvailableEffectsList(bool isAdjustmentClip)
        {
        }

        /// <summary>
        /// Does nothing without a target clip. LutPath changes only when the dialog is confirmed
        /// and the chosen file exists, so cancelling keeps the current path.
        /// </summary>
        [RelayCommand]
        public void BrowseLut()
        {
            if (TargetClip == null)
                return;

            var dialog = new OpenFileDialog
            {
                Title = "Select LUT",
                Filter = "LUT Files (*.cube)|*.cube|All Files (*.*)|*.*",
                Multiselect = false
            };

            if (dialog.ShowDialog() == true && File.Exists(dialog.FileName))
            {
                LutPath = dialog.FileName;
            }
        }

        [RelayCommand]
        public void ClearLut()
        {
            if (TargetClip == null)
                return;
            LutPath = null;
        }

        /// <summary>
        /// A named color effect exists on the clip only while it differs from its defaults. It is
        /// created once value is more than 0.001 away from defaultValue, and removed once every
        /// parameter is back within 0.001. For example, brightness 0.0005 against default 0 adds
        /// nothing, while 0.2 adds the effect.
        /// </summary>
        private void SyncColorEffect(string effectName, string paramName, double value, double defaultValue)
        {
            if (_isSyncing || TargetClip == null) return;

            // Runs before the effect collection is touched, on every call that passes the guard.
            OnSliderDragStart();

            // Creates the collection even when no effect ends up being added.
            if (TargetClip.Effects == null)
                TargetClip.Effects = new System.Collections.ObjectModel.ObservableCollection<ClipEffect>();

            var effect = TargetClip.Effects.FirstOrDefault(e => e.Name == effectName);
            bool differsFromDefault = Math.Abs(value - defaultValue) > 0.001;

            if (effect == null)
            {
                if (differsFromDefault)
                {
                    // An unknown name makes the catalog return null, and then nothing is added.
                    // Order equal to the current count places the new effect last.
                    var newEffect = ClipEffectCatalog.CreateEffect(effectName);
                    if (newEffect != null)
                    {
                        // Only the edited parameter is set; the effect's other parameters keep the
                        // values the catalog created it with.
                        var p = newEffect.GetParam(paramName);
                        if (p != null) p.Value = value;
                        newEffect.Order = TargetClip.Effects.Count;
                        newEffect.IsEnabled = true;
                        TargetClip.Effects.Add(newEffect);
                    }
                }
            }
            else
            {
                // If paramName is not found, nothing is stored, but the removal check below still
                // runs.
                var param = effect.GetParam(paramName);
                if (param != null) param.Value = value;

                // One parameter off its default keeps the effect. An effect with no parameters
                // counts as all-default and is removed.
                bool allDefault = true;
                foreach (var p in effect.Parameters)
                {
                    if (Math.Abs(p.Value - p.DefaultValue) > 0.001)
                    {
                        allDefault = false;
                        break;
                    }
                }
                if (allDefault)
                    TargetClip.Effects.Remove(effect);
            }

            // Legacy fields are copied before the change notification, so listeners see consistent
            // values.
            SyncLegacyColorProperties();
            TargetClip.NotifyEffectsChanged();
            refreshAfterEffectMutation();
        }

        /// <summary>
        /// Copies all nine color values from the view model, whichever effect was edited.
        /// </summary>
        private void SyncLegacyColorProperties()
        {
            if (TargetClip == null) return;
            TargetClip.Brightness = Brightness;
            TargetClip.Contrast = Contrast;
            TargetClip.Saturation = Saturation;
            TargetClip.Hue = Hue;
            TargetClip.Gamma = Gamma;
            TargetClip.Temperature = Temperature;
            TargetClip.Tint = Tint;
            TargetClip.Vibrance = Vibrance;
            TargetClip.InvertColors = InvertColors;
        }

        /// <summary>
        /// Matches the first effect by exact, case-sensitive name. The fallback is returned when
        /// the collection, the effect or the parameter is missing.
        /// </summary>
        private static double GetEffectParamValue(TimelineClip clip, string effectName, string paramName, double fallback)
        {
            if (clip.Effects != null)
            {
                var effect = clip.Effects.FirstOrDefault(e => e.Name == effectName);
                if (effect != null)
                {
                    var param = effect.GetParam(paramName);
                    if (param != null) return param.Value;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Removes only the first effect with that name and raises no change notification itself.
        /// </summary>
        private void RemoveColorEffectFromClip(string effectName)
        {
            if (TargetClip?.Effects == null) return;
            var effect = TargetClip.Effects.FirstOrDefault(e => e.Name == effectName);
            if (effect != null)
                TargetClip.Effects.Remove(effect);
        }

        /// <summary>
        /// The provider's size is used only when both sides are positive. Otherwise each dimension
        /// falls back on its own to the main window's MainViewModel and then to 1920 or 1080. For
        /// example, provider (0, 720) is ignored, and a main view model with 1280 by 0 gives (1280,
        /// 1080).
        /// </summary>
        private (double width, double height) GetProjectResolution()
        {
            if (projectResolutionProvider is not null)
            {
                var (providerWidth, providerHeight) = projectResolutionProvider();
                if (providerWidth > 0 && providerHeight > 0)
                    return (providerWidth, providerHeight);
            }

            var mainVm = Application.Current?.MainWindow?.DataContext as MainViewModel;
            double width = mainVm != null && mainVm.ProjectWidth > 0 ? mainVm.ProjectWidth : 1920;
            double height = mainVm != null && mainVm.ProjectHeight > 0 ? mainVm.ProjectHeight : 1080;

            return (width, height);
        }

        /// <summary>
        /// Reset order, shared by the position, scale and rotation resets: a selected broken
        /// component wins, then an active text transform, and only then the clip slider.
        /// </summary>
        [RelayCommand]
        public void ResetPositionX()
        {
            if (SelectedBrokenComponent is not null)
            {
                ActiveTransformPosX = 0;
                return;
            }

            if (IsSelectedTextTransformActive)
            {
                SelectedTextOffsetX = 0;
                return;
            }

            ResetSingleSliderProperty(PropertyNames.PositionX, 0);
        }

        [RelayCommand]
        public void ResetPositionY()
        {
            if (SelectedBrokenComponent is not null)
            {
                ActiveTransformPosY = 0;
                return;
            }

            if (IsSelectedTextTransformActive)
            {
                SelectedTextOffsetY = 0;
                return;
            }

            ResetSingleSliderProperty(PropertyNames.PositionY, 0);
        }

        /// <summary>
        /// Broken components and text have a single scale, so both get 1. On the clip, uniform
        /// scale resets all three linked scale values.
        /// </summary>
        [RelayCommand]
        public void ResetScaleX()
        {
            if (SelectedBrokenComponent is not null)
            {
                ActiveTransformScale = 1;
                return;
            }

            if (IsSelectedTextTransformActive)
            {
                SelectedTextScale = 1;
                return;
            }

            if (IsUniformScale)
            {
                ResetSingleSliderProperty(PropertyNames.ScaleX, 1);
                ResetSingleSliderProperty(PropertyNames.ScaleY, 1);
                ResetSingleSliderProperty(PropertyNames.Scale, 1);
            }
            else
            {
                ResetSingleSliderProperty(PropertyNames.ScaleX, 1);
            }
        }

        /// <summary>
        /// Unlike ResetScaleX, this goes straight to the clip sliders without checking for a broken
        /// component or a text transform.
        /// </summary>
        [RelayCommand]
        public void ResetScaleY()
        {
            if (IsUniformScale)
            {
                ResetSingleSliderProperty(PropertyNames.ScaleX, 1);
                ResetSingleSliderProperty(PropertyNames.ScaleY, 1);
                ResetSingleSliderProperty(PropertyNames.Scale, 1);
            }
            else
            {
                ResetSingleSliderProperty(PropertyNames.ScaleY, 1);
            }
        }

        [RelayCommand]
        public void ResetScale()
        {
            if (SelectedBrokenComponent is not null)
            {
                ActiveTransformScale = 1;
                return;
            }

            if (IsSelectedTextTransformActive)
            {
                SelectedTextScale = 1;
                return;
            }

            ResetSingleSliderProperty(PropertyNames.Scale, 1);
        }

        [RelayCommand]
        public void ResetRotation()
        {
            if (SelectedBrokenComponent is not null)
            {
                ActiveTransformRotation = 0;
                return;
            }

            if (IsSelectedTextTransformActive)
            {
                SelectedTextRotation = 0;
                return;
            }

            ResetSingleSliderProperty(PropertyNames.Rotation, 0);
        }

        /// <summary>
        /// The center point and 3D resets below have no broken-component or text branch.
        /// </summary>
        [RelayCommand]
        public void ResetCenterPointX()
        {
            ResetSingleSliderProperty(PropertyNames.CenterPointX, 0);
        }

        [RelayCommand]
        public void ResetCenterPointY()
        {
            ResetSingleSliderProperty(PropertyNames.CenterPointY, 0);
        }

        [RelayCommand]
        public void ResetRotationX()
        {
            ResetSingleSliderProperty(PropertyNames.RotationX, 0);
        }

        [RelayCommand]
        public void ResetRotationY()
        {
            ResetSingleSliderProperty(PropertyNames.RotationY, 0);
        }

        [RelayCommand]
        public void ResetRotationZ()
        {
            ResetSingleSliderProperty(PropertyNames.RotationZ, 0);
        }

        [RelayCommand]
        public void ResetScaleZ()
        {
            ResetSingleSliderProperty(PropertyNames.ScaleZ, 1);
        }

        [RelayCommand]
        public void ResetPositionZ()
        {
            ResetSingleSliderProperty(PropertyNames.PositionZ, 0);
        }

        [RelayCommand]
        public void Reset3DTransforms()
        {
            ResetRotationX();
            ResetRotationY();
            ResetRotationZ();
            ResetScaleZ();
            ResetPositionZ();
        }

        [RelayCommand]
        public void ResetTransformationAtCurrentKey()
        {
            // Effect parameters use percentages, so identity scale is 100 here but 1 on the motion
            // track and sliders.
            var secondaryEffect = ActiveTransformationEffect;
            if (IsActiveTransformationSecondary && secondaryEffect != null)
            {
                RecordSnapshotBeforeEdit();
                secondaryEffect.SetParamValue(EffectPropertyKeys.PositionX, 0);
                secondaryEffect.SetParamValue(EffectPropertyKeys.PositionY, 0);
                secondaryEffect.SetParamValue(PropertyNames.Scale, 100);
                secondaryEffect.SetParamValue(EffectPropertyKeys.ScaleX, 100);
                secondaryEffect.SetParamValue(EffectPropertyKeys.ScaleY, 100);
                secondaryEffect.SetParamValue(PropertyNames.Rotation, 0);
                secondaryEffect.SetParamValue(EffectPropertyKeys.CenterPointX, 0);
                secondaryEffect.SetParamValue(EffectPropertyKeys.CenterPointY, 0);
                secondaryEffect.SetParamValue(EffectPropertyKeys.KeyframeUniformScale, 1);

                if (secondaryEffect.IsAnimated || IsBasicAnimateChecked)
                {
                    // With playhead sync, the time is the playhead within the clip clamped to the
                    // effect's track length; otherwise EditTime is used as it stands.
                    var localTime = IsTransformSyncPlayhead && playheadProvider is { } provider && TargetClip is not null
                        ? Math.Clamp((provider.PlayheadPosition - TargetClip.StartTime).TotalSeconds, 0, secondaryEffect.TrackDuration)
                        : secondaryEffect.EditTime;
                    var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                    {
                        [EffectPropertyKeys.PositionX] = 0,
                        [EffectPropertyKeys.PositionY] = 0,
                        [PropertyNames.Scale] = 100,
                        [EffectPropertyKeys.ScaleX] = 100,
                        [EffectPropertyKeys.ScaleY] = 100,
                        [PropertyNames.Rotation] = 0,
                        [EffectPropertyKeys.CenterPointX] = 0,
                        [EffectPropertyKeys.CenterPointY] = 0,
                        [EffectPropertyKeys.KeyframeUniformScale] = 1
                    };
                    secondaryEffect.KeyframeTrack ??= new EffectKeyframeTrack();
                    secondaryEffect.KeyframeTrack.Enabled = true;
                    secondaryEffect.IsAnimated = true;
                    secondaryEffect.KeyframeTrack.AddOrUpdate(localTime, values, new Dictionary<string, string>(), InspectorKeyframeTag);
                    secondaryEffect.RefreshKeyframeTimes();
                }

                // Notifies the clip first, then reloads the sliders from the effect, notifies the
                // provider and flushes the main view model's pending transform refresh before the
                // snapshot is committed.
                TargetClip?.NotifyEffectsChanged();
                SyncFromActiveTransformation();
                playheadProvider?.NotifyClipModified();
                refreshAfterEffectMutation();
                (Application.Current?.MainWindow?.DataContext as MainViewModel)?.FlushPendingTransformRefresh();
                CommitSnapshotAfterEdit(PropertyNames.Transform, coalesceTransformRecords: false);
                return;
            }

            RecordSnapshotBeforeEdit();

            // The snapshot is recorded before the clip is resolved; with no clip or no playhead
            // provider, nothing else happens.
            var clip = ResolveActiveTransformationClip();
            if (clip is null || playheadProvider is null)
                return;

            var motion = playheadProvider.EnsureMotionTrack(clip);
            // Counts as animated if either animate toggle is on or the motion track already has
            // keyframes.
            var hasPositionAnimation = IsBasicAnimateChecked || Is3DAnimateChecked || motion?.HasKeyframes == true;

            if (hasPositionAnimation && motion is not null)
            {
                motion.Enabled = true;
                // The playhead is used when sync is on or no Transformation panel exists;
                // otherwise the panel's EditTime is used, and both are clamped to the clip length.
                var localTime = IsTransformSyncPlayhead || Transformation is null
                    ? Math.Clamp((playheadProvider.PlayheadPosition - clip.StartTime).TotalSeconds, 0, Math.Max(0.0001, clip.Duration.TotalSeconds))
                    : Math.Clamp(Transformation.EditTime, 0, Math.Max(0.0001, clip.Duration.TotalSeconds));
                // A key within 0.02 s of localTime is edited in place. Only position, uniform
                // scale and rotation are reset, plus the 3D channels when 3D animate is on; its
                // ScaleX, ScaleY and center point stay as they were.
                var existing = motion.KeyframeNear(localTime, 0.02);
                if (existing is not null)
                {
                    existing.PositionX = 0;
                    existing.PositionY = 0;
                    existing.Scale = 1;
                    existing.Rotation = 0;
                    if (Is3DAnimateChecked)
                    {
                        existing.RotationX = 0;
                        existing.RotationY = 0;
                        existing.RotationZ = 0;
                        existing.ScaleZ = 1;
                        existing.PositionZ = 0;
                    }
                }
                else
                {
                    // A new key resets the 3D channels only when 3D animate is on; otherwise it
                    // copies the clip's current 3D values, so those channels do not jump.
                    var rotationX = Is3DAnimateChecked ? 0 : clip.RotationX;
                    var rotationY = Is3DAnimateChecked ? 0 : clip.RotationY;
                    var rotationZ = Is3DAnimateChecked ? 0 : clip.RotationZ;
                    var scaleZ = Is3DAnimateChecked ? 1 : clip.ScaleZ;
                    var positionZ = Is3DAnimateChecked ? 0 : clip.PositionZ;
                    // This key gets a null tag, unlike the keys SyncKeyframeOnPropertyEdited
                    // writes with InspectorKeyframeTag.
                    motion.AddOrUpdate(localTime, 0, 0, 1, 0,
                        rotationX,
                        rotationY,
                        rotationZ,
                        scaleZ,
                        positionZ,
                        null);
                }

                // The clip's base transform is reset too when the key sits at the clip start
                // (0.001 s or less) or is the only key. For example, a key at 2.0 s in a three-key
                // track leaves the base values unchanged.
                if (localTime <= 0.001 || motion.Keyframes.Count <= 1)
                {
                    clip.PositionX = 0;
                    clip.PositionY = 0;
                    clip.Scale = 1;
                    clip.ScaleX = 1;
                    clip.ScaleY = 1;
                    clip.Rotation = 0;
                    if (Is3DAnimateChecked)
                    {
                        clip.RotationX = 0;
                        clip.RotationY = 0;
                        clip.RotationZ = 0;
                        clip.ScaleZ = 1;
                        clip.PositionZ = 0;
                    }
                    clip.NotifyTransformChanged();
                }
                clip.NotifyMotionTrackChanged();
                clip.RaisePropertyChanged(nameof(TimelineClip.IsInspectorKeyframeAnimationDirty));
                clip.RaisePropertyChanged(nameof(TimelineClip.IsInspectorPositionKeyframeAnimationDirty));
                // Copies the reset motion track into the clip's first transformation effect, so
                // both stay in agreement.
                var trEffect = clip.Effects?.FirstOrDefault(e => e.IsTransformation || TimelineClip.IsTransformationEffect(e));
                if (trEffect is not null)
                    clip.SyncEffectFromMotionTrack(trEffect);
                Transformation?.Refresh();
            }
            else
            {
                // Without animation, the static clip transform is reset through ApplyTransform; 3D
                // values change only when 3D animate is on.
                ApplyTransform(c =>
                {
                    c.PositionX = 0;
                    c.PositionY = 0;
                    c.Scale = 1;
                    c.ScaleX = 1;
                    c.ScaleY = 1;
                    c.Rotation = 0;
                    if (Is3DAnimateChecked)
                    {
                        c.RotationX = 0;
                        c.RotationY = 0;
                        c.RotationZ = 0;
                        c.ScaleZ = 1;
                        c.PositionZ = 0;
                    }
                });

                var transEffect = clip.Effects?.FirstOrDefault(e => e.IsTransformation || TimelineClip.IsTransformationEffect(e));
                if (transEffect is not null)
                    clip.SyncEffectFromMotionTrack(transEffect);
                Transformation?.Refresh();
            }

            // Sets the flag so the slider setters do not key the reset values again; finally
            // clears it even if a setter throws.
            _isSyncing = true;
            try
            {
                PositionX = 0;
                PositionY = 0;
                Scale = 1;
                ScaleX = 1;
                ScaleY = 1;
                Rotation = 0;
                if (Is3DAnimateChecked)
                {
                    RotationX = 0;
                    RotationY = 0;
                    RotationZ = 0;
                    ScaleZ = 1;
                    PositionZ = 0;
                }
            }
            finally
            {
                _isSyncing = false;
            }
            // The commit uses PropertyNames.Transformation here, while the secondary path commits
            // under PropertyNames.Transform.
            refreshAfterEffectMutation();
            CommitSnapshotAfterEdit(PropertyNames.Transformation, coalesceTransformRecords: false);
        }

        /// <summary>
        /// Pulls animated values into the sliders after a playhead move. A secondary transformation
        /// effect is handled alone and returns early. Otherwise the clip's motion, crop, 3D space,
        /// camera, deform and effect tracks are each refreshed in turn.
        /// </summary>
        public void OnTimelinePlayheadMoved()
        {
            if (_isSyncing || TargetClip is null || playheadProvider is null)
                return;

            var secondaryEffect = ActiveTransformationEffect;
            if (IsActiveTransformationSecondary && secondaryEffect != null)
            {
                // Keys count only when the track is enabled; an animated effect without them shows
                // its static parameters.
                var hasSecondaryKeyframes = secondaryEffect.KeyframeTrack?.HasKeyframes == true
                                            && secondaryEffect.KeyframeTrack.Enabled;

                if (secondaryEffect.IsAnimated || hasSecondaryKeyframes)
                {
                    var isPlaying = playheadProvider?.IsPlaying == true;
                    // During playback the playhead drives the sliders even when playhead sync is
                    // off.
                    var localTime = IsTransformSyncPlayhead || isPlaying
                        ? Math.Clamp((playheadProvider.PlayheadPosition - TargetClip.StartTime).TotalSeconds, 0,
                            secondaryEffect.TrackDuration)
                        : Math.Clamp(secondaryEffect.EditTime, 0, secondaryEffect.TrackDuration);

                    _isSyncing = true;
                    try
                    {
                        PositionX = hasSecondaryKeyframes
                            ? secondaryEffect.SampleParamValue(EffectPropertyKeys.PositionX, localTime, 0)
                            : secondaryEffect.GetParamValue(EffectPropertyKeys.PositionX, 0);
                        PositionY = hasSecondaryKeyframes
                            ? secondaryEffect.SampleParamValue(EffectPropertyKeys.PositionY, localTime, 0)
                            : secondaryEffect.GetParamValue(EffectPropertyKeys.PositionY, 0);
                        // Sampled percentages are divided by 100, so 150 becomes 1.5. Only Scale
                        // falls back to 1 when it is zero or below; ScaleX and ScaleY take the
                        // result as it is.
                        var scale = hasSecondaryKeyframes
                            ? secondaryEffect.SampleParamValue(PropertyNames.Scale, localTime, 100) / 100.0
                            : secondaryEffect.GetParamValue(PropertyNames.Scale, 100) / 100.0;
                        Scale = scale <= 0 ? 1 : scale;
                        ScaleX = hasSecondaryKeyframes
                            ? secondaryEffect.SampleParamValue(EffectPropertyKeys.ScaleX, localTime, 100) / 100.0
                            : secondaryEffect.GetParamValue(EffectPropertyKeys.ScaleX, 100) / 100.0;
                        ScaleY = hasSecondaryKeyframes
                            ? secondaryEffect.SampleParamValue(EffectPropertyKeys.ScaleY, localTime, 100) / 100.0
                            : secondaryEffect.GetParamValue(EffectPropertyKeys.ScaleY, 100) / 100.0;
                        Rotation = hasSecondaryKeyframes
                            ? secondaryEffect.SampleParamValue(PropertyNames.Rotation, localTime, 0)
                            : secondaryEffect.GetParamValue(PropertyNames.Rotation, 0);
                    }
                    finally
                    {
                        _isSyncing = false;
                    }
                }

                // Returning here skips the crop, 3D space, camera, deform and effect updates for
                // secondary effects.
                return;
            }

            // The motion track is resampled only when some transform animate toggle is on;
            // existing keyframes alone do not get past this check.
            if (IsAnyTransformAnimateChecked)
            {
                var clip = ResolveActiveTransformationClip();
                var hasAnimation = clip?.MotionTrack is { HasKeyframes: true, Enabled: true };
                if (clip is not null && ((IsBasicAnimateChecked || Is3DAnimateChecked) || hasAnimation))
                {
                    var isPlaying = playheadProvider?.IsPlaying == true;
                    // When not playing, not synced and with no Transformation panel, sampling
                    // happens at time 0.
                    var localTime = IsTransformSyncPlayhead || isPlaying
                        ? Math.Clamp((playheadProvider.PlayheadPosition - clip.StartTime).TotalSeconds, 0, Math.Max(0.0001, clip.Duration.TotalSeconds))
                        : Transformation is not null
                            ? Math.Clamp(Transformation.EditTime, 0, Math.Max(0.0001, clip.Duration.TotalSeconds))
                            : 0;
                    // ScaleX and ScaleY are both set from the sampled uniform Scale, so separate
                    // per-axis scales are not shown here.
                    var sample = clip.ResolveTransform(localTime);

                    _isSyncing = true;
                    try
                    {
                        if (IsBasicAnimateChecked || hasAnimation)
                        {
                            PositionX = sample.PositionX;
                            PositionY = sample.PositionY;
                            Scale = sample.Scale <= 0 ? 1 : sample.Scale;
                            ScaleX = Scale;
                            ScaleY = Scale;
                            Rotation = sample.Rotation;
                        }
                        if (Is3DAnimateChecked || hasAnimation)
                        {
                            RotationX = sample.RotationX;
                            RotationY = sample.RotationY;
                            RotationZ = sample.RotationZ;
                            ScaleZ = sample.ScaleZ <= 0 ? 1 : sample.ScaleZ;
                            PositionZ = sample.PositionZ;
                        }
                    }
                    finally
                    {
                        _isSyncing = false;
                    }
                }

                // Crop sync is also limited to the case where a transform animate toggle is on.
                if (IsCropAnimateChecked)
                    OnCropPlayheadPositionChanged(IsCropSyncPlayhead);
            }

            // The 3D space, camera and deform tracks are each checked on their own, whatever the
            // animate toggles say, and the effect playhead update runs on every pass that reaches
            // the end.
            if (TargetClip.Space3DTrack is { HasKeyframes: true, Enabled: true })
                OnSpace3DPlayheadPositionChanged(IsSpace3DSyncPlayhead);

            if (TargetClip.CameraTrack is { HasKeyframes: true, Enabled: true })
                OnCameraPlayheadPositionChanged(IsCameraSyncPlayhead);

            if (TargetClip.DeformTrack is { HasKeyframes: true, Enabled: true })
                OnDeformPlayheadPositionChanged(IsDeformSyncPlayhead);

            OnEffectPlayheadPositionChanged();
        }
    }
}
