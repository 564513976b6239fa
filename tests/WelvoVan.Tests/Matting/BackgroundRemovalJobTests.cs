using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using WelvoVan.Services.BackgroundRemoval;
using Xunit;

namespace WelvoVan.Tests.Matting;

// The background-removal job: the model download from the (local) model server, then the bake
// that decodes with ffmpeg, mattes each frame and encodes a transparent ProRes 4444 clip.
public class BackgroundRemovalJobTests
{
    private static byte[] Run(string exe, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = new MemoryStream();
        p.StandardOutput.BaseStream.CopyTo(output);
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return output.ToArray();
    }

    private static Task<RvmBackgroundRemovalService.BakeResult> Bake(string dir, string clip, string name)
    {
        string input = Path.Combine(dir, name + ".mp4");
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", $"color=black:size=80x48:rate=10:duration=1,{clip}", "-pix_fmt", "yuv420p", input);
        return RvmBackgroundRemovalService.BakeAsync(new BackgroundRemovalRequest
        {
            InputPath = input, OutputPath = Path.Combine(dir, name + ".mov"),
            ModelPath = MattingTests.Model("rvm_test.onnx"), SourceWidth = 80, SourceHeight = 48, FrameRate = 10,
            Duration = TimeSpan.FromSeconds(1), Engine = MattingEngine.Rvm,
        });
    }

    [Fact]
    public async Task Bake_WritesATransparentClipOfEveryFrame()
    {
        string dir = Directory.CreateTempSubdirectory("bgrem").FullName;
        // A white clip first: its recurrent state must not reach the next bake.
        await Bake(dir, "negate", "white");
        var result = await Bake(dir, "drawbox=w=40:h=48:color=red:t=fill", "redleft");

        Assert.Equal((80, 48), (result.Width, result.Height));
        string probe = System.Text.Encoding.UTF8.GetString(Run("ffprobe", "-v", "error", "-count_frames", "-show_entries",
            "stream=codec_name,width,height,nb_read_frames", "-of", "default=nw=1", result.OutputPath));
        Assert.Contains("codec_name=prores", probe);
        Assert.Contains("width=80\nheight=48", probe);
        Assert.Contains("nb_read_frames=10", probe);
        // Exported over a blue track through the editor's filter graph, which reads its inputs with
        // ffmpeg's own decoder: the 80x48 clip stands 300x180 in the middle of the 320x180 frame.
        // The test model's alpha is the channel mean: a third over the red half, none over the black.
        using var graph = new Export.FilterGraphExportTests();
        byte[] rgb = graph.Export(Export.FilterGraphExportTests.Clip(graph.Make("blue.png", "color=blue:s=320x180"), 1),
            Export.FilterGraphExportTests.Clip(result.OutputPath, 0));
        byte[] red = Export.FilterGraphExportTests.Px(rgb, 85, 90), black = Export.FilterGraphExportTests.Px(rgb, 235, 90);
        Assert.True(Math.Abs(red[0] - 85) < 20 && Math.Abs(red[2] - 170) < 20, string.Join(",", red));
        Assert.True(black[0] < 20 && black[2] > 230, string.Join(",", black));
    }

    [Fact]
    public async Task Download_FallsBackAndLeavesNoPartFile()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string? modelUrl = Environment.GetEnvironmentVariable("WELVOVAN_MODEL_URL");
        Environment.SetEnvironmentVariable("WELVOVAN_MODEL_URL", $"http://127.0.0.1:{port}/models");
        byte[] body = Enumerable.Range(0, 100_000).Select(i => (byte)i).ToArray();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var serving = Task.Run(async () =>
        {
            for (int i = 0; i < 2; i++)
            {
                var ctx = await server.GetContextAsync();
                bool fallback = ctx.Request.Url!.AbsolutePath.StartsWith("/models/fallback/");
                ctx.Response.StatusCode = fallback ? 200 : 404;
                if (fallback) await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });

        string path;
        try { path = await ModelDownloadService.DownloadModelAsync(ModelDownloadService.RvmModel); }
        finally { Environment.SetEnvironmentVariable("WELVOVAN_MODEL_URL", modelUrl); }
        await serving;
        try
        {
            Assert.Equal(body, File.ReadAllBytes(path));
            Assert.False(File.Exists(path + ModelConstants.DownloadPartFileExtension));
            Assert.True(ModelDownloadService.IsModelAvailable(ModelDownloadService.RvmModel, out _));
        }
        finally { File.Delete(path); }
    }
}
