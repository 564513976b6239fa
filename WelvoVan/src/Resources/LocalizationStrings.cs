// Readable string table WelvoVan.Localization.Strings: the easing names that its callers reach through Q.
namespace WelvoVan.Localization;

public static class Strings
{
    public const string EasingInstant = "Hold";
    public const string EasingSmooth = "Smooth";
}
