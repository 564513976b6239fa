using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Services.AudioEngine;
using WelvoVan.Views;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace WelvoVan.ViewModels;

/// <summary>
/// The fields, state and helpers that the other MainViewModel pieces use, under the names they use.
/// Names that stand for a member already held under another name point at it.
/// </summary>
public partial class MainViewModel : ObservableObject, IDisposable
{
    // Easing names of new keyframes: the second and later keys ease linearly, a first key holds.
    public const string EasingLinear = EasingCurve.Names.Linear;
    public const string EasingConstant = EasingCurve.Names.Hold;

    // Services, sub view models, timers and engines set in the constructor.
    private IDialogService? _messageService => _dialogService;
    private AudioMixerEngine _audioMixer => _audioMixerEngine;
    private AudioMixerEngine _audioGraph => _audioMixerEngine;
    private AudioMixerEngine _audioPlayback => _audioMixerEngine;
    private DispatcherTimer? _playbackAdvanceTimer;
    private IUndoRedoService TimelinePanel => UndoRedo;
    private NestedTimelineExpander _expander => _nestedExpander;
    private NestedTimelineExpander _nestedTimelineExpander => _nestedExpander;

    // Per-layer state, grown together by EnsureLastLayerClipIdsCapacity.
    private Guid?[] _lastLayerClipIds = new Guid?[LayerSignatureCapacity];
    private bool[] _lastLayerSignatureValid = new bool[LayerSignatureCapacity];
    private ulong[] _lastLayerSignatures = new ulong[LayerSignatureCapacity];
    private readonly HashSet<int> _secondaryLayerIndices = new();
    private readonly bool[] _previewLayersWithContent = new bool[LayerSignatureCapacity];
    private readonly int[] _idleFramesPerLayer = new int[LayerSignatureCapacity];
    private readonly double[] _lastVideoRenderSamples = new double[LayerSignatureCapacity];
    private readonly Dictionary<string, int> _slotKeyToPooledLayer = new();
    private readonly Dictionary<string, int> _slotKeyToAlternateLayer = new();

    // Native preview signatures: structure, visual, combined, predecode.
    private string _lastNativeSignature = string.Empty;
    private string _lastNativeVisualSignature = string.Empty;
    private string _lastNativeCombinedSignature = string.Empty;
    private string _lastNativePreDecodeSignature = string.Empty;
    private string _nativeLastLoggedCombinedSignature = string.Empty;
    private bool _lastNativeEngageState;
    private bool _nativeFramePushPending;
    private long _previewLastAppliedFrameIndex = -1L;
    private long _lastNativeSignatureRefreshTick;
    private readonly List<TimelineLayer> _nativeLayerScratch = new();
    private readonly List<TimelineClip> _nativeEligibleClips = new();
    private readonly List<TimelineLayer> _nativeEligibleTracks = new();
    private readonly Dictionary<Guid, string> _effectiveVideoSources = new();
    private Guid? _lastDescribedTopClipId;

    // Codecs the in-process decoder plays; any other known codec needs the fallback path.
    private static readonly HashSet<string> NativeDecodableCodecs = new(StringComparer.OrdinalIgnoreCase) { "h264", "hevc", "vp8", "vp9", "av1", "mpeg4", "mpeg2video", "prores", "mjpeg" };

    // Audio snapshot push.
    private DateTime _lastAudioPush = DateTime.MinValue;
    private string _lastAudioSnapshotSig = string.Empty;
    private IReadOnlyList<TimelineClip> _cachedFlatClips = Array.Empty<TimelineClip>();

    // Scrubbing and free play.
    private double _lastLoggedPlayheadSeconds = -1d;
    private TimeSpan _pendingPreviewPosition;
    private long _lastScrubTicks;
    private TimeSpan _lastScrubPosition;
    private double _scrubVelocity;
    private bool _isFastScrubbing;
    private bool _previewFlushQueued;
    private DateTime _lastScrubPreviewTime = DateTime.MinValue;
    private bool _loopRangeEntered;
    private TimelineClip? _clipUnderCursor;
    private TimeSpan _lastPreviewPosition = TimeSpan.MinValue;
    private long _lastFreePlayTicks;
    private bool _advanceOneFrameOnNextTick;
    private long hge = -1L;

    // Transform refresh coalescing.
    private bool _transformRefreshPending;
    private bool _transformRefreshQueued;
    private DispatcherTimer? _transformRefreshFallbackTimer;

    // Layout and theme read at start, and the first-clip auto-save.
    private bool _isAlternatePreviewLayout;
    private bool _isLightTheme;
    private bool _clipMaintenanceQueued;
    private bool _firstClipAutoSaved;
    private int _lastTimelineClipCount;
    private bool _suppressFirstClipAutoSave;
    private DateTime _projectCreatedDate = DateTime.Now;

    // Project state.
    private bool _suppressMarkModified;
    private bool _isResettingProject;
    private bool _isRestoringSession;
    private DateTime _lastModified;
    [ObservableProperty] private string _projectTitle = "FLEX Editor";
    [ObservableProperty] private string _latestActivity = string.Empty;
    [ObservableProperty] private string _importProgressHint = string.Empty;
    [ObservableProperty] private bool _isPreviewMaximized;

    /// <summary>Proxy generation settings; the FFmpeg path is resolved into them before use.</summary>
    public ProjectSettings ProxySettings { get; } = new ProjectSettings();

    /// <summary>The preview window shows the project file's name, or the project name before it is saved.</summary>
    public string PreviewWindowTitle => string.IsNullOrEmpty(ProjectFilePath) ? ProjectName : Path.GetFileNameWithoutExtension(ProjectFilePath);

    // Property names whose change is a project edit; UI-only state is left out.
    private static readonly HashSet<string> DirtySequencePropsSet = new() { "Name", "TimelineDuration", "HasLoopRegion", "LoopInPosition", "LoopOutPosition" };
    private static readonly HashSet<string> DirtyBinPropsSet = new() { "Name" };
    private static readonly HashSet<string> DirtyMediaPropsSet = new() { "FilePath", "FileName", "BinId", "ProxyDisabled", "HasChromaKey", "ChromaKeyColor", "ChromaKeySpillSuppression", "ChromaKeyEdgeSoftness" };
    private static readonly HashSet<string> DirtyTrackPropsSet = new() { "Name", "IsMuted", "IsSolo", "IsLocked", "Height", "TrackIndex", "TrackType" };
    private static readonly HashSet<string> DirtyClipPropsSet = new() { "StartTime", "Duration", "SourceStartTime", "Name", "Speed", "Volume", "Pan", "Opacity", "IsAudioMuted", "IsVideoMuted", "IsReversed", "FadeInDuration", "FadeOutDuration", "PositionX", "PositionY", "PositionZ", "Scale", "ScaleX", "ScaleY", "ScaleZ", "Rotation", "RotationX", "RotationY", "RotationZ", "BlendMode", "ColorHex", "GraphicData", "MediaItem", "TrackIndex", "IsFlippedHorizontally", "IsFlippedVertically" };
    private static readonly HashSet<string> DirtyTimelinePropsSet = new() { "TimelineDuration", "HasLoopRegion", "LoopInPosition", "LoopOutPosition" };

    public void Dispose()
    {
        if (_isDisposed) return;
        _isDisposed = true;
        _playbackAdvanceTimer?.Stop();
        _autoSaveTimer?.Stop();
        _transformRefreshFallbackTimer?.Stop();
        AppLogger.EntryLogged -= OnAppLogEntry;
        _audioMixerEngine?.Dispose();
    }

    public void StepForward() => Preview.StepForward();
    public void StepBackward() => Preview.StepBackward();
    public void StepForwardSeconds(double seconds) => Preview.StepFrames((long)Math.Round(seconds * (ProjectFps > 0 ? ProjectFps : 25d)));
    public void StepBackwardSeconds(double seconds) => StepForwardSeconds(-seconds);

    private void StartPlayback() => Preview.Play();
    private void StopPlayback() => Preview.Pause();

    /// <summary>Deletes what DeleteMemory names: pool media, or the timeline's selected clips or tracks.</summary>
    private Task ExecuteDeleteSelectedAsync()
    {
        if (DeleteMemory == DeleteTargetMemory.MediaClip)
            MediaPool.DeleteMediaCommand.Execute(MediaPool.SelectedMediaItem ?? MediaPool.MediaItems.FirstOrDefault(m => m.IsSelected));
        else
            Timeline.DeleteSelected();
        return Task.CompletedTask;
    }

    private void NotifyEditCommandStateChanged() => OnUndoRedoStateChanged();

    private void FlushUpdatePreviewAsync()
    {
        // Renders the position held back by the scrub throttle.
        _previewFlushQueued = false;
        _lastScrubPreviewTime = DateTime.UtcNow;
        UpdatePreviewForPlayhead(_pendingPreviewPosition);
    }

    private void UpdatePeakQueueStatus(bool isBusy, string name, double progress)
    {
        IsBuildingPeaks = isBusy;
        PeakBuildingProgress = progress;
        PeakBuildingText = name;
    }

    private void ApplyCompletedPeaks(string filePath, float[] peaks)
    {
        foreach (var media in MediaPool.MediaItems.Where(m => string.Equals(m.FilePath, filePath, StringComparison.OrdinalIgnoreCase)))
            media.WaveformData = peaks;
    }

    private void ShowImportReport(string filePath, XmemlImportResult result) =>
        AppDialog.Show(Application.Current?.MainWindow, result.Report.BuildSummary(), Path.GetFileName(filePath), MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>Moves the project to the top of the recent list (one entry per path) and saves the settings.</summary>
    private void AddToRecentProjects(string? filePath, string? projectName)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return;
        var recent = _settingsService.CurrentSettings.RecentProjects;
        recent.RemoveAll(r => r == null || string.Equals(r.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
        recent.Insert(0, new RecentProject { FilePath = filePath, ProjectName = projectName ?? Path.GetFileNameWithoutExtension(filePath), LastOpened = DateTime.Now });
        _settingsService.Save();
        RefreshProjectHistory();
    }

    private static string DefaultProjectFolder() => FLEXStorageService.ProjectsDirectory;

    /// <summary>Starts an empty, unsaved project with the given size, frame rate and name.</summary>
    private void CreateNewProject(ProjectSettings settings)
    {
        Timeline.Tracks.Clear();
        Timeline.Markers.Clear();
        Timeline.HasLoopRegion = false;
        Timeline.Timelines.Clear();
        Timeline.InitializeDefaultTimeline();
        BackgroundTaskScheduler.Media.Clear();
        BackgroundTaskScheduler.Visuals.Clear();
        MediaPool.MediaItems.Clear();
        MediaPool.ClearBins();
        MediaPool.SyncNestItems(Timeline.Timelines);
        UndoRedo?.Clear();
        if (settings.Width > 0 && settings.Height > 0)
        {
            ProjectWidth = settings.Width;
            ProjectHeight = settings.Height;
            ApplyOrientationFlags(settings.Width >= settings.Height, settings.Width < settings.Height);
        }
        if (settings.FrameRate > 0) ProjectFps = settings.FrameRate;
        ProjectName = string.IsNullOrWhiteSpace(settings.ProjectName) ? "Untitled" : settings.ProjectName.Trim();
        ProjectFilePath = string.Empty;
        ProxyService.SetProjectRoot(null);
        ProjectCreatedDate = DateTime.Now;
        IsProjectModified = false;
        ProjectTitle = ProjectName;
        UpdatePreviewForPlayhead(TimeSpan.Zero);
    }

    /// <summary>Sets the orientation flags without the resolution swap their change handlers make.</summary>
    public void ApplyOrientationFlags(bool isLandscape, bool isPortrait)
    {
        _isLandscapeMode = isLandscape;
        _isPortraitMode = isPortrait;
        OnPropertyChanged(nameof(IsLandscapeMode));
        OnPropertyChanged(nameof(IsPortraitMode));
        Preview?.NotifyOrientationChanged();
    }

    /// <summary>Restores the saved orientation at start; the frame is turned to match, unmodified.</summary>
    public void ApplyStartupOrientation(bool isLandscape)
    {
        ApplyOrientationFlags(isLandscape, !isLandscape);
        if (isLandscape != (ProjectWidth >= ProjectHeight))
            ChangeProjectResolution(ProjectHeight, ProjectWidth, markModified: false);
    }

    public void ChangeProjectResolution(int width, int height, bool markModified)
    {
        if (width <= 0 || height <= 0 || (width == ProjectWidth && height == ProjectHeight)) return;
        RescaleGraphicsForResolution(ProjectWidth, ProjectHeight, width, height);
        ProjectWidth = width;
        ProjectHeight = height;
        if (IsLandscapeMode != (width >= height)) ApplyOrientationFlags(width >= height, width < height);
        RefreshAfterProjectSettingsChange();
        if (markModified) MarkModified();
    }

    /// <summary>Redraws the preview and the inspector after size, frame rate or orientation change.</summary>
    public void RefreshAfterProjectSettingsChange()
    {
        InvalidateNativeSignature();
        UpdatePreviewForPlayhead(Timeline.PlayheadPosition);
        Inspector?.NotifyProjectSizeChanged();
        Inspector?.UpdateSelectionState();
    }

    private IEnumerable<TimelineClip> GraphicClips() => Timeline.Tracks.SelectMany(t => t.Clips).Where(c => c.IsGraphic);

    /// <summary>Graphic sizes follow the frame: a 1920 to 3840 change doubles them on that axis.</summary>
    private void RescaleGraphicsForResolution(int oldWidth, int oldHeight, int newWidth, int newHeight)
    {
        if (oldWidth <= 0 || oldHeight <= 0) return;
        foreach (var clip in GraphicClips())
            clip.GraphicData?.ScaleToResolution(newWidth / (double)oldWidth, newHeight / (double)oldHeight);
    }

    private ProjectSettingsState CaptureProjectSettingsState() => new ProjectSettingsState
    {
        Width = ProjectWidth,
        Height = ProjectHeight,
        Fps = ProjectFps,
        IsLandscape = IsLandscapeMode,
        IsPortrait = IsPortraitMode,
        Clips = GraphicClips().Select(c => (c, ClipSnapshot.Capture(c))).ToList()
    };

    /// <summary>
    /// Replaces this clip's media only (the caller has already asked whole media or clip only)
    /// with a file already ingested; the clip then spans start to end.
    /// </summary>
    public void ReplaceClip(TimelineClip clip, MediaItem media, TimeSpan start, TimeSpan end, bool isStaticImage, bool isAudioOnly)
    {
        if (clip == null || media == null) return;
        ReplaceClipWithMediaItem(clip, media, end > start ? end - start : null);
        Timeline.UpdateTimelineDuration();
    }

    /// <summary>
    /// Per-frame transform and crop of a clip for the native compositor, in the units of its
    /// segment (scale relative to the fitted box); null when neither motion nor crop is keyframed,
    /// so the segment's constants stand.
    /// </summary>
    private static Func<double, WelvoVan.Media.SegmentMotionSample>? CreateMotionSampler(TimelineClip clip, double boxRelW, double boxRelH)
    {
        var motion = !clip.IsTransformBypassed && clip.HasMotionKeyframes ? clip.MotionTrack : null;
        if (motion == null && !clip.HasCropKeyframes) return null;
        double clipStart = clip.StartTime.TotalSeconds;
        return timelineSeconds =>
        {
            double local = timelineSeconds - clipStart;
            var m = motion?.Sample(local);
            double scale = m?.Scale ?? (clip.Scale > 0 ? clip.Scale : 1.0);
            double sx = clip.IsUniformScale ? scale : m?.ScaleX ?? clip.ScaleX;
            double sy = clip.IsUniformScale ? scale : m?.ScaleY ?? clip.ScaleY;
            var crop = clip.SampleCrop(local);
            return new WelvoVan.Media.SegmentMotionSample(
                m?.PositionX ?? (clip.IsTransformBypassed ? 0.0 : clip.PositionX), m?.PositionY ?? (clip.IsTransformBypassed ? 0.0 : clip.PositionY),
                boxRelW * sx, boxRelH * sy, (m?.Rotation ?? (clip.IsTransformBypassed ? 0.0 : clip.Rotation)) + clip.SourceRotation,
                crop.Left, crop.Top, crop.Right, crop.Bottom);
        };
    }
}
