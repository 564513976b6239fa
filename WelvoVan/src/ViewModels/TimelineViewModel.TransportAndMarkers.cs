/*
 * Holds the timeline panel's view state and its loop-region, marker and playhead commands.
 * Observable fields become change-notifying properties, and several also raise notifications for
 * derived values such as formatted positions and widths. The constructor wires layer, clip-list
 * and clip-property events so that edits reach NotifyClipModified, except while
 * isSwitchingTimeline, a clip drag or a batch update is in progress. Loop and marker commands
 * capture the state before and after a change and record an undo action when UndoRedoService is
 * set. Playhead moves go through SetPlayhead, which clamps negative input and grows
 * TimelineDuration when needed.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.ViewModels;

/// <summary>
/// ViewModel for the timeline panel.
/// Manages timeline state, playhead position, zoom, loop region, and markers.
/// </summary>
public partial class TimelineViewModel : ObservableObject
{
    /// <summary>
    /// Current playhead time. It is normally written through SetPlayhead, which clamps it at zero
    /// and extends TimelineDuration so the playhead never lies past the timeline end.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormattedPlayheadPosition))]
    [NotifyPropertyChangedFor(nameof(CurrentFrameCount))]
    [NotifyPropertyChangedFor(nameof(FormattedFrameCount))]
    [NotifyPropertyChangedFor(nameof(TimelineDurationMs))]
    private TimeSpan playheadPosition = TimeSpan.Zero;

    /// <summary>
    /// Horizontal zoom in pixels per second of timeline. SetPlayhead falls back to 50 when this is
    /// zero or negative, so its expansion buffer never divides by zero.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormattedPlayheadPosition))]
    [NotifyPropertyChangedFor(nameof(FormattedTimelineDuration))]
    [NotifyPropertyChangedFor(nameof(CurrentFrameCount))]
    [NotifyPropertyChangedFor(nameof(FormattedFrameCount))]
    [NotifyPropertyChangedFor(nameof(TimelineDurationMs))]
    private double pixelsPerSecond = 50.0;
    [ObservableProperty]
    private int outputHeight = 1080;
    [ObservableProperty]
    private double verticalPixelsPerUnit = 50;
    [ObservableProperty]
    private double timelineVerticalScrollOffset = 0.5;

    /// <summary>
    /// Starts at 180 seconds; SetPlayhead lengthens it when the playhead is moved past the end.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormattedTimelineDuration))]
    [NotifyPropertyChangedFor(nameof(TimelineWidth))]
    private TimeSpan timelineDuration = TimeSpan.FromSeconds(180);

    private readonly ObservableCollection<TimelineMarker> markers = new();

    private TimeSpan lastSeekPosition = TimeSpan.Zero;
    private TimeSpan lastScrubPosition = TimeSpan.Zero;

    /// <summary>
    /// All boolean transport settings from here to isTransportRRUndo start true; nothing in this
    /// file reads them.
    /// </summary>
    [ObservableProperty]
    private bool isTransportInLoop = true;

    [ObservableProperty]
    private bool isTransportInAboveAudio = true;

    [ObservableProperty]
    private bool isTransportInPreview = true;

    [ObservableProperty]
    private bool isTransportInScope = true;

    [ObservableProperty]
    private double layerScopeWidth = 50;

    [ObservableProperty]
    private bool isTransportInTimecode = true;

    [ObservableProperty]
    private bool isTransportInHistory = true;

    [ObservableProperty]
    private bool isTransportInLoopFx = true;

    [ObservableProperty]
    private bool isTransportInBgm = true;

    [ObservableProperty]
    private bool isTransportInSe = true;

    [ObservableProperty]
    private bool isTransportLAfter = true;

    [ObservableProperty]
    private bool isTransportLButtons = true;

    [ObservableProperty]
    private bool isTransportLMaxOutput = true;

    [ObservableProperty]
    private bool isTransportLOverall = true;

    [ObservableProperty]
    private bool isTransportLCrossfade = true;

    [ObservableProperty]
    private bool isTransportLUndo = true;

    [ObservableProperty]
    private bool isTransportLFxTrackNav = true;

    [ObservableProperty]
    private bool isTransportLCopyAfter = true;

    [ObservableProperty]
    private bool isTransportRPlayback = true;

    [ObservableProperty]
    private bool isTransportRTime = true;

    [ObservableProperty]
    private string transportRPlaybackAlign = DefaultPlayheadPlacementMode;

    [ObservableProperty]
    private double transportInaudiblePassThresholdMs = 0.35;

    [ObservableProperty]
    private double transportInaudiblePassRepeatMs = 1;

    [ObservableProperty]
    private string musicTransportInaudiblePassMode = DefaultMusicTransportInaudiblePassMode;

    [ObservableProperty]
    private string seTransportPlaceAlign = DefaultSeTransportPlaceAlign;

    [ObservableProperty]
    private double timelineZoomStep = 1;

    [ObservableProperty]
    private double transportLockThreshold = 1.5;

    [ObservableProperty]
    private double beatThresholdSec = 0.7;

    [ObservableProperty]
    private double verticalZoomTimeLabelSec = 0.5;

    [ObservableProperty]
    private double bgmAfterGapSec = 0.5;

    [ObservableProperty]
    private double bgmTransportSnapToleranceSec = 0.5;

    [ObservableProperty]
    private string verticalZoomTimeLabelPlacement = DefaultVerticalZoomTimeLabelPlacement;

    [ObservableProperty]
    private string horizontalZoomTimeLabelPlacement = DefaultVerticalZoomTimeLabelPlacement;

    [ObservableProperty]
    private string markerLabelPlacement = DefaultVerticalZoomTimeLabelPlacement;

    [ObservableProperty]
    private string bgmTransportPlaceAlign = DefaultBgmTransportPlaceAlign;

    [ObservableProperty]
    private double transportScrubSpeed = 1;

    [ObservableProperty]
    private int transportPrerollBars = 2;

    [ObservableProperty]
    private bool isTransportRCrossfade = true;

    [ObservableProperty]
    private bool isTransportRUndo = true;
    /// <summary>
    /// Together with loopOutPosition this bounds the loop region, but both default to zero, so
    /// HasLoopRegion, not these values, tells whether a region exists.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LoopDuration))]
    [NotifyPropertyChangedFor(nameof(FormattedLoopDuration))]
    private TimeSpan loopInPosition = TimeSpan.Zero;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LoopDuration))]
    [NotifyPropertyChangedFor(nameof(FormattedLoopDuration))]
    private TimeSpan loopOutPosition = TimeSpan.Zero;
    private readonly ObservableCollection<TimelineLayer> tracks = new();
    private readonly ObservableCollection<TimelineSequence> sequences = new();

    /// <summary>
    /// Replacing the list raises a change notification; adding to or removing from the existing
    /// list does not.
    /// </summary>
    [ObservableProperty]
    private List<TimelineClip> clips = new();

    private readonly Dictionary<TimelineLayer, string> suppressedTrackVolumeStates = new();
    private readonly List<TimelineClip> reorderBlockedClips = new();
    /// <summary>
    /// Clip-to-index map read by clipStartComparison to break ties between clips that share a start
    /// time.
    /// </summary>
    private readonly Dictionary<TimelineClip, int> clipDragInitialIndices = new();
    private readonly List<TimelineClip> clipDragGhosts = new();

    [ObservableProperty]
    private double timelineThumbnailScale = 1;

    [ObservableProperty]
    private double timelineThumbnailWidth = 80;

    [ObservableProperty]
    private TimelineThumbnailMode timelineThumbnailMode = TimelineThumbnailMode.HeadFrame;

    public TimelineViewModel()
    {
        // Orders clips by StartTime and breaks ties by their index in clipDragInitialIndices; a
        // clip missing from the map counts as int.MaxValue and sorts after recorded ones. Example:
        // A and B both start at 5 s with indices 3 and 1, so B comes first; an unrecorded C at 5 s
        // comes last.
        clipStartComparison = (a, b) =>
        {
        int cmp = a.StartTime.CompareTo(b.StartTime);
        if (cmp != 0) return cmp;

        int idxA = clipDragInitialIndices.TryGetValue(a, out var temp) ? temp : int.MaxValue;
        int idxB = clipDragInitialIndices.TryGetValue(b, out var temp2) ? temp2 : int.MaxValue;
        return idxA.CompareTo(idxB);
        };

        // Every added layer is hooked and every removed layer unhooked, so clip and state events
        // follow the current layer list.
        Tracks.CollectionChanged += (s, e) =>
        {
            if (e.NewItems != null) foreach (TimelineLayer t in e.NewItems) HookTrack(t);
            if (e.OldItems != null) foreach (TimelineLayer t in e.OldItems) UnhookTrack(t);

            // While isSwitchingTimeline is set, layer list changes rewire events but skip the project refresh.
            if (!isSwitchingTimeline)
                NotifyClipModified();
        };

        InitializeDefaultTracks();
        ThemeManager.ThemeChanged += OnThemeChanged;
    }

    /// <summary>
    /// Removing before adding leaves exactly one subscription per handler, so a layer hooked twice,
    /// first by InitializeDefaultTracks and then by the Tracks change handler, does not fire its
    /// handlers twice.
    /// </summary>
    private void HookTrack(TimelineLayer t)
    {
        t.TrackStateChanged -= NotifyClipModified;
        t.TrackStateChanged += NotifyClipModified;
        t.Clips.CollectionChanged -= OnTrackClipsCollectionChanged;
        t.Clips.CollectionChanged += OnTrackClipsCollectionChanged;
    }

    private void UnhookTrack(TimelineLayer t)
    {
        t.TrackStateChanged -= NotifyClipModified;
        t.Clips.CollectionChanged -= OnTrackClipsCollectionChanged;
    }

    /// <summary>
    /// Keeps clip event subscriptions in step with a layer's clip list, using the same
    /// unsubscribe-then-subscribe pattern so re-adding a clip does not duplicate handlers.
    /// </summary>
    private void OnTrackClipsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems != null)
        {
            foreach (var item in e.NewItems)
            {
                if (item is TimelineClip clip)
                {
                    clip.MediaItemDurationSynced -= OnClipMediaDurationSynced;
                    clip.MediaItemDurationSynced += OnClipMediaDurationSynced;
                    clip.PropertyChanged -= OnClipPropertyChanged;
                    clip.PropertyChanged += OnClipPropertyChanged;
                }
            }
        }
        if (e.OldItems != null)
        {
            foreach (var item in e.OldItems)
            {
                if (item is TimelineClip clip)
                {
                    clip.MediaItemDurationSynced -= OnClipMediaDurationSynced;
                    clip.PropertyChanged -= OnClipPropertyChanged;
                }
            }
        }
        
        // During a drag or batch update the subscriptions above are still maintained, but the
        // refresh is skipped; this code does not queue it to run later.
        if (IsClipDragInProgress || IsBatchModifying) return;
        NotifyClipModified();
    }

    /// <summary>
    /// A clip whose media duration has been synced may now end elsewhere, so the timeline duration
    /// is recomputed.
    /// </summary>
    private void OnClipMediaDurationSynced() => UpdateTimelineDuration();

    /// <summary>
    /// Both flags silence the clip event handlers below. Whoever sets them must clear them and
    /// trigger a refresh afterwards.
    /// </summary>
    public bool IsClipDragInProgress { get => isDragging; set => isDragging = value; }
    public bool IsBatchModifying { get => isBatchUpdating; set => isBatchUpdating = value; }

    /// <summary>
    /// A StartTime change also recomputes overlaps before the refresh; Duration, IsLocked and
    /// CrossfadeDurationIn changes only refresh; any other property is ignored.
    /// </summary>
    private void OnClipPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (IsClipDragInProgress || IsBatchModifying) return;
        
        if (e.PropertyName == nameof(TimelineClip.StartTime))
        {
            UpdateOverlaps();
        }

        if (e.PropertyName == nameof(TimelineClip.StartTime) ||
            e.PropertyName == nameof(TimelineClip.Duration) ||
            e.PropertyName == nameof(TimelineClip.IsLocked) ||
            e.PropertyName == nameof(TimelineClip.CrossfadeDurationIn))
        {
            NotifyClipModified();
        }
    }

    /// <summary>
    /// Replaces all layers with trackCount new ones named "1L", "2L" and so on. TrackIndex is read
    /// before each Add, so indices are zero-based; a zero or negative count leaves no layers.
    /// </summary>
    public void InitializeDefaultTracks(int trackCount = 1)
    {
        Tracks.Clear();
        for (int i = 0; i < Math.Max(0, trackCount); i++)
        {
        TimelineLayer t = new()
        {
            Name = $"{i + 1}L",
            TrackIndex = Tracks.Count,
            Height = DefaultLayerHeight
        };
            HookTrack(t);
            Tracks.Add(t);
        }
        UpdateTrackHeights(0);
    }

    /// <summary>
    /// Returns the lowest free "&lt;n&gt;L" name, so gaps are filled first. Example: with "1L" and
    /// "3L" present it returns "2L".
    /// </summary>
    public string GetNextLayerName()
    {
        int idx = 1;
        while (Tracks.Any(t => t.Name == $"{idx}L"))
        {
            idx++;
        }

        return $"{idx}L";
    }

    /// <summary>
    /// Moves loop In to the playhead. Example: with no region, the playhead at 10 s and the last
    /// clip ending at 30 s, the region becomes 10–30 s; if the last clip ended at 5 s, Out would
    /// become TimelineDuration.
    /// </summary>
    [RelayCommand]
    public void SetInPoint()
    {
        TimeSpan oldIn = LoopInPosition;
        TimeSpan oldOut = LoopOutPosition;
        bool oldHasLoop = HasLoopRegion;

        LoopInPosition = PlayheadPosition;
        // If there was no region or Out would not follow In, Out moves to the end of the last
        // clip, or to the timeline end when no clip ends after In.
        if (!HasLoopRegion || LoopOutPosition <= LoopInPosition)
            LoopOutPosition = MaxClipEndTime > LoopInPosition ? MaxClipEndTime : TimelineDuration;
        HasLoopRegion = true;

        // The old and new In, Out and flag values are captured around the change, so undo can
        // restore a region that did not exist before.
        UndoRedoService?.Record(new SetLoopRegionAction(
            this, oldIn, oldOut, oldHasLoop,
            LoopInPosition, LoopOutPosition, HasLoopRegion));

        AppLogger.LogInfo($"Loop In set at {LoopInPosition}", "Timeline");
    }

    /// <summary>
    /// Moves loop Out to the playhead. If no region existed, or In is not before the new Out, In
    /// resets to zero. Example: region 20–40 s with the playhead at 15 s gives 0–15 s.
    /// </summary>
    [RelayCommand]
    public void SetOutPoint()
    {
        TimeSpan oldIn = LoopInPosition;
        TimeSpan oldOut = LoopOutPosition;
        bool oldHasLoop = HasLoopRegion;

        LoopOutPosition = PlayheadPosition;
        if (!HasLoopRegion || LoopInPosition >= LoopOutPosition)
            LoopInPosition = TimeSpan.Zero;
        HasLoopRegion = true;

        UndoRedoService?.Record(new SetLoopRegionAction(
            this, oldIn, oldOut, oldHasLoop,
            LoopInPosition, LoopOutPosition, HasLoopRegion));

        AppLogger.LogInfo($"Loop Out set at {LoopOutPosition}", "Timeline");
    }

    /// <summary>
    /// Records an undo action even when no region existed, which lets the previous values be
    /// restored.
    /// </summary>
    [RelayCommand]
    public void ClearLoopRegion()
    {
        TimeSpan oldIn = LoopInPosition;
        TimeSpan oldOut = LoopOutPosition;
        bool oldHasLoop = HasLoopRegion;

        HasLoopRegion = false;
        LoopInPosition = TimeSpan.Zero;
        LoopOutPosition = TimeSpan.Zero;

        UndoRedoService?.Record(new SetLoopRegionAction(
            this, oldIn, oldOut, oldHasLoop,
            LoopInPosition, LoopOutPosition, HasLoopRegion));

        AppLogger.LogInfo("Loop region cleared", "Timeline");
    }

    /// <summary>
    /// A marker already at the exact playhead time blocks a second one. The default name comes from
    /// a fresh TimelineMarker.
    /// </summary>
    [RelayCommand]
    public void AddMarker()
    {
        if (Markers.Any(m => m.Time == PlayheadPosition)) return;
        // The action adds the marker itself, so it holds the instance that Undo removes.
        AddMarkerAction addAction = new(Markers, PlayheadPosition, new TimelineMarker().Name);
        addAction.Execute();
        UndoRedoService?.Record(addAction);
        AppLogger.LogInfo($"Marker added at {PlayheadPosition}", "Marker");
    }

    /// <summary>
    /// Removes the first marker whose time equals position exactly. The action keeps only its time
    /// and name, read before removal, and the marker is removed here rather than by the action.
    /// </summary>
    [RelayCommand]
    public void RemoveMarker(TimeSpan position)
    {
        TimelineMarker? marker = Markers.FirstOrDefault(m => m.Time == position);
        if (marker == null) return;
        RemoveMarkerAction removeAction = new(Markers, marker.Time, marker.Name);
        Markers.Remove(marker);
        UndoRedoService?.Record(removeAction);
        AppLogger.LogInfo($"Marker removed at {position}", "Marker");
    }
    /// <summary>
    /// Removes a given marker instance; null or an instance not in Markers does nothing.
    /// </summary>
    public void RemoveMarkerAt(TimelineMarker marker)
    {
        if (marker == null || !Markers.Contains(marker)) return;
        RemoveMarkerAction removeAction = new(Markers, marker.Time, marker.Name);
        Markers.Remove(marker);
        UndoRedoService?.Record(removeAction);
        AppLogger.LogInfo($"Marker removed at {marker.Time}", "Marker");
    }

    /// <summary>
    /// Records a move that has already happened and moves nothing itself; equal times record
    /// nothing.
    /// </summary>
    public void RecordMarkerMove(TimeSpan oldTime, TimeSpan newTime)
    {
        if (oldTime == newTime) return;
        UndoRedoService?.Record(new MoveMarkerAction(Markers, oldTime, newTime));
        AppLogger.LogInfo($"Marker moved from {oldTime} to {newTime}", "Marker");
    }

    /// <summary>
    /// Sets the playhead position, expanding the timeline when the position lies
    /// beyond its end. When <paramref name="notify"/> is false the value is written
    /// while playhead notification is suppressed.
    /// </summary>
    public void SetPlayhead(TimeSpan position, bool notify = true)
    {
        if (position < TimeSpan.Zero) position = TimeSpan.Zero;
        // The buffer equals 60 pixels at the current zoom. Example: at 50 px/s a request for 200 s
        // sets the duration to 201.2 s.
        if (position > TimelineDuration)
        {
            // If the requested position exceeds the timeline, expand the timeline
            // with a small buffer.
            double pps = PixelsPerSecond > 0 ? PixelsPerSecond : 50.0;
            TimelineDuration = position + TimeSpan.FromSeconds(60.0 / pps);
            OnPropertyChanged(nameof(TimelineWidth));
        }
        // Even when the position is unchanged, PlayheadMoved still fires when notify is true, so
        // listeners can resync.
        if (PlayheadPosition == position)
        {
            // Same value — still fire the action.
            if (notify) PlayheadMoved?.Invoke(position);
            return;
        }
        // After a real change with notify true, PlayheadMoved fires only during playback; the
        // property change itself still notifies listeners.
        if (notify)
        {
            PlayheadPosition = position;
            if (IsPlaying) PlayheadMoved?.Invoke(position);
        }
        else
        {
            // isSilentPlayheadWrite marks the write as silent; the finally resets it even if a property-change
            // handler throws.
            isSilentPlayheadWrite = true;
            try { PlayheadPosition = position; }
            finally { isSilentPlayheadWrite = false; }
        }
    }

    /// <summary>
    /// Moves the playhead to the middle of the spanning range of all timeline clips.
    /// </summary>
    public void MovePlayheadToClipsCenter()
    {
        var allClips = Tracks.SelectMany(t => t.Clips).ToList();
        if (allClips.Count == 0) return;

        TimeSpan minStart = allClips.Min(c => c.StartTime);
        TimeSpan maxEnd = allClips.Max(c => c.EndTime);

        TimeSpan mid = minStart + (maxEnd - minStart) / 2;
        SetPlayhead(mid);
        RequestCenterOnPlayhead?.Invoke();
    }

    [RelayCommand]
    public void GoToStart()
    {
        SetPlayhead(TimeSpan.Zero);
        ScrollPlayheadIntoView();
    }

    /// <summary>
    /// Goes to the end of the last clip, not to TimelineDuration, then asks the view to bring the
    /// playhead into view.
    /// </summary>
    [RelayCommand]
    public void GoToEnd()
    {
        SetPlayhead(MaxClipEndTime);
        ScrollPlayheadIntoView();
    }

    public void ScrollPlayheadIntoView()
    {
        RequestCenterOnPlayhead?.Invoke();
    }

    /// <summary>
    /// With no service assigned, the loop and marker commands still run but record nothing for
    /// undo.
    /// </summary>
    public IUndoRedoService? UndoRedoService { get => undoRedoService; set => undoRedoService = value!; }
}
