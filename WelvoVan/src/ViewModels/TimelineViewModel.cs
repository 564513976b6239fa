/*
 * Keeps timeline editor state in toolkit-observable properties, plain flags and callback fields,
 * and maps pixels-per-second onto a zoom level between zero and one. The generated properties
 * raise change notifications that bindings read, and some also announce derived properties.
 * SyncZoomLevelFromPps reads PixelsPerSecond, clamps it to the allowed range and writes ZoomLevel
 * on a logarithmic scale.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.ViewModels
{
    public partial class TimelineViewModel : ObservableObject
    {
        private bool isInitialized = false;
        /// <summary>
        /// These two bounds fix both ends of the logarithmic zoom scale, so changing either one
        /// shifts every ZoomLevel value.
        /// </summary>
        public const double MinPixelsPerSecond = 0.01;
        public const double MaxPixelsPerSecond = 10000.0;
        /// <summary>
        /// This flag is set only while SyncZoomLevelFromPps writes ZoomLevel, so a call that
        /// arrives during that write returns at once instead of recursing.
        /// </summary>
        private bool isSyncingZoom = false;

        #region Preview Debounce

        private DispatcherTimer? previewDebounceTimer;

        #endregion

        #region Multi-Selection

        private TimelineClip? selectionAnchorClip;

        /// <summary>
        /// The toolkit generates a public HoveredClip property from this field, and it raises
        /// PropertyChanged when the value changes. The other fields marked this way work the same.
        /// </summary>
        [ObservableProperty]
        private TimelineClip? hoveredClip;

        private Action<TimelineClip>? clipActivated;

        [ObservableProperty]
        private bool isScrubbing;

        [ObservableProperty]
        private bool hasMultipleSelection;

        #endregion

        #region Timebase Clock UI Properties

        [ObservableProperty]
        private bool showTimebaseClock;

        #endregion

        #region Toolbar State

        private MainViewModel? mainViewModel;

        #endregion

        #region Zoom Level Helpers

        [ObservableProperty]
        private TimelineRulerUnit rulerUnit = TimelineRulerUnit.Seconds;

        [ObservableProperty]
        private bool showWaveforms;

        #endregion

        #region Clipboard

        private Action? clipboardChanged;

        #endregion

        #region Model-Backed Layers

        [ObservableProperty]
        private bool useModelBackedLayers = true;

        [ObservableProperty]
        private bool isLayerPanelCollapsed;
        [ObservableProperty]
        private bool isLayerHeightLocked;

        #endregion

        #region Loop Points

        /// <summary>
        /// Changing IsLoopEnabled also raises change notifications for LoopDuration and
        /// FormattedLoopDuration, so bindings on those properties recompute.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(LoopDuration))]
        [NotifyPropertyChangedFor(nameof(FormattedLoopDuration))]
        private bool isLoopEnabled;

        private double timelineWidth;

        /// <summary>
        /// Setting ActiveSequence also announces CanCloseTimeline.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanCloseTimeline))]
        private TimelineSequence? activeSequence;

        [ObservableProperty]
        private bool isSequenceLoading;

        [ObservableProperty]
        private double loadProgress;

        private Action<TimelineSequence>? sequenceOpened;

        private Action<TimelineSequence>? sequenceSaved;
        private Action<TimelineSequence>? sequenceClosed;
        private Action<TimelineSequence>? sequenceDeleted;

        private bool isSwitchingSequence = false;

        [ObservableProperty]
        private bool isDirty;
        #endregion

        private Action<TimeSpan>? seekRequested;

        private Action? pendingTimelineFocusAction;

        private Action? refreshRequested;

        private Action? playRequested;

        private TimelineClip? lastSelectedClip;

        private Action? pauseRequested;

        private Action? stopRequested;
        private Action<TimelineClip>? removeRequested;
        private Action? undoStateChanged;
        private Action? layersChanged;
        private Action? selectionChanged;
        private long lastPreviewTicks = 0L;
        private readonly Comparison<TimelineClip> clipStartComparison;

        private bool isDragging;

        private bool isTrimming;

        private bool isRippleEditing;
        private bool isBatchUpdating = false;

        private IUndoRedoService undoRedoService;
        private bool isApplyingUndo;

        private bool isApplyingRedo;
        public const string NormalGroupColor = "#888888";
        private ClipSnapshot? dragStartSnapshot;
        private PendingRippleSession? pendingRipple;
        private TimelineSpaceSnapshot? spaceSnapshot;
        private Action<TimelineClip>? clipEditRequested;

        [ObservableProperty]
        private double playheadX = 0;

        private TimelineLayer? anchorLayer;

        private const double SnapThresholdPixels = 2.0;
        private TimeSpan? cachedDiagramZoneDuration;
        private TimeSpan? loopStartTime;

        private TimeSpan? loopEndTime;

        public void SyncZoomLevelFromPps()
        {
            if (isSyncingZoom) return;
            // The finally block clears the flag even if assigning ZoomLevel throws, so later calls
            // are not locked out.
            isSyncingZoom = true;
            try
            {
                const double min = MinPixelsPerSecond;
                const double max = MaxPixelsPerSecond;
                // Clamping first keeps pps / min at or above 1, so the logarithm below is never
                // negative or undefined for zero or negative input.
                double pps = System.Math.Clamp(PixelsPerSecond, min, max);
                // This is the fraction of the way along the log scale. With pps 1, log(100) /
                // log(1000000) is 2/6, about 0.333. A pps of 0.01 gives 0 and a pps of 10000 gives
                // 1, and the outer clamp keeps the result within 0 to 1.
                ZoomLevel = System.Math.Clamp(
                    System.Math.Log(pps / min) / System.Math.Log(max / min), 0, 1);
            }
            finally { isSyncingZoom = false; }
        }
    }
}
