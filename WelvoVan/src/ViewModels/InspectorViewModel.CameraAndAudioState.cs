/*
 * Holds the inspector's camera, scene-orientation and audio editing state as bindable properties.
 * The CommunityToolkit.Mvvm generator turns each underscore field into a public property that
 * raises PropertyChanging and PropertyChanged when set. For camera and scene values that need a
 * reaction, a partial OnXChanged hook passes the new value unchanged to a matching Internal
 * method, so that method holds the behaviour. Fields without a hook, such as the range limits,
 * badge fields and audio settings, only notify bindings when set.
 */
using System;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Media;
using WelvoVan.Models;

namespace WelvoVan.ViewModels;

public partial class InspectorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// This range-limit field and the others like it have no change hook, so assigning one updates
    /// bindings and does nothing else.
    /// </summary>
    [ObservableProperty]
    private double _cameraPosZRangeLimit;

    [ObservableProperty]
    private double _cameraPitch;

    /// <summary>
    /// The generated setter calls this hook only after storing a value that differs from the old
    /// one under EqualityComparer&lt;double&gt;.Default. For example, setting CameraPitch from 10
    /// to 10 skips OnCameraPitchChangedInternal, while setting it from 10 to 12 calls it with 12.
    /// </summary>
    partial void OnCameraPitchChanged(double value) { OnCameraPitchChangedInternal(value); }

    [ObservableProperty]
    private double _cameraPitchRangeLimit;

    [ObservableProperty]
    private double _cameraYaw;

    partial void OnCameraYawChanged(double value) { OnCameraYawChangedInternal(value); }

    [ObservableProperty]
    private double _cameraYawRangeLimit;

    [ObservableProperty]
    private double _cameraRoll;

    partial void OnCameraRollChanged(double value) { OnCameraRollChangedInternal(value); }

    [ObservableProperty]
    private double _cameraRollRangeLimit;

    [ObservableProperty]
    private double _scenePitch;

    partial void OnScenePitchChanged(double value) { OnScenePitchChangedInternal(value); }

    [ObservableProperty]
    private double _scenePitchRangeLimit;

    [ObservableProperty]
    private double _sceneYaw;

    partial void OnSceneYawChanged(double value) { OnSceneYawChangedInternal(value); }

    [ObservableProperty]
    private double _sceneYawRangeLimit;

    [ObservableProperty]
    private double _sceneRoll;

    partial void OnSceneRollChanged(double value) { OnSceneRollChangedInternal(value); }

    [ObservableProperty]
    private double _sceneRollRangeLimit;

    /// <summary>
    /// No hook follows this flag, so toggling auto-key only raises property notifications.
    /// </summary>
    [ObservableProperty]
    private bool _isCameraAutoKeyEnabled;

    [ObservableProperty]
    private double _cameraAnchorPoint;

    partial void OnCameraAnchorPointChanged(double value) { OnCameraAnchorPointChangedInternal(value); }

    [ObservableProperty]
    private double _cameraFov;

    partial void OnCameraFovChanged(double value) { OnCameraFovChangedInternal(value); }

    [ObservableProperty]
    private double _cameraFocalLength;

    partial void OnCameraFocalLengthChanged(double value) { OnCameraFocalLengthChangedInternal(value); }

    /// <summary>
    /// The boolean hooks below follow the same rule as the double ones: only a real true/false flip
    /// reaches the Internal handler.
    /// </summary>
    [ObservableProperty]
    private bool _cameraAutoCenter;

    partial void OnCameraAutoCenterChanged(bool value) { OnCameraAutoCenterChangedInternal(value); }

    [ObservableProperty]
    private bool _cameraDofEnabled;

    partial void OnCameraDofEnabledChanged(bool value) { OnCameraDofEnabledChangedInternal(value); }

    [ObservableProperty]
    private double _cameraFocusDistance;

    partial void OnCameraFocusDistanceChanged(double value) { OnCameraFocusDistanceChangedInternal(value); }

    [ObservableProperty]
    private double _cameraBlurAmount;

    partial void OnCameraBlurAmountChanged(double value) { OnCameraBlurAmountChangedInternal(value); }

    [ObservableProperty]
    private bool _cameraApertureChangeBlur;

    partial void OnCameraApertureChangeBlurChanged(bool value) { OnCameraApertureChangeBlurChangedInternal(value); }

    [ObservableProperty]
    private bool _cameraApertureChangeLight;

    partial void OnCameraApertureChangeLightChanged(bool value) { OnCameraApertureChangeLightChangedInternal(value); }

    /// <summary>
    /// These badge values are plain strings with no change hook. The brush value is kept as hex
    /// text rather than as a brush object.
    /// </summary>
    [ObservableProperty]
    private string _selectedClipTypeBadgeText;

    [ObservableProperty]
    private string _selectedClipTypeBadgeBrushHex;

    [ObservableProperty]
    private bool _canDetachAudioFromInspector;

    /// <summary>
    /// None of the audio fields from here down have change hooks, so any reaction to a new volume,
    /// pan or fade must come from a PropertyChanged subscriber.
    /// </summary>
    [ObservableProperty]
    private bool _isReversed;

    [ObservableProperty]
    private double _volume;

    [ObservableProperty]
    private double _pan;

    [ObservableProperty]
    private double _fadeInSeconds;

    [ObservableProperty]
    private double _fadeOutSeconds;

    [ObservableProperty]
    private bool _isNoiseReductionEnabled;

    [ObservableProperty]
    private bool _isEnhanceAudioEnabled;

    [ObservableProperty]
    private bool _isReverbEnabled;

    [ObservableProperty]
    private bool _isDelayEnabled;

    [ObservableProperty]
    private bool _isPitchShifterEnabled;

    [ObservableProperty]
    private bool _isEqualizerEnabled;

    [ObservableProperty]
    private bool _isVolumeEnhancerEnabled;

    /// <summary>
    /// These effect properties use the generator's default equality check, so assigning an instance
    /// equal to the current one raises no notification.
    /// </summary>
    [ObservableProperty]
    private ClipEffect _noiseReductionEffect;

    [ObservableProperty]
    private ClipEffect _enhanceAudioEffect;

    [ObservableProperty]
    private ClipEffect _reverbEffect;

    [ObservableProperty]
    private ClipEffect _delayEffect;

    [ObservableProperty]
    private ClipEffect _pitchShifterEffect;

    [ObservableProperty]
    private ClipEffect _equalizerEffect;

    [ObservableProperty]
    private ClipEffect _volumeEnhancerEffect;

    /// <summary>
    /// These summary flags are stored booleans, and nothing here derives them from the effect
    /// fields above. They stay in step with those fields only if they are set alongside them.
    /// </summary>
    [ObservableProperty]
    private bool _hasEffects;

    [ObservableProperty]
    private bool _hasColorEffects;

    [ObservableProperty]
    private bool _hasVideoEffects;

    [ObservableProperty]
    private bool _hasMotionEffects;

    [ObservableProperty]
    private bool _hasAudioEffects;
}
