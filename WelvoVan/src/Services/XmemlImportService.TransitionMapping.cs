/*
 * Converts transitionitems into per-clip fade and crossfade entries and picks the app's transition
 * name for each one. BuildTransitionMapping walks each track's interleaved items, moves the
 * resolved edges of the neighbouring clips onto the transition's frames, and files
 * TransitionMapping entries under clip ids. MapTransitionType and MapWipeTransition choose the
 * name by keyword, and Import later hands each entry to ApplyTransitionToClip. Because this
 * rewrites ResolvedStart and ResolvedEnd, it has to run after ComputeTrackPlacements and before
 * ToProjectClip.
 */
using WelvoVan.Models;

namespace WelvoVan.Services;

public static partial class XmemlImportService
{
    private static Dictionary<string, List<TransitionMapping>> BuildTransitionMapping(List<XmemlTrack> tracks, XmemlImportReport report)
    {
        // Turns XMEML transitionitems into per-clip edge metadata: black fades become fade-in/fade-out of the
        // neighbouring clip, transitions between two clips become a crossfade on both.
        var map = new Dictionary<string, List<TransitionMapping>>(StringComparer.Ordinal);

        foreach (var track in tracks)
        {
            var items = track.Items;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i] is not XmemlTransitionItem transition)
                {
                    continue;
                }

                // Every transitionitem is counted, including those skipped below.
                report.TransitionCount++;
                double start = transition.Start;
                double end = transition.End;

                // ParseTransition stores -1 for a missing start or end, which is what this check
                // catches.
                if (start < 0.0 || end < 0.0)
                {
                    report.Warn("Transition item had no start/end anchor; skipped.");
                    continue;
                }
                if (end < start)
                {
                    (start, end) = (end, start);
                }

                // Locate the clips on either side (skipping over neighbouring transitions).
                XmemlClipItem? before = null;
                XmemlClipItem? after = null;
                // The nearest clipitem on each side is taken, and it stays null at the ends of the
                // track. A transition with a clip on only one side and no black flag is counted
                // but changes nothing.
                for (int j = i - 1; j >= 0 && before == null; j--)
                {
                    before = items[j] as XmemlClipItem;
                }
                for (int j = i + 1; j < items.Count && after == null; j++)
                {
                    after = items[j] as XmemlClipItem;
                }

                double durationFrames = end - start;
                string label = BuildTransitionLabel(transition);
                string transitionName = MapTransitionType(transition, report);

                // When both flags are set, the start-black case wins and the clip after the
                // transition is the target.
                if (transition.IsStartBlack || transition.IsEndBlack)
                {
                    var target = transition.IsStartBlack ? after : before;
                    if (target != null)
                    {
                        if (transition.IsStartBlack)
                        {
                            target.ResolvedStart = start;
                        }
                        else
                        {
                            target.ResolvedEnd = end;
                        }

                        // Give the target a usable length when the fade collapsed it.
                        if (target.ResolvedEnd <= target.ResolvedStart)
                        {
                            double sourceLen = target.SourceFrames;
                            // Example: a fade-in from frame 0 to 30 onto a clip whose end was 0
                            // gives that clip an end at its source length, or at 30 frames when
                            // the source length is unknown.
                            target.ResolvedEnd = target.ResolvedStart + (sourceLen > 0 ? sourceLen : Math.Max(1.0, durationFrames));
                        }
                        var edge = transition.IsStartBlack ? XmemlClipEdge.Incoming : XmemlClipEdge.Outgoing;
                        // A black fade named None or Fade becomes DipToBlack; any other mapped
                        // name is kept.
                        var effectiveTransitionName = (transitionName is "None" or "Fade") ? "DipToBlack" : transitionName;
                        AddTransitionMapping(map, target.Id, new TransitionMapping
                        {
                            Edge = edge,
                            TransitionName = effectiveTransitionName,
                            DurationFrames = durationFrames,
                            Label = label,
                        });
                        if (transition.IsStartBlack) report.FadeInCount++;
                        else report.FadeOutCount++;
                    }
                }
                else if (before != null && after != null)
                {
                    // A real A/B dissolve. Anchor each clip at the edge the other side straddles, so the crossfade
                    // duration is shared between them on the timeline.
                    before.ResolvedEnd = end;
                    // Example: a transition from frame 90 to 110 ends the clip before it at 110
                    // and starts the clip after it at 90, so the two clips overlap for all 20
                    // frames.
                    after.ResolvedStart = start;
                    // A collapsed clip before the transition gets one frame. A collapsed clip
                    // after it gets its source length, or the transition length when the source
                    // length is unknown.
                    if (before.ResolvedEnd <= before.ResolvedStart) before.ResolvedEnd = before.ResolvedStart + 1;
                    if (after.ResolvedEnd <= after.ResolvedStart)
                    {
                        double sourceLen = after.SourceFrames;
                        after.ResolvedEnd = after.ResolvedStart + (sourceLen > 0 ? sourceLen : Math.Max(1.0, durationFrames));
                    }
                    // A None name keeps the edge changes above but adds no crossfade entry to
                    // either clip.
                    if (transitionName != "None")
                    {
                        AddTransitionMapping(map, before.Id, new TransitionMapping
                        {
                            Edge = XmemlClipEdge.Crossfade,
                            TransitionName = transitionName,
                            DurationFrames = durationFrames,
                            Label = label,
                        });
                        AddTransitionMapping(map, after.Id, new TransitionMapping
                        {
                            Edge = XmemlClipEdge.Crossfade,
                            TransitionName = transitionName,
                            DurationFrames = durationFrames,
                            Label = label,
                        });
                        report.CrossfadeCount++;
                    }
                }
            }
        }

        return map;
    }

    /// <summary>
    /// Appends entries in call order, so a clip touched by several transitions keeps all of them in
    /// track order.
    /// </summary>
    private static void AddTransitionMapping(Dictionary<string, List<TransitionMapping>> map, string clipId, TransitionMapping entry)
    {
        if (!map.TryGetValue(clipId, out var list))
        {
            list = new List<TransitionMapping>();
            map[clipId] = list;
        }
        list.Add(entry);
    }

    private static void ApplyTransitionToClip(ProjectClip clip, TransitionMapping entry, double frameRate)
    {
        // Entries are applied in list order, so a later entry on the same edge overwrites an
        // earlier one.
        switch (entry.Edge)
        {
            case XmemlClipEdge.Crossfade:
                // A crossfade sets only the transition name; no duration is set here.
                clip.CrossfadeTransition = entry.TransitionName;
                break;
            case XmemlClipEdge.Incoming:
                clip.FadeInTransition = entry.TransitionName;
                if (entry.DurationFrames > 0)
                {
                    var span = FramesToTimeSpan(entry.DurationFrames, frameRate);
                    // The fade length is capped at the clip's duration: 30 frames at 25 fps is 1.2
                    // s, which is cut to 1 s on a 1 s clip.
                    clip.FadeInDuration = span <= clip.Duration ? span : clip.Duration;
                }
                break;
            case XmemlClipEdge.Outgoing:
                clip.FadeOutTransition = entry.TransitionName;
                if (entry.DurationFrames > 0)
                {
                    var span = FramesToTimeSpan(entry.DurationFrames, frameRate);
                    clip.FadeOutDuration = span <= clip.Duration ? span : clip.Duration;
                }
                break;
        }
    }

    private static string BuildTransitionLabel(XmemlTransitionItem transition)
    {
        // The label joins the effect name, or Transition when there is none, with the placement
        // and the frame count shown with at most one decimal.
        string name = string.IsNullOrEmpty(transition.Effect?.Name) ? "Transition" : transition.Effect!.Name;
        string placement = transition.IsStartBlack ? "fade in" :
            transition.IsEndBlack ? "fade out" : "crossfade";
        return $"{name} ({placement}, {transition.DurationFrames:0.#} frames)";
    }

    private static string MapTransitionType(XmemlTransitionItem transition, XmemlImportReport report)
    {
        string name = (transition.Effect?.Name ?? string.Empty).Trim();
        string effectId = (transition.Effect?.EffectId ?? string.Empty).Trim();
        // The name and effect id are joined by a space and lowercased, so a keyword in either one
        // matches. The checks run in a fixed order and the first hit decides, so zoom outranks
        // blur in a name that holds both.
        string probe = (name + " " + effectId).ToLowerInvariant();

        if (probe.Contains("mediatype=black"))
        {
            // None marks a black-media transition. BuildTransitionMapping turns it into DipToBlack
            // for black fades and adds no crossfade for it between two clips.
            return "None";
        }
        if (probe.Contains("wipe"))
        {
            return MapWipeTransition(probe, transition, report);
        }
        if (probe.Contains("dip to white") || probe.Contains("whitedip") || probe.Length == 0)
        {
            return "Fade";
        }
        if (probe.Contains("push") || probe.Contains("slide"))
        {
            // Push and slide get a name but are still recorded as unmapped; a Reverse value of
            // TRUE picks PushLeft.
            if (name.Length > 0) report.AddUnmappedTransition(name);
            return transition.Effect?.Reverse == true ? "PushLeft" : "PushRight";
        }
        if (probe.Contains("zoom"))
        {
            return "ZoomIn";
        }
        if (probe.Contains("blur"))
        {
            return "BlurTransition";
        }
        if (probe.Contains("glitch") || probe.Contains("distort"))
        {
            return "Glitch";
        }
        // Unknown names still become a recorded crossfade.
        if (name.Length > 0)
        {
            // Example: Cross Dissolve matches none of the keywords above, so it is recorded as
            // unmapped and becomes Fade.
            report.AddUnmappedTransition(name);
            return "Fade";
        }
        return "Fade";
    }

    private static string MapWipeTransition(string probe, XmemlTransitionItem transition, XmemlImportReport report)
    {
        // Keywords are tried before the wipe code, iris first, then left, right, up and down as
        // plain substrings. Up or down anywhere in the probe therefore decides the direction
        // whatever the code.
        if (probe.Contains("iris wipe") || probe.Contains("iris")) return "IrisTransition";
        if (probe.Contains("left")) return "WipeLeft";
        if (probe.Contains("right")) return "WipeRight";
        if (probe.Contains("bottom to top") || probe.Contains("up")) return "WipeUp";
        if (probe.Contains("top to bottom") || probe.Contains("down")) return "WipeDown";

        int wipeCode = transition.Effect?.WipeCode ?? 0;
        // Codes 1 to 4, 22, 23 and 24 have fixed names. Any other code, including 0 when none was
        // parsed, falls through to the warning below.
        switch (wipeCode)
        {
            case 1:
                return "WipeRight";
            case 2:
                return "WipeUp";
            case 3:
                return "IrisTransition";
            case 4:
                return "CornerWipe";
            case 22:
                return "Glitch";
            case 23:
            case 24:
                return "BlurTransition";
        }

        // Unknown wipes still land somewhere sensible.
        report.Warn($"Unknown wipe '{transition.Effect?.Name}' (code {transition.Effect?.WipeCode}); mapped to WipeRight.");
        return "WipeRight";
    }
}
