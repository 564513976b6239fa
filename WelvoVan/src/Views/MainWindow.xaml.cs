/*
 * Hosts the editor's main window. It builds the view model and four panel views, places those
 * views into either the portrait or the landscape grid, and keeps the preview column's width tied
 * to the project's aspect ratio through a refit that runs once per UI tick. Startup runs in two
 * steps: the constructor wires views, timers and render-queue events, then the Loaded handler
 * applies stored settings and sets the flag that lets SaveWindowSettings write them back. A
 * window-level PreviewKeyDown handler routes keyboard shortcuts into the view models. The closing
 * handler may cancel the close, save, then close again, and render-queue events drive the
 * background status indicator and the export button.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WelvoVan.Localization;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Services.RenderPipeline;
using WelvoVan.ViewModels;

namespace WelvoVan.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The view model is also the window's DataContext. Its Timeline, Preview, Inspector and
        /// MediaPool children become the DataContexts of the four panel views built in the
        /// constructor.
        /// </summary>
        private readonly MainViewModel _viewModel;
        /// <summary>
        /// Shared with the view model. The Loaded handler reads CurrentSettings from it, and
        /// SaveWindowSettings writes into the same object before calling Save.
        /// </summary>
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// One FFmpeg service instance is handed to the view model and to each export window opened
        /// here. Its IsAvailable flag is checked once at load.
        /// </summary>
        private readonly IFFmpegService _ffmpegService;
        /// <summary>
        /// The panel views are created once in the constructor and kept for the window's lifetime.
        /// ApplyLayoutOrientation only moves them between host elements, so their state survives
        /// orientation switches.
        /// </summary>
        private readonly MediaPoolView _mediaPoolView;
        private readonly PreviewView _previewView;
        private readonly InspectorView _inspectorView;
        private readonly TimelineView _timelineView;

        /// <summary>
        /// Attribute ids for DwmSetWindowAttribute. The dark-mode id is tried first and the legacy
        /// id only when that call returns a nonzero result; the caption and text ids set the
        /// title-bar colours.
        /// </summary>
        private const int DwmwaUseImmersiveDarkModeLegacy = 19;
        private const int DwmwaUseImmersiveDarkMode = 20;
        private const int DwmwaCaptionColor = 35;
        private const int DwmwaTextColor = 36;

        /// <summary>
        /// Native title-bar styling. The return value is an HRESULT where zero means success, and
        /// ApplyDarkModeTitleBar uses it to decide whether to retry with the legacy attribute.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// Read-only access to the preview panel for code outside the window.
        /// </summary>
        public PreviewView PreviewControl => _previewView;

        /// <summary>
        /// True while a refit is queued on the dispatcher. It collapses many size changes in one
        /// tick into a single RefitPreviewToRatio call.
        /// </summary>
        private bool _refitScheduled;
        /// <summary>
        /// Set while the closing handler is saving. The second Close call made after a successful
        /// save then passes straight through without prompting again.
        /// </summary>
        private bool _isClosingAfterSave;
        /// <summary>
        /// Stays false until the Loaded handler has applied the stored settings. This keeps a
        /// close, or a preferences window opened before that point, from overwriting the stored
        /// file with the window's defaults.
        /// </summary>
        private bool _settingsApplied;
        /// <summary>
        /// Hides the queue toast after four seconds. It is replaced on each new toast and set back
        /// to null when it fires.
        /// </summary>
        private DispatcherTimer? _queueToastTimer;
        /// <summary>
        /// Mirrors the debug logging toggle button; both AppLogger playback flags follow it.
        /// </summary>
        private bool _timelineDebugEnabled = false;
        /// <summary>
        /// Result of the last successful update check, read through IsUpdateAvailable.
        /// </summary>
        private bool _isUpdateAvailable = false;
        /// <summary>
        /// Non-null while the five-second hide countdown after a finished queue is running.
        /// UpdateBackgroundRenderStatus leaves the indicator alone while it exists.
        /// </summary>
        private DispatcherTimer? _queueCompletionTimer;

        /// <summary>
        /// Construction order matters. The services and view model must exist before the panel
        /// views get their DataContexts, and the views must exist before ApplyLayoutOrientation
        /// places them into hosts.
        /// </summary>
        public MainWindow()
        {
            // Must run first so that the named elements used below, such as the layout grids and
            // hosts, exist.
            InitializeComponent();
            // Alle zwei Sekunden den Log-Button aktualisieren, falls ein Report auf Festplatte liegt.
            var reportCheckTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // Polling also catches reports written without a queue failure event reaching this
            // window. The timer is stopped on Closed so it does not keep ticking after the window
            // is gone.
            reportCheckTimer.Tick += (_, __) => RefreshRenderLogButton();
            reportCheckTimer.Start();
            Closed += (_, __) => reportCheckTimer.Stop();
            _ffmpegService = new FFmpegService();
            var dialog = new DialogService();
            _settingsService = new SettingsService();
            // The view model receives the same FFmpeg and settings services the window keeps, so
            // both sides read and write one settings object.
            _viewModel = new MainViewModel(_ffmpegService, dialog, _settingsService);
            DataContext = _viewModel;

            // Each panel view binds to its own child view model rather than to the main view
            // model.
            _mediaPoolView = new MediaPoolView { DataContext = _viewModel.MediaPool };
            _previewView = new PreviewView { DataContext = _viewModel.Preview };
            // A settings request raised by the preview opens the project video settings dialog.
            _previewView.ProjectSettingsRequested += OnProjectSettingsRequested;
            // Only height changes trigger a refit. The refit itself sets the viewer's width, so
            // reacting to width changes would feed its own output back into it.
            _previewView.ViewerBorder.SizeChanged += (s, e) => { if (e.HeightChanged) SchedulePreviewRatioRefit(); };
            _inspectorView = new InspectorView { DataContext = _viewModel.Inspector };
            _timelineView = new TimelineView { DataContext = _viewModel.Timeline };
            // The child view models call these delegates to ask their views to redraw, without
            // holding a reference to the view types.
            _viewModel.Timeline.RequestTimelineVisualRefresh = () => _timelineView.RefreshClipVisuals();
            _viewModel.Preview.RequestPreviewVisualRefresh = () => _previewView.RefreshLayerVisuals();
            // Orientation, preview-side and maximize flags on the view model re-place the panels
            // whenever they change.
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            _viewModel.PreviewLayoutChanged += () => ApplyLayoutOrientation();

            // Grid resizes go to the sizing method of their orientation. Each method returns early
            // unless its grid's orientation is active, so resizing a hidden grid does nothing.
            PortraitLayoutGrid.SizeChanged += (s, e) => UpdatePortraitLayoutSizing();
            LandscapeLayoutGrid.SizeChanged += (s, e) => UpdateLandscapeLayoutSizing();

            // The first placement uses the view model's default orientation. The Loaded handler
            // repeats it after the stored orientation has been applied.
            ApplyLayoutOrientation();
            // Sets the root scale and the restored-window size. The window itself is shown
            // maximized right after.
            ApplySmartScaling();
            // Always start maximized
            WindowState = WindowState.Maximized;
            // The icon is loaded from the main resource path and, if that throws, from the
            // fallback path. A second failure leaves the default window icon.
            try
            {
                var iconUri = new Uri(AppResources.MainWindowIcon, UriKind.RelativeOrAbsolute);
                Icon = System.Windows.Media.Imaging.BitmapFrame.Create(iconUri);
            }
            catch
            {
                try
                {
                    var fallbackUri = new Uri(AppResources.MainWindowIconFallback, UriKind.RelativeOrAbsolute);
                    Icon = System.Windows.Media.Imaging.BitmapFrame.Create(fallbackUri);
                }
                catch { /* Icon not found */ }
            }
            // Subscribes to render-queue events and sets the indicator and export button to the
            // queue's current state.
            InitializeBackgroundRenderStatus();
            UpdateActivationUI();

            // Theme changes re-colour the title bar on the UI thread, since the caption colour
            // depends on the theme.
            ThemeManager.ThemeChanged += _ =>
                Dispatcher.Invoke(ApplyDarkModeTitleBar);

            // Refits once the window first renders, when the viewer has a real height to measure.
            ContentRendered += (s, e) => SchedulePreviewRatioRefit();
        }

        /// <summary>
        /// Called at construction, after the trial check at load, and after a successful activation
        /// dialog. An activated licence clears the tag text and collapses the activate button;
        /// otherwise both are shown.
        /// </summary>
        private void UpdateActivationUI()
        {
            // Top-bar status + ACTIVATE-Button (nur ohne Aktivierung sichtbar)
            var isActivated = WelvoVan.Services.LicenseManager.IsActivated();
            LicenseStatusRun.Text      = isActivated ? string.Empty : AppResources.MainWindowCommercialTag;
            ActivateButton.Visibility = isActivated ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// The native window handle exists from this point, so the title-bar attributes can be
        /// applied here for the first time.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ApplyDarkModeTitleBar();
        }

        /// <summary>
        /// Switches the title bar to dark mode and sets its caption and text colours through the
        /// native handle. Before the handle exists it returns without doing anything, and any
        /// exception from the native calls is swallowed.
        /// </summary>
        private void ApplyDarkModeTitleBar()
        {
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero) return;

                int on = 1;
                // A nonzero result from the current dark-mode id triggers one retry with the
                // legacy id. The results of the colour calls that follow are not checked.
                if (DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref on, 4) != 0)
                    DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkModeLegacy, ref on, 4);

                // Dunkles Blau (COLORREF 0x0F0908) im Blue-Theme, sonst Graphit #121212
                int caption = ThemeManager.CurrentTheme == AppTheme.Blue ? 0x0F0908 : 0x121212;
                // Colours are passed as COLORREF integers in 0x00BBGGRR layout, four bytes long.
                // The caption value is recomputed from the current theme on each ThemeChanged
                // call.
                DwmSetWindowAttribute(hwnd, DwmwaCaptionColor, ref caption, 4);

                // White title-text
                int white = 0xFFFFFF;
                // The title text is set to white in both themes.
                DwmSetWindowAttribute(hwnd, DwmwaTextColor, ref white, 4);
            }
            catch { /* non-Win11 ignores unknown attributes */ }
        }

        /// <summary>
        /// Only the four layout-related property names trigger a re-layout; any other property
        /// change is ignored here.
        /// </summary>
        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.IsPortraitMode) ||
                e.PropertyName == nameof(MainViewModel.IsRightPreviewLayout) ||
                e.PropertyName == nameof(MainViewModel.IsLandscapeMode) ||
                e.PropertyName == nameof(MainViewModel.IsPreviewMaximized))
            {
                ApplyLayoutOrientation();
            }
        }

        /// <summary>
        /// Moves the four panel views into the hosts of the active orientation, then re-renders the
        /// preview at the playhead position it had before the move.
        /// </summary>
        private void ApplyLayoutOrientation()
        {
            // Remember the current time so the preview shows the same frame after the re-layout
            var currentTime = _viewModel?.Timeline?.PlayheadPosition ?? TimeSpan.Zero;

            // Clears children
            LandscapeMediaPoolHost.Child = null;
            LandscapeCenterHost.Child = null;
            LandscapeRightHost.Child = null;
            LandscapeTimelineHost.Child = null;
            PortraitMediaPoolHost.Child = null;
            PortraitInspectorHost.Child = null;
            PortraitTimelineHost.Child = null;
            PortraitViewerHost.Child = null;

            // With all hosts emptied above, each view can be attached to one new host. WPF allows
            // an element only one parent and throws when a view still held by another host is
            // assigned.
            if (_viewModel.IsPortraitMode)
            {
                LandscapeLayoutGrid.Visibility = Visibility.Collapsed;
                PortraitLayoutGrid.Visibility = Visibility.Visible;

                // Portrait mode fills the portrait grid's four hosts. The viewer column's width is
                // then set by the scheduled refit.
                PortraitMediaPoolHost.Child = _mediaPoolView;      // Media Pool links
                PortraitInspectorHost.Child = _inspectorView;      // Inspector Mitte
                PortraitTimelineHost.Child = _timelineView;      // Timeline rechts
                PortraitViewerHost.Child = _previewView;       // Viewer ganz oben

                // Viewer-Breite an das Seitenverhältnis des Projekts anpassen
                UpdatePortraitLayoutSizing();
            }
            else
            {
                // Leaving portrait mode resets the portrait viewer column to Auto, dropping the
                // pixel width the refit gave it.
                PortraitLayoutGrid.Visibility = Visibility.Collapsed;
                LandscapeLayoutGrid.Visibility = Visibility.Visible;

                // Viewer-Spalte des Hochformat-Layouts zurücksetzen
                PortraitViewerColumn.Width = GridLength.Auto;

                LandscapeMediaPoolHost.Child = _mediaPoolView;

                // IsRightPreviewLayout swaps the center and right hosts between the preview and
                // the inspector. RefitPreviewToRatio uses the same flag to find the viewer's
                // column.
                if (_viewModel.IsRightPreviewLayout)
                {
                    LandscapeCenterHost.Child = _inspectorView;
                    LandscapeRightHost.Child = _previewView;
                }
                else
                {
                    LandscapeCenterHost.Child = _previewView;
                    LandscapeRightHost.Child = _inspectorView;
                }

                LandscapeTimelineHost.Child = _timelineView;

                UpdateLandscapeLayoutSizing();
            }

            // Restore the playhead to the same frame so the preview re-renders immediately
            if (_viewModel?.Timeline != null)
            {
                // SetPlayhead restores the position, and UpdatePreviewForPlayhead draws that frame
                // into the re-parented preview.
                _viewModel.Timeline.SetPlayhead(currentTime);
                _viewModel.UpdatePreviewForPlayhead(currentTime);
            }

            // Logs the resulting layout and settings, tagged with this method's name.
            AppLogger.LogUiLayoutAndSettings(this, _viewModel, "ApplyLayoutOrientation");
        }

        private void UpdatePortraitLayoutSizing()
        {
            // Eine stabile Höhe: die obere Zeile der vertikalen Mittelspalte.
            // Daraus Viewer-Breite für das Projekt-Seitenverhältnis.
            if (_viewModel == null || !_viewModel.IsPortraitMode) return;
            // Reached only in portrait mode, so resizes of the portrait grid are ignored while
            // landscape is shown.
            SchedulePreviewRatioRefit();
        }

        private void UpdateLandscapeLayoutSizing()
        {
            // Landscape counterpart: it acts only while portrait mode is off.
            if (_viewModel == null || _viewModel.IsPortraitMode) return;
            SchedulePreviewRatioRefit();
        }

        /// <summary>
        /// Einmal pro UI-Tick nach Größenänderung: Viewer-Breite nur aus gemessener Viewer-Höhe
        /// (portrait: vertikale Mittelspalte; landscape: Viewer-Zeile) und Projektverhältnis.
        /// Splitter setzen keine weiteren Viewer-Maße mehr.
        /// </summary>
        private void SchedulePreviewRatioRefit()
        {
            // For example, five SizeChanged events in one layout pass set the flag on the first
            // event and return on the other four, giving one refit.
            if (_refitScheduled) return;
            _refitScheduled = true;
            // Loaded priority runs after the pending layout pass, so ActualHeight already reflects
            // the new size when the refit reads it.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new System.Action(() =>
            {
                // The flag is cleared before the refit so that a size change caused by the refit
                // itself can schedule one more pass.
                _refitScheduled = false;
                RefitPreviewToRatio();
            }));
        }

        /// <summary>
        /// Sets the viewer column to viewer height times the project aspect ratio, with a 160-pixel
        /// minimum. It does nothing while the viewer is hidden or has no height yet.
        /// </summary>
        private void RefitPreviewToRatio()
        {
            if (_viewModel == null || _previewView == null) return;
            var viewer = _previewView.ViewerBorder;
            if (viewer == null || viewer.ActualHeight <= 0d || viewer.Visibility != Visibility.Visible)
                return;

            var ratio = PreviewCanvasRatio();
            if (ratio <= 0d)
                return;

            // Breite = Höhe × Projektverhältnis (Viewer wächst, Toolbar nimmt den Rest in seiner Zelle)
            var viewerWidth = Math.Max(160d, viewer.ActualHeight * ratio);

            // Example: a height of 540 with a 1920×1080 canvas gives 540 × 1.778 = 960. A
            // 1080×1920 canvas at height 200 gives 112.5, which is raised to the 160 minimum.
            if (_viewModel.IsPortraitMode)
            {
                if (PortraitViewerColumn == null) return;
                // An unchanged width is left alone, so the column is not reassigned when nothing
                // changed.
                if (PortraitViewerColumn.Width.Value == viewerWidth) return;
                PortraitViewerColumn.Width = new GridLength(viewerWidth, GridUnitType.Pixel);
                return;
            }

            // The viewer sits in the right column when IsRightPreviewLayout is set and in the
            // center column otherwise. The other of the two columns holds the inspector.
            var viewerSlot = _viewModel.IsRightPreviewLayout ? LandscapeRightColumn : LandscapeCenterColumn;
            var otherSlot = _viewModel.IsRightPreviewLayout ? LandscapeCenterColumn : LandscapeRightColumn;
            if (viewerSlot == null || otherSlot == null) return;

            // Gegenüberliegende Spalte (Inspector) bekommt Slack — nicht die Viewer-Spalte selbst.
            if (!otherSlot.Width.IsStar)
                otherSlot.Width = new GridLength(1, GridUnitType.Star);
            // The opposite column and the media pool column are turned back into star columns, so
            // they share the space the fixed-width viewer column leaves over.
            if (LandscapeMediaPoolColumn != null && !LandscapeMediaPoolColumn.Width.IsStar)
                LandscapeMediaPoolColumn.Width = new GridLength(1, GridUnitType.Star);

            // A difference under half a pixel counts as unchanged. Sub-pixel rounding of
            // ActualHeight then does not trigger another width assignment and the layout pass it
            // would cause.
            if (viewerSlot.Width.GridUnitType == GridUnitType.Pixel &&
                Math.Abs(viewerSlot.Width.Value - viewerWidth) < 0.5d)
            {
                return;
            }

            viewerSlot.Width = new GridLength(viewerWidth, GridUnitType.Pixel);
        }

        private double PreviewCanvasRatio()
        {
            // Falls back to 16:9 when either canvas dimension is missing or not positive. Example:
            // 1920×1080 gives 1.778, and 0×1080 gives the same 1.778 through the fallback.
            var w = _viewModel?.Preview?.CanvasWidth ?? 0;
            var h = _viewModel?.Preview?.CanvasHeight ?? 0;
            if (w <= 0 || h <= 0)
                return 16d / 9d;
            return (double)w / h;
        }

        /// <summary>
        /// Runs after a splitter drag. Dispatching at Loaded priority lets the grid settle into its
        /// new sizes before the refit is scheduled.
        /// </summary>
        private void OnLayoutSplitterDragCompleted(object sender, DragCompletedEventArgs e)
        {
            // Nur Slack-Spalten / Inspector-Zeile gezogen — kein Viewer-Layout-Update.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new System.Action(() =>
            {
                // Both calls are made; the one that does not match the current orientation returns
                // at once.
                UpdateLandscapeLayoutSizing();
                UpdatePortraitLayoutSizing();
            }));
        }

        /// <summary>
        /// Restores equal star widths for the three landscape columns and a 1 : 1.1 star split
        /// between the top and bottom rows in both grids. It then schedules a viewer refit and logs
        /// the reset.
        /// </summary>
        private void OnResetUiClicked(object sender, RoutedEventArgs e)
        {
            LandscapeMediaPoolColumn.Width = new GridLength(1, GridUnitType.Star);
            LandscapeCenterColumn.Width = new GridLength(1, GridUnitType.Star);
            LandscapeRightColumn.Width = new GridLength(1, GridUnitType.Star);
            LandscapeTopRow.Height = new GridLength(1, GridUnitType.Star);
            LandscapeBottomRow.Height = new GridLength(1.1, GridUnitType.Star);

            PortraitTopRow.Height = new GridLength(1, GridUnitType.Star);
            PortraitBottomRow.Height = new GridLength(1.1, GridUnitType.Star);

            UpdateLandscapeLayoutSizing();
            UpdatePortraitLayoutSizing();
            AppLogger.LogUiLayoutAndSettings(this, _viewModel, "OnResetUiClicked");
        }

        /// <summary>
        /// Scales the root content down so a 1920×1080 design fits the work area, at no less than
        /// 75% and no more than 100%. It then sizes and centres the restored window from the scaled
        /// work area.
        /// </summary>
        private void ApplySmartScaling()
        {
            var wa = SystemParameters.WorkArea;
            double waW = wa.Width;
            double waH = wa.Height;

            // Ideal target (1920×1080); scale down only – never zoom above 1.0
            const double idealW = 1920.0;
            const double idealH = 1080.0;
            const double minScale = 0.75;   // never shrink below 75% so the app stays usable

            // Example: a 1280×680 work area gives min(0.667, 0.630) = 0.630, clamped up to 0.75. A
            // 2560×1400 area gives min(1.333, 1.296) = 1.296, clamped down to 1.0.
            double scaleFit = Math.Min(waW / idealW, waH / idealH);
            double scale = Math.Clamp(scaleFit, minScale, 1.0);

            RootScale.ScaleX = scale;
            RootScale.ScaleY = scale;

            // The restored window is the work area times the scale; for example, 1280×680 at 0.75
            // gives 960×510.
            double targetW = waW * scale;
            double targetH = waH * scale;

            // enforce MinWidth / MinHeight – adjust scale if window would be unusably small
            if (targetW < MinWidth)
            {
                // When the scaled width is below MinWidth, the horizontal scale becomes the
                // work-area width over MinWidth, capped at 1.0, and the window width is recomputed
                // from it.
                scale = waW / MinWidth;
                scale = Math.Min(scale, 1.0);
                RootScale.ScaleX = scale;
                targetW = waW * scale;
            }
            if (targetH < MinHeight)
            {
                // ScaleY takes the smaller of the current scale and the work-area height over
                // MinHeight. The current scale may already be the width-adjusted one, so the two
                // axes can end up with different factors.
                scale = Math.Min(scale, waH / MinHeight);
                RootScale.ScaleY = scale;
                targetH = waH * scale;
            }

            // Keep the window maximized; the size below applies when it is restored
            if (WindowState != WindowState.Maximized)
                WindowState = WindowState.Maximized;

            // Width, Height, Left and Top apply to the restored window, centred in the work area.
            // For example, 960×510 inside 1280×680 sits at Left 160 and Top 85.
            Width = targetW;
            Height = targetH;
            Left = (waW - targetW) / 2.0;
            Top = (waH - targetH) / 2.0;

            AppLogger.LogInfo(
                $"Smart Scaling: WorkArea={waW:F0}×{waH:F0}  scale={scale:F2}  window={targetW:F0}×{targetH:F0}",
                AppResources.MainWindowAppLogger);
        }

        private void OnMainWindowLoaded(object sender, RoutedEventArgs e)
        {
            // A failed trial check shuts the application down before any settings are read or any
            // project is opened.
            if (!WelvoVan.Services.LicenseManager.CheckTrialAtLaunch(this)) { Application.Current.Shutdown(); return; }
            UpdateActivationUI();

            // Settings must be loaded before the orientation and timeline values below are read
            // from CurrentSettings.
            _settingsService.Load();
            var settings = _settingsService.CurrentSettings;
            _viewModel.RefreshProjectHistory();
            // The stored orientation is applied to the view model first and the panels re-placed
            // after, so ApplyLayoutOrientation sees the stored mode.
            _viewModel.ApplyStartupOrientation(settings.IsLandscapeMode);
            ApplyLayoutOrientation();
            // Only restore zoom if a valid positive value was previously saved
            if (settings.TimelineZoom >= 0.01 && settings.TimelineZoom <= 10000)
                _viewModel.Timeline.PixelsPerSecond = settings.TimelineZoom;
            _viewModel.Timeline.SnapToGrid = settings.SnapToGrid;
            // A non-positive stored layer height falls back to 80, and a scale of 0.01 or less
            // falls back to 1.0, so an empty or damaged settings entry still gives visible layers.
            _viewModel.Timeline.DefaultLayerHeight = settings.DefaultLayerHeight > 0 ? settings.DefaultLayerHeight : 80;
            _viewModel.Timeline.LayerHeightScale = settings.LayerHeightScale > 0.01 ? settings.LayerHeightScale : 1.0;
            _viewModel.Timeline.TimelineThumbnailMode = settings.TimelineThumbnailMode;

            // A missing FFmpeg does not stop startup; it only sets the status message.
            if (!_ffmpegService.IsAvailable)
                _viewModel.StatusMessage = AppResources.MainWindowFfmpegNotFound;

            // Now safe to sync preview from persisted settings (IsLandscapeMode etc.)
            _viewModel.ApplyLoadedSettings();
            // From here on, SaveWindowSettings may write the window's values back to the settings
            // file.
            _settingsApplied = true;
            AppLogger.LogUiLayoutAndSettings(this, _viewModel, "OnMainWindowLoaded:settings-synced");


            // The first element is the executable, so the second is the first argument. It is
            // opened only if it names an existing file whose extension matches the project
            // extension, compared case-insensitively.
            var args = Environment.GetCommandLineArgs();
            if (args.Length > 1 && File.Exists(args[1]) && Path.GetExtension(args[1]).Equals(AppResources.ProjectFileExtension, StringComparison.OrdinalIgnoreCase))
            {
                // The open is not awaited, so the Loaded handler returns while the project loads.
                _ = _viewModel.OpenProjectAsync(args[1]);
            }
            else
            {
                // Defer until layout is complete
                Dispatcher.BeginInvoke(new System.Action(() => ShowNewProjectDialog(isStartup: true)), DispatcherPriority.Loaded);
            }
            // The startup update check runs in the background and suppresses the no-update and
            // failure dialogs.
            _ = CheckForUpdatesAsync(isStartup: true);
        }

        /// <summary>
        /// Offers the new-project dialog, first asking to save when the current project holds
        /// unsaved work. On OK it either opens a recent project picked in the dialog or creates a
        /// new project from the chosen settings.
        /// </summary>
        public async void ShowNewProjectDialog(bool isStartup = false)
        {
            // Skip the save prompt on startup (fresh default project, nothing to lose)
            if (!isStartup)
            {
                // A project counts as unsaved when it is flagged modified, or when it has never
                // been saved to a file yet holds media or any timeline clip.
                bool hasUnsavedChanges = _viewModel.IsProjectModified || (string.IsNullOrEmpty(_viewModel.ProjectFilePath) && (_viewModel.MediaPool.MediaItems.Count > 0 || _viewModel.Timeline.Tracks.Any(t => t.Clips.Count > 0)));
                if (hasUnsavedChanges)
                {
                    var result = AppDialog.Show(this, string.Format(AppResources.MainWindowSaveProjectBeforeChangingPrompt, _viewModel.ProjectName), "FLEX Editor", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                    if (result == MessageBoxResult.Yes)
                    {
                        // No continues without saving. Yes continues only once the save has left a
                        // file path and cleared the modified flag.
                        await _viewModel.SaveProjectAsync();
                        // A cancelled or failed save keeps the current project as it is.
                        if (_viewModel.IsProjectModified || string.IsNullOrEmpty(_viewModel.ProjectFilePath))
                            return;
                    }
                    else if (result == MessageBoxResult.Cancel)
                        return;
                }
            }

            // The dialog starts from the current project's size and frame rate with one layer, and
            // also receives the recent-project list and the current path.
            var dialog = new ProjectSettingsDialog(new ProjectSettings
            {
                Width = _viewModel.ProjectWidth,
                Height = _viewModel.ProjectHeight,
                FrameRate = _viewModel.ProjectFps,
                LayerCount = 1
            }, _viewModel.RecentProjectsForDisplay, _viewModel.ProjectFilePath)
            { Owner = this };

            if (dialog.ShowDialog() == true)
            {
                if (!string.IsNullOrEmpty(dialog.PendingOpenProjectPath))
                {
                    // Neither this call nor the create call below is awaited, so the handler
                    // finishes before the project is opened or created.
                    _viewModel.OpenRecentProjectAsync(dialog.PendingOpenProjectPath);
                    return;
                }

                _viewModel.CreateAndSaveProjectAsync(dialog.Settings);
            }
        }

        private void OnProjectSettingsRequested(object sender, EventArgs e)
        {
            ShowProjectSettingsDialog();
        }

        /// <summary>
        /// Opens the video settings dialog for the current project and passes the dialog's result
        /// size and frame rate to the view model. It then redraws the current frame so a changed
        /// aspect ratio shows at once.
        /// </summary>
        private void ShowProjectSettingsDialog()
        {
            // An empty project name is shown as the untitled label.
            var name = string.IsNullOrEmpty(_viewModel.ProjectName) ? AppResources.UntitledLabel : _viewModel.ProjectName;
            var dialog = new ProjectVideoSettingsDialog(_viewModel.ProjectWidth, _viewModel.ProjectHeight, _viewModel.ProjectFps, name)
            { Owner = this };
            dialog.ShowDialog();
            
            _viewModel.ChangeProjectVideoSettings(dialog.ResultWidth, dialog.ResultHeight, dialog.ResultFrameRate);
            
            // Update the preview to reflect the new aspect ratio
            _viewModel.UpdatePreviewForPlayhead(_viewModel.Timeline.PlayheadPosition);
        }

        private void OnNewProjectClicked(object sender, RoutedEventArgs e)
        {
            ShowNewProjectDialog();
        }

        private void OnRenderQueueMenuClicked(object sender, RoutedEventArgs e)
        {
            OpenExportWindow();
        }

        /// <summary>Öffnet das Export & Render Queue Fenster (Zeitachsen-Button + Datei-Menü teilen sich diese Aktion).</summary>
        private void OpenExportWindow()
        {
            // Modal, so the main window is blocked while the export window is open. The menu
            // entry, Ctrl+E and the status indicator all open the window through this method.
            var win = new ExportWindow(_viewModel, _ffmpegService) { Owner = this };
            win.ShowDialog();
        }

        private void OnAboutClicked(object sender, RoutedEventArgs e)
        {
            var win = new AboutWindow { Owner = this };
            win.ShowDialog();
        }

        private void OnPreferencesClicked(object sender, RoutedEventArgs e)
        {
            // The window edits the stored settings, so the live toggles (snap, thumbnails,
            // preview quality, native engine, layer height) are stored first; OK would put the
            // old values back otherwise.
            SaveWindowSettings();
            var win = new PreferencesWindow { Owner = this };
            win.ShowDialog();
        }

        private void OnRecentProjectsMenuOpened(object sender, RoutedEventArgs e)
        {
            // The arrow takes the expanded shape only when the submenu has items to show.
            if (sender is MenuItem menu)
                SetSubmenuArrow(menu, "RecentSubmenuArrow", menu.Items.Count > 0);
        }

        private void OnRecentProjectsMenuClosed(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menu)
                SetSubmenuArrow(menu, "RecentSubmenuArrow", false);
        }

        private void OnAutoSaveMenuOpened(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menu)
                SetSubmenuArrow(menu, "AutoSaveSubmenuArrow", menu.Items.Count > 0);
        }

        private void OnAutoSaveMenuClosed(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menu)
                SetSubmenuArrow(menu, "AutoSaveSubmenuArrow", false);
        }

        /// <summary>
        /// Swaps the named arrow path's geometry between the expanded and collapsed resources.
        /// Lookup failures are ignored because the menu's template may not be applied yet.
        /// </summary>
        private static void SetSubmenuArrow(MenuItem menu, string arrowName, bool expanded)
        {
            try
            {
                if (FindDescendant<System.Windows.Shapes.Path>(menu, arrowName) is { } arrow)
                    arrow.Data = (Geometry)menu.FindResource(expanded ? "SubmenuExpandedArrow" : "SubmenuCollapsedArrow");
            }
            catch { /* visual tree not ready */ }
        }

        /// <summary>
        /// Depth-first search through the visual tree that returns the first element of type T with
        /// the given name, or null. The root itself is not tested.
        /// </summary>
        private static T? FindDescendant<T>(DependencyObject root, string name) where T : FrameworkElement
        {
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T fe && fe.Name == name) return fe;
                var found = FindDescendant<T>(child, name);
                if (found is not null) return found;
            }
            return null;
        }

        /// <summary>
        /// Decides whether closing needs a save. With no unsaved work, a No answer or the confirm
        /// setting off, it stores the window settings and lets the close proceed; Cancel stops the
        /// close.
        /// </summary>
        private async void OnMainWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_isClosingAfterSave) return;

            // Save-Prompt beim Schliessen (Settings: „Confirm on close"):
            // Änderungen vorhanden (oder ungespeichertes, befülltes Projekt) → fragen.
            bool hasUnsaved = _viewModel.IsProjectModified
                || (string.IsNullOrEmpty(_viewModel.ProjectFilePath)
                    && (_viewModel.MediaPool.MediaItems.Count > 0
                        || _viewModel.Timeline.Tracks.Any(t => t.Clips.Count > 0)));
            bool saved = false;
            // The prompt appears only when the confirm setting is on; with it off, unsaved changes
            // are closed without asking.
            if (hasUnsaved && _viewModel.Settings.ConfirmOnExit)
            {
                var r = AppDialog.Show(this,
                    string.Format(AppResources.MainWindowSaveProjectOnClosePrompt, _viewModel.ProjectName),
                    "FLEX Editor", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                if (r == MessageBoxResult.Yes) saved = true;
                else if (r == MessageBoxResult.Cancel) { e.Cancel = true; return; }
            }
            if (!saved) { SaveWindowSettings(); return; }

            // The close is cancelled before the first await, because the handler returns to WPF at
            // that await. A Cancel still unset at that point would let the window close mid-save.
            e.Cancel = true;
            // The flag lets the Close call at the end re-enter this handler and return straight
            // away.
            _isClosingAfterSave = true;
            try
            {
                await _viewModel.SaveProjectAsync();
            }
            catch (Exception ex)
            {
                AppLogger.LogError(AppResources.MainWindowSaveFailedLogPrefix + ex.Message, AppResources.MainWindowAppLogger, ex);
                // After a thrown save, the flag is reset so the next close attempt prompts again,
                // and the window stays open.
                _isClosingAfterSave = false;
                e.Cancel = true;
                AppDialog.Show(
                    this,
                    string.Format(AppResources.MainWindowSaveFailedMessage, ex.Message),
                    AppResources.MainWindowSaveFailedTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            // The save reports its own errors in the status bar and a cancelled Save As returns
            // quietly: the window stays open unless the project is now saved to a file.
            if (_viewModel.IsProjectModified || string.IsNullOrEmpty(_viewModel.ProjectFilePath))
            {
                _isClosingAfterSave = false;
                return;
            }
            // Settings are stored only after the save succeeded, just before the real close.
            SaveWindowSettings();
            Close();
        }

        /// <summary>
        /// Copies window state, orientation, timeline and preview options and the proxy option into
        /// the shared settings object, then saves it. It is called on close and before the
        /// preferences window opens.
        /// </summary>
        private void SaveWindowSettings()
        {
            // Until OnMainWindowLoaded applies the stored settings the window holds defaults only.
            if (!_settingsApplied) return;
            var settings = _settingsService.CurrentSettings;
            settings.IsMaximized = (WindowState == WindowState.Maximized);
            settings.IsLandscapeMode = _viewModel.IsLandscapeMode;
            settings.IsPortraitMode = _viewModel.IsPortraitMode;
            settings.TimelineZoom = _viewModel.Timeline.PixelsPerSecond;
            settings.SnapToGrid = _viewModel.Timeline.SnapToGrid;
            settings.UseNativeEngine = _viewModel.Preview.UseNativeEngine;
            settings.DefaultLayerHeight = _viewModel.Timeline.DefaultLayerHeight;
            settings.LayerHeightScale = _viewModel.Timeline.LayerHeightScale;
            settings.TimelineThumbnailMode = _viewModel.Timeline.TimelineThumbnailMode;
            settings.PreviewQuality = _viewModel.Preview.PreviewQuality;
            settings.AutoGenerateProxies = _viewModel.MediaPool.IsCreateProxiesEnabled;
            _settingsService.Save();
        }

        /// <summary>
        /// Refreshes the report button before opening the export window. Ctrl+E calls this handler
        /// too.
        /// </summary>
        internal void OnExportVideoClicked(object sender, RoutedEventArgs e)
        {
            RefreshRenderLogButton();
            OpenExportWindow();
        }

        /// <summary>
        /// Aktualisiert die CRASH-Report-Schaltfläche: nur sichtbar wenn ein Report existiert.
        /// Aufruf nach Render-Fehlern und periodisch.
        /// </summary>
        private void RefreshRenderLogButton()
        {
            if (CopyRenderLogButton == null) return;
            // Visibility is recomputed from RenderFailureLog.HasReport on each call: from the
            // two-second timer, from job failures and from the export handler.
            bool has = RenderFailureLog.HasReport;
            CopyRenderLogButton.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Kopiert den letzten Render-Fehlerbericht in die Zwischenablage.
        /// Der Report bleibt auf Platte – der Button bleibt sichtbar, sodass man ihn
        /// auch nachträglich noch einmal kopieren kann.
        /// </summary>
        private async void OnCopyRenderLogClicked(object sender, RoutedEventArgs e)
        {
            var path = RenderFailureLog.LastReportPath;
            // A missing path or file refreshes the button state and shows an information dialog
            // instead of copying.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                RefreshRenderLogButton();
                AppDialog.Show(this,
                    AppResources.MainWindowNoErrorReport,
                    AppResources.MainWindowAppLogger, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                // The file is read asynchronously and copied whole. A read or clipboard exception
                // is reported together with the path.
                var text = await File.ReadAllTextAsync(path);
                Clipboard.SetText(text);
                AppDialog.Show(this,
                    string.Format(AppResources.MainWindowErrorReportCopied, text.Length) + Environment.NewLine +
                    string.Format(AppResources.MainWindowErrorReportStoredAt, path),
                    AppResources.MainWindowAppLogger, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppDialog.Show(this,
                    string.Format(AppResources.MainWindowErrorReportReadFailed, ex.Message, path),
                    AppResources.MainWindowAppLogger, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ── Export-Button in der Timeline: legt direkt einen Render-Job in die Queue ─────────
        private void OnAddToQueueClicked(object sender, RoutedEventArgs e)
        {
            EnqueueExportTask();
        }

        /// <summary>
        /// Legt einen Render-Job in die Queue (Preset/Einstellungen = letzte Einstellungen).
        /// Gibt true zurueck, wenn ein Job angelegt wurde.
        /// </summary>
        private bool EnqueueExportTask()
        {
            // Checks run in order: the timeline needs at least one clip, then a loop region with
            // Out after In. Only then are the settings, output folder and a unique path resolved.
            var timeline = _viewModel.Timeline;
            if (timeline?.Tracks?.Any(t => t.Clips.Count > 0) != true)
            {
                AppDialog.Show(this,
                    AppResources.MainWindowProjectIsEmptyForQueue,
                    AppResources.MainWindowNothingToAddToRenderQueue, MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            var timelineVM = _viewModel.Timeline;
            // A region whose Out equals In is refused, as is one with Out before In.
            if (!timelineVM.HasLoopRegion || timelineVM.LoopOutPosition <= timelineVM.LoopInPosition)
            {
                // The render range comes from the In/Out region; without a valid one nothing is queued.
                AppDialog.Show(this,
                    AppResources.MainWindowLoopRegionActiveForQueue,
                    AppResources.MainWindowInvalidRenderRange, MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            var settings = WelvoVan.Services.RenderPipeline.RenderJobFactory.ResolveQueueSettings(_viewModel);
            var folder = WelvoVan.Services.RenderPipeline.RenderJobFactory.GetDefaultOutputFolder(_viewModel);
            var ext = WelvoVan.Services.RenderPipeline.RenderJob.ExtensionFor(settings.Format);
            // PNG sequences get a path built with an empty extension; other formats get the
            // extension for their format. BuildUniquePath picks the name inside the default output
            // folder.
            var path = settings.Format == WelvoVan.Services.RenderPipeline.RenderOutputFormat.PngSequence
                ? WelvoVan.Services.RenderPipeline.RenderJobFactory.BuildUniquePath(folder, WelvoVan.Services.RenderPipeline.RenderJobFactory.GetBaseName(_viewModel), string.Empty)
                : WelvoVan.Services.RenderPipeline.RenderJobFactory.BuildUniquePath(folder,
                    WelvoVan.Services.RenderPipeline.RenderJobFactory.GetBaseName(_viewModel), ext);
            // BuildJobs can return several jobs for one export. A null or empty result is reported
            // with its reason text, or a generic message when the reason is blank.
            var jobs = WelvoVan.Services.RenderPipeline.RenderJobFactory.BuildJobs(
                _viewModel, settings, path, progress: null, CancellationToken.None, out var reason);
            if (jobs == null || jobs.Count == 0)
            {
                AppDialog.Show(this,
                    string.IsNullOrWhiteSpace(reason) ? AppResources.MainWindowUnknownExportError : reason,
                    AppResources.MainWindowNothingToAddToRenderQueue, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            var queueService = RenderQueueProvider.Queue;
            // Every part is queued. The log line uses the first job's name, and the toast uses
            // that name for a single job or the part count for several.
            foreach (var job in jobs)
                queueService.Enqueue(job);

            AppLogger.LogInfo(
                $"Render-Queue: {jobs[0].JobName} ({jobs.Count} Teile) angelegt.",
                AppResources.MainWindowRenderQueueLogger);

            // Update busy indicator immediately (inside Render Queue window or not)
            UpdateBackgroundRenderStatus();

            // StatusBar info (no modal dialog, does not interrupt)
            string statusMessage = (jobs.Count == 1)
                ? AppResources.MainWindowRenderJobAddedToQueuePrefix + jobs[0].JobName
                : string.Format(AppResources.MainWindowRenderJobsAddedPartsToQueue, jobs.Count);
            // A toast is shown instead of a modal dialog, so queueing does not interrupt editing.
            ShowQueueToast(statusMessage);
            return true;
        }

        /// <summary>
        /// Each call stops the previous timer and starts a new four-second one. After rapid calls,
        /// the last message stays visible for the full four seconds.
        /// </summary>
        private void ShowQueueToast(string message)
        {
            QueueToastText.Text = message;
            QueueToastText.Visibility = Visibility.Visible;
            _queueToastTimer?.Stop();
            _queueToastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            _queueToastTimer.Tick += (_, _) =>
            {
                _queueToastTimer?.Stop();
                QueueToastText.Visibility = Visibility.Collapsed;
                _queueToastTimer = null;
            };
            _queueToastTimer.Start();
        }

        /// <summary>
        /// The inspector view gets the first chance to delete keyframes; otherwise, selected
        /// keyframes in the inspector view model are deleted. Returns false when neither had
        /// keyframes to remove.
        /// </summary>
        private bool TryConsumeKeyframeDelete()
        {
            if (_inspectorView?.TryConsumeKeyframeDelete() == true)
                return true;

            if (_viewModel?.Inspector != null && _viewModel.Inspector.HasAnySelectedKeyframes())
            {
                _viewModel.Inspector.DeleteSelectedKeyframes();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Handles shortcuts at window level in the tunnelling PreviewKeyDown phase, before the
        /// focused control sees the key, and a handled key does not reach that control. The first
        /// group (Shift+F5, Ctrl+S, Ctrl+O, Ctrl+N, Ctrl+E) runs even inside text fields.
        /// </summary>
        private void OnMainWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Shift+F5 rebuilds audio peaks. It is checked on its own, so the chain below still
            // runs for the same key press.
            if (e.Key == Key.F5 && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                _viewModel.RebuildAudioPeaksCommand.Execute(null);
                e.Handled = true;
            }

            if (e.Key == Key.S && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                    _viewModel.SaveProjectAsCommand.Execute(null);
                else
                    _viewModel.SaveProjectCommand.Execute(null);
                e.Handled = true;
            }
            else if (e.Key == Key.O && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                _viewModel.OpenProjectCommand.Execute(null);
                e.Handled = true;
            }
            else if (e.Key == Key.N && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                ShowNewProjectDialog();
                e.Handled = true;
            }
            else if (e.Key == Key.E && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                OnExportVideoClicked(this, new RoutedEventArgs());
                e.Handled = true;
            }

            // Walks up from the focused element through its visual parents. A TextBox or
            // RichTextBox anywhere on that path marks text editing, which keeps Delete, Backspace,
            // Space and several single-letter shortcuts for typing.
            bool textEditing = false;
            if (System.Windows.Input.Keyboard.FocusedElement is DependencyObject fd)
                for (DependencyObject d = fd; d != null; d = System.Windows.Media.VisualTreeHelper.GetParent(d))
                    if (d is TextBox || d is System.Windows.Controls.RichTextBox) { textEditing = true; break; }

            // Outside text fields, Delete and Backspace pick one target in this order: a 2D mask,
            // then the target recorded in DeleteMemory, then a fallback that tries keyframes
            // before the general selection.
            if (e.Key == Key.Delete || e.Key == Key.Back)
            {
                if (!textEditing)
                {
                    // 2D mask: delete selected or last if single
                    if (_viewModel.Inspector?.IsMaskEffectActive == true)
                    {
                        var mask2D = _viewModel.Inspector.ActiveMaskEffect;
                        // A mask is deleted when one is selected, or when the effect holds exactly
                        // one mask. With several masks and none selected, the key falls through to
                        // the other targets.
                        if (mask2D != null && (mask2D.SelectedMaskItem != null || mask2D.Masks.Count == 1))
                        {
                            // The undo snapshot is taken before the delete and committed after it,
                            // with the clip's effects and the preview masks refreshed in between.
                            _viewModel.Inspector?.RecordSnapshotBeforeEdit();
                            mask2D.DeleteSelectedMask();
                            _viewModel.Inspector?.TargetClip?.NotifyEffectsChanged();
                            _viewModel.Preview?.RefreshMasks();
                            _viewModel.Inspector?.CommitSnapshotAfterEdit("Mask gelöscht");
                            e.Handled = true;
                            return;
                        }
                    }
                    
                    // Centralized keyboard logic: if user clicked a keyframe last, we delete just the keyframe!
                    if (_viewModel.DeleteMemory == WelvoVan.ViewModels.DeleteTargetMemory.Keyframes)
                    {
                        // If keyframes were deleted and none remain selected, DeleteMemory is
                        // cleared so the next Delete uses the fallback. If nothing was deleted,
                        // the key continues to the shortcuts below.
                        if (TryConsumeKeyframeDelete())
                        {
                            if (_viewModel.Inspector == null || !_viewModel.Inspector.HasAnySelectedKeyframes())
                                _viewModel.DeleteMemory = WelvoVan.ViewModels.DeleteTargetMemory.None;
                            e.Handled = true;
                            return;
                        }
                    }
                    else if (_viewModel.DeleteMemory == WelvoVan.ViewModels.DeleteTargetMemory.MediaClip)
                    {
                        // The MediaClip, TimelineClips and LayerHeader memories all go to
                        // DeleteSelected.
                        _viewModel.DeleteSelected();
                        e.Handled = true;
                        return;
                    }
                    else if (_viewModel.DeleteMemory == WelvoVan.ViewModels.DeleteTargetMemory.TimelineClips || 
                             _viewModel.DeleteMemory == WelvoVan.ViewModels.DeleteTargetMemory.LayerHeader)
                    {
                        _viewModel.DeleteSelected();
                        e.Handled = true;
                        return;
                    }
                    else
                    {
                        // Fallback (no memory set)
                        if (TryConsumeKeyframeDelete())
                        {
                            e.Handled = true;
                            return;
                        }

                        // With no memory set and no keyframes deleted, the general selection
                        // delete runs.
                        _viewModel.DeleteSelected();
                        e.Handled = true;
                        return;
                    }
                }
            }

            // Ctrl+Shift+D is left to the preview's diagnostics toggle.
            if (e.Key == Key.D && Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                // Ctrl+D duplicates clips only when Shift is not held.
                _viewModel.Timeline.DuplicateClipCommand.Execute(null);
                e.Handled = true;
            }

            // Ctrl+A: select all keyframes (if keyframes are selected) and all items of the active panel
            if (e.Key == Key.A && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // During text editing, Ctrl+A is left to the text control and no later shortcut
                // runs.
                if (IsTextEditingContext(e)) return;

                // Proactive memory: if keyframes are selected anywhere, select all keyframes
                if (_viewModel?.Inspector != null && _viewModel.Inspector.HasAnySelectedKeyframes())
                {
                    // Selecting all keyframes does not end the handling; SelectAll below still
                    // runs.
                    _viewModel.Inspector.SelectAllKeyframes();
                    e.Handled = true;
                    // Do NOT break out, we just intercepted it for keyframes
                }

                // Strict Mouse-Hover check for Context
                bool hoverMedia = false;
                // A panel counts as hovered when the mouse position lies inside its bounds, when
                // it reports IsMouseOver, or when it holds keyboard focus.
                if (_mediaPoolView != null && _mediaPoolView.IsVisible)
                {
                    var posM = Mouse.GetPosition(_mediaPoolView);
                    if (posM.X >= 0 && posM.X <= _mediaPoolView.ActualWidth && posM.Y >= 0 && posM.Y <= _mediaPoolView.ActualHeight)
                        hoverMedia = true;
                    
                    if (_mediaPoolView.IsMouseOver || _mediaPoolView.IsKeyboardFocusWithin)
                        hoverMedia = true;
                }

                bool hoverTimeline = false;
                if (_timelineView != null && _timelineView.IsVisible)
                {
                    var posT = Mouse.GetPosition(_timelineView);
                    if (posT.X >= 0 && posT.X <= _timelineView.ActualWidth && posT.Y >= 0 && posT.Y <= _timelineView.ActualHeight)
                        hoverTimeline = true;

                    if (_timelineView.IsMouseOver || _timelineView.IsKeyboardFocusWithin)
                        hoverTimeline = true;
                }

                // Only steal context if we hovered explicitly over ONE of them, or they are uniquely focused
                if (hoverMedia && !hoverTimeline) _viewModel.LastActiveSelectionPanel = WelvoVan.ViewModels.ActiveSelectionPanel.MediaPool;
                else if (hoverTimeline && !hoverMedia) _viewModel.LastActiveSelectionPanel = WelvoVan.ViewModels.ActiveSelectionPanel.Timeline;

                // A hover decides the target panel only when exactly one panel is hovered, and
                // keyboard focus then overrides it. With no focused panel, selected media and no
                // selected timeline clip make the media pool the target; otherwise the earlier
                // panel is kept.
                if (_mediaPoolView != null && _mediaPoolView.IsKeyboardFocusWithin) _viewModel.LastActiveSelectionPanel = WelvoVan.ViewModels.ActiveSelectionPanel.MediaPool;
                else if (_timelineView != null && _timelineView.IsKeyboardFocusWithin) _viewModel.LastActiveSelectionPanel = WelvoVan.ViewModels.ActiveSelectionPanel.Timeline;
                else if (_viewModel?.MediaPool?.VisibleMediaItems != null)
                {
                    bool anyMediaSelected = _viewModel.MediaPool.VisibleMediaItems.Any(m => m.IsSelected);
                    if (anyMediaSelected && !_viewModel.Timeline.Tracks.Any(t => t.Clips.Any(c => c.IsSelected)))
                    {
                        _viewModel.LastActiveSelectionPanel = WelvoVan.ViewModels.ActiveSelectionPanel.MediaPool;
                    }
                }
                
                // SelectAll acts on whichever panel LastActiveSelectionPanel names after the steps
                // above.
                _viewModel.SelectAll();
                e.Handled = true;
                // Do NOT break out
            }

            // Every shortcut below is skipped while a text control is being edited.
            if (IsTextEditingContext(e)) return;

            // Ctrl+Shift+Z or Ctrl+Y = Redo
            if (e.Key == Key.Z && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // This branch comes before the Shift+Z branch, so Ctrl+Shift+Z redoes and never
                // reaches fit-to-content.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                    _viewModel.Redo();   // Ctrl+Shift+Z
                else
                    _viewModel.Undo();   // Ctrl+Z
                e.Handled = true;
            }
            else if (e.Key == Key.Y && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                _viewModel.Redo();          // Ctrl+Y (Windows-Standard-Redo)
                e.Handled = true;
            }
            else if (e.Key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // Ctrl+Shift+C copies clip attributes rather than the selection; Ctrl+Shift+V
                // below pastes them.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                    _viewModel.Timeline.CopyAttributes();
                else
                    _viewModel.CopySelected();
                e.Handled = true;
            }
            else if (e.Key == Key.X && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                _viewModel.CutSelected();
                e.Handled = true;
            }
            else if (e.Key == Key.V && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                    _viewModel.Timeline.PasteAttributes();
                else
                    _viewModel.PasteSelected();
                e.Handled = true;
            }
            else if (e.Key == Key.Space && !textEditing)
            {
                _viewModel.TogglePlayback();
                e.Handled = true;
            }
            else if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.None && !textEditing)
            {
                // Plain S splits the clip, but not while the project is saving; the key is marked
                // handled either way.
                if (_viewModel.IsSavingProject) { e.Handled = true; return; }
                _viewModel.SplitClip();
                e.Handled = true;
            }
            else if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.None && !textEditing)
            {
                _viewModel.Timeline.TrimStartCommand.Execute(null);
                e.Handled = true;
            }
            else if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.None && !textEditing)
            {
                _viewModel.Timeline.TrimEndCommand.Execute(null);
                e.Handled = true;
            }
            else if ((e.Key == Key.Z || (e.Key == Key.System && e.SystemKey == Key.Z)) && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            {
                // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so
                // both forms are checked. Alt+Z toggles ripple delete and returns.
                _viewModel.Timeline.IsRippleDeleteEnabled = !_viewModel.Timeline.IsRippleDeleteEnabled;
                AppLogger.LogInfo($"ShiftSlot ist jetzt aktiv: {_viewModel.Timeline.IsRippleDeleteEnabled}", AppResources.MainWindowTimelineDeleteLogger);
                e.Handled = true;
                return;
            }
            else if (e.Key == Key.Z && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                // Shift+Z fits the timeline to its content. Ctrl+Shift+Z never gets here because
                // of the earlier Ctrl+Z branch.
                _viewModel.Timeline.FitToContentCommand.Execute(null);
                e.Handled = true;
            }
            else if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.None && !textEditing)
            {
                _viewModel.RippleDeleteGap();
                AppLogger.LogInfo(AppResources.MainWindowPlayheadMovedToProjectStart, AppResources.MainWindowTimelineDeleteLogger);
                e.Handled = true;
            }
             else if (e.Key == Key.L && Keyboard.Modifiers == ModifierKeys.None)
             {
                 // Plain L toggles lock on the selected clips; Ctrl+L is handled by a later branch
                 // that toggles loop playback.
                 _viewModel.Timeline.ToggleLockSelectedClipsCommand.Execute(null);
                 e.Handled = true;
             }
             else if (e.Key == Key.N && Keyboard.Modifiers == ModifierKeys.None)
             {
                 // Plain N flips grid snapping; the value is stored with the other settings on
                 // close.
                 _viewModel.Timeline.SnapToGrid = !_viewModel.Timeline.SnapToGrid;
                 e.Handled = true;
             }
             else if (e.Key == Key.PageUp && Keyboard.Modifiers == ModifierKeys.None)
             {
                 _viewModel.Timeline.PageUpActionCommand.Execute(null);
                 e.Handled = true;
             }
             else if (e.Key == Key.PageDown && Keyboard.Modifiers == ModifierKeys.None)
             {
                 _viewModel.Timeline.PageDownActionCommand.Execute(null);
                 e.Handled = true;
             }
             else if ((e.Key == Key.D8 || e.Key == Key.NumPad8) && Keyboard.Modifiers == ModifierKeys.None)
             {
                 // Top-row and numpad digits act in numpad-arrow layout on the selected clips: 8
                 // moves up, 2 down, 4 shuffles left, 6 shuffles right.
                 _viewModel.Timeline.MoveSelectedClipsUpCommand.Execute(null);
                 e.Handled = true;
             }
             else if ((e.Key == Key.D2 || e.Key == Key.NumPad2) && Keyboard.Modifiers == ModifierKeys.None)
             {
                 _viewModel.Timeline.MoveSelectedClipsDownCommand.Execute(null);
                 e.Handled = true;
             }
             else if ((e.Key == Key.D4 || e.Key == Key.NumPad4) && Keyboard.Modifiers == ModifierKeys.None)
             {
                 _viewModel.Timeline.ShuffleSelectedClipLeftCommand.Execute(null);
                 e.Handled = true;
             }
             else if ((e.Key == Key.D6 || e.Key == Key.NumPad6) && Keyboard.Modifiers == ModifierKeys.None)
             {
                 _viewModel.Timeline.ShuffleSelectedClipRightCommand.Execute(null);
                 e.Handled = true;
             }
             else if (e.Key == Key.U && Keyboard.Modifiers == ModifierKeys.None)
             {
                _viewModel.Timeline.UngroupSelectedClipsCommand.Execute(null);
                e.Handled = true;
             }
             else if (e.Key == Key.G && Keyboard.Modifiers == ModifierKeys.None)
             {
                _viewModel.Timeline.GroupSelectedClipsCommand.Execute(null);
                e.Handled = true;
             }
             else if (e.Key == Key.I && Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
             {
                _viewModel.Timeline.ToggleShowFileNameOnClip();
                e.Handled = true;
             }
             else if (e.Key == Key.I && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
             {
                 _viewModel.MediaPool.ImportMediaCommand.Execute(null);
                 e.Handled = true;
             }
             else if (e.Key == Key.R && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
             {
                 // Without a selected clip, Ctrl+R is not marked handled and goes on to the
                 // focused control.
                 if (_viewModel.Timeline.SelectedClip != null)
                 {
                     _viewModel.Timeline.OpenSpeedControlDialogCommand.Execute(_viewModel.Timeline.SelectedClip);
                     e.Handled = true;
                 }
             }
            else if (e.Key == Key.L && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                _viewModel.Preview.ToggleLoop();
                e.Handled = true;
            }
            else if (e.Key == Key.I && Keyboard.Modifiers == ModifierKeys.None)
            {
                _viewModel.Timeline.SetInPoint();
                e.Handled = true;
            }
            else if (e.Key == Key.O && Keyboard.Modifiers == ModifierKeys.None)
            {
                _viewModel.Timeline.SetOutPoint();
                e.Handled = true;
            }
            else if ((e.Key == Key.X || (e.Key == Key.System && e.SystemKey == Key.X)) && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            {
                // Alt+X clears the loop region, with the same Key.System handling as Alt+Z.
                _viewModel.Timeline.ClearLoopRegion();
                e.Handled = true;
            }
            else if (e.Key == Key.OemQuestion || e.Key == Key.Divide)
            {
                // Slash or numpad divide sets In and Out from the selection, whatever modifiers
                // are held.
                _viewModel.Timeline.SetInOutFromSelection();
                e.Handled = true;
            }
            else if (e.Key == Key.OemComma && (Keyboard.Modifiers == ModifierKeys.None || Keyboard.Modifiers == ModifierKeys.Shift))
            {
                // Comma and period step between camera keyframes only when some exist or the 3D
                // tab is open; otherwise the key is not handled.
                if (_viewModel.Inspector != null && (_viewModel.Inspector.HasCameraKeyframes || _viewModel.Inspector.SelectedTab == WelvoVan.Models.InspectorTab.Space3D))
                {
                    _viewModel.Inspector.GoToPreviousCameraKeyCommand.Execute(null);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.OemPeriod && (Keyboard.Modifiers == ModifierKeys.None || Keyboard.Modifiers == ModifierKeys.Shift))
            {
                if (_viewModel.Inspector != null && (_viewModel.Inspector.HasCameraKeyframes || _viewModel.Inspector.SelectedTab == WelvoVan.Models.InspectorTab.Space3D))
                {
                    _viewModel.Inspector.GoToNextCameraKeyCommand.Execute(null);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Left)
            {
                // Shift moves by one second and no modifier moves by one step. With any other
                // modifier nothing happens, but the key is still marked handled.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                    _viewModel.StepBackwardSeconds(1);
                else if (Keyboard.Modifiers == ModifierKeys.None)
                    _viewModel.StepBackward();
                e.Handled = true;
            }
            else if (e.Key == Key.Right)
            {
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                    _viewModel.StepForwardSeconds(1);
                else if (Keyboard.Modifiers == ModifierKeys.None)
                    _viewModel.StepForward();
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                // Up and Down mirror Right and Left, except that Ctrl zooms the timeline in or
                // out.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                    _viewModel.Timeline.ZoomIn();
                else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                    _viewModel.StepForwardSeconds(1);
                else if (Keyboard.Modifiers == ModifierKeys.None)
                    _viewModel.StepForward();
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                    _viewModel.Timeline.ZoomOut();
                else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                    _viewModel.StepBackwardSeconds(1);
                else if (Keyboard.Modifiers == ModifierKeys.None)
                    _viewModel.StepBackward();
                e.Handled = true;
            }
            else if (e.Key == Key.Home)
            {
                if (Keyboard.Modifiers == ModifierKeys.None || Keyboard.Modifiers == ModifierKeys.Control)
                {
                    // Home and End, alone or with Ctrl, jump to the start or end and scroll the
                    // timeline so the playhead is in view.
                    _viewModel.Preview.GoToStart();
                    _timelineView?.ScrollToPlayhead();
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.End)
            {
                if (Keyboard.Modifiers == ModifierKeys.None || Keyboard.Modifiers == ModifierKeys.Control)
                {
                    _viewModel.Preview.GoToEnd();
                    _timelineView?.ScrollToPlayhead();
                    e.Handled = true;
                }
            }
        }

        private static bool IsTextEditingContext(KeyEventArgs e)
        {
            return InputHelpers.IsTextEditingContext(e);
        }

        private void OnMenuExitClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Toggles debug logging together with both AppLogger playback flags, and restyles the
        /// button, text, icon and tooltip to match.
        /// </summary>
        private void OnToggleTimelineDebugClicked(object sender, RoutedEventArgs e)
        {
            _timelineDebugEnabled = !_timelineDebugEnabled;
            AppLogger.PlaybackLoggingEnabled = _timelineDebugEnabled; // Link global playback logging to timer debug toggle
            AppLogger.DeepPlaybackLoggingEnabled = _timelineDebugEnabled;
            if (_timelineDebugEnabled)
            {
                TimelineDebugLogger.LogSessionStart(_viewModel);
                TimelineDebugButton.Background  = new SolidColorBrush(Color.FromRgb(0x48, 0x48, 0x48)); // Grau
                TimelineDebugButton.BorderBrush = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66));
                TimelineDebugText.Text        = "LOG  ON";
                TimelineDebugText.Foreground  = System.Windows.Media.Brushes.White;
                TimelineDebugIcon.Data        = (Geometry)FindResource("FaConsole");
                TimelineDebugButton.ToolTip     = "Debug logging ON: <timeline action> + playback decisions -> " + TimelineDebugLogger.LogPath + " (click to disable)";
                AppLogger.LogInfo("DEBUG SESSION LOGGING STARTED", AppResources.MainWindowMainWindow);
                AppLogger.LogInfo($"DEBUG ON: timeline + playback decisions will be logged to {TimelineDebugLogger.LogPath}", AppResources.MainWindowMainWindow);
                // On enabling, logs a snapshot of the playhead and each clip containing it, with
                // its fades, transitions and head overlap, as the session's starting state.
                if (DataContext is MainViewModel vm)
                {
                    var playheadTime = vm.Timeline.PlayheadPosition;
                    var clipsAtPlayhead = vm.Timeline.Tracks
                        .SelectMany(t => t.Clips)
                        .Where(c => c.ContainsTime(playheadTime))
                        .ToList();
                    AppLogger.LogInfo($"Timeline debug session start: playhead={playheadTime} ({playheadTime.TotalSeconds:F3}s), clipsAtPlayhead={clipsAtPlayhead.Count}, nativeEngineActive={vm.Preview?.NativeEngineEngaged}, isPlaying={vm.Preview?.IsPlaying}", AppResources.MainWindowMainWindow);
                    foreach (var clip in clipsAtPlayhead)
                    {
                        AppLogger.LogInfo($"DEBUG CLIP CHECK -> Clip: {clip.Name} Track: {clip.TrackIndex} StartTime: {clip.StartTime} EndTime: {clip.EndTime} FadeIn: {clip.FadeInDuration.TotalSeconds:F2}s Trans: {clip.FadeInTransition} FadeOut: {clip.FadeOutDuration.TotalSeconds:F2}s Trans: {clip.FadeOutTransition} HeadOverlap: {clip.HeadOverlapSpan.TotalSeconds:F2}s Trans: {clip.HeadCrossfadeTransition}", AppResources.MainWindowMainWindow);
                    }
                }
                AppLogger.LogInfo("DEBUG SESSION LOGGING STARTED", AppResources.MainWindowMainWindow);
            }
             else
             {
                 TimelineDebugLogger.LogSessionStop();
                 // Clearing the local values lets the button fall back to the brushes of its
                 // style.
                 TimelineDebugButton.ClearValue(Button.BackgroundProperty);
                 TimelineDebugButton.ClearValue(Button.BorderBrushProperty);
                 TimelineDebugText.Text        = "LOG  OFF";
                 // The text brush is reset only if the resource is found; otherwise the white
                 // foreground set on enabling remains.
                 if (TryFindResource("TextPrimaryBrush") is Brush sc) TimelineDebugText.Foreground = sc;
                 TimelineDebugIcon.Data        = (Geometry)FindResource("FaRecord");
                 TimelineDebugButton.ToolTip     = "Debug logging OFF (click to enable)";
                 AppLogger.LogInfo("DEBUG WIDGET OFF: timeline + playback logs disabled", AppResources.MainWindowMainWindow);
             }
        }

        private void OnAppLogClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opened non-modally. A failure to open it is only logged, not shown.
                var logWindow = new ActivityHistoryWindow { Owner = this };
                logWindow.Show();
            }
            catch (Exception ex)
            {
                AppLogger.LogError($"Activity history window failed: {ex.Message}", AppResources.MainWindowAppLogger);
            }
        }

        private async void OnCheckForUpdatesClicked(object sender, RoutedEventArgs e)
        {
            // The button stays disabled until the check finishes. The ongoing text is replaced
            // once the check's result sets the button status.
            CheckForUpdatesButton.IsEnabled = false;
            CheckForUpdatesText.Text = AppResources.MainWindowUpdateCheckOngoing;

            try
            {
                await CheckForUpdatesAsync(false);
            }
            catch (Exception ex)
            {
                AppLogger.LogError(string.Format(AppResources.MainWindowUpdateCheckFailed, ex.Message), AppResources.MainWindowUpdateLogger);
            }
            finally
            {
                CheckForUpdatesButton.IsEnabled = true;
            }
        }

        private bool IsUpdateAvailable()
        {
            // Reports the flag set by the last successful check.
            return _isUpdateAvailable;
        }

        /// <summary>
        /// Returns true when the service reports success with both versions; a failed or thrown
        /// check returns false. At startup the update window still appears when a newer version
        /// exists, but the no-update and failure dialogs are suppressed.
        /// </summary>
        private async Task<bool> CheckForUpdatesAsync(bool isStartup)
        {
            try
            {
                AppLogger.LogInfo(AppResources.MainWindowUpdateCheckStarted, AppResources.MainWindowUpdateLogger);

                var result = await UpdateService.Instance.CheckForUpdatesAsync();

                // Both versions must be present as well as Success; otherwise the result is
                // handled as a failure.
                if (result.Success && result.CurrentVersion != null && result.LatestVersion != null)
                {
                    // Formatiere Version mit Build-Nummer (falls vorhanden)
                    string currentVersionDisplay = UpdateService.FormatVersion(result.CurrentVersion, result.CurrentVersionRaw);
                    string latestVersionDisplay = UpdateService.FormatVersion(result.LatestVersion, result.LatestVersionRaw);

                    AppLogger.LogInfo($"Update check completed successfully. Current: {currentVersionDisplay}, Latest: {latestVersionDisplay}, Update available: {result.IsUpdateAvailable}", AppResources.MainWindowUpdateLogger);

                    // The flag and the button style follow the result before any dialog is shown.
                    _isUpdateAvailable = result.IsUpdateAvailable;
                    SetUpdateStatus(result.IsUpdateAvailable);

                    if (result.IsUpdateAvailable)
                    {
                        // A failure to show the update window is logged as a warning, and the
                        // check still counts as successful.
                        try
                        {
                            // Update-Fenster anzeigen
                            var updateDialog = new UpdateAvailableWindow(
                                result.CurrentVersion, // Version-Objekt
                                result.LatestVersion,  // Version-Objekt
                                result.CurrentVersionRaw, // Original-String mit Build-Nummer
                                result.LatestVersionRaw  // Original-String mit Build-Nummer
                            );
                            updateDialog.Owner = this;
                            updateDialog.ShowDialog();
                        }
                        catch (Exception ex)
                        {
                            AppLogger.LogWarning($"Failed to show update dialog: {ex.Message}", AppResources.MainWindowUpdateLogger, ex);
                        }
                    }
                    else if (!isStartup)
                    {
                        AppDialog.Show(this, string.Format(AppResources.MainWindowYouAreUsingLatestVersion, currentVersionDisplay),
                            AppResources.MainWindowNoUpdateAvailable, MessageBoxButton.OK, MessageBoxImage.Information);
                    }

                    return true;
                }
                else
                {
                    AppLogger.LogInfo(AppResources.MainWindowUpdateCheckFailedList + result.ErrorMessage, AppResources.MainWindowUpdateLogger);
                    // A failed check resets the button to its normal look.
                    SetUpdateStatus(false);

                    if (!isStartup)
                    {
                        // When the service gives no error text, the message falls back to a fixed
                        // resource text.
                        AppDialog.Show(this, AppResources.MainWindowUpdateCheckFailedMessagePrefix + (result.ErrorMessage ?? AppResources.MainWindowCheckCustomUpdateUrl),
                            AppResources.MainWindowUpdateError, MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError(AppResources.MainWindowUnexpectedErrorUpdateCheck + ex.Message, AppResources.MainWindowUpdateLogger);

                if (!isStartup)
                {
                    AppDialog.Show(this, AppResources.MainWindowUpdateCheckFailedPrefix + ex.Message,
                        AppResources.MainWindowUpdateError, MessageBoxButton.OK, MessageBoxImage.Error);
                }

                return false;
            }
        }

        private void SetUpdateStatus(bool available)
        {
            // When an update is available the button shows bold black text on gold; otherwise it
            // uses the theme brushes from resources. The tooltip is the same in both states.
            if (available)
            {
                CheckForUpdatesText.Text = AppResources.MainWindowUpdateAvailable;
                CheckForUpdatesText.Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0x00, 0x00)); // Black for maximum contrast
                CheckForUpdatesText.FontWeight = FontWeights.Bold;
                CheckForUpdatesButton.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xD7, 0x00)); // Gold background
                CheckForUpdatesButton.BorderBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xD7, 0x00)); // Gold border
                CheckForUpdatesButton.ToolTip = AppResources.MainWindowUpdateButtonTooltip;
            }
            else
            {
                CheckForUpdatesText.Text = AppResources.MainWindowCheckForUpdates;
                CheckForUpdatesText.Foreground = (Brush)FindResource("TextPrimaryBrush");
                CheckForUpdatesText.FontWeight = FontWeights.SemiBold;
                CheckForUpdatesButton.Background = (Brush)FindResource("AccentButtonBackgroundBrush");
                CheckForUpdatesButton.BorderBrush = (Brush)FindResource("AccentButtonBorderBrush");
                CheckForUpdatesButton.ToolTip = AppResources.MainWindowUpdateButtonTooltip;
            }
        }

        private async void MenuUpdateApp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Menu route to the same non-startup check as the toolbar button, but without
                // disabling that button.
                await CheckForUpdatesAsync(false);
            }
            catch (Exception ex)
            {
                AppLogger.LogError(string.Format(AppResources.MainWindowUpdateCheckFailed, ex.Message), AppResources.MainWindowUpdateLogger);
            }
        }

        /// <summary>
        /// The top-bar button and the menu entry share one handler.
        /// </summary>
        private void BtnActivate_Click(object sender, RoutedEventArgs e) => MenuActivate_Click(sender, e);

        private void MenuActivate_Click(object sender, RoutedEventArgs e)
        {
            // The activation UI is refreshed only when the dialog reports success.
            if (WelvoVan.Services.LicenseManager.ShowActivationDialog(this))
                UpdateActivationUI();
        }

        /// <summary>
        /// Klick in die Statusleiste hebt die Track-Auswahl auf.
        /// </summary>
        private void OnStatusBarMouseDown(object sender, MouseButtonEventArgs e)
        {
            _viewModel?.Timeline?.DeselectAllTracks();
        }

        private void InitializeBackgroundRenderStatus()
        {
            // Each queue event is marshalled onto the window's dispatcher with Invoke, so the
            // controls are touched on the UI thread whatever thread raises the event.
            var q = RenderQueueProvider.Queue;
            q.JobQueued += _ => Dispatcher.Invoke(UpdateBackgroundRenderStatus);
            q.JobStarted += _ => Dispatcher.Invoke(UpdateBackgroundRenderStatus);
            q.JobProgress += (_, __) => Dispatcher.Invoke(UpdateBackgroundRenderStatus);
            q.JobCompleted += _ => Dispatcher.Invoke(UpdateBackgroundRenderStatus);
            // A failed job also refreshes the report button, since the failure can leave a report
            // to copy.
            q.JobFailed += (_, __) =>
            {
                Dispatcher.Invoke(() =>
                {
                    UpdateBackgroundRenderStatus();
                    RefreshRenderLogButton();
                });
            };
            q.JobCancelled += _ => Dispatcher.Invoke(UpdateBackgroundRenderStatus);
            // QueueCompleted shows the done state; QueueChanged only updates the export button.
            q.QueueCompleted += () => Dispatcher.Invoke(OnBackgroundQueueCompleted);

            q.QueueChanged += () => Dispatcher.Invoke(UpdateExportMediaButtonState);

            // Applied once here so the controls match the queue's state before any event arrives.
            UpdateExportMediaButtonState();
            UpdateBackgroundRenderStatus();
        }

        private void UpdateExportMediaButtonState()
        {
            if (ExportMediaButton == null) return;
            // The export button is enabled when the queue holds any job, whatever its status.
            ExportMediaButton.IsEnabled = RenderQueueProvider.Queue.Jobs.Any();
            ExportMediaButton.ToolTip = ExportMediaButton.IsEnabled
                ? AppResources.MainWindowExportMediaTooltip
                : AppResources.MainWindowExportMediaNoJobsTooltip;
        }

        /// <summary>
        /// Shows the job count and percentage while jobs are pending or rendering. Once nothing
        /// runs or waits, it hands over to the completion display or hides the indicator.
        /// </summary>
        private void UpdateBackgroundRenderStatus()
        {
            var q = RenderQueueProvider.Queue;
            var jobs = q.Jobs.ToList();

            if (jobs.Count == 0)
            {
                // Always hide busy indicator when queue is empty (even if it was never started)
                BackgroundRenderStatusButton.Visibility = Visibility.Collapsed;
                return;
            }

            int total = jobs.Count;
            // Completed, failed and cancelled jobs all count as finished.
            int finished = jobs.Count(j =>
                j.Status is RenderJobStatus.Completed or RenderJobStatus.Failed or RenderJobStatus.Cancelled);
            var current = q.CurrentJob;
            // A job counts as running if the queue has a current job or any job reports Rendering.
            bool isRunning = current != null || jobs.Any(j => j.Status == RenderJobStatus.Rendering);

            // Queue without an active render -> run completion handling or hide the indicator
            if (!isRunning && q.PendingJobs.Count == 0)
            {
                // If the indicator is still visible, run the completion handling
                if (_queueCompletionTimer == null && BackgroundRenderStatusButton.Visibility == Visibility.Visible)
                    OnBackgroundQueueCompleted();
                else if (_queueCompletionTimer == null)
                    BackgroundRenderStatusButton.Visibility = Visibility.Collapsed;
                return;
            }

            // Reaching this point means work is still running or waiting, so any hide countdown
            // left from an earlier completion is cancelled and the indicator is shown.
            _queueCompletionTimer?.Stop();
            _queueCompletionTimer = null;

            BackgroundRenderStatusButton.Visibility = Visibility.Visible;
            BackgroundRenderStatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00C3FF"));

            // Example: 4 jobs with 1 finished and one rendering give done = min(4, 1 + 1) = 2,
            // shown as 2/4. With nothing finished and nothing running but jobs pending, done is
            // raised from 0 to 1.
            int done = Math.Min(total, finished + (isRunning ? 1 : 0));

            if (done == 0 && total > 0) done = 1;
            BackgroundRenderCountText.Text = $"{done}/{total}";

            double currentProgress = current?.Progress ?? 0.0;
            // The formula treats Progress as a 0–100 percentage of the current job. For example, 1
            // finished job of 4 with the current job at 50 gives (100 + 50) / 4 = 37.5, shown as
            // 38%.
            double percent = total > 0
                ? Math.Clamp(((finished * 100.0) + currentProgress) / total, 0, 100)
                : 0;
            BackgroundRenderPercentText.Text = $"{percent:0}%";
        }

        /// <summary>
        /// Shows completed over total with the text done, then starts a five-second countdown that
        /// hides the indicator. An empty queue hides it at once, but the countdown still starts.
        /// </summary>
        private void OnBackgroundQueueCompleted()
        {
            var jobs = RenderQueueProvider.Queue.Jobs.ToList();
            int total = jobs.Count;
            // Only Completed jobs count here, so failed or cancelled jobs lower the numerator; for
            // example, 2/3 when one of three jobs failed.
            int completed = jobs.Count(j => j.Status == RenderJobStatus.Completed);

            // If there are no jobs, immediately hide persistent busy indicator
            if (total == 0)
            {
                BackgroundRenderStatusButton.Visibility = Visibility.Collapsed;
            }

            BackgroundRenderStatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00C3FF"));
            BackgroundRenderCountText.Text = $"{completed}/{total}";
            BackgroundRenderPercentText.Text = "done";

            // stop any existing completion timer and start a new one to hide indicator
            _queueCompletionTimer?.Stop();
            _queueCompletionTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _queueCompletionTimer.Tick += (s, e) =>
            {
                _queueCompletionTimer?.Stop();
                _queueCompletionTimer = null;
                BackgroundRenderStatusButton.Visibility = Visibility.Collapsed;
            };
            _queueCompletionTimer.Start();
        }

        private void OnBackgroundRenderStatusClicked(object sender, RoutedEventArgs e)
        {
            // The click is marked handled before the modal export window opens. The status is
            // refreshed once that window has closed.
            e.Handled = true;
            OpenExportWindow();
            UpdateBackgroundRenderStatus();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Each dispose is wrapped on its own, so a failure in the preview pipeline does not
            // stop the view model from being disposed.
            try { _previewView.DisposePipeline(); } catch { }
            try { _viewModel.Dispose(); } catch { }
            base.OnClosed(e);
            // Ensure the process actually terminates when the main window is closed
            try
            {
                // Shutdown with exit code 0 ends the application when this window closes, whatever
                // other windows are still open.
                System.Windows.Application.Current?.Shutdown(0);
            }
            catch { /* Best effort: app may already be shutting down */ }
        }
    }
}
