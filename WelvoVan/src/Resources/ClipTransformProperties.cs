// Readable string table ClipTransformProperties: the property names that its callers use.
namespace WelvoVan.Services;

public static class ClipTransformProperties
{
    public const string DefaultBlendMode = "DefaultBlendMode";
}
