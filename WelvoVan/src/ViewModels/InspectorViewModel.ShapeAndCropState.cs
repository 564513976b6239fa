/*
 * Handles Inspector tab switches and edits to the horizontal position, and holds the observable
 * state for shapes, keyframe flags, auto-key and playhead-sync toggles, crop, deform, camera and
 * transition defaults. A tab change re-announces the computed visibility properties and refreshes
 * the keyframing panel. A position edit goes to one of three places: a secondary transformation
 * effect, an animated keyframe, or the clip itself. Each [ObservableProperty] field gets a public
 * property and change hooks from the CommunityToolkit.Mvvm source generator.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Models;

namespace WelvoVan.ViewModels;

/// <summary>
/// ViewModel for the Inspector panel — shows controls for the selected effect.
/// Supports the Transformation effect with full property controls.
/// </summary>
public partial class InspectorViewModel : ObservableObject
{
    // ==================== Tab Selection ====================

    partial void OnSelectedTabChanged(InspectorTab value)
    {
        // IsTransformTabActive is computed from the selected tab, so bindings only see the new
        // value once it is raised here.
        OnPropertyChanged(nameof(IsTransformTabActive));

        // Sync UI from model when transform tab becomes active
        if (value == InspectorTab.Transforms)
        {
            // Model values are pulled into the controls before the keyframing panel refreshes, so
            // the panel reads current transform values.
            SyncFromActiveTransformation();
            _refreshKeyframingPanelState.Invoke();
        }
        else if (value == InspectorTab.Color)
        {
            // On the Transforms and Color tabs the keyframing refresh runs twice, here and again
            // at the end of the method.
            _refreshKeyframingPanelState.Invoke();
        }

        // Notify new computed properties
        OnPropertyChanged(nameof(IsClipPropertiesVisible));
        OnPropertyChanged(nameof(IsTransformPropertiesVisible));
        OnPropertyChanged(nameof(IsAudioPropertiesVisible));
        _refreshKeyframingPanelState.Invoke();
    }

    // ==================== Position ====================

    partial void OnPositionXChanged(double value)
    {
        // While values are being copied from the model, the setter must not write back or record
        // keyframes.
        if (_isSyncingFromModel || TargetClip is null)
            return;

        // A manual position edit takes the clip out of the fitted-to-project state, and the fit
        // controls are refreshed to match.
        if (TargetClip.IsFittedToProject)
        {
            TargetClip.IsFittedToProject = false;
            RefreshFitToProjectState(TargetClip);
        }

        EnsureTransformationEnabled();

        // The range limit grows in steps of 500 and is never reduced here: for a value of 1234,
        // Ceiling(2.468) is 3, giving 1500.
        if (Math.Abs(value) > PositionXRangeLimit)
            PositionXRangeLimit = Math.Ceiling(Math.Abs(value) / 500.0) * 500.0;

        var clamped = Math.Clamp(value, PositionSliderMinX, PositionSliderMaxX);
        var effect = ActiveTransformationEffect;
        // The parameter is written to the secondary effect every time; a keyframe is also recorded
        // only when animating or auto-keying.
        if (IsActiveTransformationSecondary && effect is not null)
        {
            effect.SetParamValue(TransformPositionXParamKey, clamped);
            // With playhead sync on, the edit time is the playhead's offset into the clip, clamped
            // to the effect duration. For example, a playhead at 12s and a clip start of 10s give
            // 2s; a playhead before the clip start gives 0.
            var editTime = IsTransformSyncPlayhead && _timelineViewModel is not null
                ? Math.Clamp((_timelineViewModel.PlayheadPosition - TargetClip.StartTime).TotalSeconds, 0.0, effect.TrackDuration)
                : effect.EditTime;
            if (IsBasicAnimateChecked || IsAutoKeyEnabled)
            {
                // The snapshot is taken before the keyframe is written, so it holds the value from
                // before the edit.
                RecordSnapshotBeforeAnimatedEdit();
                RecordEffectAnimatedProperty(effect, TransformPositionXParamKey, clamped, editTime);
                // An edit made with auto-key on also turns on the Animate checkbox, so later edits
                // keep recording keyframes.
                IsBasicAnimateChecked = true;
            }
            TargetClip.NotifyEffectsChanged();
        }
        else if (IsBasicAnimateChecked || IsAutoKeyEnabled)
        {
            RecordSnapshotBeforeAnimatedEdit();
            RecordAnimatedProperty(PositionXPropertyName, clamped);
            IsBasicAnimateChecked = true;
        }
        else
        {
            // In the non-animated path the value goes straight onto the clip, then any keyframe
            // tied to the property is synced to it.
            ApplyTransform(clip => clip.PositionX = clamped);
            SyncKeyframeOnPropertyEdited(PositionXPropertyName, clamped);
        }

        // This runs after every accepted edit, on every path.
        OnSliderDragStart();
        _refreshKeyframingPanelState.Invoke();
    }

    [ObservableProperty]
    private double _padding;

    /// <summary>
    /// Changing the shape type also raises ShowShapeCornerRadiusControl, because that property
    /// depends on the type.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowShapeCornerRadiusControl))]
    private GraphicShapeType _shapeType = GraphicShapeType.Rectangle;

    [ObservableProperty]
    private string _shapeFillColorHex = "#00CC44";

    [ObservableProperty]
    private string _shapeStrokeColorHex = "#DDDDDD";

    [ObservableProperty]
    private double _shapeStrokeThickness = 0;

    [ObservableProperty]
    private double _shapeCornerRadius = 0;

    // ==================== Keyframe Interpolation ====================

    [ObservableProperty]
    private bool _isPositionXKeyframed;

    [ObservableProperty]
    private bool _isPositionYKeyframed;

    [ObservableProperty]
    private bool _isScaleKeyframed;

    [ObservableProperty]
    private bool _isRotationKeyframed;

    // ==================== Animate & Auto-Key ====================

    /// <summary>When on, transform edits are recorded as animated keyframes.</summary>
    [ObservableProperty]
    private bool _isAutoKeyEnabled;

    /// <summary>Transform sidebar: edit at the playhead instead of a fixed edit time.</summary>
    [ObservableProperty]
    private bool _isTransformSyncPlayhead = true;

    /// <summary>Crop studio: edit at the playhead instead of a fixed edit time.</summary>
    [ObservableProperty]
    private bool _isCropSyncPlayhead = true;

    /// <summary>Deform sidebar: edit at the playhead instead of a fixed edit time.</summary>
    [ObservableProperty]
    private bool _isDeformSyncPlayhead = true;

    /// <summary>Camera sidebar: edit at the playhead instead of a fixed edit time.</summary>
    [ObservableProperty]
    private bool _isCameraSyncPlayhead = true;

    /// <summary>
    /// 3D space sidebar toggle, on by default like the other playhead-sync flags.
    /// </summary>
    [ObservableProperty]
    private bool _isSpace3DSyncPlayhead = true;

    [ObservableProperty]
    private bool _isEffectSyncPlayhead = true;

    /// <summary>
    /// Deform auto-key starts on, while the transform auto-key flag starts off.
    /// </summary>
    [ObservableProperty]
    private bool _isDeformAutoKeyEnabled = true;

    [ObservableProperty]
    private bool _isLockCameraToView = true;

    [ObservableProperty]
    private double _cameraEditTime;

    [ObservableProperty]
    private double _space3DEditTime;

    [ObservableProperty]
    private double _deformEditTime;

    [ObservableProperty]
    private double _cropLeft;

    [ObservableProperty]
    private double _cropTop;

    [ObservableProperty]
    private double _cropRight;

    [ObservableProperty]
    private double _cropBottom;

    [ObservableProperty]
    private double _cropCornerRadius;

    [ObservableProperty]
    private double _cropRotation;

    [ObservableProperty]
    private double _cropFeather;

    [ObservableProperty]
    private bool _isCropAnimated;

    [ObservableProperty]
    private double _cropEditTime;

    /// <summary>
    /// Holds a preset name; the default comes from the CropPresetNone constant.
    /// </summary>
    [ObservableProperty]
    private string _selectedCropPreset = CropPresetNone;

    [ObservableProperty]
    private string _selectedDeformPreset = DeformPresetNone;

    [ObservableProperty]
    private string _selectedTransitionKind = TransitionKindCrossfade;

    [ObservableProperty]
    private string _selectedTransitionEasing = EasingLinear;

    /// <summary>Default crossfade duration in seconds.</summary>
    [ObservableProperty]
    private double _defaultCrossfadeDuration = 1.0;

    /// <summary>Default fade-in duration in seconds.</summary>
    [ObservableProperty]
    private double _defaultFadeInDuration = 1.0;

    /// <summary>Default fade-out duration in seconds.</summary>
    [ObservableProperty]
    private double _defaultFadeOutDuration = 1.0;

    // Transition presets
    [ObservableProperty]
    private string _defaultCrossfadeTransition = "None";

    /// <summary>
    /// Default transition names are stored as plain strings, starting at "None".
    /// </summary>
    [ObservableProperty]
    private string _defaultFadeInTransition = "None";

    [ObservableProperty]
    private string _defaultFadeOutTransition = "None";

    [ObservableProperty]
    private string _defaultTransitionEasing = "Linear";
}
