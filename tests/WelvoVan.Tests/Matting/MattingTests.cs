/*
 * Builds tiny ONNX test models by running make_models.py into a temporary folder, then checks the
 * video matting session and the still-image matter against them. ModelDir is lazy, so the script
 * runs once, when the first test here or BackgroundRemovalJobTests through Model asks for a path.
 * A non-zero exit from the script fails that test.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using WelvoVan.Services.BackgroundRemoval;
using WelvoVan.Services.Matting;
using Xunit;

namespace WelvoVan.Tests.Matting;

// Background removal runs a recurrent model per video frame (MattingModelSession) and a
// still-image model per image (RvmMatter). Both run here on tiny models made by make_models.py.
public class MattingTests
{
    private static readonly Lazy<string> ModelDir = new(() =>
    {
        string dir = Directory.CreateTempSubdirectory("matting-models").FullName;
        using var python = Process.Start("/usr/bin/python3", new[] { ScriptPath(), dir })!;
        python.WaitForExit();
        Assert.Equal(0, python.ExitCode);
        return dir;
    });

    internal static string Model(string name) => Path.Combine(ModelDir.Value, name);

    /// <summary>
    /// CallerFilePath supplies this source file's path at compile time, so the script is found
    /// beside the source and not beside the test binaries.
    /// </summary>
    private static string ScriptPath([CallerFilePath] string source = "") =>
        Path.Combine(Path.GetDirectoryName(source)!, "make_models.py");

    [Fact]
    public void VideoMatting_FeedsEachFramesStateIntoTheNext()
    {
        string model = Path.Combine(ModelDir.Value, "rvm_test.onnx");
        // Three channels of a 4x2 frame make 24 floats, all 1 here; black is the same size, all 0.
        float[] white = Enumerable.Repeat(1f, 3 * 4 * 2).ToArray();
        float[] black = new float[3 * 4 * 2];
        using var session = new MattingModelSession(model, 0.375f);

        MattingModelSession.MattingFrame first = session.Process(white, 4, 2);
        Assert.Equal(white, first.Foreground);
        Assert.All(first.Alpha, a => Assert.Equal(1f, a));
        // The model's alpha keeps the brightest frame seen so far, so only the carried state makes it 1.
        Assert.All(session.Process(black, 4, 2).Alpha, a => Assert.Equal(1f, a));

        // A new session starts with no carried state, so the same black frame gets alpha 0. The
        // difference from the second call above comes only from the state.
        using var fresh = new MattingModelSession(model, 0.375f);
        Assert.All(fresh.Process(black, 4, 2).Alpha, a => Assert.Equal(0f, a));
    }

    [Fact]
    public void ImageMatting_ResizesToTheModelAndMapsLogitsBackToEachPixel()
    {
        const int width = 16, height = 8;
        // A 16x8 RGB image whose left eight columns are white and whose right eight are black.
        byte[] rgb = new byte[width * height * 3];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width / 2; x++)
                rgb.AsSpan((y * width + x) * 3, 3).Fill(255);
        using var matter = new RvmMatter(Path.Combine(ModelDir.Value, "birefnet_test.onnx"));

        MatteResult matte = matter.Matte(rgb, width, height);

        // The colour comes back unchanged; only the alpha is computed.
        Assert.Equal(rgb, matte.Rgb);
        for (int y = 0; y < height; y++)
        {
            // On every row the first, white column gets full alpha and the last, black column
            // none, so the alpha is mapped back per pixel at the source width.
            Assert.Equal(255, matte.Alpha[y * width]);
            Assert.Equal(0, matte.Alpha[y * width + width - 1]);
        }
    }
}
