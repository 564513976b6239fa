/*
 * Turns a pointer position over a media item into a hover preview: a timecode plus one of up to 20
 * small frames stored on disk. Frame files are named from a truncated SHA-256 of the file path, an
 * alpha or opaque infix and a two-digit index, so lookups can find them without extracting
 * anything. UpdateHoverPosition sets the item's hover fields and then calls
 * EnsureHoverSlicesAsync. That method checks memory, then disk, and otherwise runs one extraction
 * per path: first an alpha-aware PNG writer, then a native slicer, then an FFmpeg process. Results
 * land in a shared, case-insensitive cache keyed by file path, and the item's HoverThumbnailPath
 * is refreshed only while it is still scrubbing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using WelvoVan.Models;
using WelvoVan.NativeCore;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace WelvoVan.Services;

public static class HoverScrubService
{
    /// <summary>
    /// Frames per file; indices run 1 to 20 and are formatted with two digits, giving suffixes 01
    /// to 20.
    /// </summary>
    private const int HoverSliceCount   = 20;
    /// <summary>
    /// Slice paths per source file, shared across threads; this class only adds or overwrites
    /// entries and never removes them.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string[]> _sliceCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// In-flight extraction tasks per file path, so concurrent callers for the same file get the
    /// pending task; the task removes its own entry when it finishes.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task>     _pendingHoverSlices = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// At most two extractions run at once across all files; the rest wait asynchronously.
    /// </summary>
    private static readonly SemaphoreSlim _hoverExtractionGate = new(initialCount: 2, maxCount: 2);


    public static string GetHoverDirectory()
    {
        // CreateDirectory also builds any missing parent folders, so callers can write into the
        // returned path directly.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.HoverCacheFolderName, Constants.ThumbCacheDirName);
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        return dir;
    }

    public static string ComputeStableHash(string filePath)
    {
        // Hash based only on the trimmed, lower-cased path
        using var sha256 = SHA256.Create();
        // Trimming and lower-casing give paths that differ only in case or outer whitespace the
        // same hash, in line with the case-insensitive cache keys.
        var bytes = Encoding.UTF8.GetBytes(filePath.Trim().ToLowerInvariant());
        var hash = sha256.ComputeHash(bytes);
        // The hex string of a 32-byte hash has 64 characters; only the first 12 are kept as the
        // name prefix.
        return Convert.ToHexString(hash).Substring(0, 12);
    }

    /// <summary>Returns in-memory or on-disk hover frame paths without starting extraction.</summary>
    public static string[]? GetCachedSlices(string filePath)
    {
        // Null or empty paths yield null, not an empty array.
        if (string.IsNullOrEmpty(filePath))
        {
            return null;
        }

        // An empty cached array counts as a miss and falls through to the disk check.
        if (_sliceCache.TryGetValue(filePath, out var memorySlices) && memorySlices.Length > 0)
        {
            return memorySlices;
        }

        if (TryLoadSlicesFromDisk(filePath, out var diskSlices))
        {
            // A disk hit is promoted to memory so later hovers skip the file probes.
            _sliceCache[filePath] = diskSlices;
            return diskSlices;
        }

        return null;
    }

    /// <summary>
    /// Alpha media get PNG frames, everything else JPG; lookup and extraction both build names from
    /// this, so they agree.
    /// </summary>
    private static string HoverExtension(string filePath) =>
        AlphaThumbnailService.HasAlphaChannel(filePath) ? Constants.PngExtension : Constants.JpgExtension;

    private static string HoverSlicePrefix(string filePath)
    {
        var stableHash = ComputeStableHash(filePath);
        return AlphaThumbnailService.HasAlphaChannel(filePath) ? stableHash + Constants.HoverSliceAlphaInfix : stableHash + Constants.HoverSliceOpaqueInfix;
    }

    public static bool TryLoadSlicesFromDisk(string filePath, out string[] slices)
    {
        slices = Array.Empty<string>();
        if (string.IsNullOrEmpty(filePath))
        {
            return false;
        }

        var cacheDir = GetHoverDirectory();
        var ext = HoverExtension(filePath);
        var prefix = HoverSlicePrefix(filePath);
        var diskSlices = new List<string>();
        // Every index is probed and only existing, non-empty files are kept, so gaps are skipped
        // and the result can hold fewer than 20 paths, still in order.
        for (var i = 1; i <= HoverSliceCount; i++)
        {
            var path = Path.Combine(cacheDir, $"{prefix}{i:00}{ext}");
            if (File.Exists(path) && new FileInfo(path).Length > 0)
            {
                diskSlices.Add(path);
            }
        }

        // Fewer than two usable frames counts as no slices, and the out array stays empty.
        if (diskSlices.Count >= 2)
        {
            slices = diskSlices.ToArray();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Updates the hover frame preview and timecode for the given position across the 20-slice timeline.
    /// </summary>
    public static void UpdateHoverPosition(MediaItem item, double progress)
    {
        if (string.IsNullOrEmpty(item.FilePath))
        {
            return;
        }

        // Unknown durations fall back to 5 seconds; for example, progress 0.5 on a 10-second clip
        // gives 5 seconds.
        var p = Math.Clamp(progress, 0.0, 1.0);
        var dur = item.Duration > TimeSpan.Zero ? item.Duration : TimeSpan.FromSeconds(5.0);
        var ts = TimeSpan.FromSeconds(dur.TotalSeconds * p);

        item.HoverScrubProgress = p;
        item.HoverScrubTime = ts;
        // A missing or zero frame rate falls back to 30 for the timecode.
        item.HoverScrubTimecode = Timecode.FromTimeSpan(ts, item.FrameRate > 0 ? item.FrameRate : 30.0);
        item.IsHoverScrubbing = true;

        // Keep primary thumbnail visible until hover slices finish extracting.
        if (!string.IsNullOrEmpty(item.ThumbnailPath))
        {
            // Set first so a preview shows even when no slice is picked below.
            item.HoverThumbnailPath = item.ThumbnailPath;
        }

        switch (item.Type)
        {
            case MediaType.Video:
                var slices = GetCachedSlices(item.FilePath);
                if (slices != null && slices.Length > 0)
                {
                    // Picks a frame in proportion to progress: 0.5 with 20 slices gives index 10,
                    // and 1.0 gives floor 20, clamped to 19.
                    var index = (int)Math.Clamp(Math.Floor(p * slices.Length), 0.0, slices.Length - 1);
                    if (File.Exists(slices[index]))
                    {
                        item.HoverThumbnailPath = slices[index];
                    }

                    // Trigger lazy extraction for remaining video slices
                    _ = EnsureHoverSlicesAsync(item);
                    return;
                }

                break;

            case MediaType.Audio:
                // Audio has no frames, so the primary thumbnail stands in if nothing is set yet.
                if (string.IsNullOrEmpty(item.HoverThumbnailPath) && !string.IsNullOrEmpty(item.ThumbnailPath))
                {
                    item.HoverThumbnailPath = item.ThumbnailPath;
                }

                break;

            case MediaType.Image:
                break;
        }

        // Video without cached slices: start lazy extraction
        if (item.Type == MediaType.Video)
        {
            // Reached only for video with no cached slices, so extraction starts in the
            // background.
            _ = EnsureHoverSlicesAsync(item);
        }
    }

    public static void ClearHover(MediaItem item)
    {
        item.IsHoverScrubbing = false;
        // Progress and time are left as they were; only the visibility flag and the path are
        // reset.
        item.HoverThumbnailPath = null;
    }

    /// <summary>Lazily extracts all 20 hover slices for the file and updates item.HoverThumbnailPath once complete.</summary>
    public static Task EnsureHoverSlicesAsync(MediaItem item)
    {
        // Non-video items, empty paths and missing source files complete at once with nothing to
        // do.
        if (item.Type != MediaType.Video || string.IsNullOrEmpty(item.FilePath) || !File.Exists(item.FilePath))
        {
            return Task.CompletedTask;
        }

        // Fast path: in-memory cache
        if (_sliceCache.TryGetValue(item.FilePath, out var cached) && cached.Length >= 2)
        {
            // The path is updated only if the pointer is still over the item.
            if (item.IsHoverScrubbing)
            {
                var idx = (int)Math.Clamp(Math.Floor(item.HoverScrubProgress * cached.Length), 0, cached.Length - 1);
                item.HoverThumbnailPath = cached[idx];
            }

            return Task.CompletedTask;
        }

        // Fast path: on-disk hover slices
        if (TryLoadSlicesFromDisk(item.FilePath, out var diskSlices))
        {
            _sliceCache[item.FilePath] = diskSlices;
            if (item.IsHoverScrubbing)
            {
                var idx = (int)Math.Clamp(Math.Floor(item.HoverScrubProgress * diskSlices.Length), 0, diskSlices.Length - 1);
                item.HoverThumbnailPath = diskSlices[idx];
            }

            return Task.CompletedTask;
        }

        // Coalesce concurrent extraction calls for the same file
        var key = item.FilePath;
        // Callers for the same path share the stored task while it is pending.
        return _pendingHoverSlices.GetOrAdd(key, _ => Task.Run(async () =>
        {
            // Limit concurrent slice extractions
            await _hoverExtractionGate.WaitAsync();
            try
            {
                // Slices may have been written while waiting for the gate
                if (TryLoadSlicesFromDisk(item.FilePath, out var readySlices) && readySlices.Length >= 2)
                {
                    _sliceCache[item.FilePath] = readySlices;
                    if (item.IsHoverScrubbing)
                    {
                        var readyIdx = (int)Math.Clamp(Math.Floor(item.HoverScrubProgress * readySlices.Length), 0, readySlices.Length - 1);
                        item.HoverThumbnailPath = readySlices[readyIdx];
                    }

                    return;
                }

                // Frames are decoded from EffectiveVideoSourcePath, while names and cache keys
                // stay tied to FilePath.
                var path = item.EffectiveVideoSourcePath;
                var cacheDir = GetHoverDirectory();

                // 1. Slice file names: path hash plus alpha/opaque infix
                var prefix = HoverSlicePrefix(item.FilePath);
                var ext        = HoverExtension(item.FilePath);

                // 2. Hover slice frame size
                const int scrubberW = 480;
                const int scrubberH = 270;
                const int threads = 4;

                // Media with alpha: PNG slices written in-process
                if (string.Equals(ext, Constants.PngExtension, StringComparison.OrdinalIgnoreCase))
                {
                    // The returned count is the number of frames written; the files are then
                    // rescanned to build the list.
                    var wroteJpeg = AlphaThumbnailService.TryWriteHoverSlicesPng(path, HoverSliceCount, scrubberW, scrubberH, cacheDir, prefix);
                    if (wroteJpeg >= 2)
                    {
                        var slices = new List<string>(wroteJpeg);
                        for (var i = 1; i <= HoverSliceCount; i++)
                        {
                            var jpgPath = Path.Combine(cacheDir, $"{prefix}{i:00}{ext}");
                            if (File.Exists(jpgPath) && new FileInfo(jpgPath).Length > 0)
                            {
                                slices.Add(jpgPath);
                            }
                        }

                        if (slices.Count >= 2)
                        {
                            _sliceCache[item.FilePath] = slices.ToArray();
                            if (item.IsHoverScrubbing)
                            {
                                var jpegIdx = (int)Math.Clamp(Math.Floor(item.HoverScrubProgress * slices.Count), 0, slices.Count - 1);
                                item.HoverThumbnailPath = slices[jpegIdx];
                            }

                            return;
                        }
                    }

                    // When too few frames are found, this is logged and the code falls through to
                    // the native slicer and then FFmpeg.
                    AppLogger.LogWarning($"Hover slicer: WPF wrote fewer than 2 JPEG slices for {item.FileName}. Falling back to FFmpeg.");
                }

                bool nativeSuccess = false;
                try
                {
                    // Native in-process slicer
                    nativeSuccess = NativeImageTools.TryGenerateHoverSlices(path, HoverSliceCount, scrubberW, scrubberH, threads, cacheDir, prefix);
                }
                catch (Exception ex)
                {
                    // An exception from the native call is logged and treated the same as a failed
                    // result.
                    AppLogger.LogWarning($"Native hover slicer FFI threw an exception for {item.FileName}: {ex.Message}");
                }

                if (!nativeSuccess)
                {
                    // Fallback: FFmpeg process
                    var ffmpeg = FFmpegService.FFmpegExecutablePath;
                    // Without the executable there is no further attempt; the scan below picks up
                    // whatever files exist.
                    if (File.Exists(ffmpeg))
                    {
                        var totalSeconds = item.Duration.TotalSeconds;
                        // Durations of 0.1 seconds or less are treated as 5 seconds.
                        if (totalSeconds <= 0.1)
                        {
                            totalSeconds = 5.0;
                        }

                        var firstFramePath = Path.Combine(cacheDir, $"{prefix}%02d{ext}");
                        // Spread the slices evenly over the clip duration
                        var targetFps = 20.0 / totalSeconds;
                        var fpsStr = targetFps.ToString("F3", CultureInfo.InvariantCulture);

                        // Clips longer than 45 seconds start reading 2 seconds in.
                        var isHeavy = totalSeconds > 45.0;
                        var preSeekSecs = isHeavy ? "2" : "0";

                        // Decodes only keyframes, drops audio, subtitle and data streams, scales
                        // to 480x270 and writes at most 20 frames. They are numbered from 1
                        // through the %02d pattern so they match the names that lookups probe, and
                        // -y overwrites old files.
                        var firstFrameArgs = $"-ss {preSeekSecs} -noaccurate_seek -threads 1 -skip_frame nokey -i \"{path}\" -an -sn -dn -vf \"fps={fpsStr},scale=480:270:flags=bilinear,format=yuv420p\" -frames:v {HoverSliceCount} -f image2 -fps_mode passthrough -start_number 1 -q:v 4 -y -map_metadata -1 \"{firstFramePath}\"";
                        var firstFrameInfo = new ProcessStartInfo
                        {
                            FileName = ffmpeg,
                            Arguments = firstFrameArgs,
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            RedirectStandardError = true,
                            RedirectStandardOutput = true,
                        };

                        using var firstProc = Process.Start(firstFrameInfo);
                        if (firstProc != null)
                        {
                            // Both pipes are drained at the same time so a full output buffer
                            // cannot stall the process while it is awaited.
                            var stdOutTask = firstProc.StandardOutput.ReadToEndAsync();
                            var stdErrTask = firstProc.StandardError.ReadToEndAsync();
                            // The exit code is not checked; success is judged only by the files
                            // scanned below.
                            await firstProc.WaitForExitAsync();
                            await Task.WhenAll(stdOutTask, stdErrTask);
                        }
                    }
                }

                // 3. Load produced slices into cache and update UI
                var result = new List<string>();
                for (var i = 1; i <= HoverSliceCount; i++)
                {
                    var outPath = Path.Combine(cacheDir, $"{prefix}{i:00}{ext}");
                    if (File.Exists(outPath) && new FileInfo(outPath).Length > 0)
                    {
                        result.Add(outPath);
                    }
                }

                // With fewer than two frames nothing is cached, so a later hover tries extraction
                // again.
                if (result.Count >= 2)
                {
                    _sliceCache[item.FilePath] = result.ToArray();
                    if (item.IsHoverScrubbing)
                    {
                        var idx = (int)Math.Clamp(Math.Floor(item.HoverScrubProgress * result.Count), 0, result.Count - 1);
                        item.HoverThumbnailPath = result[idx];
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the awaited task still completes normally.
                AppLogger.LogWarning($"Failed to extract hover slices for {item.FileName}: {ex.Message}");
            }
            finally
            {
                // Releasing the gate and clearing the pending entry in finally means later calls
                // can retry even after a failure.
                _hoverExtractionGate.Release();
                _pendingHoverSlices.TryRemove(key, out var _);
            }
        }));
    }
}
