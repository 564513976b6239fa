using WelvoVan.Media;
using Xunit;

namespace WelvoVan.Tests.Media;

public class TimelinePreDecodeCacheTests
{
    [Fact]
    public void MakeKey_KeepsApartSegmentsThatShareOnlyTheInPoint()
    {
        // A reversed segment decodes from its out point, so one ending at 2 s must not be served
        // the frames of one ending at 6 s.
        Assert.NotEqual(TimelinePreDecodeCache.MakeKey("clip.mp4", 1, 2, true), TimelinePreDecodeCache.MakeKey("clip.mp4", 1, 6, true));
    }
}
