/*
 * Builds the main editor view model: the constructor reads saved settings, creates the media pool,
 * timeline, preview and inspector view models, links them to each other and subscribes to their
 * events, then starts the playback timer, the audio mixer thread and the autosave timer. Most
 * handlers record which panel last held a selection and which kind of item a delete should target.
 * Any clip edit clears the preview caches, redraws at the playhead, pushes audio and queues one
 * deferred pass that updates media-usage flags and pre-decodes segments. An empty-to-non-empty
 * timeline triggers a single automatic save, into a temp folder if the project has no path yet.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Services.AudioEngine;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace WelvoVan.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Fixed at 16 slots. _segmentPresence is zeroed on every clip edit.
        /// </summary>
        private ulong[] _nativeSignatures = new ulong[16];
        private bool[] _segmentPresence = new bool[16];
        private int[] _activeSegmentBegins = new int[16];
        private readonly HashSet<int> _activeSegmentIndices = new();
        private readonly Dictionary<string, int> _segmentIndexByKey = new();
        /// <summary>
        /// Both key maps and _clipPathCache are emptied on every clip edit, so they never outlive
        /// the clip layout they were built from.
        /// </summary>
        private readonly Dictionary<string, int> _segmentFrameByKey = new();
        private readonly NestedTimelineExpander _nestedExpander = new();
        private string _lastPreviewSignature = string.Empty;
        private string _lastAudioSignature = string.Empty;
        private string _lastLayoutSignature = string.Empty;
        private string _lastOverlaySignature = string.Empty;
        private string _lastStatusSignature = string.Empty;
        private DateTime _lastPreviewUpdateTime = DateTime.MinValue;
        /// <summary>
        /// Sentinel starting values: -1 and MinValue lie outside any real playhead second, frame
        /// number or timestamp.
        /// </summary>
        private double _lastPreviewSeconds = -1d;

        [ObservableProperty] private string _backgroundProcessText = LOC.MainViewModel_ReadyLabel;
        [ObservableProperty] private string _exportPreset = LOC.MainViewModel_Original;
        [ObservableProperty] private string _previewResolutionPolicy = LOC.MainViewModel_Original;
        /// <summary>
        /// Records which kind of item a delete should target. The selection and focus handlers in
        /// the constructor overwrite it with the kind of item that was last selected.
        /// </summary>
        [ObservableProperty] private DeleteTargetMemory _deleteMemory = DeleteTargetMemory.TimelineClips;

        private TimeSpan _lastPushedAudioPosition = TimeSpan.MinValue;
        private long _lastRenderedFrame = -1L;
        private DateTime _lastAutoSaveTime = DateTime.MinValue;
        private readonly TimeSpan _autoSaveMinimumInterval = TimeSpan.FromMinutes(5);
        private DateTime _lastTelemetryTime = DateTime.MinValue;
        private string _lastActiveClipKey = string.Empty;
        private IReadOnlyList<TimelineClip> _lastActiveClips = Array.Empty<TimelineClip>();
        private readonly Dictionary<Guid, string> _clipPathCache = new();

        [ObservableProperty] private string _theme = LOC.MainViewModel_Theme_Classic;
        [ObservableProperty] private bool _isLinked = true;
        [ObservableProperty] private bool _isStandardPreviewLayout = true;
        [ObservableProperty] private bool _isStandardTheme = true;
        [ObservableProperty] private string _selectedOverlayTab = string.Empty;

        private readonly List<TimelineClip> _interactiveClipSyncSource = new();
        private readonly List<TimelineLayer> _interactiveTrackSyncSource = new();
        private readonly List<TimelineLayer> _interactiveTrackSourceList = new();
        private DateTime _lastLinkAlphaLoadTemplateScanUtc = DateTime.Now;

        public MainViewModel(IFFmpegService ffmpegService, IDialogService dialogService, ISettingsService settingsService, IUndoRedoService undoRedoService = null)
        {
            // A missing undo/redo service is replaced with a fresh one, so this view model always
            // has one.
            _undoRedoService = undoRedoService ?? new UndoRedoService();
            _settingsService = settingsService;
            _dialogService = dialogService;

            string layoutPosition = _settingsService.CurrentSettings.PreviewLayoutPosition ?? "";
            _isStandardPreviewLayout = layoutPosition != "";
            _isAlternatePreviewLayout = layoutPosition == "";

            string theme = _settingsService.CurrentSettings.Theme ?? "";
            _isStandardTheme = theme != "";
            _isLightTheme = theme == "";
            // The theme is applied before any child view model is created.
            ThemeManager.ApplyTheme(_isLightTheme ? AppTheme.Light : AppTheme.Dark);

            _mediaPoolViewModel = new MediaPoolViewModel(ffmpegService, dialogService);
            // Proxy creation is switched on every time, whatever the saved settings say.
            MediaPool.IsCreateProxiesEnabled = true;
            MediaPool.ViewMode = _settingsService.CurrentSettings.MediaPoolViewMode;
            // Every view-mode change is written to settings and saved at once.
            MediaPool.ViewModeChangedCallback = mode =>
            {
                _settingsService.CurrentSettings.MediaPoolViewMode = mode;
                _settingsService.Save();
            };

            // The timeline must exist before the inspector, which takes it as a constructor
            // argument. A saved layer height of zero or less falls back to 80; for example 0 gives
            // 80 and 120 stays 120.
            _timelineViewModel = new TimelineViewModel
            {
                UndoRedoService = UndoRedo,
                ProjectFps = ProjectFps,
                DefaultLayerHeight = _settingsService.CurrentSettings.DefaultLayerHeight > 0d ? _settingsService.CurrentSettings.DefaultLayerHeight : 80d,
                TimelineThumbnailMode = _settingsService.CurrentSettings.TimelineThumbnailMode
            };
            // This sets a static default, so every Timecode user in the process shares the project
            // frame rate.
            Timecode.DefaultFps = ProjectFps;

            _previewViewModel = new PreviewViewModel
            {
                CanvasWidth = ProjectWidth,
                CanvasHeight = ProjectHeight,
                ProjectFps = ProjectFps,
                PreviewQuality = PreviewQualityMode.Optimized
            };

            // The size lambda reads Preview.CanvasWidth and Preview.CanvasHeight on each call.
            // Later canvas changes are therefore seen without rebuilding the inspector.
            _inspectorViewModel = new InspectorViewModel(Timeline, OnClipTransformChanged, () => (Preview.CanvasWidth, Preview.CanvasHeight), _settingsService)
            {
                UndoRedoService = UndoRedo
            };

            Preview.Inspector = Inspector;
            // The delete target moves to keyframes only when some keyframe is selected; clearing
            // the keyframe selection leaves it unchanged.
            Inspector.KeyframeSelectionChanged += () =>
            {
                if (Inspector.HasAnySelectedKeyframes())
                {
                    LastActiveSelectionPanel = ActiveSelectionPanel.Keyframes;
                    DeleteMemory = DeleteTargetMemory.Keyframes;
                }
            };

            Preview.Timeline = Timeline;
            Preview.MainViewModel = this;
            Timeline.MainViewModel = this;
            Timeline.PlaybackSpeed = PlaybackSpeed;
            UndoRedo.StateChanged += OnUndoRedoStateChanged;

            MediaPool.UndoRedoService = UndoRedo;
            MediaPool.Timeline = Timeline;
            MediaPool.ProjectWidth = ProjectWidth;
            MediaPool.ProjectHeight = ProjectHeight;
            MediaPool.ProjectFps = ProjectFps;
            MediaPool.MediaDoubleClicked += OnMediaDoubleClicked;
            MediaPool.MediaSelectionAddRequested += OnMediaSelectionAddRequested;
            MediaPool.MatchProjectSettingsRequested += SetProjectSettingsFromMedia;
            MediaPool.MediaItems.CollectionChanged += (s, e) => UpdateMediaPoolTimelineUsage();
            MediaPool.MediaItemsRemovalRequested += OnMediaItemsRemovalRequested;
            // Selection and focus in the pool both mark the pool as the active panel. The delete
            // target becomes MediaClip only when some item is selected.
            MediaPool.PoolSelectionChanged += () =>
            {
                LastActiveSelectionPanel = ActiveSelectionPanel.MediaPool;
                if (MediaPool.MediaItems.Any(m => m.IsSelected) || MediaPool.SelectedMediaItem != null)
                {
                    DeleteMemory = DeleteTargetMemory.MediaClip;
                }
            };
            MediaPool.PanelFocusRequested += () =>
            {
                LastActiveSelectionPanel = ActiveSelectionPanel.MediaPool;
                if (MediaPool.MediaItems.Any(m => m.IsSelected) || MediaPool.SelectedMediaItem != null)
                {
                    DeleteMemory = DeleteTargetMemory.MediaClip;
                }
            };
            // Every sequence counts, nests included, so media used only elsewhere is not taken for unused.
            MediaPool.TimelineUsageProvider = () => Timeline.TracksOfAllSequences
                .SelectMany(t => t.Clips)
                .Where(c => c.MediaItem != null && !string.IsNullOrEmpty(c.MediaItem.FilePath))
                .Select(c => c.MediaItem.FilePath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            MediaPool.OpenProjectRequested += async (s, e) => await OpenProjectAsync(null);

            ProxyService.ProxyCompleted += OnProxyCompleted;

            Timeline.PlayheadMoved += OnTimelinePlayheadMoved;
            Timeline.ScrubEnded += OnTimelineScrubEnded;
            // While the timeline is restoring a selection, the panel and delete-target bookkeeping
            // is skipped, but OnTimelineSelectionChanged still runs.
            Timeline.SelectionChanged += () =>
            {
                if (!Timeline.IsRestoringSelection)
                {
                    LastActiveSelectionPanel = ActiveSelectionPanel.Timeline;
                    if (Timeline.Tracks.Any(t => t.IsSelected || t.Clips.Any(c => c.IsSelected)) || Timeline.SelectedClip != null)
                    {
                        DeleteMemory = DeleteTargetMemory.TimelineClips;
                    }
                }
                OnTimelineSelectionChanged();
            };
            Timeline.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "" && !Timeline.IsPlaying && Preview.IsPlaying)
                {
                    Preview.Pause();
                }
            };
            Timeline.TrackSelectionChanged += () =>
            {
                if (Timeline.Tracks.Any(t => t.IsSelected))
                {
                    LastActiveSelectionPanel = ActiveSelectionPanel.Timeline;
                    DeleteMemory = DeleteTargetMemory.LayerHeader;
                }
            };
            // Selected tracks take precedence: if any track is selected, the early return keeps a
            // clip selection from turning the target back to TimelineClips.
            Timeline.PanelFocusRequested += () =>
            {
                LastActiveSelectionPanel = ActiveSelectionPanel.Timeline;
                if (Timeline.Tracks.Any(t => t.IsSelected))
                {
                    DeleteMemory = DeleteTargetMemory.LayerHeader;
                    return;
                }
                if (Timeline.Tracks.Any(t => t.Clips.Any(c => c.IsSelected)) || Timeline.SelectedClip != null)
                {
                    DeleteMemory = DeleteTargetMemory.TimelineClips;
                }
            };
            Timeline.ClipModified += OnTimelineClipModified;
            Timeline.ClipPreviewRefreshRequested += OnClipPreviewRefreshRequested;
            Timeline.ClipOpacityChanged += OnClipOpacityChanged;

            SliderBehaviors.DragEnded += OnInspectorSliderDragEnded;

            MediaPool.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "")
                {
                    if (MediaPool.SelectedMediaItem != null || MediaPool.MediaItems.Any(m => m.IsSelected))
                    {
                        LastActiveSelectionPanel = ActiveSelectionPanel.MediaPool;
                    }
                }
            };

            Preview.PlayRequested += OnPlayRequested;
            Preview.PauseRequested += OnPauseRequested;
            Preview.StopRequested += OnStopRequested;
            Preview.SeekRequested += OnPreviewSeekRequested;
            Preview.PropertyChanged += OnPreviewPropertyChanged;

            // The tick interval is one frame. At 30 fps that is about 33.3 ms, and a non-positive
            // fps falls back to 25 fps, giving 40 ms. Render priority lets ticks run before
            // lower-priority dispatcher work.
            _playbackAdvanceTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromSeconds(1d / (ProjectFps > 0d ? ProjectFps : 25d))
            };
            _playbackAdvanceTimer.Tick += OnFreePlayTick;

            MonitorRefreshRate = DetectMonitorRefreshRate();
            PreviewTelemetry.Instance.TargetFps = ProjectFps > 0d ? ProjectFps : 25d;

            _audioMixerEngine = new AudioMixerEngine(FFmpegService.FFmpegExecutablePath);
            _audioMixerEngine.StartBackgroundThread();

            ApplyPreferences();

            AppLogger.LogInfo($"{MonitorRefreshRate}{ProjectFps}", "");

            _autoSaveTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMinutes(Math.Clamp(_settingsService.CurrentSettings.AutoSaveIntervalMinutes, 1, 120))
            };
            _autoSaveTimer.Tick += (s, _) => AutoSaveTick(s);
            _autoSaveTimer.Start();

            // Peak service events can arrive off the UI thread, so they are passed to the
            // dispatcher. With no Application.Current the null-conditionals drop them.
            AudioPeakService.Instance.QueueStatusChanged += (isBusy, name, progress) =>
            {
                Application.Current?.Dispatcher?.InvokeAsync(() => UpdatePeakQueueStatus(isBusy, name, progress));
            };
            AudioPeakService.Instance.PeakCompleted += (filePath, peaks) =>
            {
                Application.Current?.Dispatcher?.InvokeAsync(() => ApplyCompletedPeaks(filePath, peaks));
            };

            // A sequence switch refreshes the usage flags and nest items. It then feeds the
            // current playhead through the playhead handler so the preview follows the new
            // sequence.
            Timeline.ActiveTimelineChanged += seq =>
            {
                UpdateMediaPoolTimelineUsage();
                MediaPool.SyncNestItems(Timeline.Timelines);
                OnTimelinePlayheadMoved(Timeline.PlayheadPosition);
            };
            Timeline.TimelineCreated += _ => MediaPool.SyncNestItems(Timeline.Timelines);
            Timeline.TimelineClosed += _ => MediaPool.SyncNestItems(Timeline.Timelines);
            Timeline.TimelineMetadataChanged += _ => MediaPool.SyncNestItems(Timeline.Timelines);

            // This runs after every handler above is subscribed, so any events it raises reach
            // them. The explicit sync afterwards makes the pool's nest items match even without
            // such an event.
            Timeline.InitializeDefaultTimeline();
            MediaPool.SyncNestItems(Timeline.Timelines);

            AppLogger.EntryLogged += OnAppLogEntry;
            SubscribeDirtyTracking();
        }

        /// <summary>
        /// Turns log entries into a one-line activity text. Debug and Fatal entries are ignored.
        /// </summary>
        private void OnAppLogEntry(object sender, AppLogger.LogEntry e)
        {
            string category = string.IsNullOrWhiteSpace(e.Category) ? "" : e.Category.ToUpperInvariant();
            if (e.Level == LogLevel.Debug || e.Level == LogLevel.Fatal)
            {
                return;
            }

            // Line breaks become spaces so the text stays on one line, and it is cut to 220
            // characters; a 300-character message keeps its first 220.
            string message = e.Message.Replace('\n', ' ').Replace('\r', ' ').Trim();
            if (message.Length > 220)
            {
                message = message.Substring(0, 220);
            }

            Dispatcher dispatcher = Application.Current?.Dispatcher;
            // With no dispatcher, or when already on the UI thread, the property is set directly.
            // From other threads it is queued with InvokeAsync.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                LatestActivity = category + message;
                return;
            }
            dispatcher.InvokeAsync(() => LatestActivity = category + message);
        }

        /// <summary>
        /// Picks media items in three fallback steps, taking the first step that finds any:
        /// selected timeline clips with audio, then selected pool items that are audio or have an
        /// audio stream, then every timeline clip with audio. Each chosen item gets a rebuild
        /// request.
        /// </summary>
        [RelayCommand]
        public void RebuildAudioPeaks()
        {
            // A set, so several clips of the same media item queue only one rebuild.
            var items = new HashSet<MediaItem>();

            foreach (TimelineClip clip in Timeline.Tracks.SelectMany(t => t.Clips).Where(c => c.IsSelected && (c.HasAudioPresence || c.IsAudioClip)).ToList())
            {
                if (clip.MediaItem != null)
                {
                    items.Add(clip.MediaItem);
                }
            }

            // For example, with no clips selected but two audio items selected in the pool, the
            // second step supplies those two and the third step is skipped.
            if (items.Count == 0)
            {
                foreach (MediaItem item in MediaPool.MediaItems.Where(m => m.IsSelected && (m.Type == MediaType.Audio || m.HasAudioStream)).ToList())
                {
                    items.Add(item);
                }
            }

            if (items.Count == 0)
            {
                foreach (TimelineClip clip in Timeline.Tracks.SelectMany(t => t.Clips).Where(c => c.HasAudioPresence || c.IsAudioClip).ToList())
                {
                    if (clip.MediaItem != null)
                    {
                        items.Add(clip.MediaItem);
                    }
                }
            }

            if (items.Count == 0)
            {
                StatusMessage = "";
                return;
            }

            // The status shows the number of items queued.
            StatusMessage = $"{items.Count}";
            foreach (MediaItem item in items)
            {
                AudioPeakService.Instance.RebuildPeaksAsync(item.FilePath, item, item.Duration.TotalSeconds);
            }
        }

        /// <summary>
        /// Handles two groups of preview properties. The first sends the audio monitor mode and
        /// normalize target to the mixer engine, then returns. The second clears the native
        /// signature and redraws the frame at the playhead.
        /// </summary>
        private void OnPreviewPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            string propertyName = e.PropertyName;
            if (propertyName == "" || propertyName == "")
            {
                _audioMixerEngine.SetMonitorMode(Preview.AudioMonitorMode);
                _audioMixerEngine.SetNormalizeTargetDb(Preview.AudioNormalizeTargetDb);
                return;
            }

            if (e.PropertyName == "" || e.PropertyName == "")
            {
                InvalidateNativeSignature(false);
                UpdatePreviewForPlayhead(Timeline.PlayheadPosition, false, false);
            }
        }

        /// <summary>
        /// Flags each pool item whose file path is used by a clip in Timeline.Tracks. Paths are
        /// compared without regard to case.
        /// </summary>
        public void UpdateMediaPoolTimelineUsage()
        {
            // This reads Timeline.Tracks, whereas TimelineUsageProvider above reads
            // TracksOfAllSequences.
            HashSet<string> usedPaths = Timeline.Tracks
                .SelectMany(t => t.Clips)
                .Where(c => c.MediaItem != null && !string.IsNullOrEmpty(c.MediaItem.FilePath))
                .Select(c => c.MediaItem.FilePath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (MediaItem item in MediaPool.MediaItems)
            {
                item.IsOnTimeline = usedPaths.Contains(item.FilePath);
            }
        }

        /// <summary>
        /// Runs after any clip change. The caches are cleared before UpdatePreviewForPlayhead, so
        /// the redraw rebuilds from the edited clips instead of reusing stale segment, path or
        /// signature data. The slower usage and pre-decode work is pushed to a deferred pass.
        /// </summary>
        private void OnTimelineClipModified()
        {
            TryAutoSaveOnFirstClip();
            MediaPool.SyncNestItems(Timeline.Timelines);
            _nestedExpander.Invalidate();
            NestHoverScrubService.Invalidate();
            _clipPathCache.Clear();
            _segmentIndexByKey.Clear();
            _segmentFrameByKey.Clear();
            InvalidateNativeSignature(false);
            Array.Clear(_segmentPresence, 0, _segmentPresence.Length);
            UpdatePreviewForPlayhead(Timeline.PlayheadPosition, false, false);
            PushAudioSnapshot(Timeline.PlayheadPosition, true);
            ScheduleDeferredClipMaintenance();
        }

        /// <summary>
        /// Coalesces repeated requests into one background dispatcher pass while a pass is pending.
        /// With no dispatcher, the work runs at once on the calling thread.
        /// </summary>
        private void ScheduleDeferredClipMaintenance()
        {
            if (_clipMaintenanceQueued)
            {
                return;
            }

            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                UpdateMediaPoolTimelineUsage();
                PreDecodeTimelineSegments();
                return;
            }

            _clipMaintenanceQueued = true;
            dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // The flag is cleared before the work runs, so an edit made during the pass can
                // queue another one.
                _clipMaintenanceQueued = false;
                try
                {
                    UpdateMediaPoolTimelineUsage();
                    PreDecodeTimelineSegments();
                }
                catch (Exception ex)
                {
                    AppLogger.LogWarning(ex.Message, "", null);
                }
            }));
        }

        /// <summary>
        /// If counting the clips throws, the method returns early and leaves the stored count
        /// unchanged.
        /// </summary>
        private void TryAutoSaveOnFirstClip()
        {
            int clipCount = 0;
            try
            {
                clipCount = Timeline.Tracks.Sum(t => t.Clips.Count);
            }
            catch
            {
                return;
            }

            // A first clip is a change from zero clips to more than zero. For example, 0 to 1
            // counts, but 1 to 2 does not. The count is stored on every call, so emptying the
            // timeline and adding a clip counts again, but _firstClipAutoSaved still limits the save to once until
            // ResetFirstClipAutoSave runs.
            bool isFirstClip = _lastTimelineClipCount == 0 && clipCount > 0;
            _lastTimelineClipCount = clipCount;

            // Three conditions must all hold: no first-clip save has run yet, the count just rose
            // from zero, and saving is not suppressed.
            if (!_firstClipAutoSaved & isFirstClip && !_suppressFirstClipAutoSave)
            {
                // A project without a path gets a timestamped file name in a WelvoVan\Unsaved
                // folder under the user temp path. The folder is created if it is missing.
                if (string.IsNullOrEmpty(ProjectFilePath))
                {
                    string folder = Path.Combine(Path.GetTempPath(), "WelvoVan", "Unsaved");
                    Directory.CreateDirectory(folder);
                    ProjectFilePath = Path.Combine(folder, $"autosave_{DateTime.Now:yyyyMMdd_HHmmss}{Localization.AppResources.ProjectFileExtension}");
                }

                // The flag is set before the save starts, so edits made while saving cannot start
                // a second first-clip save.
                _firstClipAutoSaved = true;
                AppLogger.LogInfo(ProjectName, "");
                SaveProjectAsync();
            }
        }

        /// <summary>
        /// The caller passes the current clip count. A project loaded with clips then starts from
        /// that count, so its first edit does not look like a change from zero.
        /// </summary>
        private void ResetFirstClipAutoSave(int existingClipCount = 0)
        {
            _firstClipAutoSaved = false;
            _lastTimelineClipCount = existingClipCount;
        }

        private void OnClipPreviewRefreshRequested()
        {
            UpdatePreviewForPlayhead(Timeline.PlayheadPosition, false, false);
        }

        /// <summary>
        /// Re-computes opacity only for preview layers bound to this clip. The result is clip
        /// opacity × track factor × fade factor, clamped to 0–1.
        /// </summary>
        private void OnClipOpacityChanged(TimelineClip clip)
        {
            if (Preview == null || clip == null)
            {
                return;
            }

            for (int i = 0; i < Preview.VisualLayers.Count; i++)
            {
                PreviewVisualLayer layer = Preview.VisualLayers[i];
                if (layer.BoundClip == clip)
                {
                    // A muted track gives 0 and hides the layer. A track index outside the list
                    // gives 1. For example, opacity 0.8 with fade 0.5 on an unmuted track gives
                    // 0.4.
                    double trackFactor = clip.TrackIndex >= 0 && clip.TrackIndex < Timeline.Tracks.Count && Timeline.Tracks[clip.TrackIndex].IsMuted ? 0d : 1d;
                    double fadeFactor = ComputeClipFadeFactor(clip, Timeline.PlayheadPosition);
                    layer.Opacity = Math.Clamp(clip.Opacity * trackFactor * fadeFactor, 0d, 1d);
                }
            }
        }
    }
}
