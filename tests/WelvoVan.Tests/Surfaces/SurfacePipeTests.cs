using WelvoVan.Media.Wpf;
using Xunit;

namespace WelvoVan.Tests.Surfaces;

public class SurfacePipeTests
{
    [Fact]
    public void ClosestFrame_DropsPassedFramesAndEvictsTheOldest()
    {
        var pool = new FrameSurfacePool(4);
        using var pipe = new SurfacePipe(3, pool);
        foreach (var t in new[] { 0.0, 0.04, 0.08, 0.12 })
            Assert.True(pipe.TryProduce(new FrameSurface(2, 2, t)));
        Assert.Equal(3, pipe.Count);
        Assert.Equal(1, pipe.DroppedFramesCount);

        var frame = pipe.AcquireClosestFrame(0.09);
        Assert.Equal(0.08, frame!.TimelinePositionSeconds);
        Assert.Equal(1, pipe.Count);
        Assert.Equal(2, pipe.DroppedFramesCount);
        Assert.Null(pipe.AcquireClosestFrame(0.05));
    }

    [Fact]
    public void Pool_ReusesAndResizesSurfacesUpToItsCap()
    {
        var pool = new FrameSurfacePool(1);
        var a = pool.Acquire(4, 4);
        pool.Return(a);
        pool.Return(new FrameSurface(2, 2));
        Assert.Equal(1, pool.SizeInPool);
        var b = pool.Acquire(8, 2);
        Assert.Same(a, b);
        Assert.Equal((8, 2, 32), (b.Width, b.Height, b.Stride));
    }
}
