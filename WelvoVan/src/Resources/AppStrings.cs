// Readable string table AppStrings: the texts that its callers use.
namespace WelvoVan.ViewModels;

/// <summary>
/// All values are shown or compared as written, and none contains a format placeholder.
/// </summary>
public static class AppStrings
{
    public const string ContextMenuPin = "Context menu pin";
    public const string ContextMenuUnpin = "Context menu unpin";
    public const string StabilizeDialogTitle = "Stabilize dialog title";
    public const string StabilizeFailed = "Stabilize failed";
    /// <summary>
    /// StabilizeFailedPrefix and StabilizeSourceMissing end in ": ", so appending a path gives
    /// "Source file not found: clip.mp4". The other entries carry no separator.
    /// </summary>
    public const string StabilizeFailedPrefix = "Stabilization failed: ";
    public const string StabilizeMultiSelectBlocked = "Stabilize multi select blocked";
    public const string StabilizeNoClip = "Stabilize no clip";
    public const string StabilizeSourceMissing = "Source file not found: ";
    public const string StabilizeStatusAnalyzing = "Stabilize status analyzing";
    public const string StabilizeStatusComplete = "Stabilize status complete";
    public const string StabilizeStatusFailed = "Stabilize status failed";
}
