/*
 * Finds the sequences that nest media items point to and walks nested timelines, never going more
 * than MaxDepth levels below the starting sequence. Resolve matches a nest item to a sequence by
 * its NestedTimelineId. FindTopFrameSourceAt and CollectMediaClips both call it and recurse into
 * the found sequence with the depth raised by one, so a nest that refers back to itself stops at
 * the limit instead of looping forever.
 */
using WelvoVan.Models;

namespace WelvoVan.Services;

public static class NestedTimelineResolver
{
    /// <summary>
    /// Depths 0 through 4 are searched, which is five levels in all, counting the starting
    /// sequence.
    /// </summary>
    public const int MaxDepth = 4;

    public static TimelineSequence? Resolve(IReadOnlyList<TimelineSequence> sequences, MediaItem nest)
    {
        if (nest == null || !nest.IsNest || !nest.NestedTimelineId.HasValue)
            return null;
        // Returns null when no sequence has that id.
        return sequences.FirstOrDefault(s => s.Id == nest.NestedTimelineId.Value);
    }

    public static TimeSpan ContentEnd(TimelineSequence sequence)
    {
        TimeSpan end = TimeSpan.Zero;
        foreach (var layer in sequence.Tracks)
            foreach (var clip in layer.Clips)
                if (clip.EndTime > end) end = clip.EndTime;
        // A sequence with no clips, or with only clips ending at zero, falls back to its
        // TimelineDuration.
        return end > TimeSpan.Zero ? end : sequence.TimelineDuration;
    }

    public static TimelineClip? FindTopFrameSourceAt(
        IReadOnlyList<TimelineSequence> sequences, TimelineSequence sequence,
        TimeSpan localTime, int depth = 0)
        => FindTopFrameSourceAt(sequences, sequence, localTime, out _, depth);

    public static TimelineClip? FindTopFrameSourceAt(
        IReadOnlyList<TimelineSequence> sequences, TimelineSequence sequence,
        TimeSpan localTime, out TimeSpan resolvedLocalTime, int depth = 0)
    {
        resolvedLocalTime = localTime;
        if (depth > MaxDepth)
            return null;

        bool anySolo = sequence.Tracks.Any(t => t.IsSolo);
        // Tracks are tried in index order and the first one that yields a source wins, so
        // lower-indexed tracks take priority.
        for (int i = 0; i < sequence.Tracks.Count; i++)
        {
            var layer = sequence.Tracks[i];
            if (layer.IsMuted || (anySolo && !layer.IsSolo))
                continue;

            TimelineClip? best = null;
            foreach (var clip in layer.Clips)
            {
                if (clip.IsVideoMuted || !clip.IsVisibleVisual || !clip.ContainsTime(localTime))
                    continue;
                // Within a track the highest ZIndex wins, and on a tie the earlier clip in the
                // list stays.
                if (best == null || clip.ZIndex > best.ZIndex)
                    best = clip;
            }

            // If a track's chosen clip is neither a nest that yields a source nor a clip with a
            // file path, the search falls through to the next track.
            if (best == null)
                continue;

            if (best.MediaItem?.IsNest == true)
            {
                var nested = Resolve(sequences, best.MediaItem);
                if (nested != null)
                {
                    // Maps host time into the nest. Example: nest at 10s trimmed to start 2s into
                    // its timeline; host time 13s gives inner time 5s (8s at speed 2). A reversed nest
                    // counts back from its end: 6s long, host 13s gives inner time 2s + 3s = 5s too,
                    // host 11s gives 7s.
                    var innerLocal = (best.IsReversed ? best.EndTime - localTime : localTime - best.StartTime)
                        * (best.Speed > 0 ? best.Speed : 1.0) + best.SourceStartTime;
                    // resolvedLocalTime ends up as the time inside the innermost sequence that
                    // supplied the clip.
                    var source = FindTopFrameSourceAt(
                        sequences, nested, innerLocal, out var resolved, depth + 1);
                    if (source != null)
                    {
                        resolvedLocalTime = resolved;
                        return source;
                    }
                }
            }
            else if (best.MediaItem != null && !string.IsNullOrEmpty(best.MediaItem.FilePath))
            {
                return best;
            }
        }

        return null;
    }

    public static List<TimelineClip> CollectMediaClips(
        IReadOnlyList<TimelineSequence> sequences, TimelineSequence sequence, int depth = 0)
    {
        var result = new List<TimelineClip>();
        if (depth > MaxDepth)
            return result;

        foreach (var layer in sequence.Tracks)
        {
            // Only mute is checked here, unlike in FindTopFrameSourceAt, so solo does not exclude
            // any track.
            if (layer.IsMuted)
                continue;
            foreach (var clip in layer.Clips)
            {
                if (clip.IsVideoMuted || !clip.IsVisibleVisual)
                    continue;

                if (clip.MediaItem?.IsNest == true)
                {
                    var nested = Resolve(sequences, clip.MediaItem);
                    if (nested != null)
                        result.AddRange(CollectMediaClips(sequences, nested, depth + 1));
                }
                else if (clip.MediaItem != null || clip.IsGraphic)
                {
                    // Graphic clips are kept even without a media item, and nests that don't
                    // resolve add nothing to the result.
                    result.Add(clip);
                }
            }
        }

        return result;
    }
}
