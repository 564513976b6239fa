/*
 * Manages a media pool: its filter and selection state, a one-line summary of the selected item,
 * proxy creation, deletion and switching through ProxyService, and rebuilding of audio waveforms.
 * Setting Timeline moves the ClipModified and ActiveTimelineChanged handlers to the new timeline,
 * then refreshes the graphic items, the visible items and the pool counts. Each proxy change reads
 * the item's proxy state before and after the ProxyService call and records both on the undo
 * service, if one is set. Bulk proxy generation and waveform rebuilds run at most two items at a
 * time through a SemaphoreSlim and report progress in StatusMessage.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.ViewModels;

public partial class MediaPoolViewModel : ObservableObject
{
    // ── Injected Services ──
    private readonly IFFmpegService         _ff;
    private readonly IDialogService         _dialog;
    /// <summary>
    /// Every Record call goes through ?., so without a service the proxy changes still run but
    /// leave no undo step.
    /// </summary>
    private IUndoRedoService?               _undoService;

    private TimelineViewModel? _timeline;

    private CancellationTokenSource? _cancellationSource;

    // ── Filter State ──
    [ObservableProperty]
    private Guid? _activeBinId;

    [ObservableProperty]
    private MediaType? _activeTypeFilter;

    [ObservableProperty]
    private bool _isFilterActive;

    private bool _suppressSync;
    private bool _isBulkUpdate;

    private Action<MediaPoolViewMode>? _viewModeChangeRequested;

    [ObservableProperty]
    private MediaPoolViewMode _viewMode;

    private bool _suppressSelectionSync;
    private TimelineClip? _graphicSelectionAnchor;
    private Action<MediaItem>? _mediaItemActivated;
    private Action<IReadOnlyList<MediaItem>>? _addToTimelineRequested;
    private EventHandler? _poolSelectionChanged;
    private Action<IReadOnlyList<MediaItem>>? _removeMediaRequested;
    private Action? _poolCountsChanged;
    private Action? _refreshRequested;
    private Func<HashSet<string>>? _usedMediaPathsProvider;
    private IUndoableAction? _pendingUndoAction;

    public IUndoRedoService? UndoRedoService
    {
        get => _undoService;
        set => _undoService = value;
    }

    public TimelineViewModel? Timeline
    {
        get => _timeline;
        set
        {
            // Assigning the same instance again does nothing, so handlers are not subscribed twice
            // and no refresh runs.
            if (!ReferenceEquals(_timeline, value))
            {
                // Unsubscribing first stops the old timeline from calling back into this pool once
                // it is replaced.
                if (_timeline != null)
                {
                    _timeline.ClipModified       -= OnTimelineClipModified;
                    _timeline.ActiveTimelineChanged -= OnActiveTimelineChanged;
                }

                _timeline = value;

                if (_timeline != null)
                {
                    _timeline.ClipModified       += OnTimelineClipModified;
                    _timeline.ActiveTimelineChanged += OnActiveTimelineChanged;
                }

                // These refreshes also run when the timeline is set to null, so the pool drops
                // anything tied to the old one.
                RefreshTimelineGraphicItems();
                SyncVisibleItems();
                RaisePoolCountsChanged();
            }
        }
    }

    /// <summary>
    /// A sequence switch only re-filters the visible items and updates counts; graphic items are
    /// refreshed on clip changes instead.
    /// </summary>
    private void OnActiveTimelineChanged(TimelineSequence seq)
    {
        SyncVisibleItems();
        RaisePoolCountsChanged();
    }

    private void OnTimelineClipModified()
    {
        RefreshTimelineGraphicItems();
    }

    public int ProjectWidth { get => _projectWidth; set => _projectWidth = value; }

    public int ProjectHeight { get => _projectHeight; set => _projectHeight = value; }

    public double ProjectFps { get => _projectFrameRate; set => _projectFrameRate = value; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedMedia))]
    [NotifyPropertyChangedFor(nameof(SelectedMediaProperties))]
    private MediaItem? _selectedMediaItem;

    // ── Match-Project-Settings event ──
    private Action<MediaItem>? _matchProjectSettingsRequested;
    /// <summary>
    /// The explicit add and remove write to the backing delegate, which SetProjectSettingsFromMedia
    /// invokes.
    /// </summary>
    public event Action<MediaItem>? MatchProjectSettingsRequested
    {
        add    => _matchProjectSettingsRequested += value;
        remove => _matchProjectSettingsRequested -= value;
    }

    [RelayCommand]
    public void SetProjectSettingsFromMedia(MediaItem? item)
    {
        // The command parameter wins; with no parameter and no selection, no event is raised.
        var target = item ?? SelectedMediaItem;
        if (target != null)
            _matchProjectSettingsRequested?.Invoke(target);
    }

    public bool HasSelectedMedia => SelectedMediaItem != null;

    /// <summary>
    /// Example: a video at 1920x1080 with FrameRate 0 and path "clip.mp4" gives "1920x1080 | 30fps
    /// | &lt;formatted duration&gt; | MP4". A zero duration adds no duration part, and with no
    /// parts at all the result is empty.
    /// </summary>
    public string SelectedMediaProperties
    {
        get
        {
            if (SelectedMediaItem == null) return string.Empty;
            var m = SelectedMediaItem;
            var parts = new List<string>();

            // Resolution
            if (m.Width > 0 && m.Height > 0)
                parts.Add($"{m.Width}x{m.Height}");
            else if (m.Type == MediaType.Audio)
                parts.Add("Audio");
            else if (m.Type == MediaType.Image)
                parts.Add("Image");
            else if (!string.IsNullOrEmpty(m.FormattedResolution) && m.FormattedResolution != "---")
                parts.Add(m.FormattedResolution);
            

            // FPS (video) or Image marker (image)
            if (m.Type == MediaType.Video)
            {
                // An unknown frame rate shows as 30; the format keeps up to two decimals, so 29.97
                // gives "29.97fps" and 25 gives "25fps".
                double fps = m.FrameRate > 0 ? m.FrameRate : 30;
                parts.Add($"{fps:0.##}fps");
            }
            else if (m.Type == MediaType.Image)
            {
                parts.Add("Image");
            }

            // Duration — skip for still images
            if (m.Type != MediaType.Image && m.Duration > TimeSpan.Zero) parts.Add(m.FormattedDuration);

            // Codec
            string codec = string.Empty;
            // The file extension is used as the codec, e.g. "a.mov" gives "MOV"; DisplayCodec is
            // used only when there is no path or no extension.
            if (!string.IsNullOrEmpty(m.FilePath))
                codec = Path.GetExtension(m.FilePath).TrimStart('.').ToUpperInvariant();
            if (string.IsNullOrEmpty(codec)) codec = m.DisplayCodec;
            if (!string.IsNullOrEmpty(codec)) parts.Add(codec);

            return string.Join(" | ", parts);
        }
    }

    /// <summary>
    /// Setting the property also raises change notifications for HasSelectedMedia and
    /// SelectedMediaProperties.
    /// </summary>
    public void SelectItem(MediaItem item)
    {
        SelectedMediaItem = item;
    }


    [RelayCommand]
    public void SelectAll()
    {
        // While the graphic filter is on, timeline graphic items are selected instead, and the
        // method returns before the pool selection notice and the log entry.
        if (IsGraphicFilterActive)
        {
            foreach (var ti in VisibleTimelineGraphicItems)
                ti.IsSelected = true;
            // The primary selection is set only when there is none, so an existing choice is kept.
            if (SelectedTimelineGraphicItem == null && VisibleTimelineGraphicItems.Count > 0)
                SelectedTimelineGraphicItem = VisibleTimelineGraphicItems[0];
            return;
        }

        foreach (var m in VisibleMediaItems)
            m.IsSelected = true;
        if (SelectedMediaItem == null && VisibleMediaItems.Count > 0)
            SelectedMediaItem = VisibleMediaItems[0];
        NotifyPoolSelectionChanged();

        AppLogger.LogInfo($"Select all: {VisibleMediaItems.Count} items selected", AppLogTags.Media);
    }

    // ── Proxy Workflow ──

    /// <summary>
    /// Called when the user explicitly toggles the Create Proxies button.
    /// </summary>
    public void SetCreateProxiesEnabledFromUser(bool value)
    {
        // An unchanged value returns early, so no dialog is shown.
        if (value == IsCreateProxiesEnabled)
        {
            return;
        }

        // Because && short-circuits, this prompt appears only when enabling. The answer is saved
        // before the property changes.
        var showHorizontalPrompt = value && _dialog.Confirm(
            "Disable Show graphics in Horizontal mode?",
            "Create Proxies");

        // The property is set before the disable dialog, so declining that dialog still leaves
        // proxies turned off.
        IsCreateProxiesEnabled = value;

        if (!value)
        {
            // Declining leaves every item on its current proxy; only accepting switches the whole
            // pool to the original media.
            if (_dialog.Confirm(
                "Do you want to use the original high resolution media?  This action will not affect proxy media files that exist on your disk.",
                "Switch to Original Media"))
            {
                SwitchToOriginal(MediaItems);
                StatusMessage = "Using original high resolution media.";
                AppLogger.LogInfo("Create Proxies disabled - switched to original high resolution media", AppLogTags.Proxies);
            }
            else
            {
                StatusMessage = "Ready";
                AppLogger.LogInfo("Create Proxies disabled - user canceled original media selection", AppLogTags.Proxies);
            }
            return;
        }

        // ReevaluateProxies runs only when the user confirmed the first prompt; otherwise enabling
        // sets only the status.
        if (showHorizontalPrompt)
        {
            ReevaluateProxies();
            StatusMessage = "Proxies enabled - graphics will always use original resolution";
            AppLogger.LogInfo("Create Proxies enabled - graphics forced to original in horizontal mode", AppLogTags.Proxies);
            return;
        }

        StatusMessage = "Proxies enabled";
        AppLogger.LogInfo("Create Proxies enabled by user", AppLogTags.Proxies);
    }

    /// <summary>
    /// Attaches or starts proxies for items that need one and cancels
    /// in-progress proxies for items that no longer need one.
    /// </summary>
    public void ReevaluateProxies()
    {
        // Nothing happens while proxies are turned off.
        if (!IsCreateProxiesEnabled)
        {
            return;
        }

        // A copy is iterated, so changes to MediaItems during the loop cannot break the
        // enumeration.
        foreach (var item in MediaItems.ToList())
        {
            if (item.Type != MediaType.Video && item.Type != MediaType.Image) continue;
            // Suppressed or disabled items are skipped entirely, so even an in-progress generation
            // for them is not canceled here.
            if (item.ProxySuppressed || item.ProxyDisabled) continue;

            if (ProxyService.NeedsProxy(item))
            {
                // Either attach an existing proxy silently or kick off a
                // background generation.
                if (!item.IsProxyActive && !item.IsProxyGenerating)
                {
                    // An existing proxy on disk is attached first; a new generation starts only
                    // when none can be attached.
                    if (!ProxyService.TryAttachExistingProxy(item))
                    {
                        ProxyService.UpdateProxyResolutionLabel(item);
                        // The flag is set before the task starts, so a second pass sees it and
                        // does not start another generation. The task is not awaited and uses
                        // CancellationToken.None.
                        item.IsProxyGenerating = true;
                        _ = Task.Run(() => ProxyService.GenerateProxyAsync(item, CancellationToken.None));
                    }
                }
            }
            else if (item.IsProxyGenerating)
            {
                ProxyService.CancelProxy(item);
            }
        }
    }

    [RelayCommand]
    public void CancelProxyGeneration(MediaItem? item)
    {
        if (item == null) return;
        // The status reflects whether CancelProxy reported that something was running.
        var canceled = ProxyService.CancelProxy(item);
        StatusMessage = canceled
            ? $"Canceled proxy generation for {item.FileName}."
            : $"Proxy generation was not running for {item.FileName}.";
    }

    [RelayCommand]
    public void KeepOriginalMedia(MediaItem? item)
    {
        if (item == null) return;

        // These values are read before the service changes them, so the undo action can restore
        // the earlier state.
        var oldSuppressed = item.ProxySuppressed;
        var oldDisabled = item.ProxyDisabled;
        var oldProxyPath = item.ProxyFilePath;
        var oldProxyActive = item.IsProxyActive;

        ProxyService.KeepOriginalMedia(item);
        _undoService?.Record(new SetProxySuppressedAction(
            item,
            oldSuppressed,
            item.ProxySuppressed,
            oldProxyPath,
            oldProxyActive,
            item.ProxyFilePath,
            item.IsProxyActive,
            oldDisabled,
            item.ProxyDisabled));
        StatusMessage = $"Keeping original media for {item.FileName}.";
    }

    /// <summary>Shows the item whose proxy is being built, with its progress, in the pool's status line.</summary>
    private void FillProxyToolbar(MediaItem item) => StatusMessage = $"Proxy: {item.FileName} ({item.ProxyProgress:0}%)";

    [RelayCommand]
    public async Task CreateProxyAsync(MediaItem? item)
    {
        // && binds tighter than ||, so this returns on a null item or on any type other than video
        // and image.
        if (item == null || item.Type != MediaType.Video && item.Type != MediaType.Image) return;
        if (ProjectWidth <= 0)
        {
            StatusMessage = "Project width not set - cannot create proxy.";
            return;
        }
        CancellationTokenSource cts;
        // An in-flight job is reused only if its token source is still live and frames already
        // exist for its proxy path; it is then awaited again with the same token.
        if (item.IsProxyGenerating && item.ProxyCts != null && !item.ProxyCts.IsCancellationRequested
            && ProxyService.FileHasExtractedFrames(item.ProxyFilePath))
        {
            cts = item.ProxyCts;
            AppLogger.LogInfo($"Resuming in-flight proxy for '{item.FileName}' (resumable rather than restarting)", AppLogTags.Proxies);
            FillProxyToolbar(item);
        }
        else
        {
            // A stale job is canceled before its token source is replaced, so two encodes never
            // share the item.
            if (item.IsProxyGenerating && item.ProxyCts != null)
            {
                ProxyService.CancelProxy(item);
            }

            // The new source is stored on the item so that CancelProxy can reach it later.
            cts = new CancellationTokenSource();
            item.ProxyCts = cts;
            item.IsProxyGenerating = true;
            FillProxyToolbar(item);

            AppLogger.LogDebug(
                $"Generating a new proxy for '{item.FileName}' (" + item.State switch
                {
                    MediaItemState.Outdated => "outdated — source was re-copied, discarding stale partial)",
                    MediaItemState.Corrupted => "corrupted partial / zero-byte proxy, restarting)",
                    MediaItemState.ProxyReady => "proxy existed but wasn't flagged active, re-generating to pick up any overlays that were replaced)",
                    _ => "new)"
                },
                AppLogTags.Proxies);
        }
        StatusMessage = $"Proxy generation started: {item.FileName}";
        // This awaits the full encode; any later status comes from the service.
        await ProxyService.GenerateProxyAsync(item, cts.Token);
    }

    [RelayCommand]
    public void DeleteProxy(MediaItem? item)
    {
        if (item == null) return;
        var oldProxyPath = item.ProxyFilePath;
        var oldProxyActive = item.IsProxyActive;
        // Another pool item of the same file (imported again, Duplicate) uses the same proxy
        // file; that file stays and this item only lets go of it.
        if (oldProxyPath != null && MediaItems.Any(m => m != item && string.Equals(m.ProxyFilePath, oldProxyPath, StringComparison.OrdinalIgnoreCase)))
        {
            ProxyService.CancelProxy(item);
            item.ProxyFilePath = null;
            item.IsProxyActive = false;
        }
        else
        {
            ProxyService.DeleteProxy(item);
        }
        // The undo step is recorded in both branches, with the path and active flag from before
        // the change.
        _undoService?.Record(new DetachProxyAction(item, oldProxyPath, oldProxyActive));
        StatusMessage = $"Proxy deleted for {item.FileName}.";
    }

    public async Task CreateProxiesAsync(IEnumerable<MediaItem> items)
    {
        // Items set to "Always Use Original Media" are resumed first: ResumeProxiesAsync clears
        // the suppression, attaches or encodes their proxy and records the undo step. When nothing
        // else needs a proxy, its status line stays.
        var suppressed = items.Where(i => i.ProxySuppressed).ToList();
        await ResumeProxiesAsync(suppressed);
        items = items.Except(suppressed).ToList();
        // Example: two suppressed items and no other item needing a proxy returns here, keeping
        // the status from ResumeProxiesAsync.
        if (suppressed.Count > 0 && !items.Any(ProxyService.NeedsProxy)) return;
        StatusMessage = "Generating proxies...";
        const int maxConcurrency = 2;
        // The semaphore lets at most two GenerateProxyAsync calls run at the same time.
        var semaphore = new System.Threading.SemaphoreSlim(maxConcurrency);
        int completed = 0;
        // The total is counted before encoding and is used for both the progress and the summary.
        int total = items.Count(i => ProxyService.NeedsProxy(i));
        var tasks = items
            .Where(i => ProxyService.NeedsProxy(i))
            .Select(async item =>
            {
                await semaphore.WaitAsync();
                try
                {
                    await ProxyService.GenerateProxyAsync(item, CancellationToken.None);
                    completed++;
                    StatusMessage = $"Proxy generation: {completed}/{total}";
                }
                finally
                {
                    semaphore.Release();
                }
            });
        await Task.WhenAll(tasks);
        // Success is counted over the items encoded here, so proxies active elsewhere in the pool
        // (or just resumed above) do not make "failed" come out negative.
        var succeeded = items.Count(i => ProxyService.NeedsProxy(i) && i.IsProxyActive);
        var failed = total - succeeded;
        StatusMessage = failed == 0
            ? $"Proxy generation complete: {succeeded}/{total} proxies ready."
            : $"Proxy generation complete: {succeeded} ready, {failed} failed.";
    }

    /// <summary>
    /// Switches the specified items back to the original high-resolution media.
    /// </summary>
    public void SwitchToOriginal(IEnumerable<MediaItem> items)
    {
        // Missing items are left out, and Distinct keeps an item passed twice from getting two
        // undo steps.
        var targets = items.Where(m => m != null && (!m.IsMissing) && (m.IsProxyActive || !string.IsNullOrEmpty(m.ProxyFilePath)))
            .Distinct()
            .ToList();
        // With no targets, no undo step is recorded and the status stays unchanged.
        if (targets.Count == 0) return;

        var actions = new List<IUndoableAction>(targets.Count);
        foreach (var item in targets)
        {
            var oldDisabled = item.ProxyDisabled;
            var oldProxyActive = item.IsProxyActive;
            var oldProxyPath = item.ProxyFilePath;
            ProxyService.DeactivateProxy(item);
            actions.Add(new SetProxyActiveAction(
                item,
                oldDisabled,
                item.ProxyDisabled,
                oldProxyActive,
                item.IsProxyActive,
                oldProxyPath));
        }

        // The steps are grouped into one composite, so a single undo restores every item.
        _undoService?.Record(new CompositeUndoableAction("Switch Pool Media to Original", actions));
        StatusMessage = targets.Count == 1
            ? $"Using original high resolution media for {targets[0].FileName}."
            : $"Using original high resolution media for {targets.Count} items.";
    }

    /// <summary>Activates existing proxies for the specified items.</summary>
    public async Task SwitchToProxiesAsync(IEnumerable<MediaItem> items)
    {
        foreach (var item in items)
        {
            // Only video and image items whose proxy file exists on disk are activated, and each
            // gets its own undo step. The method contains no await.
            if (item == null || item.IsMissing) continue;
            if (item.Type != MediaType.Video && item.Type != MediaType.Image) continue;
            if (!string.IsNullOrEmpty(item.ProxyFilePath) && File.Exists(item.ProxyFilePath))
            {
                var oldDisabled = item.ProxyDisabled;
                var oldProxyActive = item.IsProxyActive;
                ProxyService.ActivateProxy(item);
                _undoService?.Record(new SetProxyActiveAction(
                    item,
                    oldDisabled,
                    item.ProxyDisabled,
                    oldProxyActive,
                    item.IsProxyActive,
                    item.ProxyFilePath));
            }
        }
    }

    // ── Waveform Rebuild ──

    /// <summary>
    /// Re-generates the waveform thumbnail for every audio item in the pool.
    /// </summary>
    [RelayCommand]
    public async Task RebuildAllWaveformsAsync()
    {
        // Only audio items with a file path are rebuilt.
        var targets = MediaItems
            .Where(m => m.Type == MediaType.Audio && !string.IsNullOrEmpty(m.FilePath))
            .ToList();
        if (targets.Count == 0)
        {
            StatusMessage = "No audio items to rebuild waveforms for.";
            return;
        }

        StatusMessage = $"Rebuilding waveforms for {targets.Count} items...";
        AppLogger.LogInfo($"Manual waveform rebuild: {targets.Count} audio items", AppLogTags.Media);

        // The cache is cleared first so that peaks are computed again from the files.
        Services.WaveformService.ClearCache();

        const int maxConcurrency = 2;
        var semaphore = new System.Threading.SemaphoreSlim(maxConcurrency);
        int completed = 0;

        var tasks = targets.Select(async item =>
        {
            await semaphore.WaitAsync();
            try
            {
                // Items without a positive Fps or duration are skipped but still counted in the
                // progress through the finally block.
                if (item.Fps is not double itemFps || itemFps <= 0) return;
                double itemDur = item.Duration.TotalSeconds;
                if (itemDur <= 0) return;

                // Peaks are computed on the thread pool, and the image is set through
                // UIHelper.Run.
                var image = await Task.Run(() => WaveformService.ComputeAudioPeaks(
                                item.FilePath, itemDur, itemFps, dialogService: null));
                UIHelper.Run(() => item.SetWaveformImage(image));
            }
            catch (Exception ex)
            {
                // A failure is logged and does not stop the other items.
                AppLogger.LogWarning($"Waveform rebuild failed for {item.FileName}: {ex.Message}", AppLogTags.Media);
            }
            finally
            {
                semaphore.Release();
                // Interlocked is used because tasks finish at the same time; the captured done
                // value keeps each progress message fixed.
                int done = Interlocked.Increment(ref completed);
                UIHelper.Run(() => StatusMessage = $"Rebuilding waveforms: {done}/{targets.Count}");
            }
        });

        await Task.WhenAll(tasks);
        // The final count includes skipped and failed items.
        StatusMessage = $"Waveform rebuild complete: {targets.Count} items.";
        AppLogger.LogInfo($"Manual waveform rebuild complete: {targets.Count} items", AppLogTags.Media);
    }

    /// <summary>
    /// Both heights follow CardWidth: at 80 the card is 74 high and the thumbnail is 45.
    /// </summary>
    public double CardHeight => System.Math.Round(CardWidth * 0.925); // ~74px at 80px width
    public double ThumbnailHeight => System.Math.Round(CardWidth * 0.5625); // 16:9 aspect ratio

    // ── Collections ──
    public ObservableCollection<MediaItem> MediaItems => _allMediaItems;

    /// <summary>
    /// SelectAll works on this subset, while MediaItems holds the whole pool.
    /// </summary>
    public ObservableCollection<MediaItem> VisibleMediaItems => _visibleItems;

    public ObservableCollection<MediaBin> Bins => _bins;

    /// <summary>True if the media is a generated graphics asset or has no file on disk.</summary>
    public static bool IsGraphicMedia(MediaItem? m)
    {
        // Null is not graphic, while an item with no file path always is.
        if (m == null) return false;
        if (string.IsNullOrEmpty(m.FilePath)) return true;
        // The prefixes and the definition extension are matched ignoring case, so "_t_x.png"
        // counts.
        if (m.FileName != null
            && (m.FileName.StartsWith("_C_", StringComparison.OrdinalIgnoreCase)
                || m.FileName.StartsWith("_T_", StringComparison.OrdinalIgnoreCase)
                || m.FileName.EndsWith(GraphicClip.GsDefinitionExtension, StringComparison.OrdinalIgnoreCase)))
            return true;
        return false;
    }
}
