using System.Collections.Generic;

namespace WelvoVan.Models
{
    /// <summary>
    /// Plain settings bag that is saved and reloaded between sessions. Every property has a public
    /// getter and setter so a serializer can round-trip it, and the initializers are the values a
    /// fresh install starts with.
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// No initializer, so this starts at the enum's zero member. Reordering that enum changes
        /// the default view mode.
        /// </summary>
        public MediaPoolViewMode MediaPoolViewMode { get; set; }
        /// <summary>
        /// Starts true, so a fresh install opens maximized. The width and height below then apply
        /// only once the window is restored.
        /// </summary>
        public bool IsMaximized { get; set; } = true;
        public double WindowWidth { get; set; } = 1400;
        public double WindowHeight { get; set; } = 900;
        public double MediaPoolWidth { get; set; } = 320;
        public double InspectorWidth { get; set; } = 400;

        /// <summary>
        /// Preferred height ratio for the top preview/media browser row (above the splitter gripper),
        /// stored as a ratio of the timeline splitter <c>ActualHeight</c> (see <c>UpdatePanelHeights</c>).
        /// </summary>
        public double TopSectionHeightRatio { get; set; } = 1.0;
        /// <summary>
        /// Paired with TopSectionHeightRatio, whose default is 1.0. With these defaults the
        /// timeline row gets 1.2 / 2.2 of the split, about 55%, on the assumption that the two
        /// ratios are weighed against each other.
        /// </summary>
        public double TimelineHeightRatio { get; set; } = 1.2;
        public double TimelineZoom { get; set; } = 50;
        public bool SnapToGrid { get; set; } = true;
        /// <summary>
        /// Landscape and portrait are separate flags rather than one value. The defaults keep
        /// exactly one of them true, and whatever writes them has to keep that pairing.
        /// </summary>
        public bool IsLandscapeMode { get; set; } = true;
        public bool IsPortraitMode { get; set; } = false;
        /// <summary>
        /// Free-form string matched by name, so renaming the value it is compared against silently
        /// resets the preference.
        /// </summary>
        public string PreviewLayoutPosition { get; set; } = "BottomLeft";
        public const string PreviewLayoutCenter = "Center";

        // Timeline colours that a theme switch resets to, one set per theme (Black is the dark one).
        public const string DefaultCrossfadeBoxColorBlack = "#FFC04A", DefaultCrossfadeBoxColorBlue = "#FFFFFF";
        public const string DefaultEnvelopeLineColorBlack = "#00E0D0", DefaultEnvelopeLineColorBlue = "#FFC04A";
        public const string DefaultSpeedIndicatorColorBlack = "#000000", DefaultSpeedIndicatorColorBlue = "#FFFFFF";
        public const string DefaultAudioVolumeLineColorBlack = "#FFFFFF", DefaultAudioVolumeLineColorBlue = "#FFC04A";
        public string Theme { get; set; } = "Dark";
        public bool UseNativeEngine { get; set; } = true;
        /// <summary>
        /// No initializer, so the default is the enum's zero member.
        /// </summary>
        public PreviewQualityMode PreviewQuality { get; set; }
        /// <summary>
        /// Interval in whole minutes. Nothing here keeps it from being zero or negative.
        /// </summary>
        public int AutoSaveIntervalMinutes { get; set; } = 5;
        public bool IsFullScreen { get; set; } = false;

        public double DefaultLayerHeight { get; set; } = 80;
        public string LastUsedMaskTool { get; set; } = "Rectangle";

        /// <summary>
        /// Multiplier applied uniformly on top of the per-media-type base heights
        /// (Audio 60 / Video 90 / Image 100). Drag the timeline gridlines between
        /// layers to adjust.
        /// </summary>
        public double LayerHeightScale { get; set; } = 1.0;

        /// <summary>
        /// Set explicitly rather than left at the enum's zero member.
        /// </summary>
        public TimelineThumbnailMode TimelineThumbnailMode { get; set; } = TimelineThumbnailMode.HeadFrame;

        /// <summary>
        /// Starts empty, never null, for a fresh install. A loaded file can still replace the whole
        /// list.
        /// </summary>
        public List<RecentProject> RecentProjects { get; set; } = new();

        /// <summary>
        /// Stored by effect name, so any renamed effect drops out of the pinned list. A serializer
        /// that adds to an existing list instead of replacing it would keep these three defaults
        /// alongside the loaded names.
        /// </summary>
        public List<string> PinnedEffectNames { get; set; } = new List<string>
        {
            "Gaussian_Blur",
            "Brightness_Contrast",
            "Color_Balance"
        };
        /// <summary>
        /// Stored in seconds, not frames. At 60 fps, 0.5 s is 30 frames, and at 25 fps it is 12.5,
        /// so the frame count depends on the project rate.
        /// </summary>
        public double DefaultCrossfadeDuration { get; set; } = 0.5; // seconds, 30-frame default at 60fps

        public double DefaultFadeInDuration { get; set; } = 0.5; // seconds
        public double DefaultFadeOutDuration { get; set; } = 0.5; // seconds

        /// <summary>
        /// Transition defaults use named constants so the stored strings stay in step with the
        /// names the transitions are looked up by.
        /// </summary>
        public string DefaultCrossfadeTransition { get; set; } = ColorTransitionNames.NoColor;
        public string DefaultFadeInTransition { get; set; } = ColorTransitionNames.NoColor;
        public string DefaultFadeOutTransition { get; set; } = ColorTransitionNames.NoColor;
        public string DefaultTransitionEasing { get; set; } = TransitionEasingNames.Linear;

        /// <summary>
        /// Hex RGB string. Opacity is kept apart from it in the 0 to 1 range, so 0.35 is 35%.
        /// </summary>
        public string CrossfadeBoxColor { get; set; } = "#FFC04A";
        public double CrossfadeBoxOpacity { get; set; } = 0.35;
        public double CrossfadeBoxBorderThickness { get; set; } = 1.0;

        public string EnvelopeLineColor { get; set; } = "#00E0D0";

        // Crossfade behavior
        public bool SnapFadeHandlesToDefault { get; set; } = false;  // off by default
        /// <summary>
        /// Independent of the fade-handle snap above. Either one can be on without the other.
        /// </summary>
        public bool AutoCrossfadeOnOverlap { get; set; } = true;

        // Crossfade box visual toggles
        public bool ShowCrossfadeDurationBadge { get; set; } = true;
        public bool ShowTransitionNamePlate { get; set; } = true;

        // Clip appearance — thumbnails / waveform
        public bool ShowTimelineThumbnails { get; set; } = true;
        /// <summary>
        /// No initializer, so it starts at the enum's zero member.
        /// </summary>
        public ThumbnailFillMode ThumbnailFillMode { get; set; }
        /// <summary>
        /// Fraction of the clip height given to thumbnails. At 0.7, a 90-unit video layer gets a
        /// 63-unit thumbnail strip.
        /// </summary>
        public double ThumbnailHeightRatio { get; set; } = 0.7;

        /// <summary>
        /// When enabled, the timeline keeps a per-(Path,FrameStep) JPEG filmstrip cache
        /// and splices every retained frame into the cell with no symmetric crop, so
        /// right-stretching a still shows progressively more of the artwork (Resolve-style).
        /// Stills are encoded from a MapRead/CopyResource staging readback (see
        /// D3D11NativeRenderer.RequestEncodedFrame), avoiding the D3D9 lock/unlock hazard;
        /// the cache prewarms every still on project load so stretching never decodes.
        /// Off falls back to renderer-generated TimelineThumbs with a cache-crop.
        /// </summary>
        public bool EnableFilmstripGeneration { get; set; } = true;

        // Speed-change visual indicator: baked-in diagonal stripes that overlay the
        // thumbnail rectangle's coordinate space (so they pan/zoom with the thumbnails
        // and never occupy a reserved strip outside them). Use the Speed Intervals view
        // to compare source clumps before stretching.
        public bool ShowSpeedIndicator { get; set; } = true;
        /// <summary>
        /// Hex RGB string, black by default.
        /// </summary>
        public string SpeedIndicatorColor { get; set; } = "#000000";
        public double SpeedIndicatorThickness { get; set; } = 1.5; // Multiplier applied to SpeedIndicatorBaseThickness.
        /// <summary>
        /// No initializer, so this starts at 0, below the 1.0 baseline described here. Code reading
        /// it has to cope with zero.
        /// </summary>
        public double SpeedIndicatorWavelength { get; set; } // Repeat distance of the diagonal pattern. 1.0 = baseline (tightest spacing), higher = more spread out (fewer stripes).
        public bool ShowSpeedBadge { get; set; } = true;

        /// <summary>
        /// When true, occlusion editors render clip names (markers, versions, shared timeline
        /// markers). When false, all clip-name text on the timeline is hidden. Renamed from
        /// the older ShowMarkerNames in v8 — old settings.json silently loses the value
        /// (preference falls back to default), matching prior Show*-rename precedent.
        /// </summary>
        public bool ShowClipName { get; set; } = true;

        /// <summary>
        /// Format used for the timeline ruler tick labels. <see cref="Frames"/> shows the
        /// integer frame count (0, 1, 2, …); <see cref="Seconds"/> shows the elapsed time
        /// composition-relative as <c>s.fff</c>. The hosted <c>TimelineWaveformOverlay</c>
        /// has always used the seconds form for its audio-rows pass; switching this to
        /// <see cref="Seconds"/> makes the main ruler match.
        /// </summary>
        public TimelineRulerUnit TimelineRulerUnit { get; set; }

        /// <summary>
        /// When playback is rolling, the timeline auto-scrolls horizontally so the playhead
        /// stays visible. Disable for "stationary playhead, scrolling content" screen-share
        /// behavior. Toggle is bound to Spacebar in
        /// <see cref="WelvoVan.ViewModels.TimelineWindowViewModel.KeyDown"/>.
        /// </summary>
        public bool FollowPlayheadWhilePlaying { get; set; } = true;

        /// <summary>
        /// Master snap-engine switch. When <c>false</c> clip-edge / playhead / marker snap
        /// is bypassed entirely (subject to the existing Alt-to-disable-while-drag and
        /// frame-snap fallbacks — those are intentional and unrelated). Back-compat seed
        /// migration in <c>AppSettingsManager.BackfillIfNeeded</c> force-enables this for
        /// projects written by older versions, since the field defaults to <c>false</c> for
        /// missing JSON props.
        /// </summary>
        public bool SnapToClips { get; set; } = true;

        /// <summary>
        /// When <c>false</c>, playhead-as-snap-target is bypassed (drag candidates can still
        /// snap to clip edges and markers if those are enabled).
        /// </summary>
        public bool SnapToPlayhead { get; set; } = true;

        /// <summary>
        /// When <c>false</c>, marker-times (both <see cref="MediaPlayerViewModel"/> user
        /// markers and <c>TimelineClip.Cues</c>) are excluded from snap targets. Marker-body
        /// drags (every <c>MarkerThumb</c> has a non-zero <c>Height</c>) still snap to
        /// other candidates so the user has a way to align markers when clip-edge snap is on.
        /// </summary>
        public bool SnapToMarkers { get; set; } = true;

        /// <summary>
        /// Multiplier (0–100, percent) for the snap pull distance. Multiplied with the
        /// <see cref="Models.Constants.TimelineResizeStickyFrames"/> base (20% of fps) to
        /// produce the effective snap range in frames.
        /// </summary>
        public double SnapStrengthPercent { get; set; } = 50.0;

        /// <summary>
        /// When snapped, drag stickiness: stays locked unless cursor drifts past 2× the
        /// per-event threshold from the snap target. Affects only snap behavior — never
        /// model state.
        /// </summary>
        public bool SnapHysteresis { get; set; } = true;

        /// <summary>When enabled, shortening a clip's duration closes the gap and ripples all later clips on the same layer (non-occluding ATEM rows only).</summary>
        public bool RippleDelete { get; set; } = false;

        /// <summary>
        /// When enabled, plain mouse-wheel over the timeline body zooms (+/-); wheel zoom is
        /// opt-out. Off falls back to the plain wheel-scroll
        /// + new Alt+wheel timeline-zoom passthrough (TimelineView.xaml.cs MouseWheel
        /// handler).
        /// </summary>
        public bool ScrollWheelZooms { get; set; } = true;

        /// <summary>
        /// When enabled, dragging the playhead ruler scrubs media playback in real time.
        /// When disabled, dragging the playhead only stops playback (WindowActivate,
        /// Transformation.xaml.cs:2752-2764) and does not seek the player. Mouse-up in the
        /// playhead branch is unaffected by this toggle (interaction-architecture.md §16.8).
        /// </summary>
        public bool TransformationSliderScrubsPlayhead { get; set; } = true;

        /// <summary>
        /// When enabled, changing a clip's speed multiplier ripples the rest of the
        /// timeline to match the new visible duration (ACES-style — uniform speed change
        /// shifts subsequent clips forward or backward by the duration delta). Off
        /// preserves today's "change speed without touching the rest" behavior.
        ///
        /// Source-gating differs by UI surface: the Inspector Speed field ripples on every
        /// commit (any source), while the timeline speed-handle drag — and the Speed
        /// Intervals speed-test dialog's RepeatButtons, which reuse that handle path —
        /// ripples only on <see cref="Models.ThumbPhase.Up"/> (ripple-on-drop; in-flight
        /// shifts look chaotic and would be source-raw-frame-lossy otherwise). Locked tracks
        /// clamp ripple travel and downstream moves (<c>ClampSpeedRipplePushDelta</c> in
        /// TimelineView); clips upstream of a locked clip still change speed without moving
        /// laterally. Shared timeline markers in the disturbance zone are bounded by the
        /// same clamp and stray by their own stride alone — they are no longer pulled along
        /// or pushed out, so they may visibly drift across clips. No-op on occlusion tracks
        /// (<c>LayerPair.RippleEnabled</c> is <c>false</c> there).
        ///
        /// Project gate: <see cref="TimelineProject.RippleEnabled"/> — the timeline-level
        /// speed-change-only toggle (small "Ripple" checkbox beside Snap on the Speed
        /// Intervals toolbar; off by default — clips stay fixed while you retune the
        /// timeline speed-map until you flip it back on). It gates ONLY this mode:
        /// as-you-type, speed-handle drag / Speed Test RepeatButtons, and every shared
        /// timeline-marker + proxy + waveform translate that rides on the same ripple
        /// plumbing (<c>ZoneRipple</c> is the producer of <c>ZoneRippleData</c>, so the
        /// markers/proxy are born out of one applier branch). A speed-change ripple whose
        /// translate has zero movement because this flag is off still closes and re-fills
        /// the displaced clip's bin region — that IS the opt-in effect — but applies no
        /// lateral shift. It does NOT control resize (trim/ripple-slide/blend/split/
        /// rename/clear/trim-spill), Speed Intervals' own <c>RippleEdit</c> flag, media-pool
        /// marker ripple (<c>RipplePoolMarker</c>), or media edits. The toggle is NOT
        /// exclusive with Snap (the Speed Intervals editor renders both buttons independent
        /// of Snap state). A "Steppable metronome" media pool item (a 50 ms @ 44.1 kHz mono
        /// silent WAV over a 60 s speed-test @ 60 fps) is auto-imported on first project
        /// open (gated on <c>MediaPool.Count == 0</c>, session-local, not persisted — ESC
        /// during seed-flow file-open leaves the pool empty so the seed fires on the next
        /// project open without duplication; see <c>Transformation.xaml.cs::OpenProject</c>);
        /// it does NOT auto-place on the timeline.
        /// </summary>
        public bool SpeedChangeRipplesDuration { get; set; } = true;

        /// <summary>
        /// When enabled, the razor (split) tool clamps its split-at post-bake frame to a
        /// clip-bin tick boundary and hides the playhead's vertical line while the
        /// splitting tool is active. Resize edits and the playhead readout continue to
        /// operate on raw input; only the post-bake split-at position is quantized.
        ///
        /// Stride math: <c>stride = max(1, round(framesPerScreenPixel()))</c> against
        /// <see cref="TimelineViewModel.TimelineZoom"/> — i.e., one bin ≈ one screen
        /// pixel. International fps (PAL 25, etc.) goes through the same math; no fps
        /// special-casing.
        ///
        /// Off preserves today's exact behavior (raw frame split, standard hairline
        /// playhead).
        /// </summary>
        public bool SnapSplitToFrames { get; set; } = true;

        /// <summary>
        /// When enabled, edge-migration trim events re-fire
        /// <c>ApplyEffectsToTimelineFrame(earliest, Paused)</c> after the lazy overlay is
        /// captured. Forces the timeline + monitor preview to paint the new head frame so
        /// the user sees what the Continuous effect will look like at the new boundary.
        ///
        /// Default: on. From the user's perspective the temporal jump on left trim (and
        /// the matching mid-trim blip on right trim) was deemed enough of a perceptual
        /// discontinuity to require a head-frame re-paint. Toggle off to opt back into
        /// the original silent composite-bin invalidation path.
        /// </summary>
        public bool RefreshHeadFrameOnTrim { get; set; } = true;

        /// <summary>
        /// When <c>true</c>, deleting a selected timeline clip (or a clump selection)
        /// shows a confirmation dialog before the delete runs. Off by default — a single
        /// shortcut press deletes without confirmation. Collapse-to-clip is unaffected:
        /// it stays a single undo step regardless of this setting.
        /// </summary>
        public bool ConfirmBeforeDeletingClip { get; set; } = false;

        /// <summary>
        /// When <c>true</c>, the first clip dropped into an empty timeline
        /// offers to switch the project's resolution / frame rate to that clip's when
        /// they differ. No-op on every subsequent clip drop.
        /// </summary>
        public bool PromptToMatchProjectSettingsOnFirstClip { get; set; } = false;

        /// <summary>
        /// Display order of the persistent right-panel tabs of the Media Player inspector.
        /// Stores each tab's underlying <c>TabItem.Tag</c> (an ordinal into the fixed set
        /// of persistent tabs); the temporary Text/Metadata tab is excluded. Unset by
        /// default — the caller falls back to the canonical order (Video, Audio, Color,
        /// Stabilize, Fusion, Mask, Key, Motion Blur, Smooth Motion, Effects, Speed),
        /// and TabReorderer.Apply reconciles stale or partial lists by stripping unknown
        /// tags and appending unlisted ones in their canonical-order position. The list is
        /// a flyout-drag only — clicks and the Speed-tab auto-select never write to it.
        /// </summary>
        public List<int> InspectorTabOrder { get; set; }

        /// <summary>
        /// Playback speed multiplier applied to every new player.
        /// </summary>
        public double DefaultPlaybackSpeed { get; set; } = 1.0;

        /// <summary>
        /// Scaling mode for the preview panel.
        /// </summary>
        public PreviewScaleMode PreviewScaleMode { get; set; }

        /// <summary>
        /// Show title / action safe areas as overlay guides on the canvas.
        /// </summary>
        public bool ShowSafeAreaGuides { get; set; } = false;

        /// <summary>
        /// Audio monitoring output mode for every new player.
        /// </summary>
        public AudioMonitorMode AudioMonitorMode { get; set; } = AudioMonitorMode.Stereo;

        /// <summary>
        /// Default per-clip volume applied to newly added timeline clips.
        /// The default is 1.0 (unity gain).
        /// </summary>
        public double DefaultClipVolume { get; set; } = 1.0;

        /// <summary>
        /// Target RMS level in dBFS for the Normalize command. Typical broadcast
        /// spec is -20 dBFS; "Digital Headroom" is -18 dBFS. Applied as a single
        /// <see cref="Effects.GainEffect.GainDb"/> offset during pre-scan.
        /// </summary>
        public double AudioNormalizeTargetDb { get; set; }

        /// <summary>
        /// Whether audio waveforms update as the playhead scrubs.
        /// </summary>
        public bool EnableAudioScrubbing { get; set; } = true;

        /// <summary>
        /// Whether the media player loops back to the start when the end is reached.
        /// </summary>
        public bool LoopPlayback { get; set; } = false;

        /// <summary>
        /// Default container/format for new exports.
        /// </summary>
        public string DefaultExportFormat { get; set; } = Export.ExportFormatNames.Mp4;
        public string DefaultExportVideoCodec { get; set; } = Export.ExportVideoCodecs.H264;
        public string DefaultExportAudioCodec { get; set; } = Export.ExportAudioCodecs.Aac;
        /// <summary>
        /// Kilobits per second. 8000 is 8 Mbps, and it is used only when ExportUseTargetBitrate is
        /// on.
        /// </summary>
        public int DefaultExportBitrateKbps { get; set; } = 8000;

        /// <summary>
        /// When true, new MP4/MOV exports opt into target-bitrate VBR. When false, every new
        /// export opens with CRF constant-quality encode mode.
        /// </summary>
        public bool ExportUseTargetBitrate { get; set; } = false;
        public string DefaultExportResolution { get; set; } = Export.ExportResolutions.Original;
        public string DefaultExportFrameRate { get; set; } = Export.ExportFrameRates.Original;
        public bool ExportRetimeAudio { get; set; } = true;
        /// <summary>
        /// Upper bound on jobs running at once. Zero or negative values are not rejected here.
        /// </summary>
        public int MaxConcurrentBackgroundJobs { get; set; } = 2;
        public bool AutoGenerateProxies { get; set; } = true;
        /// <summary>
        /// Compared against frame height, so 1080 means media taller than 1080p gets a proxy when
        /// AutoGenerateProxies is on.
        /// </summary>
        public int ProxyResolutionThreshold { get; set; } = 1080;
        public bool PreloadNextClip { get; set; } = true;
        public bool AutoBuildWaveforms { get; set; } = true;
        public bool ConfirmOnExit { get; set; } = true;

        // -----------------------------------------------------------------
        // Preferences window
        // -----------------------------------------------------------------
        /// <summary>Preferences window width, restored on open.</summary>
        public int PreferencesWindowWidth { get; set; }

        // -----------------------------------------------------------------
        // Timeline toolbar glyph overrides.
        // -----------------------------------------------------------------
        /// <summary>
        /// Per-button glyph overrides for the timeline toolbar. Dictionary key is the
        /// <see cref="TimelineToolbarButton"/>.ToString() name (matches
        /// <c>TimelineViewModel.TimelineButtons</c> order); value is a Segoe MDL2 Assets
        /// private-use-area codepoint string, or null/empty for "use the built-in
        /// glyph." Edited via the Timeline Buttons tab in Preferences.
        /// </summary>
        public Dictionary<string, string> TimelineButtonLabels { get; set; } = new Dictionary<string, string>();

        /// <summary>Preferences window height, restored on open.</summary>
        public int PreferencesWindowHeight { get; set; }
    }
}
