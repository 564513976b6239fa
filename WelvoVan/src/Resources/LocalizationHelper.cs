// Readable string table LocalizationHelper: its callers look up property names, which have no
// entry of their own, so a key comes back as it is.
namespace WelvoVan.Localization;

public static class LocalizationHelper
{
    public static string Get(string key) => key;
}
