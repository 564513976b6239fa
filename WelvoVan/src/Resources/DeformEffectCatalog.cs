// Readable string table DeformEffectCatalog: the effect names that its callers use.
namespace WelvoVan.ViewModels;

public static class DeformEffectCatalog
{
    public const string DeformPiranha = "Deform Piranha";
}
