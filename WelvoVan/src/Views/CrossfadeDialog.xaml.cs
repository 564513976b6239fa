using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WelvoVan.Views;

/// <summary>
/// Crossfade Dialog that allows users to configure the duration of a crossfade/dissolve transition.
/// </summary>
public partial class CrossfadeDialog : Window
{
    /// <summary>
    /// Default initial duration in seconds for a crossfade transition.
    /// </summary>
    public const double DefaultInitialSeconds = 1.0;

    /// <summary>
    /// Initial duration in seconds (user's drag resulting length).
    /// </summary>
    public double DurationSeconds { get; private set; } = 1.0; // Default 1 second

    /// <summary>
    /// Whether the transition should be a random mix (IsRandomMix = true) or a standard crossfade.
    /// </summary>
    public bool IsRandomMix { get; private set; }

    /// <summary>
    /// Whether to include a fade-in/fade-out on the outermost edges.
    /// </summary>
    public bool IncludeFadeInOut { get; private set; }

    /// <summary>
    /// Duration range: 0.1s to 5.0s.
    /// </summary>
    public const double MinDurationSeconds = 0.1;
    public const double MaxDurationSeconds = 5.0;

    /// <summary>
    /// Initializes a new instance of <see cref="CrossfadeDialog"/>.
    /// </summary>
    /// <param name="initialSeconds">Default duration in seconds (defaults to 1.0).</param>
    /// <param name="initialMix">Whether the random mix mode is initially enabled.</param>
    /// <param name="initialIncludeFadeInOut">Whether to insert a fade-in/out on the outermost edges on apply.</param>
    public CrossfadeDialog(double initialSeconds = DefaultInitialSeconds, bool initialMix = false, bool initialIncludeFadeInOut = false)
    {
        InitializeComponent();

        // Constrain initial duration to valid range
        if (initialSeconds <= 0 || double.IsNaN(initialSeconds))
            initialSeconds = DefaultInitialSeconds;

        // Rounding to one decimal and clamping to 0.1 to 5.0 keeps the value on a slider tick; for
        // example 7.26 becomes 5.0 and 0.04 becomes 0.1.
        DurationSeconds = Math.Clamp(Math.Round(initialSeconds, 1), MinDurationSeconds, MaxDurationSeconds);

        // Reflect initial values on the UI
        _durationSlider.Value = DurationSeconds;
        UpdateDurationText();

        // Exactly one radio is always checked, so the mode is never unset.
        if (initialMix)
            _mixRadio.IsChecked = true;
        else
            _standardRadio.IsChecked = true;

        _includeFadeInOutCheckBox.IsChecked = initialIncludeFadeInOut;
    }

    private void UpdateDurationText()
    {
        // The slider's ValueChanged can fire while the markup is still loading, before
        // _durationText exists, so null is checked.
        if (_durationText != null)
            _durationText.Text = $"{_durationSlider.Value:F1}s";
    }

    private void OnDurationSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider already snaps to 0.1 ticks; rounding removes floating-point residue such as
        // 0.30000000000000004.
        DurationSeconds = Math.Round(e.NewValue, 1);
        UpdateDurationText();
    }

    private void OnTitleBarMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only a held left button may start DragMove.
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }

    private void OnWindowKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            DialogResult = false;
            Close();
        }
    }

    private void OnApplyClicked(object sender, RoutedEventArgs e)
    {
        // Values are read and clamped again on Apply so the result stays in range even if the
        // slider changed without its handler running.
        DurationSeconds = Math.Clamp(Math.Round(_durationSlider.Value, 1), MinDurationSeconds, MaxDurationSeconds);
        IsRandomMix = _mixRadio.IsChecked == true;
        IncludeFadeInOut = _includeFadeInOutCheckBox.IsChecked == true;
        DialogResult = true;
        Close();
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
