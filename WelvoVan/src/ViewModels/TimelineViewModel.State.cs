using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.ViewModels;

/// <summary>
/// State of the timeline that the other pieces use under these names: the short field names are
/// joined to the readable fields and events of the other pieces where those hold the same thing.
/// </summary>
public partial class TimelineViewModel
{
    // Joined to the fields and events of TimelineViewModel.cs / TimelineViewModel.EventsAndOverlaps.cs.
    private Comparison<TimelineClip> crossfadeWorkComparison => clipStartComparison;

    private Action<TimelineSequence>? sequenceCreated;
    private Action<TimelineSequence>? sequenceMetadataChanged;
    private readonly ObservableCollection<TimelineMarker> _markers = new();
    private readonly ObservableCollection<TimelineLayer> _tracks = new();
    private readonly ObservableCollection<TimelineSequence> _timelines = new();
    private TimelineClip? activeEditClip;
    private TimelineClip? anchorClip;
    private ClipSnapshot? copiedClipSnapshot;
    /// <summary>Span of the clip opened for graphic editing, taken when it was opened.</summary>
    private TimeSpan activeEditClipStart, activeEditClipEnd;
    /// <summary>Set while the playhead is written without notifying seek listeners.</summary>
    private bool isSilentPlayheadWrite;
    /// <summary>Set while Tracks is rebuilt by a timeline switch.</summary>
    private bool isSwitchingTimeline;
    /// <summary>Re-entrancy guard of the clip selection.</summary>
    private bool isUpdatingSelection;
    private bool isRestoringSelection;
    private bool suppressOverlapUpdate;
    private long lastDragPreviewRefreshMs;
    private readonly List<TimelineClip> activeCrossfadePins = new();
    private readonly Dictionary<TimelineClip, int> crossfadeWorkByClip = new();
    private readonly List<TimelineClip> crossfadeWorkList = new();
    private readonly Dictionary<TimelineLayer, string> _trackNameBeforeEdit = new();
    private TimeSpan? _snapAnchorTime, _snapClipAnchorTime, _snapTrimAnchorTime;

    private bool _isInitializing => isSilentPlayheadWrite;
    private TimeSpan MsaaPreviewStart => activeEditClipStart;
    private TimeSpan MsaaPreviewEnd => activeEditClipEnd;
    private const string LogCategory = "Timeline";

    private const string DefaultPlayheadPlacementMode = "Center";
    private const string DefaultMusicTransportInaudiblePassMode = "Skip";
    private const string DefaultSeTransportPlaceAlign = "Start";
    private const string DefaultVerticalZoomTimeLabelPlacement = "Top";
    private const string DefaultBgmTransportPlaceAlign = "Start";

    private Action<TimeSpan>? OnTimelineSeek => PlayheadMoved;
    // A rename is a metadata change: the tab strip and the nest items in the pool follow it.
    private Action<TimelineSequence>? TimelineRenamed => sequenceMetadataChanged;

    [ObservableProperty] private double projectFps = 25.0;
    public double TimelineDurationMs => TimelineDuration.TotalMilliseconds;
    public List<TimelineClip> SelectedClips => GetSelectedClips();

    // Preferences copied from AppSettings by ApplyPreferenceSettings; defaults as in AppSettings.
    [ObservableProperty] private bool snapToGrid = true;
    [ObservableProperty] private bool snapToClips = true;
    [ObservableProperty] private bool snapToPlayhead = true;
    [ObservableProperty] private bool snapToMarkers = true;
    [ObservableProperty] private double snapStrengthPercent = 50.0;
    [ObservableProperty] private bool snapHysteresis = true;
    [ObservableProperty] private bool rippleDelete;
    [ObservableProperty] private bool scrollWheelZooms = true;
    [ObservableProperty] private bool transformationSliderScrubsPlayhead = true;
    [ObservableProperty] private bool speedChangeRipplesDuration = true;
    [ObservableProperty] private bool snapSplitToFrames = true;
    [ObservableProperty] private bool refreshHeadFrameOnTrim = true;
    [ObservableProperty] private bool confirmBeforeDeletingClip;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowFileNameOnClip))] private bool showClipName = true;
    [ObservableProperty] private bool followPlayheadWhilePlaying = true;
    [ObservableProperty] private bool enableFilmstripGeneration = true;

    /// <summary>Hands out the adjustment group colours in turn.</summary>
    private static class AutoGroupColors
    {
        private static int next;
        public static string Next() => GroupColorPalette[next++ % GroupColorPalette.Length];
    }

    private struct RippleSnapCandidate
    {
        public TimeSpan CandidateClipStart, CandidateClipEnd, BestDelta, TargetTime;
    }

    private struct FallbackRippleSnapCandidate
    {
        public TimeSpan BestClipStart, BestDelta, TargetTime;
    }

    public partial class TrackSpaceEvent
    {
        private Guid? nextClipId;
        private bool hasCrossfade;
        private TimeSpan crossfadeDuration;
        private string? crossfadeTransition, crossfadeEasing;
    }
}

/// <summary>Timeline scale defaults: 1 is the unscaled size.</summary>
internal static class TimelineTimeUtility
{
    public const double DefaultPixelsPerSecond = 1.0;
}
