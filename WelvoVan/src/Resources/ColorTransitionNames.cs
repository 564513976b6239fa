// Readable string table ColorTransitionNames: the transition names that its callers use.
namespace WelvoVan.Models;

public static class ColorTransitionNames
{
    // The plain crossfade, through no colour: the kind an overlap and the Crossfade command get by default.
    public const string NoColor = TransitionKind.Crossfade;
}
