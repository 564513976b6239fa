using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using WelvoVan.Services.BackgroundRemoval;
using Xunit;

namespace WelvoVan.Tests.Matting;

// The background-removal job: the model download from the (local) model server, then the bake
// that decodes with ffmpeg, mattes each frame and encodes a transparent VP9 clip.
public class BackgroundRemovalJobTests
{
    private static string Run(string exe, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        string output = p.StandardOutput.ReadToEnd();
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return output;
    }

    [Fact]
    public async Task Bake_WritesATransparentClipOfEveryFrame()
    {
        string dir = Directory.CreateTempSubdirectory("bgrem").FullName;
        string input = Path.Combine(dir, "in.mp4"), output = Path.Combine(dir, "out.webm");
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=size=64x32:rate=10:duration=1", "-pix_fmt", "yuv420p", input);
        var result = await RvmBackgroundRemovalService.BakeAsync(new BackgroundRemovalRequest
        {
            InputPath = input, OutputPath = output, ModelPath = MattingTests.Model("rvm_test.onnx"),
            SourceWidth = 64, SourceHeight = 32, FrameRate = 10, Duration = TimeSpan.FromSeconds(1), Engine = MattingEngine.Rvm,
        });
        Assert.Equal((64, 32), (result.Width, result.Height));
        string probe = Run("ffprobe", "-v", "error", "-count_frames", "-show_entries", "stream=codec_name,nb_read_frames:stream_tags=alpha_mode", "-of", "default=nw=1", output);
        Assert.Contains("codec_name=vp9", probe);
        Assert.Contains("nb_read_frames=10", probe);
        Assert.Contains("alpha_mode=1", probe);
    }

    [Fact]
    public async Task Download_FallsBackAndLeavesNoPartFile()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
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

        string path = await ModelDownloadService.DownloadModelAsync(ModelDownloadService.RvmModel);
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
