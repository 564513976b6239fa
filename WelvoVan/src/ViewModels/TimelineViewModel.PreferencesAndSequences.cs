using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using WelvoVan.Models;
using WelvoVan.Services;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace WelvoVan.ViewModels;

/// <summary>
/// ViewModel for the timeline component.
/// Delegates properties dynamically to the active sequence, isolating singleton state.
/// </summary>
public partial class TimelineViewModel : ObservableObject
{
    /// <summary>
    /// Applies the user's persisted preference state to the timeline VM
    /// so the running timeline picks up per-control toggles immediately.
    /// Must run on the UI thread (raises PropertyChanged via the
    /// ObservableObject base).
    /// </summary>
    public void ApplyPreferenceSettings(AppSettings s)
    {
        if (s == null) return;

        SnapToGrid = s.SnapToGrid;
        SnapToClips = s.SnapToClips;
        SnapToPlayhead = s.SnapToPlayhead;
        SnapToMarkers = s.SnapToMarkers;
        // Out-of-range stored values are pinned to 0–100 rather than rejected, so a corrupt
        // settings file still yields a usable snap strength.
        SnapStrengthPercent = Math.Clamp(s.SnapStrengthPercent, 0.0, 100.0);
        SnapHysteresis = s.SnapHysteresis;
        RippleDelete = s.RippleDelete;
        ScrollWheelZooms = s.ScrollWheelZooms;

        TransformationSliderScrubsPlayhead = s.TransformationSliderScrubsPlayhead;
        SpeedChangeRipplesDuration = s.SpeedChangeRipplesDuration;
        SnapSplitToFrames = s.SnapSplitToFrames;
        RefreshHeadFrameOnTrim = s.RefreshHeadFrameOnTrim;
        ConfirmBeforeDeletingClip = s.ConfirmBeforeDeletingClip;
        PromptToMatchProjectSettingsOnFirstClip = s.PromptToMatchProjectSettingsOnFirstClip;

        ShowTimelineThumbnails = s.ShowTimelineThumbnails;
        ShowSpeedIndicator = s.ShowSpeedIndicator;
        ShowSpeedBadge = s.ShowSpeedBadge;
        ShowClipName = s.ShowClipName;
        FollowPlayheadWhilePlaying = s.FollowPlayheadWhilePlaying;
        EnableFilmstripGeneration = s.EnableFilmstripGeneration;

        ShowCrossfadeDurationBadge = s.ShowCrossfadeDurationBadge;
        ShowTransitionNamePlate = s.ShowTransitionNamePlate;
        AutoCrossfadeOnOverlap = s.AutoCrossfadeOnOverlap;
        SnapFadeHandlesToDefault = s.SnapFadeHandlesToDefault;
        CrossfadeBoxColor = s.CrossfadeBoxColor;
        CrossfadeBoxOpacity = s.CrossfadeBoxOpacity;
        CrossfadeBoxBorderThickness = s.CrossfadeBoxBorderThickness;
        EnvelopeLineColor = s.EnvelopeLineColor;
        SpeedIndicatorColor = s.SpeedIndicatorColor;
        SpeedIndicatorThickness = s.SpeedIndicatorThickness;
        SpeedIndicatorWavelength = s.SpeedIndicatorWavelength;
        ThumbnailHeightRatio = s.ThumbnailHeightRatio;
        ThumbnailFillMode = s.ThumbnailFillMode;
        TimelineRulerUnit = s.TimelineRulerUnit;
        // Any scale at or below MinPixelsPerSecond falls back to 1.0, so a zero or negative
        // preference never collapses the layer rows.
        LayerHeightScale = s.LayerHeightScale > MinPixelsPerSecond ? s.LayerHeightScale : 1.0;

        DefaultCrossfadeDuration = s.DefaultCrossfadeDuration;
        DefaultFadeInDuration = s.DefaultFadeInDuration;
        DefaultFadeOutDuration = s.DefaultFadeOutDuration;
        DefaultCrossfadeTransition = s.DefaultCrossfadeTransition;
        DefaultFadeInTransition = s.DefaultFadeInTransition;
        DefaultFadeOutTransition = s.DefaultFadeOutTransition;
        DefaultTransitionEasing = s.DefaultTransitionEasing;
        DefaultClipVolume = s.DefaultClipVolume;

        // A persisted value of 0 would start no background jobs at all, so it becomes 1; anything
        // above 16 is capped at 16.
        MaxConcurrentBackgroundJobs = Math.Clamp(s.MaxConcurrentBackgroundJobs, 1, 16);
        AutoGenerateProxies = s.AutoGenerateProxies;
        ProxyService.ResolutionThreshold = s.ProxyResolutionThreshold;
        PreloadNextClip = s.PreloadNextClip;
        AutoBuildWaveforms = s.AutoBuildWaveforms;

        // The static flag is set before the brush notifications so that clips created in response
        // to the refresh already see the new value.
        TimelineClip.EnableFilmstripGeneration = s.EnableFilmstripGeneration; // Update static flag so newly created clips inherit
        foreach (var track in Tracks)
        {
            // Heights are scaled against a 0.7 baseline ratio, so a ThumbnailHeightRatio of 0.7
            // gives a scale of 1.0 and 0.35 gives 0.5. Only clips already on the tracks are
            // rescaled here; new clips take their scale elsewhere.
            foreach (var c in track.Clips) c.ThumbnailHeightScale = s.ThumbnailHeightRatio / 0.7;
        }

        // The derived brushes are computed on every read and have no backing field, so bindings
        // only re-read them when these notifications are raised.
        OnPropertyChanged(nameof(CrossfadeBoxBrush));
        OnPropertyChanged(nameof(CrossfadeBoxEdgeBrush));
        OnPropertyChanged(nameof(EnvelopeLineBrush));
        OnPropertyChanged(nameof(SpeedIndicatorBrush));

        RaiseTimelineVisualRefresh();
    }

    /// <summary>
    /// Rebuilds thumbnail filmstrips for any clip whose interval now intersects the
    /// playhead's viewport window. Triggered after a zoom change so the filmstrip
    /// resolution matches the new pixels-per-second; without this rebuild the strip
    /// would stay pixelated even after the user zoomed in. A lane height change calls it too.
    /// </summary>
    internal void RefreshFilmstripsForZoom()
    {
        double pps = PixelsPerSecond;
        // A zero or negative zoom would give a meaningless filmstrip resolution, so nothing is
        // rebuilt.
        if (pps <= 0) return;
        // The window runs from 15 s before the playhead to 45 s after it and is clamped at zero.
        // With the playhead at 10 s, clips that touch 0–55 s are rebuilt.
        double preSeconds = Math.Max(0, PlayheadPosition.TotalSeconds - 15);
        double postSeconds = PlayheadPosition.TotalSeconds + 45;

        foreach (var (layer, clip) in Tracks
                     .SelectMany(t => t.Clips.Select(c => (t, c)))
                     .Where(x => x.c.EndTime.TotalSeconds >= preSeconds && x.c.StartTime.TotalSeconds <= postSeconds)
                     .OrderBy(x => x.c.IsSelected ? 0 : 1)
                     .ThenBy(x => x.c.StartTime.TotalSeconds)
                     .ToList())
        {
            // The returned task is not awaited, so this loop only starts the rebuilds and returns
            // before any of them finish.
            clip.UpdateFilmstripAsync(pps, layer.Height * clip.ThumbnailHeightRatio);
        }
    }

    /// <summary>Rebuilds one clip's filmstrip at the current zoom and its lane's height, as a zoom
    /// change does, after an edit changed the span or speed it draws.</summary>
    public void RefreshFilmstrip(TimelineClip clip)
    {
        if (Tracks.FirstOrDefault(t => t.Clips.Contains(clip)) is { } layer)
            _ = clip.UpdateFilmstripAsync(PixelsPerSecond, layer.Height * clip.ThumbnailHeightRatio);
    }

    public ObservableCollection<TimelineMarker> Markers => _markers;

    /// <summary>
    /// The currently open clip for graphic editing (e.g. lower-third), if any.
    /// </summary>
    public TimelineClip? ActiveEditClip
    {
        get => activeEditClip;
        private set => activeEditClip = value;
    }

    public void SetActiveEditClip(TimelineClip? clip)
    {
        ActiveEditClip = clip;
        if (clip != null)
        {
            // The clip's start and end are copied when the clip is opened; later moves of the clip
            // do not update these stored bounds.
            activeEditClipStart = clip.StartTime;
            activeEditClipEnd = clip.EndTime;
        }
        else
        {
            activeEditClipStart = TimeSpan.Zero;
            activeEditClipEnd = TimeSpan.Zero;
        }
    }

    public event Action<TimelineClip>? RequestOpenGraphicProperties
    {
        add => clipEditRequested += value;
        remove => clipEditRequested -= value;
    }

    public void RequestGraphicPropertiesDialog(TimelineClip clip)
    {
        // A null clip is dropped here, so subscribers never receive one.
        if (clip is null) return;
        clipEditRequested?.Invoke(clip);
    }

    // Core dependencies
    public MainViewModel? MainViewModel
    {
        get => mainViewModel;
        set => mainViewModel = value;
    }

    // --------------------------------------------------------------------
    // Repaint hooks — the WPF Timeline control subscribes to
    // RequestTimelineVisualRefresh and forces its draw-canvas to re-stamp
    // every visual element from the current VM state. Updates that 3rd
    // parties deliver mid-render (transition changes from the Transitions
    // panel, custom graphics from the Graphics panel, theme switches,
    // metadata reloads) call this so the timeline reflects changes
    // without the user having to scrub the playhead or click on a clip.
    // --------------------------------------------------------------------
    public Action? RequestTimelineVisualRefresh
    {
        get => refreshRequested;
        set => refreshRequested = value;
    }

    // --------------------------------------------------------------------
    // Premiere-style render data — derived brushes the WPF Timeline
    // control binds to. Each property resolves the hex on access so a
    // "Restore Defaults" in Preferences propagates without a manual
    // refresh.
    // --------------------------------------------------------------------
    public Brush CrossfadeBoxBrush => ColorBrushCache.FromHex(CrossfadeBoxColor, (byte)Math.Clamp(Math.Round(CrossfadeBoxOpacity * 255.0), 0, 255));
    public Brush CrossfadeBoxEdgeBrush => ColorBrushCache.FromHex(CrossfadeBoxColor, 0xFF);
    public Brush EnvelopeLineBrush => ColorBrushCache.FromHex(EnvelopeLineColor, 0xFF);
    // Audio-visual cues (volume envelope line + CapCut-style speed hatch in
    // the clip body) split by theme, resolved off the active theme on
    // every read.
    public Brush AudioVolumeLineBrush => ColorBrushCache.FromHex(
        ThemeManager.CurrentTheme == WelvoVan.Services.AppTheme.Blue
            ? WelvoVan.Models.AppSettings.DefaultAudioVolumeLineColorBlue
            : WelvoVan.Models.AppSettings.DefaultAudioVolumeLineColorBlack, 0xFF);
    public Brush SpeedIndicatorBrush => ColorBrushCache.FromHex(
        ThemeManager.CurrentTheme == WelvoVan.Services.AppTheme.Blue
            ? WelvoVan.Models.AppSettings.DefaultSpeedIndicatorColorBlue
            : WelvoVan.Models.AppSettings.DefaultSpeedIndicatorColorBlack, 0xFF);

    // --------------------------------------------------------------------
    // Theme-aware colour swap. Switching the theme resets the crossfade
    // box, envelope line and speed indicator colours to the new theme's
    // defaults; we then fire PropertyChanged on the derived brushes so the
    // timeline re-renders with the new values.
    // --------------------------------------------------------------------
    private void OnThemeChanged(AppTheme theme)
    {
        // A theme switch overwrites the user's custom crossfade, envelope and speed colours with
        // the new theme's defaults.
        var isBlue = theme == AppTheme.Blue;
        CrossfadeBoxColor = isBlue
            ? AppSettings.DefaultCrossfadeBoxColorBlue
            : AppSettings.DefaultCrossfadeBoxColorBlack;
        EnvelopeLineColor = isBlue
            ? AppSettings.DefaultEnvelopeLineColorBlue
            : AppSettings.DefaultEnvelopeLineColorBlack;
        SpeedIndicatorColor = isBlue
            ? AppSettings.DefaultSpeedIndicatorColorBlue
            : AppSettings.DefaultSpeedIndicatorColorBlack;

        OnPropertyChanged(nameof(CrossfadeBoxBrush));
        OnPropertyChanged(nameof(CrossfadeBoxEdgeBrush));
        OnPropertyChanged(nameof(EnvelopeLineBrush));
        // AudioVolumeLineBrush depends only on the theme, so it is notified here but not in
        // ApplyPreferenceSettings.
        OnPropertyChanged(nameof(AudioVolumeLineBrush));
        OnPropertyChanged(nameof(SpeedIndicatorBrush));

        RaiseTimelineVisualRefresh();
    }

    // --------------------------------------------------------------------
    // Premiere footer + view-state helpers. The footer row at the bottom
    // of TimelinePanel binds straight to these so the indicator text and
    // the ripple-delete dot stay in sync with VM state without a code-
    // behind dance.
    // --------------------------------------------------------------------

    /// <summary>
    /// True when ripple editing is active either via the preference
    /// or via the per-session UI toggle. Drives the footer's
    /// ripple-dot indicator.
    /// </summary>
    public bool RippleDeleteActive => IsRippleDeleteEnabled || RippleDelete;

    [RelayCommand]
    public void ToggleShowFileNameOnClip()
    {
        ShowFileNameOnClip = !ShowFileNameOnClip;
    }

    /// <summary>
    /// Length of the active in/out loop pair in wall-clock time, or
    /// TimeSpan.Zero if the loop is inactive or invalid. Used by the
    /// footer caption.
    /// </summary>
    public TimeSpan LoopDuration =>
        HasLoopRegion && LoopOutPosition > LoopInPosition
            ? LoopOutPosition - LoopInPosition
            : TimeSpan.Zero;

    /// <summary>
    /// Timecode string for the loop caption — a thin alias for the
    /// loop-duration string the footer needs.
    /// </summary>
    public string FormattedLoopDuration =>
        Timecode.FromTimeSpan(LoopDuration, -1.0);

    /// <summary>
    /// Rightmost clip end across every layer in the currently active sequence.
    /// Used by <see cref="TimelineWidth"/> so the canvas auto-expands as clips
    /// are appended past the current duration.
    /// </summary>
    public TimeSpan MaxClipEndTime
    {
        get
        {
            // Starts at zero, so an empty timeline, or one whose clips all end before zero,
            // reports zero.
            var max = TimeSpan.Zero;
            foreach (var track in Tracks)
            {
                foreach (var clip in track.Clips)
                {
                    if (clip.EndTime > max) max = clip.EndTime;
                }
            }
            return max;
        }
    }

    /// <summary>
    /// Total width of the timeline canvas in pixels, sized to the longest of the
    /// rightmost clip end, the configured timeline duration and the current
    /// playhead position, plus padding. Expanding to follow the playhead lets the
    /// user keep moving right even on a fresh timeline.
    /// </summary>
    public double TimelineWidth
    {
        get
        {
            // 50 px/s and an 800 px viewport are the fallbacks when the zoom or layout has not
            // been set yet; viewports of 50 px or less count as not yet measured.
            var pixelsPerSecond = PixelsPerSecond > 0 ? PixelsPerSecond : 50.0;
            var viewport = ViewportWidth > 50.0 ? ViewportWidth : 800.0;
            var maxClipEnd = MaxClipEndTime;
            // The content end is the furthest of the last clip end, the configured duration and
            // the playhead.
            var contentEnd = Math.Max(maxClipEnd.TotalSeconds,
                Math.Max(TimelineDuration.TotalSeconds, PlayheadPosition.TotalSeconds));
            // Three viewports plus MaxPixelsPerSecond are added as padding beyond the content.
            // With 60 s at 50 px/s and an 800 px viewport, the width is 3000 + 2400 +
            // MaxPixelsPerSecond.
            var dynamicMinWidth = Math.Max(
                contentEnd * pixelsPerSecond + viewport * 3.0 + MaxPixelsPerSecond,
                viewport * 3.0);
            // The width is capped at 100,000,000 px, so very long timelines at deep zoom stop
            // growing the canvas.
            return Math.Min(100_000_000.0, dynamicMinWidth);
        }
    }

    /// <summary>
    /// Total frame count at the playhead, using the project's FPS (defaults to
    /// 25 when not yet configured).
    /// </summary>
    public long CurrentFrameCount
    {
        get
        {
            // Falls back to 25 fps until a project rate is set. With the playhead at 2 s and 29.97
            // fps, the count rounds to 60 frames.
            var fps = ProjectFps > 0 ? ProjectFps : 25.0;
            return (long)Math.Round(PlayheadPosition.TotalSeconds * fps);
        }
    }

    // --------------------------------------------------------------------
    // Formatting properties for footer display
    // --------------------------------------------------------------------
    public string FormattedFrameCount => $"{CurrentFrameCount}{q.ahb.xhc()}";

    public string FormattedPlayheadPosition => Timecode.FromTimeSpan(PlayheadPosition, ProjectFps);

    public string FormattedTimelineDuration => Timecode.FromTimeSpan(TimelineDuration, ProjectFps);

    // 1. Tracks/Layers are now delegated to the active sequence
    public ObservableCollection<TimelineLayer> Tracks => _tracks;

    public ObservableCollection<TimelineLayer> Layers => Tracks;

    public ObservableCollection<TimelineSequence> Timelines => _timelines;

    /// <summary>
    /// True when there's at least two sequences open — i.e. closing the
    /// active one doesn't strand the editor with no timeline. The tab
    /// strip's × button binds to this so the close affordance disappears
    /// when the user has only one tab.
    /// </summary>
    public bool CanCloseTimeline => Timelines.Count > 1;

    // --------------------------------------------------------------------
    // Sequence lifecycle notifications. The view (which owns the visual
    // surface that draws clips) subscribes to these and reacts by stamping
    // or tearing down per-sequence canvases — keeping the VM free of any
    // reference to the WPF Timeline / MainWindow types.
    // --------------------------------------------------------------------
    public event Action<TimelineSequence>? ActiveTimelineChanged
    {
        add => sequenceOpened += value;
        remove => sequenceOpened -= value;
    }

    public event Action<TimelineSequence>? TimelineCreated
    {
        add => sequenceCreated += value;
        remove => sequenceCreated -= value;
    }

    public event Action<TimelineSequence>? TimelineClosed
    {
        add => sequenceClosed += value;
        remove => sequenceClosed -= value;
    }

    public event Action<TimelineSequence>? TimelineMetadataChanged
    {
        add => sequenceMetadataChanged += value;
        remove => sequenceMetadataChanged -= value;
    }

    /// <summary>
    /// Creates the default Sequence 1 timeline grouping the default layers.
    /// </summary>
    public void InitializeDefaultTimeline()
    {
        // Runs only once; if any sequence already exists, the call does nothing.
        if (Timelines.Count > 0) return;

        var seq = new TimelineSequence
        {
            Name = q.ahb.xkg(),
            IsActive = true,
            TimelineDuration = TimelineDuration,
            PlayheadPosition = PlayheadPosition,
            HasLoopRegion = HasLoopRegion,
            LoopInPosition = LoopInPosition,
            LoopOutPosition = LoopOutPosition,
            PixelsPerSecond = PixelsPerSecond,
            ZoomLevel = ZoomLevel
        };

        foreach (var track in Tracks)
        {
            // The new sequence shares the same layer instances, not copies, so edits to Tracks
            // show up in it directly.
            seq.Tracks.Add(track);
        }

        Timelines.Add(seq);
        ActiveTimeline = seq;
        
        OnPropertyChanged(nameof(CanCloseTimeline));
    }

    /// <summary>
    /// Re-evaluates every sequence-list-derived property after a bulk
    /// change the VM hasn't observed directly. Without this, the close
    /// button can stay hidden because `CanCloseTimeline` still reports
    /// the stale value.
    /// </summary>
    public void NotifySequenceListChanged()
    {
        OnPropertyChanged(nameof(CanCloseTimeline));
    }

    /// <summary>
    /// Forwards a <paramref name="sequence"/>'s open-time event onto the
    /// view, for callers that manipulate `Timelines` directly without
    /// going through `AddNewTimeline` — and therefore wouldn't otherwise
    /// fire <see cref="TimelineCreated"/> for the sequence. The view
    /// listens to that event to stamp per-sequence canvases.
    /// </summary>
    public void NotifyTimelineCreated(TimelineSequence? sequence)
    {
        sequenceCreated?.Invoke(sequence);
    }

    /// <summary>
    /// Forwards a <paramref name="sequence"/> close event onto the
    /// view once the model has been mutated to its post-close state.
    /// </summary>
    public void NotifyTimelineClosed(TimelineSequence? sequence)
    {
        sequenceClosed?.Invoke(sequence);
    }

    /// <summary>
    /// Forwards a <paramref name="sequence"/> metadata-mutation event
    /// onto the view once the model's per-sequence properties have been
    /// updated.
    /// </summary>
    public void NotifyTimelineMetadataChanged(TimelineSequence? sequence)
    {
        sequenceMetadataChanged?.Invoke(sequence);
    }

    /// <summary>
    /// Snapshots the active tracks and properties back into the active sequence.
    /// </summary>
    public void SaveActiveTimelineState()
    {
        if (ActiveTimeline is null) return;
        // While a switch is repopulating Tracks, saving would write the half-cleared collection
        // back into the outgoing sequence.
        if (isSwitchingTimeline) return; // Bypassed when actively switching to prevent modification loop corruption
        
        // The sequence's lists are replaced in full, so anything added straight to the sequence
        // model since the last save is lost.
        ActiveTimeline.Tracks.Clear();
        foreach (var track in Tracks)
        {
            ActiveTimeline.Tracks.Add(track);
        }

        ActiveTimeline.Markers.Clear();
        foreach (var marker in Markers)
        {
            ActiveTimeline.Markers.Add(marker);
        }

        ActiveTimeline.TimelineDuration = TimelineDuration;
        ActiveTimeline.PlayheadPosition = PlayheadPosition;
        ActiveTimeline.HasLoopRegion = HasLoopRegion;
        ActiveTimeline.LoopInPosition = LoopInPosition;
        ActiveTimeline.LoopOutPosition = LoopOutPosition;
        ActiveTimeline.PixelsPerSecond = PixelsPerSecond;
        ActiveTimeline.ZoomLevel = ZoomLevel;
    }

    /// <summary>
    /// Adds a new independent timeline sequence with default tracks.
    /// </summary>
    [RelayCommand]
    public void AddNewTimeline()
    {
        // The outgoing sequence is saved before any new sequence state exists, so its edits
        // survive the switch.
        SaveActiveTimelineState();
        
        int count = 1;
        while (Timelines.Any(t => t.Name == $"Sequence {count}")) count++;
        
        var newSeq = new TimelineSequence
        {
            Name = q.ahb.xkh() + count,
            TimelineDuration = TimeSpan.FromMinutes(3.0),
            PlayheadPosition = TimeSpan.Zero,
            PixelsPerSecond = 50.0,
            ZoomLevel = 0.5
        };

        // Add starter tracks
        for (int i = 0; i < 1; i++)
        {
            newSeq.Tracks.Add(new TimelineLayer()
            {
                Name = $"Video {i + 1}",
                TrackIndex = i,
                Height = DefaultLayerHeight
            });
        }

        // The outgoing sequence is captured before the switch so the undo step can switch back to
        // it.
        var oldSeq = ActiveTimeline;
        
        Timelines.Add(newSeq);
        OnPropertyChanged(nameof(CanCloseTimeline));

        // Notify the view to spin up a canvas for the new sequence
        // BEFORE we switch — otherwise SwitchToTimeline's
        // SwitchTimelineSurface call has no canvas to swap to and the
        // new sequence ends up drawing into a stub.
        sequenceCreated?.Invoke(newSeq);

        SwitchToTimeline(newSeq);

        // The index is read after the Add and the switch, so it is the position of the new
        // sequence in Timelines.
        var action = new WelvoVan.Services.AddSequenceAction(this, newSeq, Timelines.Count - 1);
        var switchAction = new WelvoVan.Services.SwitchSequenceAction(this, newSeq, oldSeq);
        // Both steps are recorded as one compound action, so a single undo removes the sequence
        // and restores the previous one.
        RecordCompound(new List<WelvoVan.Services.IUndoableAction> { action, switchAction }, q.ahb.xki() + newSeq.Name + q.ahb.vwo());
    }

    /// <summary>
    /// Performs atomic switch operations to cleanly change the active sequence.
    /// </summary>
    [RelayCommand]
    public void SwitchToTimeline(TimelineSequence target)
    {
        // Re-entrant calls are ignored while a switch is in progress, because the handlers raised
        // during the switch could otherwise start another one.
        if (target is null || isSwitchingSequence) return;
        // A switch to the already active sequence still goes ahead when Tracks is empty, so an
        // unpopulated view can be reloaded.
        if (ActiveTimeline == target && Tracks.Count > 0) return;
        
        isSwitchingSequence = true;
        try
        {
            // 1. Save current state changes to the active sequence model
            SaveActiveTimelineState();

            // 2. Activate target model flags & VM selection states
            foreach (var seq in Timelines)
            {
                seq.IsActive = (seq == target);
            }
            ActiveTimeline = target;

            // 3. Clone list data into a buffer BEFORE clearing singleton collections to prevent data loss
            var trackClones = target.Tracks.ToList();
            
            // Guarding the Clear and Add calls stops the collection-change handlers from saving
            // into the sequence while the collection is half built.
            isSwitchingTimeline = true; // Breaks the cascade loop
            try
            {
                Tracks.Clear();
                foreach (var track in trackClones)
                {
                    // Each track is hooked before it is added, so its change handlers are wired by
                    // the time the collection raises Add.
                    HookTrack(track);
                    Tracks.Add(track);
                }
            }
            finally
            {
                // The guard is cleared in a finally block, so a failure part-way through the
                // rebuild cannot leave later saves disabled.
                isSwitchingTimeline = false;
            }

            Markers.Clear();
            foreach (var marker in target.Markers)
            {
                Markers.Add(marker);
            }

            // 4. Restore flat display sync variables
            TimelineDuration = target.TimelineDuration;
            HasLoopRegion = target.HasLoopRegion;
            LoopInPosition = target.LoopInPosition;
            LoopOutPosition = target.LoopOutPosition;
            PixelsPerSecond = target.PixelsPerSecond;
            ZoomLevel = target.ZoomLevel;

            // Push playhead silently (notify: false) so the setter
            // doesn't cost a canvas sync on a surface that is about
            // to be swapped out.
            SetPlayhead(target.PlayheadPosition, notify: false);

            UpdateTimelineDuration();

            // 5. Refresh render & stats
            // 6. Populate new canvas BEFORE firing ActiveTimelineChanged
            // so the view's SwitchTimelineSurface call captures the
            // fully-stamped target canvas.
            NotifyClipModified();

            sequenceOpened?.Invoke(target);
        }
        finally
        {
            // The guard is cleared in a finally block, so an exception during a switch does not
            // block every later switch.
            isSwitchingSequence = false;
        }
    }

    /// <summary>
    /// Descends into a nested composition.
    /// </summary>
    public bool OpenNest(TimelineClip? clip)
    {
        var nestedId = clip?.MediaItem?.NestedTimelineId;
        // Only clips whose media is marked as a nest and carries a nested timeline id can be
        // opened.
        if (clip?.MediaItem?.IsNest != true || !nestedId.HasValue)
            return false;

        var target = Timelines.FirstOrDefault(t => t.Id == nestedId.Value);
        // Returns false when the nested sequence is not open or is already the active one, so
        // callers can tell that no switch happened.
        if (target is null || target == ActiveTimeline)
            return false;

        SwitchToTimeline(target);
        return true;
    }

}
