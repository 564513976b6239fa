/*
 * Groups the parsed clipitems of every track into the clip groups that Import turns into project
 * clips. A disjoint-set pass over the link references (LinkGraphUnion and LinkGraphFind) splits
 * the clipitems into connected groups. Each group is then split by file, which pairs each video
 * file's anchor with at most one audio part on the same file and leaves every other audio part as
 * an audio-only group. Import then builds each clip from a group's anchor, its effects from the
 * video part and its gain and pan from the merged audio part.
 */
using WelvoVan.Models;

namespace WelvoVan.Services;

public static partial class XmemlImportService
{
    /// <summary>
    /// Returns one ClipMediaGroup per video file in each link group, plus one per audio part that
    /// was not merged. The report's LinkedClipCount rises once per merge.
    /// </summary>
    private static List<ClipMediaGroup> ProgressPair(List<XmemlClipItem> allClipItems, XmemlImportReport report)
    {
        // Group clipitems through their <linkclipref> references. Within a link group every distinct video file
        // becomes one clip, and an audio part on the same file is merged into it; audio parts on other files
        // remain clips of their own.
        var linkParent = new Dictionary<string, string>(StringComparer.Ordinal);
        // idLookup keeps the first clipitem seen for each id, while every non-empty id starts as
        // its own root in linkParent.
        var idLookup = new Dictionary<string, XmemlClipItem>(StringComparer.Ordinal);
        foreach (var c in allClipItems)
        {
            if (!string.IsNullOrEmpty(c.Id))
            {
                if (!idLookup.ContainsKey(c.Id))
                {
                    idLookup[c.Id] = c;
                }
                linkParent[c.Id] = c.Id;
            }
        }

        foreach (var clipItem in allClipItems)
        {
            foreach (var linkId in clipItem.LinkRefs)
            {
                // Link ids that match no clipitem are ignored, and a clipitem that names its own
                // id is joined with itself, which changes nothing.
                if (idLookup.TryGetValue(linkId, out var linked))
                {
                    LinkGraphUnion(linkParent, clipItem.Id, linked.Id);
                }
            }
        }

        // One bucket per connected link group.
        var linkBuckets = new Dictionary<string, List<XmemlClipItem>>(StringComparer.Ordinal);
        foreach (var clipItem in allClipItems)
        {
            // Clipitems without an id join no group; Import gives every clipitem an id before
            // calling this.
            if (string.IsNullOrEmpty(clipItem.Id))
            {
                continue;
            }
            var root = LinkGraphFind(linkParent, clipItem.Id);
            if (!linkBuckets.TryGetValue(root, out var bucket))
            {
                bucket = new List<XmemlClipItem>();
                linkBuckets[root] = bucket;
            }
            bucket.Add(clipItem);
        }

        var prioritized = new List<ClipMediaGroup>();
        var consumedIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (var groupItems in linkBuckets.Values)
        {
            // Only parts whose MediaKind is Video or Audio are used below.
            var videoParts = groupItems.Where(c => c.MediaKind == XmemlMediaKind.Video).ToList();
            var audioParts = groupItems.Where(c => c.MediaKind == XmemlMediaKind.Audio).ToList();

            // File groups compare GetFilePresenceKey case-insensitively. Only the first video part
            // of each file becomes the anchor, so the group's other video parts on that file add
            // no clip of their own.
            foreach (var fileGroup in videoParts.GroupBy(GetFilePresenceKey, StringComparer.OrdinalIgnoreCase))
            {
                var videoAnchor = fileGroup.First();
                // Example: video a and audio b on file X plus audio c on file Y, all linked, give
                // one clip anchored on a with b merged and HasSeparateAudioFile true; c then
                // becomes an audio-only clip below.
                var mergedAudio = audioParts.FirstOrDefault(a => IsSameFile(a, videoAnchor));
                var separateAudio = audioParts.Where(a => !IsSameFile(a, videoAnchor)).ToList();

                if (mergedAudio != null)
                {
                    consumedIds.Add(mergedAudio.Id);
                    report.LinkedClipCount++;
                }

                prioritized.Add(new ClipMediaGroup
                {
                    Anchor = videoAnchor,
                    VideoItem = videoAnchor,
                    MergedAudioItem = mergedAudio,
                    HasSeparateAudioFile = separateAudio.Count > 0,
                });
            }

            // Audio parts that were not merged into a video clip.
            foreach (var audioPart in audioParts)
            {
                if (!consumedIds.Contains(audioPart.Id))
                {
                    // An audio-only group uses the part as both anchor and MergedAudioItem, so
                    // ToProjectClip takes its gain and pan from it and mutes its video.
                    prioritized.Add(new ClipMediaGroup
                    {
                        Anchor = audioPart,
                        VideoItem = null,
                        MergedAudioItem = audioPart,
                    });
                }
            }
        }

        return prioritized;
    }
}
