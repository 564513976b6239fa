/*
 * Replaces the standard message box with a styled window that returns a MessageBoxResult. The
 * constructor picks an accent colour, shows or hides the Yes, No and Cancel buttons for the
 * requested MessageBoxButton value, and seeds the result that stands if the window closes without
 * a choice. Each button handler overwrites that result before closing. The static Show methods
 * open the window modally and return the result afterwards.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WelvoVan.Views
{
    public partial class AppDialog : Window
    {
        /// <summary>
        /// Static brushes, created once and shared by every dialog instead of being built for each
        /// one.
        /// </summary>
        private static readonly System.Windows.Media.Brush WarningBrush = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B));
        private static readonly System.Windows.Media.Brush ErrorBrush = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44));
        private static readonly System.Windows.Media.Brush InfoBrush = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0x3B, 0x82, 0xF6));

        /// <summary>
        /// The answer reported if the window closes without any button setting it. It stays Cancel
        /// unless the YesNo case replaces it with No.
        /// </summary>
        private MessageBoxResult result = MessageBoxResult.Cancel;

        public AppDialog(string message, string title, MessageBoxButton buttons, MessageBoxImage image)
        {
            this.InitializeComponent();

            this.Title = title;
            this.TitleText.Text = title;

            // Warning styling is chosen by the image argument or by a title containing either
            // warning string, ignoring case. A warning-titled message passed with Information
            // therefore still gets the warning colour.
            if (image == MessageBoxImage.Warning ||
                title.Contains(EditorStrings.DialogTitleWarning, StringComparison.OrdinalIgnoreCase) ||
                title.Contains(EditorStrings.DialogTitleWarningLower, StringComparison.OrdinalIgnoreCase))
            {
                this.IconBorder.Background = WarningBrush;
                this.IconText.Text = EditorStrings.DialogIconExclamation;
            }
            else if (image == MessageBoxImage.Error)
            {
                this.IconBorder.Background = ErrorBrush;
                this.IconText.Text = EditorStrings.DialogIconExclamation;
            }
            else
            {
                this.IconBorder.Background = InfoBrush;
                this.IconText.Text = EditorStrings.DialogIconExclamation;
            }

            this.MessageText.Text = message;

            switch (buttons)
            {
                case MessageBoxButton.OK:
                    this.YesButton.Content = EditorStrings.DialogButtonOk;
                    this.YesButton.Visibility = Visibility.Visible;
                    this.NoButton.Visibility = Visibility.Collapsed;
                    this.CancelButton.Visibility = Visibility.Collapsed;
                    // IsDefault makes Enter press this button for the OK and OKCancel layouts.
                    this.YesButton.IsDefault = true;
                    break;

                case MessageBoxButton.OKCancel:
                    this.YesButton.Content = EditorStrings.DialogButtonOk;
                    this.YesButton.Visibility = Visibility.Visible;
                    this.NoButton.Visibility = Visibility.Collapsed;
                    this.CancelButton.Visibility = Visibility.Visible;
                    this.YesButton.IsDefault = true;
                    break;

                case MessageBoxButton.YesNo:
                    this.YesButton.Content = EditorStrings.DialogButtonYes;
                    this.YesButton.Visibility = Visibility.Visible;
                    this.NoButton.Content = EditorStrings.DialogButtonNo;
                    this.NoButton.Visibility = Visibility.Visible;
                    this.CancelButton.Visibility = Visibility.Collapsed;
                    // With no Cancel button, closing without a choice reports No.
                    this.result = MessageBoxResult.No;
                    break;

                // Any other value, YesNoCancel included, shows all three buttons.
                default:
                    this.YesButton.Content = EditorStrings.DialogButtonYes;
                    this.YesButton.Visibility = Visibility.Visible;
                    this.NoButton.Content = EditorStrings.DialogButtonNo;
                    this.NoButton.Visibility = Visibility.Visible;
                    this.CancelButton.Visibility = Visibility.Visible;
                    this.result = MessageBoxResult.Cancel;
                    break;
            }
        }

        /// <summary>
        /// The Yes button also serves as OK, so its label decides the answer: text equal to
        /// DialogButtonOk gives OK, anything else gives Yes. This relies on the OK and Yes labels
        /// being different strings.
        /// </summary>
        private void OnYesClicked(object sender, RoutedEventArgs e)
        {
            this.result = (this.YesButton.Content?.ToString() == EditorStrings.DialogButtonOk)
                ? MessageBoxResult.OK
                : MessageBoxResult.Yes;
            this.DialogResult = true;
            this.Close();
        }

        private void OnNoClicked(object sender, RoutedEventArgs e)
        {
            this.result = MessageBoxResult.No;
            // No is a real answer, so DialogResult is true; only Cancel and Escape set it false.
            this.DialogResult = true;
            this.Close();
        }

        private void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            this.result = MessageBoxResult.Cancel;
            this.DialogResult = false;
            this.Close();
        }

        private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void OnWindowKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Escape means Cancel only when a Cancel button is shown. Otherwise the
                // constructor's default stands, so Escape on a YesNo dialog reports No.
                this.result = this.CancelButton.Visibility == Visibility.Visible
                    ? MessageBoxResult.Cancel
                    : this.result;
                this.DialogResult = false;
                this.Close();
            }
        }

        /// <summary>
        /// When no owner is given, the application's main window is used. ShowDialog blocks until a
        /// handler closes the window, and the result set by that handler is then returned.
        /// </summary>
        public static MessageBoxResult Show(Window? owner, string message, string title = "WelvoVan", MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.Information)
        {
            owner ??= System.Windows.Application.Current?.MainWindow;
            // An owner that is not visible cannot own the dialog; fall back to a centred dialog.
            if (owner != null && !owner.IsVisible)
            {
                owner = null;
            }

            AppDialog dialog = new AppDialog(message, title, buttons, image);
            if (owner != null)
            {
                dialog.Owner = owner;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            dialog.ShowDialog();
            return dialog.result;
        }

        /// <summary>
        /// A null owner here still resolves to the main window inside the other overload.
        /// </summary>
        public static MessageBoxResult Show(string message, string title = "WelvoVan", MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.Information)
        {
            return Show(null, message, title, buttons, image);
        }
    }
}
