namespace WelvoVan.Services;

/// <summary>
/// Real-time level metering of the mix: the mixer publishes every interleaved-stereo chunk it
/// plays, and the preview starts the meter once it is shown. Chunks published before that are
/// ignored.
/// </summary>
public sealed class AudioLevelMeter
{
    public static AudioLevelMeter Instance { get; } = new AudioLevelMeter();

    private volatile bool _running;

    /// <summary>Peak of the last published chunk per channel (0..1 for an unclipped mix).</summary>
    public float PeakLeft { get; private set; }
    public float PeakRight { get; private set; }

    public void EnsureRunning() => _running = true;

    public void Publish(float[] buffer, int count)
    {
        if (!_running || buffer is null) return;
        int n = Math.Min(count, buffer.Length);
        float left = 0f, right = 0f;
        for (int i = 0; i + 1 < n; i += 2)
        {
            left = Math.Max(left, Math.Abs(buffer[i]));
            right = Math.Max(right, Math.Abs(buffer[i + 1]));
        }
        PeakLeft = left;
        PeakRight = right;
    }
}
