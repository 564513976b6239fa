using WelvoVan.Media;
using WelvoVan.Media.Localization;
using Xunit;

namespace WelvoVan.Tests.Media;

public class FFmpegLoaderTests
{
    [Fact]
    public void Initialize_TakesTheExplicitFolderAndFailsWithoutOne()
    {
        var dir = Directory.CreateTempSubdirectory("ffmpeg-libs").FullName;
        try
        {
            Environment.SetEnvironmentVariable("FFMPEG_SHARED_DIR", dir);
            Assert.Equal(dir, FFmpegLoader.Initialize());
            Environment.SetEnvironmentVariable("FFMPEG_SHARED_DIR", null);
            Assert.Throws<InvalidOperationException>(() => FFmpegLoader.Initialize());
        }
        finally
        {
            Environment.SetEnvironmentVariable("FFMPEG_SHARED_DIR", null);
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
            foreach (var lib in new[] { "AVUtilLib", "SwScaleLib", "AVFormatLib", "AVCodecLib" })
                File.WriteAllBytes(Path.Combine(dir, Strings.T("FFmpeg." + lib)), []);
            Environment.SetEnvironmentVariable("PATH", path + Path.PathSeparator + dir);
            Assert.Equal(dir, FFmpegLoader.Initialize());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(dir, true);
        }
    }
}
