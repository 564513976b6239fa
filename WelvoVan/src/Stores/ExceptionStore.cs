using WelvoVan.Services;

namespace WelvoVan.Stores;

/// <summary>Collects exceptions that are reported instead of thrown; they go to the application log.</summary>
public static class ExceptionStore
{
    public static void AddException(Exception ex) => AppLogger.LogError(ex.Message, "ERROR", ex);
}
