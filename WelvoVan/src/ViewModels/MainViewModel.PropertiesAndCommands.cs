/*
 * Holds the main view model's observable project settings (playback speed, canvas size, frame
 * rate, orientation, preview layout, theme and waveform-peak progress) and pushes each change out
 * through the generated change hooks. Those hooks update the preview, timeline, media pool, audio
 * graph and shared timecode and telemetry defaults. Orientation and layout each use a pair of
 * flags that clear each other. The commands pass editing actions to the timeline or media pool,
 * and project actions to the async save, export and new-project routines.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Localization;
using Microsoft.Win32;
using Timecode = WelvoVan.Models.Timecode;

namespace WelvoVan.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    [ObservableProperty]
    private double _playbackSpeed = 1.0;

    [ObservableProperty]
    private int _projectWidth = 1920;

    [ObservableProperty]
    private int _projectHeight = 1080;

    [ObservableProperty]
    private double _projectFps = 25.0;

    [ObservableProperty]
    private int _monitorRefreshRate = 60;

    [ObservableProperty]
    private ActiveSelectionPanel _lastActiveSelectionPanel = ActiveSelectionPanel.Timeline;

    [ObservableProperty]
    private string _projectName = StringResources.AppName;

    [ObservableProperty]
    private string? _projectFilePath;

    [ObservableProperty]
    private bool _isProjectModified = false;

    [ObservableProperty]
    private bool _isSavingProject = false;

    [ObservableProperty]
    private bool _isLandscapeMode = true;

    [ObservableProperty]
    private bool _isPortraitMode = false;

    [ObservableProperty]
    private bool _isRightPreviewLayout = true;

    [ObservableProperty]
    private bool _isCenterPreviewLayout = false;

    [ObservableProperty]
    private bool _isMonochromeTheme = false;

    [ObservableProperty]
    private bool _isBlueTheme = false;

    [ObservableProperty]
    private bool _isBuildingPeaks = false;

    [ObservableProperty]
    private double _peakBuildingProgress = 0.0;

    [ObservableProperty]
    private string _peakBuildingText = StringResources.BuildWaveformPeaks;

    partial void OnPlaybackSpeedChanged(double value)
    {
        // The 0.001 tolerance means a speed that already matches is not written back; for example,
        // 1.0 against 1.0005 is left alone.
        if (Preview is not null && Math.Abs(Preview.PlaybackSpeed - value) > 0.001)
        {
            Preview.PlaybackSpeed = value;
        }

        if (Timeline is not null && Math.Abs(Timeline.PlaybackSpeed - value) > 0.001)
        {
            Timeline.PlaybackSpeed = value;
        }

        if (_audioGraph is not null)
        {
            _audioGraph.PlaybackSpeed = value;
            // Sends a forced audio snapshot at the current playhead so the audio graph uses the
            // new speed at once. With no timeline, the snapshot is taken at zero.
            PushAudioSnapshot(Timeline?.PlayheadPosition ?? TimeSpan.Zero, force: true);
        }

        // Redraws the frame at the playhead and passes whether playback is running. With no
        // timeline, it uses position zero and not playing.
        UpdatePreviewForPlayhead(Timeline?.PlayheadPosition ?? TimeSpan.Zero, Timeline?.IsPlaying ?? false);
    }

    partial void OnProjectWidthChanged(int value)
    {
        if (Preview is not null)
        {
            Preview.CanvasWidth = value;
        }
        if (MediaPool is not null) MediaPool.ProjectWidth = value;
    }

    partial void OnProjectHeightChanged(int value)
    {
        if (Preview is not null)
        {
            Preview.CanvasHeight = value;
        }
        if (MediaPool is not null) MediaPool.ProjectHeight = value;
    }

    partial void OnProjectFpsChanged(double value)
    {
        // A zero or negative rate falls back to 25, so the division below never uses zero. For
        // example, 0 becomes 25, which gives a 0.04 s tick.
        var fps = value > 0 ? value : 25.0;

        if (Preview is not null) Preview.ProjectFps = fps;
        if (Timeline is not null) Timeline.ProjectFps = fps;
        if (MediaPool is not null) MediaPool.ProjectFps = fps;
        // This is a static default, so it changes the rate for every timecode that relies on it,
        // not just this project's components.
        Timecode.DefaultFps = fps;
        WelvoVan.Services.PreviewTelemetry.Instance.TargetFps = fps;

        // The playback timer ticks once per frame. At 25 fps the interval is 40 ms; at 50 fps it
        // is 20 ms.
        if (_playbackAdvanceTimer is not null)
            _playbackAdvanceTimer.Interval = TimeSpan.FromSeconds(1.0 / fps);
    }

    partial void OnProjectFilePathChanged(string? value)
    {
        // The preview window title depends on the file path, so the title is re-announced whenever
        // the path changes.
        OnPropertyChanged(nameof(PreviewWindowTitle));
    }

    partial void OnIsLandscapeModeChanged(bool value)
    {
        // Only turning the flag on does anything. Turning it off leaves the portrait flag as it
        // is, so both flags can end up false.
        if (value)
        {
            // Clearing portrait re-enters its hook with false, which returns without doing
            // anything.
            if (IsPortraitMode)
                IsPortraitMode = false;

            // Only a portrait or square size is replaced. For example, 1080x1920 or 1080x1080
            // becomes 1920x1080, while 1280x720 is kept.
            if (ProjectWidth <= ProjectHeight)
            {
                ChangeProjectResolution(1920, 1080, markModified: true);
            }

            if (Preview is not null)
            {
                Preview.CanvasWidth = ProjectWidth;
                Preview.CanvasHeight = ProjectHeight;
                Preview.NotifyOrientationChanged();
            }
            // Clearing the cached render samples and invalidating the native signature make sure
            // the next frame is rebuilt at the new canvas size.
            InvalidateNativeSignature(forcePredecode: true);
            Array.Clear(_lastVideoRenderSamples, 0, _lastVideoRenderSamples.Length);
            UpdatePreviewForPlayhead(Timeline?.PlayheadPosition ?? TimeSpan.Zero);
            AppLogger.LogInfo(StringResources.LogToggledToLandscape, "OnIsLandscapeModeChanged");
        }
    }

    partial void OnIsPortraitModeChanged(bool value)
    {
        if (value)
        {
            if (IsLandscapeMode)
                IsLandscapeMode = false;

            // Mirrors the landscape case: 1920x1080 or 1080x1080 becomes 1080x1920, while a size
            // that is already taller than wide is kept.
            if (ProjectHeight <= ProjectWidth)
            {
                ChangeProjectResolution(1080, 1920, markModified: true);
            }

            if (Preview is not null)
            {
                Preview.CanvasWidth = ProjectWidth;
                Preview.CanvasHeight = ProjectHeight;
                Preview.NotifyOrientationChanged();
            }
            InvalidateNativeSignature(forcePredecode: true);
            Array.Clear(_lastVideoRenderSamples, 0, _lastVideoRenderSamples.Length);
            UpdatePreviewForPlayhead(Timeline?.PlayheadPosition ?? TimeSpan.Zero);
            AppLogger.LogInfo(StringResources.LogToggledToPortrait, "OnIsPortraitModeChanged");
        }
    }

    /// <summary>
    /// Raised after every change to either layout flag.
    /// </summary>
    public event Action? PreviewPositionChanged;

    partial void OnIsRightPreviewLayoutChanged(bool value)
    {
        // Keeps exactly one layout flag true: turning Right off turns Center on. Because the
        // partner hook also runs and raises the event, a single toggle can raise
        // PreviewPositionChanged twice.
        if (value && IsCenterPreviewLayout)
        {
            IsCenterPreviewLayout = false;
        }
        else if (!value && !IsCenterPreviewLayout)
        {
            IsCenterPreviewLayout = true;
        }

        if (Settings is not null)
        {
            // The layout is saved as the text "Right" or "Center", with the matching branch in the
            // Center hook.
            Settings.PreviewLayoutPosition = value ? "Right" : "Center";
        }

        PreviewPositionChanged?.Invoke();
    }

    partial void OnIsCenterPreviewLayoutChanged(bool value)
    {
        if (value && IsRightPreviewLayout)
        {
            IsRightPreviewLayout = false;
        }
        else if (!value && !IsRightPreviewLayout)
        {
            IsRightPreviewLayout = true;
        }

        if (Settings is not null)
        {
            Settings.PreviewLayoutPosition = value ? "Center" : "Right";
        }

        PreviewPositionChanged?.Invoke();
    }

    [RelayCommand]
    public void Undo()
    {
        TimelinePanel.Undo();
        // Re-evaluates whether the edit commands can run, since undo changes what can be undone or
        // redone.
        NotifyEditCommandStateChanged();
    }

    [RelayCommand]
    public void Redo()
    {
        TimelinePanel.Redo();
        NotifyEditCommandStateChanged();
    }

    [RelayCommand]
    public void TogglePlayback()
    {
        // When there is no timeline, the pattern fails and playback is started.
        if (Timeline is { IsPlaying: true })
        {
            StopPlayback();
        }
        else
        {
            StartPlayback();
        }
    }

    [RelayCommand]
    public void SplitClip() => Timeline.SplitSelectedClipCommand.Execute(null);

    [RelayCommand]
    public void DeleteSelected() => _ = ExecuteDeleteSelectedAsync();

    [RelayCommand]
    public void CopySelected() => Timeline.CopySelectedCommand.Execute(null);

    [RelayCommand]
    public void CutSelected() => Timeline.CutSelectedCommand.Execute(null);

    [RelayCommand]
    public void PasteSelected() => Timeline.PasteSelectedCommand.Execute(null);

    /// <summary>
    /// Selects everything in whichever panel was last active. Any value other than MediaPool goes
    /// to the timeline.
    /// </summary>
    [RelayCommand]
    public void SelectAll() { if (LastActiveSelectionPanel == ActiveSelectionPanel.MediaPool) MediaPool.SelectAll(); else Timeline.SelectAllCommand.Execute(null); }

    [RelayCommand]
    public void RippleDeleteGap() => Timeline.RippleDeleteGapCommand.Execute(null);

    [RelayCommand]
    private async Task CollectProjectAsync()
    {
        await SaveProjectForSharingAsync();
    }

    [RelayCommand]
    private async Task ExportXmlAsync(string? xmlPath)
    {
        await ExportXmemlAsync(xmlPath);
    }

    [RelayCommand]
    private void NewProject()
    {
        // The returned task is discarded, unlike CloseProjectAsync, which awaits the same routine
        // and keeps its async command busy until it finishes.
        _ = NewProjectAsync();
    }

    [RelayCommand]
    private async Task CloseProjectAsync()
    {
        await NewProjectAsync();
    }
}
