/*
 * Asks the user for one line of text in a modal styled window. Show centres it on a visible owner,
 * or on the screen when there is none. It returns the typed text only when OK closed the window,
 * and null for Cancel, Escape or any other close.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WelvoVan.Views
{
    public partial class AppInputDialog : Window
    {
        public string InputText => this.InputTextBox.Text;

        public AppInputDialog(string prompt, string title = "WelvoVan", string defaultText = "")
        {
            this.InitializeComponent();
            this.Title = title;
            this.TitleText.Text = title;
            this.PromptText.Text = prompt;
            this.InputTextBox.Text = defaultText;
            // Focus and select-all wait for Loaded, because the text box cannot take focus before
            // the window is shown. Selecting all lets typing replace defaultText at once.
            this.Loaded += (s, e) =>
            {
                this.InputTextBox.Focus();
                this.InputTextBox.SelectAll();
            };
        }

        private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void OnOkClicked(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void OnWindowKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                this.DialogResult = false;
                this.Close();
            }
        }

        /// <summary>
        /// Uses the application's main window when no owner is given, and runs modally until a
        /// button or Escape closes the window.
        /// </summary>
        public static string? Show(Window? owner, string prompt, string title = "WelvoVan", string defaultText = "")
        {
            owner ??= System.Windows.Application.Current?.MainWindow;
            // Skip an owner that is not visible.
            if (owner != null && !owner.IsVisible)
            {
                owner = null;
            }

            AppInputDialog dialog = new AppInputDialog(prompt, title, defaultText);
            if (owner != null)
            {
                dialog.Owner = owner;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            bool? result = dialog.ShowDialog();
            // Only OK sets DialogResult true, so an empty string means OK with nothing typed,
            // while null means the user backed out.
            return result == true ? dialog.InputText : null;
        }

        public static string? Show(string prompt, string title = "WelvoVan", string defaultText = "")
        {
            return Show(null, prompt, title, defaultText);
        }
    }
}
