// Readable string table TimelineEditConstants: the transition defaults that its callers use.
namespace WelvoVan.ViewModels;

public static class TimelineEditConstants
{
    public const string DefaultCrossfadeTransition = "Crossfade";
    public const string DefaultTransitionEasing = "Linear";
    public const string TransitionNoneSentinel = "None";
}
