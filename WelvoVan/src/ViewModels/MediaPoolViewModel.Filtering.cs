/*
 * Filters, counts and empty-state text for the media pool, all derived from MediaItems, Bins and
 * the clips on the timeline's tracks. SyncNestItems mirrors the project's timelines as nest
 * entries in MediaItems, and MatchesFilter decides which items appear. SyncVisibleItems then
 * updates VisibleMediaItems in place. The filter commands set the text, shape and nest flags so
 * that at most one is on, then call ApplyFilter, which resyncs, resets selection and raises change
 * events for the computed properties. While a text or shape filter is on, the pool shows timeline
 * clips from VisibleTimelineGraphicItems instead of media cards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using WelvoVan.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelvoVan.ViewModels;

public partial class MediaPoolViewModel : ObservableObject
{
    /// <summary>
    /// Removes nest entries whose timeline id is null or not among the given timelines. It creates
    /// an entry for each timeline that has none, then overwrites every nest entry's name, duration,
    /// size and frame rate from its timeline and the project settings.
    /// </summary>
    public void SyncNestItems(IEnumerable<TimelineSequence> timelines)
    {
        // Materialized because the sequence is read twice: once for the id set and once in the
        // update loop.
        var list = timelines.ToList();
        var ids = list.Select(t => t.Id).ToHashSet();

        WelvoVan.Services.NestHoverScrubService.Invalidate();

        // The ToList snapshot is required because removing from MediaItems while still enumerating
        // its Where query would throw.
        foreach (var stale in MediaItems.Where(m => m.IsNest && (m.NestedTimelineId is null || !ids.Contains(m.NestedTimelineId.Value))).ToList())
            MediaItems.Remove(stale);

        foreach (var timeline in list)
        {
            var item = MediaItems.FirstOrDefault(m => m.IsNest && m.NestedTimelineId == timeline.Id);
            if (item is null)
            {
                // New nest entries are typed as video with both a video and an audio stream.
                item = new MediaItem
                {
                    IsNest = true,
                    NestedTimelineId = timeline.Id,
                    Type = MediaType.Video,
                    HasVideoStream = true,
                    HasAudioStream = true,
                };
                MediaItems.Add(item);
            }

            item.FileName = timeline.Name;
            item.Duration = WelvoVan.Services.NestedTimelineResolver.ContentEnd(timeline);
            item.Width = ProjectWidth;
            item.Height = ProjectHeight;
            item.FrameRate = ProjectFps;
            // Each sync clears the file path and all three preview paths, so nest entries keep no
            // file-based thumbnails between syncs.
            item.FilePath = string.Empty;
            item.ThumbnailPath = null;
            item.HoverThumbnailPath = null;
            item.FilmstripPath = null;
        }

        // If no visible nest is left while the nest filter is on, the filter is switched off
        // through ApplyFilter. For example, when the only nest belongs to the active timeline,
        // NestCount is 0 and the filter turns off. Otherwise the lighter refresh keeps the current
        // selection.
        if (!IsNestFilterVisible && _isNestFilterActive)
        {
            _isNestFilterActive = false;
            ApplyFilter();
        }
        else
            RefreshAfterMediaPoolMutation();

        OnPropertyChanged(nameof(MediaItems));
    }

    /// <summary>
    /// Does nothing for non-nest items, for items without a timeline id, when Timeline is null, or
    /// when the id matches no timeline. Otherwise it hands the progress value to the scrub service
    /// unchanged.
    /// </summary>
    public void UpdateNestHover(MediaItem item, double progress)
    {
        if (!item.IsNest || item.NestedTimelineId is not { } nestedId || Timeline is null)
            return;

        var timeline = Timeline.Timelines.FirstOrDefault(t => t.Id == nestedId);
        if (timeline is null)
            return;

        WelvoVan.Services.NestHoverScrubService.UpdateHover(
            item,
            progress,
            timeline,
            Timeline.Timelines,
            Timeline.ProjectFps);
    }

    public void ClearNestHover(MediaItem item)
    {
        if (!item.IsNest)
            return;
        WelvoVan.Services.NestHoverScrubService.ClearHover(item);
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this means non-nest, non-graphic items, either all
    /// of them when no bin is active or only those in the active bin. The type filter is ignored,
    /// so the per-type counts below reflect the bin and not the selected type.
    /// </summary>
    public IEnumerable<MediaItem> BinScopedItems =>
        MediaItems.Where(m => !m.IsNest && !IsGraphicMedia(m) && ActiveBinId is null || (!m.IsNest && !IsGraphicMedia(m) && m.BinId == ActiveBinId));

    public MediaBin? ActiveBin =>
        ActiveBinId is null ? null : Bins.FirstOrDefault(b => b.Id == ActiveBinId.Value);

    public string ActiveBinName =>
        ActiveBin?.DisplayLabel ?? "All Media";

    public bool HasBins => Bins.Count > 0;

    public bool IsAllMediaActive => ActiveBinId is null;

    /// <summary>
    /// Reads the graphic clip list while a text or shape filter is on, and the media card list
    /// otherwise.
    /// </summary>
    public bool HasMedia => !IsGraphicFilterActive ? VisibleMediaItems.Count > 0 : VisibleTimelineGraphicItems.Count > 0;
    public bool IsEmpty => !IsGraphicFilterActive ? VisibleMediaItems.Count == 0 : VisibleTimelineGraphicItems.Count == 0;

    public int TotalCount => BinScopedItems.Count();
    public int VideoCount => BinScopedItems.Count(m => m.Type == MediaType.Video);
    public int AudioCount => BinScopedItems.Count(m => m.Type == MediaType.Audio);
    public int ImageCount => BinScopedItems.Count(m => m.Type == MediaType.Image);

    /// <summary>
    /// Counts nests over all of MediaItems regardless of bin, leaving out the nest of the currently
    /// active timeline, because that one is never listed.
    /// </summary>
    public int NestCount => MediaItems.Count(m =>
        m.IsNest && (Timeline?.ActiveTimeline is null || m.NestedTimelineId != Timeline.ActiveTimeline.Id));

    public bool IsNestFilterVisible => NestCount > 0;

    /// <summary>
    /// True only when no type, bin, graphic or nest filter is set.
    /// </summary>
    public bool IsAllFilterActive => ActiveTypeFilter is null && ActiveBinId is null && !IsGraphicFilterActive && !IsNestFilterActive;
    public bool IsVideoFilterActive => ActiveTypeFilter == MediaType.Video && !IsGraphicFilterActive;
    public bool IsAudioFilterActive => ActiveTypeFilter == MediaType.Audio && !IsGraphicFilterActive;
    public bool IsImageFilterActive => ActiveTypeFilter == MediaType.Image && !IsGraphicFilterActive;
    public bool IsNestFilterActive => _isNestFilterActive;

    /// <summary>
    /// Counts clips across every track, and yields 0 when there is no timeline.
    /// </summary>
    public int TextCount => Timeline?.Tracks.SelectMany(t => t.Clips).Count(c => c.IsTextGraphic) ?? 0;
    public int ShapeCount => Timeline?.Tracks.SelectMany(t => t.Clips).Count(c => c.IsShapeGraphic) ?? 0;

    /// <summary>
    /// The setter raises only this property's own change. The filter commands write the backing
    /// fields directly and rely on ApplyFilter to raise the dependent properties.
    /// </summary>
    public bool IsTextFilterActive
    {
        get => _isTextFilterActive;
        set => SetProperty(ref _isTextFilterActive, value);
    }

    public bool IsShapeFilterActive
    {
        get => _isShapeFilterActive;
        set => SetProperty(ref _isShapeFilterActive, value);
    }

    public bool IsGraphicFilterActive => _isTextFilterActive || _isShapeFilterActive;

    public bool IsMediaCardGridVisible => !IsGraphicFilterActive;
    public Action<MediaPoolViewMode>? ViewModeChangedCallback
    {
        get => _viewModeChangeRequested;
        set => _viewModeChangeRequested = value;
    }
    public bool IsThumbnailsView => ViewMode == MediaPoolViewMode.Thumbnails;
    public bool IsListView => ViewMode == MediaPoolViewMode.List;
    /// <summary>
    /// The nest filter forces the list layout whatever ViewMode is. With ViewMode Thumbnails and
    /// the nest filter on, ShowThumbnailsGrid is false and ShowListView is true. A graphic filter
    /// hides both.
    /// </summary>
    public bool ShowThumbnailsGrid => IsMediaCardGridVisible && !IsNestFilterActive && IsThumbnailsView;
    public bool ShowListView => IsMediaCardGridVisible && (IsListView || IsNestFilterActive);

    [RelayCommand] public void SetThumbnailsView() => ViewMode = MediaPoolViewMode.Thumbnails;
    [RelayCommand] public void SetListView() => ViewMode = MediaPoolViewMode.List;

    public ObservableCollection<TimelineClip> VisibleTimelineGraphicItems => _timelineClips;
    public TimelineClip? SelectedTimelineGraphicItem
    {
        get => _selectedTimelineGraphicItem;
        set => SetProperty(ref _selectedTimelineGraphicItem, value);
    }

    /// <summary>
    /// Checks run in priority order: graphic filters, then the nest filter, then an empty pool,
    /// then an empty bin, and finally the type filter.
    /// </summary>
    public string EmptyStateTitle
    {
        get
        {
            if (IsTextFilterActive) return "No Titles in Timeline";
            if (IsShapeFilterActive) return "No Shapes in Timeline";
            if (IsNestFilterActive) return "No Nested Timelines";
            if (MediaItems.Count == 0) return "No Media Imported";
            if (ActiveBinId is not null && IsEmpty) return $"No Media in {ActiveBinName}";
            return ActiveTypeFilter switch
            {
                MediaType.Video => "No Videos",
                MediaType.Audio => "No Audio Files",
                MediaType.Image => "No Images",
                _ => "No Media Files",
            };
        }
    }

    public string EmptyStateSubtitle
    {
        get
        {
            if (IsTextFilterActive) return "Create a title to show it here.";
            if (IsShapeFilterActive) return "Add a vector shape to show it here.";
            if (IsNestFilterActive) return "Pre-compose a timeline to nest it here.";
            if (MediaItems.Count == 0) return "Import a video, image, or audio file to begin.";
            if (ActiveBinId is not null && IsEmpty) return $"Move or import media into {ActiveBinName} to populate this bin.";
            if (ActiveTypeFilter is not null) return "Adjust filters to see more media.";
            return "Import media or adjust filters to reveal clips here.";
        }
    }

    public string MediaPoolCounts => string.Empty;

    /// <summary>
    /// The nest filter is exclusive: it shows only nests and skips the active timeline's own nest.
    /// Otherwise nests and graphic media never match, a graphic filter hides every media item, and
    /// an item must match both the active bin and the type filter.
    /// </summary>
    private bool MatchesFilter(MediaItem item)
    {
        if (IsNestFilterActive)
        {
            if (!item.IsNest)
                return false;
            if (Timeline?.ActiveTimeline is not null && item.NestedTimelineId == Timeline.ActiveTimeline.Id)
                return false;
            return true;
        }

        if (item.IsNest)
            return false;
        if (IsGraphicMedia(item))
            return false;
        if (IsGraphicFilterActive)
            return false;

        if (ActiveBinId is not null && item.BinId != ActiveBinId)
            return false;

        if (ActiveTypeFilter is not null && item.Type != ActiveTypeFilter)
            return false;

        return true;
    }

    /// <summary>
    /// Brings VisibleMediaItems to the same contents and order as the filtered list using RemoveAt,
    /// Move and Insert rather than replacing the collection. For example, visible [A,B,C] with
    /// filtered [C,A]: the first pass removes B, leaving [A,C]. At index 0, C is found at 1 and
    /// moved, giving [C,A].
    /// </summary>
    private void SyncVisibleItems()
    {
        var filtered = MediaItems.Where(MatchesFilter).ToList();

        for (int index = VisibleMediaItems.Count - 1; index >= 0; index--)
        {
            var item = VisibleMediaItems[index];
            if (!MediaItems.Contains(item) || !MatchesFilter(item))
                VisibleMediaItems.RemoveAt(index);
        }

        for (int index = 0; index < filtered.Count; index++)
        {
            var item = filtered[index];
            if (index < VisibleMediaItems.Count)
            {
                // Reference comparison is used, so two distinct items that compare equal are still
                // treated as different entries.
                if (!ReferenceEquals(VisibleMediaItems[index], item))
                {
                    int existingIndex = VisibleMediaItems.IndexOf(item);
                    if (existingIndex >= 0)
                        VisibleMediaItems.Move(existingIndex, index);
                    else
                        VisibleMediaItems.Insert(index, item);
                }
            }
            else
            {
                VisibleMediaItems.Add(item);
            }
        }

        // These properties are computed, so the change events must be raised by hand after the
        // list changes.
        OnPropertyChanged(nameof(HasMedia));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyStateTitle));
        OnPropertyChanged(nameof(EmptyStateSubtitle));
    }

    /// <summary>
    /// Bin item counts exclude nests. Each bin's count and active flag are assigned only when the
    /// value actually differs.
    /// </summary>
    public void RefreshBinState()
    {
        foreach (var bin in Bins)
        {
            int count = MediaItems.Count(m => !m.IsNest && m.BinId == bin.Id);
            if (bin.ItemCount != count)
                bin.ItemCount = count;

            bool active = ActiveBinId == bin.Id;
            if (bin.IsActive != active)
                bin.IsActive = active;
        }

        OnPropertyChanged(nameof(HasBins));
        OnPropertyChanged(nameof(IsAllMediaActive));
        OnPropertyChanged(nameof(ActiveBinName));
        OnPropertyChanged(nameof(ActiveBin));
        OnPropertyChanged(nameof(EmptyStateTitle));
        OnPropertyChanged(nameof(EmptyStateSubtitle));
    }

    private void RaisePoolCountsChanged()
    {
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(VideoCount));
        OnPropertyChanged(nameof(AudioCount));
        OnPropertyChanged(nameof(ImageCount));
        OnPropertyChanged(nameof(NestCount));
        OnPropertyChanged(nameof(MediaItems));
        OnPropertyChanged(nameof(TextCount));
        OnPropertyChanged(nameof(ShapeCount));
        OnPropertyChanged(nameof(IsNestFilterVisible));
    }

    /// <summary>Refresh Media Pool after MediaItems were added or removed externally.</summary>
    public void RefreshAfterMediaPoolMutation()
    {
        SyncVisibleItems();
        RefreshBinState();
        RaisePoolCountsChanged();
        NotifyPoolSelectionChanged();
    }

    /// <summary>
    /// Clears IsSelected on every media item, then selects the first visible item, or null if none
    /// is visible. SyncVisibleItems must run first so that the selection comes from the new list.
    /// </summary>
    private void ApplyFilter()
    {
        foreach (var item in MediaItems)
            item.IsSelected = false;

        SyncVisibleItems();
        SelectedMediaItem = VisibleMediaItems.FirstOrDefault();
        RefreshTimelineGraphicItems();
        RefreshBinState();
        RaisePoolCountsChanged();
        OnPropertyChanged(nameof(IsAllFilterActive));
        OnPropertyChanged(nameof(IsVideoFilterActive));
        OnPropertyChanged(nameof(IsAudioFilterActive));
        OnPropertyChanged(nameof(IsImageFilterActive));
        OnPropertyChanged(nameof(IsNestFilterActive));
        OnPropertyChanged(nameof(ShowThumbnailsGrid));
        OnPropertyChanged(nameof(ShowListView));
        OnPropertyChanged(nameof(IsTextFilterActive));
        OnPropertyChanged(nameof(IsShapeFilterActive));
        OnPropertyChanged(nameof(IsGraphicFilterActive));
        OnPropertyChanged(nameof(IsMediaCardGridVisible));
        OnPropertyChanged(nameof(ShowThumbnailsGrid));
        OnPropertyChanged(nameof(ShowListView));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasMedia));
        OnPropertyChanged(nameof(EmptyStateTitle));
        OnPropertyChanged(nameof(EmptyStateSubtitle));
        NotifyPoolSelectionChanged();
    }

    /// <summary>
    /// Resets everything: graphic and nest flags, the active bin, the type filter, and the bin
    /// panel.
    /// </summary>
    [RelayCommand]
    private void ShowAllMedia()
    {
        _isTextFilterActive = false;
        _isShapeFilterActive = false;
        _isNestFilterActive = false;
        IsBinPanelOpen = false;
        ActiveBinId = null;
        ActiveTypeFilter = null;
        ApplyFilter();
    }

    /// <summary>
    /// A null bin is ignored. Switching bins keeps the current type filter.
    /// </summary>
    [RelayCommand]
    private void SelectBin(MediaBin? bin)
    {
        if (bin is null)
            return;
        _isTextFilterActive = false;
        _isShapeFilterActive = false;
        _isNestFilterActive = false;
        IsBinPanelOpen = false;
        ActiveBinId = bin.Id;
        ApplyFilter();
    }

    [RelayCommand]
    private void ToggleBinPanel()
    {
        IsBinPanelOpen = !IsBinPanelOpen;
    }

    /// <summary>
    /// Clears the type and graphic filters but keeps the active bin.
    /// </summary>
    [RelayCommand]
    private void ShowAllItems()
    {
        _isTextFilterActive = false;
        _isShapeFilterActive = false;
        _isNestFilterActive = false;
        ActiveTypeFilter = null;
        ApplyFilter();
    }

    /// <summary>
    /// Acts as a toggle: with Video already selected, the type filter goes back to null.
    /// </summary>
    [RelayCommand]
    private void ShowVideos()
    {
        _isTextFilterActive = false;
        _isShapeFilterActive = false;
        _isNestFilterActive = false;
        ActiveTypeFilter = ActiveTypeFilter == MediaType.Video ? null : MediaType.Video;
        ApplyFilter();
    }

    /// <summary>
    /// Turning on clears the shape, nest and type filters. Turning off returns to the plain media
    /// view for the current bin.
    /// </summary>
    [RelayCommand]
    private void ShowTexts()
    {
        _isTextFilterActive = !_isTextFilterActive;
        if (_isTextFilterActive)
        {
            _isShapeFilterActive = false;
            _isNestFilterActive = false;
            ActiveTypeFilter = null;
        }
        ApplyFilter();
    }

    [RelayCommand]
    private void ShowShapes()
    {
        _isShapeFilterActive = !_isShapeFilterActive;
        if (_isShapeFilterActive)
        {
            _isTextFilterActive = false;
            _isNestFilterActive = false;
            ActiveTypeFilter = null;
        }
        ApplyFilter();
    }

    [RelayCommand]
    private void ShowNests()
    {
        _isNestFilterActive = !_isNestFilterActive;
        if (_isNestFilterActive)
        {
            _isTextFilterActive = false;
            _isShapeFilterActive = false;
            ActiveTypeFilter = null;
        }
        ApplyFilter();
    }

    /// <summary>
    /// Calls made off the UI thread are re-run there through a blocking Invoke. When there is no
    /// Application.Current, the method runs on the calling thread.
    /// </summary>
    public void RefreshTimelineGraphicItems()
    {
        if (Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(RefreshTimelineGraphicItems);
            return;
        }

        OnPropertyChanged(nameof(TextCount));
        OnPropertyChanged(nameof(ShapeCount));

        // With no graphic filter the clip list is emptied, and the Count check avoids raising a
        // reset when the list is already empty.
        if (!IsGraphicFilterActive)
        {
            if (VisibleTimelineGraphicItems.Count > 0)
                VisibleTimelineGraphicItems.Clear();
            return;
        }

        var all = Timeline?.Tracks.SelectMany(t => t.Clips).ToList() ?? new List<TimelineClip>();

        List<TimelineClip> filtered;
        if (IsTextFilterActive)
        {
            // Clips are sorted by track index first and by start time within a track.
            filtered = all.Where(c => c.IsTextGraphic)
                          .OrderBy(c => c.TrackIndex)
                          .ThenBy(c => c.StartTime)
                          .ToList();
        }
        else if (IsShapeFilterActive)
        {
            filtered = all.Where(c => c.IsShapeGraphic)
                          .OrderBy(c => c.TrackIndex)
                          .ThenBy(c => c.StartTime)
                          .ToList();

            // Display names follow sorted position starting at 1, so the third shape becomes
            // "Shape 3". Names are rewritten on each refresh, so removing a shape renumbers the
            // ones after it.
            for (int i = 0; i < filtered.Count; i++)
            {
                filtered[i].GraphicDisplayIndexName = $"Shape {i + 1}";
            }
            for (int i = 0; i < filtered.Count; i++)
            {
                filtered[i].GraphicDisplayIndexName = $"Shape {i + 1}";
            }
        }
        else
        {
            filtered = new List<TimelineClip>();
        }

        // Uses the same two-pass approach as SyncVisibleItems: first drop clips that are no longer
        // wanted, then insert or move each wanted clip to its sorted index.
        for (int index = VisibleTimelineGraphicItems.Count - 1; index >= 0; index--)
        {
            if (!filtered.Contains(VisibleTimelineGraphicItems[index]))
                VisibleTimelineGraphicItems.RemoveAt(index);
        }
        for (int index = 0; index < filtered.Count; index++)
        {
            var clip = filtered[index];
            int existingIndex = VisibleTimelineGraphicItems.IndexOf(clip);
            if (existingIndex < 0)
                VisibleTimelineGraphicItems.Insert(index, clip);
            else if (existingIndex != index)
                VisibleTimelineGraphicItems.Move(existingIndex, index);
        }
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasMedia));
        OnPropertyChanged(nameof(EmptyStateTitle));
        OnPropertyChanged(nameof(EmptyStateSubtitle));
    }

    /// <summary>
    /// Marks only the given clip as selected in the graphic list, moves the playhead to the clip's
    /// start and selects the clip on the timeline.
    /// </summary>
    [RelayCommand]
    public void SelectTimelineGraphic(TimelineClip? clip)
    {
        if (clip is null) return;
        foreach (var item in VisibleTimelineGraphicItems)
            item.IsSelected = ReferenceEquals(item, clip);
        SelectedTimelineGraphicItem = clip;
        Timeline!.SetPlayhead(clip.StartTime, true);
        Timeline.SelectClip(clip);
    }

    /// <summary>
    /// Selects the clip the same way but leaves SelectedTimelineGraphicItem unchanged, then asks
    /// the timeline to open the graphic properties dialog.
    /// </summary>
    [RelayCommand]
    public void OpenTimelineGraphicProperties(TimelineClip? clip)
    {
        if (clip is null) return;
        foreach (var item in VisibleTimelineGraphicItems)
            item.IsSelected = ReferenceEquals(item, clip);
        Timeline!.SetPlayhead(clip.StartTime, true);
        Timeline.SelectClip(clip);
        Timeline.RequestGraphicPropertiesDialog(clip);
    }

}
