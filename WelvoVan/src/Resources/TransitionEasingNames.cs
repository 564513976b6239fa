// Readable string table TransitionEasingNames: the easing names that its callers use.
namespace WelvoVan.Models;

public static class TransitionEasingNames
{
    public const string Linear = "Linear";
}

public static class TransitionEasing
{
    // The easing of a fade that the timeline adds itself, spelt as in TransitionKind.Easings.
    public const string EaseInOut = EasingFunctions.EaseInOut;
}
