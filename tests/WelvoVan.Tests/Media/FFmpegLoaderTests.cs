using WelvoVan.Media;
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
}
