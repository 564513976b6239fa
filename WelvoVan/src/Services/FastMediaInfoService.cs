using WelvoVan.Models;
using WelvoVan.NativeCore;

namespace WelvoVan.Services;

/// <summary>
/// In-process probe through NativeCore (no ffprobe process): duration and rotation for import
/// and project loading. A file the native probe cannot open gives null / zero.
/// </summary>
public static class FastMediaInfoService
{
    public sealed record FastMediaInfo(TimeSpan Duration, int Rotation);

    public static Task<FastMediaInfo?> TryGetFastInfoAsync(string filePath, MediaType mediaType, CancellationToken ct = default) =>
        Task.Run(() => NativeImageTools.TryProbe(filePath, out var info)
            ? new FastMediaInfo(mediaType == MediaType.Image ? TimeSpan.Zero : TimeSpan.FromSeconds(Math.Max(0, info.DurationSeconds)), info.Orientation)
            : null, ct);

    public static async Task<TimeSpan> TryGetMediaDurationFastAsync(string filePath, MediaType mediaType, CancellationToken ct = default) =>
        (await TryGetFastInfoAsync(filePath, mediaType, ct).ConfigureAwait(false))?.Duration ?? TimeSpan.Zero;
}
