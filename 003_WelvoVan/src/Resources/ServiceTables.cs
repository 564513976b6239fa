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

public static class ProjectAutoSaveRetention
{
    public const int MaxBackupFiles = 10;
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
