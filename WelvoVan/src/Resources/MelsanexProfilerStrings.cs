// Readable string table MelsanexProfilerStrings: the update window texts that its callers use.
namespace WelvoVan.Views;

/// <summary>
/// The prefix and suffix pairs go around a value, so DownloadedUpdateLogPrefix + a path +
/// DownloadedUpdateLogSuffix gives "Downloaded update to " followed by the path and a full stop.
/// </summary>
public static class MelsanexProfilerStrings
{
    public const string AppName = "WelvoVan";
    public const string DownloadedUpdateLogPrefix = "Downloaded update to ";
    public const string DownloadedUpdateLogSuffix = ".";
    public const string FullInstallerOpenFailedPrefix = "Could not open the installer: ";
    /// <summary>
    /// This can be a const only because AppVersionInfo.InstallerUrl is itself a compile-time
    /// constant; its value is copied from there.
    /// </summary>
    public const string GitHubReleasesUrl = WelvoVan.Models.AppVersionInfo.InstallerUrl;
    public const string UpdateDownloadFailedPrefix = "Update download failed: ";
    public const string UpdateErrorTitle = "Update error title";
    public const string UpdateOpenBrowserSuffix = " Download the installer in the browser instead?";
    public const string UpdateVersionPrefix = "Version ";
    public const string UpdatesFolder = "Updates";
}
