using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.ViewModels;

/// <summary>
/// View model for the multi-track timeline.
/// </summary>
public partial class TimelineViewModel : ObservableObject
{
    // Default speed indicator shader - geometric wave with drop shadow
    public static readonly string DefaultSpeedIndicatorShader = @"
sampler2D InputTexture : register(s0);
float Wavelength;    // Distance between wave peaks in pixels
float Velocity;      // Scroll speed
float Amplitude;     // Wave height in pixels
float TrackHeight;   // Height of the indicator track in pixels
float Time;          // Animation time in seconds
float4 Color;        // Indicator bar color (WPF: BGRA)
float ElementWidth;  // Width of the element in pixels

float4 main(float2 uv : TEXCOORD) : COLOR
{
    // Convert UV to pixel position
    float2 pos = uv * float2(ElementWidth, TrackHeight + Amplitude);
    
    // Scroll horizontally over time
    pos.x += Time * Velocity;
    
    // Calculate waveform (geometric square wave)
    float offset = Amplitude * sign(sin(pos.x * 6.283 / Wavelength));
    
    // Position of the bar, centered on the track
    float barY = TrackHeight * 0.5 + offset;
    float barHalf = max(TrackHeight * 0.5 - 1, 2); // Minimum 2px positive
    
    float dist = distance(pos.y, barY);
    
    // Anti-aliased edge
    float aa = 1.5;
    float alpha = saturate(1 - (dist - barHalf) / aa);
    
    // Drop shadow: offset 2-3px down, blurred, dark with lower alpha
    float shadowOffset = 2.5;
    float barYShadow = barY + shadowOffset;
    float distShadow = distance(pos.y, barYShadow);
    float shadowBlur = 3.0;
    float shadowAlpha = saturate(1 - (distShadow - barHalf) / shadowBlur);
    shadowAlpha *= 0.25; // Dark shadow, subtle transparency
    
    // Composite: shadow behind, main element on top
    // Shadow approach: Draw shadow first, then main element on top
    // For proper layering, we render shadow where main element is not, or blend

    // Main element over shadow: (Color.rgb * mainAlpha) + (Black * (1 - mainAlpha))
    // and alpha composite properly - fully opaque inside, shadow visible outside
    float3 finalRgb = (Color.rgb * alpha) + (float3(0.0, 0.0, 0.0) * (1.0 - alpha));
    float finalAlpha = alpha + shadowAlpha * (1.0 - alpha);
    return float4(finalRgb, finalAlpha);
}
";

    partial void OnPlayheadPositionChanged(TimeSpan value)
    {
        // Forward seeks to listeners, except while initializing or playing
        if (!_isInitializing && !IsPlaying)
        {
            // Skipped during playback so the playhead advancing on its own is not echoed back as a
            // user seek.
            OnTimelineSeek?.Invoke(value);
        }
    }

    private bool _isSyncingZoom; // Guard against circular sync

    partial void OnPixelsPerSecondChanged(double oldValue, double newValue)
    {
        // Zoom level, duration and width are updated on every change, including tiny ones; only
        // the costly filmstrip re-sampling is skipped below.
        SyncZoomLevelFromPps();
        UpdateTimelineDuration();
        // UpdateTimelineDuration may not raise this notification itself, so it is raised here to
        // resize the timeline width.
        OnPropertyChanged(nameof(TimelineDurationMs)); // Explicitly notify UI to update timeline width
        
        // Re-sample filmstrips after a short debounce delay
        if (Math.Abs(oldValue - newValue) < 1) return; // Ignore tiny floating point differences

        // The timer is created lazily on the first real zoom change and reused afterwards; the
        // Tick handler is attached only once, so refreshes do not multiply.
        if (_zoomDebounceTimer == null)
        {
            _zoomDebounceTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            _zoomDebounceTimer.Tick += (s, e) => 
            {
                // Stopped inside Tick so the timer fires once per debounce instead of repeating
                // every 100 ms.
                _zoomDebounceTimer.Stop();
                RefreshFilmstripsForZoom();
            };
        }
        
        // Stop then Start restarts the 100 ms interval, so a burst of zoom changes triggers a
        // single filmstrip refresh once zooming settles.
        _zoomDebounceTimer.Stop();
        _zoomDebounceTimer.Start();
    }

    /// <summary>
    /// Zoom level slider value (0.0..1.0 log mapping of PixelsPerSecond over UI range).
    /// Kept in sync with <see cref="PixelsPerSecond"/>. Drives x-axis zoom UX.
    /// </summary>
    [ObservableProperty]
    private double _zoomLevel;

    private bool _isSyncingZoomLevel;

    /// <summary>
    /// When set by the VM, invoked after <see cref="ZoomLevel"/> updates PixelsPerSecond so the view
    /// can keep horizontal scroll centered on the playhead (same behavior as Ctrl+wheel zoom).
    /// </summary>
    public Action? ZoomViewportAnchorAction { get; set; }

    partial void OnZoomLevelChanged(double value)
    {
        // Setting PixelsPerSecond below calls SyncZoomLevelFromPps, which writes ZoomLevel back;
        // this flag stops that write from recomputing PixelsPerSecond again.
        if (_isSyncingZoomLevel) return;
        _isSyncingZoomLevel = true;
        try
        {
            var min = MinPixelsPerSecond;
            var max = MaxPixelsPerSecond;
            // Maps the clamped slider value onto a geometric scale, so equal slider steps multiply
            // the zoom by the same factor. Example: min 10, max 1000, value 0.5 gives 10 * 100^0.5
            // = 100 px/s.
            var pps = min * Math.Pow(max / min, Math.Clamp(value, 0.0, 1.0));
            PixelsPerSecond = pps;
            OnPropertyChanged(nameof(TimelineDurationMs));
            // Runs after PixelsPerSecond has changed, so the view anchors the scroll on the
            // already-updated scale.
            ZoomViewportAnchorAction?.Invoke();
        }
        finally
        {
            // Cleared in finally so an exception from a handler or the anchor action cannot leave
            // the slider permanently ignored.
            _isSyncingZoomLevel = false;
        }
    }

    private System.Windows.Threading.DispatcherTimer? _zoomDebounceTimer;

    [ObservableProperty]
    private TimelineClip? _selectedClip;

    partial void OnSelectedClipChanged(TimelineClip? value)
    {
    }

    partial void OnTimelineThumbnailModeChanged(TimelineThumbnailMode value)
    {
        // Mapping flags to the requested UI thumbnail mode
        this.ShowTimelineThumbnails = (value != TimelineThumbnailMode.None);
        // The speed wave and the speed badge are mutually exclusive: the wave shows only in
        // Filmstrip mode, the badge only in MiddleFrame mode, and None hides both along with the
        // thumbnails.
        this.ShowSpeedIndicator = (value == TimelineThumbnailMode.Filmstrip);
        this.ShowSpeedBadge = (value == TimelineThumbnailMode.MiddleFrame);
        foreach (var layer in Tracks)
        {
            foreach (var clip in layer.Clips)
            {
                clip.NotifyThumbnailModeChanged(value);
            }
        }
    }

    [ObservableProperty]
    private bool _showTimelineThumbnails = true;

    partial void OnShowTimelineThumbnailsChanged(bool value)
    {
        RaiseTimelineVisualRefresh();
    }

    [ObservableProperty]
    private bool _showSpeedIndicator = false;

    partial void OnShowSpeedIndicatorChanged(bool value)
    {
        RaiseTimelineVisualRefresh();
    }

    [ObservableProperty]
    private bool _showSpeedBadge = false;

    partial void OnShowSpeedBadgeChanged(bool value)
    {
        RaiseTimelineVisualRefresh();
    }

    private void RaiseTimelineVisualRefresh()
    {
        // Walks AllTracks, which is the active timeline's layers; with no active timeline the loop
        // runs over an empty collection and nothing refreshes.
        foreach (var track in AllTracks)
        {
            foreach (var clip in track.Clips)
            {
                // A null property name tells WPF bindings that every property on the clip may have
                // changed, so all clip visuals re-read their values.
                clip.RaisePropertyChanged(null); // Refresh everything on the clip
                clip.RefreshWaveform(); // Force binding refresh on waveform list
            }
        }
        
        // Re-raised so the title bar dropdown stays in step after the individual flags are toggled
        // on their own.
        OnPropertyChanged(nameof(TimelineThumbnailMode));
        RequestTimelineVisualRefresh?.Invoke();
    }

    [ObservableProperty]
    private bool _showCrossfadeDurationBadge = false;

    [ObservableProperty]
    private bool _showTransitionNamePlate = false;

    [ObservableProperty]
    private bool _autoCrossfadeOnOverlap = true;

    [ObservableProperty]
    private bool _snapFadeHandlesToDefault = false;

    [ObservableProperty]
    private string _crossfadeBoxColor = TimelineClip.DefaultCrossfadeBoxColor; // ARGB or named color

    [ObservableProperty]
    private double _crossfadeBoxOpacity = TimelineClip.DefaultCrossfadeBoxOpacity;

    [ObservableProperty]
    private double _crossfadeBoxBorderThickness = TimelineClip.DefaultCrossfadeBoxBorderThickness;

    [ObservableProperty]
    private string _envelopeLineColor = TimelineClip.DefaultEnvelopeLineColor; // ARGB or named color

    [ObservableProperty]
    private string _speedIndicatorColor = TimelineClip.DefaultSpeedIndicatorColor; // ARGB or named color

    partial void OnSpeedIndicatorColorChanged(string value)
    {
        SpeedIndicatorShaderConstants.UpdateColorFromHex(value);
        RaiseTimelineVisualRefresh();
    }

    [ObservableProperty]
    private double _playbackSpeed = 1.0;

    partial void OnPlaybackSpeedChanged(double value)
    {
        // The shader only needs the magnitude, so reverse playback animates the wave at the same
        // speed as forward playback.
        SpeedIndicatorShaderConstants.UpdatePlaybackSpeed(Math.Abs(value));
        // The tolerance stops the two speed properties from echoing changes back and forth.
        if (MainViewModel != null && Math.Abs(MainViewModel.PlaybackSpeed - value) > 0.001)
        {
            MainViewModel.PlaybackSpeed = value;
        }
    }

    [ObservableProperty]
    private double _speedIndicatorThickness = TimelineClip.DefaultSpeedIndicatorThickness;

    partial void OnSpeedIndicatorThicknessChanged(double value)
    {
        SpeedIndicatorShaderConstants.UpdateTrackHeight(value);
        RaiseTimelineVisualRefresh();
    }

    [ObservableProperty]
    private double _speedIndicatorWavelength = TimelineClip.DefaultSpeedIndicatorWavelength;

    partial void OnSpeedIndicatorWavelengthChanged(double value)
    {
        SpeedIndicatorShaderConstants.UpdateWavelength(value);
        RaiseTimelineVisualRefresh();
    }

    [ObservableProperty]
    private double _thumbnailHeightRatio = TimelineClip.DefaultThumbnailHeightRatio;

    partial void OnThumbnailHeightRatioChanged(double value)
    {
        // Rescales the clips against the 0.7 baseline ratio, as applying the settings does.
        foreach (var c in Tracks.SelectMany(t => t.Clips)) c.ThumbnailHeightScale = value / 0.7;
        RaiseTimelineVisualRefresh();
    }

    private static string NormalizeHexColorForCompute(string colorValue)
    {
        if (string.IsNullOrWhiteSpace(colorValue))
        {
            // Blank input falls back to opaque black.
            return "FF000000";
        }

        var trimmed = colorValue.TrimStart('#');
        // Six-digit RGB gets an opaque FF alpha prefix; any length other than 8 is treated as
        // missing alpha. Example: "#336699" becomes "FF336699".
        return trimmed.Length == 8 ? trimmed : "FF" + trimmed;
    }

    private static float Clamp01(float value)
    {
        // Keeps shader color channels inside 0..1; values outside are pinned to the nearest bound.
        return value < 0.0f ? 0.0f : (value > 1.0f ? 1.0f : value);
    }

    [ObservableProperty]
    private double _pixelsPerBeat;

    [ObservableProperty]
    private double _overlayBarHeight = 56.0;

    [ObservableProperty]
    private ThumbnailFillMode _thumbnailFillMode;
    partial void OnThumbnailFillModeChanged(ThumbnailFillMode value) => RaiseTimelineVisualRefresh();

    [ObservableProperty]
    private TimelineRulerUnit _timelineRulerUnit;
    partial void OnTimelineRulerUnitChanged(TimelineRulerUnit value) => RaiseTimelineVisualRefresh();

    [ObservableProperty]
    private double _defaultCrossfadeDuration;

    [ObservableProperty]
    private double _defaultFadeInDuration;

    [ObservableProperty]
    private double _defaultFadeOutDuration;

    [ObservableProperty]
    private string _defaultCrossfadeTransition;

    [ObservableProperty]
    private string _defaultFadeInTransition;

    [ObservableProperty]
    private string _defaultFadeOutTransition;

    [ObservableProperty]
    private string _defaultTransitionEasing;

    [ObservableProperty]
    private double _defaultClipVolume;

    [ObservableProperty]
    private int _maxConcurrentBackgroundJobs;

    [ObservableProperty]
    private bool _autoGenerateProxies;

    [ObservableProperty]
    private bool _preloadNextClip;

    [ObservableProperty]
    private bool _autoBuildWaveforms;

    [ObservableProperty]
    private bool _promptToMatchProjectSettingsOnFirstClip;

    [ObservableProperty]
    private bool _isRippleDeleteEnabled;

    public bool ShowFileNameOnClip { get => ShowClipName; set => ShowClipName = value; }

    [ObservableProperty]
    private bool _isPlaying;

    // Feature 2: Loop region properties
    [ObservableProperty]
    private bool _hasLoopRegion = false;

    // Viewport width of the timeline area
    [ObservableProperty]
    private double _viewportWidth = 1200.0;

    partial void OnViewportWidthChanged(double value)
    {
        // A wider viewport can change the computed duration, which is why the duration is
        // recalculated here.
        UpdateTimelineDuration();
    }

    // Layer pre-roll padding area between track header and filmstrip
    [ObservableProperty]
    private double _laneHeaderPadding = 8.0;


    // Feature - Scrollbar position sync: tracks the current horizontal scroll offset
    [ObservableProperty]
    private double _horizontalScrollOffset = 0;

    // Timeline currently bound to the editor UI (single source of truth)
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AllTracks))]
    private TimelineSequence? _activeTimeline;

    // Set by TimelineEditor.AppendSequenceToBackend() after it appends a DTO and wires the shared
    // background PropertyChanged handler. Null in designer/headless contexts (SyncBindings creates
    // its own VM, but the wiring also runs there — this is a belt-and-braces guard).
    // This breaks the circular by-design deadlock that arises from relying on the VM property for wiring.
    public TimelineSequence? BoundSequence { get; set; }

    // Delegate to ActiveTimeline only
    public ObservableCollection<Models.TimelineLayer> AllTracks => ActiveTimeline?.Tracks ?? new ObservableCollection<Models.TimelineLayer>();

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private double _busyProgress;

    // Copy/paste clipboard for timeline clips
    [ObservableProperty]
    [field: AllowNull, MaybeNull]
    private List<TimelineClip> _clipboard = new();

    [ObservableProperty]
    private bool _hasClipboardContent;

    [ObservableProperty]
    private double _viewportHeight = 800.0;

    /// <summary>
    /// Vertical zoom on track lanes (same guide rules as <see cref="PixelsPerSecond"/> horizontally).
    /// Used to size each lane's clip height in the track list (<see cref="TimelineView"/>), not the playhead/ruler.
    /// </summary>
    [ObservableProperty]
    private double _layerHeightScale = TimelineTimeUtility.DefaultPixelsPerSecond;

    /// <summary>
    /// Baseline lane clip height (logical px) before <see cref="LayerHeightScale"/> is applied.
    /// Default preserves prior 45px clip band; adjust in settings if guides need a different default.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TimelineWidth))]
    private double _defaultLayerHeight = 45.0;

    partial void OnLayerHeightScaleChanged(double value)
    {
        // Notifies TimelineDurationMs so bindings that depend on it are re-evaluated after a
        // vertical zoom.
        OnPropertyChanged(nameof(TimelineDurationMs));
    }

}
