// Readable string table VideoFilterNames: the filter names that its callers use.
namespace WelvoVan.Services;

public static class VideoFilterNames
{
    public const string None = "None";
}
