// Readable string table TimelineEditConstants: the transition defaults that its callers use.
namespace WelvoVan.ViewModels;

public static class TimelineEditConstants
{
    public const string DefaultCrossfadeTransition = "Crossfade";
    public const string DefaultTransitionEasing = "Linear";
    public const string TransitionNoneSentinel = "None";
}

// Readable string table localXaml: the timeline log lines that its callers use.
internal static class localXaml
{
    public const string UI_ViewModel_Timeline__No_ca = "No cached ripple session to apply.";
}

// Readable string table LOC: the main view model's starting texts.
internal static class LOC
{
    public const string MainViewModel_ReadyLabel = "Ready";
    public const string MainViewModel_Original = "Original";
    public const string MainViewModel_Theme_Classic = "Classic";
}
