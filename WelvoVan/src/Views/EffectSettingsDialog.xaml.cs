/*
 * Edits a ClipEffect's parameters in place: the effect is the DataContext and its Parameters list
 * is the ItemsSource, so bound controls write straight into the model. The constructor subscribes
 * to PropertyChanged on the effect and on each parameter, and every relevant change calls the
 * optional onChanged callback for live preview. Reset writes defaults back, and OnClosed removes
 * the same subscriptions.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelvoVan.Models;

namespace WelvoVan.Views;

/// <summary>
/// Dialog for editing effect parameters.
/// </summary>
public partial class EffectSettingsDialog : Window
{
    private readonly ClipEffect _effect;
    private readonly Action? _onChanged;

    /// <summary>
    /// Initializes a new instance of the EffectSettingsDialog class.
    /// </summary>
    /// <param name="effect">The effect to edit.</param>
    /// <param name="onChanged">Optional callback invoked when parameters change (for live preview).</param>
    public EffectSettingsDialog(ClipEffect effect, Action? onChanged = null)
    {
        InitializeComponent();

        _effect = effect;
        _onChanged = onChanged;

        DataContext = effect;

        // Populate header
        _effectNameText.Text = effect.Name;
        _categoryText.Text = effect.Category;
        _descriptionText.Text = effect.Description;

        // Populate parameters
        _parametersItemsControl.ItemsSource = effect.Parameters;
        // A placeholder message is shown only when the effect has zero parameters; otherwise it is
        // collapsed.
        _noParamsText.Visibility = effect.Parameters.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Subscribe to property changes on each parameter for live preview
        _effect.PropertyChanged += OnEffectPropertyChanged;
        foreach (var param in effect.Parameters)
        {
            param.PropertyChanged += OnParameterPropertyChanged;
        }

        // ESC to close
        KeyDown += (s, e) =>
        {
            if (e.Key == Key.Escape)
            {
                // Escape closes with a true result, like the Close button. Edits are already
                // written to the effect, and nothing here restores the earlier values.
                DialogResult = true;
                Close();
            }
        };
    }

    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void OnEffectPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        _onChanged?.Invoke();
    }

    private void OnParameterPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Value changes trigger the preview; other property notifications on a parameter are
        // ignored.
        if (e.PropertyName == nameof(EffectParameter.Value))
        {
            _onChanged?.Invoke();
        }
    }

    private void OnResetDefaultsClicked(object sender, RoutedEventArgs e)
    {
        foreach (var param in _effect.Parameters)
        {
            param.Value = param.DefaultValue;
        }
        // This guarantees one refresh after a reset, even if no value actually changed.
        _onChanged?.Invoke();
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);

        // Unsubscribe from events
        _effect.PropertyChanged -= OnEffectPropertyChanged;
        // Unsubscribing stops the effect and its parameters from calling back into this closed
        // dialog.
        foreach (var param in _effect.Parameters)
        {
            param.PropertyChanged -= OnParameterPropertyChanged;
        }
    }
}
