using WelvoVan.Models;
using WelvoVan.Services.AudioEngine;
using Xunit;

namespace WelvoVan.Tests.Editor;

// The preview's audio effects (ClipDspProcessor) read the parameters under the catalog's names,
// as AudioClipDescriptor.FromClip hands them on from the clip's effect.
public class ClipDspProcessorTests
{
    [Fact]
    public void Echo_ReadsTheCatalogsDelayAndMix()
    {
        var echoed = new float[2 * 1000];
        echoed[0] = echoed[1] = 1f;
        var echo = new AudioEffectDescriptor
        {
            Name = HistoryEffectNames.Echo(),
            Parameters = new(StringComparer.OrdinalIgnoreCase)
            {
                [HistoryEffectNames.EchoDelay()] = 10.0,
                [HistoryEffectNames.EchoDecay()] = 50.0,
                [HistoryEffectNames.EchoMix()] = 50.0,
            },
        };
        new ClipDspProcessor(48000).Process(echoed, echoed.Length, new[] { echo });

        // 10 ms at 48 kHz is 480 frames: the repeat comes back at the mix level.
        Assert.Equal(1f, echoed[0]);
        Assert.Equal(0.5f, echoed[2 * 480], 3);
        Assert.Equal(0.5f, echoed[2 * 480 + 1], 3);
        Assert.Equal(0f, echoed[2 * 479]);
    }

    [Fact]
    public void GraphicEq_MovesTheMidBandWithTheEdgeFrequencies()
    {
        AudioEffectDescriptor Eq(double highFreq) => new()
        {
            Name = "Graphic EQ",
            Parameters = new(StringComparer.OrdinalIgnoreCase)
            {
                [EffectParamKeys.Gg3Mid] = 12.0,
                [EffectParamKeys.Gg3LowFreq] = 200.0,
                [EffectParamKeys.Gg3HighFreq] = highFreq,
            },
        };
        float[] Impulse() { var buffer = new float[2 * 256]; buffer[0] = buffer[1] = 1f; return buffer; }

        // Only the high edge moves (4 kHz to 16 kHz), so the mid band's centre moves from about
        // 894 Hz to about 1789 Hz: the processor must then filter as a fresh one set that way.
        var changed = new ClipDspProcessor(48000);
        changed.Process(new float[2 * 256], 2 * 256, new[] { Eq(4000) });
        float[] moved = Impulse(), fresh = Impulse();
        changed.Process(moved, moved.Length, new[] { Eq(16000) });
        new ClipDspProcessor(48000).Process(fresh, fresh.Length, new[] { Eq(16000) });

        Assert.Equal(fresh, moved);
    }
}
