using WelvoVan.Media;
using WelvoVan.Media.Wpf;
using Xunit;

namespace WelvoVan.Tests.Surfaces;

public unsafe class StackBlenderTests
{
    private static byte[] Solid(int w, int h, byte b, byte g, byte r, byte a = 255)
    {
        var px = new byte[w * h * 4];
        for (int i = 0; i < px.Length; i += 4) { px[i] = b; px[i + 1] = g; px[i + 2] = r; px[i + 3] = a; }
        return px;
    }

    [Fact]
    public void DrawScaled_CompositesALayerIntoItsRectangle()
    {
        var src = Solid(4, 4, 0, 0, 255);
        var dst = new byte[8 * 8 * 4];
        fixed (byte* s = src, d = dst)
        {
            StackBlender.FillBlack(d, 8, 8);
            StackBlender.DrawScaled(s, 4, 4, d, 8, 8, new RectF(0f, 0f, 0.5f, 0.5f), RectF.Full, 0.5f, "normal", hasAlpha: false);
        }
        // Inside the top-left quarter: half red over black; outside: still black.
        Assert.InRange(dst[(1 * 8 + 1) * 4 + 2], 126, 129);
        Assert.Equal(0, dst[(6 * 8 + 6) * 4 + 2]);
        Assert.Equal(255, dst[(6 * 8 + 6) * 4 + 3]);
    }

    [Fact]
    public void BlendModes_FollowTheirFormulas()
    {
        Assert.Equal(StackBlender.ToBlendKind("normal"), StackBlender.ToBlendKind("no-such-mode"));
        Assert.NotEqual(StackBlender.ToBlendKind("normal"), StackBlender.ToBlendKind("Multiply"));
        Assert.InRange(StackBlender.SoftLight(128, 128), 127, 129);
        Assert.True(StackBlender.SoftLight(255, 100) > 100);
        Assert.True(StackBlender.SoftLight(0, 100) < 100);

        var src = Solid(2, 2, 0, 0, 128);
        var dst = Solid(2, 2, 0, 0, 128);
        fixed (byte* s = src, d = dst)
            StackBlender.DrawScaled(s, 2, 2, d, 2, 2, RectF.Full, RectF.Full, 1f, "multiply", hasAlpha: false);
        Assert.InRange(dst[2], 63, 65);
    }

    [Fact]
    public void FittedAndConversionSizes_KeepTheAspectAndEvenSizes()
    {
        var (w, h) = StackBlender.ComputeFittedSize(1920, 1080, 1000, 1000);
        Assert.Equal(1000, w, 3);
        Assert.Equal(562.5, h, 3);
        Assert.Equal((1000, 1000), StackBlender.ComputeFittedSize(0, 1080, 1000, 1000));
        var (ow, oh) = StackBlender.ComputeConversionSize(1920, 1080, 960, 540, 2, 2);
        Assert.Equal((1920, 1080), (ow, oh));
        Assert.Equal((960, 540), StackBlender.ComputeConversionSize(1920, 1080, 960, 540, 0.5, 0.5));
    }
}
