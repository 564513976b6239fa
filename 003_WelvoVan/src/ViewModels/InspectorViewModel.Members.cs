using System.Collections.ObjectModel;
using System.Windows;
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
    private ref TimelineViewModel fnb => ref _timelineViewModel;
    private TimelineViewModel _timeline => _timelineViewModel;
    private TimelineViewModel _timelineVm => _timelineViewModel;
    private TimelineViewModel playheadProvider => _timelineViewModel;
    private TimelineViewModel editor => _timelineViewModel;
    private MainViewModel? _mainViewModel => Application.Current?.MainWindow?.DataContext as MainViewModel;
    private ref Action fnd => ref _onApplyTransform;
    private ref PreviewUpdateThrottler fne => ref _previewUpdateThrottler;
    private ref Func<(int width, int height)>? fnf => ref _getCanvasResolution;
    private Func<(int width, int height)>? projectResolutionProvider => _getCanvasResolution;
    private ref ISettingsService? fnh => ref _settingsService;
    private ref bool fnj => ref _isDisposed;
    private ref TransformationEditorViewModel fto => ref _transformationEditor;
    private ref IUndoRedoService? fya => ref _undoService;
    private ITransformationPresetService fng => _presetService;
    private ITransformationPresetService _presetsService => _presetService;

    /// <summary>Asks for a throttled preview redraw through the transform callback.</summary>
    private Action fnc = null!;
    private Action notifyClipChanged => fnc;
    private Action _updateClipAndRefresh => fnc;
    private Action _refreshCanvas => fnc;

    /// <summary>Tells the timeline that the target clip changed and redraws the preview.</summary>
    private void refreshAfterEffectMutation() { fnb?.NotifyClipModified(); fnc(); }
    private void _notifyAllChanged() => refreshAfterEffectMutation();
    private Action _refreshKeyframingPanelState => RefreshInlineKeyframeProperties;

    /// <summary>
    /// Raised while values are loaded from the model into the inspector, so the change hooks do not
    /// write them back.
    /// </summary>
    private bool fni;
    private ref bool _isUpdating => ref fni;
    private ref bool _updating => ref fni;
    private ref bool isSyncing => ref fni;
    private ref bool _isSyncing => ref fni;
    private ref bool _isSyncingFromModel => ref fni;
    private ref bool _isRefreshingTransformation => ref fni;

    /// <summary>Raised while the uniform-scale branch writes the other axis.</summary>
    private bool fnw;
    private ref double fnx => ref _lastUniformScaleX;
    private ref double fny => ref _lastUniformScaleY;
    private ref string fwl => ref _lastEffectName;
    private ref string _lastSelectedEffectName => ref _lastEffectName;

    // Undo snapshots of a slider drag.
    private ObservableCollection<string> fxz => _availableFonts;
    private Dictionary<TimelineClip, ClipSnapshot> fyb => _clipSnapshots;
    private bool fyc;
    private DispatcherTimer? fyd;
    private string? fye;

    /// <summary>The last edit time of each clip, by clip id.</summary>
    private readonly Dictionary<Guid, double> fyq = new();

    // Camera, 3D space, deform and crop keyframe lists.
    private ObservableCollection<double> fyu => _cameraKeyframeTimes;
    private ObservableCollection<KeyEasingInfo> fyv => _cameraKeyEasings;
    private ObservableCollection<double> fyw => _cameraSelectedKeyTimes;
    private ObservableCollection<string> fyx => _cameraPresets;
    private ref string fyy => ref _selectedCameraPreset;
    private ObservableCollection<CameraAnchorOption> fyz => _cameraAnchorOptions;
    private ref CameraAnchorOption? fza => ref _selectedCameraAnchor;
    private ObservableCollection<FocusTargetItem> fzb => _focusTargets;
    private ref FocusTargetItem? fzc => ref _selectedFocusTarget;
    private bool fzd;
    private ObservableCollection<double> fzf => _space3DKeyframeTimes;
    private ObservableCollection<KeyEasingInfo> fzg => _space3DKeyEasings;
    private ObservableCollection<double> fzh => _space3DSelectedKeyTimes;
    private readonly ObservableCollection<double> fzj = new();
    private readonly ObservableCollection<KeyEasingInfo> fzk = new();
    private readonly ObservableCollection<double> fzl = new();
    private ObservableCollection<double> fzv => _cropKeyframeTimes;
    private ObservableCollection<KeyEasingInfo> fzw => _cropKeyEasings;
    private ObservableCollection<double> fzx => _cropSelectedKeyTimes;
    private readonly ObservableCollection<string> fzz = new();
    private readonly ObservableCollection<string> gab = new();
    private ObservableCollection<string> _transitionKindOptions => _transitionKinds;
    private ObservableCollection<string> _transitionEasingOptions => _transitionEasings;

    // Eyedropper callbacks and the keyframe selection event.
    private Action<string?>? gad;
    private Action? gae;
    private Action? gar;
}
