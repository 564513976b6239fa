// Readable string table CanonicalEffectCatalog: the option names that its callers use.
namespace WelvoVan.ViewModels;

public static class CanonicalEffectCatalog
{
    public const string NoiseMethodColor = "Color";
}
