using WelvoVan.Services;
using Xunit;

namespace WelvoVan.Tests.Editor;

// The first start's move of the old folders into Documents/WelvoVan (FLEXStorageService, the tests'
// own copy). Documents is found through HOME, so no other test runs while it points elsewhere.
[CollectionDefinition(nameof(StorageTests), DisableParallelization = true)]
[Collection(nameof(StorageTests))]
public class StorageTests
{
    [Fact]
    public void FirstStart_MovesTheOldProxiesIntoDocumentsWelvoVan()
    {
        string? home = Environment.GetEnvironmentVariable("HOME");
        string temp = Directory.CreateTempSubdirectory("home").FullName;
        string old = Directory.CreateDirectory(Path.Combine(temp, "Documents", "draveRen", "Projects", "sub")).Parent!.FullName;
        File.WriteAllText(Path.Combine(old, "clip.flex"), "proxy");
        File.WriteAllText(Path.Combine(old, "sub", "keep.txt"), "kept");
        Environment.SetEnvironmentVariable("HOME", temp);
        try { FLEXStorageService.InitializeAndMigrate(); }
        finally { Environment.SetEnvironmentVariable("HOME", home); }
        // The root made at the start holds every folder, rather than a WelvoVan folder inside itself.
        Assert.True(File.Exists(Path.Combine(temp, "Documents", "WelvoVan", "Proxies", "clip.flxproxy")));
        // A subfolder the proxy move leaves behind is not deleted with the old folder.
        Assert.Single(Directory.GetFiles(temp, "keep.txt", SearchOption.AllDirectories));
        Directory.Delete(temp, true);
    }

    [Fact]
    public void FirstStart_MovesTheOldRenderProxiesWhenProxiesIsMissing()
    {
        string? home = Environment.GetEnvironmentVariable("HOME");
        string temp = Directory.CreateTempSubdirectory("home").FullName;
        Directory.CreateDirectory(Path.Combine(temp, "Documents", "WelvoVan"));
        string renders = Directory.CreateDirectory(Path.Combine(temp, "Videos", "Renders")).FullName;
        File.WriteAllText(Path.Combine(renders, "clip.proxy.mp4"), "proxy");
        Environment.SetEnvironmentVariable("HOME", temp);
        // The start runs once per process, so its render-folder step is called alone.
        try { typeof(FLEXStorageService).GetMethod("MigrateTempProxies", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, null); }
        finally { Environment.SetEnvironmentVariable("HOME", home); }
        Assert.True(File.Exists(Path.Combine(temp, "Documents", "WelvoVan", "Proxies", "clip.proxy.mp4")));
        Directory.Delete(temp, true);
    }
}
