namespace WelvoVan.Services;

/// <summary>
/// Level meter of the mix: the mixer publishes every interleaved-stereo chunk it plays, and the
/// preview starts the meter once it is shown. Nothing in the editor shows a level, so a published
/// chunk is not measured.
/// </summary>
public sealed class AudioLevelMeter
{
    public static AudioLevelMeter Instance { get; } = new AudioLevelMeter();

    public void EnsureRunning() { }

    public void Publish(float[] buffer, int count) { }
}
