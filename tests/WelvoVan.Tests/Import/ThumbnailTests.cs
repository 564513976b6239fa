using System.Diagnostics;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

namespace WelvoVan.Tests.Import;

// FFmpegService lives in the WPF editor; its build is loaded as FilterGraphExportTests loads it.
public class ThumbnailTests
{
    private static Assembly LoadEditor()
    {
        string bin = AppContext.BaseDirectory.Replace(Path.Combine("tests", "WelvoVan.Tests", "bin"), Path.Combine("003_WelvoVan", "bin"))
            .TrimEnd(Path.DirectorySeparatorChar) + "-windows";
        AssemblyLoadContext.Default.Resolving += (ctx, name) =>
            File.Exists(Path.Combine(bin, name.Name + ".dll")) ? ctx.LoadFromAssemblyPath(Path.Combine(bin, name.Name + ".dll")) : null;
        return AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.Combine(bin, "WelvoVan.dll"));
    }

    [Fact]
    public async Task PoolThumbnail_OfAFileWithPercentInItsName_IsWritten()
    {
        string dir = Directory.CreateTempSubdirectory("thumb").FullName;
        string video = Path.Combine(dir, "take%1d.mkv");
        using (var p = Process.Start("ffmpeg", $"-v error -y -f lavfi -i testsrc2=s=320x180:r=10:d=1 \"{video}\"")) p.WaitForExit();
        var extract = LoadEditor().GetType("WelvoVan.Services.FFmpegService", true)!.GetMethod("ExtractThumbnailAsync")!;
        string? thumb = await (Task<string?>)extract.Invoke(null, [video, TimeSpan.FromSeconds(0.5), CancellationToken.None])!;
        Directory.Delete(dir, true);
        Assert.True(thumb != null && File.Exists(thumb), "no thumbnail");
        File.Delete(thumb);
    }
}
