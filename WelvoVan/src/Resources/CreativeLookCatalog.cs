// Readable string table CreativeLookCatalog: the look names that its callers use.
namespace WelvoVan.ViewModels;

public static class CreativeLookCatalog
{
    public const string None = "None";
}
