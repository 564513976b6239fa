/*
 * Gives the inspector's other partial pieces the member names they use and points each of them at
 * one existing field, so several names share a single value. The aliases are expression-bodied, so
 * they read the target when called, and the ref-returning ones give writes to the same storage.
 * The other read-only properties work out visibility, labels, slider bounds and effect-list state
 * from the selection each time they are read. A binding sees a new value only when PropertyChanged
 * is raised under that name, as MotionLayout and NotifyImageDepthUiChanged do. LOC maps inspector
 * keys to default texts. _requestPreviewUpdate must be assigned before any refresh helper runs.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Controls;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.ViewModels;

/// <summary>
/// The members that the other pieces use under the names they spell. Where the class already holds
/// the value under another name, the name here refers to it.
/// </summary>
public partial class InspectorViewModel
{
    // The timeline, its change callbacks and the services handed to the constructor.
    private TimelineViewModel _timeline => _timelineViewModel;
    /// <summary>
    /// Each of these names reads _timelineViewModel when it is called, so changing that field
    /// changes all of them at once.
    /// </summary>
    private TimelineViewModel _timelineVm => _timelineViewModel;
    private TimelineViewModel playheadProvider => _timelineViewModel;
    private TimelineViewModel editor => _timelineViewModel;
    private TimelineViewModel _mainViewModel => _timelineViewModel;
    /// <summary>
    /// Hands back the stored delegate, which can itself be null, so a caller must check it before
    /// calling it for a width and height.
    /// </summary>
    private Func<(int width, int height)>? projectResolutionProvider => _getCanvasResolution;
    private ITransformationPresetService _presetsService => _presetService;

    /// <summary>Asks for a throttled preview redraw through the transform callback.</summary>
    private Action _requestPreviewUpdate = null!;
    /// <summary>
    /// These three read the field on every access rather than copying it, so assigning a new
    /// delegate to _requestPreviewUpdate later also changes what they call.
    /// </summary>
    private Action notifyClipChanged => _requestPreviewUpdate;
    private Action _updateClipAndRefresh => _requestPreviewUpdate;
    private Action _refreshCanvas => _requestPreviewUpdate;

    /// <summary>Tells the timeline that the target clip changed and redraws the preview.</summary>
    private void refreshAfterEffectMutation() { _timelineViewModel?.NotifyClipModified(); _requestPreviewUpdate(); }
    /// <summary>
    /// Both of these end in the same notify-and-redraw path, so the timeline hears of the change
    /// before the preview redraw is asked for.
    /// </summary>
    private void _notifyAllChanged() => refreshAfterEffectMutation();
    /// <summary>
    /// Gives back a delegate bound to RefreshInlineKeyframeProperties on this instance, each time
    /// it is read.
    /// </summary>
    private Action _refreshKeyframingPanelState => RefreshInlineKeyframeProperties;

    /// <summary>
    /// Raised while values are loaded from the model into the inspector, so the change hooks do not
    /// write them back.
    /// </summary>
    private bool _isLoadingFromModel;
    /// <summary>
    /// These ref-returning properties give the storage of _isLoadingFromModel itself, so
    /// `_isUpdating = true` sets the loading flag. Raising or clearing any of these names changes
    /// all of them.
    /// </summary>
    private ref bool _isUpdating => ref _isLoadingFromModel;
    private ref bool _updating => ref _isLoadingFromModel;
    private ref bool isSyncing => ref _isLoadingFromModel;
    private ref bool _isSyncing => ref _isLoadingFromModel;
    private ref bool _isSyncingFromModel => ref _isLoadingFromModel;
    private ref bool _isRefreshingTransformation => ref _isLoadingFromModel;

    /// <summary>Raised while the uniform-scale branch writes the other axis.</summary>
    private bool _isSyncingUniformScale;
    /// <summary>
    /// A ref alias, so assigning a new string here replaces _lastEffectName itself.
    /// </summary>
    private ref string _lastSelectedEffectName => ref _lastEffectName;

    // Undo snapshots of a slider drag.
    private bool _isSliderDragging;
    private DispatcherTimer? _sliderCommitTimer;
    private string? _pendingEditDescription;

    /// <summary>The last edit time of each clip, by clip id.</summary>
    private readonly Dictionary<Guid, double> _clipEditTimes = new();

    // Camera, 3D space, deform and crop keyframe lists.
    private bool _isFocusOnTargetObject;
    /// <summary>
    /// The deform key lists are ObservableCollections, so the bound lists update when items are
    /// added or removed, not only when the field is replaced.
    /// </summary>
    private readonly ObservableCollection<double> _deformKeyframeTimes = new();
    private readonly ObservableCollection<KeyEasingInfo> _deformKeyEasings = new();
    private readonly ObservableCollection<double> _deformSelectedKeyTimes = new();
    /// <summary>
    /// CropPresetNone comes first, so "None" is the entry a reset or a fresh list falls back to.
    /// </summary>
    private readonly ObservableCollection<string> _cropPresetNames = new() { CropPresetNone, "Letterbox 2.39:1", "Letterbox 1.85:1", "Pillarbox 4:3", "Vignette", "Cinemascope" };
    private readonly ObservableCollection<string> _deformPresetNames = new();
    private ObservableCollection<string> _transitionKindOptions => _transitionKinds;
    private ObservableCollection<string> _transitionEasingOptions => _transitionEasings;

    // Eyedropper callbacks and the keyframe selection event.
    private Action<string?>? _genericEyedropperPicked;
    private Action? _genericEyedropperCancelled;
    private Action? _keyframeSelectionChanged;
    // Names and defaults the pieces compare against.
    private const string CreativeNone = Constants.CreativeLooks.None;
    /// <summary>
    /// These constants stand in for shared Constants values under the names the other pieces
    /// compare against. Changing a value in Constants changes every comparison made through these
    /// names.
    /// </summary>
    private const string OpacityBlendMode = Constants.BlendModes.Normal;
    private const string EasingLinear = Constants.EasingLinear;
    private const string InspectorKeyframeTag = Constants.EasingLinear;
    private const string CropPresetNone = "None";
    private const string DeformPresetNone = "None";
    private const string TransitionKindCrossfade = Constants.CrossfadeTransitions.Default;
    private const string DefaultShapeFillHex = "#00CC44";
    private const string DefaultShapeStrokeHex = "#DDDDDD";
    private const string DefaultGraphicFontFamily = "Arial";
    private const string PositionXPropertyName = nameof(PositionX);
    private const string TransformPositionXParamKey = "offsetX";
    private const string ClippingMaskEffectName = "Clipping Mask";
    /// <summary>
    /// These nested classes let code written as EasingLibrary.Linear or KeyframeEasing.Default
    /// compile against the same linear easing constant.
    /// </summary>
    private static class EasingLibrary { public const string Linear = Constants.EasingLinear; }
    private static class KeyframeEasing { public const string Default = Constants.EasingLinear; }
    private static class AnimationExitTypes { public const string None = "None"; }

    // Transform values and slider range limits; their change hooks write them to the target clip.
    [ObservableProperty] private double _centerPointX;
    /// <summary>
    /// The toolkit generates a public property from each field, for example CenterPointY from
    /// _centerPointY. That property raises PropertyChanged only when the new value differs from the
    /// old one.
    /// </summary>
    [ObservableProperty] private double _centerPointY;
    [ObservableProperty] private bool _isCropBeforeTransform;
    [ObservableProperty] private double _positionXRangeLimit;
    [ObservableProperty] private double _positionYRangeLimit;
    /// <summary>
    /// The scale limits start at MaxScaleValue and the rotation limits start at 180, so a slider
    /// has a usable range before any clip loads.
    /// </summary>
    [ObservableProperty] private double _positionZRangeLimit = 1000;
    [ObservableProperty] private double _scaleRangeLimit = MaxScaleValue;
    [ObservableProperty] private double _scaleXRangeLimit = MaxScaleValue;
    [ObservableProperty] private double _scaleYRangeLimit = MaxScaleValue;
    [ObservableProperty] private double _scaleZRangeLimit = MaxScaleValue;
    [ObservableProperty] private double _rotationRangeLimit = 180;
    [ObservableProperty] private double _rotationXRangeLimit = 180;
    [ObservableProperty] private bool _isTransformEnabled;
    [ObservableProperty] private string _transformStatusMessage = string.Empty;
    [ObservableProperty] private bool _is3DSectionExpanded;
    [ObservableProperty] private bool _canFitToProject;
    [ObservableProperty] private bool _isFittedToProject;
    [ObservableProperty] private string _fitToggleLabel = "FIT";
    [ObservableProperty] private string _fitToggleToolTip = string.Empty;

    // A crop slider edit goes to the clip (and its crop key) through OnCropParamChanged.
    partial void OnCropLeftChanged(double value) => OnCropParamChanged();
    /// <summary>
    /// Each of these generated change hooks runs on every assignment to its crop property,
    /// including assignments made while values are loaded. They all send the edit through the one
    /// method OnCropParamChanged.
    /// </summary>
    partial void OnCropTopChanged(double value) => OnCropParamChanged();
    partial void OnCropRightChanged(double value) => OnCropParamChanged();
    partial void OnCropBottomChanged(double value) => OnCropParamChanged();
    partial void OnCropCornerRadiusChanged(double value) => OnCropParamChanged();
    partial void OnCropRotationChanged(double value) => OnCropParamChanged();
    partial void OnCropFeatherChanged(double value) => OnCropParamChanged();

    // The other shape fields reach the selected shape the way its width does.
    partial void OnShapeHeightChanged(double value) => UpdateSelectedGraphicIfAny();
    /// <summary>
    /// The height, colours, stroke and corner radius all go through UpdateSelectedGraphicIfAny, so
    /// a shape edit always takes the same path whichever field changed.
    /// </summary>
    partial void OnShapeFillColorHexChanged(string value) => UpdateSelectedGraphicIfAny();
    partial void OnShapeStrokeColorHexChanged(string value) => UpdateSelectedGraphicIfAny();
    partial void OnShapeStrokeThicknessChanged(double value) => UpdateSelectedGraphicIfAny();
    partial void OnShapeCornerRadiusChanged(double value) => UpdateSelectedGraphicIfAny();

    /// <summary>
    /// IsAnimating reads this flag, so the inspector shows the clip as animating while the flag is
    /// raised, even before its motion track is enabled.
    /// </summary>
    private bool _isAnimationTransitionPending;
    private bool _isBasicAnimationTransitionPending;
    private bool _is3DAnimationTransitionPending;
    private double _lastUserSpace3DPosY;
    /// <summary>
    /// The crossfade length in seconds used until something else sets it.
    /// </summary>
    private double _crossfadeDurationSeconds = 0.5;
    /// <summary>
    /// Shares storage with the loading flag, so suppressing 3D forwarding also marks a model load,
    /// and the other way round.
    /// </summary>
    private ref bool _suppressTransform3DForwarding => ref _isLoadingFromModel;
    private bool _suppressBrokenComponentSelectionRaise;
    /// <summary>
    /// Redrawing a graphic goes through the same throttled preview callback as every other edit.
    /// </summary>
    private Action RequestGraphicRedraw => _requestPreviewUpdate;
    private Action<double?, double?, double?, double?>? _applyTextTransform => RequestApplySelectedTextTransform;

    // Bounds a slider may bind to: a value that is not finite falls back to the given one.
    private static double Safe(double value, double fallback) => double.IsFinite(value) ? value : fallback;
    /// <summary>
    /// Safe swaps NaN or an infinity for the fallback. For example, a PositionSliderMinX of NaN
    /// comes back as -1920, while 250 stays 250.
    /// </summary>
    public double PositionSliderMinXSafe => Safe(PositionSliderMinX, -1920);
    public double PositionSliderMaxXSafe => Safe(PositionSliderMaxX, 1920);
    public double PositionSliderMinYSafe => Safe(PositionSliderMinY, -1080);
    public double PositionSliderMaxYSafe => Safe(PositionSliderMaxY, 1080);
    public double ScaleMaxSafe => Safe(ScaleMax, MaxScaleValue);
    public double ScaleXMaxSafe => Safe(ScaleXMax, MaxScaleValue);
    public double ScaleYMaxSafe => Safe(ScaleYMax, MaxScaleValue);
    /// <summary>
    /// ZoomZMax simply renames ScaleZMax, and ZoomZMaxSafe guards it with MaxScaleValue like the
    /// other scale bounds.
    /// </summary>
    public double ZoomZMax => ScaleZMax;
    public double ZoomZMaxSafe => Safe(ZoomZMax, MaxScaleValue);
    public double BasicRotationMin => RotationMin;
    public double BasicRotationMax => RotationMax;
    public double Rotation3DMin => RotationXMin;
    public double Rotation3DMax => RotationXMax;

    // The 3D space values under the names the transform reset raises.
    public double Tilt3DX => Space3DRotationX;
    /// <summary>
    /// These are read-only views of the Space3D values, so raising PropertyChanged for these names
    /// makes their bindings read the Space3D values again.
    /// </summary>
    public double Tilt3DY => Space3DRotationY;
    public double Rotation3D => Space3DRotationZ;
    public double Perspective3D => Space3DDepth;
    public double Position3DX => Space3DPosX;
    public double Position3DY => Space3DPosY;
    public double Position3DZ => Space3DPosZ;

    // Labels and texts of the 3D sliders.
    private static string RangeLabel(double limit) => $"±{limit:0.##}";
    /// <summary>
    /// The F1 and F2 formats use the current culture, so the decimal separator follows the user's
    /// settings. For example, 45 reads as "45.0°" under an English culture.
    /// </summary>
    public string FormattedSpace3DPosX => $"{Space3DPosX:F1}";
    public string FormattedSpace3DPosY => $"{Space3DPosY:F1}";
    public string FormattedSpace3DPosZ => $"{Space3DPosZ:F1}";
    public string FormattedSpace3DRotX => $"{Space3DRotationX:F1}°";
    public string FormattedSpace3DRotY => $"{Space3DRotationY:F1}°";
    public string FormattedSpace3DRotZ => $"{Space3DRotationZ:F1}°";
    public string FormattedSpace3DDepth => $"{Space3DDepth:F1}";
    public string FormattedSpace3DScale => $"{Space3DScale:F2}";
    /// <summary>
    /// A limit of 180 gives "X 12.0 (±180)", and a limit of 12.5 gives "(±12.5)", because 0.##
    /// drops trailing zeros and keeps at most two decimals.
    /// </summary>
    public string Space3DPositionXLabel => $"X {FormattedSpace3DPosX} ({RangeLabel(Space3DPosXRangeLimit)})";
    public string Space3DPositionYLabel => $"Y {FormattedSpace3DPosY} ({RangeLabel(Space3DPosYRangeLimit)})";
    public string Space3DPositionZLabel => $"Z {FormattedSpace3DPosZ} ({RangeLabel(Space3DPosZRangeLimit)})";
    public string Space3DRotationXLabel => $"X {FormattedSpace3DRotX} ({RangeLabel(Space3DRotationXRangeLimit)})";
    public string Space3DRotationYLabel => $"Y {FormattedSpace3DRotY} ({RangeLabel(Space3DRotationYRangeLimit)})";
    public string Space3DRotationZLabel => $"Z {FormattedSpace3DRotZ} ({RangeLabel(Space3DRotationZRangeLimit)})";
    public string Space3DDepthLabel => $"{FormattedSpace3DDepth} ({RangeLabel(Space3DDepthRangeLimit)})";
    /// <summary>
    /// The scale label uses the "x" suffix text, so a limit of 2 reads "(2x)" instead of "±2".
    /// </summary>
    public string Space3DScaleLabel => $"{FormattedSpace3DScale} ({Space3DScaleRangeLimitDisplay})";
    public string Space3DPosXRangeLimitLabel => RangeLabel(Space3DPosXRangeLimit);
    public string Space3DPosYRangeLimitLabel => RangeLabel(Space3DPosYRangeLimit);
    public string Space3DPosZRangeLimitLabel => RangeLabel(Space3DPosZRangeLimit);
    public string Space3DRotationXRangeLimitLabel => RangeLabel(Space3DRotationXRangeLimit);
    public string Space3DRotationYRangeLimitLabel => RangeLabel(Space3DRotationYRangeLimit);
    public string Space3DRotationZRangeLimitLabel => RangeLabel(Space3DRotationZRangeLimit);
    public string Space3DDepthRangeLimitLabel => RangeLabel(Space3DDepthRangeLimit);
    public string Space3DScaleRangeLimitLabel => RangeLabel(Space3DScaleRangeLimit);
    public string Space3DScaleRangeLimitDisplay => $"{Space3DScaleRangeLimit:0.##}x";
    public string FormattedSpace3DPosXRangeLimit => $"{Space3DPosXRangeLimit:0.##}";
    public string FormattedSpace3DPosYRangeLimit => $"{Space3DPosYRangeLimit:0.##}";
    public string FormattedSpace3DPosZRangeLimit => $"{Space3DPosZRangeLimit:0.##}";
    public string FormattedSpace3DRotXRangeLimit => $"{Space3DRotationXRangeLimit:0.##}";
    public string FormattedSpace3DRotYRangeLimit => $"{Space3DRotationYRangeLimit:0.##}";
    public string FormattedSpace3DRotZRangeLimit => $"{Space3DRotationZRangeLimit:0.##}";
    public string FormattedSpace3DDepthRangeLimit => $"{Space3DDepthRangeLimit:0.##}";
    public string RotationYRangeLimitLabel => RangeLabel(RotationYRangeLimit);
    public string RotationZRangeLimitLabel => RangeLabel(RotationZRangeLimit);
    public string FormattedRotYRangeLimit => $"{RotationYRangeLimit:0.##}";
    public string FormattedRotZRangeLimit => $"{RotationZRangeLimit:0.##}";
    /// <summary>The largest 3D scale the slider allows.</summary>
    public double Space3DMaxScaleRatio => Space3DScaleMax;
    /// <summary>True while the 3D scale range is at its smallest, so the limit cannot shrink.</summary>
    public bool IsScaleRangeLocked => Space3DScaleRangeLimit <= 0.5;

    // Animation state of the target clip.
    public bool IsAnimating => _isAnimationTransitionPending || TargetClip?.MotionTrack?.Enabled == true;
    /// <summary>
    /// This needs both the basic checkbox and an enabled motion track. A checked box on a clip
    /// without a motion track reads false.
    /// </summary>
    public bool IsBasicAnimating => IsBasicAnimateChecked && TargetClip?.MotionTrack?.Enabled == true;
    /// <summary>
    /// This is true only when a clip is targeted and neither the basic nor the 3D animate box is
    /// checked.
    /// </summary>
    public bool HasSelectedClipUnanimated => TargetClip != null && !IsBasicAnimateChecked && !Is3DAnimateChecked;
    public string AnimateButtonLabel => IsBasicAnimateChecked ? "Animating" : "Animate";
    public bool IsSpace3DChecked => IsSpace3D;
    public bool Is3DControlsVisible => IsSpace3D;
    /// <summary>Changes whenever the 3D tab is shown or hidden.</summary>
    public int TabVisibilityVersion => IsSpace3DTabVisible ? 1 : 0;
    /// <summary>
    /// Null-conditional reads make these properties false when no clip is targeted, instead of
    /// throwing.
    /// </summary>
    public bool HasCameraTrack => TargetClip?.CameraTrack != null;
    public bool CameraHasAudioSource => TargetClip?.MediaItem?.HasAudioStream == true;

    // Tab and panel visibility.
    public bool IsTransformTabActive => SelectedTab == InspectorTab.Transforms;
    public bool IsClipPropertiesVisible => HasSelectedClip;
    /// <summary>
    /// The transform and audio panels are never both visible, because IsAudioClipSelected splits
    /// the selected-clip case between them.
    /// </summary>
    public bool IsTransformPropertiesVisible => HasSelectedClip && !IsAudioClipSelected;
    public bool IsAudioPropertiesVisible => HasSelectedClip && IsAudioClipSelected;
    public bool FxMotionVisibleProperty => TargetClip?.MotionTrack?.Enabled == true;
    /// <summary>The anchor gizmo shows on the active mask effect.</summary>
    public bool ShowMaskAnchorPoint => ShowAnchorPoint && IsMaskEffectActive;
    /// <summary>
    /// The corner radius control shows only for rectangles, so other shapes keep their radius value
    /// but hide its control.
    /// </summary>
    public bool ShowShapeCornerRadiusControl => ShapeType == GraphicShapeType.Rectangle;

    // Effects list state.
    public bool IsEffectsSearchActive => HasEffectsSearchText;
    /// <summary>
    /// This is false when there is no clip, no effects list or an empty list, because a null count
    /// never compares greater than 0.
    /// </summary>
    public bool HasActiveItems => TargetClip?.Effects?.Count > 0;
    /// <summary>
    /// Where runs lazily, so enumerating this later reflects the list and each effect's IsEnabled
    /// at that time. It is empty when no clip is targeted.
    /// </summary>
    public IEnumerable<ClipEffect> PreviewEffects => TargetClip?.Effects?.Where(e => e.IsEnabled) ?? Enumerable.Empty<ClipEffect>();
    public bool IsMaskEffectSelected => SelectedVideoEffect?.IsMask == true;
    public bool IsNotClippingMaskEffectSelected => !string.Equals(SelectedVideoEffect?.Name, ClippingMaskEffectName, StringComparison.OrdinalIgnoreCase);
    public bool IsNotHeroStabilizeEffectSelected => SelectedVideoEffect?.IsStabilizer != true;
    /// <summary>
    /// This is -1 when nothing is selected, when no clip or list is present, or when the selected
    /// effect is not in the target clip's list.
    /// </summary>
    private int SelectedEffectIndex => SelectedVideoEffect is { } e && TargetClip?.Effects is { } list ? list.IndexOf(e) : -1;
    public bool CanMoveSelectedEffectUp => SelectedEffectIndex > 0;
    /// <summary>
    /// An index of 0 or more means TargetClip and its Effects were present when the index was
    /// found, and the `!` relies on that. The last effect gives false.
    /// </summary>
    public bool CanMoveSelectedEffectDown => SelectedEffectIndex >= 0 && SelectedEffectIndex < TargetClip!.Effects.Count - 1;
    /// <summary>
    /// Up wins when both moves are possible. A lone effect can move neither way, so it gets an
    /// empty glyph.
    /// </summary>
    public string SelectedEffectMoveGlyph => CanMoveSelectedEffectUp ? "▲" : CanMoveSelectedEffectDown ? "▼" : string.Empty;
    public IEnumerable<double> DeformKeyframeItems => DeformKeyframeTimes;

    // Text, LUT and colour texts.
    public string BrokenTextDisplay => SelectedBrokenComponent?.GetDisplayText() ?? string.Empty;
    /// <summary>
    /// Shows only the file name, so "luts/film.cube" displays as "film.cube", and a null or empty
    /// path displays as "(none)".
    /// </summary>
    public string LutPathDisplay => string.IsNullOrEmpty(LutPath) ? "(none)" : System.IO.Path.GetFileName(LutPath);
    public string LutPathTooltip => LutPath ?? string.Empty;
    /// <summary>
    /// This is false for null, empty or the exact text "None", and true for any other mode text.
    /// </summary>
    public bool IsTypingOn => !string.IsNullOrEmpty(TypingMode) && TypingMode != "None";
    public bool IsTypingByChar => IsTypingModeCharacters;
    public bool IsTypingByWord => IsTypingModeWords;
    public string[] FilteredTextAnimations => TextAnimationPresets;
    /// <summary>
    /// F0 rounds the percent, so 37.6 shows as "38%". When the type is "None" the hint is empty.
    /// </summary>
    public string AnimationDurationHint => AnimationType == "None" ? string.Empty : $"{AnimationEndPercent:F0}%";
    public Color ActiveSelectiveCenterColor => Controls.HueSpectrumBar.ColorFromHue(ActiveSelectiveCenterHue);
    public Brush ActiveSelectiveCenterBrush => ActiveSelectiveColorBrush;

    /// <summary>Pinned effects sort Transformation first, then colour, then audio analysis.</summary>
    private static int EffectPinDisplayRank(string name) =>
        string.Equals(name, LOC("InspectorVM.EffectNames.Transformation"), StringComparison.OrdinalIgnoreCase) ? 0
        : string.Equals(name, LOC("InspectorVM.EffectNames.AudioAnalysis"), StringComparison.OrdinalIgnoreCase) ? 2 : 1;

    /// <summary>
    /// A preset matches an effect by name alone, ignoring case, so two effects with the same name
    /// match the same presets.
    /// </summary>
    private static bool MatchesEffectPreset(EffectPreset preset, ClipEffect effect) =>
        string.Equals(preset.EffectName, effect.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Fills a preset list with its built-in names and the user's saved presets of the Deform
    /// effect, and selects the first name when the selected one is gone.
    /// </summary>
    private void ApplyDeformPresetNames(ObservableCollection<string> names, string first, string[] builtIns, Action<string> select)
    {
        // The current selection is read before the list is cleared, so it can be checked against
        // the refilled names.
        var selected = SelectedDeformPreset;
        names.Clear();
        // Distinct keeps the first copy of each name in order, so the leading entry, then the
        // built-ins, then saved Deform presets come out without repeats. This holds even when a
        // saved preset shares a built-in's name.
        foreach (var n in new[] { first }.Concat(builtIns)
                     .Concat(_presetService.EffectPresets.Where(p => string.Equals(p.EffectName, Strings.Effect_Deform, StringComparison.OrdinalIgnoreCase)).Select(p => p.Name))
                     .Distinct())
            names.Add(n);
        // The check is case-sensitive. A null or missing selection, or one that only differs in
        // case, is replaced by the leading entry through the select callback.
        if (!names.Contains(selected)) select(first);
    }

    /// <summary>Redraws the motion layout after an effect or layer change.</summary>
    private void MotionLayout()
    {
        // The visibility property is raised before the refresh, so bindings pick up the motion
        // track state together with the redraw.
        OnPropertyChanged(nameof(FxMotionVisibleProperty));
        refreshAfterEffectMutation();
    }

    private void NotifyImageDepthUiChanged()
    {
        // Both names are raised because they are worked out on read, and the effect list's visible
        // state depends on them.
        OnPropertyChanged(nameof(HasActiveItems));
        OnPropertyChanged(nameof(PreviewEffects));
        _requestPreviewUpdate();
    }

    private void OnAdjustmentBindingsChanged()
    {
        // The timeline is told once here, then MotionLayout goes through
        // refreshAfterEffectMutation, which tells it again before the preview redraw.
        _timelineViewModel?.NotifyClipModified();
        MotionLayout();
    }
    /// <summary>
    /// The inspector's default texts and list entries, by key. A key without an entry comes back as
    /// it is.
    /// </summary>
    private static string LOC(string key) => key switch
    {
        "InspectorVM.Defaults.NoSelection" => TransitionKind.None,
        "InspectorVM.Defaults.TransitionKind" => TransitionKind.Fade,
        "InspectorVM.Defaults.TransitionEasing" => Constants.EasingLinear,
        "InspectorVM.Defaults.BlendMode" => Constants.BlendModes.Normal,
        "InspectorVM.Defaults.FitMode" => "Fit",
        "InspectorVM.Defaults.AnchorMode" => "Center",
        "InspectorVM.Defaults.DeformMode" => "None",
        "InspectorVM.Defaults.CameraProjection" => "Perspective",
        "InspectorVM.Defaults.FontWeight" => "Normal",
        "InspectorVM.Defaults.PrimaryColor" => "#FFFFFF",
        "InspectorVM.Defaults.SecondaryColor" => "#000000",
        "InspectorVM.Defaults.BackgroundColor" => "#000000",
        "InspectorVM.Defaults.FillColor" => DefaultShapeFillHex,
        "InspectorVM.Defaults.StrokeColor" => DefaultShapeStrokeHex,
        "InspectorVM.Defaults.ShapeKind" => nameof(GraphicShapeType.Rectangle),
        "InspectorVM.Defaults.LastEffectName" => string.Empty,
        "InspectorVM.EffectNames.Transformation" => ClipEffectCatalog.TransformationEffectName,
        "InspectorVM.EffectNames.AudioAnalysis" => "Audio Analysis",
        "InspectorVM.EffectNames.ColorGrading" => "Color Grading",
        "InspectorVM.EffectNames.ColorCorrection" => "Color Correction",
        "InspectorVM.EffectCategories.Entry1" => "All",
        "InspectorVM.CameraPresets.Entry1" => Strings.Bugger_BlankOption,
        "InspectorVM.CameraPresets.Entry2" => Strings.Bugger_PresetPullBack,
        "InspectorVM.CameraPresets.Entry3" => Strings.Bugger_PresetTrackIn,
        "InspectorVM.CameraAnchors.Entry1" => "Front",
        "InspectorVM.CameraAnchors.Entry2" => "Middle",
        "InspectorVM.CameraAnchors.Entry3" => "Back",
        "InspectorVM.CropShapes.Entry1" => "Rectangle",
        "InspectorVM.CropShapes.Entry2" => "Rounded Rectangle",
        "InspectorVM.CropShapes.Entry3" => "Ellipse",
        "InspectorVM.CropShapes.Entry4" => "Circle",
        _ => key,
    };

    /// <summary>Pushes the throttled pending transform write into the clip now.</summary>
    public void FlushClipEditToModel() => _previewUpdateThrottler?.FlushImmediately();
}
