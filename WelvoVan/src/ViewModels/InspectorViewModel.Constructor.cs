/*
 * Holds the inspector's observable defaults, its fixed option lists and the constructor that wires
 * the view model to the timeline, the preset service, slider drag events and the settings. The
 * constructor sets the transform callback, the preview throttler and the canvas-size provider
 * first, then builds the transformation editor from closures over those fields. Next it subscribes
 * to preset, keyframe-selection and timeline events and loads each preset list once at once. Last
 * it marks which master effects are pinned and filters the available list.
 * OnTimelinePropertyChanged reacts only to playhead moves, and Dispose removes the same
 * subscriptions again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Controls;
using WelvoVan.Models;

namespace WelvoVan.ViewModels
{
    public partial class InspectorViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Created here rather than passed in, and shared: the transformation editor gets this same
        /// instance, and its Changed, EffectPresetsChanged and PackagesChanged events drive the
        /// three preset refresh methods.
        /// </summary>
        private readonly Services.ITransformationPresetService _presetService = new Services.TransformationPresetService();

        /// <summary>
        /// The inspector opens on the Effects tab until the selection or the stored tab order says
        /// otherwise.
        /// </summary>
        [ObservableProperty]
        private InspectorTab _selectedTab = InspectorTab.Effects;
        /// <summary>
        /// Starts empty; LoadTabOrder, called in the constructor, is where its contents come from,
        /// and the instance itself is never replaced.
        /// </summary>
        private readonly ObservableCollection<InspectorTab> _tabOrder = new ObservableCollection<InspectorTab>();
        [ObservableProperty]
        private string _selectedAnchorMode = LOC("InspectorVM.Defaults.AnchorMode");
        /// <summary>
        /// NotifyPropertyChangedFor means toggling this also raises PropertyChanged for ScaleLabel,
        /// so any label derived from the uniform flag updates with it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ScaleLabel))]
        private bool _isUniformScale = true;
        [ObservableProperty]
        private double _scaleX = 1d;
        [ObservableProperty]
        private double _scaleY = 1d;
        /// <summary>
        /// Plain fields, not observable, so writing them raises no notification; both start at 1 to
        /// match the initial ScaleX and ScaleY.
        /// </summary>
        private double _lastUniformScaleX = 1d;
        private double _lastUniformScaleY = 1d;
        [ObservableProperty]
        private string _blendMode = LOC("InspectorVM.Defaults.BlendMode");
        [ObservableProperty]
        private string _fitMode = LOC("InspectorVM.Defaults.FitMode");
        [ObservableProperty]
        private bool _isClipVisible = true;
        [ObservableProperty]
        private double _speed = 1d;
        /// <summary>
        /// The *Maximum properties are observable, so a later change notifies bindings; only their
        /// starting values are fixed here, such as 2000 for position and 10 for scale.
        /// </summary>
        [ObservableProperty]
        private double _positionXMaximum = 2000d;
        [ObservableProperty]
        private double _positionYMaximum = 2000d;
        [ObservableProperty]
        private double _scaleMaximum = 10d;
        [ObservableProperty]
        private double _scaleXMaximum = 10d;
        [ObservableProperty]
        private double _scaleYMaximum = 10d;
        [ObservableProperty]
        private double _anchorXMaximum = 1000d;
        [ObservableProperty]
        private double _deformStrengthMaximum = 10d;
        [ObservableProperty]
        private double _cropLeftMaximum = 1000d;
        [ObservableProperty]
        private double _cropTopMaximum = 1000d;
        [ObservableProperty]
        private double _cropRightMaximum = 1000d;
        [ObservableProperty]
        private double _cropBottomMaximum = 2000d;
        [ObservableProperty]
        private bool _isDeformEnabled = true;
        [ObservableProperty]
        private double _deformAmount = 1d;
        [ObservableProperty]
        private string _deformMode = LOC("InspectorVM.Defaults.DeformMode");
        [ObservableProperty]
        private double _effectIntensity = 1d;
        [ObservableProperty]
        private bool _isCameraEnabled = true;
        [ObservableProperty]
        private bool _isSpace3DEnabled = true;
        [ObservableProperty]
        private bool _isDepthSortEnabled = true;
        [ObservableProperty]
        private bool _isPerspectiveEnabled = true;
        [ObservableProperty]
        private double _cameraPositionXMaximum = 5000d;
        [ObservableProperty]
        private double _cameraZoom = 1d;
        /// <summary>
        /// Camera zoom starts at 1 with a maximum of 2.
        /// </summary>
        [ObservableProperty]
        private double _cameraZoomMaximum = 2d;
        [ObservableProperty]
        private double _cameraViewWidth = 1920d;
        [ObservableProperty]
        private double _cameraPositionYMaximum = 5000d;
        [ObservableProperty]
        private double _cameraPositionZMaximum = 5000d;
        [ObservableProperty]
        private double _cameraTargetXMaximum = 1000d;
        [ObservableProperty]
        private double _cameraTargetYMaximum = 1000d;
        [ObservableProperty]
        private double _cameraTargetZMaximum = 1000d;
        [ObservableProperty]
        private double _space3DPositionXMaximum = 5000d;
        /// <summary>
        /// The 800 default here equals FocusDistance below and the middle camera anchor option
        /// value, so all three start in agreement.
        /// </summary>
        [ObservableProperty]
        private double _cameraDistance = 800d;
        [ObservableProperty]
        private double _space3DPositionYMaximum = 5000d;
        [ObservableProperty]
        private double _space3DPositionZMaximum = 5000d;
        [ObservableProperty]
        private double _space3DDepthMaximum = 1000d;
        [ObservableProperty]
        private double _space3DWidthMaximum = 1000d;
        [ObservableProperty]
        private double _space3DHeightMaximum = 1000d;
        [ObservableProperty]
        private double _lightXMaximum = 1000d;
        [ObservableProperty]
        private double _lightYMaximum = 1000d;
        [ObservableProperty]
        private double _rotationMaximum = 360d;
        /// <summary>
        /// Field of view, focal length, focus distance and aperture start at 68, 50, 800 and 2.8.
        /// </summary>
        [ObservableProperty]
        private double _fieldOfView = 68d;
        [ObservableProperty]
        private double _focalLength = 50d;
        [ObservableProperty]
        private double _focusDistance = 800d;
        [ObservableProperty]
        private double _aperture = 2.8;
        [ObservableProperty]
        private bool _isDepthOfFieldEnabled = true;
        [ObservableProperty]
        private bool _isAutoFocusEnabled = true;
        [ObservableProperty]
        private string _focusTargetId = string.Empty;
        [ObservableProperty]
        private string _cameraProjection = LOC("InspectorVM.Defaults.CameraProjection");
        [ObservableProperty]
        private double _effectMix = 1d;
        [ObservableProperty]
        private double _effectStrength = 1d;
        /// <summary>
        /// The effect collections are readonly, so each instance lives as long as the view model
        /// and bindings to it stay valid; only their contents change.
        /// </summary>
        private readonly ObservableCollection<ClipEffect> _appliedEffects = new ObservableCollection<ClipEffect>();
        private readonly ObservableCollection<ClipEffect> _videoEffects = new ObservableCollection<ClipEffect>();
        private readonly ObservableCollection<ClipEffect> _audioEffects = new ObservableCollection<ClipEffect>();
        private readonly ObservableCollection<ClipEffect> _colorEffects = new ObservableCollection<ClipEffect>();
        private readonly ObservableCollection<ClipEffect> _distortEffects = new ObservableCollection<ClipEffect>();
        [ObservableProperty]
        private double _blurRadius = 10d;
        [ObservableProperty]
        private string _selectedMaskShape = LOC("InspectorVM.Defaults.NoSelection");
        /// <summary>
        /// Filled by RefreshMotionPresets, which the constructor calls right after subscribing to
        /// the preset service.
        /// </summary>
        private readonly ObservableCollection<TransformationPreset> _motionPresets = new ObservableCollection<TransformationPreset>();
        /// <summary>
        /// Filled by RefreshEffectPresets, which is also the EffectPresetsChanged handler.
        /// </summary>
        private readonly ObservableCollection<EffectPreset> _effectPresets = new ObservableCollection<EffectPreset>();
        /// <summary>
        /// Filled by RefreshEffectsPackages, which is also the PackagesChanged handler.
        /// </summary>
        private readonly ObservableCollection<EffectsPackage> _effectsPackages = new ObservableCollection<EffectsPackage>();
        /// <summary>
        /// The levels white points both start at 255, and shadows, midtones and highlights at 25,
        /// 50 and 75.
        /// </summary>
        [ObservableProperty]
        private double _levelsOutputWhite = 255d;
        [ObservableProperty]
        private double _levelsInputWhite = 255d;
        [ObservableProperty]
        private double _shadowsLevel = 25d;
        [ObservableProperty]
        private double _midtonesLevel = 50d;
        [ObservableProperty]
        private double _highlightsLevel = 75d;
        [ObservableProperty]
        private double _vignetteAmount = 50d;
        [ObservableProperty]
        private double _vignetteSize = 100d;
        [ObservableProperty]
        private double _vignetteFeather = 50d;
        [ObservableProperty]
        private double _hueAngle = 180d;
        [ObservableProperty]
        private double _tintAmount = 50d;
        [ObservableProperty]
        private string _selectedLut = LOC("InspectorVM.Defaults.NoSelection");
        [ObservableProperty]
        private double _lutIntensity = 100d;
        /// <summary>
        /// Twelve fixed entries; the first uses the same Transformation key that the constructor
        /// forces into the pinned names.
        /// </summary>
        private readonly ObservableCollection<string> _effectNames = new ObservableCollection<string>
        {
            LOC("InspectorVM.EffectNames.Transformation"),
            LOC("InspectorVM.EffectList.Entry2"),
            LOC("InspectorVM.EffectList.Entry3"),
            LOC("InspectorVM.EffectList.Entry4"),
            LOC("InspectorVM.EffectList.Entry5"),
            LOC("InspectorVM.EffectList.Entry6"),
            LOC("InspectorVM.EffectList.Entry7"),
            LOC("InspectorVM.EffectList.Entry8"),
            LOC("InspectorVM.EffectList.Entry9"),
            LOC("InspectorVM.EffectList.Entry10"),
            LOC("InspectorVM.EffectList.Entry11"),
            LOC("InspectorVM.EffectList.Entry12")
        };
        /// <summary>
        /// Three fixed group entries.
        /// </summary>
        private readonly ObservableCollection<string> _effectGroups = new ObservableCollection<string>
        {
            LOC("InspectorVM.EffectGroups.Entry1"),
            LOC("InspectorVM.EffectGroups.Entry2"),
            LOC("InspectorVM.EffectGroups.Entry3")
        };
        /// <summary>
        /// Field initializers run before the constructor body, so this copy is made from
        /// AllAvailableEffectsMaster before any IsPinned flag is set. AvailableEffectItem must be a
        /// reference type, because the constructor assigns IsPinned through a foreach variable, so
        /// this collection holds the same item objects.
        /// </summary>
        private readonly ObservableCollection<AvailableEffectItem> _availableEffects = new ObservableCollection<AvailableEffectItem>(AllAvailableEffectsMaster);
        [ObservableProperty]
        private string _effectSearchText = string.Empty;
        /// <summary>
        /// Thirteen category filters; the first is also the default SelectedEffectCategory below.
        /// </summary>
        private readonly ObservableCollection<string> _effectCategoryFilters = new ObservableCollection<string>
        {
            LOC("InspectorVM.EffectCategories.Entry1"),
            LOC("InspectorVM.EffectCategories.Entry2"),
            LOC("InspectorVM.EffectCategories.Entry3"),
            LOC("InspectorVM.EffectCategories.Entry4"),
            LOC("InspectorVM.EffectCategories.Entry5"),
            LOC("InspectorVM.EffectCategories.Entry6"),
            LOC("InspectorVM.EffectCategories.Entry7"),
            LOC("InspectorVM.EffectCategories.Entry8"),
            LOC("InspectorVM.EffectCategories.Entry9"),
            LOC("InspectorVM.EffectCategories.Entry10"),
            LOC("InspectorVM.EffectCategories.Entry11"),
            LOC("InspectorVM.EffectCategories.Entry12"),
            LOC("InspectorVM.EffectCategories.Entry13")
        };
        [ObservableProperty]
        private string _selectedEffectCategory = LOC("InspectorVM.EffectCategories.Entry1");
        /// <summary>
        /// The default names the fourth EffectList key, which is also an entry in _effectNames.
        /// </summary>
        [ObservableProperty]
        private string _selectedEffectName = LOC("InspectorVM.EffectList.Entry4");
        [ObservableProperty]
        private string _fontWeight = LOC("InspectorVM.Defaults.FontWeight");
        [ObservableProperty]
        private string _textColor = LOC("InspectorVM.Defaults.PrimaryColor");
        [ObservableProperty]
        private bool _isOutlineEnabled = true;
        [ObservableProperty]
        private string _outlineColor = LOC("InspectorVM.Defaults.SecondaryColor");
        [ObservableProperty]
        private double _outlineWidth = 4d;
        [ObservableProperty]
        private string _shadowColor = LOC("InspectorVM.Defaults.SecondaryColor");
        [ObservableProperty]
        private double _shadowDistance = 2d;
        [ObservableProperty]
        private string _textAnimationIn = LOC("InspectorVM.Defaults.NoSelection");
        [ObservableProperty]
        private string _textAnimationOut = LOC("InspectorVM.Defaults.NoSelection");
        [ObservableProperty]
        private double _gradientStart = 25d;
        [ObservableProperty]
        private double _gradientEnd = 75d;
        [ObservableProperty]
        private bool _isWordWrapEnabled = true;
        [ObservableProperty]
        private string _shapeKind = LOC("InspectorVM.Defaults.ShapeKind");
        [ObservableProperty]
        private string _fillColor = LOC("InspectorVM.Defaults.FillColor");
        [ObservableProperty]
        private string _strokeColor = LOC("InspectorVM.Defaults.StrokeColor");
        [ObservableProperty]
        private double _fillOpacity = 0.75;
        [ObservableProperty]
        private double _shapeWidth = 1920d;
        [ObservableProperty]
        private double _shapeHeight = 1080d;
        [ObservableProperty]
        private string _backgroundColor = LOC("InspectorVM.Defaults.BackgroundColor");
        [ObservableProperty]
        private string _foregroundColor = LOC("InspectorVM.Defaults.PrimaryColor");
        private readonly ObservableCollection<string> _availableFonts = new ObservableCollection<string>();
        /// <summary>
        /// One ClipSnapshot per TimelineClip key.
        /// </summary>
        private readonly Dictionary<TimelineClip, Services.ClipSnapshot> _clipSnapshots = new Dictionary<TimelineClip, Services.ClipSnapshot>();
        /// <summary>
        /// Plain field with a starting value from LOC; it raises no notification when changed.
        /// </summary>
        private string _lastEffectName = LOC("InspectorVM.Defaults.LastEffectName");
        [ObservableProperty]
        private bool _isPresetsExpanded = true;
        /// <summary>
        /// Scroll offsets are stored per Guid, so each key keeps its own value.
        /// </summary>
        private readonly Dictionary<Guid, double> _effectScrollOffsets = new Dictionary<Guid, double>();
        /// <summary>
        /// Changing the width also raises PropertyChanged for PresetThumbnailHeight, so a height
        /// derived from it refreshes in the same step.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PresetThumbnailHeight))]
        private double _presetThumbnailWidth = 176d;
        /// <summary>
        /// Transform, camera, 3D space and crop each get their own three collections: keyframe
        /// times, easing infos and selected key times.
        /// </summary>
        private readonly ObservableCollection<double> _transformKeyframeTimes = new ObservableCollection<double>();
        private readonly ObservableCollection<KeyEasingInfo> _transformKeyEasings = new ObservableCollection<KeyEasingInfo>();
        private readonly ObservableCollection<double> _transformSelectedKeyTimes = new ObservableCollection<double>();
        /// <summary>
        /// Five fixed camera presets.
        /// </summary>
        private readonly ObservableCollection<string> _cameraPresets = new ObservableCollection<string>
        {
            LOC("InspectorVM.CameraPresets.Entry1"),
            LOC("InspectorVM.CameraPresets.Entry2"),
            LOC("InspectorVM.CameraPresets.Entry3"),
            LOC("InspectorVM.CameraPresets.Entry4"),
            LOC("InspectorVM.CameraPresets.Entry5")
        };
        /// <summary>
        /// Not an ObservableProperty; starts on the first preset entry.
        /// </summary>
        private string _selectedCameraPreset = LOC("InspectorVM.CameraPresets.Entry1");
        /// <summary>
        /// Three anchor options with values 0, 800 and 1800; the 800 option matches the
        /// CameraDistance and FocusDistance defaults.
        /// </summary>
        private readonly ObservableCollection<CameraAnchorOption> _cameraAnchorOptions = new ObservableCollection<CameraAnchorOption>
        {
            new CameraAnchorOption { DisplayName = LOC("InspectorVM.CameraAnchors.Entry1"), Value = 0d },
            new CameraAnchorOption { DisplayName = LOC("InspectorVM.CameraAnchors.Entry2"), Value = 800d },
            new CameraAnchorOption { DisplayName = LOC("InspectorVM.CameraAnchors.Entry3"), Value = 1800d }
        };
        private readonly ObservableCollection<FocusTargetItem> _focusTargets = new ObservableCollection<FocusTargetItem>();
        private readonly ObservableCollection<double> _cameraKeyframeTimes = new ObservableCollection<double>();
        private readonly ObservableCollection<KeyEasingInfo> _cameraKeyEasings = new ObservableCollection<KeyEasingInfo>();
        private readonly ObservableCollection<double> _cameraSelectedKeyTimes = new ObservableCollection<double>();
        private readonly ObservableCollection<double> _space3DKeyframeTimes = new ObservableCollection<double>();
        private readonly ObservableCollection<KeyEasingInfo> _space3DKeyEasings = new ObservableCollection<KeyEasingInfo>();
        private readonly ObservableCollection<double> _space3DSelectedKeyTimes = new ObservableCollection<double>();
        private readonly ObservableCollection<double> _cropKeyframeTimes = new ObservableCollection<double>();
        private readonly ObservableCollection<KeyEasingInfo> _cropKeyEasings = new ObservableCollection<KeyEasingInfo>();
        private readonly ObservableCollection<double> _cropSelectedKeyTimes = new ObservableCollection<double>();
        /// <summary>
        /// Six fixed deform modes.
        /// </summary>
        private readonly ObservableCollection<string> _deformModes = new ObservableCollection<string>
        {
            LOC("InspectorVM.DeformModes.Entry1"),
            LOC("InspectorVM.DeformModes.Entry2"),
            LOC("InspectorVM.DeformModes.Entry3"),
            LOC("InspectorVM.DeformModes.Entry4"),
            LOC("InspectorVM.DeformModes.Entry5"),
            LOC("InspectorVM.DeformModes.Entry6")
        };
        /// <summary>
        /// Four fixed crop shapes.
        /// </summary>
        private readonly ObservableCollection<string> _cropShapes = new ObservableCollection<string>
        {
            LOC("InspectorVM.CropShapes.Entry1"),
            LOC("InspectorVM.CropShapes.Entry2"),
            LOC("InspectorVM.CropShapes.Entry3"),
            LOC("InspectorVM.CropShapes.Entry4")
        };
        /// <summary>
        /// Starts at 0.5, the same value as the in, out and crossfade duration defaults below.
        /// </summary>
        private double _lastTransitionDuration = 0.5;
        /// <summary>
        /// Every kind in TransitionKind.All except the one equal to the NoSelection string. String
        /// != is ordinal and case-sensitive, so only an exact match is dropped.
        /// </summary>
        private readonly ObservableCollection<string> _transitionKinds = new ObservableCollection<string>(TransitionKind.All.Where(k => k != LOC("InspectorVM.Defaults.NoSelection")));
        /// <summary>
        /// A separate collection filled from TransitionKind.Easings at construction.
        /// </summary>
        private readonly ObservableCollection<string> _transitionEasings = new ObservableCollection<string>(TransitionKind.Easings);
        [ObservableProperty]
        private string _transitionInKind = LOC("InspectorVM.Defaults.TransitionKind");
        [ObservableProperty]
        private string _transitionInEasing = LOC("InspectorVM.Defaults.TransitionEasing");
        [ObservableProperty]
        private double _transitionInDuration = 0.5;
        [ObservableProperty]
        private double _transitionOutDuration = 0.5;
        [ObservableProperty]
        private double _crossfadeDuration = 0.5;
        [ObservableProperty]
        private string _transitionOutKind = LOC("InspectorVM.Defaults.TransitionKind");
        [ObservableProperty]
        private string _crossfadeKind = LOC("InspectorVM.Defaults.TransitionKind");
        [ObservableProperty]
        private string _defaultTransitionKind = LOC("InspectorVM.Defaults.TransitionKind");
        [ObservableProperty]
        private string _transitionOutEasing = LOC("InspectorVM.Defaults.TransitionEasing");

        /// <summary>
        /// Only timeline and onTransformChanged are required. A null projectSizeProvider or
        /// settingsService is handled at each use through ?. and ??, so passing neither still
        /// builds a working inspector with a 1920 by 1080 canvas and no pinned names from settings.
        /// </summary>
        public InspectorViewModel(
            TimelineViewModel timeline,
            Action onTransformChanged,
            Func<(int Width, int Height)>? projectSizeProvider = null,
            Services.ISettingsService? settingsService = null)
        {
            // The callback is kept both here and inside the throttler; Dispose flushes the
            // throttler so a pending update still reaches it.
            _timelineViewModel = timeline;
            _onApplyTransform = onTransformChanged;
            // Preview updates go through the throttler, so many slider changes lead to few calls
            // of the transform callback. The lambda reads _previewUpdateThrottler when it runs, so it must not be
            // called before the next step sets it.
            _requestPreviewUpdate = () =>
            {
                _previewUpdateThrottler.RequestUpdate();
            };
            // The throttler gets the transform callback and the refresh rate that
            // MainViewModel.DetectMonitorRefreshRate reports.
            _previewUpdateThrottler = new Services.PreviewUpdateThrottler(
                _onApplyTransform,
                MainViewModel.DetectMonitorRefreshRate());
            // May be null; the resolution closure given to the editor below handles that case.
            _getCanvasResolution = projectSizeProvider;
            // May be null; it is only read through ?. when building the pinned names.
            _settingsService = settingsService;

            // Global drag-state signals: any Slider in the app reports drag start and end.
            Services.SliderBehaviors.DragStarted += OnAnySliderDragStarted;
            // These are static events reached through the type, so they keep this instance
            // reachable until Dispose removes both handlers.
            Services.SliderBehaviors.DragEnded += OnAnySliderDragEnded;

            // Restore the tab order before constructing sub-ViewModels.
            LoadTabOrder();

            // The editor gets closures, not values, so it reads the current timeline, the active
            // clip from ResolveActiveTransformationClip, the canvas size and
            // IsTransformSyncPlayhead each time it calls them, not as they were at construction.
            _transformationEditor = new TransformationEditorViewModel(
                () => _timelineViewModel,
                () => ResolveActiveTransformationClip(),
                () =>
                {
                    // With no provider, or a provider that returns nothing usable to ??, the tuple
                    // falls back to (1920, 1080).
                    var (width, height) = _getCanvasResolution?.Invoke() ?? (1920, 1080);
                    return (width, height);
                },
                () =>
                {
                    // The playhead refresh runs before the preview request, so the throttled
                    // preview sees the values that refresh just set.
                    OnTimelinePlayheadMoved();
                    _requestPreviewUpdate();
                },
                _presetService,
                (suggested, isEdit) => AskForPresetName(suggested, isEdit),
                () => IsTransformSyncPlayhead);
            // Subscribing and then refreshing at once fills the list now, not only after the first
            // Changed event.
            _presetService.Changed += OnPresetsChanged;
            RefreshMotionPresets();
            // Same pattern: subscribe, then load once.
            _presetService.EffectPresetsChanged += RefreshEffectPresets;
            RefreshEffectPresets();
            // Forward keyframe selection changes from the editor.
            Transformation.KeyframeSelectionChanged += NotifyKeyframeSelectionChanged;
            // Load the packages collection synchronously.
            _presetService.PackagesChanged += RefreshEffectsPackages;
            // Same pattern for packages; the event handler and the initial load are the same
            // method.
            RefreshEffectsPackages();

            // Subscribe to timeline property changes
            _timelineViewModel.PropertyChanged += OnTimelinePropertyChanged;

            // Initialize properties
            PopulateFonts();

            // Runs after the timeline subscription and font list are set up, so the first
            // selection state is built with both in place.
            UpdateSelectionState();

            // Uses the settings' pinned names when present, otherwise an empty list that the three
            // checks below fill with defaults.
            var visibleNames = _settingsService?.CurrentSettings?.PinnedEffectNames ?? new List<string>();
            // Matches ignore case. Transformation is inserted at index 0 when absent, so it comes
            // first among the defaults.
            if (!visibleNames.Any(p => string.Equals(p, LOC("InspectorVM.EffectNames.Transformation"), StringComparison.OrdinalIgnoreCase))) visibleNames.Insert(0, LOC("InspectorVM.EffectNames.Transformation"));
            // Audio analysis is appended at the end when no name matches it.
            if (!visibleNames.Any(p => string.Equals(p, LOC("InspectorVM.EffectNames.AudioAnalysis"), StringComparison.OrdinalIgnoreCase))) visibleNames.Add(LOC("InspectorVM.EffectNames.AudioAnalysis"));
            // Either name counts as present. A list holding the ColorCorrection name therefore
            // gets no ColorGrading entry, and an empty list ends as Transformation, AudioAnalysis,
            // ColorGrading.
            if (!visibleNames.Any(p => string.Equals(p, LOC("InspectorVM.EffectNames.ColorGrading"), StringComparison.OrdinalIgnoreCase) || string.Equals(p, LOC("InspectorVM.EffectNames.ColorCorrection"), StringComparison.OrdinalIgnoreCase))) visibleNames.Add(LOC("InspectorVM.EffectNames.ColorGrading"));

            // Every master item's flag is reassigned, not only set. An item whose Name matches no
            // visible name, ignoring case, becomes unpinned, and a visible name that matches no
            // item has no effect.
            foreach (var item in AllAvailableEffectsMaster)
            {
                item.IsPinned = visibleNames.Any(p => string.Equals(p, item.Name, StringComparison.OrdinalIgnoreCase));
            }
            // Called last, after every IsPinned value is final, so the filtered list reflects the
            // pins from this constructor.
            FilterAvailableEffects();
        }

        /// <summary>
        /// On timeline playhead moves, refreshes each tab whose SyncPlayhead latch is on so it
        /// follows the keyframed values at the new time.
        /// </summary>
        private void OnTimelinePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any other property returns here. A null or empty PropertyName, which signals that
            // every property changed, also differs from PlayheadPosition and is ignored.
            if (e.PropertyName != nameof(TimelineViewModel.PlayheadPosition)) return;

            // Camera, 3D space, deform, crop and effect handlers each run on every playhead move
            // and get their sync latch as an argument; the transform editor is called only when
            // its latch is on, and ?. skips it when Transformation is null.
            OnCameraPlayheadPositionChanged(IsCameraSyncPlayhead);
            OnSpace3DPlayheadPositionChanged(IsSpace3DSyncPlayhead);
            if (IsTransformSyncPlayhead) { Transformation?.OnPlayheadPositionChanged(); }
            OnDeformPlayheadPositionChanged(IsDeformSyncPlayhead);
            OnCropPlayheadPositionChanged(IsCropSyncPlayhead);
            OnEffectPlayheadPositionChanged(IsEffectSyncPlayhead);
            // Re-evaluate playhead-on-lane / keyframe diamonds against the new playhead.
            RefreshInlineKeyframeProperties();
            // Runs after the inline keyframe refresh, so both see the same new playhead.
            OnTimelinePlayheadMoved();
        }

        /// <summary>
        /// The _isDisposed flag makes a second call do nothing. Handlers come off in the order they were
        /// added, effect events are unhooked from the target clip, and any pending preview update
        /// is flushed so the last change is drawn.
        /// </summary>
        public void Dispose() { if (_isDisposed) return; _isDisposed = true; Services.SliderBehaviors.DragStarted -= OnAnySliderDragStarted; Services.SliderBehaviors.DragEnded -= OnAnySliderDragEnded; if (_timelineViewModel != null) { _timelineViewModel.PropertyChanged -= OnTimelinePropertyChanged; } if (_presetService != null) { _presetService.Changed -= OnPresetsChanged; _presetService.EffectPresetsChanged -= RefreshEffectPresets; _presetService.PackagesChanged -= RefreshEffectsPackages; } if (Transformation != null) { Transformation.KeyframeSelectionChanged -= NotifyKeyframeSelectionChanged; } UnhookEffectEvents(TargetClip); _previewUpdateThrottler?.FlushImmediately(); }

        // Keyframe diamond commands.
        [RelayCommand]
        public void ToggleKeyframePositionX() => ToggleKeyframeForProperty();
        /// <summary>
        /// Like PositionX, this forwards to ToggleKeyframeForProperty with no argument, so the
        /// method itself passes no property name. RelayCommand generates a
        /// ToggleKeyframePositionYCommand for binding.
        /// </summary>
        [RelayCommand]
        public void ToggleKeyframePositionY() => ToggleKeyframeForProperty();
        /// <summary>
        /// Same forwarding for scale; the generated command is ToggleKeyframeScaleCommand.
        /// </summary>
        [RelayCommand]
        public void ToggleKeyframeScale() => ToggleKeyframeForProperty();
        /// <summary>
        /// Same forwarding for rotation; the generated command is ToggleKeyframeRotationCommand.
        /// </summary>
        [RelayCommand]
        public void ToggleKeyframeRotation() => ToggleKeyframeForProperty();

    }
}
