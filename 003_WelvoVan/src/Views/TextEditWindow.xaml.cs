using System.Windows;

namespace WelvoVan.Views;

/// <summary>Edits the text of a text item of the media pool; TextContent holds the result once OK is pressed.</summary>
public partial class TextEditWindow : Window
{
    public string TextContent { get; private set; }

    public TextEditWindow(string text)
    {
        InitializeComponent();
        Owner = Application.Current?.MainWindow;
        TextContent = text;
        ContentBox.Text = text;
        Loaded += (_, _) => { ContentBox.Focus(); ContentBox.SelectAll(); };
    }

    private void OnOkClicked(object sender, RoutedEventArgs e)
    {
        TextContent = ContentBox.Text;
        DialogResult = true;
    }
}
