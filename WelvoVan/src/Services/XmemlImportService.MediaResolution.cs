/*
 * Decides which source file a clipitem refers to and builds the project media item for it.
 * GetFilePresenceKey and IsSameFile give ProgressPair its test for one file. ResolveMediaItem
 * turns a group's anchor into a ProjectMediaItem and shares one item per path through the map that
 * Import later stores as the project's media list; TryGetLength fills in the file size.
 */
using System.IO;
using WelvoVan.Models;

namespace WelvoVan.Services;

public static partial class XmemlImportService
{
    private static string GetFilePresenceKey(XmemlClipItem clipItem)
    {
        // Identify the file by resolved absolute path first, then by the <file id="..."/> reference, then by the clipitem id.
        if (!string.IsNullOrEmpty(clipItem.ResolvedPath))
        {
            return clipItem.ResolvedPath;
        }

        if (!string.IsNullOrEmpty(clipItem.FileId))
        {
            return clipItem.FileId;
        }

        return clipItem.Id;
    }

    /// <summary>
    /// Paths are compared only when both clipitems have one; otherwise the file ids decide, and an
    /// empty FileId never matches, not even another empty one.
    /// </summary>
    private static bool IsSameFile(XmemlClipItem a, XmemlClipItem b)
    {
        if (!string.IsNullOrEmpty(a.ResolvedPath) && !string.IsNullOrEmpty(b.ResolvedPath))
        {
            return string.Equals(a.ResolvedPath, b.ResolvedPath, StringComparison.OrdinalIgnoreCase);
        }
        return !string.IsNullOrEmpty(a.FileId) && string.Equals(a.FileId, b.FileId, StringComparison.OrdinalIgnoreCase);
    }

    private static ProjectMediaItem? ResolveMediaItem(
        XmemlClipItem item,
        Dictionary<string, XmemlFile?> fileOfClip,
        Dictionary<string, ProjectMediaItem> mediaItemByPath,
        XmemlImportReport report,
        double frameRate,
        int width,
        int height)
    {
        fileOfClip.TryGetValue(item.Id, out XmemlFile? file);
        // The path Import stored on the clipitem takes precedence over the one on its file
        // resource.
        string path = string.IsNullOrEmpty(item.ResolvedPath) ? (file?.ResolvedPath ?? string.Empty) : item.ResolvedPath;

        if (string.IsNullOrEmpty(path))
        {
            // Adjustment and graphic clipitems have no file; surface them as in-memory media items that
            // ApplyProjectAnnotations later fills from the FLEX node.
            bool isAdjustmentClip = item.WelvoVanNode?.Element("Adjustment")?.Element("IsAdjustmentClip")?.Value == "true" ||
                                    item.Name.StartsWith("Adjustment", StringComparison.OrdinalIgnoreCase);
            bool hasFlexGraphic = item.WelvoVanNode?.Element("Graphic") != null;
            // Each such clip gets a new media item that is not put in the path map, so these items
            // are never shared. Its duration uses the clip's Duration, or else Out minus In with a
            // floor of one frame.
            if (isAdjustmentClip || hasFlexGraphic)
            {
                return new ProjectMediaItem
                {
                    Id = Guid.NewGuid(),
                    FileName = item.Name,
                    FilePath = string.Empty,
                    Type = MediaType.Video,
                    Duration = FramesToTimeSpan(item.Duration > 0 ? item.Duration : Math.Max(1.0, item.Out - item.In), frameRate),
                    Width = width,
                    Height = height,
                    FrameRate = frameRate,
                    HasVideoStream = true,
                    HasAudioStream = false,
                };
            }
            // Returning null makes Import skip the clip entirely.
            report.AddMissingMedia($"{item.Name} (no file id; generator/title clip)");
            return null;
        }

        // The map compares paths case-insensitively, so clips of one file share a single media
        // item whatever the casing of their paths.
        if (mediaItemByPath.TryGetValue(path, out var existing))
        {
            return existing;
        }

        var type = MediaItem.GetMediaType(path);
        var exportedRate = file?.Rate;
        // The file's own rate is used only when its Fps is positive; otherwise the sequence rate
        // is used.
        double assetFrameRate = exportedRate is { Fps: > 0 } rate ? rate.Fps : frameRate;
        double durationFrames = file?.DurationFrames ?? 0.0;
        int assetWidth = file?.Width ?? 0;
        int assetHeight = file?.Height ?? 0;
        // Without a file resource, stream presence is inferred from the clipitem's kind.
        bool hasVideo = file?.HasVideo ?? (item.MediaKind != XmemlMediaKind.Audio);
        bool hasAudio = file?.HasAudio ?? (item.MediaKind == XmemlMediaKind.Audio);

        // Without a size on the <file> resource, fall back to the sequence size.
        if (assetWidth <= 0 || assetHeight <= 0)
        {
            assetWidth = width;
            assetHeight = height;
        }
        // Audio-only media carry no frame size, even after the fallback above.
        if (type == MediaType.Audio || !hasVideo)
        {
            assetWidth = 0;
            assetHeight = 0;
        }

        // A missing file is reported but still gets a media item, so its clip stays on the
        // timeline.
        if (!File.Exists(path))
        {
            report.AddMissingMedia(path);
        }

        var asset = new ProjectMediaItem
        {
            Id = Guid.NewGuid(),
            FileName = !string.IsNullOrEmpty(file?.Name) ? file!.Name! : Path.GetFileName(path),
            FilePath = path,
            Type = type,
            Duration = type == MediaType.Image ? TimeSpan.FromSeconds(DefaultStillDurationSeconds) : FramesToTimeSpan(durationFrames, assetFrameRate),
            Width = assetWidth,
            Height = assetHeight,
            FrameRate = assetFrameRate,
            FileSizeBytes = TryGetLength(path),
            HasVideoStream = type == MediaType.Audio ? false : hasVideo,
            HasAudioStream = type == MediaType.Video ? hasAudio : type == MediaType.Audio,
        };

        mediaItemByPath[path] = asset;
        return asset;
    }

    private static long TryGetLength(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            // Returns 0 for a file that does not exist and for any error while reading its
            // information.
            return fi.Exists ? fi.Length : 0L;
        }
        catch
        {
            return 0L;
        }
    }
}
