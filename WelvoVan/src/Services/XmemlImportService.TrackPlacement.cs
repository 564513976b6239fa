using WelvoVan.Models;

namespace WelvoVan.Services;

public static partial class XmemlImportService
{
    /// <summary>
    /// Reconstructs a usable per-clipitem start/end from the FCP7 semantics:
    ///  * well-formed clipitems carry absolute timeline (record) <c>&lt;start&gt;</c>/<c>&lt;end&gt;</c>;
    ///  * otherwise the anchor comes from the neighbouring centre or black transitionitem, or from the end of the previous clipitem in that track;
    ///  * a clip without an end runs for its source length, or up to the sequence duration when the source length is unknown.
    /// </summary>
    private static void ComputeTrackPlacements(XmemlTrack track, double sequenceDurationFrames, XmemlImportReport report)
    {
        // Empty tracks are skipped; clips are walked in document order so that the cursor of
        // inferred starts runs along the track.
        var clipsInOrder = track.ClipItems.OrderBy(c => c.DocumentOrder).ToList();
        if (clipsInOrder.Count == 0)
        {
            return;
        }

        // Map each transitionitem onto the clipitems it touches (before or after in document order).
        var transitionsAtStart = new Dictionary<string, XmemlTransitionItem>(StringComparer.Ordinal);
        var transitionsAtEnd = new Dictionary<string, XmemlTransitionItem>(StringComparer.Ordinal);
        var previousTransition = (XmemlTransitionItem?)null;
        string? previousKey = null;

        // Links each transition to the clip just before it (its end) and the clip just after it
        // (its start). For two transitions in a row, only the one nearest the following clip
        // becomes its start transition.
        foreach (var item in track.Items)
        {
            if (item is XmemlTransitionItem transition)
            {
                if (previousKey != null)
                {
                    transitionsAtEnd[previousKey] = transition;
                }
                previousTransition = transition;
                continue;
            }

            if (item is XmemlClipItem clip)
            {
                if (previousTransition != null)
                {
                    transitionsAtStart[clip.Id] = previousTransition;
                }
                previousKey = clip.Id;
                previousTransition = null;
            }
        }

        double cursor = 0.0;
        for (int i = 0; i < clipsInOrder.Count; i++)
        {
            var clip = clipsInOrder[i];
            double sourceFrames = clip.SourceFrames;
            var hasTransitionAtStart = transitionsAtStart.TryGetValue(clip.Id, out var transitionAtStart);
            var hasTransitionAtEnd = transitionsAtEnd.TryGetValue(clip.Id, out var transitionAtEnd);

            double resolvedStart;
            if (clip.HasExplicitStart)
            {
                resolvedStart = clip.Start;
            }
            else if (hasTransitionAtStart && transitionAtStart!.Start >= 0.0 && (transitionAtStart.IsCenter || transitionAtStart.IsStartBlack))
            {
                resolvedStart = transitionAtStart.Start;
                report.InferredPlacementCount++;
            }
            else
            {
                // Without an anchor the clip begins where the previous clip ended; the first clip
                // starts at frame 0.
                resolvedStart = (i == 0) ? 0.0 : cursor;
                if (i > 0) report.InferredPlacementCount++;
            }

            double resolvedEnd;
            if (clip.HasExplicitEnd)
            {
                resolvedEnd = clip.End;
            }
            else if (hasTransitionAtEnd && transitionAtEnd!.End >= 0.0 && (transitionAtEnd.IsCenter || transitionAtEnd.IsEndBlack))
            {
                resolvedEnd = transitionAtEnd.End;
            }
            else if (sourceFrames > 0.0)
            {
                resolvedEnd = resolvedStart + sourceFrames;
            }
            else if (sequenceDurationFrames > resolvedStart)
            {
                resolvedEnd = sequenceDurationFrames;
                report.Warn($"Clip '{clip.Name}' has no end and unknown source length; extended to the sequence end.");
            }
            else
            {
                resolvedEnd = resolvedStart + 1.0;
            }

            // Keeps every clip at least one frame long when an explicit or transition end falls at
            // or before its start.
            if (resolvedEnd <= resolvedStart)
            {
                resolvedEnd = resolvedStart + Math.Max(1.0, sourceFrames);
                report.Warn($"Clip '{clip.Name}' collapsed ({resolvedEnd - resolvedStart:F1} frames); extended to the source length.");
            }

            clip.ResolvedStart = resolvedStart;
            clip.ResolvedEnd = resolvedEnd;
            // The cursor follows the resolved end, which can move backwards when explicit times
            // overlap.
            cursor = resolvedEnd;
        }
    }
}
