/*
 * Checks SurfacePipe's bounded queue of frames drawn from a FrameSurfacePool: a capacity of 3
 * evicts the oldest frame, and taking the frame closest to a time drops the frames before it.
 */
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
        // Four frames go into room for three; each produce succeeds, and the 0.0 frame is evicted
        // and counted as dropped.
        foreach (var t in new[] { 0.0, 0.04, 0.08, 0.12 })
            Assert.True(pipe.TryProduce(new FrameSurface(2, 2, t)));
        Assert.Equal(3, pipe.Count);
        Assert.Equal(1, pipe.DroppedFramesCount);

        // 0.08 is closest to 0.09, and the 0.04 frame before it is dropped. The 0.12 frame is
        // left, yet it is not returned for 0.05.
        var frame = pipe.AcquireClosestFrame(0.09);
        Assert.Equal(0.08, frame!.TimelinePositionSeconds);
        Assert.Equal(1, pipe.Count);
        Assert.Equal(2, pipe.DroppedFramesCount);
        Assert.Null(pipe.AcquireClosestFrame(0.05));
    }
}
