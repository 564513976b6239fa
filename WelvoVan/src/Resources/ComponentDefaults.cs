// Readable string table ComponentDefaults: the defaults that its callers use.
namespace WelvoVan.Services;

public static class ComponentDefaults
{
    public const string FontColorArgb = "#FFFFFFFF";
    public const string FontFamily = "Segoe UI";
}
