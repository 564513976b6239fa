using System.Text.Json;
using System.Windows;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Views;

/// <summary>
/// Edit ▸ Preferences. The controls edit a copy of the current AppSettings; OK copies it back and
/// applies it through MainViewModel (which also saves it), Cancel leaves the settings untouched.
/// </summary>
public partial class PreferencesWindow : Window
{
    private MainViewModel? _viewModel;
    private AppSettings? _edited;

    public PreferencesWindow()
    {
        InitializeComponent();
        // Owner is set by the caller's initializer, after the constructor.
        Loaded += (_, _) =>
        {
            _viewModel = Owner?.DataContext as MainViewModel;
            var current = _viewModel?.SettingsService.CurrentSettings;
            if (current == null) return;
            if (current.PreferencesWindowWidth > 0) Width = current.PreferencesWindowWidth;
            if (current.PreferencesWindowHeight > 0) Height = current.PreferencesWindowHeight;
            _edited = JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(current));
            DataContext = _edited;
        };
    }

    private void OnOkClicked(object sender, RoutedEventArgs e)
    {
        // OK by Enter leaves the focused text box unsaved (its binding updates on lost focus).
        (System.Windows.Input.Keyboard.FocusedElement as System.Windows.Controls.TextBox)?.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
        var current = _viewModel?.SettingsService.CurrentSettings;
        if (current != null && _edited != null)
        {
            // Through its setter, which retimes the auto-save timer; the copy below bypasses it.
            _viewModel!.AutoSaveIntervalMinutes = _edited.AutoSaveIntervalMinutes;
            foreach (var p in typeof(AppSettings).GetProperties())
                if (p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                    p.SetValue(current, p.GetValue(_edited));
            current.PreferencesWindowWidth = (int)ActualWidth;
            current.PreferencesWindowHeight = (int)ActualHeight;
            _viewModel!.ApplyLoadedSettings();
        }
        DialogResult = true;
    }

    // The theme applies at once; the edited copy follows so OK does not put the old theme back.
    private void OnMonochromeThemeClicked(object sender, RoutedEventArgs e)
    {
        _viewModel?.SetMonochromeTheme();
        if (_edited != null) _edited.Theme = "Monochrome";
    }

    private void OnBlueThemeClicked(object sender, RoutedEventArgs e)
    {
        _viewModel?.SetBlueTheme();
        if (_edited != null) _edited.Theme = "Blue";
    }
}
