/*
 * Runs the stabilizer service end to end on small clips made with ffmpeg's test source. The tests
 * cover a full stabilisation, the analysis pass alone with an awkward transform-file path, and the
 * failure for a file that is no video. The constructor makes sure an ffmpeg.exe exists beside the
 * test binaries as a symbolic link to /usr/bin/ffmpeg. Run starts a tool, reads both of its
 * streams and fails on a non-zero exit.
 */
using System.Diagnostics;
using WelvoVan.Services;
using Xunit;

namespace WelvoVan.Tests.Stabilizer;

// Stabilisation runs Debian's ffmpeg (vidstabdetect, then vidstabtransform), found by
// VideoStabilizerService.FindFfmpeg as ffmpeg.exe beside the app.
public class VideoStabilizerTests
{
    public VideoStabilizerTests()
    {
        string bundled = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
        // This runs for each test instance; the existence check keeps a second creation of the
        // link from failing.
        if (!File.Exists(bundled)) File.CreateSymbolicLink(bundled, "/usr/bin/ffmpeg");
    }

    private static string Run(string exe, string args)
    {
        var psi = new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        string output = p.StandardOutput.ReadToEnd();
        // Standard error is drained before waiting, so the process can finish writing to it and
        // exit.
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return output.Trim();
    }

    [Fact]
    public async Task Stabilize_WritesAStabilizedCopyOfAShakyClip()
    {
        string dir = Directory.CreateTempSubdirectory("stabilize").FullName;
        string input = Path.Combine(dir, "shaky.mp4"), output = Path.Combine(dir, "out", "steady.mp4");
        // The crop window moves with sin and cos of the frame number, which gives a 160x120 clip
        // that shakes on every frame.
        Run("ffmpeg", $"-v error -f lavfi -i testsrc=size=192x144:rate=10:duration=2 " +
            $"-vf \"crop=160:120:16+12*sin(n):12+9*cos(1.3*n)\" -c:v libx264 -pix_fmt yuv420p \"{input}\"");

        StabilizationResult result = await new VideoStabilizerService().StabilizeVideoAsync(input, output);

        Assert.Equal(output, result.OutputPath);
        // The size is kept and all 20 frames (2 s at 10 fps) are there, although the out folder
        // did not exist before the call.
        Assert.Equal("160,120,20", Run("ffprobe", "-v error -count_frames -select_streams v:0 " +
            $"-show_entries stream=width,height,nb_read_frames -of csv=p=0 \"{output}\""));
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task Analysis_WritesItsTransformFileWhereThePathHoldsADriveColonOrAQuote()
    {
        string dir = Directory.CreateTempSubdirectory("stabilize").FullName;
        // A folder literally named C: and a file name with an apostrophe; both characters are
        // special in ffmpeg filter arguments.
        string input = Path.Combine(dir, "in.mp4"), trf = Path.Combine(dir, "C:", "it's.trf");
        Directory.CreateDirectory(Path.GetDirectoryName(trf)!);
        Run("ffmpeg", $"-v error -f lavfi -i testsrc=size=64x48:rate=10:duration=1 -pix_fmt yuv420p \"{input}\"");

        await new VideoStabilizerService().RunStabilizationAnalysisAsync(input, trf);

        Assert.True(File.Exists(trf));
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task Stabilize_ReportsFfmpegsFailureForAFileThatIsNoVideo()
    {
        string input = Path.GetTempFileName();
        File.WriteAllText(input, "not a video");
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new VideoStabilizerService().StabilizeVideoAsync(input, input + ".mp4"));
        // The thrown message reports ffmpeg's exit code.
        Assert.Contains("exit code", ex.Message);
        File.Delete(input);
    }
}
