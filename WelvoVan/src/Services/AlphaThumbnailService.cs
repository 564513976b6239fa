/*
 * Builds PNG stills, filmstrips and hover-scrub slices that keep the alpha channel, and does so
 * only for files whose decoded pixel format carries alpha. Each public method first calls
 * HasAlphaChannel, which opens a path at most once per process and caches the answer. It then
 * opens its own VideoClipDecoder, seeks, and converts each frame with a FrameConverter into a
 * pinned BGRA byte array. That array is wrapped as a frozen Bgra32 bitmap and handed to WritePng,
 * which encodes to a temporary file and then replaces the target. Exceptions are logged and turned
 * into false or 0 instead of being thrown.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WelvoVan.Media;

namespace WelvoVan.Services;

/// <summary>
/// Alpha-aware media thumbnail generation for WebM (VP9) and other alpha-capable clips.
/// These helpers pull decoded BGRA frames through
/// <see cref="VideoClipDecoder"/> + <see cref="FrameConverter"/> and write PNGs that keep
/// the alpha channel.
/// </summary>
public static class AlphaThumbnailService
{
    // Cache the alpha-capable probe so we only open a container once per file per process.
    private static readonly ConcurrentDictionary<string, bool> _alphaPixelFormatCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Blank or missing paths return false without touching the cache. Any other path is probed
    /// once and its answer is cached under a case-insensitive key, including the false that comes
    /// from a failed open, so a file whose content changes later keeps its first answer.
    /// </summary>
    public static bool HasAlphaChannel(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return false;
        }

        // The lambda is static, so it captures nothing and gets the path as its argument; under
        // concurrent calls for one path, ConcurrentDictionary may run it more than once but keeps
        // one result.
        return _alphaPixelFormatCache.GetOrAdd(filePath, static path =>
        {
            try
            {
                using var decoder = new VideoClipDecoder();
                decoder.Open(path);
                return WelvoVan.Media.PixelFormats.HasAlpha((FFmpeg.AutoGen.AVPixelFormat)decoder.PixelFormat);
            }
            catch
            {
                // If the file is unreadable we simply report "no alpha".
                return false;
            }
        });
    }

    /// <summary>
    /// Decodes a single frame at <paramref name="position"/> and writes a PNG to
    /// <paramref name="outputPath"/>, preserving the BGRA alpha channel. Returns false for
    /// non-alpha sources.
    /// </summary>
    public static bool TryWriteStillPng(
        string filePath,
        TimeSpan position,
        int targetWidth,
        string outputPath)
    {
        // A false here can mean a non-alpha source, a seek that found no frame, or a logged
        // exception; only the last is logged.
        if (!HasAlphaChannel(filePath))
        {
            return false;
        }

        try
        {
            using var decoder = new VideoClipDecoder();
            decoder.Open(filePath);
            var frame = decoder.SeekToTime(position);
            if (frame == null)
            {
                return false;
            }

            try
            {
                // The height is computed before targetWidth is defaulted. When targetWidth is zero
                // or negative, ComputeTargetHeight returns the source height and the next line
                // takes the source width, so the PNG is native size. For example, 1920x1080 with
                // targetWidth 320 gives 320x180.
                var targetHeight = ComputeTargetHeight(frame.Width, frame.Height, targetWidth);
                if (targetWidth <= 0) targetWidth = frame.Width;

                using var converter = new FrameConverter(frame.Width, frame.Height, (FFmpeg.AutoGen.AVPixelFormat)frame.PixelFormat, targetWidth, targetHeight);
                // The buffer is packed at 4 bytes per pixel with no row padding, which matches the
                // width * 4 stride used by CreateBgraBitmap.
                var bgra = new byte[targetWidth * targetHeight * 4];
                // The array is pinned so the native converter can write through a raw address
                // without the GC moving it; the handle is freed in the finally whether or not
                // conversion succeeds.
                var pinned = System.Runtime.InteropServices.GCHandle.Alloc(bgra, System.Runtime.InteropServices.GCHandleType.Pinned);
                try
                {
                    converter.ConvertToBgra(frame, pinned.AddrOfPinnedObject(), targetWidth, targetHeight);
                    var source = CreateBgraBitmap(bgra, targetWidth, targetHeight);
                    WritePng(source, outputPath);
                    return true;
                }
                finally
                {
                    pinned.Free();
                }
            }
            finally
            {
                // The decoded frame is disposed on every path after the seek, including when
                // conversion or writing throws.
                frame.Dispose();
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogWarning($"Alpha thumbnail (still) failed for {filePath}: {ex.Message}", "AlphaThumbnails");
            return false;
        }
    }

    /// <summary>
    /// Renders <paramref name="columns"/> alpha-preserving frames as a horizontal strip. Frames
    /// are sampled from <c>[startSeconds, startSeconds + totalSeconds]</c> evenly.
    /// </summary>
    public static bool TryWriteFilmstripPng(
        string filePath,
        double startSeconds,
        double totalSeconds,
        int columns,
        int cellWidth,
        int cellHeight,
        string outputPath)
    {
        if (!HasAlphaChannel(filePath))
        {
            return false;
        }

        // A zero or negative column count or cell size would make an empty strip, so it is
        // rejected before the file is opened.
        if (columns <= 0 || cellWidth <= 0 || cellHeight <= 0)
        {
            return false;
        }

        try
        {
            using var decoder = new VideoClipDecoder();
            decoder.Open(filePath);

            var stripWidth = cellWidth * columns;
            var stripStride = stripWidth * 4;
            // The strip is one cell tall and columns cells wide. A column whose seek yields no
            // frame keeps zero bytes, which in BGRA is fully transparent, so gaps show as empty
            // cells.
            var stripBuffer = new byte[stripStride * cellHeight];
            Array.Clear(stripBuffer, 0, stripBuffer.Length);

            var rendered = 0;
            for (var i = 0; i < columns; i++)
            {
                // Samples run from the start in steps of totalSeconds / columns and never reach
                // the end. For example, start 10, total 8 and 4 columns give 10, 12, 14 and 16; a
                // single column takes the midpoint, 14.
                var seconds = columns == 1
                    ? startSeconds + totalSeconds * 0.5
                    : startSeconds + totalSeconds * ((double)i / columns);

                var frame = decoder.SeekToTime(TimeSpan.FromSeconds(seconds));
                if (frame == null) continue;

                try
                {
                    // A converter is built for each frame from that frame's size and format and
                    // targets the cell size, so every cell fills exactly cellWidth x cellHeight.
                    using var converter = new FrameConverter(frame.Width, frame.Height, (FFmpeg.AutoGen.AVPixelFormat)frame.PixelFormat, cellWidth, cellHeight);
                    var cell = new byte[cellWidth * cellHeight * 4];
                    var cellPinned = System.Runtime.InteropServices.GCHandle.Alloc(cell, System.Runtime.InteropServices.GCHandleType.Pinned);
                    try
                    {
                        converter.ConvertToBgra(frame, cellPinned.AddrOfPinnedObject(), cellWidth, cellHeight);
                    }
                    finally
                    {
                        cellPinned.Free();
                    }

                    CopyCellIntoStrip(cell, stripBuffer, cellWidth, cellHeight, i);
                    rendered++;
                }
                finally
                {
                    frame.Dispose();
                }
            }

            // When every seek failed, nothing is written and false is returned, rather than
            // writing an all-transparent strip.
            if (rendered == 0)
            {
                return false;
            }

            var strip = CreateBgraBitmap(stripBuffer, stripWidth, cellHeight);
            WritePng(strip, outputPath);
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.LogWarning($"Alpha filmstrip failed for {filePath}: {ex.Message}", "AlphaThumbnails");
            return false;
        }
    }

    /// <summary>
    /// Renders <paramref name="sliceCount"/> alpha-preserving slice PNGs to map to
    /// hover-scrub frames in the UI. Files are written as
    /// <c>{outputDir}/{baseName}01.png</c> .. <c>{baseName}##.png</c>, as HoverScrubService reads them, and the actual count
    /// written is returned. Returns 0 for non-alpha sources.
    /// </summary>
    public static int TryWriteHoverSlicesPng(
        string filePath,
        int sliceCount,
        int cellWidth,
        int cellHeight,
        string outputDir,
        string baseName)
    {
        if (!HasAlphaChannel(filePath))
        {
            return 0;
        }

        if (sliceCount <= 0 || cellWidth <= 0 || cellHeight <= 0)
        {
            return 0;
        }

        try
        {
            using var decoder = new VideoClipDecoder();
            decoder.Open(filePath);
            // A duration of 0.05 s or less is replaced with 5 s, so the slice times are still
            // spread out instead of all landing at zero.
            var duration = decoder.Duration.TotalSeconds;
            if (duration <= 0.05) duration = 5.0;

            // The directory is created before any slice is decoded, so it exists even when no
            // slice is written.
            Directory.CreateDirectory(outputDir);

            var written = 0;
            for (var i = 0; i < sliceCount; i++)
            {
                // Slices start at zero and step by duration / sliceCount. For example, 10 s with 5
                // slices gives 0, 2, 4, 6 and 8 s.
                var seconds = duration * ((double)i / sliceCount);
                var frame = decoder.SeekToTime(TimeSpan.FromSeconds(seconds));
                if (frame == null) continue;

                try
                {
                    using var converter = new FrameConverter(frame.Width, frame.Height, (FFmpeg.AutoGen.AVPixelFormat)frame.PixelFormat, cellWidth, cellHeight);
                    var cell = new byte[cellWidth * cellHeight * 4];
                    var pinned = System.Runtime.InteropServices.GCHandle.Alloc(cell, System.Runtime.InteropServices.GCHandleType.Pinned);
                    try
                    {
                        converter.ConvertToBgra(frame, pinned.AddrOfPinnedObject(), cellWidth, cellHeight);
                    }
                    finally
                    {
                        pinned.Free();
                    }

                    var source = CreateBgraBitmap(cell, cellWidth, cellHeight);
                    // Names are 1-based and zero-padded to two digits, such as 01. Indexes of
                    // failed slices are skipped and not renumbered, so the returned count can be
                    // less than the highest file number.
                    var outFile = Path.Combine(outputDir, $"{baseName}{i + 1:00}.png");
                    WritePng(source, outFile);
                    written++;
                }
                finally
                {
                    frame.Dispose();
                }
            }

            return written;
        }
        catch (Exception ex)
        {
            AppLogger.LogWarning($"Alpha hover slices failed for {filePath}: {ex.Message}", "AlphaThumbnails");
            return 0;
        }
    }

    // ------------------------------ helpers ------------------------------

    private static void CopyCellIntoStrip(byte[] cell, byte[] strip, int cellWidth, int cellHeight, int columnIndex)
    {
        // This value is the strip's width in pixels, not in bytes, and it is multiplied by 4
        // below. For example, 5 cells of 160x90 give a width of 800. Row y of column 2 then starts
        // at byte y * 3200 + 1280, and each row copies 640 bytes.
        var stripStride = strip.Length / 4 / cellHeight;
        var cellRowBytes = cellWidth * 4;
        var stripRowOffset = columnIndex * cellWidth * 4;
        var srcOffset = 0;
        for (var y = 0; y < cellHeight; y++)
        {
            var dstOffset = y * stripStride * 4 + stripRowOffset;
            Buffer.BlockCopy(cell, srcOffset, strip, dstOffset, cellRowBytes);
            srcOffset += cellRowBytes;
        }
    }

    /// <summary>
    /// Scales the height to keep the source aspect ratio, rounds it, clears the low bit and keeps
    /// at least 2. For example, 1080x1920 at width 321 gives 570.67, then 571, then 570. With no
    /// target width the source height is returned unchanged and not evened.
    /// </summary>
    private static int ComputeTargetHeight(int srcWidth, int srcHeight, int targetWidth)
    {
        if (targetWidth <= 0 || srcWidth <= 0) return srcHeight;
        var scaled = (int)Math.Round(srcHeight * ((double)targetWidth / srcWidth));
        // Keep the height even and at least 2 rows.
        return Math.Max(2, scaled & ~1);
    }

    /// <summary>
    /// At 96 DPI one pixel equals one WPF device-independent unit. Freezing makes the bitmap
    /// read-only and usable from threads other than the one that made it.
    /// </summary>
    private static BitmapSource CreateBgraBitmap(byte[] pixels, int width, int height)
    {
        var source = BitmapSource.Create(
            width,
            height,
            96,
            96,
            System.Windows.Media.PixelFormats.Bgra32,
            null,
            pixels,
            width * 4);
        source.Freeze();
        return source;
    }

    /// <summary>
    /// The PNG is saved to outputPath plus ".tmp", the old file is deleted, and the temp file is
    /// moved into place. If encoding throws, the existing target is left untouched and the
    /// exception goes to the caller's catch.
    /// </summary>
    private static void WritePng(BitmapSource source, string outputPath)
    {
        var directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));

        var tempFile = outputPath + ".tmp";
        using (var stream = File.Create(tempFile))
        {
            encoder.Save(stream);
        }

        if (File.Exists(outputPath))
        {
            File.Delete(outputPath);
        }

        File.Move(tempFile, outputPath);
    }
}
