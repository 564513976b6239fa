/*
 * Turns selected timeline clips into crossfaded pairs and optionally adds fade-in and fade-out
 * edges, then records the whole edit as one undo step. Both public entry points follow the same
 * path: pause playback, collect selected clips, snapshot them, pull later clips on each track back
 * so they overlap their predecessor, then call ApplyCrossfadePair on each overlapping pair between
 * two UpdateOverlaps calls. Moves and per-clip state changes are packed into BatchMoveClipsAction
 * and ModifyClipFullStateAction entries, wrapped in a CompoundAction when there is more than one.
 * Two static helpers read the project resolution from the main window's view model and express it
 * as a scale against 1920×1080.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Media;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Views;

namespace WelvoVan.ViewModels;

public partial class TimelineViewModel : ObservableObject
{
    /// <summary>
    /// Applies advanced transitions between clips. Includes optional fade in/out edges.
    /// Creates automatic overlaps where there is a gap, then crossfades all overlaps.
    /// </summary>
    /// <param name="durationSeconds">Crossfade/fade duration in seconds (0.1 – 5).</param>
    /// <param name="isRandomMix">When true, picks a random transition kind per clip pair.</param>
    /// <param name="includeFadeInOut">When true, also adds fade in/out edges on all non-overlapping clips.</param>
    public void ApplyTransitions(double durationSeconds, bool isRandomMix, bool includeFadeInOut)
    {
        // Playback is stopped before any clip is moved or retimed.
        if (IsPlaying)
        {
            IsPlaying = false;
        }

        var selected = Tracks
            .SelectMany(t => t.Clips)
            .Where(c => c.IsSelected)
            .ToList();

        // With nothing multi-selected, the single SelectedClip is used, so fades alone can still
        // be applied to one clip.
        if (selected.Count == 0 && SelectedClip != null)
        {
            selected.Add(SelectedClip);
        }

        if (selected.Count == 0)
        {
            return;
        }

        // The requested duration is clamped to 0.1–5 s here, while CrossfadeSelectedClips allows
        // up to 10 s.
        var duration = TimeSpan.FromSeconds(Math.Clamp(durationSeconds, 0.1, 5.0));
        // Grouping by the clip itself removes duplicates so ToDictionary cannot throw. The
        // snapshots are taken before any move or fade change, so undo restores the original start
        // times and edges.
        var beforeStates = selected
            .GroupBy(c => c)
            .ToDictionary(g => g.Key, g => ClipSnapshot.Capture(g.Key));
        var moveAdjustments = new List<(TimelineClip Clip, int OldTrackIndex, int NewTrackIndex, TimeSpan OldStartTime, TimeSpan NewStartTime)>();

        // Auto-create overlaps by moving later clips back over gaps
        var overlapPairs = new List<(TimelineClip First, TimelineClip Second)>();
        // Pairs are formed only between neighbours on the same track, ordered by start time. Clips
        // on different tracks never pair.
        foreach (var trackGroup in selected.GroupBy(c => c.TrackIndex))
        {
            var sorted = trackGroup.OrderBy(c => c.StartTime).ToList();
            for (int i = 1; i < sorted.Count; i++)
            {
                var prev = sorted[i - 1];
                var curr = sorted[i];
                // The overlap for a pair is capped at half the shorter clip. Example: prev is 0–4
                // s, curr is 3 s long at 6 s, and duration is 1 s. maxPair = min(4, 3) / 2 = 1.5
                // s, usable = 1 s, desiredStart = 3 s, so curr moves from 6 s to 3 s.
                TimeSpan maxPair = TimeSpan.FromTicks(Math.Min(prev.Duration.Ticks, curr.Duration.Ticks)) / 2;
                TimeSpan usable = TimeSpan.FromTicks(Math.Min(duration.Ticks, maxPair.Ticks));
                if (usable <= TimeSpan.Zero)
                {
                    continue;
                }

                TimeSpan desiredStart = prev.EndTime - usable;
                // If the previous clip ends before the usable length, the target start is clamped
                // to zero rather than going negative.
                if (desiredStart < TimeSpan.Zero)
                {
                    desiredStart = TimeSpan.Zero;
                }

                // A clip that starts after the target is pulled back, even one that already
                // overlaps by less than usable. A clip at 3.5 s in the example above would also
                // move to 3 s.
                if (curr.StartTime > desiredStart)
                {
                    moveAdjustments.Add((curr, curr.TrackIndex, curr.TrackIndex, curr.StartTime, desiredStart));
                    curr.StartTime = desiredStart;
                    overlapPairs.Add((prev, curr));
                }
                else if (curr.StartTime < prev.EndTime)
                {
                    overlapPairs.Add((prev, curr));
                }
            }
        }

        // With no overlaps and no fade option there is nothing to do. Because every move also adds
        // a pair, no clip has been moved at this point.
        if (overlapPairs.Count == 0 && !includeFadeInOut)
        {
            AppDialog.Show(Application.Current?.MainWindow,
                "No overlapping clips found on the same track. Move clips closer or choose 'Fade In and Out'.",
                "Apply Advanced Transitions", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Overlaps are refreshed after the moves and again after the crossfades, so later edge
        // checks see the current layout.
        UpdateOverlaps();
        var rnd = new Random();

        foreach (var pair in overlapPairs)
        {
            var outgoing = pair.First;
            var incoming = pair.Second;

            // Random mix draws uniformly from TransitionKind.All for each pair. Otherwise every
            // pair uses CrossDissolve.
            string kind = isRandomMix
                ? TransitionKind.All[rnd.Next(TransitionKind.All.Count)]
                : TransitionKind.CrossDissolve;

            ApplyCrossfadePair(outgoing, incoming, kind, DefaultTransitionEasing);
        }

        // Recalculate overlaps after crossfades applied
        UpdateOverlaps();

        // Fade in/out on non-overlapping edges.
        if (includeFadeInOut)
        {
            // Kinds whose names start with "Wipe" are excluded from fade picks. FadeBlack and
            // FadeWhite are appended as extra candidates.
            var fadeKinds = TransitionKind.All
                .Where(k => !k.StartsWith("Wipe", StringComparison.OrdinalIgnoreCase))
                .ToList();
            fadeKinds.Add(TransitionKind.FadeBlack);
            fadeKinds.Add(TransitionKind.FadeWhite);

            foreach (var clip in selected)
            {
                // Adjustment clips and clips without visual presence get no fades.
                if (clip.IsAdjustmentClip || !clip.HasVisualPresence)
                {
                    continue;
                }

                // A fade is capped at half the clip, so fade-in and fade-out cannot cross.
                // Example: a 1.2 s clip with a 1 s duration gets 0.6 s fades.
                TimeSpan fadeDur = TimeSpan.FromTicks(clip.Duration.Ticks / 2);
                TimeSpan usable = TimeSpan.FromTicks(Math.Min(duration.Ticks, fadeDur.Ticks));
                if (usable <= TimeSpan.Zero)
                {
                    continue;
                }

                // An edge counts as overlapped if it was paired in this run, or if its current or
                // pinned crossfade flags mark it. Only edges that fail all three checks get a
                // discrete fade.
                bool hasStartOverlap = overlapPairs.Any(p => p.Second == clip)
                    || (clip.CrossfadeEdge & OverlapEdge.Start) != 0
                    || (clip.CrossfadeEdgePinned & OverlapEdge.Start) != 0;
                bool hasEndOverlap = overlapPairs.Any(p => p.First == clip)
                    || (clip.CrossfadeEdge & OverlapEdge.End) != 0
                    || (clip.CrossfadeEdgePinned & OverlapEdge.End) != 0;

                if (!hasStartOverlap)
                {
                    string inKind = isRandomMix ? fadeKinds[rnd.Next(fadeKinds.Count)] : TransitionKind.CrossDissolve;
                    clip.FadeInDuration = usable;
                    clip.FadeInTransition = inKind;
                    clip.FadeInEasing = TransitionEasing.EaseInOut;
                }

                if (!hasEndOverlap)
                {
                    string outKind = isRandomMix ? fadeKinds[rnd.Next(fadeKinds.Count)] : TransitionKind.CrossDissolve;
                    clip.FadeOutDuration = usable;
                    clip.FadeOutTransition = outKind;
                    clip.FadeOutEasing = TransitionEasing.EaseInOut;
                }
            }
        }

        // Record undo for crossfades + overlap moves
        var modifiedClips = new List<TimelineClip>();
        foreach (var pair in overlapPairs)
        {
            if (!modifiedClips.Contains(pair.First))
            {
                modifiedClips.Add(pair.First);
            }

            if (!modifiedClips.Contains(pair.Second))
            {
                modifiedClips.Add(pair.Second);
            }
        }

        foreach (var adj in moveAdjustments)
        {
            if (!modifiedClips.Contains(adj.Clip))
            {
                modifiedClips.Add(adj.Clip);
            }
        }

        // If fade edges added, mark all selected clips as modified
        if (includeFadeInOut)
        {
            foreach (var clip in selected)
            {
                if (!modifiedClips.Contains(clip))
                {
                    modifiedClips.Add(clip);
                }
            }
        }

        var actions = new List<IUndoableAction>();
        if (moveAdjustments.Count > 0)
        {
            // The batch move goes first in the action list, ahead of the full-state snapshots.
            actions.Add(new BatchMoveClipsAction(this, moveAdjustments));
        }

        foreach (var clip in modifiedClips)
        {
            // Only clips snapshotted at the start get a full-state action. Each records the before
            // and after snapshots and calls NotifyClipModified when undone or redone.
            if (beforeStates.TryGetValue(clip, out var before))
            {
                actions.Add(new ModifyClipFullStateAction(
                    clip,
                    before,
                    ClipSnapshot.Capture(clip),
                    NotifyClipModified,
                    "Apply Advanced Transitions"));
            }
        }

        if (actions.Count > 0)
        {
            // A single action is recorded as is; several are wrapped under one name. When
            // UndoRedoService is null, nothing is recorded.
            UndoRedoService?.Record(actions.Count == 1 ? actions[0] : new CompoundAction(actions, "Apply Advanced Transitions"));
        }

        // The timeline length is recomputed because moving clips back can shorten it.
        UpdateTimelineDuration();
        NotifyClipModified();

        AppLogger.LogInfo($"Applied advanced transitions: {overlapPairs.Count} overlaps, randomMix={isRandomMix}, fadeInOut={includeFadeInOut}", "Timeline");
    }

    /// <summary>
    /// Adds a crossfade transition between overlapping or seamless clips.
    /// </summary>
    public void CrossfadeSelectedClips(double durationSeconds)
    {
        // Uses DefaultCrossfadeTransition for the kind.
        CrossfadeSelectedClips(durationSeconds, DefaultCrossfadeTransition);
    }

    /// <summary>
    /// Adds a crossfade transition with a specific transition kind.
    /// </summary>
    public void CrossfadeSelectedClips(double durationSeconds, string transitionKind)
    {
        // Uses DefaultTransitionEasing for the easing.
        CrossfadeSelectedClips(durationSeconds, transitionKind, DefaultTransitionEasing);
    }

    /// <summary>
    /// Adds crossfades between at least 2 selected adjacent clips on the same track.
    /// Creates overlap first when clips are apart, then crossfades.
    /// </summary>
    public void CrossfadeSelectedClips(double durationSeconds, string transitionKind, string transitionEasing)
    {
        if (IsPlaying)
        {
            IsPlaying = false;
        }

        var selected = Tracks
            .SelectMany(t => t.Clips)
            .Where(c => c.IsSelected)
            .ToList();

        // Unlike ApplyTransitions, there is no single-clip fallback here; at least two selected
        // clips are required.
        if (selected.Count < 2)
        {
            AppDialog.Show("Please select at least two adjacent clips.",
                "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The clamp here is 0.1–10 s. The resolved value is kept for the closing log line.
        double resolvedDurationSeconds = Math.Clamp(durationSeconds, 0.1, 10.0);
        var duration = TimeSpan.FromSeconds(resolvedDurationSeconds);
        var beforeStates = selected
            .GroupBy(c => c)
            .ToDictionary(g => g.Key, g => ClipSnapshot.Capture(g.Key));
        var moveAdjustments = new List<(TimelineClip Clip, int OldTrackIndex, int NewTrackIndex, TimeSpan OldStartTime, TimeSpan NewStartTime)>();

        // Auto-create overlaps by moving the next clip back over the previous one
        var overlapPairs = new List<(TimelineClip First, TimelineClip Second)>();
        // Pairing works exactly as in ApplyTransitions: usable = min(duration, half the shorter
        // clip), and the later clip is pulled back to prev.EndTime − usable.
        foreach (var trackGroup in selected.GroupBy(c => c.TrackIndex))
        {
            var sorted = trackGroup.OrderBy(c => c.StartTime).ToList();
            for (int i = 1; i < sorted.Count; i++)
            {
                var prev = sorted[i - 1];
                var curr = sorted[i];
                TimeSpan maxPair = TimeSpan.FromTicks(Math.Min(prev.Duration.Ticks, curr.Duration.Ticks)) / 2;
                TimeSpan usable = TimeSpan.FromTicks(Math.Min(duration.Ticks, maxPair.Ticks));
                if (usable <= TimeSpan.Zero)
                {
                    continue;
                }

                TimeSpan desiredStart = prev.EndTime - usable;
                if (desiredStart < TimeSpan.Zero)
                {
                    desiredStart = TimeSpan.Zero;
                }

                if (curr.StartTime > desiredStart)
                {
                    moveAdjustments.Add((curr, curr.TrackIndex, curr.TrackIndex, curr.StartTime, desiredStart));
                    curr.StartTime = desiredStart;
                    overlapPairs.Add((prev, curr));
                }
                else if (curr.StartTime < prev.EndTime)
                {
                    overlapPairs.Add((prev, curr));
                }
            }
        }

        // This is reached when, for example, the selected clips sit on different tracks or are too
        // short to overlap. Nothing is changed and only a log line is written.
        if (moveAdjustments.Count == 0 && overlapPairs.Count == 0)
        {
            AppLogger.LogInfo("Selected clips are already in a valid crossfade overlap.", "Timeline");
            return;
        }

        UpdateOverlaps();

        foreach (var pair in overlapPairs)
        {
            var outgoing = pair.First;
            var incoming = pair.Second;
            // A blank easing falls back to DefaultTransitionEasing before reaching
            // ApplyCrossfadePair.
            ApplyCrossfadePair(outgoing, incoming, transitionKind, string.IsNullOrWhiteSpace(transitionEasing) ? DefaultTransitionEasing : transitionEasing);
        }

        UpdateOverlaps();

        var modifiedClips = new List<TimelineClip>();
        foreach (var pair in overlapPairs)
        {
            if (!modifiedClips.Contains(pair.First))
            {
                modifiedClips.Add(pair.First);
            }

            if (!modifiedClips.Contains(pair.Second))
            {
                modifiedClips.Add(pair.Second);
            }
        }

        foreach (var adj in moveAdjustments)
        {
            if (!modifiedClips.Contains(adj.Clip))
            {
                modifiedClips.Add(adj.Clip);
            }
        }

        var actions = new List<IUndoableAction>();
        if (moveAdjustments.Count > 0)
        {
            actions.Add(new BatchMoveClipsAction(this, moveAdjustments));
        }

        // No fade step runs here, so modified clips come only from pairs and moves.
        foreach (var clip in modifiedClips)
        {
            if (beforeStates.TryGetValue(clip, out var before))
            {
                actions.Add(new ModifyClipFullStateAction(
                    clip,
                    before,
                    ClipSnapshot.Capture(clip),
                    NotifyClipModified,
                    "Crossfade Transition"));
            }
        }

        if (actions.Count > 0)
        {
            UndoRedoService?.Record(actions.Count == 1 ? actions[0] : new CompoundAction(actions, "Crossfade Transition"));
        }

        UpdateTimelineDuration();
        NotifyClipModified();

        AppLogger.LogInfo($"Crossfade transitions added: {overlapPairs.Count} (fallback duration: {resolvedDurationSeconds:F2}s)", "Timeline");
    }

    private static void ApplyCrossfadePair(TimelineClip outgoing, TimelineClip incoming, string kind, string easing)
    {
        // A blank kind and the plain Crossfade kind both resolve to CrossDissolve. A blank easing
        // resolves to EaseInOut.
        string resolvedKind = string.IsNullOrWhiteSpace(kind) || kind == TransitionKind.Crossfade
            ? TransitionKind.CrossDissolve
            : kind;
        string resolvedEasing = string.IsNullOrWhiteSpace(easing)
            ? TransitionEasing.EaseInOut
            : easing;

        // Use SetCrossfadeTransition so the kind is stored per-edge and survives overlap changes
        outgoing.SetCrossfadeTransition(OverlapEdge.End, resolvedKind);
        outgoing.SetCrossfadeEasing(OverlapEdge.End, resolvedEasing);
        incoming.SetCrossfadeTransition(OverlapEdge.Start, resolvedKind);
        incoming.SetCrossfadeEasing(OverlapEdge.Start, resolvedEasing);

        // Shadow existing discrete fades so the crossfade takes full control
        if (outgoing.HasFadeOut)
        {
            // The existing fade-out is shadowed first and then its duration is zeroed. The fade-in
            // on the incoming clip gets the same treatment.
            outgoing.ShadowFadeOut();
            outgoing.FadeOutDuration = TimeSpan.Zero;
        }

        if (incoming.HasFadeIn)
        {
            incoming.ShadowFadeIn();
            incoming.FadeInDuration = TimeSpan.Zero;
        }
    }

    /// <summary>
    /// The generated command calls the three-argument overload with all arguments null.
    /// </summary>
    [RelayCommand]
    public void AddTextClip()
    {
        AddTextClip(null, null, null);
    }

    /// <summary>
    /// Gets the project resolution from MainViewModel.
    /// Falls back to 1920×1080 if MainViewModel is unavailable.
    /// </summary>
    public static (double Width, double Height) GetProjectResolution()
    {
        var mainVm = Application.Current?.MainWindow?.DataContext as MainViewModel;
        // Each dimension falls back on its own: 1920 and 1080 apply when the view model is missing
        // or the value is not positive.
        double w = (mainVm != null && mainVm.ProjectWidth > 0) ? mainVm.ProjectWidth : 1920;
        double h = (mainVm != null && mainVm.ProjectHeight > 0) ? mainVm.ProjectHeight : 1080;
        return (w, h);
    }

    /// <summary>
    /// Returns a scale factor relative to a 1920×1080 (1080p) baseline.
    /// For 1080p → (1.0, 1.0). For 4K → (2.0, 2.0). For 720p → (0.667, 0.667).
    /// Use this to scale stroke thickness, logo sizes, corner radius, etc.
    /// </summary>
    public static (double XScale, double YScale) GetProjectResolutionScale()
    {
        var (w, h) = GetProjectResolution();
        // The axes are scaled separately, so non-16:9 projects give unequal factors. Example:
        // 1080×1920 gives (0.5625, 1.778).
        return (w / 1920.0, h / 1080.0);
    }
}
