/*
 * Holds the bindable state of an inspector panel for a selected timeline clip. This covers
 * transform values, a visibility flag for each editor section, and the parameters for shadow,
 * color correction, effects and preview. Each field marked [ObservableProperty] becomes a public
 * property through the CommunityToolkit.Mvvm source generator: the leading underscore is dropped
 * and the first letter capitalized (for example, _zoomX becomes ZoomX), and setting it raises
 * PropertyChanged only when the value actually changes. Unmarked private fields hold
 * collaborators, callbacks and internal flags that bindings cannot reach. The class is partial and
 * implements IDisposable, so instances are meant to be disposed by their owner.
 */
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.ViewModels;

public partial class InspectorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The timeline view model and the apply and reset callbacks are set only by the constructor, so they are fixed
    /// for the lifetime of this instance.
    /// </summary>
    private TimelineViewModel _timelineViewModel;
    /// <summary>
    /// Unlike the reset callback, this field is not readonly, so the compiler does not stop later
    /// assignments to it.
    /// </summary>
    private Action _onApplyTransform;
    private readonly Action _onResetTransform;
    /// <summary>
    /// The throttler is created once, by the constructor, so all preview updates
    /// from this inspector share one instance.
    /// </summary>
    private PreviewUpdateThrottler _previewUpdateThrottler;
    /// <summary>Returns (width, height) of the active canvas preview.</summary>
    private Func<(int width, int height)>? _getCanvasResolution;
    /// <summary>
    /// Nullable, so any use must handle an instance that was never given a settings service.
    /// </summary>
    private ISettingsService? _settingsService;
    private bool _isInitializing;
    private bool _isDisposed;

    /// <summary>
    /// Generates HasClipSelected; renaming this field renames the bound property, and XAML bindings
    /// to the old name fail silently at runtime.
    /// </summary>
    [ObservableProperty]
    private bool _hasClipSelected;

    [ObservableProperty]
    private TimelineClip? _selectedClip;

    // Zoom, position, rotation, crop

    [ObservableProperty]
    private double _zoomX;

    [ObservableProperty]
    private double _zoomY;

    /// <summary>
    /// Setting IsPercent also raises PropertyChanged for IsCropAfterTransform, so a binding on that
    /// computed property refreshes whenever IsPercent changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCropAfterTransform))]
    private bool _isPercent;
    /// <summary>
    /// Starts as true and has no generated property, so changing it raises no change notification
    /// by itself.
    /// </summary>
    private bool _keepAspect = true;

    /// <summary>
    /// Generates ShouldSgCropUncheckedBeUpdated, with the name kept exactly as written.
    /// </summary>
    [ObservableProperty] private bool _shouldSgCropUncheckedBeUpdated;
    /// <summary>
    /// Setting Rotation also raises PropertyChanged for HasRotation, so a view bound to HasRotation
    /// is updated together with the angle.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRotation))]
    private double _rotation;

    /// <summary>
    /// The position pair is separate from the zoom pair, and each axis raises its own notification,
    /// so setting both produces two change events.
    /// </summary>
    [ObservableProperty] private double _posX;
    [ObservableProperty] private double _posY;

    // Per-property visibility
    [ObservableProperty] private bool _showZoom;
    [ObservableProperty] private bool _showPosition;
    [ObservableProperty] private bool _showRotation;
    [ObservableProperty] private bool _showAnchor;
    [ObservableProperty] private bool _showCrop;
    [ObservableProperty] private bool _showTransformDxDy;
    [ObservableProperty] private bool _showAdvancedVideoTransform;
    // Shadow (drop shadow on any video layer/clip)
    [ObservableProperty] private bool _showShadowSection;
    [ObservableProperty] private bool _isShadowEnabled;
    [ObservableProperty] private bool _showDirection;
    [ObservableProperty] private bool _showDistance;
    [ObservableProperty] private bool _showBlur;
    [ObservableProperty] private bool _showOpacity;
    [ObservableProperty] private bool _showCastsShadows;
    [ObservableProperty] private double _shadowDirection;
    [ObservableProperty] private double _shadowBlur;

    /// <summary>
    /// Takes four nullable doubles; because the delegate itself is nullable, callers must check it
    /// before invoking.
    /// </summary>
    private Action<double?, double?, double?, double?>? _parentCropUpdate;

    [ObservableProperty] private bool _showOnlyShadow;
    [ObservableProperty] private bool _showBrushColor;
    [ObservableProperty] private bool _showBrushOpacity;
    [ObservableProperty] private bool _showLightDirection;
    [ObservableProperty] private bool _videoColorCorrections;
    [ObservableProperty] private bool _showCcSectionRequested;
    [ObservableProperty] private bool _transCropEnabled;
    [ObservableProperty] private bool _vibranceEnabled;
    [ObservableProperty] private bool _saturateHaloEnabled;
    [ObservableProperty] private bool _useColorGrid;
    [ObservableProperty] private bool _colorEnabled;
    [ObservableProperty] private bool _hasVideoCrop;

    [ObservableProperty] private double _brushColorR;
    [ObservableProperty] private double _brushColorG;
    [ObservableProperty] private double _brushColorB;
    [ObservableProperty] private double _brushColorA;
    [ObservableProperty] private double _brushOpacity;
    [ObservableProperty] private double _lightDirection;
    // Video Color Corrections
    [ObservableProperty] private double _ccIntensity;
    [ObservableProperty] private double _ccSaturation;
    [ObservableProperty] private double _ccVibrance;
    [ObservableProperty] private double _ccBrightness;
    [ObservableProperty] private double _ccContrast;
    [ObservableProperty] private double _ccHighlight;
    [ObservableProperty] private double _ccShadow;
    [ObservableProperty] private double _ccMidtone;
    [ObservableProperty] private double _saturateHaloIntensity;

    // Clip-level Color filter
    [ObservableProperty] private bool _showClipColorSection;
    [ObservableProperty] private double _clipColorIntensity;
    [ObservableProperty] private bool _showChromaKey;
    [ObservableProperty] private bool _chromaKeyInvert;
    [ObservableProperty] private bool _showGrainArtifacting;
    [ObservableProperty] private bool _showHueShift;
    [ObservableProperty] private double _glowR;
    [ObservableProperty] private double _glowG;
    [ObservableProperty] private double _glowB;
    [ObservableProperty] private bool _showSaturation;
    [ObservableProperty] private bool _showAberration;
    [ObservableProperty] private bool _showBloom;
    [ObservableProperty] private bool _showBlurRadius;
    [ObservableProperty] private bool _showVhsJitter;

    // Effects section — per-clip effects added by user
    [ObservableProperty] private bool _showEffectsSection;
    [ObservableProperty] private bool _showTransformationEffectBox;
    /// <summary>
    /// Each effect category keeps its own nullable selected ClipEffect, so several categories can
    /// have a selection at the same time.
    /// </summary>
    [ObservableProperty] private ClipEffect? _selectedTransformationEffect;
    [ObservableProperty] private ClipEffect? _selectedDropShadowEffect;
    [ObservableProperty] private ClipEffect? _selectedGlowEffect;
    [ObservableProperty] private ClipEffect? _selectedFilterEffect;
    [ObservableProperty] private ClipEffect? _selectedChromaKeyEffect;
    [ObservableProperty] private ClipEffect? _selectedHueShiftEffect;
    [ObservableProperty] private ClipEffect? _selectedSaturationEffect;
    [ObservableProperty] private bool _showDropShadow;
    [ObservableProperty] private bool _showGlow;
    [ObservableProperty] private bool _showFilter;
    [ObservableProperty] private bool _showDifferenceMatte;
    [ObservableProperty] private bool _showFilterPostfxMenu;
    [ObservableProperty] private ClipEffect? _selectedColorEffect;

    /// <summary>
    /// Declared non-nullable but not readonly, so it can be replaced after construction.
    /// </summary>
    private TransformationEditorViewModel _transformationEditor;

    /// <summary>
    /// CurrentPage starts at 0 and TotalPages at 1, which gives a single page whose index is 0
    /// before any paging data arrives.
    /// </summary>
    [ObservableProperty] private int _currentPage;
    [ObservableProperty] private int _totalPages = 1;
    [ObservableProperty] private bool _showVideoInOut;

    // Effect parameter value holders
    [ObservableProperty] private double _dropShadowBlur;
    [ObservableProperty] private double _dropShadowDirection;
    [ObservableProperty] private double _dropShadowDistance;
    [ObservableProperty] private double _inDuration;
    [ObservableProperty] private double _outDuration;
    [ObservableProperty] private double _selectedVideoInDuration;
    [ObservableProperty] private double _selectedClipOutDuration;
    [ObservableProperty] private double _selectedVideoOutDuration;
    [ObservableProperty] private double _selectedVideoInOutDuration;
    [ObservableProperty] private double _selectedTransformationLeft;
    [ObservableProperty] private double _selectedTransformationTop;
    [ObservableProperty] private double _selectedTransformationRight;
    [ObservableProperty] private double _selectedTransformationBottom;
    [ObservableProperty] private double _selectedTransformationVideoZoomX;
    /// <summary>
    /// Both encoding modes start at 16 rather than the int default of 0.
    /// </summary>
    [ObservableProperty] private int _selectedTransformationEncodingMode = 16;
    [ObservableProperty] private int _selectedFilterTransitionEncodingMode = 16;
    [ObservableProperty] private double _selectedTransformationVideoZoomY;
    [ObservableProperty] private double _selectedTransformationVideoPosX;
    [ObservableProperty] private double _selectedTransformationVideoPosY;
    [ObservableProperty] private double _selectedTransformationVideoRot;
    [ObservableProperty] private double _selectedTransformationVideoAnchorX;
    [ObservableProperty] private double _selectedTransformationVideoAnchorY;
    [ObservableProperty] private double _selectedTransformationVideoAnchorZ;
    [ObservableProperty] private double _selectedFilterTransitionVideoAnchorX;
    [ObservableProperty] private double _selectedFilterTransitionVideoAnchorY;
    [ObservableProperty] private double _selectedFilterTransitionVideoAnchorZ;
    [ObservableProperty] private double _selectedFrPfScaleX;
    [ObservableProperty] private double _selectedFrPfScaleY;
    [ObservableProperty] private double _glowBloomRadius;

    [ObservableProperty] private double _sourceFilterInDuration;
    [ObservableProperty] private double _selectiveRange;
    [ObservableProperty] private double _selectiveHue;
    [ObservableProperty] private double _selectiveSat;
    [ObservableProperty] private int _selectedCcTabIndex;

    /// <summary>
    /// Setting PreviewDpX also raises PropertyChanged for ActiveSelectiveColorBrush and
    /// ActiveSelectiveColorLabel; setting PreviewDpY raises only its own notification.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveSelectiveColorBrush))]
    [NotifyPropertyChangedFor(nameof(ActiveSelectiveColorLabel))]
    private double _previewDpX;

    [ObservableProperty] private double _previewDpY;
    [ObservableProperty] private double _previewSizeX;
    [ObservableProperty] private double _previewSizeY;
    [ObservableProperty] private double _previewDpZ;
    [ObservableProperty] private double _previewPosX;
    [ObservableProperty] private double _previewPosY;
    /// <summary>
    /// Initialized to an empty string rather than null, so the generated string property is
    /// non-null from the start.
    /// </summary>
    [ObservableProperty] private string _transformationVideoTime = "";
    [ObservableProperty] private bool _isPickingAnchor;
    [ObservableProperty] private bool _showSelectiveCorrections;
    [ObservableProperty] private ClipEffect? _selectedSelectiveEffect;
    [ObservableProperty] private bool _showCrossfadeSpecific;
    private string _scenePath = "";
    [ObservableProperty] private ClipEffect? _selectedCrossfadeEffect;
    [ObservableProperty] private bool _showTransLevel;
    [ObservableProperty] private bool _showIntroOutro;
    [ObservableProperty] private bool _isRenamePanelOpen;
    [ObservableProperty] private bool _showTextTools;
    [ObservableProperty] private double _crossfadeBlend;
    [ObservableProperty] private double _crossfadeRate;

    [ObservableProperty]
    private bool _previewChromaKey;

    [ObservableProperty]
    private bool _previewLayerViewOnly;

    [ObservableProperty] private bool _showTextContrast;
    [ObservableProperty] private bool _showTextDropShadow;

    /// <summary>
    /// Setting PreviewShapeType also raises PropertyChanged for IsShapeBox, so views that depend on
    /// the shape kind re-evaluate it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsShapeBox))]
    private GraphicShapeType _previewShapeType;

    [ObservableProperty] private double _psMidHighlight;
    [ObservableProperty] private double _psFOscLight;

    private IUndoRedoService? _undoService;

    private bool _spatialCropDragWasPreviewActive;
    /// <summary>
    /// A DispatcherTimer raises Tick on the thread of its Dispatcher, so tick handlers can update
    /// bound properties without marshalling. It is nullable and only exists once it has been
    /// created.
    /// </summary>
    private DispatcherTimer? _chromaKeyPreviewRedrawTimer;

    /// <summary>
    /// Generates HasCrossfaderControl, a bool that defaults to false.
    /// </summary>
    [ObservableProperty]
    private bool _hasCrossfaderControl;

    [ObservableProperty] private bool _crossfadeInvert;
    [ObservableProperty] private bool _transWipeChecked;
    [ObservableProperty] private bool _htmlOperationIsDirty;
    [ObservableProperty] private bool _htmlOperationIdsDirty;
    [ObservableProperty] private bool _htmlOperationHasId;
    [ObservableProperty] private bool _zmHijackSwitch;
    /// <summary>
    /// Generates SuppressPreviewDuringKeyDrag, a bool that defaults to false.
    /// </summary>
    [ObservableProperty]
    private bool _suppressPreviewDuringKeyDrag;
    [ObservableProperty] private bool _extractKeyframe;
    [ObservableProperty] private bool _selCorrectionDirty;
    [ObservableProperty] private bool _showSelectiveHue;

    /// <summary>
    /// The public scale range runs from 0.1 to 10, which is one tenth to ten times. Because these
    /// are const, assemblies that reference them compile in the values, so changing them requires
    /// rebuilding those callers.
    /// </summary>
    public const double MinScaleValue = 0.1;
    public const double MaxScaleValue = 10d;

    [ObservableProperty] private bool _showSelectiveSaturation;

    /// <summary>
    /// These two selections are plain fields with no generated property, so any change notification
    /// for them has to be raised by hand.
    /// </summary>
    private CameraAnchorOption? _selectedCameraAnchor;
    private FocusTargetItem? _selectedFocusTarget;
    private bool _isSyncingFocusTarget;

    /// <summary>
    /// Each element-move value is a separate observable double, so every field raises its own
    /// change event when set.
    /// </summary>
    [ObservableProperty]
    private double _elementMovePosX;
    [ObservableProperty] private double _elementMoveScaleY;
    [ObservableProperty] private double _elementMoveDuration;
    [ObservableProperty] private double _elementMoveDragX;
    [ObservableProperty] private double _elementMoveDragY;
    [ObservableProperty] private double _elementMoveDragZ;
    [ObservableProperty] private double _elementMoveOpacity;
    [ObservableProperty] private double _elementMoveRotZ;
    [ObservableProperty] private double _elementMoveRotX;
    [ObservableProperty] private double _elementMovePosY;

    [ObservableProperty]
    private bool _hasElementTransforms;

    [ObservableProperty] private double _musicCompDuration;

    // Cached statuses for left panel status buttons.
    [ObservableProperty] private string _aeIntegrationStatus = "";
    [ObservableProperty] private string _titlesBackgroundsStatus = "";

    /// <summary>
    /// Both callbacks are nullable and may be absent, so they must be checked before they are
    /// invoked.
    /// </summary>
    private Action<string>? _onStatusMessage;
    private Action? _onOpenElementMove;

    /// <summary>
    /// With a step of 0.5 and a maximum of 10, a duration stepped up from 0 reaches the maximum
    /// after 20 steps (20 × 0.5 = 10). Like the scale limits, these are const and compiled into
    /// callers.
    /// </summary>
    public const double CrossfadeDurationStep = 0.5;
    public const double CrossfadeDurationMax = 10d;

    /// <summary>
    /// A nullable Action held in a field, so it can be stored now and invoked, or cleared, later.
    /// </summary>
    private Action? _pendingNotification;
}
