/*
 * Modal prompt asking whether a clip replacement applies to the whole media or to the clip only.
 * Each button, and the Escape key, records a ReplaceClipMode and closes the dialog. The static
 * Show helper creates, positions and shows the dialog, then returns the recorded mode.
 */
using System.Windows;
using System.Windows.Input;

namespace WelvoVan.Views
{
    public partial class ReplaceClipDialog : Window
    {
        /// <summary>
        /// Stays None unless a choice button is clicked, so closing the window any other way also
        /// reports None.
        /// </summary>
        public ReplaceClipMode SelectedMode { get; private set; } = ReplaceClipMode.None;

        public ReplaceClipDialog()
        {
            InitializeComponent();
        }

        private void OnWholeMediaClicked(object sender, RoutedEventArgs e)
        {
            SelectedMode = ReplaceClipMode.WholeMedia;
            DialogResult = true;
            Close();
        }

        private void OnClipOnlyClicked(object sender, RoutedEventArgs e)
        {
            SelectedMode = ReplaceClipMode.ClipOnly;
            DialogResult = true;
            Close();
        }

        private void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            SelectedMode = ReplaceClipMode.None;
            DialogResult = false;
            Close();
        }

        private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape takes the same path as Cancel.
                SelectedMode = ReplaceClipMode.None;
                DialogResult = false;
                Close();
            }
        }

        /// <summary>
        /// Falls back to the application's main window when no owner is given, and drops an owner
        /// that is not visible. With an owner the dialog centers on it; otherwise it centers on the
        /// screen.
        /// </summary>
        public static ReplaceClipMode Show(Window? owner)
        {
            if (owner == null)
            {
                owner = Application.Current?.MainWindow;
            }

            if (owner != null && !owner.IsVisible)
            {
                owner = null;
            }

            var dialog = new ReplaceClipDialog();
            if (owner != null)
            {
                dialog.Owner = owner;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // Blocks until the dialog closes. The caller gets the recorded mode rather than the
            // bool? result.
            dialog.ShowDialog();
            return dialog.SelectedMode;
        }
    }
}
