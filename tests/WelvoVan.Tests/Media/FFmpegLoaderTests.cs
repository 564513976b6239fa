/*
 * Checks how FFmpegLoader.Initialize picks the folder of the FFmpeg shared libraries. The
 * FFMPEG_SHARED_DIR variable wins; failing that, a folder on PATH that holds the library files is
 * returned; with neither, an InvalidOperationException is thrown. Both tests change process-wide
 * environment variables and restore them in finally.
 */
using WelvoVan.Media;
using WelvoVan.Media.Localization;
using Xunit;

namespace WelvoVan.Tests.Media;

// PATH is emptied for a moment: no other test may start ffmpeg meanwhile.
[CollectionDefinition(nameof(FFmpegLoaderTests), DisableParallelization = true), Collection(nameof(FFmpegLoaderTests))]
public class FFmpegLoaderTests
{
    [Fact]
    public void Initialize_TakesTheExplicitFolderAndFailsWithoutOne()
    {
        var dir = Directory.CreateTempSubdirectory("ffmpeg-libs").FullName;
        // Both variables are saved so they can be restored even when an assertion throws.
        var (shared, path) = (Environment.GetEnvironmentVariable("FFMPEG_SHARED_DIR"), Environment.GetEnvironmentVariable("PATH"));
        try
        {
            Environment.SetEnvironmentVariable("FFMPEG_SHARED_DIR", dir);
            // The named folder is empty yet still returned, so a named folder is taken without
            // looking for the libraries in it.
            Assert.Equal(dir, FFmpegLoader.Initialize());
            // Nothing named and nothing on PATH (only the empty folder): the libraries are not found.
            Environment.SetEnvironmentVariable("FFMPEG_SHARED_DIR", null);
            Environment.SetEnvironmentVariable("PATH", dir);
            Assert.Throws<InvalidOperationException>(() => FFmpegLoader.Initialize());
        }
        finally
        {
            Environment.SetEnvironmentVariable("FFMPEG_SHARED_DIR", shared);
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Initialize_FindsTheLibrariesOnPath()
    {
        var dir = Directory.CreateTempSubdirectory("ffmpeg-bin").FullName;
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            // Empty files carrying the localized library names are enough for the folder to be
            // found, so only the names are checked, not the contents.
            foreach (var lib in new[] { "AVUtilLib", "SwScaleLib", "AVFormatLib", "AVCodecLib" })
                File.WriteAllBytes(Path.Combine(dir, Strings.T("FFmpeg." + lib)), []);
            // The folder is put ahead of the existing PATH entries, and the test expects it to be
            // the one chosen.
            Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
            Assert.Equal(dir, FFmpegLoader.Initialize());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(dir, true);
        }
    }
}
