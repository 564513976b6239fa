// Readable string table TransitionNames: the transition names that its callers use.
namespace WelvoVan.Services;

public static class TransitionNames
{
    public const string Cross = "Crossfade";
}
