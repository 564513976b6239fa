/*
 * Lets the user pick a playback speed for one timeline clip, between 0.05 (5%) and 10 (1000%),
 * along with reverse and ripple options. Callers read the choice from SpeedValue, ReversePlayback
 * and RippleAdjustSize once DialogResult is true. The slider, the percent text box, the ±0.05 step
 * buttons and the preset buttons each write SpeedValue and then push it into the other control.
 * The _isUpdating flag stops each push from re-entering the other control's change handler. The
 * constructor seeds every control from the clip, and OnApplyClicked re-reads the text box and
 * checkboxes before closing.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Views;

/// <summary>
/// Dialog for controlling timeline clip playback speed (0.05x - 10x).
/// </summary>
public partial class SpeedControlDialog : Window
{
    private readonly TimelineClip _clip;
    private readonly TimelineViewModel _timeline;
    /// <summary>
    /// Set while code writes to the slider or text box, so the change handlers ignore the events
    /// those writes raise; without it the slider and the text would keep rewriting each other and
    /// SpeedValue.
    /// </summary>
    private bool _isUpdating;

    /// <summary>
    /// The speed value the user has confirmed (1.0 = 100%).
    /// </summary>
    public double SpeedValue { get; private set; } = 1.0;

    public bool RippleAdjustSize { get; private set; } = true;

    /// <summary>
    /// Alias of RippleAdjustSize; both names always return the same value.
    /// </summary>
    public bool ChangeClipLength => RippleAdjustSize;
    public bool ReversePlayback { get; private set; }


    public SpeedControlDialog(TimelineClip clip, TimelineViewModel timeline)
    {
        _clip = clip;
        _timeline = timeline;

        // A zero or negative clip speed counts as normal speed; the value is rounded to four
        // decimals and clamped, so a stored 12 becomes 10 and 0.01 becomes 0.05.
        var initialSpeed = clip.Speed > 0 ? clip.Speed : 1.0;
        SpeedValue = Math.Clamp(Math.Round(initialSpeed, 4), 0.05, 10.0);
        ReversePlayback = clip.IsReversed;
        RippleAdjustSize = true;

        // Raised before InitializeComponent so that change events fired while the XAML loads or
        // while the values below are assigned return early instead of overwriting SpeedValue.
        _isUpdating = true;
        InitializeComponent();

        if (SummaryText != null)
        {
            SummaryText.Text = BuildSummary();
        }
        if (SpeedSlider != null)
        {
            SpeedSlider.Minimum = 0.05;
            SpeedSlider.Maximum = 10.0;
            SpeedSlider.Value = SpeedValue;
        }
        if (SpeedTextBox != null)
        {
            SpeedTextBox.Text = FormatPercent(SpeedValue);
        }
        if (ReverseToggle != null)
        {
            ReverseToggle.IsChecked = ReversePlayback;
        }
        if (RippleCheckbox != null)
        {
            RippleCheckbox.IsChecked = RippleAdjustSize;
        }

        _isUpdating = false;

        // Escape closes with DialogResult false, so callers ignore the properties.
        KeyDown += (s, e) =>
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
            }
        };
    }

    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private string BuildSummary()
    {
        var clipName = string.IsNullOrEmpty(_clip.Name) ? "Clip" : _clip.Name;
        return $"{clipName} · {_clip.Duration.TotalSeconds:F2}s";
    }

    private static string FormatPercent(double speed)
    {
        // Rounds to a whole percent with Math.Round's default round-to-even rule: 1.05 gives
        // "105%", and 0.125 gives 12.5 and so "12%".
        var pct = (int)Math.Round(speed * 100.0);
        return $"{pct}%";
    }

    private void OnSpeedSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isUpdating || SpeedTextBox == null) return;
        _isUpdating = true;
        // The slider value is not rounded here, so SpeedValue keeps the slider's full precision
        // while the text shows only a whole percent.
        SpeedValue = Math.Clamp(e.NewValue, 0.05, 10.0);
        SpeedTextBox.Text = FormatPercent(SpeedValue);
        _isUpdating = false;
    }

    private void OnSpeedTextBoxChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdating || SpeedSlider == null || SpeedTextBox == null) return;
        // Text that fails to parse, such as a half-typed "abc", leaves SpeedValue and the slider
        // unchanged.
        if (TryParsePercent(SpeedTextBox.Text, out var parsed))
        {
            _isUpdating = true;
            SpeedValue = Math.Clamp(Math.Round(parsed, 4), 0.05, 10.0);
            SpeedSlider.Value = SpeedValue;
            _isUpdating = false;
        }
    }

    private static bool TryParsePercent(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Surrounding spaces and trailing percent signs are dropped, so " 150 % " reads as 150 and
        // yields 1.5. The invariant culture is tried first and the current culture second, so a
        // comma decimal is accepted when the current culture uses one.
        var trimmed = text.Trim().TrimEnd('%').Trim();
        if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var pct)
            || double.TryParse(trimmed, out pct))
        {
            value = pct / 100.0;
            return true;
        }
        return false;
    }

    private void OnSpeedIncrement(object sender, RoutedEventArgs e)
    {
        StepSpeed(+1);
    }

    private void OnSpeedDecrement(object sender, RoutedEventArgs e)
    {
        StepSpeed(-1);
    }

    private void StepSpeed(int direction)
    {
        if (_isUpdating || SpeedSlider == null || SpeedTextBox == null) return;
        _isUpdating = true;
        // Steps by 5 percentage points and rounds to four decimals to drop floating-point drift:
        // 1.0 becomes 1.05, and a decrement at 0.05 stays at 0.05.
        SpeedValue = Math.Clamp(Math.Round(SpeedValue + direction * 0.05, 4), 0.05, 10.0);
        SpeedSlider.Value = SpeedValue;
        SpeedTextBox.Text = FormatPercent(SpeedValue);
        _isUpdating = false;
    }

    private void OnSpeedPreset(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        // The preset comes from the button's Tag in invariant format, such as "0.5" for 50%; a
        // missing or non-numeric Tag does nothing.
        if (!double.TryParse(btn.Tag?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var presetSpeed)) return;
        if (_isUpdating || SpeedSlider == null || SpeedTextBox == null) return;
        _isUpdating = true;
        SpeedValue = Math.Clamp(presetSpeed, 0.05, 10.0);
        SpeedSlider.Value = SpeedValue;
        SpeedTextBox.Text = FormatPercent(SpeedValue);
        _isUpdating = false;
    }

    /// <summary>
    /// Writes without raising _isUpdating, so the slider and text handlers fire and re-derive
    /// SpeedValue as 1.0 from the values just set. The ripple setting is left unchanged.
    /// </summary>
    private void OnResetSpeedClicked(object sender, RoutedEventArgs e)
    {
        SpeedValue = 1.0;
        if (SpeedSlider != null) SpeedSlider.Value = 1.0;
        if (SpeedTextBox != null) SpeedTextBox.Text = FormatPercent(1.0);
        ReversePlayback = false;
        if (ReverseToggle != null) ReverseToggle.IsChecked = false;
    }

    private void OnApplyClicked(object sender, RoutedEventArgs e)
    {
        // The text box is parsed again so the last typed value wins; if it does not parse, the
        // SpeedValue from the latest valid edit stays.
        if (SpeedTextBox != null && TryParsePercent(SpeedTextBox.Text, out var parsed))
        {
            SpeedValue = Math.Clamp(Math.Round(parsed, 4), 0.05, 10.0);
        }
        RippleAdjustSize = RippleCheckbox?.IsChecked == true;
        ReversePlayback = ReverseToggle?.IsChecked == true;
        // Setting DialogResult on a window shown with ShowDialog also closes it.
        DialogResult = true;
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
