// Readable string table StringResources: the texts that its callers use.
namespace WelvoVan.ViewModels;

public static class StringResources
{
    public const string AppName = "WelvoVan";
    public const string BuildWaveformPeaks = "Build waveform peaks";
    public const string LogToggledToLandscape = "Log toggled to landscape";
    public const string LogToggledToPortrait = "Log toggled to portrait";
}
