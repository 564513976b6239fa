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
        var src = Solid(4, 4, 0, 0, 128);
        var dst = new byte[8 * 8 * 4];
        fixed (byte* s = src, d = dst)
        {
            StackBlender.FillBlack(d, 8, 8);
            StackBlender.DrawScaled(s, 4, 4, d, 8, 8, new RectF(0f, 0f, 0.5f, 0.5f), RectF.Full, 0.5f, "normal", hasAlpha: false);
            // Inside the top-left quarter: half red over black; outside: still black.
            Assert.InRange(dst[(1 * 8 + 1) * 4 + 2], 63, 65);
            Assert.Equal(0, dst[(6 * 8 + 6) * 4 + 2]);
            Assert.Equal(255, dst[(6 * 8 + 6) * 4 + 3]);
            StackBlender.DrawScaled(s, 4, 4, d, 8, 8, new RectF(0f, 0f, 0.5f, 0.5f), RectF.Full, 1f, "multiply", hasAlpha: false);
        }
        // Multiply: 128 * 64 / 255 (normal would give 128).
        Assert.InRange(dst[(1 * 8 + 1) * 4 + 2], 31, 33);
    }

    [Fact]
    public void DrawTransformed_KeepsThePivotAndTheCropInPlace()
    {
        var dst = new byte[40 * 40 * 4];
        fixed (byte* s = Solid(10, 10, 0, 0, 255), d = dst)
        {
            // A 10 px source on a 40 px canvas (fitted 4x) at half size, pivot 10 px right of the
            // middle: unturned it spans x = 15..35, and a hair's turn must leave it there.
            StackBlender.FillBlack(d, 40, 40);
            StackBlender.DrawTransformed(s, 10, 10, d, 40, 40, 0, 0, 0.5, 0.5, 0.02, RectF.Full, 1f, "normal", false, centerPointX: 10);
            Assert.Equal(0, dst[(20 * 40 + 12) * 4 + 2]);
            Assert.True(dst[(20 * 40 + 25) * 4 + 2] > 250);

            // The right half of the half-size layer kept: it spans x = 10..30, the crop shows at
            // 20..30 and leaves 10..20 clear, as the turned path and the preview's clip do.
            StackBlender.FillBlack(d, 40, 40);
            StackBlender.DrawTransformed(s, 10, 10, d, 40, 40, 0, 0, 0.5, 0.5, 0, new RectF(0.5f, 0f, 1f, 1f), 1f, "normal", false);
            Assert.Equal(0, dst[(20 * 40 + 15) * 4 + 2]);
            Assert.True(dst[(20 * 40 + 25) * 4 + 2] > 250);
        }
    }

    [Fact]
    public void DrawScaled_MirrorsAFullFrameLayer()
    {
        // Left half red, right half blue, drawn over the whole canvas with a horizontal flip.
        var src = Solid(8, 1, 0, 0, 255);
        for (int x = 4; x < 8; x++) { src[x * 4] = 255; src[x * 4 + 2] = 0; }
        var dst = new byte[8 * 4];
        fixed (byte* s = src, d = dst)
            StackBlender.DrawScaled(s, 8, 1, d, 8, 1, RectF.Full, RectF.Full, 1f, "normal", hasAlpha: false, flipH: true);
        Assert.True(dst[1 * 4] > 250, "blue at the left");
        Assert.True(dst[6 * 4 + 2] > 250, "red at the right");
    }
}
