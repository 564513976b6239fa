// Readable string table AppConfig: the settings that its callers use.
namespace WelvoVan.Services;

public static class AppConfig
{
    public const string AppName = "WelvoVan";
    public const string AudioPeaksDirectoryName = "AudioPeaks";
}
