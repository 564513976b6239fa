// Readable tables of WelvoVan.Models: the names and defaults that their callers use.
namespace WelvoVan.Models;

public static class ClipFilters
{
    // The same filter names as TimelineClip.IsFlipH / IsFlipV.
    public const string FlipHorizontal = "FlipH";
    public const string FlipVertical = "FlipV";
}

public static class TransitionRegistry
{
    // The first of TransitionKind.Easings.
    public const string DefaultId = "Linear";
}

public static class EasingCurve
{
    // The easing names, spelt as in TransitionKind.Easings.
    public static class Names
    {
        public const string Hold = "Hold";
        public const string Linear = "Linear";
        public const string EaseIn = "Ease In";
        public const string EaseOut = "Ease Out";
        public const string Sine = "Sine";
    }
}

public static class BuiltInEffectDefaults
{
    public const string DefaultStrobeColor = "#FFFFFFFF";
}

public static class EasingLibrary
{
    public const string Linear = EasingFunctions.Linear;
}

public static class GraphicClip
{
    // The file extension of a saved graphic (shape/text) definition.
    public const string GsDefinitionExtension = ".gs";
}

public static class ThumbnailStatus
{
    // The status text a media item shows when its thumbnail could not be made.
    public const string Failed = "Thumbnail failed";
}
