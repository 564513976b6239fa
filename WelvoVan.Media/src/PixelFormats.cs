/*
 * Answers whether a pixel format carries an alpha channel, either from an FFmpeg format value by
 * checking the alpha flag in its descriptor, or from a format name by matching it, trimmed and
 * lowercased, against known alpha-bearing prefixes.
 */
using FFmpeg.AutoGen;

namespace WelvoVan.Media;

public static class PixelFormats
{
    public static unsafe bool HasAlpha(AVPixelFormat format)
    {
        if (format == AVPixelFormat.AV_PIX_FMT_NONE)
            return false;

        // A format value that FFmpeg has no descriptor for is treated as having no alpha.
        AVPixFmtDescriptor* desc = global::FFmpeg.AutoGen.ffmpeg.av_pix_fmt_desc_get(format);
        if (desc is null)
            return false;

        return (desc->flags & global::FFmpeg.AutoGen.ffmpeg.AV_PIX_FMT_FLAG_ALPHA) != 0;
    }

    public static bool HasAlpha(string? pixelFormat)
    {
        if (string.IsNullOrWhiteSpace(pixelFormat))
            return false;

        // Example: " YUVA420P " becomes "yuva420p", which matches the yuva prefix; "yuv420p"
        // matches none of the prefixes and returns false.
        string normalized = pixelFormat.Trim().ToLowerInvariant();
        if (normalized.StartsWith("rgba", StringComparison.Ordinal))
            return true;
        if (normalized.StartsWith("argb", StringComparison.Ordinal))
            return true;
        if (normalized.StartsWith("bgra", StringComparison.Ordinal) ||
            normalized.StartsWith("abgr", StringComparison.Ordinal) ||
            normalized.StartsWith("gbra", StringComparison.Ordinal))
            return true;
        if (normalized.StartsWith("yuva", StringComparison.Ordinal) ||
            normalized.StartsWith("yuva444p", StringComparison.Ordinal) ||
            normalized.StartsWith("yuva422p", StringComparison.Ordinal) ||
            normalized.StartsWith("yuva420p", StringComparison.Ordinal))
            return true;
        if (normalized.StartsWith("gray16alpha", StringComparison.Ordinal))
            return true;

        return false;
    }
}
