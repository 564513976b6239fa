using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Models;
using WelvoVan.Services;
using q;
using System;
using System.Linq;
using WelvoVan.Stores;

namespace WelvoVan.ViewModels;

public partial class InspectorViewModel : ObservableObject, IDisposable
{
        partial void OnCameraPosXChanged(double value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            Space3DLogger.Log(ahb.wko(), $"{ahb.wkp()}{TargetClip?.Name}{ahb.wmr()}{value.ToString(ahb.uzr())}");
            OnSliderDragStart();
            EnsureClipSpace3DEnabled();
            TargetClip.CameraPosX = value;
            if (Math.Abs(value) > CameraPosXRangeLimit)
            {
                CameraPosXRangeLimit = Math.Ceiling(Math.Abs(value) / 500.0) * 500.0;
            }
            if (IsFocusOnTargetObject)
            {
                UpdateFocusOnTarget();
            }
            RecordCameraKeyframeIfActive();
            notifyClipChanged.Invoke();
        }

        partial void OnCameraPosXRangeLimitChanged(double value)
        {
            double num = Math.Max(100.0, Math.Abs(value));
            if (TargetClip != null)
            {
                OnSliderDragStart();
                TargetClip.CameraPosXRangeLimit = num;
            }
            OnPropertyChanged(ahb.wbj());
            OnPropertyChanged(ahb.wbk());
        }

        partial void OnCameraPosYChanged(double value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            Space3DLogger.Log(ahb.wko(), $"{ahb.wkp()}{TargetClip?.Name}{ahb.wms()}{value.ToString(ahb.uzr())}");
            OnSliderDragStart();
            EnsureClipSpace3DEnabled();
            TargetClip.CameraPosY = value;
            if (Math.Abs(value) > CameraPosYRangeLimit)
            {
                CameraPosYRangeLimit = Math.Ceiling(Math.Abs(value) / 500.0) * 500.0;
            }
            if (IsFocusOnTargetObject)
            {
                UpdateFocusOnTarget();
            }
            RecordCameraKeyframeIfActive();
            notifyClipChanged.Invoke();
        }

        partial void OnCameraPosYRangeLimitChanged(double value)
        {
            double num = Math.Max(100.0, Math.Abs(value));
            if (TargetClip != null)
            {
                OnSliderDragStart();
                TargetClip.CameraPosYRangeLimit = num;
            }
            OnPropertyChanged(ahb.wbl());
            OnPropertyChanged(ahb.wbm());
        }

        partial void OnCameraPosZChanged(double value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            Space3DLogger.Log(ahb.wko(), $"{ahb.wkp()}{TargetClip?.Name}{ahb.wmt()}{value.ToString(ahb.uzr())}");
            OnSliderDragStart();
            EnsureClipSpace3DEnabled();
            TargetClip.CameraPosZ = value;
            if (Math.Abs(value) > CameraPosZRangeLimit)
            {
                CameraPosZRangeLimit = Math.Ceiling(Math.Abs(value) / 500.0) * 500.0;
            }
            if (IsFocusOnTargetObject)
            {
                UpdateFocusOnTarget();
            }
            RecordCameraKeyframeIfActive();
            notifyClipChanged.Invoke();
        }

        partial void OnCameraPosZRangeLimitChanged(double value)
        {
            double num = Math.Max(100.0, Math.Abs(value));
            if (TargetClip != null)
            {
                OnSliderDragStart();
                TargetClip.CameraPosZRangeLimit = num;
            }
            OnPropertyChanged(ahb.wbn());
            OnPropertyChanged(ahb.wbo());
        }

        private void OnCameraPitchChangedInternal(double value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            Space3DLogger.Log(ahb.wko(), $"{ahb.wkp()}{TargetClip?.Name}{ahb.wmu()}{value.ToString(ahb.uzr())}{ahb.wkr()}");
            OnSliderDragStart();
            EnsureClipSpace3DEnabled();
            TargetClip.CameraPitch = value;
            RecordCameraKeyframeIfActive();
            notifyClipChanged.Invoke();
        }

        partial void OnCameraPitchRangeLimitChanged(double value)
        {
            double num = Math.Max(10.0, Math.Abs(value));
            if (TargetClip != null)
            {
                TargetClip.CameraPitchRangeLimit = num;
            }
            OnPropertyChanged(ahb.wmv());
            OnPropertyChanged(ahb.wmw());
        }

        private void OnCameraYawChangedInternal(double value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            Space3DLogger.Log(ahb.wko(), $"{ahb.wkp()}{TargetClip?.Name}{ahb.wmx()}{value.ToString(ahb.uzr())}{ahb.wkr()}");
            OnSliderDragStart();
            EnsureClipSpace3DEnabled();
            TargetClip.CameraYaw = value;
            RecordCameraKeyframeIfActive();
            notifyClipChanged.Invoke();
        }

        partial void OnCameraYawRangeLimitChanged(double value)
        {
            double num = Math.Max(10.0, Math.Abs(value));
            if (TargetClip != null)
            {
                TargetClip.CameraYawRangeLimit = num;
            }
            OnPropertyChanged(ahb.wmy());
            OnPropertyChanged(ahb.wmz());
        }

        private void OnCameraRollChangedInternal(double value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            Space3DLogger.Log(ahb.wko(), $"{ahb.wkp()}{TargetClip?.Name}{ahb.wna()}{value.ToString(ahb.uzr())}{ahb.wkr()}");
            OnSliderDragStart();
            EnsureClipSpace3DEnabled();
            TargetClip.CameraRoll = value;
            RecordCameraKeyframeIfActive();
            notifyClipChanged.Invoke();
        }

        partial void OnCameraRollRangeLimitChanged(double value)
        {
            double num = Math.Max(10.0, Math.Abs(value));
            if (TargetClip != null)
            {
                TargetClip.CameraRollRangeLimit = num;
            }
            OnPropertyChanged(ahb.wnb());
            OnPropertyChanged(ahb.wnc());
        }

        private void OnScenePitchChangedInternal(double value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            Space3DLogger.Log(ahb.wko(), $"{ahb.wkp()}{TargetClip?.Name}{ahb.wnd()}{value.ToString(ahb.uzr())}{ahb.wkr()}");
            OnSliderDragStart();
            EnsureClipSpace3DEnabled();
            TargetClip.ScenePitch = value;
            RecordCameraKeyframeIfActive();
            notifyClipChanged.Invoke();
        }

        partial void OnScenePitchRangeLimitChanged(double value)
        {
            double num = Math.Max(10.0, Math.Abs(value));
            if (TargetClip != null)
            {
                TargetClip.ScenePitchRangeLimit = num;
            }
            OnPropertyChanged(ahb.wne());
            OnPropertyChanged(ahb.wnf());
        }

        private void OnSceneYawChangedInternal(double value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            Space3DLogger.Log(ahb.wko(), $"{ahb.wkp()}{TargetClip?.Name}{ahb.wng()}{value.ToString(ahb.uzr())}{ahb.wkr()}");
            OnSliderDragStart();
            EnsureClipSpace3DEnabled();
            TargetClip.SceneYaw = value;
            RecordCameraKeyframeIfActive();
            notifyClipChanged.Invoke();
        }

        partial void OnSceneYawRangeLimitChanged(double value)
        {
            double num = Math.Max(10.0, Math.Abs(value));
            if (TargetClip != null)
            {
                TargetClip.SceneYawRangeLimit = num;
            }
            OnPropertyChanged(ahb.wnh());
            OnPropertyChanged(ahb.wni());
        }

        private void OnSceneRollChangedInternal(double value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            Space3DLogger.Log(ahb.wko(), $"{ahb.wkp()}{TargetClip?.Name}{ahb.wnj()}{value.ToString(ahb.uzr())}{ahb.wkr()}");
            OnSliderDragStart();
            EnsureClipSpace3DEnabled();
            TargetClip.SceneRoll = value;
            RecordCameraKeyframeIfActive();
            notifyClipChanged.Invoke();
        }

        partial void OnSceneRollRangeLimitChanged(double value)
        {
            double num = Math.Max(10.0, Math.Abs(value));
            if (TargetClip != null)
            {
                TargetClip.SceneRollRangeLimit = num;
            }
            OnPropertyChanged(ahb.wnk());
            OnPropertyChanged(ahb.wnl());
        }

        private void OnCameraAnchorPointChangedInternal(double value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            OnSliderDragStart();
            EnsureClipSpace3DEnabled();
            TargetClip.CameraAnchorPoint = value;
            SyncSelectedCameraAnchorOption(value);
            RecordCameraKeyframeIfActive();
            notifyClipChanged.Invoke();
        }

        private void OnCameraFovChangedInternal(double value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            OnSliderDragStart();
            EnsureClipSpace3DEnabled();
            TargetClip.CameraFov = value;
            RecordCameraKeyframeIfActive();
            notifyClipChanged.Invoke();
        }

        private void OnCameraFocalLengthChangedInternal(double value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            OnSliderDragStart();
            EnsureClipSpace3DEnabled();
            TargetClip.CameraFocalLength = value;
            double num = 2.0 * Math.Atan(0.6745 * (50.0 / Math.Max(1.0, value))) * 57.29577951308232;
            TargetClip.CameraFov = Math.Round(num, 1);
            CameraFov = TargetClip.CameraFov;
            RecordCameraKeyframeIfActive();
            notifyClipChanged.Invoke();
        }

        private void OnCameraAutoCenterChangedInternal(bool value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            OnSliderDragStart();
            EnsureClipSpace3DEnabled();
            TargetClip.CameraAutoCenter = value;
            RecordCameraKeyframeIfActive();
            notifyClipChanged.Invoke();
        }

        private void OnCameraDofEnabledChangedInternal(bool value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            EnsureClipSpace3DEnabled();
            TargetClip.CameraDofEnabled = value;
            if (TargetClip.CameraTrack?.Keyframes != null)
            {
                foreach (var keyframe in TargetClip.CameraTrack.Keyframes)
                {
                    keyframe.DofEnabled = value;
                }
                TargetClip.NotifyCameraTrackChanged();
            }
            notifyClipChanged.Invoke();
        }

        private void OnCameraFocusDistanceChangedInternal(double value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            EnsureClipSpace3DEnabled();
            TargetClip.CameraFocusDistance = value;
            if (TargetClip.CameraTrack?.Keyframes != null)
            {
                foreach (var keyframe in TargetClip.CameraTrack.Keyframes)
                {
                    keyframe.FocusDistance = value;
                }
                TargetClip.NotifyCameraTrackChanged();
            }
            notifyClipChanged.Invoke();
        }

        private void OnCameraBlurAmountChangedInternal(double value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            EnsureClipSpace3DEnabled();
            TargetClip.CameraBlurAmount = value;
            if (TargetClip.CameraTrack?.Keyframes != null)
            {
                foreach (var keyframe in TargetClip.CameraTrack.Keyframes)
                {
                    keyframe.BlurAmount = value;
                }
                TargetClip.NotifyCameraTrackChanged();
            }
            notifyClipChanged.Invoke();
        }

        private void OnCameraApertureChangeBlurChangedInternal(bool value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            EnsureClipSpace3DEnabled();
            TargetClip.CameraApertureChangeBlur = value;
            if (TargetClip.CameraTrack?.Keyframes != null)
            {
                foreach (var keyframe in TargetClip.CameraTrack.Keyframes)
                {
                    keyframe.ChangeBlur = value;
                }
                TargetClip.NotifyCameraTrackChanged();
            }
            notifyClipChanged.Invoke();
        }

        private void OnCameraApertureChangeLightChangedInternal(bool value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            EnsureClipSpace3DEnabled();
            TargetClip.CameraApertureChangeLight = value;
            if (TargetClip.CameraTrack?.Keyframes != null)
            {
                foreach (var keyframe in TargetClip.CameraTrack.Keyframes)
                {
                    keyframe.ChangeLight = value;
                }
                TargetClip.NotifyCameraTrackChanged();
            }
            notifyClipChanged.Invoke();
        }

        partial void OnSpeedChanged(double value)
        {
            // Both checks are needed because NaN is not infinite and infinity is not NaN.
            if (double.IsInfinity(value) || double.IsNaN(value))
            {
                // Reports through ExceptionStore instead of throwing, so the setter never fails and
                // binding keeps working.
                ExceptionStore.AddException(new Exception("Speed cannot be infinity or NaN."));
            }
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            double num = Math.Clamp(Math.Round(value, 2), MinScaleValue, 10.0);
            double num2 = ((TargetClip.Speed > 0.0) ? TargetClip.Speed : 1.0);
            BeginEdit(ahb.wnm());
            TargetClip.Speed = num;
            if (TargetClip.MediaItem != null && TargetClip.MediaItem.Duration > TimeSpan.Zero)
            {
                TimeSpan time = TargetClip.Duration;
                TimeSpan time2 = TimeSpan.FromSeconds(time.TotalSeconds * (num2 / num));
                TimeSpan t = TimeSpan.FromSeconds((TargetClip.MediaItem.Duration - TargetClip.SourceStartTime).TotalSeconds / num);
                if (time2 > t)
                {
                    time2 = t;
                }
                if (time2 < TimeSpan.FromSeconds(0.05))
                {
                    time2 = TimeSpan.FromSeconds(0.05);
                }
                TargetClip.Duration = time2;
                editor.RefreshFilmstrip(TargetClip);
                editor.UpdateTimelineDuration();
                editor.NotifyClipModified();
            }
            notifyClipChanged.Invoke();
        }

        partial void OnIsReversedChanged(bool value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            BeginEdit(value ? ahb.wno() : ahb.wnn());
            TargetClip.IsReversed = value;
            notifyClipChanged.Invoke();
        }

        partial void OnVolumeChanged(double value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            OnSliderDragStart();
            TargetClip.Volume = Math.Clamp(value, 0.0, 2.0);
            notifyClipChanged.Invoke();
        }

        partial void OnPanChanged(double value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            OnSliderDragStart();
            TargetClip.Pan = Math.Clamp(value, -1.0, 1.0);
            notifyClipChanged.Invoke();
        }

        partial void OnFadeInSecondsChanged(double value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            OnSliderDragStart();
            TargetClip.FadeInDuration = TimeSpan.FromSeconds(Math.Max(0.0, value));
            notifyClipChanged.Invoke();
        }

        partial void OnFadeOutSecondsChanged(double value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            OnSliderDragStart();
            TargetClip.FadeOutDuration = TimeSpan.FromSeconds(Math.Max(0.0, value));
            notifyClipChanged.Invoke();
        }

        partial void OnIsNoiseReductionEnabledChanged(bool value)
        {
            if (isSyncing)
            {
                return;
            }
            if (!IsAudioEffectApplicable)
            {
                isSyncing = true;
                IsNoiseReductionEnabled = false;
                isSyncing = false;
            }
            else
            {
                ToggleAudioEffect(ahb.wfg(), value);
            }
        }

        partial void OnIsEnhanceAudioEnabledChanged(bool value)
        {
            if (isSyncing)
            {
                return;
            }
            if (!IsAudioEffectApplicable)
            {
                isSyncing = true;
                IsEnhanceAudioEnabled = false;
                isSyncing = false;
            }
            else
            {
                ToggleAudioEffect(ahb.wfi(), value);
            }
        }

        partial void OnIsReverbEnabledChanged(bool value)
        {
            if (isSyncing)
            {
                return;
            }
            if (!IsAudioEffectApplicable)
            {
                isSyncing = true;
                IsReverbEnabled = false;
                isSyncing = false;
            }
            else
            {
                ToggleAudioEffect(ahb.wfk(), value);
            }
        }

        partial void OnIsDelayEnabledChanged(bool value)
        {
            if (isSyncing)
            {
                return;
            }
            if (!IsAudioEffectApplicable)
            {
                isSyncing = true;
                IsDelayEnabled = false;
                isSyncing = false;
            }
            else
            {
                ToggleAudioEffect(ahb.wfl(), value);
            }
        }

        partial void OnIsPitchShifterEnabledChanged(bool value)
        {
            if (isSyncing)
            {
                return;
            }
            if (!IsAudioEffectApplicable)
            {
                isSyncing = true;
                IsPitchShifterEnabled = false;
                isSyncing = false;
            }
            else
            {
                ToggleAudioEffect(ahb.wfj(), value);
            }
        }

        partial void OnIsEqualizerEnabledChanged(bool value)
        {
            if (isSyncing)
            {
                return;
            }
            if (!IsAudioEffectApplicable)
            {
                isSyncing = true;
                IsEqualizerEnabled = false;
                isSyncing = false;
            }
            else
            {
                ToggleAudioEffect(ahb.wfm(), value);
            }
        }

        partial void OnIsVolumeEnhancerEnabledChanged(bool value)
        {
            if (isSyncing)
            {
                return;
            }
            if (!IsAudioEffectApplicable)
            {
                isSyncing = true;
                IsVolumeEnhancerEnabled = false;
                isSyncing = false;
            }
            else
            {
                ToggleAudioEffect(ahb.wfh(), value);
            }
        }

        partial void OnSelectedFilterChanged(string value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            RecordSnapshotBeforeEdit();
            TargetClip.Filter = value;
            notifyClipChanged.Invoke();
            CommitSnapshotAfterEdit(ahb.wnp(), false);
        }

        partial void OnSelectedTransformSubTabIndexChanged(int value)
        {
            OnPropertyChanged(ahb.wbe());
        }

        partial void OnIsColorAdjustBypassedChanged(bool value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            RecordSnapshotBeforeEdit();
            TargetClip.IsColorAdjustBypassed = value;
            notifyClipChanged.Invoke();
            CommitSnapshotAfterEdit(value ? ahb.wnr() : ahb.wnq(), false);
        }

        partial void OnBrightnessChanged(double value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            OnSliderDragStart();
            TargetClip.Brightness = value;
            notifyClipChanged.Invoke();
        }

        partial void OnContrastChanged(double value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            OnSliderDragStart();
            TargetClip.Contrast = value;
            notifyClipChanged.Invoke();
        }

        partial void OnExposureChanged(double value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            OnSliderDragStart();
            TargetClip.Exposure = value;
            notifyClipChanged.Invoke();
        }

        partial void OnGammaChanged(double value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            OnSliderDragStart();
            TargetClip.Gamma = value;
            notifyClipChanged.Invoke();
        }

        partial void OnHighlightsChanged(double value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            OnSliderDragStart();
            TargetClip.Highlights = value;
            notifyClipChanged.Invoke();
        }

        partial void OnMidtonesChanged(double value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            OnSliderDragStart();
            TargetClip.Midtones = value;
            notifyClipChanged.Invoke();
        }

        partial void OnShadowsChanged(double value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            OnSliderDragStart();
            TargetClip.Shadows = value;
            notifyClipChanged.Invoke();
        }

        partial void OnWhitesChanged(double value)
        {
            if (isSyncing || TargetClip == null)
            {
                return;
            }
            OnSliderDragStart();
            TargetClip.Whites = value;
            notifyClipChanged.Invoke();
        }
}
