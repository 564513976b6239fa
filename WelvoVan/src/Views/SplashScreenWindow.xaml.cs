/*
 * Shows a themed splash window, then runs the editor's startup steps one by one before handing off
 * to the main window. On load, OnSplashScreenLoaded loads FFmpeg's shared libraries, probes
 * hardware encoders, creates the audio peak singleton and preloads fonts. It then builds
 * MainWindow, makes it the application's main window, shows it and closes the splash. Every step
 * calls UpdateStatus, which sets the status texts and animates the progress bar toward that step's
 * percentage. The short delays between steps give each animation and text change time to render.
 * The splash follows ThemeManager's theme changes until it closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WelvoVan.Services;
using WelvoVan.Services.RenderPipeline;

namespace WelvoVan.Views
{
    public partial class SplashScreenWindow : Window
    {
        public SplashScreenWindow()
        {
            InitializeComponent();

            // Apply initial theme
            ApplySplashTheme(ThemeManager.CurrentTheme);

            // Subscribe to theme changes
            ThemeManager.ThemeChanged += ApplySplashTheme;

            // Unsubscribe when closed
            Closed += (_, _) => ThemeManager.ThemeChanged -= ApplySplashTheme;

            // Center the window
            double screenWidth = SystemParameters.PrimaryScreenWidth;
            double screenHeight = SystemParameters.PrimaryScreenHeight;
            // Left is clamped to 0, and Top sits 70 above true centre but never above 20. For a
            // 1080-high screen and a 400-high window, Top is (1080-400)/2-70 = 270. For a
            // 1000-high window it would be -30, so it becomes 20.
            Left = Math.Max(0.0, (screenWidth - Width) / 2.0);
            Top = Math.Max(20.0, ((screenHeight - Height) / 2.0) - 70.0);

            // Startup work waits for Loaded so that the named elements exist and the splash is on
            // screen while the steps run.
            Loaded += OnSplashScreenLoaded;
            TxtVersion.Text = Bxm.Qpl.Kvs;
        }



        /// <summary>
        /// Only AppTheme.Blue gets the blue palette, and every other theme value falls through to
        /// the dark palette. Each call builds new brushes and replaces those from the previous
        /// call, so calling it again on a theme change is enough.
        /// </summary>
        public void ApplySplashTheme(AppTheme theme)
        {
            if (theme == AppTheme.Blue)
            {
                // Blue Theme Colors
                MainBorder.Background = new SolidColorBrush(Color.FromRgb(11, 15, 25)); // #0B0F19
                MainBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(29, 78, 216)); // #1D4ED8
                
                panelDropShadow.Color = Color.FromRgb(2, 6, 23);
                panelDropShadow.Opacity = 0.92;
                
                bgGlowIn.Color = Color.FromArgb(36, 59, 130, 246);
                bgGlowMid.Color = Color.FromArgb(8, 29, 78, 216);
                
                txtNeonStrokeGlow.Color = Color.FromRgb(56, 189, 248);
                txtNeonStrokeGlow.Opacity = 0.6;

                txtFLEX.Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248)); // #38BDF8
                txtEditor.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)); // #94A3B8

                PipelineCardBorder.Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)); // #0F172A
                PipelineCardBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(30, 58, 138)); // #1E3A8A

                txtPipelineRuntime.Foreground = new SolidColorBrush(Color.FromRgb(147, 197, 253)); // #93C5FD
                txtSplashStatus.Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)); // #E2E8F0

                txtSplashPercent.Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248)); // #38BDF8
                txtSplashSubStatus.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)); // #64748B
                TxtVersion.Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105));    // #475569

                SplashProgress.Background = new SolidColorBrush(Color.FromRgb(15, 23, 42));
                // The gradient runs left to right across the progress fill, from the darker stop
                // at 0.0 to the lighter stop at 1.0.
                var pbGradient = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(1, 0)
                };
                pbGradient.GradientStops.Add(new GradientStop(Color.FromRgb(37, 99, 235), 0.0));  // #2563EB
                pbGradient.GradientStops.Add(new GradientStop(Color.FromRgb(56, 189, 248), 1.0));   // #38BDF8
                SplashProgress.Foreground = pbGradient;
            }
            else
            {
                // Default Dark Theme Colors
                MainBorder.Background = new SolidColorBrush(Color.FromRgb(28, 28, 28)); // #1C1C1C
                MainBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(51, 51, 51)); // #333333

                panelDropShadow.Color = Colors.Black;
                panelDropShadow.Opacity = 0.85;

                bgGlowIn.Color = Color.FromArgb(10, 255, 255, 255);
                bgGlowMid.Color = Color.FromArgb(3, 255, 255, 255);
                txtNeonStrokeGlow.Color = Color.FromRgb(204, 204, 204);
                txtNeonStrokeGlow.Opacity = 0.35;

                txtFLEX.Foreground = new SolidColorBrush(Color.FromRgb(204, 204, 204)); // #CCCCCC
                txtEditor.Foreground = new SolidColorBrush(Color.FromRgb(153, 153, 153)); // #999999

                PipelineCardBorder.Background = new SolidColorBrush(Color.FromRgb(37, 37, 37)); // #252525
                PipelineCardBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(51, 51, 51)); // #333333

                txtPipelineRuntime.Foreground = new SolidColorBrush(Color.FromRgb(204, 204, 204)); // #CCCCCC
                txtSplashStatus.Foreground = new SolidColorBrush(Color.FromRgb(204, 204, 204)); // #CCCCCC

                txtSplashPercent.Foreground = new SolidColorBrush(Color.FromRgb(204, 204, 204)); // #CCCCCC
                txtSplashSubStatus.Foreground = new SolidColorBrush(Color.FromRgb(119, 119, 119)); // #777777
                TxtVersion.Foreground = new SolidColorBrush(Color.FromRgb(102, 102, 102));   // #666666

                SplashProgress.Background = new SolidColorBrush(Color.FromRgb(37, 37, 37));
                var pbGradient = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(1, 0)
                };
                pbGradient.GradientStops.Add(new GradientStop(Color.FromRgb(136, 136, 136), 0.0)); // #888888
                pbGradient.GradientStops.Add(new GradientStop(Color.FromRgb(255, 255, 255), 1.0)); // #FFFFFF
                SplashProgress.Foreground = pbGradient;
            }
        }
    /// <summary>
    /// This is an async void event handler, so the outer catch is what stops a failure from
    /// escaping onto the dispatcher. mainWindow is declared outside the try so the catch can tell
    /// whether construction had finished.
    /// </summary>
    private async void OnSplashScreenLoaded(object sender, RoutedEventArgs e)
    {
        MainWindow mainWindow = null;
        try
        {
            UpdateStatus((Bxm.Qpl.Wyh()), (Bxm.Qpl.Wyi()), 8.0);
            AppLogger.LogInfo((Bxm.Qpl.Xxk()), (Bxm.Qpl.Vmi()));
            // These awaits hand control back to the dispatcher, so the status text and the 250 ms
            // progress animation can draw between steps.
            await Task.Delay(80);
            UpdateStatus((Bxm.Qpl.Xxl()), (Bxm.Qpl.Xxm()), 22.0);

            // 3. Probe FFmpeg hardware encoders
            string ffmpegPath = FFmpegService.FFmpegExecutablePath;
            if (!string.IsNullOrEmpty(ffmpegPath))
            {
                var _ = Path.GetFileName(ffmpegPath);
            }
            // FFmpeg's shared libraries (ffmpeg/bin, PATH, FFMPEG_SHARED_DIR) are looked for once here,
            // before any decoder, thumbnail or export needs them; without them the editor still starts.
            try { WelvoVan.Media.FFmpegLoader.Initialize(); }
            catch (Exception ex) { AppLogger.LogWarning("FFmpeg shared libraries not found: " + ex.Message, nameof(SplashScreenWindow)); }
            await Task.Delay(100);

            UpdateStatus((Bxm.Qpl.Xxn()), (Bxm.Qpl.Xxo()), 40.0);
            string encoderText = (Bxm.Qpl.Xxp());

            if (!string.IsNullOrEmpty(ffmpegPath))
            {
                try
                {
                    // Only encoders flagged IsHardware are kept, and repeated display names are
                    // merged by Distinct before joining. If none are found, encoderText keeps the
                    // value it was given before the probe.
                    var all = await HardwareEncoderDetector.GetAllAsync(ffmpegPath);
                    var hardware = all.Where(enc => enc.IsHardware).ToList();
                    if (hardware.Count > 0)
                    {
                        encoderText = (Bxm.Qpl.Xxq()) + string.Join((Bxm.Qpl.Kin()), hardware.Select(enc => enc.DisplayName).Distinct());
                    }
                }
                catch (Exception ex)
                {
                    // A failed probe is only logged, and startup continues with the default
                    // encoder text.
                    AppLogger.LogWarning((Bxm.Qpl.Xxr()) + ex.Message, (Bxm.Qpl.Xxs()));
                }
            }

            UpdateStatus((Bxm.Qpl.Xxt()), encoderText, 52.0);
            await Task.Delay(120);

            UpdateStatus((Bxm.Qpl.Xxu()), (Bxm.Qpl.Xxv()), 65.0);
            await Task.Delay(80);

            // 4. Initialize AudioPeakService singleton
            UpdateStatus((Bxm.Qpl.Xxw()), (Bxm.Qpl.Xxx()), 76.0);
            // Reading Instance and discarding it forces the singleton to be created now rather
            // than on first use inside the editor.
            _ = AudioPeakService.Instance;
            await Task.Delay(80);

            // 5. Preload system fonts
            UpdateStatus((Bxm.Qpl.Xxy()), (Bxm.Qpl.Xxz()), 85.0);
            // Fonts are loaded here so they are ready before MainWindow is built.
            await FontService.PreloadFontsAsync();

            // 6. Build MainWindow and settle UI
            UpdateStatus((Bxm.Qpl.Xyk()), (Bxm.Qpl.Xyl()), 92.0);
            await Task.Delay(80);

            UpdateStatus((Bxm.Qpl.Xym()), (Bxm.Qpl.Xyn()), 96.0);
            // Yield lets the dispatcher render the 96% status before the MainWindow constructor
            // takes the UI thread.
            await Task.Yield();

            mainWindow = new MainWindow();

            // 7. Complete
            UpdateStatus((Bxm.Qpl.Xyo()), (Bxm.Qpl.Xyp()), 100.0);
            await Task.Delay(160);

            // Set main window, show it, and close splash
            Application.Current.MainWindow = mainWindow;
            // The new window is made the application's main window before the splash closes, and
            // it is shown before Close. This way a window is open at every moment. It also means
            // that, under a shutdown mode tied to the main window, closing the splash does not end
            // the app.
            mainWindow.Show();
            Close();
        }
        catch (Exception ex)
        {
            AppLogger.LogError((Bxm.Qpl.Xyq()), (Bxm.Qpl.Vmi()), ex);
            // A missing mainWindow means the failure happened before the editor could be built, so
            // the only option is to report the error and stop. Otherwise the main window exists,
            // and it is shown despite the error.
            if (mainWindow == null)
            {
                MessageBox.Show((Bxm.Qpl.Xyr()) + ex.Message + (Bxm.Qpl.Xys()), (Bxm.Qpl.Xyt()), MessageBoxButton.OK, MessageBoxImage.Error);
                // Exit code -1 marks this startup failure for whatever launched the process.
                Application.Current.Shutdown(-1);
            }
            else
            {
                // Same handoff as the success path: the main window is installed and shown before
                // the splash closes.
                Application.Current.MainWindow = mainWindow;
                mainWindow.Show();
                Close();
            }
        }
    }

    /// <summary>
    /// Sets the two status texts and animates the bar toward targetProgress. The percent text is
    /// the target rounded to an integer plus a suffix, so 52.0 gives "52" followed by that suffix.
    /// The sub-status and percent elements are null-checked before use.
    /// </summary>
    private void UpdateStatus(string message, string subStatus, double targetProgress)
    {
        txtSplashStatus.Text = message;
        if (txtSplashSubStatus != null)
        {
            txtSplashSubStatus.Text = subStatus;
        }

        if (txtSplashPercent != null)
        {
            txtSplashPercent.Text = $"{(int)Math.Round(targetProgress)}{(Bxm.Qpl.Yuj())}";
        }

        var anim = new DoubleAnimation
        {
            To = targetProgress,
            Duration = TimeSpan.FromMilliseconds(250),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        // BeginAnimation replaces any animation still running on Value. A call that arrives less
        // than 250 ms after the last one picks up from the current animated value instead of
        // jumping. With EaseOut, most of the movement happens early in the 250 ms.
        SplashProgress.BeginAnimation(ProgressBar.ValueProperty, anim);

    }
}
}
