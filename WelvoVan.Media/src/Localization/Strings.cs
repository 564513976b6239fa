using System.Globalization;
using System.Runtime.InteropServices;

namespace WelvoVan.Media.Localization;

/// <summary>
/// The library's message and name table: <see cref="T"/> looks a key up and formats it with the
/// given arguments. A key that is not in the table comes back as it is.
/// </summary>
public static class Strings
{
    private static readonly Dictionary<string, string> Table = new(StringComparer.Ordinal)
    {
        ["FFmpeg.AllocatingFrame"] = "Could not allocate an AVFrame.",
        ["FFmpeg.CopyFrame"] = "Could not reference the decoded frame.",
        ["FFmpeg.CreateConversionContext"] = "Could not create a conversion context for {0}x{1} (format {2}) to {3}x{4} {5}.",
        ["FFmpeg.FrameSizeMismatch"] = "The frame size differs from the size the converter was created for.",
        ["FFmpeg.LibrariesNotFound"] = "The FFmpeg shared libraries were not found.",
        ["FFmpeg.EnvShared"] = "FFMPEG_SHARED_DIR",
        ["FFmpeg.BundledDir"] = "ffmpeg",
        ["FFmpeg.BinDir"] = "bin",
        ["FFmpeg.EnvPath"] = "PATH",
        ["FFmpeg.Version"] = "7.1",
        ["FFmpeg.RuntimesDir"] = "runtimes",
        ["FFmpeg.SharedNativeSubdir"] = Path.Combine(RuntimeInformation.RuntimeIdentifier, "native"),
        ["FFmpeg.NativeDir"] = "native",
        ["FFmpeg.UserDir"] = ".ffmpeg",
        ["FFmpeg.SharedCacheDir"] = "shared",
        ["FFmpeg.AVUtilLib"] = Library("avutil", 59),
        ["FFmpeg.SwScaleLib"] = Library("swscale", 8),
        ["FFmpeg.AVFormatLib"] = Library("avformat", 61),
        ["FFmpeg.AVCodecLib"] = Library("avcodec", 61),
        ["FrameGrid.RatioSeparator"] = "/",
        ["LayerOcclusion.BlendNormal"] = "normal",
    };

    /// <summary>Returns the text of <paramref name="key"/>, formatted with <paramref name="args"/>.</summary>
    public static string T(string key, params object[] args)
    {
        var text = Table.TryGetValue(key, out var value) ? value : key;
        return args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args);
    }

    /// <summary>File name of an FFmpeg shared library as FFmpeg.AutoGen 7.1.1 loads it on this OS.</summary>
    private static string Library(string name, int version) =>
        OperatingSystem.IsWindows() ? $"{name}-{version}.dll"
        : OperatingSystem.IsMacOS() ? $"lib{name}.{version}.dylib"
        : $"lib{name}.so.{version}";
}
