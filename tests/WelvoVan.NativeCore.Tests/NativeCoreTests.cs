/*
 * Builds short media with the ffmpeg command line in a temporary directory for each test instance,
 * then checks the native probe, thumbnail, filmstrip, peak and audio-engine calls against what
 * that media must contain. Run launches a tool and returns its stdout. Make writes a file with
 * ffmpeg. ReadGrey decodes an image back into raw grey bytes, so MeanGrey can measure regions of
 * it. xUnit creates a new instance for each test, so every test gets its own directory, and
 * Dispose deletes it.
 */
using System.Diagnostics;
using WelvoVan.NativeCore;
using Xunit;

namespace WelvoVan.NativeCore.Tests;

/// <summary>
/// Drives NativeCore through 002's own wrappers on media made with the ffmpeg CLI.
/// </summary>
public sealed class NativeCoreTests : IDisposable
{
    /// <summary>
    /// The directory name is unique for each instance, so files with the same name in different
    /// tests never collide.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("nctest").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static byte[] Run(string exe, string args)
    {
        // Both pipes are redirected, so the output can be captured and the error text can go into
        // a failed assertion.
        using var p = Process.Start(new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Stderr is drained asynchronously while stdout is copied, so a full stderr pipe cannot
        // stall the tool before it exits.
        var err = p.StandardError.ReadToEndAsync();
        var output = new MemoryStream();
        p.StandardOutput.BaseStream.CopyTo(output);
        p.WaitForExit();
        // A nonzero exit fails the test with the tool's error text as the message.
        Assert.True(p.ExitCode == 0, err.Result);
        return output.ToArray();
    }

    private string Make(string name, string args)
    {
        var path = Path.Combine(_dir, name);
        // -y overwrites a file left by an earlier Make of the same name, and -v error keeps stderr
        // empty unless something fails.
        Run("ffmpeg", $"-v error -y {args} \"{path}\"");
        return path;
    }

    /// <summary>A picture's size and its grey levels, row by row.</summary>
    private static (int W, int H, byte[] Grey) ReadGrey(string path)
    {
        // With csv=p=0, ffprobe prints "320,240" with no section prefix, so splitting on the comma
        // gives width and height.
        var size = System.Text.Encoding.ASCII.GetString(Run("ffprobe", $"-v error -show_entries stream=width,height -of csv=p=0 \"{path}\"")).Trim().Split(',');
        // gray rawvideo is one byte per pixel, row after row, which is why MeanGrey indexes y * W
        // + x.
        return (int.Parse(size[0]), int.Parse(size[1]), Run("ffmpeg", $"-v error -i \"{path}\" -f rawvideo -pix_fmt gray -"));
    }

    /// <summary>The mean grey of columns [x0, x1) and rows [y0, y1).</summary>
    private static double MeanGrey((int W, int H, byte[] Grey) pic, int x0, int x1, int y0, int y1) =>
        Enumerable.Range(y0, y1 - y0).SelectMany(y => Enumerable.Range(x0, x1 - x0).Select(x => (double)pic.Grey[y * pic.W + x])).Average();

    /// <summary>Black for its first second, then the test pattern.</summary>
    private string MakeBlackStart() =>
        Make("late.mp4", "-f lavfi -i testsrc=size=320x240:rate=25:duration=2,drawbox=c=black:t=fill:enable='lt(t,1)' -c:v libx264 -pix_fmt yuv420p");

    /// <summary>
    /// A 2 s clip at 320x240 and 25 fps with a 440 Hz tone; -shortest stops at the shorter stream.
    /// </summary>
    private string MakeVideo() =>
        Make("clip.mp4", "-f lavfi -i testsrc=size=320x240:rate=25:duration=2 -f lavfi -i sine=frequency=440:duration=2 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest");

    [Fact]
    public void Probe_ReportsStreamsOfGeneratedClip()
    {
        Assert.True(NativeImageTools.TryProbe(MakeVideo(), out var info));
        Assert.Equal((320, 240, 1, 1), (info.Width, info.Height, info.HasVideo, info.HasAudio));
        Assert.Equal(25, info.Fps, 3);
        // The range allows the muxed duration to differ slightly from the generated 2 s.
        Assert.InRange(info.DurationSeconds, 1.9, 2.2);
        Assert.Equal(("h264", "aac", "yuv420p", 8), (info.VideoCodec, info.AudioCodec, info.PixelFormat, info.BitsPerRawSample));
        Assert.StartsWith("mov,mp4", info.ContainerName);
    }

    [Fact]
    public void Probe_MissingFileFails()
    {
        Assert.False(NativeImageTools.TryProbe(Path.Combine(_dir, "missing.mp4"), out var info));
        // A failed probe leaves info at its default, so HasVideo reads 0.
        Assert.Equal(0, info.HasVideo);
    }

    [Fact]
    public void HoverSlices_WritesJpegsNamedAsHoverScrubServiceReadsThem()
    {
        // HoverScrubService passes (path, 20, 480, 270, 4, cacheDir, prefix) and reads {prefix}{i:00}.jpg.
        Assert.True(NativeImageTools.TryGenerateHoverSlices(MakeVideo(), 20, 480, 270, 4, _dir, "abc_o_"));
        // The {i:00} format gives names 01 to 20, counting from 1.
        for (var i = 1; i <= 20; i++)
        {
            var bytes = File.ReadAllBytes(Path.Combine(_dir, $"abc_o_{i:00}.jpg"));
            // Every JPEG file begins with the start-of-image marker FF D8.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, bytes[..2]);
        }
    }

    [Fact]
    public void Mixer_ReadsTwoSourcesAsStereoAtMixerRate()
    {
        var a = Make("a.wav", "-f lavfi -i sine=frequency=440:sample_rate=48000:duration=1 -ac 1");
        var b = Make("b.ogg", "-f lavfi -i aevalsrc=sin(4000*t)/8|sin(4000*t)/8:s=22050:d=1 -c:a libvorbis");
        using var engine = new NativeAudioEngine(44100, 2);
        // The second argument is the read position in the source: a starts 0.5 s into its 1 s
        // file, so 22050 frames remain at 44100 Hz, while b plays all 44100.
        var ida = engine.AddSource(a, 0.5, 1, 0, 1f, false);
        var idb = engine.AddSource(b, 0, 1, 0, 1f, false);
        var buf = new float[8192];
        foreach (var (id, frames) in new[] { (ida, 22050), (idb, 44100) })
        {
            int total = 0, n;
            float peak = 0;
            while ((n = engine.ReadSource(id, buf, buf.Length)) > 0)
            {
                total += n;
                // Only the right channel is checked, so the mono source must reach both channels.
                for (var i = 0; i < n; i += 2) peak = Math.Max(peak, Math.Abs(buf[i + 1]));
            }
            // total counts floats, and dividing by 2 gives stereo frames; 1200 frames of slack
            // either way allows for resampling and codec padding.
            Assert.InRange(total / 2, frames - 1200, frames + 1200);
            Assert.InRange(peak, 0.115f, 0.135f); // amplitude 1/8 on both channels, the mono one too
            Assert.True(engine.IsSourceEof(id));
        }
    }

    [Fact]
    public void Source_ReadsFromOffsetForwardAndBackwardWhenReversed()
    {
        // A ramp whose value is its own time in seconds.
        var ramp = Make("ramp.flac", "-f lavfi -i aevalsrc=t:s=44100:d=1");
        using var engine = new NativeAudioEngine(44100, 2);
        var buf = new float[512];
        var fwd = engine.AddSource(ramp, 0.25, 1, 0, 1f, false);
        engine.ReadSource(fwd, buf, buf.Length);
        // The ramp's value equals its time, so the first left sample reveals where reading began.
        Assert.Equal(0.25f, buf[0], 0.001f);
        engine.SeekSource(fwd, 0.75);
        engine.ReadSource(fwd, buf, buf.Length);
        Assert.Equal(0.75f, buf[0], 0.001f);

        // A reversed source starting at 0.6 s plays back towards 0, so each left sample must be
        // smaller than the one before, and the total is 0.6 * 44100 = 26460 frames.
        var rev = engine.AddSource(ramp, 0.6, 1, 0, 1f, true);
        int total = 0, n;
        float last = 1f;
        while ((n = engine.ReadSource(rev, buf, buf.Length)) > 0)
        {
            if (total == 0) Assert.Equal(0.6f, buf[0], 0.001f);
            for (var i = 0; i < n; i += 2) { Assert.True(buf[i] < last); last = buf[i]; }
            total += n;
        }
        Assert.Equal(0.6 * 44100, total / 2, 2.0);
        Assert.True(engine.IsSourceEof(rev));
    }

    [Fact]
    public void Source_SoundsRightAfterASeekAndGivesNothingPastItsEnd()
    {
        // A scrub seeks and reads one ~45 ms block; MP3 decodes a frame only from the ones before it.
        var mp3 = Make("tone.mp3", "-f lavfi -i aevalsrc=0.5*sin(2*PI*440*t):s=48000:d=2 -c:a libmp3lame");
        var aac = Make("tone.m4a", "-f lavfi -i aevalsrc=0.5*sin(2*PI*440*t):s=48000:d=1 -c:a aac");
        using var engine = new NativeAudioEngine(44100, 2);
        // 3968 floats are 1984 stereo frames, about 45 ms at 44100 Hz.
        var buf = new float[3968];
        var id = engine.AddSource(mp3, 0, 1, 0, 1f, false);
        engine.SeekSource(id, 1.0);
        Assert.Equal(buf.Length, engine.ReadSource(id, buf, buf.Length));
        // 1000 floats cover about 11 ms, several 440 Hz cycles, so a tone decoded correctly after
        // the seek must pass 0.4 of its 0.5 amplitude.
        Assert.True(buf[..1000].Max() > 0.4f);

        // Starting at 5 s in a 1 s file leaves nothing to read, so the source reports end of file
        // at once.
        var past = engine.AddSource(aac, 5.0, 1, 0, 1f, false);
        Assert.Equal(0, engine.ReadSource(past, buf, buf.Length));
        Assert.True(engine.IsSourceEof(past));
    }

    [Fact]
    public void Thumbnail_IsTheFrameAtItsTimeOrTheFirstNonBlackOne()
    {
        var clip = MakeBlackStart();
        var jpg = Path.Combine(_dir, "t.jpg");
        Assert.True(NativeImageTools.TryGenerateThumbnail(clip, 1.5, 160, 4, false, jpg));
        var pic = ReadGrey(jpg);
        // A width of 160 gives a height of 120, keeping the 4:3 shape of the 320x240 source.
        Assert.Equal((160, 120), (pic.W, pic.H));
        Assert.True(MeanGrey(pic, 0, 160, 0, 120) > 50);
        Assert.True(NativeImageTools.TryGenerateThumbnail(clip, 0.5, 160, 4, false, jpg));
        Assert.True(MeanGrey(ReadGrey(jpg), 0, 160, 0, 120) < 10);
        // Although the first second is black, the first non-black frame lands in the test pattern.
        Assert.True(NativeImageTools.TryGenerateFirstNonBlack(clip, 160, 4, jpg));
        pic = ReadGrey(jpg);
        Assert.Equal((160, 120), (pic.W, pic.H));
        Assert.True(MeanGrey(pic, 0, 160, 0, 120) > 50);
    }

    [Fact]
    public void Thumbnail_OfAudioDrawsItsWaveform()
    {
        var sine = Make("half.wav", "-f lavfi -i aevalsrc='0.5*sin(2*PI*440*t)':d=2");
        var jpg = Path.Combine(_dir, "w.jpg");
        Assert.True(NativeImageTools.TryGenerateThumbnail(sine, 0, 320, 4, true, jpg));
        var pic = ReadGrey(jpg);
        Assert.Equal((320, 180), (pic.W, pic.H));
        // A bar half the height (rows 45..135) in every column; black above and below.
        Assert.True(MeanGrey(pic, 0, 320, 60, 121) > 60);
        Assert.True(MeanGrey(pic, 0, 320, 0, 30) < 10);
        Assert.True(MeanGrey(pic, 0, 320, 150, 180) < 10);
    }

    [Fact]
    public void Filmstrip_PutsEachTimeInItsColumn()
    {
        var strip = Path.Combine(_dir, "s.jpg");
        // Four 80x60 frames side by side make 320x60; across 2 s their times fall in 0.5 s slots,
        // so the left two lie in the black first second.
        Assert.True(NativeImageTools.TryGenerateFilmstrip(MakeBlackStart(), 0, 2, 4, 80, 60, 4, strip));
        var pic = ReadGrey(strip);
        Assert.Equal((320, 60), (pic.W, pic.H));
        Assert.True(MeanGrey(pic, 0, 160, 0, 60) < 10); // 0.25 s and 0.75 s: black
        Assert.True(MeanGrey(pic, 160, 320, 0, 60) > 50);
    }

    [Fact]
    public void Peaks_FollowTheLevelOfASine()
    {
        var sine = Make("sine.wav", "-f lavfi -i aevalsrc='if(lt(t,1),0.5,0.25)*sin(2*PI*440*t)':s=48000:d=2");
        Assert.True(NativeImageTools.TryPeaksQuery(sine, 10, out var count));
        // 10 peaks per second over 2 s give 20 values: the first 10 from the 0.5 level and the
        // rest from 0.25.
        Assert.Equal(20, count);
        var peaks = new float[count];
        Assert.True(NativeImageTools.TryPeaksCompute(sine, 10, peaks, out var n, out var max));
        Assert.Equal((20, 0.5f), (n, MathF.Round(max, 2)));
        Assert.All(peaks[..10], p => Assert.Equal(0.5f, p, 0.01f));
        Assert.All(peaks[10..], p => Assert.Equal(0.25f, p, 0.01f));
    }

    [Fact]
    public void Mixer_MixesSourcesAtTheirOffsetsAndSeeks()
    {
        // A ramp whose value is its own time in seconds.
        var ramp = Make("ramp.flac", "-f lavfi -i aevalsrc=t:s=44100:d=1");
        using var engine = new NativeAudioEngine(44100, 2);
        var fwd = engine.AddSource(ramp, 0.2, 1, -1, 1f, false); // left only
        var rev = engine.AddSource(ramp, 0.9, 0.5, 1, 2f, true); // right only, half level, backwards at double speed
        Assert.Equal(2, engine.SourceCount);
        // 4411 frames reach frame 4410, which is 0.1 s in, at float index 8820.
        var buf = new float[2 * 4411];
        Assert.Equal(buf.Length, engine.Read(buf, buf.Length));
        Assert.Equal(0.2f, buf[0], 0.001f);
        // The reversed source starts at 0.9 at half level, giving 0.45. At 0.1 s, double speed has
        // moved it back 0.2, so 0.7 * 0.5 = 0.35, while the left source reads 0.2 + 0.1 = 0.3.
        Assert.Equal(0.45f, buf[1], 0.001f);
        Assert.Equal(0.3f, buf[8820], 0.001f); // 0.1 s in
        Assert.Equal(0.35f, buf[8821], 0.001f);

        engine.Seek(0.3);
        engine.Read(buf, buf.Length);
        // After a seek to 0.3, the left source reads 0.2 + 0.3 = 0.5 and the right reads (0.9 -
        // 0.6) * 0.5 = 0.15.
        Assert.Equal(0.5f, buf[0], 0.001f);
        Assert.Equal(0.15f, buf[1], 0.001f);

        // At 0.5 the reversed source would sit at 0.9 - 1.0 = -0.1, so its channel is silent and
        // it stops running while the left source reads 0.7.
        engine.Seek(0.5); // the reversed source would stand before its start
        Assert.Equal(buf.Length, engine.Read(buf, buf.Length));
        Assert.Equal(0.7f, buf[0], 0.001f);
        Assert.Equal(0f, buf[1]);
        Assert.True(engine.IsSourceRunning(fwd));
        Assert.False(engine.IsSourceRunning(rev));
    }
}
