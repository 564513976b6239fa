using System.IO;
using WelvoVan.Models;

namespace WelvoVan.Models;

/// <summary>
/// Resolves the actual media file path a consumer (preview or export) should
/// read from, based on the consumer's <see cref="RenderSourcePolicy"/>.
///
/// Fallbacks:
///  - <c>PreferProxy</c> returns a usable proxy, otherwise the original path.
///  - <c>OriginalOnly</c> prefers the original; if the original file is missing
///    while a usable proxy exists, it returns the proxy. Otherwise the original
///    path is returned so the consumer surfaces the missing source.
///  - <c>PreferOriginal</c> returns the original if it exists; otherwise it
///    falls back to a usable proxy; otherwise it returns the original path so
///    the consumer can report the missing source normally.
/// </summary>
public static class MediaSourceResolver
{
    /// <summary>
    /// Resolves the source path for a single <see cref="MediaItem"/>.
    /// Returns <c>null</c> when <paramref name="item"/> is null.
    /// </summary>
    public static string? Resolve(MediaItem? item, RenderSourcePolicy policy)
    {
        if (item == null)
            return null;

        var original = item.FilePath;
        var proxy = item.ProxyFilePath;
        // A proxy counts only when it is switched on, has a path and exists on disk; an inactive
        // proxy is ignored even if the file is present.
        bool useProxy = item.IsProxyActive
            && !string.IsNullOrEmpty(proxy)
            && File.Exists(proxy!);
        bool useOriginal = !string.IsNullOrEmpty(original) && File.Exists(original);

        switch (policy)
        {
            case RenderSourcePolicy.OriginalOnly:
                // Prefer the original; a usable proxy is only a fallback
                // for a missing original.
                if (useOriginal)
                    return original;
                if (useProxy)
                    return proxy!;
                // Returning a missing or empty original path is deliberate, so the consumer
                // reports the missing source instead of getting null.
                return original;

            case RenderSourcePolicy.PreferProxy:
                if (useProxy)
                    return proxy!;
                // The original is returned without an existence check here, so it may point to a
                // missing file.
                return original;

            case RenderSourcePolicy.PreferOriginal:
            // Unknown policy values take the PreferOriginal path.
            default:
                if (useOriginal)
                    return original;
                if (useProxy)
                    return proxy!;
                return original;
        }
    }
}
