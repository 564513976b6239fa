/*
 * Drives the editor's thumbnail and filmstrip extraction through reflection on the build
 * FilterGraphExportTests loads. Each test makes a clip with ffmpeg through
 * FilterGraphExportTests.Run, invokes a static FFmpegService method and checks the file it
 * returns. The temporary folder is deleted before the asserts, so the returned image has to lie
 * outside it, and each test deletes that image itself.
 */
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
        // The name holds a %1d, which ffmpeg can read as a frame-number pattern; the test expects
        // a thumbnail for the file named literally.
        string video = Path.Combine(dir, "take%1d.mkv");
        Export.FilterGraphExportTests.Run($"-f lavfi -i testsrc2=s=320x180:r=10:d=1 \"{video}\"");
        var extract = Export.FilterGraphExportTests.Editor.GetType("WelvoVan.Services.FFmpegService", true)!.GetMethod("ExtractThumbnailAsync")!;
        string? thumb = await (Task<string?>)extract.Invoke(null, [video, TimeSpan.FromSeconds(0.5), CancellationToken.None])!;
        Directory.Delete(dir, true);
        Assert.True(thumb != null && File.Exists(thumb), "no thumbnail");
        File.Delete(thumb);
    }

    // The clip draws each strip column one frame wide, so the strip holds the columns the clip asked for.
    [Fact]
    public async Task Filmstrip_HasTheColumnsTheClipAskedFor()
    {
        string dir = Directory.CreateTempSubdirectory("strip").FullName;
        string video = Path.Combine(dir, "take.mkv");
        Export.FilterGraphExportTests.Run($"-f lavfi -i testsrc2=s=320x180:r=10:d=20 \"{video}\"");
        var strip = Export.FilterGraphExportTests.Editor.GetType("WelvoVan.Services.FFmpegService", true)!.GetMethod("GenerateFilmstripForClipAsync")!;
        // The 14 passed here is the column count that the width check below expects.
        string? path = await (Task<string?>)strip.Invoke(null, [video, TimeSpan.Zero, TimeSpan.FromSeconds(20), 14, 16.0 / 9])!;
        Directory.Delete(dir, true);
        Assert.NotNull(path);
        using var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries stream=width -of csv=p=0 \"{path}\"") { RedirectStandardOutput = true })!;
        string width = probe.StandardOutput.ReadToEnd().Trim();
        File.Delete(path);
        // 14 columns of 128 px each give a strip 1792 px wide.
        Assert.Equal((14 * 128).ToString(), width);
    }
}
