using System.Threading.Tasks;
using System.Windows;

namespace WelvoVan.Views;

/// <summary>
/// Tells the user that an imported file uses a codec the editor rejects. An import of many such
/// files shows the dialog once: while it is open, later calls share its task.
/// </summary>
public partial class UnsupportedMediaDialog : Window
{
    private static Task? s_open;

    public UnsupportedMediaDialog()
    {
        InitializeComponent();
    }

    public static Task ShowAsync()
    {
        if (s_open is { IsCompleted: false }) return s_open;
        var done = new TaskCompletionSource();
        var dialog = new UnsupportedMediaDialog { Owner = Application.Current?.MainWindow };
        dialog.Closed += (_, _) => done.TrySetResult();
        dialog.Show();
        return s_open = done.Task;
    }

    private void OnOkClicked(object sender, RoutedEventArgs e) => Close();
}
