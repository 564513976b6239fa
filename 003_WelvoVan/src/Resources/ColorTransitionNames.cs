// Readable string table ColorTransitionNames: the transition names that its callers use.
namespace WelvoVan.Models;

public static class ColorTransitionNames
{
    public const string NoColor = "None";
}
