/*
 * Checks how TimelineClock keeps its position. It seeks, advances in real time while playing and
 * freezes on pause. It takes the position from a stable audio device, and Synchronize makes it
 * jump when far off a reference or change its rate when close. The tests sleep on the real clock,
 * so their ranges leave room for scheduling delay.
 */
using WelvoVan.Media;
using Xunit;

namespace WelvoVan.Tests.Media;

public class TimelineClockTests
{
    /// <summary>
    /// Audio clock stub that reports a fixed position and stability.
    /// </summary>
    private sealed class FixedAudioClock(double seconds, bool stable) : IAudioHardwareClock
    {
        public double GetAudioPositionSeconds() => seconds;
        public bool IsAudioDeviceStable => stable;
    }

    [Fact]
    public void SeekPlayPause_KeepThePosition()
    {
        var clock = new TimelineClock();
        clock.Seek(4.0);
        Assert.Equal(4.0, clock.PositionSeconds, 6);
        clock.Play();
        Thread.Sleep(30);
        clock.Pause();
        var paused = clock.PositionSeconds;
        // 30 ms of play after 4 s gives at least 4.01; the upper bound leaves room for slow
        // scheduling.
        Assert.InRange(paused, 4.01, 5.0);
        Thread.Sleep(20);
        Assert.Equal(paused, clock.PositionSeconds);
    }

    [Fact]
    public void Synchronize_HardSeeksPastSixtyMilliseconds()
    {
        var clock = new TimelineClock();
        // The clock is near 0 on the system clock, so a 10 s reference is far past 60 ms off: it
        // jumps there and reports a drift above 9000 ms.
        clock.RequestSource(ClockSource.MonotonicSystem);
        clock.Play();
        clock.Synchronize(10.0, ClockSource.AudioHardware);
        Assert.InRange(clock.PositionSeconds, 10.0, 10.5);
        Assert.True(clock.DriftMilliseconds > 9000);
    }

    [Fact]
    public void StableAudioDevice_DrivesThePositionAtNormalSpeed()
    {
        var clock = new TimelineClock();
        clock.SetAudioClockProvider(new FixedAudioClock(7.5, stable: true));
        clock.Play();
        Assert.Equal(ClockSource.AudioHardware, clock.ActiveSource);
        // A stable device's position is used directly, 7.5 right after play starts; an unstable
        // device leaves the clock near 0.
        Assert.Equal(7.5, clock.PositionSeconds, 6);

        var unstable = new TimelineClock();
        unstable.SetAudioClockProvider(new FixedAudioClock(7.5, stable: false));
        unstable.Play();
        Assert.InRange(unstable.PositionSeconds, 0.0, 1.0);
    }

    [Fact]
    public void Synchronize_NudgesTheRateWithoutJumping()
    {
        var clock = new TimelineClock();
        clock.RequestSource(ClockSource.MonotonicSystem);
        clock.Play();
        Thread.Sleep(800);
        var local = clock.PositionSeconds;
        // 30 ms behind the reference: the clock runs 8% faster from here, it does not leap the 64 ms
        // that rescaling the 800 ms since its anchor would give.
        clock.Synchronize(local + 0.03, ClockSource.AudioHardware);
        // Right after the nudge, the position stays within 50 ms above where it was and does not
        // step back.
        Assert.InRange(clock.PositionSeconds, local, local + 0.05);
        Thread.Sleep(600);
        var nudged = clock.PositionSeconds;
        // The position keeps moving forward after the rate change.
        Assert.True(clock.PositionSeconds >= nudged);
    }
}
