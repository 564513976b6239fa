/*
 * Holds the live preview's playback, canvas, zoom, quality, mask and viewport state as observable
 * properties, and hands transport actions to the view through events such as PlayRequested,
 * PauseRequested and SeekRequested. Visual layers sit in an indexed list that grows on demand, and
 * layer 0 is also exposed through flat Video* and graphic properties for older bindings. Handlers
 * on the Inspector, the Timeline, the MainViewModel, the inspector's target clip and the active
 * mask effect are moved whenever the referenced object changes. Those handlers reposition the
 * anchor-point gizmo, recompose the mask brush or adopt the timeline duration. Quality and speed
 * changes are pushed to MediaItem's static source policy and mirrored into MainViewModel, with
 * inequality checks so equal values are not written back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using CommunityToolkit.Mvvm.Input;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Diagnostics.CodeAnalysis;
using WelvoVan.Models;
using WelvoVan.Media;
using WelvoVan.Services;
using WpfMatrix = System.Windows.Media.Matrix;
using WpfRect = System.Windows.Rect;

namespace WelvoVan.ViewModels
{
    /// <summary>
    /// View-model driving the live preview: video/graphic/audio sources,
    /// playback state, transform matrices and animation parameters.
    /// </summary>
    public partial class PreviewViewModel : ObservableObject
    {
        /// <summary>
        /// Zoom bounds enforced by SetPreviewZoom's clamp. The zoom-in ladder stops at
        /// MaxPreviewZoom, and zooming out from 0.5 or below lands on MinPreviewZoom.
        /// </summary>
        public const double MinPreviewZoom = 0.25;
        public const double MaxPreviewZoom = 8.0;
        /// <summary>
        /// Backing flag for IsUpdatingLayers. The property reads and writes it directly without
        /// raising PropertyChanged, so bindings are not told when it changes.
        /// </summary>
        private bool _isUpdatingLayers;

        /// <summary>Marks that the preview layers are being updated.</summary>
        public bool IsUpdatingLayers
        {
            get => _isUpdatingLayers;
            set => _isUpdatingLayers = value;
        }

        public event Action? LayersUpdated;

        public void NotifyLayersUpdated() => LayersUpdated?.Invoke();

        /// <summary>
        /// Hooked by the view to refresh the preview visuals after a display setting change.
        /// </summary>
        public Action? RequestPreviewVisualRefresh { get; set; }

        /// <summary>
        /// Does nothing until the view assigns RequestPreviewVisualRefresh.
        /// </summary>
        private void RaisePreviewVisualRefresh()
            => RequestPreviewVisualRefresh?.Invoke();

        public PreviewViewModel()
        {
            // Ten layers are created up front, so Layer0 to Layer9 and the view find existing
            // layers, and layer 0 gets its OnLayer0PropertyChanged subscription here.
            EnsureLayerCount(10);
        }

        /// <summary>
        /// Applies the preview-related preference values.
        /// </summary>
        public void ApplyPreferenceSettings(AppSettings s)
        {
            // A null settings object leaves every preview property untouched.
            if (s == null) return;

            // Each assignment runs that property's change hook where one exists.
            // ShowSafeAreaGuides and PreviewScaleMode request a visual refresh, and PreviewQuality
            // updates MediaItem's policy and MainViewModel.
            ShowSafeAreaGuides = s.ShowSafeAreaGuides;
            // The preference is the loop state playback starts with.
            IsLooping = LoopPlayback = s.LoopPlayback;
            PreloadNextClip = s.PreloadNextClip;
            PreviewScaleMode = s.PreviewScaleMode;
            PreviewQuality = s.PreviewQuality;
            UseNativeEngine = s.UseNativeEngine;
            AudioMonitorMode = s.AudioMonitorMode;
            AudioNormalizeTargetDb = s.AudioNormalizeTargetDb;
            // The tolerance skips assigning a speed that only differs by float noise, so
            // OnPlaybackSpeedChanged does not push a no-op into MainViewModel.
            if (Math.Abs(PlaybackSpeed - s.DefaultPlaybackSpeed) > 0.001)
                PlaybackSpeed = s.DefaultPlaybackSpeed;

            // One unconditional refresh at the end, so the view redraws even when only properties
            // without their own refresh hook (loop, audio settings) changed.
            RaisePreviewVisualRefresh();
        }

        /// <summary>
        /// The action-safe area is a 5% inset on each side that leaves 90% of the canvas. For
        /// 1920×1080 this gives left 96, top 54, width 1728 and height 972.
        /// </summary>
        public double SafeAreaActionLeft => CanvasWidth * 0.05;

        public double SafeAreaActionTop => CanvasHeight * 0.05;

        public double SafeAreaActionWidth => CanvasWidth * 0.9;

        public double SafeAreaActionHeight => CanvasHeight * 0.9;

        /// <summary>
        /// The title-safe area is a 10% inset that leaves 80%. For 1920×1080 this gives left 192,
        /// top 108, width 1536 and height 864.
        /// </summary>
        public double SafeAreaTitleLeft => CanvasWidth * 0.10;

        public double SafeAreaTitleTop => CanvasHeight * 0.10;

        public double SafeAreaTitleWidth => CanvasWidth * 0.8;

        public double SafeAreaTitleHeight => CanvasHeight * 0.8;

        /// <summary>
        /// Render width: a proxy size with a 360 px short side in optimized quality,
        /// otherwise the canvas width.
        /// </summary>
        public int RenderCanvasWidth
        {
            get
            {
                // The proxy size applies only in Optimized mode with both dimensions positive.
                // Otherwise the full canvas width is returned.
                if (PreviewQuality == PreviewQualityMode.Optimized
                    && CanvasWidth > 0 && CanvasHeight > 0)
                {
                    // Landscape or square canvas: the height becomes the 360 px short side and the
                    // width scales by the aspect ratio.
                    if (CanvasWidth >= CanvasHeight)
                    {
                        // scaled & ~1 clears the low bit to make the width even, Max keeps it at
                        // least 2, and Min stops it exceeding the canvas. Example: 1920×1080 gives
                        // round(640.0) = 640, and 2560×1080 gives round(853.33) = 853, cleared to
                        // 852.
                        int scaled = (int)Math.Round(CanvasWidth * 360.0 / CanvasHeight);
                        scaled = Math.Max(2, scaled & ~1);
                        return Math.Min(scaled, CanvasWidth);
                    }
                    // Portrait canvas: the width is the short side, capped at 360, and
                    // RenderCanvasHeight supplies the scaled height.
                    return Math.Min(360, CanvasWidth);
                }

                // Original quality, or a zero or negative dimension, renders at the full canvas
                // width.
                return CanvasWidth;
            }
        }

        public int RenderCanvasHeight
        {
            get
            {
                // Mirrors RenderCanvasWidth with the axes swapped, so the two always describe the
                // same proxy frame.
                if (PreviewQuality == PreviewQualityMode.Optimized
                    && CanvasWidth > 0 && CanvasHeight > 0)
                {
                    // Landscape: the height is the short side, capped at 360. A 640×300 canvas
                    // keeps its height of 300, and the width getter caps at 640.
                    if (CanvasWidth >= CanvasHeight)
                        return Math.Min(360, CanvasHeight);
                    // Portrait example: 1080×1920 gives round(1920 × 360 / 1080) = 640, which is
                    // even, so the proxy is 360×640.
                    int scaled = (int)Math.Round(CanvasHeight * 360.0 / CanvasWidth);
                    scaled = Math.Max(2, scaled & ~1);
                    return Math.Min(scaled, CanvasHeight);
                }

                return CanvasHeight;
            }
        }

        /// <summary>
        /// Optimized mode shows the proxy render size, for example "640×360". Original mode shows
        /// the canvas size, for example "1920×1080".
        /// </summary>
        public string PreviewQualityDisplay => PreviewQuality == PreviewQualityMode.Optimized
            ? $"{RenderCanvasWidth}×{RenderCanvasHeight}"
            : $"{CanvasWidth}×{CanvasHeight}";

        public string PreviewQualityShortBadge => PreviewQuality == PreviewQualityMode.Optimized
            ? $"{RenderCanvasWidth}×{RenderCanvasHeight} proxy"
            : $"{CanvasWidth}×{CanvasHeight} full";

        public bool IsOptimizedPreviewQuality => PreviewQuality == PreviewQualityMode.Optimized;

        /// <summary>
        /// The text names the mode that TogglePreviewQuality switches to: "Full" while in proxy
        /// mode and "Proxy" while at original quality.
        /// </summary>
        public string PreviewQualityButtonText => PreviewQuality == PreviewQualityMode.Optimized
            ? "Full"
            : "Proxy";

        /// <summary>Fit-to-viewport zoom percentage label.</summary>
        public string PreviewZoomLabel => $"{Math.Round(PreviewZoom * 100)}%";

        /// <summary>Alias for legacy bindings.</summary>
        public string PreviewZoomPercentText => PreviewZoomLabel;

        /// <summary>
        /// Uses a 0.001 tolerance, so floating-point results near 100% still count as unzoomed.
        /// </summary>
        public bool IsPreviewZoomed => Math.Abs(PreviewZoom - 1.0) > 0.001;

        [RelayCommand]
        public void SetPreviewZoom(double zoom)
        {
            // Clamps to [0.25, 8], so SetPreviewZoom(10) gives 8. A change under 0.001 is dropped,
            // so repeated clicks at a limit raise no PropertyChanged and no visual refresh.
            var clamped = Math.Clamp(zoom, MinPreviewZoom, MaxPreviewZoom);
            if (Math.Abs(clamped - PreviewZoom) < 0.001)
                return;
            PreviewZoom = clamped;
        }

        /// <summary>
        /// A second relay command with identical behaviour. Each [RelayCommand] method produces its
        /// own command property for bindings.
        /// </summary>
        [RelayCommand]
        public void ZoomPreviewIn() => PreviewZoomIn();

        [RelayCommand]
        public void PreviewZoomIn()
        {
            // Rounds to two decimals before matching the preset ladder 0.5, 0.75, 1, 1.25, 1.5, 2,
            // 3, 4, then steps by whole units. Examples: 1.1 goes to 1.25, 4.0 to 5.0, and 7.5 to
            // min(8, 8.5) = 8.
            var z = Math.Round(PreviewZoom, 2);
            double next = z switch
            {
                < 0.5 => 0.5,
                < 0.75 => 0.75,
                < 1.0 => 1.0,
                < 1.25 => 1.25,
                < 1.5 => 1.5,
                < 2.0 => 2.0,
                < 3.0 => 3.0,
                < 4.0 => 4.0,
                _ => Math.Min(MaxPreviewZoom, Math.Round(z + 1.0, 2))
            };
            SetPreviewZoom(next);
        }

        [RelayCommand]
        public void ZoomPreviewOut() => PreviewZoomOut();

        [RelayCommand]
        public void PreviewZoomOut()
        {
            // The descending ladder uses strict greater-than, so an exact preset drops to the next
            // lower one. Examples: 2.0 goes to 1.5, 5.5 to 4.0, and anything at or below 0.5 to
            // 0.25.
            var z = Math.Round(PreviewZoom, 2);
            double next = z switch
            {
                > 4.0 => 4.0,
                > 3.0 => 3.0,
                > 2.0 => 2.0,
                > 1.5 => 1.5,
                > 1.25 => 1.25,
                > 1.0 => 1.0,
                > 0.75 => 0.75,
                > 0.5 => 0.5,
                _ => MinPreviewZoom
            };
            SetPreviewZoom(next);
        }

        [RelayCommand]
        public void FitPreviewZoom() => PreviewZoomReset();

        /// <summary>
        /// Resets to exactly 1.0, which IsPreviewZoomed treats as unzoomed.
        /// </summary>
        [RelayCommand]
        public void PreviewZoomReset() => SetPreviewZoom(1.0);

        [RelayCommand]
        public void TogglePreviewQuality()
        {
            // Switching to Original leaves UseNativeEngine as it is. Switching to Optimized also
            // turns the native engine on when it is available, which OnPreviewQualityChanged
            // repeats.
            if (PreviewQuality == PreviewQualityMode.Optimized)
            {
                PreviewQuality = PreviewQualityMode.Original;
                return;
            }

            PreviewQuality = PreviewQualityMode.Optimized;
            if (NativeEngineAvailable)
                UseNativeEngine = true;
        }

        /// <summary>
        /// Centres are halves of the integer canvas size as doubles. For example, 1920×1080 gives
        /// 960 and 540.
        /// </summary>
        public double CanvasCenterX => CanvasWidth / 2.0;
        public double CanvasCenterY => CanvasHeight / 2.0;

        // ─── Playback, sources and display state ───
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(FormattedCurrentTime))]
        [NotifyPropertyChangedFor(nameof(FormattedPlayheadPosition))]
        [NotifyPropertyChangedFor(nameof(CurrentFrameCount))]
        [NotifyPropertyChangedFor(nameof(FormattedFrameCount))]
        private TimeSpan _currentTime    = TimeSpan.Zero;

        /// <summary>
        /// Defaults to one minute until a timeline with a positive TimelineDuration supplies its
        /// value through OnTimelineChanged or OnTimelinePropertyChanged.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(FormattedTotalDuration))]
        private TimeSpan _totalDuration  = TimeSpan.FromMinutes(1);

        [ObservableProperty] private bool     _isPlaying;
        [ObservableProperty] private bool     _isUserScrubPending;

        /// <summary>
        /// Drives the timecode strings, CurrentFrameCount and StepFrames. A non-positive value
        /// makes the frame maths fall back to 25.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(FormattedCurrentTime))]
        [NotifyPropertyChangedFor(nameof(FormattedPlayheadPosition))]
        [NotifyPropertyChangedFor(nameof(FormattedTotalDuration))]
        [NotifyPropertyChangedFor(nameof(CurrentFrameCount))]
        [NotifyPropertyChangedFor(nameof(FormattedFrameCount))]
        [NotifyPropertyChangedFor(nameof(FormattedProjectInfo))]
        private double   _projectFps     = 25.0;

        [ObservableProperty] private string?  _videoSourceUri;
        [ObservableProperty] private TimeSpan _videoSeekOffset = TimeSpan.Zero;
        [ObservableProperty] private string?  _audioSourceUri;
        [ObservableProperty] private TimeSpan _audioSeekOffset = TimeSpan.Zero;
        [ObservableProperty] private bool     _hasActiveAudio;
        [ObservableProperty] private double   _audioSpeed = 1.0;
        [ObservableProperty] private double   _audioVolume = 1.0;
        [ObservableProperty] private string?  _nextVideoSourceUri;
        [ObservableProperty] private TimeSpan _nextVideoSeekOffset = TimeSpan.Zero;
        [ObservableProperty] private string   _activeClipName = string.Empty;
        [ObservableProperty] private bool     _hasActiveMedia;
        [ObservableProperty] private bool     _hasActiveVideo;
        [ObservableProperty] private bool     _hasActiveVisual;
        [ObservableProperty] private bool     _isProjectEmpty = true;
        [ObservableProperty] private bool     _isCreatingProxies;
        /// <summary>
        /// Mirrored into MainViewModel.PlaybackSpeed by OnPlaybackSpeedChanged.
        /// </summary>
        [ObservableProperty] private double   _playbackSpeed = 1.0;
        [ObservableProperty] private bool     _showSafeAreaGuides;
        [ObservableProperty] private bool     _loopPlayback;
        [ObservableProperty] private bool     _preloadNextClip = true;
        [ObservableProperty] private PreviewScaleMode _previewScaleMode;
        [ObservableProperty] private AudioMonitorMode _audioMonitorMode = AudioMonitorMode.Stereo;
        [ObservableProperty] private double   _audioNormalizeTargetDb;

        /// <summary>
        /// Lists every property derived from the width, so bindings refresh when it changes. A new
        /// width-derived property needs its own attribute here and on the height field.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanvasCenterX))]
        [NotifyPropertyChangedFor(nameof(FormattedProjectInfo))]
        [NotifyPropertyChangedFor(nameof(RenderCanvasWidth))]
        [NotifyPropertyChangedFor(nameof(RenderCanvasHeight))]
        [NotifyPropertyChangedFor(nameof(PreviewQualityDisplay))]
        [NotifyPropertyChangedFor(nameof(PreviewQualityShortBadge))]
        [NotifyPropertyChangedFor(nameof(SafeAreaActionLeft))]
        [NotifyPropertyChangedFor(nameof(SafeAreaActionTop))]
        [NotifyPropertyChangedFor(nameof(SafeAreaActionWidth))]
        [NotifyPropertyChangedFor(nameof(SafeAreaActionHeight))]
        [NotifyPropertyChangedFor(nameof(SafeAreaTitleLeft))]
        [NotifyPropertyChangedFor(nameof(SafeAreaTitleTop))]
        [NotifyPropertyChangedFor(nameof(SafeAreaTitleWidth))]
        [NotifyPropertyChangedFor(nameof(SafeAreaTitleHeight))]
        private int _canvasWidth = 1920;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanvasCenterY))]
        [NotifyPropertyChangedFor(nameof(FormattedProjectInfo))]
        [NotifyPropertyChangedFor(nameof(RenderCanvasWidth))]
        [NotifyPropertyChangedFor(nameof(RenderCanvasHeight))]
        [NotifyPropertyChangedFor(nameof(PreviewQualityDisplay))]
        [NotifyPropertyChangedFor(nameof(PreviewQualityShortBadge))]
        [NotifyPropertyChangedFor(nameof(SafeAreaActionLeft))]
        [NotifyPropertyChangedFor(nameof(SafeAreaActionTop))]
        [NotifyPropertyChangedFor(nameof(SafeAreaActionWidth))]
        [NotifyPropertyChangedFor(nameof(SafeAreaActionHeight))]
        [NotifyPropertyChangedFor(nameof(SafeAreaTitleLeft))]
        [NotifyPropertyChangedFor(nameof(SafeAreaTitleTop))]
        [NotifyPropertyChangedFor(nameof(SafeAreaTitleWidth))]
        [NotifyPropertyChangedFor(nameof(SafeAreaTitleHeight))]
        private int _canvasHeight = 1080;

        /// <summary>
        /// Each quality-dependent display value is notified, because proxy sizes and labels all
        /// branch on PreviewQuality.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(RenderCanvasWidth))]
        [NotifyPropertyChangedFor(nameof(RenderCanvasHeight))]
        [NotifyPropertyChangedFor(nameof(PreviewQualityDisplay))]
        [NotifyPropertyChangedFor(nameof(PreviewQualityShortBadge))]
        [NotifyPropertyChangedFor(nameof(IsOptimizedPreviewQuality))]
        [NotifyPropertyChangedFor(nameof(PreviewQualityButtonText))]
        private PreviewQualityMode _previewQuality;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PreviewZoomLabel))]
        [NotifyPropertyChangedFor(nameof(PreviewZoomPercentText))]
        [NotifyPropertyChangedFor(nameof(IsPreviewZoomed))]
        private double _previewZoom = 1.0;

        [ObservableProperty] private InspectorViewModel? _inspector;
        [ObservableProperty] private TimelineViewModel? _timeline;
        /// <summary>
        /// IsLooping is the live loop toggle flipped by ToggleLoop. LoopPlayback holds the
        /// preference value, and ApplyPreferenceSettings seeds both from it.
        /// </summary>
        [ObservableProperty] private bool _isLooping;
        /// <summary>
        /// Starts true. OnPreviewQualityChanged and TogglePreviewQuality set it back to true
        /// whenever Optimized is chosen while NativeEngineAvailable is true.
        /// </summary>
        [ObservableProperty] private bool _useNativeEngine = true;
        [ObservableProperty] private bool _nativeEngineAvailable = true;
        [ObservableProperty] private bool _nativeEngineEngaged;
        [ObservableProperty] private IReadOnlyList<TimelineSegment>? _nativeSegments;

        /// <summary>
        /// Position in the list equals LayerIndex. The list also serves as the lock object for
        /// iteration and growth.
        /// </summary>
        private readonly List<PreviewVisualLayer> _layers = new();
        /// <summary>
        /// Remembered so the PropertyChanged handler can be detached when the inspector targets
        /// another clip.
        /// </summary>
        private TimelineClip? _subscribedTransformClip;
        private ClipEffect? _subscribedMaskEffect;

        /// <summary>
        /// Starting playback first resets inspector slider drags, then raises PlayRequested. Either
        /// way the gizmo is re-evaluated, which hides it while playing.
        /// </summary>
        partial void OnIsPlayingChanged(bool value)
        {
            if (value)
            {
                Inspector?.ResetSliderDragging();
                PlayRequested?.Invoke();
            }
            else
            {
                PauseRequested?.Invoke();
            }
            UpdateAnchorPointGizmo();
        }

        partial void OnPlaybackSpeedChanged(double value)
        {
            // Writes to MainViewModel only when the speeds differ by more than 0.001, so echoing
            // the same speed does not reassign it.
            if (MainViewModel != null && Math.Abs(MainViewModel.PlaybackSpeed - value) > 0.001)
                MainViewModel.PlaybackSpeed = value;
        }

        partial void OnShowSafeAreaGuidesChanged(bool value) => RaisePreviewVisualRefresh();

        partial void OnPreviewScaleModeChanged(PreviewScaleMode value) => RaisePreviewVisualRefresh();

        partial void OnCanvasWidthChanged(int value)
        {
            // Pushes the new width to every existing layer under the list lock. Layers created
            // later copy CanvasWidth in EnsureLayerCount.
            lock (_layers)
            {
                foreach (var layer in _layers)
                    layer.CanvasWidth = value;
            }
            UpdateAnchorPointGizmo();
        }

        partial void OnCanvasHeightChanged(int value)
        {
            // Same as the width hook: existing layers are updated under the lock, and the gizmo is
            // repositioned because its centre depends on the canvas height.
            lock (_layers)
            {
                foreach (var layer in _layers)
                    layer.CanvasHeight = value;
            }
            UpdateAnchorPointGizmo();
        }

        partial void OnPreviewQualityChanged(PreviewQualityMode value)
        {
            // MediaItem.PreviewSourcePolicy is static, so this switches the source policy for all
            // media items before MainViewModel is notified.
            MediaItem.PreviewSourcePolicy = value == PreviewQualityMode.Original
                ? RenderSourcePolicy.Original
                : RenderSourcePolicy.Proxy;
            MainViewModel?.NotifyPreviewSourcePolicyChanged();
            if (value == PreviewQualityMode.Optimized && NativeEngineAvailable)
                UseNativeEngine = true;
            // Mirrors into MainViewModel only when it differs, so a value that arrives from
            // MainViewModel is not written back.
            if (MainViewModel != null && MainViewModel.PreviewQuality != value)
                MainViewModel.PreviewQuality = value;
            RaisePreviewVisualRefresh();
        }

        partial void OnPreviewZoomChanged(double value)
        {
            OnPropertyChanged(nameof(PreviewZoomLabel));
            OnPropertyChanged(nameof(PreviewZoomPercentText));
            RaisePreviewVisualRefresh();
        }

        /// <summary>
        /// Moves the PropertyChanged handler from the old inspector to the new one. The
        /// transform-clip subscription is then retargeted to the new TargetClip, or cleared when
        /// the inspector is null.
        /// </summary>
        partial void OnInspectorChanged(InspectorViewModel? oldValue, InspectorViewModel? newValue)
        {
            if (oldValue != null)
                oldValue.PropertyChanged -= OnInspectorPropertyChanged;
            if (newValue != null)
                newValue.PropertyChanged += OnInspectorPropertyChanged;
            UpdateSubscribedTransformClip(newValue?.TargetClip);
            UpdateAnchorPointGizmo();
        }

        /// <summary>
        /// Subscribes to the new timeline and adopts its duration only when it is positive.
        /// Otherwise TotalDuration keeps its current value.
        /// </summary>
        partial void OnTimelineChanged(TimelineViewModel? oldValue, TimelineViewModel? newValue)
        {
            if (oldValue != null)
                oldValue.PropertyChanged -= OnTimelinePropertyChanged;
            if (newValue != null)
            {
                newValue.PropertyChanged += OnTimelinePropertyChanged;
                if (newValue.TimelineDuration > TimeSpan.Zero)
                    TotalDuration = newValue.TimelineDuration;
            }
        }

        /// <summary>
        /// The 0.# format drops a trailing zero and rounds to one decimal: 25.0 gives "1920×1080  •
        /// 25 fps", and 29.97 gives "30 fps".
        /// </summary>
        public string FormattedProjectInfo => $"{CanvasWidth}×{CanvasHeight}  •  {ProjectFps:0.#} fps";

        /// <summary>
        /// Exposes the live list rather than a copy, so it grows whenever GetOrCreateLayer asks for
        /// a higher index.
        /// </summary>
        public IReadOnlyList<PreviewVisualLayer> VisualLayers => _layers;

        /// <summary>
        /// Each accessor goes through GetOrCreateLayer, so reading Layer0 to Layer9 creates any
        /// missing layer rather than failing.
        /// </summary>
        public PreviewVisualLayer Layer0 => GetOrCreateLayer(0);
        public PreviewVisualLayer Layer1 => GetOrCreateLayer(1);
        public PreviewVisualLayer Layer2 => GetOrCreateLayer(2);
        public PreviewVisualLayer Layer3 => GetOrCreateLayer(3);
        public PreviewVisualLayer Layer4 => GetOrCreateLayer(4);
        public PreviewVisualLayer Layer5 => GetOrCreateLayer(5);
        public PreviewVisualLayer Layer6 => GetOrCreateLayer(6);
        public PreviewVisualLayer Layer7 => GetOrCreateLayer(7);
        public PreviewVisualLayer Layer8 => GetOrCreateLayer(8);
        public PreviewVisualLayer Layer9 => GetOrCreateLayer(9);

        /// <summary>
        /// Raised once per newly created layer, in index order, while the list lock is still held.
        /// </summary>
        public event Action<PreviewVisualLayer>? LayerAdded;

        public void EnsureLayerCount(int count)
        {
            // Returns early without locking when enough layers exist. A zero or negative count is
            // a no-op.
            if (count <= _layers.Count) return;

            lock (_layers)
            {
                while (_layers.Count < count)
                {
                    var idx = _layers.Count;
                    // ZIndex is max(1, 100 − index): layer 0 gets 100, layer 9 gets 91, and layers
                    // 99 and above all get 1. Lower indices therefore always get the higher
                    // ZIndex.
                    var layer = new PreviewVisualLayer
                    {
                        ParentPreview = this,
                        LayerIndex = idx,
                        ZIndex = Math.Max(1, 100 - idx),
                        CanvasWidth = CanvasWidth,
                        CanvasHeight = CanvasHeight
                    };
                    // Only layer 0 feeds the flat compatibility properties, so only it gets the
                    // forwarding handler.
                    if (idx == 0)
                        layer.PropertyChanged += OnLayer0PropertyChanged;
                    _layers.Add(layer);
                    LayerAdded?.Invoke(layer);
                }
            }
        }

        /// <summary>
        /// Grows the list to index + 1 and returns that layer. A negative index creates nothing,
        /// and the indexer then throws ArgumentOutOfRangeException.
        /// </summary>
        public PreviewVisualLayer GetOrCreateLayer(int index)
        {
            EnsureLayerCount(index + 1);
            return _layers[index];
        }

        // Compatibility accessors for legacy code & XAML properties
        public GraphicClipData? ActiveGraphicData
        {
            // Reads and writes layer 0's GraphicData. The setter raises its own notification only
            // when the value actually changes.
            get => Layer0.GraphicData;
            set
            {
                if (Layer0.GraphicData != value)
                {
                    Layer0.GraphicData = value;
                    OnPropertyChanged(nameof(ActiveGraphicData));
                }
            }
        }

        public bool HasActiveGraphic
        {
            // Maps onto layer 0's IsGraphic flag, with the same change-only notification as
            // ActiveGraphicData.
            get => Layer0.IsGraphic;
            set
            {
                if (Layer0.IsGraphic != value)
                {
                    Layer0.IsGraphic = value;
                    OnPropertyChanged(nameof(HasActiveGraphic));
                }
            }
        }

        /// <summary>
        /// These forward straight to layer 0 without raising notifications themselves. Bindings
        /// learn of changes through OnLayer0PropertyChanged.
        /// </summary>
        public double VideoTranslateX { get => Layer0.TranslateX; set => Layer0.TranslateX = value; }
        public double VideoTranslateY { get => Layer0.TranslateY; set => Layer0.TranslateY = value; }
        public double VideoScale { get => Layer0.Scale; set => Layer0.Scale = value; }
        public double VideoRotation { get => Layer0.Rotation; set => Layer0.Rotation = value; }
        public double VideoOpacity { get => Layer0.Opacity; set => Layer0.Opacity = value; }
        public WpfRect VideoCropRect => Layer0.CropRect;

        private void OnLayer0PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Both the base and the Effective variants raise the same flat property. The getters
            // still return the base values, so an Effective change only makes bindings re-read
            // them.
            switch (e.PropertyName)
            {
                case nameof(PreviewVisualLayer.TranslateX): OnPropertyChanged(nameof(VideoTranslateX)); break;
                case nameof(PreviewVisualLayer.EffectiveTranslateX): OnPropertyChanged(nameof(VideoTranslateX)); break;
                case nameof(PreviewVisualLayer.TranslateY): OnPropertyChanged(nameof(VideoTranslateY)); break;
                case nameof(PreviewVisualLayer.EffectiveTranslateY): OnPropertyChanged(nameof(VideoTranslateY)); break;
                case nameof(PreviewVisualLayer.Scale): OnPropertyChanged(nameof(VideoScale)); break;
                case nameof(PreviewVisualLayer.EffectiveScale): OnPropertyChanged(nameof(VideoScale)); break;
                case nameof(PreviewVisualLayer.Rotation): OnPropertyChanged(nameof(VideoRotation)); break;
                case nameof(PreviewVisualLayer.EffectiveRotation): OnPropertyChanged(nameof(VideoRotation)); break;
                case nameof(PreviewVisualLayer.Opacity): OnPropertyChanged(nameof(VideoOpacity)); break;
                case nameof(PreviewVisualLayer.CropRect): OnPropertyChanged(nameof(VideoCropRect)); break;
                case nameof(PreviewVisualLayer.GraphicData): OnPropertyChanged(nameof(ActiveGraphicData)); break;
                case nameof(PreviewVisualLayer.IsGraphic): OnPropertyChanged(nameof(HasActiveGraphic)); break;
            }
        }

        /// <summary>
        /// Detaches from the previous clip before attaching to the new one, so handlers never
        /// stack. A null clip just clears the subscription.
        /// </summary>
        private void UpdateSubscribedTransformClip(TimelineClip? newClip)
        {
            if (_subscribedTransformClip != null)
                _subscribedTransformClip.PropertyChanged -= OnTransformClipPropertyChanged;

            _subscribedTransformClip = newClip;

            if (_subscribedTransformClip != null)
                _subscribedTransformClip.PropertyChanged += OnTransformClipPropertyChanged;
        }

        private void OnTransformClipPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only position, scale, rotation, centre-point and crop changes move the gizmo. Every
            // other clip property is ignored.
            bool isGeometryChange = e.PropertyName == nameof(TimelineClip.PositionX) ||
                                    e.PropertyName == nameof(TimelineClip.PositionY) ||
                                    e.PropertyName == nameof(TimelineClip.ScaleX) ||
                                    e.PropertyName == nameof(TimelineClip.ScaleY) ||
                                    e.PropertyName == nameof(TimelineClip.Rotation) ||
                                    e.PropertyName == nameof(TimelineClip.CenterPointX) ||
                                    e.PropertyName == nameof(TimelineClip.CenterPointY) ||
                                    e.PropertyName == nameof(TimelineClip.CropLeft) ||
                                    e.PropertyName == nameof(TimelineClip.CropTop) ||
                                    e.PropertyName == nameof(TimelineClip.CropRight) ||
                                    e.PropertyName == nameof(TimelineClip.CropBottom);

            if (isGeometryChange)
                UpdateAnchorPointGizmo();
        }

        private void OnInspectorPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Retargets the clip subscription when the inspector's TargetClip changes.
            if (e.PropertyName == nameof(InspectorViewModel.TargetClip))
            {
                UpdateSubscribedTransformClip(Inspector?.TargetClip);
                UpdateAnchorPointGizmo();
            }
            else if (e.PropertyName == nameof(InspectorViewModel.PositionX) ||
                     e.PropertyName == nameof(InspectorViewModel.PositionY) ||
                     e.PropertyName == nameof(InspectorViewModel.Scale) ||
                     e.PropertyName == nameof(InspectorViewModel.ScaleX) ||
                     e.PropertyName == nameof(InspectorViewModel.ScaleY) ||
                     e.PropertyName == nameof(InspectorViewModel.Rotation) ||
                     e.PropertyName == nameof(InspectorViewModel.CenterPointX) ||
                     e.PropertyName == nameof(InspectorViewModel.CenterPointY) ||
                     e.PropertyName == nameof(InspectorViewModel.CropLeft) ||
                     e.PropertyName == nameof(InspectorViewModel.CropTop) ||
                     e.PropertyName == nameof(InspectorViewModel.CropRight) ||
                     e.PropertyName == nameof(InspectorViewModel.CropBottom) ||
                     e.PropertyName == nameof(InspectorViewModel.SelectedTab) ||
                     e.PropertyName == nameof(InspectorViewModel.ShowMaskAnchorPoint) ||
                     e.PropertyName == nameof(InspectorViewModel.IsTransformationEffectActive) ||
                     e.PropertyName == nameof(InspectorViewModel.ShowAnchorPoint))
            {
                UpdateAnchorPointGizmo();
            }

            // This is a separate if, not an else-if, so TargetClip, SelectedTab and
            // ShowMaskAnchorPoint also land here. The gizmo is then updated again, the mask
            // subscription is retargeted and the masks are recomposed.
            if (e.PropertyName == nameof(InspectorViewModel.SelectedTab) ||
                e.PropertyName == nameof(InspectorViewModel.ShowMaskAnchorPoint) ||
                e.PropertyName == nameof(InspectorViewModel.ActiveMaskEffect) ||
                e.PropertyName == nameof(InspectorViewModel.IsMaskEffectActive) ||
                e.PropertyName == nameof(InspectorViewModel.TargetClip))
            {
                UpdateAnchorPointGizmo();
                UpdateMaskEffectSubscription();
                RefreshMasks();
            }
        }

        private void UpdateMaskEffectSubscription()
        {
            // Prefers the inspector's ActiveMaskEffect. Otherwise it takes the first enabled mask
            // effect on the target clip, or null when there is none.
            var target = Inspector?.ActiveMaskEffect
                         ?? Inspector?.TargetClip?.Effects?.FirstOrDefault(e => e.IsEnabled && e.IsMask);

            // Resubscribes only when the reference changes, so repeated calls do not attach
            // RefreshMasks more than once.
            if (_subscribedMaskEffect != target)
            {
                if (_subscribedMaskEffect != null)
                    _subscribedMaskEffect.MasksChanged -= RefreshMasks;

                _subscribedMaskEffect = target;

                if (_subscribedMaskEffect != null)
                    _subscribedMaskEffect.MasksChanged += RefreshMasks;
            }
        }

        /// <summary>Visibility driven by IsMaskEffectActive — Collapsed when not active.</summary>
        public Visibility MaskEditorVisibility =>
            Inspector?.IsMaskEffectActive == true
            ? Visibility.Visible
            : Visibility.Collapsed;

        /// <summary>Mask shape currently being drawn; included in <see cref="ActiveClipMaskBrush"/>.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ActiveClipMaskBrush))]
        private MaskItem? _liveDrawingMask;

        /// <summary>
        /// While set, ActiveClipMaskBrush stops applying keyframes, so masks being dragged are not
        /// snapped back to keyframed values.
        /// </summary>
        [ObservableProperty] private bool _isMaskInteracting;

        /// <summary>
        /// Composed mask brush for the live preview. Collects every enabled mask effect of the
        /// target clip (or, with nothing selected, of the first masked clip under the playhead),
        /// applies their keyframes at the current time and adds the in-progress live drawing mask.
        /// </summary>
        public System.Windows.Media.Brush? ActiveClipMaskBrush
        {
            get
            {
                // Clip choice order: the inspector's target, then the timeline selection, then a
                // search under the playhead.
                var clip = Inspector?.TargetClip ?? Timeline?.SelectedClip;
                if (clip == null && Timeline != null)
                {
                    // Scans unmuted tracks in order and takes each track's first clip whose
                    // half-open interval [StartTime, EndTime) holds the playhead. The first such
                    // clip with an enabled mask effect wins, and a clip ending exactly at the
                    // playhead is skipped.
                    double now = CurrentTime.TotalSeconds;
                    foreach (var track in Timeline.Tracks.Where(t => !t.IsMuted))
                    {
                        var candidate = track.Clips.FirstOrDefault(c =>
                            now >= c.StartTime.TotalSeconds && now < c.EndTime.TotalSeconds);
                        if (candidate != null && candidate.Effects?.Any(e => e.IsEnabled && e.IsMask) == true)
                        {
                            clip = candidate;
                            break;
                        }
                    }
                }

                if (clip == null)
                    return null;

                var maskEffects = clip.Effects?.Where(e => e.IsEnabled && e.IsMask).ToList();
                if (maskEffects == null || maskEffects.Count == 0)
                    return null;

                // Converts to clip-local seconds clamped to [0, duration]. The 0.0001 floor keeps
                // the range valid for zero-length clips. Example: a clip starting at 10 s lasting
                // 5 s gives 2.5 at 12.5 s and 5 at 20 s.
                double localTime = Math.Clamp((CurrentTime - clip.StartTime).TotalSeconds, 0.0,
                    Math.Max(0.0001, clip.Duration.TotalSeconds));
                foreach (var effect in maskEffects)
                {
                    // Loads each effect's masks before reading them. Reading this property
                    // therefore changes effect state as well as building a brush.
                    effect.InitOrLoadMasks(false);
                    var keyframes = effect.KeyframeTrack;
                    // Keyframes are applied only when a track exists, has keyframes, is enabled
                    // and no mask interaction is in progress.
                    if (keyframes != null && keyframes.HasKeyframes && keyframes.Enabled && !IsMaskInteracting)
                        effect.ApplyKeyframeAtTime(localTime);
                }

                // Flattens the masks in effect order and appends the live drawing mask last.
                var masks = maskEffects.SelectMany(e => e.Masks).ToList();
                if (LiveDrawingMask != null)
                    masks.Add(LiveDrawingMask);
                if (masks.Count == 0)
                    return null;

                // The outside of the mask is drawn at alpha 64 while a mask effect is selected on
                // the Effects tab, and fully transparent (0) otherwise.
                bool dashed = Inspector?.SelectedTab == InspectorTab.Effects
                              && (Inspector?.SelectedVideoEffect?.IsMask == true);
                byte outsideAlpha = dashed ? (byte)64 : (byte)0;
                return MaskEffectHelper.BuildMaskBrush(masks, CanvasWidth, CanvasHeight, outsideAlpha);
            }
        }

        // Re-entrancy guard for RefreshMasks.
        private bool _fireAndForgetMaskFireScheduled;
        public event Action? RequestMaskOverlayUpdate;

        /// <summary>
        /// Forces a brush recompose. Called when an effect parameter moves,
        /// a mask is added / removed / mutated, or the live drawing session
        /// produces a new intermediate shape.
        /// </summary>
        public void RefreshMasks()
        {
            // A call made while a refresh is already running returns immediately. The finally
            // block clears the flag even if a handler throws.
            if (_fireAndForgetMaskFireScheduled)
                return;
            _fireAndForgetMaskFireScheduled = true;
            try
            {
                OnPropertyChanged(nameof(ActiveClipMaskBrush));
                OnPropertyChanged(nameof(MaskEditorVisibility));
                // Each layer rebuilds its own mask brush under the lock, then the overlay is asked
                // to redraw.
                lock (_layers)
                {
                    foreach (var layer in _layers)
                        layer.RefreshMaskBrush();
                }
                RequestMaskOverlayUpdate?.Invoke();
            }
            finally
            {
                _fireAndForgetMaskFireScheduled = false;
            }
        }

        /// <summary>
        /// Post-mask transform matrix of the layer bound to the target clip (or the selected
        /// clip); identity when there is none.
        /// </summary>
        public WpfMatrix ActiveClipPostMaskTransformMatrix
        {
            get
            {
                // Matches by reference on BoundClip and takes the first bound layer. It returns
                // Identity when nothing is targeted or no layer is bound to the clip.
                var target = Inspector?.TargetClip ?? Timeline?.SelectedClip;
                if (target == null)
                    return WpfMatrix.Identity;
                lock (_layers)
                {
                    var layer = _layers.FirstOrDefault(l => ReferenceEquals(l.BoundClip, target));
                    return layer?.EffectivePostMaskTransformMatrix ?? WpfMatrix.Identity;
                }
            }
        }

        /// <summary>Called by editors as a finger/mouse-drag heartbeat.</summary>
        public void RefreshMaskTransform()
        {
            // Only renotifies the matrix and the overlay. The matrix value itself is recomputed
            // from the layer when it is read.
            OnPropertyChanged(nameof(ActiveClipPostMaskTransformMatrix));
            RequestMaskOverlayUpdate?.Invoke();
        }

        /// <summary>
        /// Starts collapsed. UpdateAnchorPointGizmo shows it only for a non-playing,
        /// transform-active, anchor-visible target clip.
        /// </summary>
        [ObservableProperty] private Visibility _anchorPointVisibility = Visibility.Collapsed;
        [ObservableProperty] private double _anchorPointX;
        [ObservableProperty] private double _anchorPointY;

        /// <summary>Canvas-x of the draggable anchor dot. Round dot is 48px wide,
        /// so the top-left margin is center - 24.</summary>
        public double AnchorPointCanvasLeft => AnchorPointX - 24;
        /// <summary>
        /// Same 24 px half-dot offset as AnchorPointCanvasLeft, applied vertically.
        /// </summary>
        public double AnchorPointCanvasTop  => AnchorPointY - 24;

        /// <summary>
        /// Recompute the gizmo's canvas position from the inspector values,
        /// then notify the bindings. Hidden during playback or when the
        /// transformation effect or anchor point is not shown.
        /// </summary>
        public void UpdateAnchorPointGizmo()
        {
            // Any one of these conditions hides the gizmo and leaves AnchorPointX and AnchorPointY
            // at their previous values.
            if (IsPlaying || Inspector == null || Inspector.TargetClip == null ||
                !Inspector.IsTransformationEffectActive || !Inspector.ShowAnchorPoint)
            {
                AnchorPointVisibility = Visibility.Collapsed;
                return;
            }

            // Falls back to 1920×1080 when a dimension is non-positive. Example on 1920×1080 with
            // PositionX 100 and CenterPointX −40: X = 960 + 100 − 40 = 1020, so the canvas left is
            // 996.
            double width  = CanvasWidth  > 0 ? CanvasWidth  : 1920;
            double height = CanvasHeight > 0 ? CanvasHeight : 1080;
            double center_x = width  / 2.0;
            double center_y = height / 2.0;

            AnchorPointX = center_x + Inspector.PositionX + Inspector.CenterPointX;
            AnchorPointY = center_y + Inspector.PositionY + Inspector.CenterPointY;

            // The canvas-left and canvas-top properties are computed and have no attributes, so
            // they are raised by hand after X and Y change.
            OnPropertyChanged(nameof(AnchorPointCanvasLeft));
            OnPropertyChanged(nameof(AnchorPointCanvasTop));
            AnchorPointVisibility = Visibility.Visible;
        }

        private void OnTimelinePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only positive durations are adopted, so an empty timeline keeps the previous
            // TotalDuration.
            if (e.PropertyName == nameof(TimelineViewModel.TimelineDuration) && Timeline != null
                && Timeline.TimelineDuration > TimeSpan.Zero)
            {
                TotalDuration = Timeline.TimelineDuration;
            }
        }

        // ── Frame Accurate Timecode ───────────────────────────────────

        /// <summary>Current playhead time formatted as an exact, frame-accurate SMPTE timecode.</summary>
        public string FormattedCurrentTime => Timecode.FromTimeSpan(CurrentTime, ProjectFps);

        /// <summary>Playhead position formatted as an exact, frame-accurate SMPTE timecode.</summary>
        public string FormattedPlayheadPosition => Timecode.FromTimeSpan(CurrentTime, ProjectFps);

        /// <summary>Total duration formatted as an exact, frame-accurate SMPTE timecode.</summary>
        public string FormattedTotalDuration => Timecode.FromTimeSpan(TotalDuration, ProjectFps);

        /// <summary>Current playhead position as an absolute frame count (0-based).</summary>
        public long CurrentFrameCount
        {
            // Rounds seconds times fps with .NET's default round-half-to-even. Example: 2.5 s at
            // 25 fps is 62.5, which becomes frame 62. A non-positive fps uses 25.
            get
            {
                double fps = ProjectFps > 0 ? ProjectFps : 25.0;
                return (long)System.Math.Round(CurrentTime.TotalSeconds * fps);
            }
        }

        /// <summary>Formatted frame count for UI display.</summary>
        public string FormattedFrameCount => $"{CurrentFrameCount} frames";

        private MainViewModel? _mainViewModel;

        /// <summary>
        /// Owning application view-model; supplies orientation, refresh rate and project status.
        /// </summary>
        public MainViewModel? MainViewModel
        {
            get => _mainViewModel;
            set
            {
                // Assigning the same instance does nothing. Otherwise the handler moves from the
                // old owner to the new one and the header is re-evaluated.
                if (ReferenceEquals(_mainViewModel, value)) return;
                if (_mainViewModel != null)
                    _mainViewModel.PropertyChanged -= OnMainViewModelPropertyChanged;
                _mainViewModel = value;
                if (_mainViewModel != null)
                    _mainViewModel.PropertyChanged += OnMainViewModelPropertyChanged;
                OnPropertyChanged(nameof(MainViewModel));
                OnPropertyChanged(nameof(ProjectStatusHeader));
            }
        }

        /// <summary>
        /// Uses MainViewModel's rate when it is positive. Otherwise it calls the static detection
        /// on every read, including when there is no MainViewModel.
        /// </summary>
        public int MonitorRefreshRate => (MainViewModel?.MonitorRefreshRate ?? 0) > 0
            ? MainViewModel!.MonitorRefreshRate
            : MainViewModel.DetectMonitorRefreshRate();

        private void OnMainViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only these three names refresh the header. Other MainViewModel changes are ignored
            // here.
            if (e.PropertyName == nameof(MainViewModel.ProjectName) ||
                e.PropertyName == nameof(MainViewModel.IsProjectModified) ||
                e.PropertyName == nameof(MainViewModel.MonitorRefreshRate))
            {
                OnPropertyChanged(nameof(ProjectStatusHeader));
            }
        }

        public string ProjectStatusHeader
        {
            get
            {
                // Example: a project named "Demo" with unsaved changes shows "Demo *". A blank
                // name or a missing owner gives "New Project".
                var main = MainViewModel;
                if (main == null)
                    return "New Project";
                var name = string.IsNullOrWhiteSpace(main.ProjectName) ? "New Project" : main.ProjectName;
                return main.IsProjectModified ? name + " *" : name;
            }
        }

        /// <summary>Convenience alias for XAML bindings that expect a flat VM.</summary>
        public bool IsLandscapeMode
        {
            // Without a MainViewModel this reads landscape true and portrait false, and both
            // setters do nothing.
            get => MainViewModel?.IsLandscapeMode ?? true;
            set
            {
                if (MainViewModel != null && MainViewModel.IsLandscapeMode != value)
                {
                    MainViewModel.IsLandscapeMode = value;
                    OnPropertyChanged(nameof(IsLandscapeMode));
                    OnPropertyChanged(nameof(IsPortraitMode));
                }
            }
        }

        public bool IsPortraitMode
        {
            // Both orientation properties are notified after each write, since MainViewModel holds
            // them as separate values.
            get => MainViewModel?.IsPortraitMode ?? false;
            set
            {
                if (MainViewModel != null && MainViewModel.IsPortraitMode != value)
                {
                    MainViewModel.IsPortraitMode = value;
                    OnPropertyChanged(nameof(IsPortraitMode));
                    OnPropertyChanged(nameof(IsLandscapeMode));
                }
            }
        }

        /// <summary>
        /// Lets the owner push orientation changes, because OnMainViewModelPropertyChanged does not
        /// react to the orientation names.
        /// </summary>
        public void NotifyOrientationChanged()
        {
            OnPropertyChanged(nameof(IsLandscapeMode));
            OnPropertyChanged(nameof(IsPortraitMode));
        }

        /// <summary>Wired by the view: starts/pauses the background playback clock.</summary>
        public event Action? PlayRequested;
        /// <summary>
        /// Like PlayRequested, these are raised for the view. PauseRequested comes from
        /// OnIsPlayingChanged or Pause, while StopRequested and SeekRequested come from Stop and
        /// Seek.
        /// </summary>
        public event Action? PauseRequested;
        public event Action? StopRequested;
        public event Action<TimeSpan>? SeekRequested;
        public event Action? ScrubEnded;
        public event Action<TimeSpan>? MediaTicked;
        public event Action? MediaAdvanced;
        public event Action? MediaSourceOpened;

        /// <summary>
        /// These Raise helpers let code outside this class fire the media events, which C#
        /// otherwise allows only from the declaring class.
        /// </summary>
        public void RaiseMediaTicked(TimeSpan mediaSourceTime) => MediaTicked?.Invoke(mediaSourceTime);

        public void RaiseMediaAdvanced() => MediaAdvanced?.Invoke();

        public void RaiseMediaSourceOpened() => MediaSourceOpened?.Invoke();
        public void RaiseScrubEnded() => ScrubEnded?.Invoke();

        // ── Space 3D Support ─────────────────────────────────────────────

        [ObservableProperty] private bool _is3DAvailable;
        /// <summary>
        /// Current viewport mode string. SetViewportMode switches it between the Native2D and
        /// Space3D values.
        /// </summary>
        [ObservableProperty] private string _activeViewportMode = ViewportModes.Native2D;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSpace3DInteractive))]
        [NotifyPropertyChangedFor(nameof(Is2DActive))]
        private bool _isSpace3DActive;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSpace3DInteractive))]
        [NotifyPropertyChangedFor(nameof(Space3DViewModeLabel))]
        private string _space3DViewMode = ViewportModes.Space3D;

        [ObservableProperty] private double _space3DViewportOpacity;
        [ObservableProperty] private Visibility _space3DViewportVisibility = Visibility.Collapsed;

        public bool IsSpace3DInteractive => IsSpace3DActive;
        public bool Is2DActive => !IsSpace3DActive;

        public string Space3DViewModeLabel =>
            Space3DViewMode == ViewportModes.Space3D ? "3D: Camera Orbit" : "3D: Object Drag";

        /// <summary>
        /// Any mode other than Space3D takes the 2D branch. That branch leaves Is3DAvailable,
        /// Space3DViewMode and the 3D service untouched.
        /// </summary>
        public void SetViewportMode(string mode)
        {
            try
            {
                if (mode == ViewportModes.Space3D)
                {
                    Is3DAvailable = true;
                    ActiveViewportMode = ViewportModes.Space3D;
                    IsSpace3DActive = true;
                    Space3DViewportVisibility = Visibility.Visible;
                    Space3DViewportOpacity = 1.0;
                    Space3DViewMode = ViewportModes.Space3D;
                    Space3DService.Instance.SetViewMode(ViewportModes.Space3D);
                }
                else
                {
                    ActiveViewportMode = ViewportModes.Native2D;
                    IsSpace3DActive = false;
                    Space3DViewportVisibility = Visibility.Collapsed;
                    Space3DViewportOpacity = 0.0;
                }

                // Extra explicit notifications on top of those raised by the generated setters.
                OnPropertyChanged(nameof(ActiveViewportMode));
                OnPropertyChanged(nameof(IsSpace3DInteractive));

                // Reaches MainViewModel through the main window's DataContext rather than the
                // MainViewModel property. It is a no-op when that DataContext is not a
                // MainViewModel.
                var mw = Application.Current.MainWindow?.DataContext as MainViewModel;
                mw?.RequestPreviewUpdate();
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so a failure part-way can leave some of the
                // viewport properties already changed.
                AppLogger.LogError("PreviewViewModel.SetViewportMode failed: " + ex.Message, "PreviewViewModel", ex);
            }
        }

        [RelayCommand]
        public void ToggleSpace3DViewMode()
        {
            try
            {
                // Flips between the two mode strings. The label and the 3D service follow the new
                // value.
                Space3DViewMode = Space3DViewMode == ViewportModes.Space3D
                    ? ViewportModes.Native2D
                    : ViewportModes.Space3D;

                OnPropertyChanged(nameof(IsSpace3DInteractive));
                OnPropertyChanged(nameof(Space3DViewModeLabel));
                Space3DService.Instance.SetViewMode(Space3DViewMode);
            }
            catch (Exception ex)
            {
                AppLogger.LogError("PreviewViewModel.ToggleSpace3DViewMode failed: " + ex.Message, "PreviewViewModel", ex);
            }
        }

        // ── Transport (header · playback bar · timeline) ──────────────────

        [RelayCommand]
        public void TogglePlayPause()
        {
            if (IsPlaying) Pause();
            else Play();
        }

        [RelayCommand]
        public void Play()
        {
            // When already playing, this re-raises PlayRequested directly, because assigning the
            // same IsPlaying value would not run OnIsPlayingChanged.
            if (!IsPlaying)
                IsPlaying = true;
            else
                PlayRequested?.Invoke();
        }

        [RelayCommand]
        public void Pause()
        {
            // The same pattern as Play: PauseRequested is raised directly when already paused.
            if (IsPlaying)
                IsPlaying = false;
            else
                PauseRequested?.Invoke();
        }

        [RelayCommand]
        public void Stop()
        {
            // Order matters: clearing IsPlaying raises PauseRequested if playback was running,
            // then time resets, then StopRequested and a seek to zero follow.
            IsPlaying = false;
            CurrentTime = TimeSpan.Zero;
            StopRequested?.Invoke();
            SeekRequested?.Invoke(TimeSpan.Zero);
        }

        [RelayCommand]
        public void StepForward() => StepFrames(+1);

        [RelayCommand]
        public void StepBackward() => StepFrames(-1);

        /// <summary>
        /// Steps whole frames at <see cref="ProjectFps"/> from the committed playhead and
        /// clamps the result to the project content bounds.
        /// </summary>
        public void StepFrames(long frameDelta)
        {
            // Works in whole frames from the committed timeline playhead. Example at 25 fps: a
            // playhead at 2.0 s plus one frame gives frame 51, which becomes 2.04 s.
            double fps = ProjectFps > 0 ? ProjectFps : 25.0;
            // Step from the committed playhead rather than CurrentTime.
            var basis = Timeline != null ? Timeline.PlayheadPosition : CurrentTime;
            long frame = (long)Math.Round(basis.TotalSeconds * fps) + frameDelta;
            // The frame is clamped to the range [0, end frame]. If the content ends at 10 s at 25
            // fps, steps stop at frame 250. On an empty timeline the end frame is 0, so every step
            // lands on zero.
            if (frame < 0) frame = 0;

            var end = ContentEndTime;
            long endFrame = (long)Math.Round(end.TotalSeconds * fps);
            if (frame > endFrame) frame = endFrame;

            var target = TimeSpan.FromSeconds(frame / fps);
            Seek(target);
        }

        [RelayCommand]
        public void GoToStart()
        {
            Seek(TimeSpan.Zero);
            Timeline?.ScrollPlayheadIntoView();
        }

        [RelayCommand]
        public void GoToEnd()
        {
            // With a timeline this seeks to MaxClipEndTime as reported. Without one it seeks to
            // TotalDuration.
            var end = Timeline != null ? Timeline.MaxClipEndTime : ContentEndTime;
            Seek(end);
            Timeline?.ScrollPlayheadIntoView();
        }

        /// <summary>
        /// With a timeline this is the latest clip end, with non-positive values treated as zero.
        /// Without a timeline it is TotalDuration.
        /// </summary>
        private TimeSpan ContentEndTime =>
            Timeline is { } tl
                ? (tl.MaxClipEndTime > TimeSpan.Zero ? tl.MaxClipEndTime : TimeSpan.Zero)
                : TotalDuration;

        [RelayCommand]
        public void ToggleLoop()
        {
            // Turning looping off leaves the timeline's loop region as it is. Only turning it on
            // sets a region.
            IsLooping = !IsLooping;
            if (IsLooping && Timeline != null)
            {
                // The selection is tried first. If that sets no region, the loop spans from zero
                // to the latest clip end, or failing that to TimelineDuration. An empty timeline
                // with zero duration keeps no region.
                Timeline.SetInOutFromSelection();
                // Fallback: no selection → loop entire timeline.
                if (!Timeline.HasLoopRegion)
                {
                    var anyClips = Timeline.Tracks.SelectMany(t => t.Clips).ToList();
                    if (anyClips.Count > 0)
                    {
                        Timeline.LoopInPosition = TimeSpan.Zero;
                        Timeline.LoopOutPosition = anyClips.Max(c => c.EndTime);
                        Timeline.HasLoopRegion = true;
                    }
                    else if (Timeline.TimelineDuration > TimeSpan.Zero)
                    {
                        Timeline.LoopInPosition = TimeSpan.Zero;
                        Timeline.LoopOutPosition = Timeline.TimelineDuration;
                        Timeline.HasLoopRegion = true;
                    }
                }
            }
        }

        public void Seek(TimeSpan time, bool isScrub = false)
        {
            // Negative times are clamped to zero, and there is no upper clamp here. With isScrub,
            // ScrubEnded is raised after the seek event.
            if (time < TimeSpan.Zero) time = TimeSpan.Zero;
            CurrentTime = time;
            SeekRequested?.Invoke(time);
            if (isScrub)
                RaiseScrubEnded();
        }

    }
}
