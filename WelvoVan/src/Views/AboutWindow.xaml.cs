using System.Windows;

namespace WelvoVan.Views;

/// <summary>Help ▸ About: the product name and the version the update check compares against.</summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = "Version " + WelvoVan.Models.AppVersionInfo.CurrentVersion;
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e) => Close();
}
