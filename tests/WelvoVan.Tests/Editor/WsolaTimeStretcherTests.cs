using Xunit;
using static WelvoVan.Tests.Export.FilterGraphExportTests;

namespace WelvoVan.Tests.Editor;

// A clip's audio time stretch (WsolaTimeStretcher), run on the editor's build, with a ramp as its
// source so each sample tells where it came from.
public class WsolaTimeStretcherTests
{
    [Fact]
    public void BackAtNormalSpeed_PassesOnTheInputItHeld()
    {
        var source = Enumerable.Range(0, 40000).Select(i => (float)i).ToArray();
        int read = 0;
        Func<float[], int, int> readSource = (buffer, count) =>
        {
            int n = Math.Min(count, source.Length - read);
            Array.Copy(source, read, buffer, 0, n);
            read += n;
            return n;
        };
        dynamic stretcher = New("Services.AudioEngine.WsolaTimeStretcher");
        var chunk = new float[1024];
        Assert.Equal(1024, (int)stretcher.Process(readSource, chunk, 1024, 1.5));

        // Its first window went out as is; at speed 1 the rest of the source follows it.
        var rest = new List<float>();
        for (int got; (got = stretcher.Process(readSource, chunk, 1024, 1.0)) > 0;) rest.AddRange(chunk.Take(got));
        Assert.Equal(source.Skip(1024), rest);
    }
}
