using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace WelvoVan.Services;

/// <summary>
/// Caches the system font list so <see cref="System.Windows.Media.Fonts.SystemFontFamilies"/> is only
/// enumerated once per application lifetime instead of on every UI open.
/// </summary>
public static class FontService
{
    private static readonly List<string> _cachedFonts = new();
    private static readonly object _lock = new();
    private static bool _loaded;

    /// <summary>
    /// Returns the sorted, deduplicated list of available font names. Loads lazily on the
    /// first call; subsequent calls return the cached data immediately.
    /// </summary>
    public static IReadOnlyList<string> AllFontNames
    {
        get
        {
            lock (_lock)
            {
                // The list must also be non-empty, so a load that produced no fonts is retried on
                // the next read.
                if (_loaded && _cachedFonts.Count > 0)
                    return _cachedFonts;

                LoadFonts();
                return _cachedFonts;
            }
        }
    }

    /// <summary>
    /// True once the first font list load has completed.
    /// </summary>
    public static bool IsLoaded
    {
        get { lock (_lock) return _loaded; }
    }

    /// <summary>
    /// Kicks off a background preload so the first UI open is instant.
    /// Safe to call multiple times (no-op after the first).
    /// </summary>
    public static Task PreloadFontsAsync()
    {
        return Task.Run(() =>
        {
            // This uses the same lock as the getter. A UI read during preload waits here instead
            // of seeing a half-filled list.
            lock (_lock)
            {
                if (_loaded)
                    return;
                LoadFonts();
            }
        });
    }

    /// <summary>
    /// Clear and AddRange below mutate the shared list, so callers must hold _lock, as both shown
    /// callers do.
    /// </summary>
    private static void LoadFonts()
    {
        try
        {
            var fonts = Fonts.SystemFontFamilies
                .Select(f => f.Source)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                .ToList();

            _cachedFonts.Clear();
            _cachedFonts.AddRange(fonts);
            _loaded = true;
            AppLogger.LogInfo($"Font list loaded: {_cachedFonts.Count} fonts cached.", Loc.T("Services", "Log_Fonts"));
        }
        catch (Exception ex)
        {
            AppLogger.LogError(Loc.T("Services", "Log_Fonts_LoadFailed"), Loc.T("Services", "Log_Fonts"), ex);
            // Fallback so text fields still get something useful.
            if (_cachedFonts.Count == 0)
            {
                _cachedFonts.AddRange(new[]
                {
                    Loc.T("Fonts", "Item_Arial"), Loc.T("Fonts", "Item_Segoe_UI"), Loc.T("Fonts", "Item_Calibri"), Loc.T("Fonts", "Item_Tahoma"),
                    Loc.T("Fonts", "Item_Georgia"), Loc.T("Fonts", "Item_Times_New_Roman"), Loc.T("Fonts", "Item_Verdana"), Loc.T("Fonts", "Item_Trebuchet_MS"),
                    Loc.T("Fonts", "Item_Comic_Sans_MS"), Loc.T("Fonts", "Item_Consolas"), Loc.T("Fonts", "Item_Courier_New"), Loc.T("Fonts", "Item_Impact")
                });
            }
            // The list is marked loaded even after a failure so preload does not repeat it. The
            // getter still retries while the list is empty.
            _loaded = true;
        }
    }
}
