// Readable string table TransitionEasingNames: the easing names that its callers use.
namespace WelvoVan.Models;

public static class TransitionEasingNames
{
    public const string Linear = "Linear";
}
