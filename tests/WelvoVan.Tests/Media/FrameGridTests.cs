/*
 * Checks FrameGrid's conversion of frame rates to ffmpeg rate strings and its rounding of times to
 * frame indices and counts.
 */
using WelvoVan.Media;
using Xunit;

namespace WelvoVan.Tests.Media;

public class FrameGridTests
{
    [Theory]
    [InlineData(29.97, "30000/1001")]
    [InlineData(25.0, "25")]
    [InlineData(12.5, "25/2")]
    [InlineData(double.NaN, "25")]
    public void FromFps_GivesTheFfmpegRate(double fps, string rate) =>
        Assert.Equal(rate, FrameGrid.FromFps(fps).FfmpegRate);

    [Fact]
    public void FrameIndexAndCount_RoundOnTheGrid()
    {
        var grid = FrameGrid.FromFps(25);
        Assert.Equal(0, grid.IndexAt(-3));
        Assert.Equal(25, grid.IndexAt(1.0));
        // 1.02 s at 25 fps is 25.5 frames, counted as 26.
        Assert.Equal(26, grid.FrameCountForDuration(1.02));
        Assert.Equal(1001.0 / 30000.0, FrameGrid.FromFps(29.97).FrameDuration, 9);
    }
}
