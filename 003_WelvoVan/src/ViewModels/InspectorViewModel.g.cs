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
[global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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
                editor.UpdateTimelineDuration();
                editor.NotifyClipModified();
            }
            notifyClipChanged.Invoke();
        }

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
        partial void OnSelectedTransformSubTabIndexChanged(int value)
        {
            OnPropertyChanged(ahb.wbe());
        }

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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

        [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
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
