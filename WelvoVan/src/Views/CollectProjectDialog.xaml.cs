using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelvoVan.Services;

namespace WelvoVan.Views;

/// <summary>
/// Dialog for collecting project media into a self-contained folder.
/// Displays project statistics and collection options.
/// </summary>
public partial class CollectProjectDialog : Window
{
    /// <summary>
    /// The collection options selected by the user.
    /// </summary>
    public CollectProjectOptions Options { get; private set; } = new CollectProjectOptions();

    /// <summary>
    /// Initializes a new instance of the CollectProjectDialog class.
    /// </summary>
    /// <param name="stats">The project statistics to display.</param>
    public CollectProjectDialog(CollectProjectStats stats)
    {
        InitializeComponent();
        
        // Populate stats
        _projectNameText.Text = stats.ProjectName;
        _totalMediaText.Text = stats.TotalMediaItems.ToString();
        _usedMediaText.Text = $"{stats.UsedMediaCount} used by clips • {stats.UnusedMediaCount} not in timeline";
        
        // Configure nests option based on availability
        if (stats.NestCount == 0)
        {
            _nestsText.Text = "No nested projects in timeline";
            _nestCheckbox.IsChecked = false;
            _nestCheckbox.IsEnabled = false;
        }
        else
        {
            // Singular text for exactly one nest, plural for any other positive count.
            _nestsText.Text = stats.NestCount == 1 
                ? "1 nested project used in timeline" 
                : $"{stats.NestCount} nested projects used in timeline";
            _nestCheckbox.IsChecked = true;
            _nestCheckbox.IsEnabled = true;
        }
        
        // Configure proxies option
        if (stats.ProxyCount > 0)
        {
            // With no proxies, the default text from the markup stays in place.
            _proxiesText.Text = $"{stats.ProxyCount} proxies associated with clips";
        }
    }

    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only valid while the mouse button is held, so it is guarded on the pressed
        // state.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Escape is handled here because this window has no IsCancel button.
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
        }
    }

    private void OnProceedClicked(object sender, RoutedEventArgs e)
    {
        Options = new CollectProjectOptions
        {
            CopyUsedMedia = _copyUsedToggle.IsChecked == true,
            IncludeUnusedMedia = _includeUnusedToggle.IsChecked == true,
            CollectNests = _nestCheckbox.IsEnabled && _nestCheckbox.IsChecked == true,
            CopyProxies = _copyProxyToggle.IsChecked == true
        };
        // Setting DialogResult closes a modal dialog; the explicit Close also covers a modeless
        // show.
        DialogResult = true;
        Close();
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
