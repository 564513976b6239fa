using System.IO;

namespace WelvoVan.Services;

/// <summary>
/// The report of the last failed render, kept in the Logs folder until the next failure replaces
/// it; the main window offers to copy it while it exists.
/// </summary>
public static class RenderFailureLog
{
    public static string LastReportPath => Path.Combine(FLEXStorageService.LogsDirectory, "LastRenderFailure.txt");

    public static bool HasReport => File.Exists(LastReportPath);

    public static void Write(string jobName, Exception ex)
    {
        try
        {
            File.WriteAllText(LastReportPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} render job '{jobName}' failed{Environment.NewLine}{ex}");
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
