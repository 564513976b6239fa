/*
 * Holds the per-clip state of one preview layer as fields that the CommunityToolkit source
 * generator turns into public properties. Each generated setter raises PropertyChanging and
 * PropertyChanged only when the new value differs from the stored one. Many fields also carry
 * NotifyPropertyChangedFor, so a single assignment also announces the listed dependent properties
 * and bindings on those names re-read them. The fields share no logic with each other here, and
 * each assignment fires its own notifications.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Effects;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Models;

namespace WelvoVan.ViewModels;

/// <summary>
/// One layer composited inside the preview player.
/// </summary>
public partial class PreviewVisualLayer : ObservableObject
{
    /// <summary>
    /// The generated property is named NextVideoSeekOffset, and changing it announces no dependent
    /// names.
    /// </summary>
    [ObservableProperty]
    private TimeSpan _nextVideoSeekOffset;

    [ObservableProperty]
    private ImageSource? _imageSource;

    [ObservableProperty]
    private string? _imageUri;

    [ObservableProperty]
    private GraphicClipData? _graphicData;

    /// <summary>
    /// Setting ScaleX, for example from 1.0 to 1.5, raises PropertyChanged for ScaleX, then
    /// EffectiveScaleX, then HasTransform, in attribute order. Assigning 1.5 again raises nothing,
    /// because the value is unchanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveScaleX))]
    [NotifyPropertyChangedFor(nameof(HasTransform))]
    private double _scaleX;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveScaleY))]
    [NotifyPropertyChangedFor(nameof(HasTransform))]
    private double _scaleY;

    /// <summary>
    /// Each of the three matrix fields announces HasTransform. Matrix is a value type, so a change
    /// has to assign a whole new matrix; mutating a copy read from the property never reaches the
    /// field or fires a notification.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTransform))]
    private Matrix _effectivePreMaskTransformMatrix;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTransform))]
    private Matrix _effectivePostMaskTransformMatrix;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTransform))]
    private Matrix _effectiveTransformMatrix;

    [ObservableProperty]
    private bool _isTransformBeforeMask;

    /// <summary>
    /// A change here announces four dependents, so bindings re-read the overall scale, both axis
    /// scales and HasTransform from one assignment.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveScale))]
    [NotifyPropertyChangedFor(nameof(EffectiveScaleX))]
    [NotifyPropertyChangedFor(nameof(EffectiveScaleY))]
    [NotifyPropertyChangedFor(nameof(HasTransform))]
    private double _motionScaleMultiplier;

    /// <summary>
    /// The motion offsets and rotation each announce only their own effective counterpart, so a
    /// moving layer refreshes one axis per assignment.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveTranslateX))]
    private double _motionTranslateX;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveTranslateY))]
    private double _motionTranslateY;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveRotation))]
    private double _motionRotation;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMotionBlur))]
    private double _motionBlurRadius;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Has3DTransformBeforeMask))]
    [NotifyPropertyChangedFor(nameof(Has3DTransformAfterMask))]
    private bool _is3DTransformBeforeMask;

    /// <summary>
    /// Toggling either crop-order flag announces CropRect and both crop brush properties together,
    /// so bindings re-read all three after a single flag change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CropRect))]
    [NotifyPropertyChangedFor(nameof(EffectivePreMaskCropBrush))]
    [NotifyPropertyChangedFor(nameof(EffectiveAfterTransformCropBrush))]
    private bool _isCropBeforeTransform;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CropRect))]
    [NotifyPropertyChangedFor(nameof(EffectivePreMaskCropBrush))]
    [NotifyPropertyChangedFor(nameof(EffectiveAfterTransformCropBrush))]
    private bool _isCropBeforeMask;

    /// <summary>
    /// The 3D rotations and ScaleZ announce only the two 3D-stage flags, never the effective scale
    /// or translation.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Has3DTransformBeforeMask))]
    [NotifyPropertyChangedFor(nameof(Has3DTransformAfterMask))]
    private double _rotationX;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Has3DTransformBeforeMask))]
    [NotifyPropertyChangedFor(nameof(Has3DTransformAfterMask))]
    private double _rotationY;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Has3DTransformBeforeMask))]
    [NotifyPropertyChangedFor(nameof(Has3DTransformAfterMask))]
    private double _rotationZ;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Has3DTransformBeforeMask))]
    [NotifyPropertyChangedFor(nameof(Has3DTransformAfterMask))]
    private double _scaleZ;

    /// <summary>
    /// PositionZ is the only 3D field that also announces EffectiveScale and both effective
    /// translations, in addition to the two 3D-stage flags.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Has3DTransformBeforeMask))]
    [NotifyPropertyChangedFor(nameof(Has3DTransformAfterMask))]
    [NotifyPropertyChangedFor(nameof(EffectiveScale))]
    [NotifyPropertyChangedFor(nameof(EffectiveTranslateX))]
    [NotifyPropertyChangedFor(nameof(EffectiveTranslateY))]
    private double _positionZ;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveRotation))]
    [NotifyPropertyChangedFor(nameof(EffectiveScale))]
    [NotifyPropertyChangedFor(nameof(EffectiveScaleX))]
    [NotifyPropertyChangedFor(nameof(EffectiveScaleY))]
    private double _sourceRotation;

    /// <summary>
    /// Replacing the bound clip, including with null, announces CropRect. NestHost below announces
    /// nothing extra.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CropRect))]
    private TimelineClip? _boundClip;

    [ObservableProperty]
    private TimelineClip? _nestHost;

    /// <summary>
    /// These fields have no dependents. A generated setter on a string compares by value, so
    /// assigning an equal string raises no notification.
    /// </summary>
    [ObservableProperty]
    private string _blendMode;

    [ObservableProperty]
    private Effect? _effectiveBlendEffect;

    [ObservableProperty]
    private double _speed;

    [ObservableProperty]
    private TimeSpan _clipStartTime;

    [ObservableProperty]
    private TimeSpan _clipDuration;

    [ObservableProperty]
    private TimeSpan _fadeInDuration;

    [ObservableProperty]
    private TimeSpan _fadeOutDuration;

    [ObservableProperty]
    private string _fadeInTransition;

    [ObservableProperty]
    private string _fadeOutTransition;

    /// <summary>
    /// Changing the active transition kind, including to or from null, announces the
    /// transition-type flags, crop, translation, scale, opacity, clip geometry and dip plate
    /// properties in one assignment.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTransitionActive))]
    [NotifyPropertyChangedFor(nameof(IsSlideLeftTransition))]
    [NotifyPropertyChangedFor(nameof(IsSlideRightTransition))]
    [NotifyPropertyChangedFor(nameof(CropRect))]
    [NotifyPropertyChangedFor(nameof(IsCrossfadeTransition))]
    [NotifyPropertyChangedFor(nameof(IsTtuTransition))]
    [NotifyPropertyChangedFor(nameof(EffectiveTranslateX))]
    [NotifyPropertyChangedFor(nameof(EffectiveTranslateY))]
    [NotifyPropertyChangedFor(nameof(EffectiveScaleX))]
    [NotifyPropertyChangedFor(nameof(EffectiveScaleY))]
    [NotifyPropertyChangedFor(nameof(TransitionOpacity))]
    [NotifyPropertyChangedFor(nameof(EffectiveClipGeometry))]
    [NotifyPropertyChangedFor(nameof(IsTransitionActive))]
    [NotifyPropertyChangedFor(nameof(DipPlateOpacity))]
    private string? _activeTransitionKind;
}
