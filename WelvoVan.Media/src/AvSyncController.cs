/*
 * Defines selectable sync clock sources and a contract for reading an audio device's clock.
 */
namespace WelvoVan.Media;

/// <summary>
/// Numeric values are set explicitly and don't follow declaration order.
/// </summary>
public enum ClockSource
{
    MonotonicSystem = 3,
    VideoPts = 4,
    AudioHardware = 2,
    ExternalTimecode = 1
}

public interface IAudioHardwareClock
{
    double GetAudioPositionSeconds();
    bool IsAudioDeviceStable { get; }
}
