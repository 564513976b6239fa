using System.Reflection;
using System.Windows;

namespace WelvoVan.Views;

/// <summary>Help ▸ About: the product name and the running assembly's version.</summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = "Version " + (Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty);
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e) => Close();
}
