// Readable string table AppResources: the main window texts that its callers use.
namespace WelvoVan.Localization;

public static class AppResources
{
    public const string MainWindowAppLogger = "MainWindow";
    public const string MainWindowCheckCustomUpdateUrl = "Check custom update url";
    public const string MainWindowCheckForUpdates = "Check for updates";
    public const string MainWindowCommercialTag = "Commercial tag";
    /// <summary>
    /// Placeholders are filled by position: formatting with 1520 gives "Error report copied (1520
    /// characters)." MainWindowErrorReportReadFailed takes two values, and the second appears in
    /// parentheses.
    /// </summary>
    public const string MainWindowErrorReportCopied = "Error report copied ({0} characters).";
    public const string MainWindowErrorReportReadFailed = "Could not read the error report: {0} ({1})";
    public const string MainWindowErrorReportStoredAt = "Stored at {0}";
    public const string MainWindowExportMediaNoJobsTooltip = "Export media no jobs tooltip";
    public const string MainWindowExportMediaTooltip = "Export media tooltip";
    public const string MainWindowFfmpegNotFound = "Ffmpeg not found";
    /// <summary>
    /// This is a WPF pack URI whose application authority points to a resource built into the
    /// application. The fallback below is a plain relative path with the same file name.
    /// </summary>
    public const string MainWindowIcon = "pack://application:,,,/Resources/app.ico";
    public const string MainWindowIconFallback = "Resources/app.ico";
    public const string MainWindowInvalidRenderRange = "Invalid render range";
    public const string MainWindowLoopRegionActiveForQueue = "Loop region active for queue";
    public const string MainWindowMainWindow = "MainWindow";
    public const string MainWindowNoErrorReport = "No error report";
    public const string MainWindowNoUpdateAvailable = "No update available";
    public const string MainWindowNothingToAddToRenderQueue = "Nothing to add to render queue";
    public const string MainWindowPlayheadMovedToProjectStart = "Playhead moved to project start";
    public const string MainWindowProjectIsEmptyForQueue = "Project is empty for queue";
    /// <summary>
    /// Constants that end in ": " or ": " are prefixes. They are concatenated directly with a job
    /// name or message, not passed to string.Format.
    /// </summary>
    public const string MainWindowRenderJobAddedToQueuePrefix = "Render job added to queue: ";
    public const string MainWindowRenderJobsAddedPartsToQueue = "{0} render jobs added to the queue.";
    /// <summary>
    /// The Logger constants are short tags. MainWindowAppLogger and MainWindowMainWindow share the
    /// value "MainWindow", so any code keyed by the text cannot tell them apart.
    /// </summary>
    public const string MainWindowRenderQueueLogger = "RenderQueue";
    public const string MainWindowSaveFailedLogPrefix = "Save failed log: ";
    public const string MainWindowSaveFailedMessage = "Save failed: {0}";
    public const string MainWindowSaveFailedTitle = "Save failed title";
    /// <summary>
    /// Both save prompts take the project name as {0}: "Demo" yields "Save project Demo before
    /// closing?".
    /// </summary>
    public const string MainWindowSaveProjectBeforeChangingPrompt = "Save project {0} before changing?";
    public const string MainWindowSaveProjectOnClosePrompt = "Save project {0} before closing?";
    public const string MainWindowTimelineDeleteLogger = "Timeline";
    public const string MainWindowUnexpectedErrorUpdateCheck = "Unexpected error update check";
    public const string MainWindowUnknownExportError = "Unknown export error";
    public const string MainWindowUpdateAvailable = "Update available";
    public const string MainWindowUpdateButtonTooltip = "Update button tooltip";
    /// <summary>
    /// MainWindowUpdateCheckFailed formats its reason into {0}, while the two Prefix variants below
    /// expect the reason to be appended.
    /// </summary>
    public const string MainWindowUpdateCheckFailed = "Update check failed: {0}";
    public const string MainWindowUpdateCheckFailedList = "Update check failed list";
    public const string MainWindowUpdateCheckFailedMessagePrefix = "Update check failed message: ";
    public const string MainWindowUpdateCheckFailedPrefix = "Update check failed: ";
    public const string MainWindowUpdateCheckOngoing = "Update check ongoing";
    public const string MainWindowUpdateCheckStarted = "Update check started";
    public const string MainWindowUpdateError = "Update error";
    public const string MainWindowUpdateLogger = "Update";
    public const string MainWindowYouAreUsingLatestVersion = "You are using the latest version ({0}).";
    /// <summary>
    /// Includes the leading dot, the same form that Path.GetExtension returns, so comparisons
    /// against a file's extension need no extra dot.
    /// </summary>
    public const string ProjectFileExtension = ".flex";
    public const string UntitledLabel = "Untitled label";

    /// <summary>
    /// A nested table, reached as AppResources.Strings.TimelinePlaceClipsHere.
    /// </summary>
    public static class Strings
    {
        public const string TimelinePlaceClipsHere = "Drop clips here";
    }
}
