/*
 * Holds the application-wide view model state that is backed by persisted settings and shared with
 * the media pool, timeline, preview and inspector child view models. Each settings property setter
 * clamps or compares its value, writes it into the settings service's CurrentSettings, forwards it
 * to the matching child view model, saves, and raises change notification, so setting the same
 * value again does nothing. ApplyLoadedSettings replays the stored settings through those setters
 * at startup and then applies the theme and preferences in a fixed order. The recent and
 * auto-saved project lists are recomputed from settings on every read, and RefreshProjectHistory
 * tells bindings to read them again. The monitor refresh rate is detected by querying the screen
 * device context through Win32.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Media;
using WelvoVan.Services.AudioEngine;
using WelvoVan.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace WelvoVan.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    private const long PlayheadScrollMargin = 150;
    private long _lastAutoScrollTime;
    private bool _isPlayheadDragging;
    private Guid? _lastLayerId;
    public const int MaxPreviewLayers = 10;
    private const int LayerSnapshotInterval = 30;
    private bool _previewBackgroundVisible;
    private TimeSpan _lastSnapshotTime = TimeSpan.Zero;
    private long _lastSnapshotTicks;
    private TimeSpan _snapshotElapsed;
    private double _bgSnapshotCpuTime;
    private bool _lastBgPlaying;
    private bool _isDisposed;
    private bool _isBackgroundSnapshotPending;
    private bool _isInitialized;
    private readonly ISettingsService _settingsService;
    private readonly IDialogService _dialogService;

    [ObservablePropertyAttribute]
    private ActiveSelectionPanel _activeSelectionPanel = ActiveSelectionPanel.Timeline;
    private TimelineClip? _lastInspectedClip;
    private readonly DispatcherTimer _autoSaveTimer;
    private long _dirtyMarkedTicks;
    private bool _layoutCompletedPending;

    private readonly DispatcherTimer _previewThrottleTimer;

    private readonly AudioMixerEngine _audioMixerEngine;

    private bool _isClosing;

    [ObservablePropertyAttribute]
    private string? _statusMessage;

    [ObservablePropertyAttribute]
    private bool _isProcessing;

    [ObservablePropertyAttribute]
    private bool _isMediaPoolVisible;

    [ObservablePropertyAttribute]
    private bool _isInspectorVisible;

    public event Action? PreviewLayoutChanged;

    [ObservablePropertyAttribute]
    private bool _isFullScreenPreview;

    [ObservablePropertyAttribute]
    private bool _isTimelineFocused;

    [ObservablePropertyAttribute]
    private double _progressValue;

    [RelayCommand]
    public void SetMonochromeTheme()
    {
        // Both theme flags are set as a pair so that exactly one is true. The choice is stored by
        // name, "Monochrome" or "Blue", which is the form ApplyLoadedSettings reads back.
        IsMonochromeTheme = true;
        IsBlueTheme = false;
        ThemeManager.ApplyTheme(AppTheme.Monochrome);
        _settingsService.CurrentSettings.Theme = "Monochrome";
        _settingsService.Save();
    }

    [RelayCommand]
    public void SetBlueTheme()
    {
        IsBlueTheme = true;
        IsMonochromeTheme = false;
        ThemeManager.ApplyTheme(AppTheme.Blue);
        _settingsService.CurrentSettings.Theme = "Blue";
        _settingsService.Save();
    }

    public List<RecentProject> RecentProjectsForDisplay
    {
        // The storage service works from RecentProjects, which is already filtered and sorted, and
        // is asked for at most five entries.
        get { return FLEXStorageService.GetRecentProjectsForDisplay(RecentProjects, 5); }
    }

    public List<RecentProject> AutoSavedProjectsForDisplay
    {
        // A project with no file yet lists the unsaved auto-saves (autosave_<time>) that AutoSaveTick writes.
        get { return FLEXStorageService.GetAutoSavedProjects(string.IsNullOrEmpty(ProjectFilePath) ? "autosave" + WelvoVan.Localization.AppResources.ProjectFileExtension : ProjectFilePath, RecentProjects, FLEXStorageService.AutoSavedScope.CurrentProjectOnly); }
    }

    private bool _isDragInterceptionRequested;
    private bool _needsToMoveMouseAtRelease;
    private DispatcherTimer? _moveToInputTimer;
    private int _dragInterceptionCount;

    private const int LayerSignatureCapacity = 64;
    /// <summary>
    /// These are the standard 64-bit FNV offset basis and FNV prime.
    /// </summary>
    private const ulong FnvOffsetBasis = 14695981039346656037UL;
    private const ulong FnvPrime = 1099511628211UL;

    private readonly MediaPoolViewModel _mediaPoolViewModel;
    private readonly TimelineViewModel _timelineViewModel;
    private readonly PreviewViewModel _previewViewModel;
    private readonly InspectorViewModel _inspectorViewModel;
    private readonly IUndoRedoService _undoRedoService;

    public ISettingsService SettingsService => _settingsService;

    public AppSettings Settings => _settingsService.CurrentSettings;

    public double DefaultLayerHeight
    {
        get { return _settingsService.CurrentSettings.DefaultLayerHeight; }
        set
        {
            // Values are held to the range 30–300, so 500 becomes 300 and 10 becomes 30. A
            // difference under 0.1 counts as no change, which keeps floating rounding noise from
            // triggering another save and notification.
            double clamped = Math.Clamp(value, 30, 300);
            if (Math.Abs(_settingsService.CurrentSettings.DefaultLayerHeight - clamped) < 0.1) return;
            _settingsService.CurrentSettings.DefaultLayerHeight = clamped;
            if (Timeline != null) Timeline.DefaultLayerHeight = clamped;
            _settingsService.Save();
            OnPropertyChanged(nameof(DefaultLayerHeight));
            AppLogger.LogInfo($"DefaultLayerHeight set to {clamped}", "Settings");
        }
    }

    public TimelineThumbnailMode TimelineThumbnailMode
    {
        get { return _settingsService.CurrentSettings.TimelineThumbnailMode; }
        set
        {
            // An equal value returns before any save or notification, so a binding that writes
            // back the current value does not cause a save.
            if (_settingsService.CurrentSettings.TimelineThumbnailMode == value) return;
            _settingsService.CurrentSettings.TimelineThumbnailMode = value;
            if (Timeline != null) Timeline.TimelineThumbnailMode = value;
            _settingsService.Save();
            OnPropertyChanged(nameof(TimelineThumbnailMode));
            AppLogger.LogInfo($"TimelineThumbnailMode set to {value}", "Settings");
        }
    }

    public PreviewQualityMode PreviewQuality
    {
        get { return _settingsService.CurrentSettings.PreviewQuality; }
        set
        {
            if (_settingsService.CurrentSettings.PreviewQuality == value) return;
            _settingsService.CurrentSettings.PreviewQuality = value;
            if (Preview != null) Preview.PreviewQuality = value;
            _settingsService.Save();
            OnPropertyChanged(nameof(PreviewQuality));
            AppLogger.LogInfo($"PreviewQuality set to {value}", "Settings");
        }
    }

    public int AutoSaveIntervalMinutes
    {
        get { return _settingsService.CurrentSettings.AutoSaveIntervalMinutes; }
        set
        {
            // Values are held to 1–120 minutes, so 0 becomes 1 and 500 becomes 120. The auto-save
            // timer is given the new interval here as well as the stored setting.
            int clamped = Math.Clamp(value, 1, 120);
            if (_settingsService.CurrentSettings.AutoSaveIntervalMinutes == clamped) return;
            _settingsService.CurrentSettings.AutoSaveIntervalMinutes = clamped;
            _autoSaveTimer.Interval = TimeSpan.FromMinutes(clamped);
            _settingsService.Save();
            OnPropertyChanged(nameof(AutoSaveIntervalMinutes));
            AppLogger.LogInfo($"AutoSaveIntervalMinutes set to {clamped}", "Settings");
        }
    }

    public MediaPoolViewModel MediaPool => _mediaPoolViewModel;
    public TimelineViewModel Timeline => _timelineViewModel;
    public PreviewViewModel Preview => _previewViewModel;
    public InspectorViewModel Inspector => _inspectorViewModel;
    public IUndoRedoService UndoRedo => _undoRedoService;
    public bool CanUndo => UndoRedo.CanUndo;
    public bool CanRedo => UndoRedo.CanRedo;
    public List<RecentProject> RecentProjects
    {
        get
        {
            // The list is rebuilt on every read, and each read checks the disk. Null entries,
            // blank paths and files that no longer exist are dropped, and then the five most
            // recently opened are kept.
            return _settingsService.CurrentSettings.RecentProjects
                .Where(r => r != null && !string.IsNullOrWhiteSpace(r.FilePath) && File.Exists(r.FilePath))
                .OrderByDescending(r => r.LastOpened)
                .Take(5)
                .ToList();
        }
    }

    public DateTime ProjectCreatedDate
    {
        get { return _projectCreatedDate; }
        set { _projectCreatedDate = value; }
    }

    private void EnsureLastLayerClipIdsCapacity(int capacity)
    {
        // The arrays only ever grow. The new size is at least double the old length: a length of
        // 64 asked for 65 becomes 128, while a request past double, such as 200, is taken exactly.
        // All three parallel arrays are resized together so that one index refers to the same
        // layer in each. Array.Resize keeps the existing contents.
        if (_lastLayerClipIds.Length >= capacity) return;
        int newSize = Math.Max(capacity, _lastLayerClipIds.Length * 2);
        Array.Resize(ref _lastLayerClipIds, newSize);
        Array.Resize(ref _lastLayerSignatureValid, newSize);
        Array.Resize(ref _lastLayerSignatures, newSize);
    }

    public IReadOnlyList<Services.ExpandedTimelineTrack> GetExpandedTracks()
    {
        // Nested timelines are expanded against the timeline's full list of timelines, and the
        // expander produces the result.
        return _nestedExpander.Expand(Timeline.Tracks, Timeline.Timelines);
    }

    public void RefreshProjectHistory()
    {
        // These properties are computed and have no backing field, so bindings only re-read them
        // when they are notified here.
        OnPropertyChanged(nameof(RecentProjects));
        OnPropertyChanged(nameof(RecentProjectsForDisplay));
        OnPropertyChanged(nameof(AutoSavedProjectsForDisplay));
    }

    public void SaveSettings() => _settingsService.Save();

    public void ApplyPreferences()
    {
        AppSettings settings = _settingsService.CurrentSettings;
        if (Timeline != null)
        {
            Timeline.ApplyPreferenceSettings(settings);
        }
        if (Preview != null)
        {
            Preview.ApplyPreferenceSettings(settings);
        }
        if (Inspector != null)
        {
            Inspector.ApplyPreferenceSettings(settings);
        }
        // The pool's proxy switch is what the import reads.
        MediaPool.IsCreateProxiesEnabled = settings.AutoGenerateProxies;
        // A missing position counts as centre, and any other value selects the right-hand layout,
        // so exactly one layout flag ends up true.
        var layoutPos = settings.PreviewLayoutPosition ?? AppSettings.PreviewLayoutCenter;
        if (layoutPos == AppSettings.PreviewLayoutCenter)
        {
            IsCenterPreviewLayout = true;
            IsRightPreviewLayout = false;
        }
        else
        {
            IsRightPreviewLayout = true;
            IsCenterPreviewLayout = false;
        }
        _settingsService.Save();
    }

    public void ApplyLoadedSettings()
    {
        AppSettings settings = _settingsService.CurrentSettings;
        // Each assignment goes through the property setters above. Because the value comes from
        // the same stored settings, the setter usually finds no change and returns early. The
        // explicit OnPropertyChanged calls at the end make bindings refresh anyway.
        AutoSaveIntervalMinutes = settings.AutoSaveIntervalMinutes;
        // A stored height of zero or less is replaced by 80 before clamping.
        DefaultLayerHeight = settings.DefaultLayerHeight > 0 ? settings.DefaultLayerHeight : 80;
        TimelineThumbnailMode = settings.TimelineThumbnailMode;
        PreviewQuality = settings.PreviewQuality;
        // The theme goes first: its ThemeChanged resets the timeline colours to the theme's
        // defaults, and ApplyPreferences then puts the saved colours back.
        string theme = settings.Theme ?? "Monochrome";
        // Any theme name other than "Blue", including a missing one, selects Monochrome.
        IsMonochromeTheme = theme != "Blue";
        IsBlueTheme = theme == "Blue";
        ThemeManager.ApplyTheme(IsBlueTheme ? AppTheme.Blue : AppTheme.Monochrome);
        ApplyPreferences();
        if (Timeline != null)
        {
            // The child view models are handed the values again directly. The setters above skip
            // forwarding when the stored value was unchanged.
            Timeline.SnapToGrid = settings.SnapToGrid;
            Timeline.DefaultLayerHeight = DefaultLayerHeight;
            Timeline.TimelineThumbnailMode = TimelineThumbnailMode;
        }
        if (Preview != null)
        {
            Preview.UseNativeEngine = settings.UseNativeEngine;
            Preview.PreviewQuality = PreviewQuality;
        }
        // The mixer takes its monitor mode and normalisation target from the preview, so it
        // follows whatever ApplyPreferences gave the preview.
        _audioMixerEngine.SetMonitorMode(Preview.AudioMonitorMode);
        _audioMixerEngine.SetNormalizeTargetDb(Preview.AudioNormalizeTargetDb);
        OnPropertyChanged(nameof(AutoSaveIntervalMinutes));
        OnPropertyChanged(nameof(DefaultLayerHeight));
        OnPropertyChanged(nameof(TimelineThumbnailMode));
        OnPropertyChanged(nameof(PreviewQuality));
    }

    public static int DetectMonitorRefreshRate()
    {
        // 116 is the GetDeviceCaps index for the vertical refresh rate in hertz.
        const int VREFRESH = 116;
        try
        {
            // GetDC with a null window returns the device context for the whole screen. It is
            // released straight after the single query.
            IntPtr hdc = GetDC(IntPtr.Zero);
            if (hdc != IntPtr.Zero)
            {
                int hz = GetDeviceCaps(hdc, VREFRESH);
                ReleaseDC(IntPtr.Zero, hdc);
                // Only 30–360 Hz is accepted. A reading such as 0 or 1, which the API can return
                // to mean the hardware default, falls through to the fallback, while 144 is
                // returned as is.
                if (hz >= 30 && hz <= 360)
                {
                    return hz;
                }
            }
        }
        catch
        {
        }
        // A failed call, a null context or an out-of-range reading all end here with 60 Hz.
        return 60;
    }

    /// <summary>
    /// These are the Win32 imports used only by DetectMonitorRefreshRate.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

    [DllImport("gdi32.dll")]
    private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);
}
