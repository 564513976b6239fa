// Readable string table WpfStringHelper: LoadString looks a key up and hands back the caller's
// fallback text, as no key has an entry of its own.
namespace WelvoVan.UI;

public static class WpfStringHelper
{
    public static string LoadString(string key, string fallback) => fallback;
}
