/*
 * Keeps one video decoder open in the background and turns requested times into bitmaps.
 * Construction starts a task that opens the decoder. Each GetFrameAsync call maps the time to a
 * 1/24 s key, returns a cached bitmap when there is one, and otherwise joins or starts a decode
 * for that key. Decodes run one at a time under a lock: the decoder seeks, the frame is converted
 * to BGRA at the requested width, and the bitmap is frozen. Dispose flags the session, then
 * releases the decoder once opening ends, under the same lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using FFmpeg.AutoGen;
using WelvoVan.Media;

namespace WelvoVan.Services
{
// Decodes frames through a persistent VideoClipDecoder instead of opening a fresh
// decoder per request. Decoded frames are cached per position, and concurrent
// requests for the same position share one decode. Dispose to release the decoder.
public sealed class LiveFrameSession : System.IDisposable
{
// Cache keys quantize positions to 1/24 s.
private const double KeyFramesPerSecond = 24d;

private readonly Task<VideoClipDecoder> _decoderTask;
private readonly ConcurrentDictionary<string, BitmapSource> _frameCache;
private readonly ConcurrentDictionary<string, Task<BitmapSource>> _pendingFrames;
private int _disposed;
// Serializes decoder use between decodes and Dispose.
private readonly object _decoderLock = new object();

private LiveFrameSession(string filePath)
{
_frameCache = new(); _pendingFrames = new();
// Opening runs off the calling thread, and a failure is logged and yields a null decoder, so every
// later decode returns null instead of throwing.
_decoderTask = Task.Run(() =>
{
try
{
    VideoClipDecoder decoder = new VideoClipDecoder();
    decoder.Open(filePath);
    return decoder;
}
catch (Exception ex)
{
    AppLogger.LogWarning("LiveFrameSession open failed for " + filePath + ": " + ex.Message, q.ahb.zwz(), null);
    return null;
}
});
}

public static LiveFrameSession Create(string filePath)
{
return new LiveFrameSession(filePath);
}

public async Task<BitmapSource> GetFrameAsync(TimeSpan position, int targetWidth)
{
if (Volatile.Read(in _disposed) != 0)
return null;
string key = GetCacheKey(position);
if (_frameCache.TryGetValue(key, out BitmapSource cached))
return cached;
// Callers for the same key await one task. The width of the caller that started it decides the
// size everyone gets.
Task<BitmapSource> pending = _pendingFrames.GetOrAdd(key, _ => DecodeFrameAsync(position, targetWidth));
try
{
BitmapSource frame = await pending;
// Null results are not cached, so a failed decode is tried again on the next request.
if (frame != null)
_frameCache[key] = frame;
return frame;
}
finally
{
// Removing only this exact pair leaves a newer task for the same key in place.
_pendingFrames.TryRemove(new KeyValuePair<string, Task<BitmapSource>>(key, pending));
}
}

private static string GetCacheKey(TimeSpan position)
{
 // For example, 1.03 s × 24 = 24.72, which rounds to key "25". Negative times all map to "0".
 return ((int)System.Math.Round(System.Math.Max(0.0, position.TotalSeconds) * KeyFramesPerSecond)).ToString();
}

private async Task<BitmapSource> DecodeFrameAsync(TimeSpan position, int targetWidth)
{
var decoder = await _decoderTask;
if (decoder == null || Volatile.Read(in _disposed) != 0)
return null;
return await Task.Run(() =>
{
lock (_decoderLock)
{
    // Checked again inside the lock because Dispose may have run while this decode waited.
    if (Volatile.Read(in _disposed) != 0)
        return (BitmapSource)null;
    return DecodeFrame(decoder, position, targetWidth);
}
});
}

private static BitmapSource DecodeFrame(VideoClipDecoder decoder, TimeSpan position, int targetWidth)
{
try
{
    using DecodedFrame frame = decoder.SeekToTime(position);
    if (frame == null)
    {
        return null;
    }
    // A width of zero or less keeps the source width.
    int width = ((targetWidth > 0) ? targetWidth : frame.Width);
    int height = ScaleHeight(frame.Width, frame.Height, width);
    using FrameConverter converter = new FrameConverter(frame.Width, frame.Height, (AVPixelFormat)frame.PixelFormat, width, height);
    // Four bytes per BGRA pixel. The buffer is pinned so the native converter can write into it
    // directly.
    byte[] pixels = new byte[width * height * 4];
    GCHandle handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
    try
    {
        converter.ConvertToBgra(frame, handle.AddrOfPinnedObject(), width, height);
        BitmapSource bitmap = BitmapSource.Create(width, height, 96.0, 96.0, System.Windows.Media.PixelFormats.Bgra32, null, pixels, width * 4);
        // Freezing lets threads other than the decoding one use the bitmap.
        bitmap.Freeze();
        return bitmap;
    }
    finally
    {
        handle.Free();
    }
}
catch (Exception ex)
{
    AppLogger.LogWarning(q.ahb.zxd() + ex.Message, q.ahb.zwz(), null);
    return null;
}
}

private static int ScaleHeight(int sourceWidth, int sourceHeight, int targetWidth)
{
if (targetWidth <= 0 || sourceWidth <= 0)
{
    return sourceHeight;
}
int height = (int)System.Math.Round(sourceHeight * ((double)targetWidth / sourceWidth));
// For 1920×1080 at width 640, 1080 × 640/1920 = 360. The & -2 clears the low bit, so 361 becomes
// 360, with a floor of 2.
return System.Math.Max(2, height & -2);
}

public void Dispose()
{
// Only the first call gets past this, so repeat calls do nothing.
if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
// Runs after opening ends, even if it failed. The lock waits for any running decode to finish, and
// errors from disposal are ignored.
_decoderTask.ContinueWith((Task<VideoClipDecoder> t) =>
{
lock (_decoderLock)
{
try { t.Result?.Dispose(); } catch { }
}
}, TaskScheduler.Default);
}
}
}
