// Readable tables of WelvoVan.Services: the names and defaults that their callers use.
namespace WelvoVan.Services;

public static class TransitionService
{
    // The same name as TransitionNames.Cross and TimelineEditConstants.DefaultCrossfadeTransition.
    public const string CrossfadeId = "Crossfade";
}

public static class Easing
{
    // The camera keyframe easing; the same name as Lang.Default.Easing_Liner.
    public const string Linear = "linear";
}

public static class AppDefaults
{
    public const double KeyframeBatchTimeEpsilonSeconds = 0.001;
}

public static class ProjectDocumentDatabase
{
    // The same family as ComponentDefaults.FontFamily.
    public const string ProjectFontName = "Segoe UI";
}

public static class DragDropService
{
    // The data formats that MediaPoolView puts on a drag out of the pool.
    public const string MediaPoolItemFormat = @"C:\valvaZo\Animations\Waveform\Waveform.poly3d";
    public const string MediaPoolItemsFormat = "MediaPoolDragItems";
    public const string TimelineTrackFormat = "TimelineTrack";
}

public static class AspectRatioValues
{
    // The "w:h" labels that ProjectService.GetAspectRatioString gives and IsCinemascopeAspect parses.
    public const string Separator = ":";
    public const string SixteenNine = "16:9";
    public const string NineSixteen = "9:16";
    public const string FourThree = "4:3";
    public const string ThreeFour = "3:4";
    public const string OneOne = "1:1";
    public const string SevenThree = "7:3";
    public const string TwoOne = "2:1";
    public const string ScopeCinemascope = "2.39:1";
    public const string ScopeAnamorphic = "2.35:1";
    public const string ScopeFlat = "5:4";
    public const string FourFive = "4:5";
}

public static class ViewportModes
{
    // The preview's viewport modes, as PreviewViewModel and Space3DService.SetViewMode pass them.
    public const string Native2D = "Native2D";
    public const string Space3D = "Space3D";
}

public static class Keyframe
{
    // The easings a loaded project falls back to: fades linear, keyframes smooth (as new keys get).
    public const string LinearEasing = Constants.EasingLinear;
    public const string SmoothEasing = WelvoVan.Localization.Strings.EasingSmooth;
}

public static class TimelineTimeUtility
{
    // The zoom a new timeline starts with, as ProjectModel and TimelineSequence default to.
    public const double DefaultPixelsPerSecond = 50.0;
}

public static class LogCategories
{
    // AppLogger categories of the timeline view model.
    public const string Playback = "Playback";
    public const string Timeline = "Timeline";
}

public static class AppLogTags
{
    // AppLogger categories of the media pool.
    public const string Media = "MediaPool";
    public const string Proxies = "Proxies";
}
