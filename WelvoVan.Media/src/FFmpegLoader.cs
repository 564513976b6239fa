using static WelvoVan.Media.Localization.Strings;
using FFmpeg.AutoGen;

namespace WelvoVan.Media;

/// <summary>
/// Загрузка разделяемых библиотек FFmpeg.
/// </summary>
public static class FFmpegLoader
{
    /// <summary>
    /// Настраивает путь поиска библиотек (RootPath) и возвращает использованный путь.
    /// Разрешение:
    ///   1. переменная окружения (явное указание);
    ///   2. базовый каталог приложения и его подкаталоги;
    ///   3. подкаталоги в каталоге сборки или ближайшем предке;
    ///   4. каталоги PATH.
    /// Если ни один из вариантов не сработал, выбрасывается InvalidOperationException.
    /// </summary>
    public static string Initialize()
    {
        // Resolution stops at the first match, so the order of the checks decides which set of
        // libraries wins when several are present.
        var resolved = ResolveLibraryPath();
        if (resolved == null)
            throw new InvalidOperationException(T("FFmpeg.LibrariesNotFound"));
        // RootPath only records where to load from. Loading happens lazily on the first FFmpeg
        // call, so this must run before any DecodedFrame or FrameConverter is created.
        ffmpeg.RootPath = resolved;
        return resolved;
    }

    private static string? ResolveLibraryPath()
    {
        // 1. Явное указание пути к библиотекам.
        var explicitPath = Environment.GetEnvironmentVariable(T("FFmpeg.EnvShared"));
        // An explicit path only needs to exist. It is not checked with HasLibraries, so a
        // directory without all four libraries is still accepted and fails later at load time.
        if (!string.IsNullOrWhiteSpace(explicitPath) && Directory.Exists(explicitPath))
            return explicitPath;

        // 2. Развёрнутое приложение: библиотеки уложены рядом с исполняемым
        //    файлом или в его подкаталогах.
        if (HasLibraries(AppContext.BaseDirectory))
            return AppContext.BaseDirectory;

        var bundledPath = Path.Combine(AppContext.BaseDirectory, T("FFmpeg.BundledDir"), T("FFmpeg.Version"));
        if (HasLibraries(bundledPath))
            return bundledPath;

        var sameDirRid = Path.Combine(AppContext.BaseDirectory, T("FFmpeg.RuntimesDir"), T("FFmpeg.SharedNativeSubdir"));
        if (HasLibraries(sameDirRid))
            return sameDirRid;

        var fixedRidPath = Path.Combine(AppContext.BaseDirectory, T("FFmpeg.NativeDir"));
        if (HasLibraries(fixedRidPath)) return fixedRidPath;

        var binPath = Path.Combine(AppContext.BaseDirectory, T("FFmpeg.BundledDir"), T("FFmpeg.BinDir"));
        if (HasLibraries(binPath)) return binPath;

        // 3. Поиск в каталоге сборки и его предках.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var sourceRidPath = Path.Combine(dir.FullName, T("FFmpeg.RuntimesDir"), T("FFmpeg.SharedNativeSubdir"));
            if (HasLibraries(sourceRidPath)) return sourceRidPath;

            var flatSourcePath = Path.Combine(dir.FullName, T("FFmpeg.NativeDir"));
            if (HasLibraries(flatSourcePath)) return flatSourcePath;

            var sharedCacheDir = Path.Combine(dir.FullName, T("FFmpeg.UserDir"), T("FFmpeg.SharedCacheDir"),
                T("FFmpeg.Version"));
            if (HasLibraries(sharedCacheDir)) return sharedCacheDir;
        }

        // 4. Каталоги PATH, где FFmpegService ищет и сам ffmpeg.
        foreach (var pathDir in (Environment.GetEnvironmentVariable(T("FFmpeg.EnvPath")) ?? string.Empty).Split(Path.PathSeparator))
            if (HasLibraries(pathDir)) return pathDir;

        // Null means nothing was found; Initialize turns this into an exception.
        return null;
    }

    /// <summary>
    /// Набор библиотек считается годным, если на месте все четыре разделяемые
    /// библиотеки, которые нужны проекту.
    /// </summary>
    private static bool HasLibraries(string? path) =>
        !string.IsNullOrEmpty(path) && Directory.Exists(path) &&
        File.Exists(Path.Combine(path, T("FFmpeg.AVUtilLib"))) &&
        File.Exists(Path.Combine(path, T("FFmpeg.SwScaleLib"))) &&
        File.Exists(Path.Combine(path, T("FFmpeg.AVFormatLib"))) &&
        File.Exists(Path.Combine(path, T("FFmpeg.AVCodecLib")));
}
