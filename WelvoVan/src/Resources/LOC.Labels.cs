// Readable string table LOC: MainViewModel's default labels.
namespace WelvoVan;

public static class LOC
{
    public const string MainViewModel_ReadyLabel = "Ready";
    public const string MainViewModel_Original = "Original";
    public const string MainViewModel_Theme_Classic = "Classic";
}
