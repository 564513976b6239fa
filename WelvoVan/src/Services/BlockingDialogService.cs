using System.Windows.Interop;

namespace WelvoVan.Services;

/// <summary>Whether a modal dialog (ShowDialog, MessageBox) is running on the UI thread.</summary>
public static class BlockingDialogService
{
    public static bool IsAnyDialogOpen => ComponentDispatcher.IsThreadModal;
}
