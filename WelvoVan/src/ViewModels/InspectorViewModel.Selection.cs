/*
 * Copies the clips selected on the timeline into the inspector's bound properties. Values come
 * from the clip model, its motion and crop tracks, its effects and its graphic data. Every load
 * runs with _isLoadingFromModel raised, so the property setters can tell a load from a user edit.
 * Event hooks move before TargetClip is assigned, and the keyframe panels refresh only after one
 * of the three branches has finished. The edit-time save and restore at the end compares against
 * previousClip, so that clip must be captured before any branch runs.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.NativeCore;

namespace WelvoVan.ViewModels
{
    public partial class InspectorViewModel : ObservableObject
    {
        /// <summary>
        /// Rebuilds the inspector from the timeline selection, in one of three modes: exactly one
        /// selected clip loads that clip's values, several selected clips load a shared view taken
        /// from a primary clip, and no selection clears the panels. Afterwards the keyframe panels
        /// are refreshed and, if the target clip changed, the per-clip edit times stored in _clipEditTimes are
        /// saved for the old clip and restored for the new one.
        /// </summary>
        public void UpdateSelectionState()
        {
            // previousClip is read before any branch reassigns TargetClip. Both the hook swap and
            // the edit-time save and restore at the end of the method depend on this earlier
            // value.
            var previousClip = TargetClip;
            // Robustly find any selected clip on ANY track, not just TargetTrack
            var selectedClips = _timelineViewModel.Tracks.SelectMany(t => t.Clips).Where(c => c.IsSelected).ToList();
            // The count covers every track, so two clips selected on different tracks take the
            // multi-clip branch. An empty list falls through to the final else, which clears the
            // panels.
            if (selectedClips.Count == 1)
            {
                var selectedClipObj = selectedClips[0];
                // Effect event hooks move only when the selected clip changes. Unhooking before
                // hooking keeps a clip from staying subscribed after it loses focus. The name of
                // the selected effect is kept in _lastEffectName before SelectedVideoEffect is cleared.
                if (previousClip != selectedClipObj)
                {
                    if (SelectedVideoEffect != null)
                    {
                        _lastEffectName = SelectedVideoEffect.Name;
                    }
                    UnhookEffectEvents(previousClip);
                    SelectedVideoEffect = null;
                    HookEffectEvents(selectedClipObj);
                }

                // TargetClip is assigned even when the same clip is reselected. In that case the
                // hook block above is skipped and the edit-time block at the end does nothing,
                // because previousClip equals TargetClip.
                TargetClip = selectedClipObj;

                // A crossfade takes priority over a fade-in. A value counts only if it is
                // non-empty and is not CreativeNone, compared without regard to case. Easing is
                // copied only for a crossfade. If neither transition is set,
                // SelectedTransitionKind keeps whatever it held before.
                if (!string.IsNullOrEmpty(selectedClipObj.CrossfadeTransition) && 
                    !string.Equals(selectedClipObj.CrossfadeTransition, CreativeNone, StringComparison.OrdinalIgnoreCase)) 
                {
                    SelectedTransitionKind = selectedClipObj.CrossfadeTransition;
                    SelectedTransitionEasing = selectedClipObj.CrossfadeEasing;
                }
                else if (!string.IsNullOrEmpty(selectedClipObj.FadeInTransition) && 
                         !string.Equals(selectedClipObj.FadeInTransition, CreativeNone, StringComparison.OrdinalIgnoreCase)) 
                {
                    SelectedTransitionKind = selectedClipObj.FadeInTransition;
                }

                // The fade-in duration wins when it is positive; otherwise the fade-out duration
                // is used. For example, FadeIn 0 and FadeOut 1.5 s gives 1.5. If both are zero,
                // CrossfadeDurationSeconds keeps its previous value.
                if (selectedClipObj.FadeInDuration > TimeSpan.Zero)
                    CrossfadeDurationSeconds = selectedClipObj.FadeInDuration.TotalSeconds;
                else if (selectedClipObj.FadeOutDuration > TimeSpan.Zero)
                    CrossfadeDurationSeconds = selectedClipObj.FadeOutDuration.TotalSeconds;

                // The transform panel is enabled and labelled with the clip name before the values
                // load, so the status text does not depend on the load succeeding.
                IsTransformEnabled = true;
                TransformStatusMessage = "Transform: " + selectedClipObj.Name;

                // _isLoadingFromModel is raised while values are loaded into the inspector, so property setters
                // can tell that the values are being loaded rather than typed in by the user. The
                // finally block always lowers it and clears _clipSnapshots, even if loading throws.
                _isLoadingFromModel = true;
                // Values are first copied straight from the clip. If the clip is animated, the
                // transform values are overwritten further down with the values resolved at the
                // playhead.
                try
                {
                    PositionX = selectedClipObj.PositionX;
                    PositionY = selectedClipObj.PositionY;
                    Scale = selectedClipObj.Scale;
                    // A non-positive per-axis scale falls back to the uniform Scale. For example,
                    // Scale 1.5 with ScaleX 0 gives ScaleX 1.5.
                    ScaleX = selectedClipObj.ScaleX > 0 ? selectedClipObj.ScaleX : selectedClipObj.Scale;
                    ScaleY = selectedClipObj.ScaleY > 0 ? selectedClipObj.ScaleY : selectedClipObj.Scale;
                    IsUniformScale = selectedClipObj.IsUniformScale;
                    IsCropBeforeTransform = selectedClipObj.IsCropBeforeTransform;
                    Rotation = selectedClipObj.Rotation;
                    RotationX = selectedClipObj.RotationX;
                    RotationY = selectedClipObj.RotationY;
                    RotationZ = selectedClipObj.RotationZ;
                    // Unlike ScaleX and ScaleY, depth scale falls back to a fixed 1.0 rather than
                    // to Scale.
                    ScaleZ = selectedClipObj.ScaleZ > 0 ? selectedClipObj.ScaleZ : 1.0;
                    PositionZ = selectedClipObj.PositionZ;
                    CenterPointX = selectedClipObj.CenterPointX;
                    CenterPointY = selectedClipObj.CenterPointY;

                    // A stored limit of 10 or less is treated as unset and replaced by the
                    // default. For example, 0 or 8 becomes 2000, while 4000 stays 4000. Scale
                    // limits use MinScaleValue as the threshold instead of 10.
                    PositionXRangeLimit = selectedClipObj.PositionXRangeLimit > 10.0 ? selectedClipObj.PositionXRangeLimit : 2000;
                    PositionYRangeLimit = selectedClipObj.PositionYRangeLimit > 10.0 ? selectedClipObj.PositionYRangeLimit : 2000;
                    ScaleRangeLimit = selectedClipObj.ScaleRangeLimit > MinScaleValue ? selectedClipObj.ScaleRangeLimit : 10.0;
                    ScaleXRangeLimit = selectedClipObj.ScaleXRangeLimit > MinScaleValue ? selectedClipObj.ScaleXRangeLimit : 10.0;
                    ScaleYRangeLimit = selectedClipObj.ScaleYRangeLimit > MinScaleValue ? selectedClipObj.ScaleYRangeLimit : 10.0;
                    RotationRangeLimit = selectedClipObj.RotationRangeLimit > 10.0 ? selectedClipObj.RotationRangeLimit : 1000;
                    ScaleZRangeLimit = selectedClipObj.ScaleZRangeLimit > MinScaleValue ? selectedClipObj.ScaleZRangeLimit : 10.0;
                    RotationXRangeLimit = selectedClipObj.RotationXRangeLimit > 10.0 ? selectedClipObj.RotationXRangeLimit : 1000;
                    RotationYRangeLimit = selectedClipObj.RotationYRangeLimit > 10.0 ? selectedClipObj.RotationYRangeLimit : 1000;
                    RotationZRangeLimit = selectedClipObj.RotationZRangeLimit > 10.0 ? selectedClipObj.RotationZRangeLimit : 1000;

                    // The motion track drives the three animate flags. A track with fewer than two
                    // keyframes never counts as animated.
                    var motionTrack = selectedClipObj.MotionTrack;
                    // This writes to the model: a disabled motion track with two or more keyframes
                    // is switched on while the inspector is loading.
                    if (motionTrack != null && motionTrack.Keyframes.Count > 1 && !motionTrack.Enabled)
                    {
                        motionTrack.Enabled = true;
                    }

                    // Enabled is re-checked here so the earlier auto-enable step can feed into
                    // this condition for the same clip.
                    if (motionTrack != null && motionTrack.Enabled && motionTrack.Keyframes.Count > 1)
                    {
                        // Basic animation counts only if some keyframe departs from identity by
                        // more than 0.01. For example, Scale 1.005 does not count, but Scale 1.02
                        // or PositionX 0.5 does.
                        IsBasicAnimateChecked = motionTrack.Keyframes.Any(k =>
                            Math.Abs(k.PositionX) > 0.01 ||
                            Math.Abs(k.PositionY) > 0.01 ||
                            Math.Abs(k.Scale - 1.0) > 0.01 ||
                            Math.Abs(k.Rotation) > 0.01);

                        // 3D animation uses the same 0.01 tolerance, but against the depth axes,
                        // with ScaleZ measured from 1.0. IsAnimateChecked below is true if either
                        // group moved.
                        Is3DAnimateChecked = motionTrack.Keyframes.Any(k =>
                            Math.Abs(k.RotationX) > 0.01 ||
                            Math.Abs(k.RotationY) > 0.01 ||
                            Math.Abs(k.RotationZ) > 0.01 ||
                            Math.Abs(k.ScaleZ - 1.0) > 0.01 ||
                            Math.Abs(k.PositionZ) > 0.01);

                        IsAnimateChecked = IsBasicAnimateChecked || Is3DAnimateChecked;
                    }
                    else
                    {
                        // Without an enabled motion track holding at least two keyframes, all
                        // three animate flags are cleared, so stale flags from the previous clip
                        // never remain.
                        IsBasicAnimateChecked = false;
                        Is3DAnimateChecked = false;
                        IsAnimateChecked = false;
                    }

                    // When animated, the static transform copied above is replaced by the value
                    // interpolated at the current timeline playhead. This keeps the inspector
                    // matching the frame under the playhead.
                    if (IsAnimateChecked)
                    {
                        var localEasingClip = selectedClipObj;
                        if (_timelineViewModel != null)
                        {
                            // Local time is the playhead minus the clip start, clamped to the
                            // clip. For example, playhead 12.5 s with start 10 s and duration 4 s
                            // gives 2.5; playhead 8 s gives 0. The 0.0001 floor keeps the upper
                            // bound positive, so Math.Clamp never sees max below min for a
                            // zero-length clip.
                            double localTime = Math.Clamp((_timelineViewModel.PlayheadPosition - localEasingClip.StartTime).TotalSeconds, 0, Math.Max(0.0001, localEasingClip.Duration.TotalSeconds));
                            var resolved = localEasingClip.ResolveTransform(localTime);
                            
                            PositionX = resolved.PositionX;
                            PositionY = resolved.PositionY;
                            // Resolved scales get the same non-positive fallbacks as the static
                            // path. Scale falls back to 1.0, and ScaleX and ScaleY fall back to
                            // that Scale.
                            Scale = resolved.Scale > 0 ? resolved.Scale : 1.0;
                            // With uniform scaling, X and Y always mirror the resolved Scale,
                            // whatever per-axis values the keyframes hold.
                            ScaleX = localEasingClip.IsUniformScale ? Scale : (resolved.ScaleX > 0 ? resolved.ScaleX : Scale);
                            ScaleY = localEasingClip.IsUniformScale ? Scale : (resolved.ScaleY > 0 ? resolved.ScaleY : Scale);
                            Rotation = resolved.Rotation;
                            RotationX = resolved.RotationX;
                            RotationY = resolved.RotationY;
                            RotationZ = resolved.RotationZ;
                            ScaleZ = resolved.ScaleZ > 0 ? resolved.ScaleZ : 1.0;
                            PositionZ = resolved.PositionZ;
                        }
                    }

                    // Crop values are always the clip's static ones. The crop track is not
                    // resolved at the playhead here.
                    CropLeft = selectedClipObj.CropLeft;
                    CropTop = selectedClipObj.CropTop;
                    CropRight = selectedClipObj.CropRight;
                    CropBottom = selectedClipObj.CropBottom;
                    CropCornerRadius = selectedClipObj.CropCornerRadius;
                    CropRotation = selectedClipObj.CropRotation;
                    CropFeather = selectedClipObj.CropFeather;
                    var cropTrack = selectedClipObj.CropTrack;
                    // Crop counts as animated only if the track exists, has keyframes, is enabled
                    // and holds more than one keyframe. A single crop keyframe leaves
                    // IsCropAnimated false.
                    IsCropAnimated = cropTrack != null && cropTrack.HasKeyframes && cropTrack.Enabled && selectedClipObj.CropTrack.Keyframes.Count > 1;

                    // These notifications are raised explicitly for the three core transform
                    // properties after both the static copy and the optional playhead resolve have
                    // run.
                    OnPropertyChanged(nameof(PositionX));
                    OnPropertyChanged(nameof(PositionY));
                    OnPropertyChanged(nameof(Scale));

                    Opacity = selectedClipObj.Opacity;
                    // An empty or null blend mode falls back to OpacityBlendMode.
                    SelectedBlendMode = string.IsNullOrEmpty(selectedClipObj.BlendMode) ? OpacityBlendMode : selectedClipObj.BlendMode;
                    IsFlippedHorizontally = selectedClipObj.IsFlipH;
                    IsFlippedVertically = selectedClipObj.IsFlipV;
                    // A non-positive speed falls back to 1.0, so the inspector never shows a zero
                    // or negative speed.
                    Speed = selectedClipObj.Speed > 0 ? selectedClipObj.Speed : 1.0;
                    IsReversed = selectedClipObj.IsReversed;
                    Volume = selectedClipObj.Volume;
                    Pan = selectedClipObj.Pan;
                    FadeInSeconds = selectedClipObj.FadeInDuration.TotalSeconds;
                    FadeOutSeconds = selectedClipObj.FadeOutDuration.TotalSeconds;

                    SelectedFilter = selectedClipObj.Filter;

                    // Effect lists are rebuilt for this clip before the available-effects list is
                    // filtered. That filter depends only on whether the clip is an adjustment
                    // clip.
                    RebuildEffectsLists(selectedClipObj);
                    UpdateAvailableEffectsList(selectedClipObj.IsAdjustmentClip);

                    // The duration shown is floored at one second. For example, a 0.4 s clip shows
                    // 1.0.
                    SelectedClipDurationSeconds = Math.Max(1.0, selectedClipObj.Duration.TotalSeconds);

                    // A non-zero value on the clip wins; zero falls back to the matching effect
                    // parameter, which defaults to 0.0. For example, Brightness 0 on the clip with
                    // an effect parameter of 0.2 loads 0.2. So a clip value of exactly zero cannot
                    // hide a non-zero effect parameter.
                    Exposure = selectedClipObj.Exposure != 0.0 ? selectedClipObj.Exposure : GetEffectParamValue(selectedClipObj, "Exposure", "Exposure", 0.0);
                    Brightness = selectedClipObj.Brightness != 0.0 ? selectedClipObj.Brightness : GetEffectParamValue(selectedClipObj, "Brightness", "Brightness", 0.0);
                    Contrast = selectedClipObj.Contrast != 0.0 ? selectedClipObj.Contrast : GetEffectParamValue(selectedClipObj, "Contrast", "Contrast", 0.0);
                    Saturation = selectedClipObj.Saturation != 0.0 ? selectedClipObj.Saturation : GetEffectParamValue(selectedClipObj, "Saturation", "Saturation", 0.0);
                    Gamma = selectedClipObj.Gamma != 0.0 ? selectedClipObj.Gamma : GetEffectParamValue(selectedClipObj, "Gamma", "Gamma", 0.0);

                    Highlights = selectedClipObj.Highlights != 0.0 ? selectedClipObj.Highlights : GetEffectParamValue(selectedClipObj, "Highlights", "Highlights", 0.0);
                    Midtones = selectedClipObj.Midtones != 0.0 ? selectedClipObj.Midtones : GetEffectParamValue(selectedClipObj, "Midtones", "Midtones", 0.0);
                    Shadows = selectedClipObj.Shadows != 0.0 ? selectedClipObj.Shadows : GetEffectParamValue(selectedClipObj, "Shadows", "Shadows", 0.0);
                    Temperature = selectedClipObj.Temperature != 0.0 ? selectedClipObj.Temperature : GetEffectParamValue(selectedClipObj, "Temperature", "Temperature", 0.0);
                    Tint = selectedClipObj.Tint != 0.0 ? selectedClipObj.Tint : GetEffectParamValue(selectedClipObj, "Tint", "Tint", 0.0);
                    Hue = selectedClipObj.Hue != 0.0 ? selectedClipObj.Hue : GetEffectParamValue(selectedClipObj, "Hue", "Hue", 0.0);
                    // From Whites onward, values are copied directly with no effect-parameter
                    // fallback.
                    Whites = selectedClipObj.Whites;
                    Blacks = selectedClipObj.Blacks;
                    Vibrance = selectedClipObj.Vibrance;
                    LiftHue = selectedClipObj.LiftHue;
                    LiftSat = selectedClipObj.LiftSaturation;
                    LiftLum = selectedClipObj.LiftLuminance;
                    GammaHue = selectedClipObj.GammaHue;
                    GammaSat = selectedClipObj.GammaSaturation;
                    GammaLum = selectedClipObj.GammaLuminance;
                    GainHue = selectedClipObj.GainHue;
                    GainSat = selectedClipObj.GainSaturation;
                    GainLum = selectedClipObj.GainLuminance;
                    OffsetHue = selectedClipObj.OffsetHue;
                    OffsetSat = selectedClipObj.OffsetSaturation;
                    OffsetLum = selectedClipObj.OffsetLuminance;
                    LevelsBlackPoint = selectedClipObj.LevelsBlackPoint;
                    LevelsMidpoint = selectedClipObj.LevelsMidpoint;
                    LevelsWhitePoint = selectedClipObj.LevelsWhitePoint;
                    LevelsOutputBlack = selectedClipObj.LevelsOutputBlack;
                    LevelsOutputWhite = selectedClipObj.LevelsOutputWhite;
                    ColorBalanceRed = selectedClipObj.ColorBalanceRed;
                    ColorBalanceGreen = selectedClipObj.ColorBalanceGreen;
                    ColorBalanceBlue = selectedClipObj.ColorBalanceBlue;
                    CurvesShadows = selectedClipObj.CurvesShadows;
                    CurvesMidtones = selectedClipObj.CurvesMidtones;
                    CurvesHighlights = selectedClipObj.CurvesHighlights;
                    // Selective colour values come from the band chosen by
                    // SelectedSelectiveColorIndex. Only that one band is shown at a time.
                    ActiveSelectiveCenterHue = selectedClipObj.GetSelectiveCenterHue(SelectedSelectiveColorIndex);
                    ActiveSelectiveHue = selectedClipObj.GetSelectiveHue(SelectedSelectiveColorIndex);
                    ActiveSelectiveSat = selectedClipObj.GetSelectiveSat(SelectedSelectiveColorIndex);
                    ActiveSelectiveLum = selectedClipObj.GetSelectiveLum(SelectedSelectiveColorIndex);
                    ActiveSelectiveRange = selectedClipObj.GetSelectiveRange(SelectedSelectiveColorIndex);
                    ActiveSelectiveShade = selectedClipObj.GetSelectiveShade(SelectedSelectiveColorIndex);
                    ActiveSelectiveSmooth = selectedClipObj.GetSelectiveSmooth(SelectedSelectiveColorIndex);
                    Grayscale = selectedClipObj.Grayscale;
                    Sepia = selectedClipObj.Sepia;
                    ColorizeHue = selectedClipObj.ColorizeHue;
                    ColorizeSaturation = selectedClipObj.ColorizeSaturation;
                    ColorizeAmount = selectedClipObj.ColorizeAmount;
                    // An empty look name is shown as CreativeNone.
                    CreativeLook = string.IsNullOrEmpty(selectedClipObj.CreativeLook) ? CreativeNone : selectedClipObj.CreativeLook;
                    CreativeLookIntensity = selectedClipObj.CreativeLookIntensity;
                    LutPath = selectedClipObj.LutPath;

                    // Notifications for ColorizeHue and ColorizeSaturation are raised again after
                    // their assignments above.
                    OnPropertyChanged(nameof(ColorizeHue));
                    OnPropertyChanged(nameof(ColorizeSaturation));
                    InvertColors = selectedClipObj.InvertColors;
                    IsColorAdjustBypassed = selectedClipObj.IsColorAdjustBypassed;

                    // These five flags classify the clip. Every tab-visibility and badge decision
                    // below derives from them.
                    bool isAudio = selectedClipObj.HasAudioPresence;
                    bool isVideo = selectedClipObj.HasVisualPresence;
                    bool isGraphic = selectedClipObj.IsGraphic;
                    bool isAdjustment = selectedClipObj.IsAdjustmentClip;
                    bool isVaClip = selectedClipObj.IsVAClip;

                    // Pure audio means audio and nothing else. A clip with both audio and visual
                    // presence is neither pure audio nor pure video.
                    bool isPureAudio = isAudio && !isVideo && !isGraphic && !isAdjustment;
                    // An image is detected from the media item's type. A null MediaItem yields
                    // false through the null-conditional access.
                    bool isPureImageGraphic = isVideo && !isAudio && selectedClipObj.MediaItem?.Type == MediaType.Image;
                    // Pure video excludes images, so an image clip reports isPureImageGraphic and
                    // not isPureVideo.
                    bool isPureVideo = isVideo && !isAudio && !isGraphic && !isAdjustment && !isPureImageGraphic;

                    HasSelectedClip = true;
                    IsAudioClipSelected = isAudio;
                    IsTextClipSelected = selectedClipObj.IsTextGraphic;
                    HasTextSelection = false;
                    IsEditingTextSelection = false;
                    IsShapeClipSelected = selectedClipObj.IsShapeGraphic;
                    // The video flag is also true for VA clips and images, not just pure video.
                    IsVideoClipSelected = isPureVideo || isVaClip || isPureImageGraphic;
                    IsVideoOrMotionClipSelected = isVideo || isAdjustment;
                    IsGraphicSelected = isGraphic;
                    // Adjustment clips count as graphic-free for neither flag: IsNoGraphicSelected
                    // is false for them, just as for graphics.
                    IsNoGraphicSelected = !isGraphic && !isAdjustment;
                    // Adjustment clips get the same visual tabs as video: transform, effects,
                    // colour and transitions.
                    IsTransformTabVisible = isVideo || isAdjustment;
                    IsEffectsTabVisible = isVideo || isAdjustment;
                    // The motion effects tab is hidden in every branch of this method.
                    IsMotionEffectsTabVisible = false;
                    IsAudioTabVisible = isAudio;
                    IsColorTabVisible = isVideo || isAdjustment;
                    IsGraphicsTabVisible = isGraphic;
                    IsTextTabVisible = selectedClipObj.IsTextGraphic;
                    IsShapeTabVisible = selectedClipObj.IsShapeGraphic;
                    IsTransitionsTabVisible = isVideo || isAdjustment;
                    IsSpace3DTabVisible = selectedClipObj.IsSpace3D;
                    IsSpace3D = selectedClipObj.IsSpace3D;
                    Space3DDepth = selectedClipObj.Space3DDepth;
                    // Space3D range limits use the same rule of 10 or less meaning unset, with
                    // per-property defaults. The Space3D scale limit uses MinScaleValue as its
                    // threshold.
                    Space3DDepthRangeLimit = selectedClipObj.Space3DDepthRangeLimit > 10.0 ? selectedClipObj.Space3DDepthRangeLimit : 5000.0;
                    Space3DScale = selectedClipObj.Space3DScale > 0 ? selectedClipObj.Space3DScale : 1.0;
                    Space3DScaleRangeLimit = selectedClipObj.Space3DScaleRangeLimit > MinScaleValue ? selectedClipObj.Space3DScaleRangeLimit : 2.0;
                    Space3DPosX = selectedClipObj.Space3DPosX;
                    Space3DPosXRangeLimit = selectedClipObj.Space3DPosXRangeLimit > 10.0 ? selectedClipObj.Space3DPosXRangeLimit : 1920.0;
                    Space3DPosY = selectedClipObj.Space3DPosY;
                    Space3DPosYRangeLimit = selectedClipObj.Space3DPosYRangeLimit > 10.0 ? selectedClipObj.Space3DPosYRangeLimit : 5000.0;
                    Space3DPosZ = selectedClipObj.Space3DPosZ;
                    Space3DPosZRangeLimit = selectedClipObj.Space3DPosZRangeLimit > 10.0 ? selectedClipObj.Space3DPosZRangeLimit : 5000.0;
                    Space3DRotationX = selectedClipObj.Space3DRotationX;
                    Space3DRotationXRangeLimit = selectedClipObj.Space3DRotationXRangeLimit > 10.0 ? selectedClipObj.Space3DRotationXRangeLimit : 360.0;
                    Space3DRotationY = selectedClipObj.Space3DRotationY;
                    Space3DRotationYRangeLimit = selectedClipObj.Space3DRotationYRangeLimit > 10.0 ? selectedClipObj.Space3DRotationYRangeLimit : 360.0;
                    Space3DRotationZ = selectedClipObj.Space3DRotationZ;
                    Space3DRotationZRangeLimit = selectedClipObj.Space3DRotationZRangeLimit > 10.0 ? selectedClipObj.Space3DRotationZRangeLimit : 360.0;

                    CameraPosX = selectedClipObj.CameraPosX;
                    CameraPosXRangeLimit = selectedClipObj.CameraPosXRangeLimit > 10.0 ? selectedClipObj.CameraPosXRangeLimit : 5000.0;
                    // A camera Y of exactly 0.0 is treated as unset and loads as 800.0, so a
                    // camera placed at Y 0 is shown at 800.
                    CameraPosY = selectedClipObj.CameraPosY != 0.0 ? selectedClipObj.CameraPosY : 800.0;
                    CameraPosYRangeLimit = selectedClipObj.CameraPosYRangeLimit > 10.0 ? selectedClipObj.CameraPosYRangeLimit : 5000.0;
                    CameraPosZ = selectedClipObj.CameraPosZ;
                    CameraPosZRangeLimit = selectedClipObj.CameraPosZRangeLimit > 10.0 ? selectedClipObj.CameraPosZRangeLimit : 5000.0;
                    CameraPitch = selectedClipObj.CameraPitch;
                    CameraPitchRangeLimit = selectedClipObj.CameraPitchRangeLimit > 10.0 ? selectedClipObj.CameraPitchRangeLimit : 360.0;
                    CameraYaw = selectedClipObj.CameraYaw;
                    CameraYawRangeLimit = selectedClipObj.CameraYawRangeLimit > 10.0 ? selectedClipObj.CameraYawRangeLimit : 360.0;
                    CameraRoll = selectedClipObj.CameraRoll;
                    CameraRollRangeLimit = selectedClipObj.CameraRollRangeLimit > 10.0 ? selectedClipObj.CameraRollRangeLimit : 360.0;
                    ScenePitch = selectedClipObj.ScenePitch;
                    ScenePitchRangeLimit = selectedClipObj.ScenePitchRangeLimit > 10.0 ? selectedClipObj.ScenePitchRangeLimit : 360.0;
                    SceneYaw = selectedClipObj.SceneYaw;
                    SceneYawRangeLimit = selectedClipObj.SceneYawRangeLimit > 10.0 ? selectedClipObj.SceneYawRangeLimit : 360.0;
                    SceneRoll = selectedClipObj.SceneRoll;
                    SceneRollRangeLimit = selectedClipObj.SceneRollRangeLimit > 10.0 ? selectedClipObj.SceneRollRangeLimit : 360.0;
                    CameraAnchorPoint = selectedClipObj.CameraAnchorPoint;
                    // A non-positive field of view or focal length loads as 68.0 or 50. Focus
                    // distance and aperture fall back to the CameraKeyframe defaults.
                    CameraFov = selectedClipObj.CameraFov > 0 ? selectedClipObj.CameraFov : 68.0;
                    CameraFocalLength = selectedClipObj.CameraFocalLength > 0 ? selectedClipObj.CameraFocalLength : 50;
                    // Auto-centre is always switched off on selection, whatever the clip holds.
                    CameraAutoCenter = false;
                    CameraDofEnabled = selectedClipObj.CameraDofEnabled;
                    CameraFocusDistance = selectedClipObj.CameraFocusDistance != 0.0 ? selectedClipObj.CameraFocusDistance : CameraKeyframe.DefaultFocusDistance;
                    CameraBlurAmount = selectedClipObj.CameraBlurAmount > 0 ? selectedClipObj.CameraBlurAmount : CameraKeyframe.DefaultAperture;
                    CameraApertureChangeBlur = selectedClipObj.CameraApertureChangeBlur;
                    CameraApertureChangeLight = selectedClipObj.CameraApertureChangeLight;

                    // Space3DMaxScaleRatio is not assigned in this method. This line is its only
                    // change notification here, so it updates once the Space3D values are in
                    // place.
                    OnPropertyChanged(nameof(Space3DDepthRangeLimit));
                    OnPropertyChanged(nameof(Space3DMaxScaleRatio));
                    OnPropertyChanged(nameof(Space3DPosXRangeLimit));
                    OnPropertyChanged(nameof(Space3DPosYRangeLimit));
                    OnPropertyChanged(nameof(Space3DPosZRangeLimit));
                    OnPropertyChanged(nameof(Space3DRotationXRangeLimit));
                    OnPropertyChanged(nameof(Space3DRotationYRangeLimit));
                    OnPropertyChanged(nameof(Space3DRotationZRangeLimit));
                    // Camera keyframe items are rebuilt after all camera and scene values are set,
                    // so they see the new clip's values.
                    RefreshCameraKeyframeItems();

                    IsFocusOnTargetObject = selectedClipObj.IsFocusOnTargetObject;
                    // Focus target options are refreshed before UpdateFocusOnTarget, which runs
                    // only when the clip has focus-on-target switched on.
                    RefreshFocusTargetOptions();
                    if (IsFocusOnTargetObject)
                    {
                        UpdateFocusOnTarget();
                    }

                    OnPropertyChanged(nameof(IsSpace3D));
                    OnPropertyChanged(nameof(Space3DScale));
                    OnPropertyChanged(nameof(Space3DPosZ));
                    OnPropertyChanged(nameof(Space3DRotationX));

                    // Detaching audio is offered only for VA clips.
                    CanDetachAudioFromInspector = isVaClip;

                    // The first matching case sets the badge. VA is checked before audio, so a VA
                    // clip never gets the audio badge. A clip matching none of the cases gets the
                    // last badge.
                    if (isVaClip)
                    {
                        SelectedClipTypeBadgeText = "VA";
                        SelectedClipTypeBadgeBrushHex = "#1F7A8C";
                    }
                    else if (isPureAudio || selectedClipObj.IsAudioClip)
                    {
                        SelectedClipTypeBadgeText = "Aud";
                        SelectedClipTypeBadgeBrushHex = "#246b7a";
                    }
                    else if (isPureVideo)
                    {
                        SelectedClipTypeBadgeText = "Vid";
                        SelectedClipTypeBadgeBrushHex = "#1F7A8C";
                    }
                    else if (isPureImageGraphic)
                    {
                        SelectedClipTypeBadgeText = "Img";
                        SelectedClipTypeBadgeBrushHex = "#7a5200";
                    }
                    else if (selectedClipObj.IsTextGraphic)
                    {
                        SelectedClipTypeBadgeText = "Txt";
                        SelectedClipTypeBadgeBrushHex = "#820F2E";
                    }
                    else if (selectedClipObj.IsShapeGraphic)
                    {
                        SelectedClipTypeBadgeText = "Shp";
                        SelectedClipTypeBadgeBrushHex = "#0F6B3C";
                    }
                    else if (isAdjustment)
                    {
                        SelectedClipTypeBadgeText = "AdJ";
                        SelectedClipTypeBadgeBrushHex = "#56C6D4";
                    }
                    else
                    {
                        SelectedClipTypeBadgeText = "Grx";
                        SelectedClipTypeBadgeBrushHex = "#3b0d19";
                    }

                    // These run after the visibility flags above are set, so the chosen tab and
                    // fit state reflect the new clip type.
                    EnsureValidSelectedTab(selectedClipObj);
                    RefreshFitToProjectState(selectedClipObj);

                    // Text and shape graphics load their own property groups. A graphic of any
                    // other kind, or a clip without GraphicData, leaves these panel values as they
                    // were.
                    if (selectedClipObj.GraphicData != null)
                    {
                        var gfx = selectedClipObj.GraphicData;
                        if (gfx.Kind == GraphicKind.Text)
                        {
                            // The text runs are ensured before the display text is read. A blank
                            // font family falls back to DefaultGraphicFontFamily.
                            gfx.EnsureTextRuns();
                            TextContent = gfx.GetDisplayText();
                            SelectedFontFamily = string.IsNullOrWhiteSpace(gfx.FontFamily) ? DefaultGraphicFontFamily : gfx.FontFamily;
                            FontSize = gfx.FontSize;
                            FontColorHex = gfx.FontColorHex;
                            IsBold = gfx.IsBold;
                            IsItalic = gfx.IsItalic;
                            TextAlignment = gfx.TextAlignment;
                            HasOutline = gfx.HasOutline;
                            OutlineColorHex = gfx.OutlineColorHex;
                            OutlineThickness = gfx.OutlineThickness;
                            HasTextOutline = gfx.HasTextOutline;
                            TextOutlineColorHex = gfx.TextOutlineColorHex;
                            TextOutlineThickness = gfx.TextOutlineThickness;
                            Tracking = gfx.Tracking;
                            LineSpacing = gfx.LineSpacing;
                            AnimationType = gfx.AnimationType;
                            AnimationExitType = gfx.AnimationExitType;
                            AnimationEndPercent = gfx.AnimationEndPercent;
                            AnimationExitStartPercent = gfx.AnimationExitStartPercent;
                            TypingMode = gfx.TypingMode;
                            AnimationFadeInOut = gfx.AnimationFadeInOut;
                            AnimationFadeOut = gfx.AnimationFadeOut;
                            HasBackground = gfx.HasBackground;
                            BackgroundColorHex = gfx.BackgroundColorHex;
                            BackgroundOpacity = gfx.BackgroundOpacity;
                            CornerRadius = gfx.CornerRadius;
                            Padding = gfx.Padding;
                            UseRichText = gfx.UseRichText;
                        }
                        else if (gfx.Kind == GraphicKind.Shape)
                        {
                            ShapeType = gfx.ShapeType;
                            ShapeWidth = gfx.ShapeWidth;
                            ShapeHeight = gfx.ShapeHeight;
                            // Fill colour falls back in order: the graphic's fill, then the clip's
                            // ColorHex, then DefaultShapeFillHex. Whitespace-only strings count as
                            // blank.
                            ShapeFillColorHex = !string.IsNullOrWhiteSpace(gfx.FillColorHex)
                                ? gfx.FillColorHex
                                : !string.IsNullOrWhiteSpace(selectedClipObj.ColorHex)
                                    ? selectedClipObj.ColorHex
                                    : DefaultShapeFillHex;
                            ShapeStrokeColorHex = !string.IsNullOrWhiteSpace(gfx.StrokeColorHex) ? gfx.StrokeColorHex : DefaultShapeStrokeHex;
                            ShapeStrokeThickness = gfx.StrokeThickness;
                            ShapeCornerRadius = gfx.ShapeCornerRadius;
                        }
                    }
                }
                finally
                {
                    // Clearing _clipSnapshots here drops any snapshots taken while these values
                    // were loading. It runs whether the load completed or threw.
                    _clipSnapshots.Clear();
                    _isLoadingFromModel = false;
                }
            }
            else if (selectedClips.Count > 1)
            {
                // The timeline's own SelectedClip is the primary clip when it is set; otherwise
                // the first selected clip found across tracks is used. All shared values below
                // come from this one clip.
                var primaryClip = _timelineViewModel.SelectedClip ?? selectedClips[0];
                
                // Ensure primary template is initialized for preview (non-destructively)
                if (primaryClip != null && (primaryClip.HasVisualPresence || primaryClip.IsAdjustmentClip))
                {
                    // Visual and adjustment primaries get a default transformation effect before
                    // the effect lists are built, so a transform view exists to select later.
                    primaryClip.EnsureDefaultTransformationEffect();
                }

                // Hooks move to the primary clip only. The other selected clips are not
                // subscribed.
                if (previousClip != primaryClip)
                {
                    UnhookEffectEvents(previousClip);
                    HookEffectEvents(primaryClip);
                }
                TargetClip = primaryClip;
                // Any previously selected effect is dropped. The fallback search near the end of
                // the branch may select a new one.
                SelectedVideoEffect = null;
                IsBasicAnimateChecked = false;
                Is3DAnimateChecked = false;
                IsAnimateChecked = false;
                IsCropAnimated = false;
                IsBasicAnimateChecked = false;
                Is3DAnimateChecked = false;
                IsAnimateChecked = false;
                RebuildEffectsLists(primaryClip);

                IsTransformEnabled = true;
                // The message carries the selection size. For example, three clips give
                // "Transforming 3 clips...".
                TransformStatusMessage = $"Transforming {selectedClips.Count} clips...";

                _isLoadingFromModel = true;
                try
                {
                    PositionX = primaryClip.PositionX;
                    PositionY = primaryClip.PositionY;
                    // Scale falls back to 1.0; ScaleX and ScaleY fall back to Scale and then to
                    // 1.0. For example, ScaleX 0 with Scale 0 gives 1.0.
                    Scale = primaryClip.Scale > 0 ? primaryClip.Scale : 1.0;
                    ScaleX = primaryClip.ScaleX > 0 ? primaryClip.ScaleX : (primaryClip.Scale > 0 ? primaryClip.Scale : 1.0);
                    ScaleY = primaryClip.ScaleY > 0 ? primaryClip.ScaleY : (primaryClip.Scale > 0 ? primaryClip.Scale : 1.0);
                    IsUniformScale = primaryClip.IsUniformScale;
                    IsCropBeforeTransform = primaryClip.IsCropBeforeTransform;
                    Rotation = primaryClip.Rotation;
                    RotationX = primaryClip.RotationX;
                    RotationY = primaryClip.RotationY;
                    RotationZ = primaryClip.RotationZ;
                    ScaleZ = primaryClip.ScaleZ > 0 ? primaryClip.ScaleZ : 1.0;
                    PositionZ = primaryClip.PositionZ;
                    IsAnimateChecked = false;
                    Opacity = primaryClip.Opacity;
                    // Only a null blend mode falls back here; an empty string is kept as it
                    // stands.
                    SelectedBlendMode = primaryClip.BlendMode ?? OpacityBlendMode;
                    Speed = primaryClip.Speed > 0 ? primaryClip.Speed : 1.0;
                    // A flip shows as on only when every selected clip is flipped. A mixed
                    // selection shows it off.
                    IsFlippedHorizontally = selectedClips.All(c => c.IsFlipH);
                    IsFlippedVertically = selectedClips.All(c => c.IsFlipV);

                    // Crop is shown as all zeros for a multi-selection, not as the primary clip's
                    // crop.
                    CropLeft = 0.0;
                    CropTop = 0.0;
                    CropRight = 0.0;
                    CropBottom = 0.0;
                    CropCornerRadius = 0.0;
                    CropRotation = 0.0;
                    IsCropAnimated = false;
                    IsBasicAnimateChecked = false;
                    Is3DAnimateChecked = false;
                    IsAnimateChecked = false;
                    IsBasicAnimateChecked = false;
                    Is3DAnimateChecked = false;
                    IsAnimateChecked = false;

                    // Text and shape values again come from the primary clip only. Here the text
                    // is read from TextContent, and the font family is taken as stored.
                    if (primaryClip.GraphicData != null)
                    {
                        var gfx = primaryClip.GraphicData;
                        if (gfx.Kind == GraphicKind.Text)
                        {
                            TextContent = gfx.TextContent;
                            SelectedFontFamily = gfx.FontFamily;
                            FontSize = gfx.FontSize;
                            FontColorHex = gfx.FontColorHex;
                            IsBold = gfx.IsBold;
                            IsItalic = gfx.IsItalic;
                            TextAlignment = gfx.TextAlignment;
                            HasOutline = gfx.HasOutline;
                            OutlineColorHex = gfx.OutlineColorHex;
                            OutlineThickness = gfx.OutlineThickness;
                            HasTextOutline = gfx.HasTextOutline;
                            TextOutlineColorHex = gfx.TextOutlineColorHex;
                            TextOutlineThickness = gfx.TextOutlineThickness;
                            Tracking = gfx.Tracking;
                            LineSpacing = gfx.LineSpacing;
                            AnimationType = gfx.AnimationType;
                            AnimationExitType = gfx.AnimationExitType;
                            AnimationEndPercent = gfx.AnimationEndPercent;
                            AnimationExitStartPercent = gfx.AnimationExitStartPercent;
                            TypingMode = gfx.TypingMode;
                            AnimationFadeInOut = gfx.AnimationFadeInOut;
                            AnimationFadeOut = gfx.AnimationFadeOut;
                            HasBackground = gfx.HasBackground;
                            BackgroundColorHex = gfx.BackgroundColorHex;
                            BackgroundOpacity = gfx.BackgroundOpacity;
                            CornerRadius = gfx.CornerRadius;
                            Padding = gfx.Padding;
                            UseRichText = gfx.UseRichText;
                        }
                        else if (gfx.Kind == GraphicKind.Shape)
                        {
                            ShapeType = gfx.ShapeType;
                            ShapeWidth = gfx.ShapeWidth;
                            ShapeHeight = gfx.ShapeHeight;
                            ShapeFillColorHex = !string.IsNullOrWhiteSpace(gfx.FillColorHex)
                                ? gfx.FillColorHex
                                : !string.IsNullOrWhiteSpace(primaryClip.ColorHex)
                                    ? primaryClip.ColorHex
                                    : DefaultShapeFillHex;
                            ShapeStrokeColorHex = !string.IsNullOrWhiteSpace(gfx.StrokeColorHex) ? gfx.StrokeColorHex : DefaultShapeStrokeHex;
                            ShapeStrokeThickness = gfx.StrokeThickness;
                            ShapeCornerRadius = gfx.ShapeCornerRadius;
                        }
                    }

                    HasSelectedClip = true;

                    // Most tab flags use Any, so a tab appears if at least one selected clip needs
                    // it. Adjustment clips count toward the video flag.
                    bool isAudioMulti = selectedClips.Any(c => c.HasAudioPresence);
                    bool isVideoMulti = selectedClips.Any(c => c.HasVisualPresence || c.IsAdjustmentClip);
                    bool isGraphicMulti = selectedClips.Any(c => c.IsGraphic);
                    bool isAdjustmentMulti = selectedClips.Any(c => c.IsAdjustmentClip);

                    // The video flag here requires a media item of type Video. Images, graphics
                    // and adjustment clips do not set it.
                    IsVideoClipSelected = selectedClips.Any(c => c.MediaItem?.Type == MediaType.Video);
                    IsVideoOrMotionClipSelected = isVideoMulti;
                    IsAudioClipSelected = isAudioMulti;
                    // These flags use All, while the text and shape tabs below use Any. For
                    // example, text plus shape selected gives both selected-flags false but both
                    // tabs visible.
                    IsTextClipSelected = selectedClips.All(c => c.IsTextGraphic);
                    IsShapeClipSelected = selectedClips.All(c => c.IsShapeGraphic);
                    IsGraphicSelected = isGraphicMulti;
                    IsNoGraphicSelected = !isGraphicMulti && !isAdjustmentMulti;
                    IsTransformTabVisible = isVideoMulti;
                    IsEffectsTabVisible = isVideoMulti;
                    IsMotionEffectsTabVisible = false;
                    IsAudioTabVisible = isAudioMulti;
                    IsColorTabVisible = isVideoMulti;
                    IsGraphicsTabVisible = isGraphicMulti;
                    IsTextTabVisible = selectedClips.Any(c => c.IsTextGraphic);
                    IsShapeTabVisible = selectedClips.Any(c => c.IsShapeGraphic);
                    IsTransitionsTabVisible = isVideoMulti;
                    IsSpace3DTabVisible = selectedClips.Any(c => c.IsSpace3D);
                    // The effects list is limited to adjustment effects only when every selected
                    // clip is an adjustment clip.
                    UpdateAvailableEffectsList(selectedClips.All(c => c.IsAdjustmentClip));
                    CanDetachAudioFromInspector = selectedClips.Any(c => c.IsVAClip);

                    // For example, three selected clips show the badge "3 Clips" with the shared
                    // colour.
                    SelectedClipTypeBadgeText = $"{selectedClips.Count} Clips";
                    SelectedClipTypeBadgeBrushHex = "#1F7A8C";

                    RefreshFitToProjectState(primaryClip);

                    // A view effect is preselected from the primary clip's rebuilt list. It is the
                    // first effect that is a transformation or matches either built-in name,
                    // compared without regard to case.
                    var fallbackViewEffect = ActiveVideoEffects.FirstOrDefault(e =>
                        e.IsTransformation || 
                        string.Equals(e.Name, ClipEffect.BuiltInColorAdjustName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(e.Name, ClipEffect.BuiltInLoveIsLoveName, StringComparison.OrdinalIgnoreCase)
                    );
                    if (fallbackViewEffect != null)
                    {
                        SelectedVideoEffect = fallbackViewEffect;
                        fallbackViewEffect.IsSelected = true;
                    }

                    // The tab is picked after all visibility flags are set, so the first visible
                    // tab matches the selection.
                    SelectedTab = GetFirstVisibleTab();
                }
                finally
                {
                    _clipSnapshots.Clear();
                    _isLoadingFromModel = false;
                }
            }
            else
            {
                // With nothing selected, the hooks come off the old clip and TargetClip is nulled.
                // That lets the edit-time block below save the old clip's time without restoring
                // anything.
                UnhookEffectEvents(previousClip);
                HasSelectedClip = false;
                TargetClip = null;
                
                RebuildEffectsLists(null);

                IsTransformEnabled = false;
                IsVideoClipSelected = false;
                IsVideoOrMotionClipSelected = false;
                IsAudioClipSelected = false;
                IsTextClipSelected = false;
                HasTextSelection = false;
                IsEditingTextSelection = false;
                IsShapeClipSelected = false;
                IsGraphicSelected = false;
                IsNoGraphicSelected = true;
                CropLeft = 0.0;
                CropTop = 0.0;
                CropRight = 0.0;
                CropBottom = 0.0;
                CropCornerRadius = 0.0;
                CropRotation = 0.0;
                IsCropAnimated = false;
                IsBasicAnimateChecked = false;
                Is3DAnimateChecked = false;
                IsAnimateChecked = false;
                IsBasicAnimateChecked = false;
                Is3DAnimateChecked = false;
                IsAnimateChecked = false;
                IsTransformTabVisible = false;
                IsEffectsTabVisible = false;
                IsMotionEffectsTabVisible = false;
                IsAudioTabVisible = false;
                IsColorTabVisible = false;
                IsGraphicsTabVisible = false;
                IsTextTabVisible = false;
                IsShapeTabVisible = false;
                IsSpace3DTabVisible = false;
                UpdateAvailableEffectsList(false);
                CanDetachAudioFromInspector = false;
                // The badge text is emptied. The badge colour is left as it was.
                SelectedClipTypeBadgeText = string.Empty;
                TransformStatusMessage = "No clip selected";
            }

            // The keyframe panels refresh after every branch, including the empty one, so they
            // always reflect the new TargetClip.
            RefreshMotionKeyframeItems();
            RefreshDeformKeyframeItems();
            RefreshCropKeyframeItems();
            RefreshInlineKeyframeProperties();

            // Edit times are saved and restored only when the target actually changed. Reselecting
            // the same clip keeps the current edit times untouched.
            if (previousClip != TargetClip)
            {
                if (previousClip != null)
                {
                    // Each clip's edit time comes from the editor that fits it: camera time for
                    // adjustment clips, Space3D time for Space3D clips, and otherwise the
                    // transformation's edit time, or 0.0 without one. For example, a Space3D clip
                    // at Space3DEditTime 2.4 is stored as 2.4.
                    double currentPlayhead = previousClip.IsAdjustmentClip ? CameraEditTime : (previousClip.IsSpace3D ? Space3DEditTime : (Transformation?.EditTime ?? 0.0));
                    _clipEditTimes[previousClip.Id] = currentPlayhead;
                }
                
                if (TargetClip != null)
                {
                    // The first time a clip is targeted, it has no entry in _clipEditTimes, so every editor
                    // (transform, deform, crop, camera, Space3D and each effect) starts at 0.0.
                    // The 0.0 is also stored, so later visits take the restore branch.
                    if (!_clipEditTimes.TryGetValue(TargetClip.Id, out double nextTime))
                    {
                        nextTime = 0.0;
                        _clipEditTimes[TargetClip.Id] = 0.0;
                        
                        // Each editor is set to zero and then told its playhead moved, so its
                        // dependent values refresh for the new clip.
                        Transformation?.SeekEditTime(0.0);

                        DeformEditTime = 0.0;
                        OnDeformPlayheadPositionChanged(false);

                        CropEditTime = 0.0;
                        OnCropPlayheadPositionChanged(false);

                        CameraEditTime = 0.0;
                        OnCameraPlayheadPositionChanged(false);

                        Space3DEditTime = 0.0;
                        OnSpace3DPlayheadPositionChanged(false);

                        if (TargetClip.Effects != null)
                        {
                            // Every effect on a newly visited clip starts at 0.0, whether or not
                            // it follows the playhead.
                            foreach (var eff in TargetClip.Effects) eff.EditTime = 0.0;
                        }
                    }
                    else
                    {
                        // When a clip is revisited, an editor only gets the stored time if it is
                        // not synced to the playhead and playback is stopped. A synced editor
                        // follows the playhead instead, and moving edit times during playback
                        // would fight the playing position. A null _timelineViewModel counts as not playing.
                        if (!IsTransformSyncPlayhead)
                        {
                            if (!(_timelineViewModel?.IsPlaying ?? false))
                            {
                                // One stored time is shared by all editors. A single value taken
                                // from one editor is restored into transform, deform, crop,
                                // camera, Space3D and the effects.
                                Transformation?.SeekEditTime(nextTime);
                            }
                        }

                        if (!IsDeformSyncPlayhead)
                        {
                            if (!(_timelineViewModel?.IsPlaying ?? false))
                            {
                                DeformEditTime = nextTime;
                                OnDeformPlayheadPositionChanged(false);
                            }
                        }

                        if (!IsCropSyncPlayhead)
                        {
                            if (!(_timelineViewModel?.IsPlaying ?? false))
                            {
                                CropEditTime = nextTime;
                                OnCropPlayheadPositionChanged(false);
                            }
                        }

                        if (!IsCameraSyncPlayhead)
                        {
                            if (!(_timelineViewModel?.IsPlaying ?? false))
                            {
                                CameraEditTime = nextTime;
                                OnCameraPlayheadPositionChanged(false);
                            }
                        }

                        if (!IsSpace3DSyncPlayhead)
                        {
                            if (!(_timelineViewModel?.IsPlaying ?? false))
                            {
                                Space3DEditTime = nextTime;
                                OnSpace3DPlayheadPositionChanged(false);
                            }
                        }

                        if (TargetClip.Effects != null)
                        {
                            foreach (var eff in TargetClip.Effects)
                            {
                                // The sync decision is made per effect through
                                // ShouldSyncEffectPlayhead. Only unsynced effects take the stored
                                // time, and only while playback is stopped.
                                if (!ShouldSyncEffectPlayhead(eff))
                                {
                                    if (!(_timelineViewModel?.IsPlaying ?? false))
                                    {
                                        eff.EditTime = nextTime;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
