using System.Diagnostics;
using Xunit;

namespace WelvoVan.Tests.Import;

// FFmpegService lives in the WPF editor; its build is the one FilterGraphExportTests loads.
public class ThumbnailTests
{
    [Fact]
    public async Task PoolThumbnail_OfAFileWithPercentInItsName_IsWritten()
    {
        string dir = Directory.CreateTempSubdirectory("thumb").FullName;
        string video = Path.Combine(dir, "take%1d.mkv");
        using (var p = Process.Start("ffmpeg", $"-v error -y -f lavfi -i testsrc2=s=320x180:r=10:d=1 \"{video}\"")) p.WaitForExit();
        var extract = Export.FilterGraphExportTests.Editor.GetType("WelvoVan.Services.FFmpegService", true)!.GetMethod("ExtractThumbnailAsync")!;
        string? thumb = await (Task<string?>)extract.Invoke(null, [video, TimeSpan.FromSeconds(0.5), CancellationToken.None])!;
        Directory.Delete(dir, true);
        Assert.True(thumb != null && File.Exists(thumb), "no thumbnail");
        File.Delete(thumb);
    }
}
