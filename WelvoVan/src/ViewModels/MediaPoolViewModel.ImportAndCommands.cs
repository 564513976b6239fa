/*
 * Manages the media pool's import pipeline and pool commands: copy, cut, delete, clear, relink,
 * double-click and add-to-timeline. The constructor keeps a reference-tracked set of items
 * subscribed to PropertyChanged in step with MediaItems, so that selection changes raise
 * PoolSelectionChanged. For each imported item, the background import first probes the container
 * and rejects unsupported codecs on the UI thread. It then fills metadata, extracts a thumbnail,
 * motion data and a thumbnail strip using per-document settings, and finally may start a proxy for
 * the currently selected item. Delete and clear publish their removal action in
 * PendingRemovalAction while MediaItemsRemovalRequested handlers run, and reset it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Localization;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Views;

namespace WelvoVan.ViewModels;

public partial class MediaPoolViewModel : ObservableObject
{
    /// <summary>
    /// Initial project format values: 1920×1080 at 25 frames per second.
    /// </summary>
    private int _projectWidth = 1920;
    private int _projectHeight = 1080;
    private double _projectFrameRate = 25.0;

    [ObservableProperty]
    private bool _isCreateProxiesEnabled = true;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>
    /// Changing the card width also raises change notifications for CardHeight and ThumbnailHeight,
    /// because both are derived from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CardHeight))]
    [NotifyPropertyChangedFor(nameof(ThumbnailHeight))]
    private double _cardWidth = 160;

    private readonly ObservableCollection<MediaItem> _allMediaItems = new();
    private readonly ObservableCollection<MediaItem> _visibleItems = new();
    private readonly ObservableCollection<MediaBin> _bins = new();
    private readonly ObservableCollection<TimelineClip> _timelineClips = new();
    // Tracks exactly which MediaItem instances are subscribed to OnMediaItemPropertyChanged.
    private readonly HashSet<MediaItem> _subscribedMediaItems = new(ReferenceEqualityComparer.Instance);

    public MediaPoolViewModel(IFFmpegService ffmpegService, IDialogService dialogService)
    {
        _ff = ffmpegService;
        _dialog = dialogService;

        // Every pool change first refreshes the visible items, bin state and counts, then brings
        // the subscriptions up to date.
        MediaItems.CollectionChanged += (s, e) =>
        {
            SyncVisibleItems();
            RefreshBinState();
            RaisePoolCountsChanged();

            // A Reset carries no OldItems, so every tracked item is unsubscribed here. Without
            // this, a cleared pool would keep handlers attached to items that are gone.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                foreach (MediaItem m in _subscribedMediaItems.ToList())
                    m.PropertyChanged -= OnMediaItemPropertyChanged;
                _subscribedMediaItems.Clear();
            }

            if (e.NewItems != null)
            {
                foreach (MediaItem item in e.NewItems)
                {
                    // Add returns false for an instance that is already tracked, which stops a
                    // second handler from being attached when the same item is added again.
                    if (_subscribedMediaItems.Add(item))
                        item.PropertyChanged += OnMediaItemPropertyChanged;
                    if (!item.IsNest)
                        _ = item.Type;
                }
            }

            // Move re-adds by reference, so only true removals unsubscribe.
            if (e.OldItems != null && e.Action != NotifyCollectionChangedAction.Move)
            {
                foreach (MediaItem item in e.OldItems)
                {
                    if (_subscribedMediaItems.Remove(item))
                        item.PropertyChanged -= OnMediaItemPropertyChanged;
                }
            }
        };
    }

    private void OnMediaItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsSelected changes are forwarded; any other item property change is ignored here.
        if (e.PropertyName == nameof(MediaItem.IsSelected))
            PoolSelectionChanged?.Invoke();
    }

    /// <summary>
    /// Raises the selection event and also the pool-count callback, for callers that changed
    /// selection or contents without going through an item's IsSelected.
    /// </summary>
    public void NotifyPoolSelectionChanged()
    {
        PoolSelectionChanged?.Invoke();
        _poolCountsChanged?.Invoke();
    }

    // ------------------------------------------------------------------
    // Import commands
    // ------------------------------------------------------------------

    /// <summary>
    /// Opens the media file picker and imports the chosen files into the active bin.
    /// </summary>
    [RelayCommand]
    private async Task ImportMediaAsync()
    {
        AppLogger.LogInfo("Import media: opening file dialog", nameof(MediaPoolViewModel));

        // A cancelled dialog (null) becomes an empty list and the import stops with nothing
        // changed.
        List<string> paths = _dialog.OpenMediaFilesDialog()?.ToList() ?? new();
        if (paths.Count == 0) return;

        AppLogger.LogInfo($"Import media: {paths.Count} file(s) selected", nameof(MediaPoolViewModel));

        // The folder of the first chosen file is remembered as the pool's last path, even when the
        // files come from several folders.
        LayoutService.Instance.LastMediaPoolPath = Path.GetDirectoryName(paths[0]);

        await AddFilesAsync(paths);
    }

    private void FinishImport(CancellationTokenSource cts, LoadingMediaWindow? loadingWin = null)
    {
        // The shared source is cleared only if it still belongs to this import, so a newer import
        // that has already replaced it keeps its own source.
        if (_cancellationSource == cts) _cancellationSource = null;
        loadingWin?.Close();
        // Any exception from a second dispose is swallowed, so this cleanup can be called more
        // than once for the same source.
        try { cts.Dispose(); } catch { /* already disposed */ }
    }

    /// <summary>Probes the file; expensive extraction runs on a background thread.</summary>
    private async Task ImportMediaBackgroundAsync(MediaItem media, CancellationToken ct)
    {
        // A container carrying an unsupported codec cannot be judged by extension alone —
        // probe the container now and reject it before a proxy gets generated.
        if (await MediaProxyService.ProbeForContainerCodecsAsync(media))
        {
            // The rejection removes the item from MediaItems and shows a dialog, so it runs
            // through the UI dispatcher.
            await InvokeOnUiAsync(() => RejectUnsupportedItem(media));
            return;
        }

        // Extract metadata (resolution, duration, fps, codec) — needed for proxy creation
        await Task.Run(() => MediaProbeService.FillFromProbe(media), ct);

        // If cancellation arrives during metadata probing, no thumbnail or proxy work starts.
        if (ct.IsCancellationRequested) return;

        // The active tab's document hash is part of every settings key below, so each open
        // document reads its own scope and grading values.
        string docHash = TabSessionService.Instance.CurrentTab.DocumentHash;

        // Thumbnail + thumbnail strip extraction in the background
        if (media.Thumbnail == null)
        {
            // Scopes are shown only when proxies are enabled and the per-document ShowScopes value
            // exists and is non-zero.
            bool showScopes = IsCreateProxiesEnabled && SettingsService.TryGetInt($"ShowScopes_{docHash}", out int ssVal) && ssVal != 0;
            bool currentWarnings = false;
            if (showScopes)
            {
                // Lookup order: the per-document ScopesTopRightWarnings value, then per-document
                // CurrentWarnings, then the global LastUsedWarnings, with 0 meaning off.
                currentWarnings =
                    SettingsService.TryGetInt($"ScopesTopRightWarnings_{docHash}", out int wsVal)
                    ? wsVal != 0
                    : SettingsService.TryGetInt($"CurrentWarnings_{docHash}", out _)
                        ? SettingsService.GetInt($"CurrentWarnings_{docHash}", 0) != 0
                        : SettingsService.GetInt("LastUsedWarnings", 0) != 0;
            }

            // Because of operator precedence, a per-document ViewerGradingActive value decides
            // when proxies are enabled and the key exists. With proxies disabled the result is
            // always false. Otherwise GradingActive must exist and be non-zero; for example,
            // proxies on with no viewer key and GradingActive=1 gives true.
            bool enableCurrentGradingInput =
                IsCreateProxiesEnabled && SettingsService.TryGetInt($"ViewerGradingActive_{docHash}", out int vgVal)
                ? vgVal != 0
                : IsCreateProxiesEnabled && SettingsService.TryGetInt($"GradingActive_{docHash}", out int gaVal) && gaVal != 0;

            try
            {
                AppLogger.LogInfo($"Thumbnail: Starte Hintergrund-Extraktion · Scopes {(showScopes ? "im Ergebnis aktiv" : "aus")} · Current {(enableCurrentGradingInput ? "im Ergebnis aktiv" : "aus")}", "MediaPool");

                // The extraction time is 2.0 for video and 0 for other types. The tone flag uses
                // the per-document viewer value only when grading input is enabled, then falls
                // back to per-document CurrentAgxTone, then the global LastUsedAgxTone. Each
                // grading value prefers the per-document Viewer key over the Current key, with 0.0
                // as default.
                var thumbInfo = await _ff.ExtractThumbnailAndInfoAsync(
                    media.FilePath,
                    media.Type == MediaType.Video ? 2.0 : 0,
                    media.DroppedFrames,
                    showScopes,
                    enableCurrentGradingInput,
                    (enableCurrentGradingInput && SettingsService.TryGetInt($"ViewerGradingAgxTone_{docHash}", out int vgAgxToneVal)
                     ? (vgAgxToneVal != 0)
                     : SettingsService.TryGetInt($"CurrentAgxTone_{docHash}", out _)
                     ? SettingsService.GetInt($"CurrentAgxTone_{docHash}", 0) != 0
                     : SettingsService.GetInt("LastUsedAgxTone", 0) != 0),
                    new GradingParameters
                    {
                        Brightness = SettingsService.TryGetDouble($"ViewerCurrentBrightness_{docHash}", out double cbVal) ? cbVal : SettingsService.GetDouble($"CurrentBrightness_{docHash}", 0.0),
                        Contrast = SettingsService.TryGetDouble($"ViewerCurrentContrast_{docHash}", out double ccVal) ? ccVal : SettingsService.GetDouble($"CurrentContrast_{docHash}", 0.0),
                        Saturation = SettingsService.TryGetDouble($"ViewerCurrentSaturation_{docHash}", out double snVal) ? snVal : SettingsService.GetDouble($"CurrentSaturation_{docHash}", 0.0),
                        Gamma = SettingsService.TryGetDouble($"ViewerCurrentGamma_{docHash}", out double ctVal) ? ctVal : SettingsService.GetDouble($"CurrentGamma_{docHash}", 0.0),
                        Exposure = SettingsService.TryGetDouble($"ViewerCurrentExposure_{docHash}", out double cxVal) ? cxVal : SettingsService.GetDouble($"CurrentExposure_{docHash}", 0.0),
                    },
                    ct: ct);

                // An extraction with no thumbnail leaves the existing null in place rather than
                // overwriting anything.
                if (thumbInfo.Thumbnail != null)
                {
                    media.Thumbnail = thumbInfo.Thumbnail;
                    AppLogger.LogInfo("Thumbnail: Extraktion fertig. Daten empfangen.", "MediaPool");
                }

                // PixelFormat and BitDepth come from the source file's own stream info.
                if (thumbInfo.PixelFormat != null)
                {
                    // Bit depth is written only together with a pixel format, so the two values on
                    // the item always come from the same extraction.
                    media.PixelFormat = thumbInfo.PixelFormat;
                    media.BitDepth = thumbInfo.BitDepth;
                    AppLogger.LogInfo($"[I/O METADATA] Achroma Pix-Format stream extraction: {thumbInfo.PixelFormat} ({thumbInfo.BitDepth}-Bit)", "MediaPool");
                }

                media.MotionGridBitmap = thumbInfo.GridBitmap;
                // The service's LastMotionMetadata is read on the UI dispatcher after the
                // extraction has finished.
                media.MotionMetadata = await Application.Current.Dispatcher.InvokeAsync(() =>
                    _ff.LastMotionMetadata);

                // Generate the video strip once the thumbnail was extracted
                if (media.Type == MediaType.Video && media.DurationMs > 0)
                {
                    // Strip times are spaced evenly and exclude both ends. For example, DurationMs
                    // 10000 with ThumbnailCount 4 gives totalSec 10 and times 2, 4, 6 and 8
                    // seconds.
                    double totalSec = media.DurationMs / 1000.0;
                    int frames = media.ThumbnailCount;
                    var times = Enumerable.Range(0, frames).Select(i => totalSec * (i + 1) / (frames + 1)).ToList();
                    var stripFrames = await _ff.ExtractThumbnailsAsync(media.FilePath, times, media.DroppedFrames, ct: ct);

                    if (stripFrames != null)
                    {
                        // The array copies whatever frames came back, which can be fewer than
                        // requested; the log records the count against the number asked for.
                        media.ThumbnailStrip = stripFrames.ToArray();
                        AppLogger.LogInfo($"Thumbnail strip: {stripFrames.Count}/{frames} Varianten erfolgreich extrahiert.", "MediaPool");
                    }
                    else
                    {
                        // An empty array marks the strip as attempted, so consumers see an
                        // initialised array rather than null.
                        media.ThumbnailStrip = Array.Empty<BitmapSource?>();
                        AppLogger.LogInfo($"Thumbnail strip: 0/{frames} Varianten extrahiert (Array vorinitialisiert).", "MediaPool");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation and all other failures also leave an empty strip and are only
                // logged, so one bad file does not stop the rest of the import.
                media.ThumbnailStrip = Array.Empty<BitmapSource?>();
                AppLogger.LogInfo("Thumbnail: Extraktion abgebrochen (Array vorinitialisiert).", "MediaPool");
            }
            catch (Exception ex)
            {
                media.ThumbnailStrip = Array.Empty<BitmapSource?>();
                AppLogger.LogInfo($"Thumbnail Fehler: {ex.Message} (Array vorinitialisiert).", "MediaPool");
            }
        }

        // This is checked again before proxy work, because the thumbnail stage can end early on
        // cancellation without throwing.
        if (ct.IsCancellationRequested) return;

        // Start proxy generation only when the global proxy toggle is enabled by the user
        if (SelectedMediaItem == media && IsCreateProxiesEnabled && !ProxyService.HasUsableProxy(media))
        {
            await ProxyService.CreateProxyAsync(media.FilePath, pm =>
            {
                // The completion callback publishes the proxy path and raises the timeline-graph
                // event. It then keeps the proxy active only when the item reports a compatible
                // source; otherwise it clears the path again.
                media.ProxyFilePath = pm.ProxyFilePath;
                OnTimelineGraphChanged?.Invoke();
                media.IsProxyGenerating = false;
                if (media.IsProxySourceCompatible)
                {
                    media.IsProxyActive = true;
                }
                else
                {
                    media.ProxyFilePath = null;
                    media.IsProxyActive = false;
                }
            }, model: media);
        }
        else if (SelectedMediaItem == media && IsCreateProxiesEnabled && RequiresNormalization(media.PixelFormat))
        {
            // Example: a null pixel format makes RequiresNormalization false, so this fallback
            // text is only a guard.
            string format = (media.PixelFormat ?? "Unknown").Trim();
            AppLogger.LogInfo($"Proxy skipped: pixel format \"{format}\", Achroma stays locked in this tab.", "MediaPool");
        }
    }

    /// <summary>A pixel format other than 8-bit 4:2:0, which the preview has to normalise.</summary>
    private static bool RequiresNormalization(string? pixelFormat) =>
        !string.IsNullOrWhiteSpace(pixelFormat) && pixelFormat.Trim() is not ("yuv420p" or "yuvj420p");

    private static Task InvokeOnUiAsync(Action action)
    {
        // The action runs synchronously when there is no application dispatcher or the caller is
        // already on the UI thread. Otherwise it is queued, and the returned task completes once
        // the action has run.
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        return dispatcher.InvokeAsync(action).Task;
    }

    private void RejectUnsupportedItem(MediaItem media)
    {
        // An item that has already been removed, for example by a delete during the probe, is left
        // alone and no message is shown.
        if (!MediaItems.Contains(media)) return;

        int oldIndex = MediaItems.IndexOf(media);
        bool wasCurrent = SelectedMediaItem == media;
        // Both flags are captured before IsSelected is cleared, because clearing it changes them.
        bool wasSelected = media.IsSelected;

        media.IsSelected = false;
        ProxyService.CancelProxy(media);
        MediaItems.Remove(media);

        if (wasCurrent)
        {
            // The next item moves into the freed index, or the last item is taken when the end was
            // removed. For example, removing C from A,B,C gives min(2,1)=1, which is B; removing
            // the only item gives -1, which is null.
            int replacementIndex = oldIndex >= 0 ? Math.Min(oldIndex, MediaItems.Count - 1) : 0;
            SelectedMediaItem = replacementIndex >= 0 && replacementIndex < MediaItems.Count
                ? MediaItems[replacementIndex]
                : null;
        }

        // This guard catches a selection that points at an item no longer in the pool.
        if (SelectedMediaItem != null && !MediaItems.Contains(SelectedMediaItem))
            SelectedMediaItem = MediaItems.FirstOrDefault();

        StatusMessage = string.Empty;
        if (wasSelected)
            NotifyPoolSelectionChanged();

        // The message is built from the removed item's file name, which is still readable after
        // removal.
        _dialog.ShowMessage(UnsupportedCodecService.BuildRejectionMessage(media.FileName), LocalizationService.T("wt_23") + " " + LocalizationService.T("dlg_54"));
    }

    // ------------------------------------------------------------------
    // Commands
    // ------------------------------------------------------------------

    [RelayCommand]
    public void CopySelectedMedia()
    {
        // Checkbox selection comes first; the current item is used only when nothing is checked.
        List<MediaItem> selectedItems = MediaItems.Where(m => m.IsSelected).ToList();
        if (selectedItems.Count == 0 && SelectedMediaItem != null)
            selectedItems = new List<MediaItem> { SelectedMediaItem };
        if (selectedItems.Count == 0) return;

        var fileCollection = new StringCollection();
        foreach (var item in selectedItems)
        {
            // Paths that are empty or no longer exist on disk are skipped, so the clipboard lists
            // only real files.
            if (!string.IsNullOrEmpty(item.FilePath) && File.Exists(item.FilePath))
                fileCollection.Add(item.FilePath);
        }

        if (fileCollection.Count > 0)
        {
            // Any clipboard exception, for example when another process holds the clipboard, is
            // swallowed and nothing is copied.
            try { Clipboard.SetFileDropList(fileCollection); } catch { }
        }
    }

    [RelayCommand]
    public void CutSelectedMedia()
    {
        List<MediaItem> selectedItems = MediaItems.Where(m => m.IsSelected).ToList();
        if (selectedItems.Count == 0 && SelectedMediaItem != null)
            selectedItems = new List<MediaItem> { SelectedMediaItem };
        if (selectedItems.Count == 0) return;

        CopySelectedMedia();
        // Only the first item is passed on. If it is checked, DeleteMedia widens the deletion to
        // every checked item; if it came from the current-item fallback, only that item is
        // deleted.
        DeleteMediaCommand.Execute(selectedItems[0]);
    }

    [RelayCommand]
    private void DeleteMedia(MediaItem? item)
    {
        List<MediaItem> itemsToDelete;
        if (item != null)
        {
            // A checked item deletes the whole checked set with that item included, while an
            // unchecked item deletes only itself.
            if (item.IsSelected)
            {
                itemsToDelete = MediaItems.Where(m => m.IsSelected).ToList();
                if (!itemsToDelete.Contains(item)) itemsToDelete.Add(item);
            }
            else
            {
                itemsToDelete = new List<MediaItem> { item };
            }
        }
        else
        {
            itemsToDelete = MediaItems.Where(m => m.IsSelected).ToList();
            if (itemsToDelete.Count == 0 && SelectedMediaItem != null)
                itemsToDelete = new List<MediaItem> { SelectedMediaItem };
        }

        if (itemsToDelete.Count == 0) return;

        Func<HashSet<string>>? usageProvider = TimelineUsageProvider;
        // Without a usage source there is no way to tell which media the timeline uses, so the
        // delete is refused rather than risking the removal of used clips.
        if (usageProvider is null)
        {
            AppLogger.LogWarning("Media delete: timeline usage is unavailable; media stays in the pool.", "MediaPool", null);
            return;
        }

        HashSet<string> usedPaths;
        try
        {
            usedPaths = usageProvider();
        }
        catch (Exception ex)
        {
            AppLogger.LogWarning($"Media delete blocked: timeline usage unavailable ({ex.Message}); media stays in the pool.", "MediaPool", null);
            return;
        }
        // A null usage set counts as "nothing used", so the delete goes ahead without
        // confirmation.
        if (usedPaths == null)
            usedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Matching follows the comparer of the returned set; the fallback set ignores case.
        List<MediaItem> usedItems = itemsToDelete.Where(m => !string.IsNullOrEmpty(m.FilePath) && usedPaths.Contains(m.FilePath)).ToList();

        // IsOnTimeline is refreshed for the whole pool before the confirmation, so it stays
        // updated even when the user cancels.
        foreach (MediaItem media in MediaItems)
            media.IsOnTimeline = !string.IsNullOrEmpty(media.FilePath) && usedPaths.Contains(media.FilePath);

        if (usedItems.Count > 0)
        {
            string names = string.Join(", ", usedItems.Select(m => m.FileName));
            if (!_dialog.Confirm($"{itemsToDelete.Count} Medien von der Timeline verwendet.\n\nVerwendet: {names}\n\nTrotzdem löschen? Verknüpfungen werden von der Timeline entfernt." + LocalizationService.T("calc_1e2"), LocalizationService.T("calc_1e3")))
            {
                AppLogger.LogInfo("[UNDO] Delete cancelled — timeline-used media kept", "MediaPool");
                return;
            }
        }

        AppLogger.LogInfo($"[UNDO] Delete {itemsToDelete.Count} media item(s) from pool", "MediaPool");
        // The index of the first deleted item is taken before removal, so a replacement selection
        // can be placed at the same position.
        int oldSelectedIndex = itemsToDelete.Count > 0 ? MediaItems.IndexOf(itemsToDelete[0]) : -1;
        var action = new RemoveMediaItemsAction(this, itemsToDelete);
        // The action is published before the event is raised, so handlers of
        // MediaItemsRemovalRequested can read it through PendingRemovalAction; it is reset
        // afterwards.
        PendingRemovalAction = action;
        MediaItemsRemovalRequested?.Invoke(itemsToDelete);
        action.Execute();

        if (SelectedMediaItem != null && !MediaItems.Contains(SelectedMediaItem))
        {
            int replacementIndex = oldSelectedIndex >= 0 ? Math.Min(oldSelectedIndex, MediaItems.Count - 1) : 0;
            SelectedMediaItem = replacementIndex >= 0 && replacementIndex < MediaItems.Count
                ? MediaItems[replacementIndex]
                : null;
        }

        StatusMessage = string.Empty;
        NotifyPoolSelectionChanged();
        PendingRemovalAction = null;
    }

    /// <summary>
    /// Non-null only while a delete or clear is running its removal.
    /// </summary>
    public IUndoableAction? PendingRemovalAction { get; private set; }

    [RelayCommand]
    private void ClearAll()
    {
        // An empty pool returns before any confirmation dialog is shown.
        if (MediaItems.Count == 0) return;
        if (!_dialog.Confirm(LocalizationService.T("calc_20f"), LocalizationService.T("calc_210"))) return;
        AppLogger.LogInfo(LocalizationService.T("calc_211"), "MediaPool");

        // A snapshot is taken so the action and the event handlers work on a fixed list while
        // MediaItems changes.
        var allItems = MediaItems.ToList();
        var action = new RemoveMediaItemsAction(this, allItems);
        PendingRemovalAction = action;
        MediaItemsRemovalRequested?.Invoke(allItems);
        action.Execute();

        SelectedMediaItem = null;
        StatusMessage = LocalizationService.T("calc_214");
        PendingRemovalAction = null;
    }

    [RelayCommand]
    public void DoubleClick(MediaItem? item)
    {
        if (item != null)
        {
            AppLogger.LogInfo($"Pool: Double-click on {item.FileName}, sending to viewer", "MediaPool");
            MediaDoubleClicked?.Invoke(item);
        }
    }

    public void AddSelectionToTimeline(IEnumerable<MediaItem> items)
    {
        // A null sequence and null entries are both dropped, and the event is raised only when at
        // least one item remains.
        var itemList = items?.Where(i => i != null).ToList() ?? new List<MediaItem>();
        if (itemList.Count == 0) return;

        AppLogger.LogInfo($"Adding {itemList.Count} items to timeline", "MediaPool");
        MediaSelectionAddRequested?.Invoke(itemList);
    }

    [RelayCommand]
    public void RelinkMedia(MediaItem? item)
    {
        if (item == null) return;

        string? newPath = _dialog.OpenMediaFileDialogSingle();
        // A cancelled dialog or a path that no longer exists leaves the item unchanged.
        if (string.IsNullOrEmpty(newPath) || !File.Exists(newPath))
            return;

        // Unsupported codecs are rejected before any state changes, as in the import path.
        if (UnsupportedCodecService.IsUnsupportedFile(newPath))
        {
            AppLogger.LogWarning($"Relink rejected: \"{newPath}\" uses an unsupported codec.", "MediaPool", null);
            _dialog.ShowMessage(UnsupportedCodecService.BuildRejectionMessage(Path.GetFileName(newPath)), LocalizationService.T("wt_23") + " " + LocalizationService.T("dlg_54"));
            return;
        }

        AppLogger.LogInfo($"Relink: {item.FileName} ({item.FilePath} → {newPath})", "MediaPool");

        // The old path, proxy state and format values are captured before Execute changes them,
        // and the action receives them together with the new path and name.
        var action = new RelinkMediaAction(this, item,
            item.FilePath, item.FileName,
            item.ProxyFilePath, item.IsProxyActive, item.ProxySuppressed, item.ProxyDisabled,
            item.PixelFormat, item.BitDepth,
            newPath, Path.GetFileName(newPath));

        // The proxy and format data belong to the old file, so the action resets them as it
        // switches the path, and they are filled again from the new file.
        action.Execute();
        // The action is recorded only when an undo service is set; the relink itself has already
        // been applied either way.
        UndoRedoService?.Record(action);

        // Thumbnail extraction for video runs in the background without being awaited, so the
        // command returns at once.
        if (item.Type == MediaType.Video)
            _ = Task.Run(item.ExtractThumbnailsAsync);

        // Raising a change for MediaItems makes bindings re-read the collection, since the item's
        // path changed but membership did not.
        OnPropertyChanged(nameof(MediaItems));
        StatusMessage = LocalizationService.T("dlg_55") + " " + item.FileName;
    }

    // ------------------------------------------------------------------
    // Property change hooks
    // ------------------------------------------------------------------

    partial void OnSelectedMediaItemChanged(MediaItem? oldValue, MediaItem? newValue)
    {
        // Clearing the selection (null) neither logs nor requests panel focus.
        if (newValue != null)
        {
            AppLogger.LogInfo($"Selected: {newValue.FileName} ({newValue.FormattedResolution}, {newValue.FormattedDuration})", "MediaPool");
            NotifyPanelFocusRequested();
        }
    }

    partial void OnIsCreateProxiesEnabledChanged(bool value)
    {
        AppLogger.LogInfo(value ? "Proxy creation enabled" : "Proxy creation disabled", "MediaPool");
    }

    /// <summary>
    /// Changing the bin or the type filter recomputes the visible items through ApplyFilter.
    /// </summary>
    partial void OnActiveBinIdChanged(Guid? oldValue, Guid? newValue)
    {
        ApplyFilter();
    }

    partial void OnActiveTypeFilterChanged(MediaType? oldValue, MediaType? newValue)
    {
        ApplyFilter();
    }

    partial void OnViewModeChanged(MediaPoolViewMode value)
    {
        // Every view-dependent property is refreshed before the view-mode callback runs, so the
        // callback sees the updated values.
        OnPropertyChanged(nameof(IsThumbnailsView));
        OnPropertyChanged("IsListView");
        OnPropertyChanged(nameof(CardHeight));
        OnPropertyChanged(nameof(ThumbnailHeight));
        ViewModeChangedCallback?.Invoke(value);
    }
}
