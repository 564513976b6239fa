// Readable string table MaskItemDefaults: the mask defaults that its callers use.
namespace WelvoVan.Models;

public static class MaskItemDefaults
{
    public const string IdFormat = "N";
    public const string Name = "Mask";
}
