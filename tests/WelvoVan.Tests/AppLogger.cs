namespace WelvoVan.Services;

// Test-side stand-in for the editor's AppLogger, which needs WPF: the linked services only log.
internal static class AppLogger
{
    public static void LogInfo(string message, string category = "INFO") { }
    public static void LogError(string message, string category = "ERROR", Exception? ex = null) { }
    public static void LogWarning(string message, string category = "WARN") { }
}
