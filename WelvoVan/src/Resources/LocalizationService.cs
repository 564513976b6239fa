// Readable string table LocalizationService: the texts that its callers look up by key.
// A key without an entry comes back as it is; the opaque codes (wt_23, calc_1e2, dlg_54, ...) have none.
namespace WelvoVan.Services;

/// <summary>
/// Keys are compared ordinally, so "tl.ClipRequired" does not match "TL.ClipRequired" and comes
/// back unchanged.
/// </summary>
public static class LocalizationService
{
    /// <summary>
    /// The dotted prefixes (TL, Log, Stab, Busy, Effect) only group keys by area; the lookup treats
    /// each key as one flat string.
    /// </summary>
    private static readonly Dictionary<string, string> Table = new(StringComparer.Ordinal)
    {
        ["Busy.Title"] = "Busy",
        ["Effect.Stabilize"] = "Stabilizer",
        ["TL.WaitForCurrent"] = "Wait for the current task to finish.",
        ["TL.ClipRequired"] = "Select a clip first.",
        ["TL.BgRemNeedsVideoOrImage"] = "Background removal needs a video or image clip.",
        ["TL.BgRemNoReverse"] = "Background removal does not work on reversed clips.",
        ["TL.BgRemSpeedNeeds100"] = "Background removal needs the clip speed at 100%.",
        ["TL.BgRemNoDimensions"] = "The clip's video size is unknown.",
        ["TL.BgRemFailed"] = "Background removal failed: {0}",
        ["TL.MediaPoolUnavailable"] = "The media pool is not available.",
        ["TL.AddedMatteUnavailable"] = "The added matte is not available in the media pool.",
        ["TL.AddedStabUnavailable"] = "The stabilized video is not available in the media pool.",
        ["TL.StabilizeNeedsVideo"] = "Stabilizing needs a video clip.",
        ["TL.StabilizeFailed"] = "Stabilizing failed: {0}",
        ["Log.Tag.Timeline"] = "Timeline",
        ["Log.Tag.Stabilize"] = "Stabilize",
        ["Log.BgRem.Start"] = "Background removal started for '{0}' ({1}x{2}, {3} fps, {4:F2} s, {5}).",
        ["Log.BgRem.Done"] = "Background removal finished.",
        ["Log.BgRem.PoolAdded"] = "Background removal result added to the media pool.",
        ["Log.BgRem.ClipReplaced"] = "Clip '{0}' now uses '{1}'.",
        ["Log.BgRem.Cancelled"] = "Background removal cancelled.",
        ["Log.BgRem.Error"] = "Background removal failed.",
        ["Log.Stab.Start"] = "Stabilizing '{0}' ({1}).",
        ["Log.Stab.ClipReplaced"] = "Clip '{0}' now uses '{1}'.",
        ["Log.Stab.Cancelled"] = "Stabilizing cancelled.",
        ["Stab.Starting"] = "Starting...",
        ["Stab.Done"] = "Stabilized",
        ["Stab.Cancelled"] = "Cancelled",
        ["Stab.Failed"] = "Stabilizing failed",
    };

    /// <summary>
    /// Returns the table text, or the key itself when there is none; Dictionary.TryGetValue throws
    /// ArgumentNullException for a null key.
    /// </summary>
    public static string Get(string key) => Table.TryGetValue(key, out var text) ? text : key;

    /// <summary>
    /// T is another name for Get and returns the same result.
    /// </summary>
    public static string T(string key) => Get(key);

    /// <summary>
    /// Formats the looked-up text; for example, Format("Log.BgRem.Start", "clip", 1920, 1080, 30,
    /// 3.5, "rvm") gives "Background removal started for 'clip' (1920x1080, 30 fps, 3.50 s, rvm).",
    /// because {4:F2} prints two decimals.
    /// </summary>
    public static string Format(string key, params object?[] args) => string.Format(Get(key), args);
}
