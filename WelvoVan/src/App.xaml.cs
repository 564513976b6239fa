using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelvoVan.Services;
using WelvoVan.Views;
using WelvoVan.ViewModels;
using System.Threading.Tasks;

namespace WelvoVan;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Ensure path to Skia DLLs is in PATH
        string appDir = AppDomain.CurrentDomain.BaseDirectory;
        string currentPath = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!currentPath.Contains(appDir, StringComparison.OrdinalIgnoreCase))
        {
            // The app directory is prepended so its native libraries are found before any
            // same-named copies elsewhere on PATH; the Contains check avoids adding it twice.
            Environment.SetEnvironmentVariable("PATH", appDir + ";" + currentPath);
        }

        // Initialize Logger
        AppLogger.Initialize();
        AppLogger.LogInfo("Application Startup", "Application");

        // Global Exception Handlers
        this.DispatcherUnhandledException += (s, args) =>
        {
            AppLogger.LogError("UNHANDLED DISPATCHER EXCEPTION: " + args.Exception.Message, "App.DispatcherUnhandledException", args.Exception);
            // Marking the exception handled keeps the application running after any UI-thread
            // exception, not only after logging.
            args.Handled = true; // Prevent immediate crash to allow logging
        };
        
        // Clean up any leftover setup files from previous updates
        WelvoVan.Services.UpdateService.CleanExistingSetupFiles();

        // Background retries to clean leftover setup files
        Task.Run(async () => {
            // Four more attempts 1.5 seconds apart, for files that the first pass could not
            // remove.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                await Task.Delay(1500);
                UpdateService.CleanExistingSetupFiles();
            }
        });
        
        // Background wipe of video proxy folder for fresh session
        Task.Run(async () => {
            await WelvoVan.Services.ProxyService.CheckAndCleanProxyCacheAsync();
        });

        base.OnStartup(e);

        // Global Mouse Behaviors
        // Reset to default value ONLY when double-clicking on the slider.
        EventManager.RegisterClassHandler(typeof(System.Windows.Controls.Slider), UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(Slider_PreviewMouseWheel));
        EventManager.RegisterClassHandler(typeof(System.Windows.Controls.Slider), Control.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(Slider_PreviewMouseLeftButtonDown));
        
        SliderBehaviors.RegisterDragHandlers();

        EventManager.RegisterClassHandler(typeof(ComboBox), UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(ComboBox_PreviewMouseWheel));
        
        // Apply Persistent Theme at Startup
        try 
        {
            var settingsSvc = new SettingsService();
            settingsSvc.Load();
            // A missing theme setting, or any value other than "Light", gives the dark theme.
            ThemeManager.ApplyTheme((settingsSvc.CurrentSettings.Theme ?? "Dark") == "Light" ? AppTheme.Light : AppTheme.Dark);
        }
        catch (Exception ex)
        {
            AppLogger.LogWarning("Failed to apply startup theme: " + ex.Message, "App.OnStartup");
        }

        // Show splash screen on startup
        var splashScreen = new SplashScreenWindow();
        
        splashScreen.Show();
        splashScreen.Activate();
    }

    private static void Slider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!(sender is System.Windows.Controls.Slider slider) || !slider.IsEnabled) return;

        // Reset to default on double click
        if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
        {
            // Capture is released before resetting so an in-progress thumb drag does not overwrite
            // the default value.
            if (System.Windows.Input.Mouse.Captured != null) System.Windows.Input.Mouse.Capture(null);
            slider.ReleaseMouseCapture();

            SliderBehaviors.ResetToDefault(slider);
            e.Handled = true;
            return;
        }
    }

    private static void Slider_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!(sender is System.Windows.Controls.Slider slider) || !slider.IsEnabled) return;

        if (SliderBehaviors.GetIsWheelDisabled(slider)) return;

        // Prevent slider from intercepting wheel and changing values during normal scrolling
        if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != System.Windows.Input.ModifierKeys.Control)
        {
            // Marking the event handled stops the slider from changing value on a plain wheel; the
            // wheel is then re-raised on the enclosing ScrollViewer so the page still scrolls.
            e.Handled = true;

            // Bubble up to container scroll viewer
            var scrollViewer = WelvoVan.Services.SliderBehaviors.FindVisualParent<ScrollViewer>(slider);
            if (scrollViewer != null)
            {
                // A fresh MouseWheelEvent is raised because the original preview event is already
                // handled and would not reach the ScrollViewer.
                var newEventArgs = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = UIElement.MouseWheelEvent,
                    Source = slider
                };
                scrollViewer.RaiseEvent(newEventArgs);
            }
            return;
        }

        // Custom Ctrl+Wheel step scaling
        double range = slider.Maximum - slider.Minimum;
        if (range <= 0) return;

        // One wheel notch reports a Delta of 120, so delta counts notches; a high-resolution wheel
        // can give fractions such as 0.5.
        double delta = e.Delta / 120.0; 
        
        // Map scroll 1 step dynamically to a nice clean range
        double stepSize = 0.01;
        // Step grows with the slider's span: a 0-100 range moves 0.5 per notch, a 0-2000 range
        // moves 5.
        if (range > 1000) stepSize = 5.0;
        else if (range > 200) stepSize = 1.0;
        else if (range > 20) stepSize = 0.5;
        else if (range > 2) stepSize = 0.05;
        else stepSize = 0.01;

        double change = stepSize * delta;
        double newValue = Math.Clamp(slider.Value + change, slider.Minimum, slider.Maximum);

        // Snap to tick if enabled
        if (slider.IsSnapToTickEnabled && slider.TickFrequency > 0)
        {
            // Rounds to a multiple of TickFrequency counted from zero, not from Minimum, so the
            // result is clamped again afterwards.
            newValue = Math.Round(newValue / slider.TickFrequency) * slider.TickFrequency;
            newValue = Math.Clamp(newValue, slider.Minimum, slider.Maximum);
        }

        slider.Value = newValue;
        e.Handled = true;
    }

    private static void ComboBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!(sender is ComboBox comboBox) || !comboBox.IsEnabled) return;

        // If the dropdown is open, scrolling through the dropdown list works normally.
        if (comboBox.IsDropDownOpen) return;

        if (comboBox.Items.Count > 0)
        {
            // Wheel up (positive Delta) moves to the previous item; the index stays put at either
            // end.
            int delta = e.Delta > 0 ? -1 : 1;
            int newIndex = comboBox.SelectedIndex + delta;
            if (newIndex >= 0 && newIndex < comboBox.Items.Count)
            {
                comboBox.SelectedIndex = newIndex;
            }
            // The wheel is consumed even at the ends of the list, so a closed ComboBox never
            // passes scrolling on to its container.
            e.Handled = true;
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AppLogger.LogInfo("Application Exit Code: " + e.ApplicationExitCode, "Application");
        // The logger is shut down before Environment.Exit, which ends the process right after
        // base.OnExit returns.
        AppLogger.Shutdown();
        base.OnExit(e);
        // Force immediate process termination
        Environment.Exit(e.ApplicationExitCode);
    }
}
