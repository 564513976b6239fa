/*
 * Shows the application's file pickers and message dialogs, with titles and filters taken from
 * Loc. It turns their results into plain values: file paths or null for the pickers, and a bool
 * for the confirmation.
 */
using System.Windows;
using Microsoft.Win32;
using WelvoVan.Views;

namespace WelvoVan.Services
{
    /// <summary>
    /// WPF-based dialog service for file open/save and message boxes.
    /// </summary>
    public class DialogService : IDialogService
    {
        public string[]? OpenMediaFilesDialog()
        {
            var dialog = new OpenFileDialog
            {
                Title = Loc.T("Dialogs", "Title_ImportMedia"),
                Filter = Loc.T("Dialogs", "Filter_Media"),
                Multiselect = true
            };

            // ShowDialog returns a nullable bool. Both false and null mean no file was chosen, so
            // the method returns null rather than an empty array.
            return dialog.ShowDialog() == true ? dialog.FileNames : null;
        }

        public string? OpenMediaFileDialogSingle()
        {
            var dialog = new OpenFileDialog
            {
                Title = Loc.T("Dialogs", "Title_BrowseMedia"),
                Filter = Loc.T("Dialogs", "Filter_Media"),
                Multiselect = false
            };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        public void ShowMessage(string message, string title = "WelvoVan")
        {
            AppDialog.Show(null, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public bool Confirm(string message, string title = "WelvoVan")
        {
            // Only an explicit Yes counts; No or closing the dialog yields false.
            return AppDialog.Show(null, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }
    }
}
