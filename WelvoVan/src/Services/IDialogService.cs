/*
 * Keeps user dialogs behind an interface: choosing one or many media files, showing a message, and
 * asking for a yes-or-no confirmation.
 */
namespace WelvoVan.Services;

public interface IDialogService
{
    string[] OpenMediaFilesDialog();
    string OpenMediaFileDialogSingle();
    void ShowMessage(string message, string title = "WelvoVan");
    bool Confirm(string message, string title = "WelvoVan");
}
