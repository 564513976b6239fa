/*
 * Rebuilds the preview composition for a single playhead time by deciding which clips appear on
 * which pooled preview layer, at what opacity and priority, and with which transition state. The
 * adjustment pass runs first, so each target clip's adjustment data is ready when the
 * layer-assignment and render loops hand clips to PopulatePreviewLayer. Slot-to-layer maps in
 * instance fields carry across calls, so a clip that stays on screen keeps its layer from tick to
 * tick. After rendering, it queues upcoming video sources, clears layers that no longer hold a
 * clip, refreshes the native engine's segments when its signatures change, and chooses the active
 * audio clip.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Media;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.ViewModels;
using WpfMedia = WelvoVan.Media.Wpf;

namespace WelvoVan.ViewModels;

public partial class MainViewModel
{

    /// <summary>
    /// Runs one preview refresh. A playing tick for a frame already shown returns early; otherwise
    /// the steps run in a fixed order: flags, adjustments, slot and layer allocation, per-clip
    /// rendering, preloading, clearing stale layers, native engine state, audio, and the 3D
    /// viewport. The finally block always ends the update and notifies listeners, even if a step
    /// throws. With targetChanged set, a repeated frame still refreshes fully.
    /// </summary>
    public void UpdatePreviewForPlayhead(TimeSpan playhead, bool targetChanged = false, bool isPlayingUpdate = false)
    {
        // A playing update that lands on the frame already applied is skipped.
        // Calls with targetChanged=true are always allowed to proceed.
        double earlyFps = ProjectFps > 0 ? ProjectFps : 25.0;
        // A ProjectFps that is not positive falls back to 25. The 0.0001 nudge keeps a product
        // that rounds to just under an integer on that frame. For example, 1.0 s at 25 fps gives
        // Floor(25.0001) = 25.
        long earlyFrameIndex = (long)Math.Floor(playhead.TotalSeconds * earlyFps + 0.0001);
        if (isPlayingUpdate && !targetChanged && earlyFrameIndex == _previewLastAppliedFrameIndex)
            return;
        // Non-playing calls store the index as well, so a playing tick that arrives later for the
        // same frame is skipped.
        _previewLastAppliedFrameIndex = earlyFrameIndex;

        _nativeFramePushPending = false;
        // Reset to false in the finally block below, so the flag never stays set after an
        // exception.
        Preview.IsUpdatingLayers = true;
        try
        {
            // Empty when no track holds a clip
            bool isProjectEmpty = Timeline.Tracks.All(timelineTrack => timelineTrack.Clips.Count == 0);
            // Assigned only when the value differs, so a repeated frame writes nothing to the
            // property.
            if (Preview.IsProjectEmpty != isProjectEmpty)
            {
                Preview.IsProjectEmpty = isProjectEmpty;
            }

            // Compute whether any visible clip at the playhead is still generating its proxy
            bool anyProxyBeingCreated = false;
            // The outer loop stops at the first hit. Muted tracks and clips that are video-muted,
            // hidden, or not generating a proxy are ignored. Clip time is the half-open range
            // [StartTime, EndTime), so a clip ending exactly at the playhead does not count.
            for (int ti = 0; ti < Timeline.Tracks.Count && !anyProxyBeingCreated; ti++)
            {
                var t = Timeline.Tracks[ti];
                if (t.IsMuted) continue;
                for (int ci = 0; ci < t.Clips.Count; ci++)
                {
                    var clip = t.Clips[ci];
                    if (clip.IsVideoMuted || !clip.IsVisibleVisual || !clip.IsProxyGenerating) continue;
                    if (clip.StartTime <= playhead && playhead < clip.EndTime)
                    {
                        anyProxyBeingCreated = true;
                        break;
                    }
                }
            }
            if (Preview.IsCreatingProxies != anyProxyBeingCreated)
                Preview.IsCreatingProxies = anyProxyBeingCreated;

            bool anyActiveClipOnScreen = false;
            string firstActiveClipName = Strings.Marker_Untitled;

            // Layer allocation and rendering below iterate the expanded tracks. The adjustment
            // pass uses Timeline.Tracks directly, and its results are looked up by clip instance.
            var expandedTracks = _expander.Expand(Timeline.Tracks, Timeline.Timelines);
            // Two layers per track leave room for each slot's primary and alternate layer. For
            // example, 5 tracks with MaxPreviewLayers of 8 give Max(8, 10) = 10.
            int requiredLayerCount = Math.Max(MaxPreviewLayers, Timeline.Tracks.Count * 2);
            Preview.EnsureLayerCount(requiredLayerCount);
            EnsureLastLayerClipIdsCapacity(Preview.VisualLayers.Count);
            // Taken from the actual layer collection after EnsureLayerCount, so every index below
            // is bounded by the real count.
            int layerCount = Preview.VisualLayers.Count;

            var occupiedLayers = new HashSet<int>();
            var adjustmentTargets = new Dictionary<TimelineClip, AdjustmentTargetData>();
            // When the canvas has no positive size, the code uses 1920 by 1080. The same values
            // feed ApplyAdjustmentToTarget and Evaluate3DSpaceViewport.
            double adjPreviewW = Preview.CanvasWidth > 0 ? Preview.CanvasWidth : 1920;
            double adjPreviewH = Preview.CanvasHeight > 0 ? Preview.CanvasHeight : 1080;

            bool anyAdjustmentActive = false;
            // A cheap scan that finds any unmuted, live adjustment clip at the playhead. The
            // heavier scoping pass below runs only when it finds one.
            for (int trackIndex = 0; trackIndex < Timeline.Tracks.Count && !anyAdjustmentActive; trackIndex++)
            {
                var track = Timeline.Tracks[trackIndex];
                if (track.IsMuted) continue;
                for (int ci = 0; ci < track.Clips.Count; ci++)
                {
                    var clip = track.Clips[ci];
                    if (clip.IsAdjustmentClip && !clip.IsVideoMuted && clip.StartTime <= playhead && playhead < clip.EndTime)
                    {
                        anyAdjustmentActive = true;
                        break;
                    }
                }
            }

            // Apply adjustment clip effects to intersecting clips on lower timeline layers.
            // When the adjustment clip carries a non-empty `ChildLayerIds` list, only the
            // listed layers (or layers hosting content of a listed id) are in scope and only
            // clips whose layer id or clip id is listed are affected. Otherwise every
            // timeline track below the adjustment clip's track is in scope.
            if (anyAdjustmentActive)
            {
                // Tracks are visited from index 0 upward, and an adjustment only reaches tracks
                // with a greater index. A higher adjustment clip is therefore processed before any
                // lower adjustment clip it targets. Its entry in adjustmentTargets already exists
                // when the lower clip runs and carries the upper effects on through
                // previousTargets.
                for (int currentTrackIndex = 0; currentTrackIndex < Timeline.Tracks.Count; currentTrackIndex++)
                {
                    var currentTrack = Timeline.Tracks[currentTrackIndex];
                    if (currentTrack.IsMuted) continue;

                    foreach (var currentClip in currentTrack.Clips)
                    {
                        if (!currentClip.IsAdjustmentClip) continue;
                        if (currentClip.IsVideoMuted) continue;
                        if (!(currentClip.StartTime <= playhead && playhead < currentClip.EndTime)) continue;

                        // Determine the layer scope for this adjustment clip on this frame.
                        bool hasExplicitScope = currentClip.ChildLayerIds is { Count: > 0 };
                        List<TimelineLayer> affectedTracks = new List<TimelineLayer>();
                        // Explicit scope pulls in a lower, unmuted track when the track id is
                        // listed, or when any clip on it has a listed media item id, graphic id
                        // (parsed as a Guid), or adjustment id.
                        if (hasExplicitScope)
                        {
                            for (int affectedTrackIndex = currentTrackIndex + 1; affectedTrackIndex < Timeline.Tracks.Count; affectedTrackIndex++)
                            {
                                var affectedTrack = Timeline.Tracks[affectedTrackIndex];
                                if (affectedTrack.IsMuted) continue;
                                if (currentClip.ChildLayerIds.Contains(affectedTrack.Id)
                                    || affectedTrack.Clips.Any(c2 =>
                                        (c2.MediaItem != null && currentClip.ChildLayerIds.Contains(c2.MediaItem.Id))
                                        || (!string.IsNullOrEmpty(c2.GraphicId) && currentClip.ChildLayerIds.Contains(Guid.Parse(c2.GraphicId)))
                                        || (c2.AdjustmentId != null && currentClip.ChildLayerIds.Contains(c2.AdjustmentId))))
                                {
                                    affectedTracks.Add(affectedTrack);
                                }
                            }
                        }
                        else
                        {
                            for (int affectedTrackIndex = currentTrackIndex + 1; affectedTrackIndex < Timeline.Tracks.Count; affectedTrackIndex++)
                            {
                                var affectedTrack = Timeline.Tracks[affectedTrackIndex];
                                if (affectedTrack.IsMuted) continue;
                                affectedTracks.Add(affectedTrack);
                            }
                        }

                        // Collect clips from scoped layers that intersect the adjustment clip.
                        List<TimelineClip> affectedClips = new List<TimelineClip>();
                        // The track-level match above only widens the search. Here a clip is kept
                        // only if its own track id or its own clip id is listed. So a track pulled
                        // in through a media item id contributes just those of its clips whose Id
                        // is also listed.
                        if (hasExplicitScope)
                        {
                            foreach (var layer in affectedTracks)
                            {
                                foreach (var c2 in layer.Clips)
                                {
                                    // Both scope branches share the same filter: not video-muted,
                                    // not audio, backed by media or a graphic or an adjustment,
                                    // and live at the playhead.
                                    if (c2.IsVideoMuted) continue;
                                    if (c2.IsAudioClip) continue;
                                    if (c2.MediaItem == null && !c2.IsGraphic && !c2.IsAdjustmentClip) continue;
                                    if (!c2.ContainsTime(playhead)) continue;
                                    bool idMatches = currentClip.ChildLayerIds.Contains(layer.Id)
                                        || currentClip.ChildLayerIds.Contains(c2.Id);
                                    if (idMatches) affectedClips.Add(c2);
                                }
                            }
                        }
                        else
                        {
                            foreach (var layer in affectedTracks)
                            {
                                foreach (var c2 in layer.Clips)
                                {
                                    if (c2.IsVideoMuted) continue;
                                    if (c2.IsAudioClip) continue;
                                    if (c2.MediaItem == null && !c2.IsGraphic && !c2.IsAdjustmentClip) continue;
                                    if (!c2.ContainsTime(playhead)) continue;
                                    affectedClips.Add(c2);
                                }
                            }
                        }

                        // Adjustments already applied to the adjustment clip itself carry over to its targets.
                        adjustmentTargets.TryGetValue(currentClip, out AdjustmentTargetData? previousTargets);

                        foreach (var adjusted in affectedClips)
                        {
                            if (!adjustmentTargets.TryGetValue(adjusted, out var adj))
                                adj = adjustmentTargets[adjusted] = new AdjustmentTargetData();

                            // Apply this adjustment (if not already there)
                            if (adj.AppliedAdjustmentClipIds.Add(currentClip.Id))
                            {
                                adj.AppliedClips.Add(currentClip);
                                ApplyAdjustmentToTarget(adj, currentClip, adjusted, playhead, adjPreviewW, adjPreviewH);
                            }

                            if (previousTargets != null)
                            {
                                foreach (var prevAdj in previousTargets.AppliedClips)
                                {
                                    if (adj.AppliedAdjustmentClipIds.Add(prevAdj.Id))
                                    {
                                        adj.AppliedClips.Add(prevAdj);
                                        ApplyAdjustmentToTarget(adj, prevAdj, adjusted, playhead, adjPreviewW, adjPreviewH);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Each slot key gets a primary layer and an alternate layer; overlapping clips
            // within one slot alternate between the two.
            var newSlotToPooledLayer = new Dictionary<string, int>();
            var newSlotToAlternateLayer = new Dictionary<string, int>();
            // Each unmuted expanded track is recorded with its slot key, its position, and whether
            // a visible, unmuted clip covers the playhead.
            var slotKeyedTracks = new List<(string SlotKey, int OriginalIndex, bool HasPlayerClip)>(expandedTracks.Count);
            for (int trackIndex = 0; trackIndex < expandedTracks.Count; trackIndex++)
            {
                var track = expandedTracks[trackIndex];
                if (track.IsMuted) continue;
                bool hasPlayerClip = false;
                for (int ci = 0; ci < track.Clips.Count; ci++)
                {
                    var c = track.Clips[ci];
                    if (c.IsVideoMuted) continue;
                    if (!c.IsVisibleVisual) continue;
                    if (c.ContainsTime(playhead)) { hasPlayerClip = true; break; }
                }
                slotKeyedTracks.Add((track.SlotKey, trackIndex, hasPlayerClip));
            }
            // Tracks with an on-screen clip sort first and otherwise keep their order. On-screen
            // slots therefore get first claim on layers in both passes below.
            slotKeyedTracks.Sort((a, b) =>
            {
                if (a.HasPlayerClip != b.HasPlayerClip)
                    return b.HasPlayerClip ? 1 : -1;
                return a.OriginalIndex.CompareTo(b.OriginalIndex);
            });

            // ----- Pre-pass (a): sticky retention for slots with an active clip -----
            var usedLayerIndices = new HashSet<int>();
            // An on-screen slot keeps last tick's primary layer if that index is still in range
            // and no earlier entry took it this tick. This keeps a clip that is playing on the
            // same layer.
            foreach (var entry in slotKeyedTracks)
            {
                string key = entry.SlotKey;
                if (entry.HasPlayerClip
                    && _slotKeyToPooledLayer.TryGetValue(key, out int prev)
                    && prev >= 0 && prev < layerCount
                    && usedLayerIndices.Add(prev))
                {
                    newSlotToPooledLayer[key] = prev;
                }
            }

            // ----- Pre-pass (b): first-fit allocation for slot keys not yet placed -----
            int searchStart = 0;
            // The remaining slots take the lowest free indices in ascending order. searchStart
            // never moves back, which is valid because usedLayerIndices only grows. Example: with
            // 4 layers and layer 1 retained, new keys get 0, 2 and 3. Once layers run out, later
            // keys stay unplaced.
            foreach (var entry in slotKeyedTracks)
            {
                string key = entry.SlotKey;
                if (newSlotToPooledLayer.ContainsKey(key)) continue;
                while (searchStart < layerCount && usedLayerIndices.Contains(searchStart)) searchStart++;
                if (searchStart >= layerCount) break;
                usedLayerIndices.Add(searchStart);
                newSlotToPooledLayer[key] = searchStart;
                searchStart++;
            }

            // ----- Pre-pass (c): alternate layers, reused where possible, else taken from the top -----
            var topUpUsed = new HashSet<int>(newSlotToPooledLayer.Values);
            // Alternates reuse the previous alternate when it is free. Otherwise they take the
            // highest free index, so primaries fill from the bottom and alternates from the top.
            // Example: with 10 layers and primaries {0, 1, 2}, new alternates get 9, then 8. Once
            // every layer is used, the remaining keys get none.
            foreach (var trackEntry in slotKeyedTracks)
            {
                string key = trackEntry.SlotKey;
                if (topUpUsed.Count >= layerCount) continue;
                if (_slotKeyToAlternateLayer.TryGetValue(key, out int memoPool) &&
                    memoPool >= 0 && memoPool < layerCount &&
                    topUpUsed.Add(memoPool))
                {
                    newSlotToAlternateLayer[key] = memoPool;
                    continue;
                }
                int idx = layerCount - 1;
                while (idx >= 0 && topUpUsed.Contains(idx)) idx--;
                if (idx < 0) break;
                topUpUsed.Add(idx);
                newSlotToAlternateLayer[key] = idx;
            }

            // The maps persist for slot keys seen this tick. A key that is still present but
            // placed nowhere keeps its old entry. Keys of slots that have disappeared are dropped,
            // so a returning slot is allocated afresh.
            var placedSlotKeys = new HashSet<string>(slotKeyedTracks.Select(r => r.SlotKey));
            foreach (var (key, index) in newSlotToPooledLayer)
            {
                if (placedSlotKeys.Contains(key))
                    _slotKeyToPooledLayer[key] = index;
            }
            foreach (var (key, index) in newSlotToAlternateLayer)
            {
                if (placedSlotKeys.Contains(key))
                    _slotKeyToAlternateLayer[key] = index;
            }
            foreach (var key in _slotKeyToPooledLayer.Keys.Where(k => !placedSlotKeys.Contains(k)).ToList())
                _slotKeyToPooledLayer.Remove(key);
            foreach (var key in _slotKeyToAlternateLayer.Keys.Where(k => !placedSlotKeys.Contains(k)).ToList())
                _slotKeyToAlternateLayer.Remove(key);

            // ----- Render each track's clips into its assigned layers -----
            int activeVideoLayerIndex = -1;
            HashSet<int> nextUriLayerOccupied = new HashSet<int>();
            for (int originalTrackIndex = 0; originalTrackIndex < expandedTracks.Count; originalTrackIndex++)
            {
                var track = expandedTracks[originalTrackIndex];
                if (track.IsMuted) continue;

                string slotKey = track.SlotKey;
                // An unplaced slot falls back to its position modulo the layer count. For example,
                // track 12 with 10 layers gets 2, which may collide with another slot. The
                // occupiedLayers check below resolves such collisions.
                int preferredLayerIndex = newSlotToPooledLayer.TryGetValue(slotKey, out int m)
                    ? m
                    : (originalTrackIndex % layerCount);
                int alternateLayerIndex = newSlotToAlternateLayer.TryGetValue(slotKey, out int a)
                    ? a
                    : -1;
                // When no distinct alternate exists, the code takes the first layer that is no
                // slot's primary. Failing that, it takes the next index, wrapping around, so with
                // 10 layers a preferred 9 gets 0.
                if (alternateLayerIndex < 0 || alternateLayerIndex == preferredLayerIndex)
                {
                    for (int candidate = 0; candidate < layerCount; candidate++)
                    {
                        if (candidate != preferredLayerIndex && !newSlotToPooledLayer.Values.Contains(candidate))
                        {
                            alternateLayerIndex = candidate;
                            break;
                        }
                    }
                    if (alternateLayerIndex < 0 || alternateLayerIndex == preferredLayerIndex)
                        alternateLayerIndex = (preferredLayerIndex + 1) % layerCount;
                }

                var visibleClips = new List<TimelineClip>(track.Clips.Count);
                for (int ci = 0; ci < track.Clips.Count; ci++)
                {
                    var c = track.Clips[ci];
                    if (c.IsVideoMuted) continue;
                    if (!c.IsVisibleVisual) continue;
                    visibleClips.Add(c);
                }
                // Clips are ordered by start time so each one is compared with its predecessor. A
                // clip stays on the running layer unless it starts before the previous clip ends
                // or has a head overlap, in which case it flips between preferred and alternate.
                // Example: A[0,5) goes to P, B[4,9) goes to Alt, and C[9,12) stays on Alt.
                visibleClips.Sort((x, y) => x.StartTime.CompareTo(y.StartTime));
                var layerLists = new int[visibleClips.Count];
                int runningLayer = preferredLayerIndex;
                for (int ck = 0; ck < visibleClips.Count; ck++)
                {
                    int chosen;
                    var prevClip = ck > 0 ? visibleClips[ck - 1] : null;
                    var cur = visibleClips[ck];
                    bool needsLayerChange = ck > 0 && (cur.StartTime < prevClip!.EndTime || cur.HeadOverlapSpan > TimeSpan.Zero);
                    if (!needsLayerChange || alternateLayerIndex < 0)
                    {
                        chosen = runningLayer;
                    }
                    else
                    {
                        chosen = runningLayer == preferredLayerIndex
                            ? alternateLayerIndex
                            : preferredLayerIndex;
                    }
                    if (chosen < 0) chosen = preferredLayerIndex;
                    layerLists[ck] = chosen;
                    runningLayer = chosen;
                }
                for (int ck = 0; ck < visibleClips.Count; ck++)
                {
                    var clip = visibleClips[ck];
                    // Only clips at the playhead are drawn. layerLists is also read by the preload
                    // loop below for clips that start later.
                    if (!clip.ContainsTime(playhead)) continue;
                    int layerIndex = layerLists[ck];
                    if (layerIndex < 0 || layerIndex >= layerCount) continue;
                    // Tracks are drawn in their original order, so an earlier track can take a
                    // layer first. A clip whose layer is already taken moves to its alternate. If
                    // that layer is also taken, the clip is not drawn this tick.
                    if (occupiedLayers.Contains(layerIndex))
                    {
                        if (alternateLayerIndex < 0 || occupiedLayers.Contains(alternateLayerIndex))
                            continue;
                        layerIndex = alternateLayerIndex;
                    }
                    anyActiveClipOnScreen = true;
                    // The untitled marker works as a placeholder. The first clip drawn, in track
                    // order and then start order, supplies the name shown.
                    if (string.IsNullOrEmpty(firstActiveClipName) || firstActiveClipName == Strings.Marker_Untitled)
                    {
                        firstActiveClipName = clip.Name;
                    }

                    // Calculate local opacity for transition or fade
                    string? transitionType = null;
                    double easedProgress = 1.0;
                    bool isTailOut = false;
                    // isHeadIn covers the first HeadOverlapSpan after StartTime, and
                    // isInTailOverlap covers the last TailOverlapSpan before EndTime. A short clip
                    // can be in both at once.
                    bool isHeadIn = clip.HeadOverlapSpan > TimeSpan.Zero && playhead < clip.StartTime + clip.HeadOverlapSpan;
                    bool isInTailOverlap = clip.TailOverlapSpan > TimeSpan.Zero && playhead >= clip.EndTime - clip.TailOverlapSpan;
                    string headTransitionKind = clip.HeadCrossfadeTransition;
                    string tailTransitionKind = clip.TailCrossfadeTransition;
                    bool headIsCrossfade = IsCrossfadeKind(headTransitionKind);
                    bool isCrossfade = isHeadIn | isInTailOverlap;

                    // The head window wins for transitionType and easedProgress, and its bounds
                    // are offsets from StartTime. In the tail window, transitionType survives only
                    // for Bezier-prefixed or Rotate kinds; for any other kind it is null.
                    if (isCrossfade)
                    {
                        if (isHeadIn)
                        {
                            transitionType = headTransitionKind;
                            TimeSpan hs = clip.StartTime + clip.HeadOverlapStart;
                            TimeSpan he = clip.StartTime + clip.HeadOverlapEnd;
                            easedProgress = EvaluateEasing(WelvoVan.Services.TransitionMath.FractionInWindow(playhead, hs, he), clip.HeadCrossfadeEasing);
                            isTailOut = false;
                        }
                        else
                        {
                            TimeSpan ts = clip.StartTime + clip.TailOverlapStart;
                            TimeSpan te = clip.StartTime + clip.TailOverlapEnd;
                            easedProgress = EvaluateEasing(WelvoVan.Services.TransitionMath.FractionInWindow(playhead, ts, te), clip.TailCrossfadeEasing);
                            isTailOut = true;
                            transitionType = !string.IsNullOrEmpty(tailTransitionKind)
                                && (tailTransitionKind.StartsWith(WelvoVan.Models.TransitionKind.Bezier, StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(tailTransitionKind, WelvoVan.Models.TransitionKind.Rotate, StringComparison.OrdinalIgnoreCase))
                                ? tailTransitionKind
                                : null;
                        }
                    }
                    else
                    {
                        // Plain fades apply only when there is no overlap. The fade-in window is
                        // [Start, Start+FadeIn) and the fade-out window is (End-FadeOut, End].
                        // Example: with a 2 s fade-in, 0.5 s into the clip gives 0.25 before
                        // easing. The durations are checked positive, so the divisions are
                        // defined.
                        if (clip.FadeInDuration > TimeSpan.Zero && playhead >= clip.StartTime && playhead < clip.StartTime + clip.FadeInDuration)
                        {
                            transitionType = clip.FadeInTransition;
                            double epSpan = (playhead - clip.StartTime).TotalSeconds;
                            double fdSpanSec = clip.FadeInDuration.TotalSeconds;
                            easedProgress = EvaluateEasing(Math.Clamp(epSpan / fdSpanSec, 0, 1), clip.FadeInEasing);
                            isTailOut = false;
                        }
                        else if (clip.FadeOutDuration > TimeSpan.Zero && playhead > clip.EndTime - clip.FadeOutDuration && playhead <= clip.EndTime)
                        {
                            transitionType = clip.FadeOutTransition;
                            double epSpan = (playhead - (clip.EndTime - clip.FadeOutDuration)).TotalSeconds;
                            double fdSpanSec = clip.FadeOutDuration.TotalSeconds;
                            easedProgress = EvaluateEasing(Math.Clamp(epSpan / fdSpanSec, 0, 1), clip.FadeOutEasing);
                            isTailOut = true;
                        }
                    }

                    // opacityMultiplier is the linear, kind-specific carry.
                    // envelopeOpacityMultiplier is a separate constant-power curve passed on as
                    // envelopeOpacity.
                    double opacityMultiplier = 1.0;
                    double envelopeOpacityMultiplier = 1.0;
                    if (isCrossfade)
                    {
                        if (isHeadIn)
                        {
                            var inStart = clip.StartTime + clip.HeadOverlapStart;
                            var inEnd = clip.StartTime + clip.HeadOverlapEnd;
                            double rawProgress = WelvoVan.Services.TransitionMath.FractionInWindow(playhead, inStart, inEnd);
                            // Opacity uses raw progress, not eased progress. EaseInEaseOut and the
                            // dips keep the incoming clip hidden for the first half: at 0.75 progress it is
                            // (0.75-0.5)*2 = 0.5.
                            if (headIsCrossfade)
                                opacityMultiplier = rawProgress;
                            else if (string.Equals(headTransitionKind, WelvoVan.Models.TransitionKind.EaseInEaseOut, StringComparison.OrdinalIgnoreCase) || WelvoVan.Models.TransitionKind.IsDipToColour(headTransitionKind))
                                opacityMultiplier = Math.Clamp((rawProgress - 0.5) * 2.0, 0.0, 1.0);
                            // Constant-power envelope on the overlap region.
                            envelopeOpacityMultiplier = Math.Sin(rawProgress * Math.PI * 0.5);
                        }
                        // Tail carry depends on the kind. A crossfade gives 1-p. EaseInEaseOut and
                        // the dips give 1-2p, which is 0 by halfway, so p=0.25 gives 0.5. Rotate
                        // holds full until p=0.6, and p=0.8 gives 0.5. Any other kind keeps 1.
                        // When the head window is also active, the two carries multiply.
                        if (isInTailOverlap)
                        {
                            var outStart = clip.StartTime + clip.TailOverlapStart;
                            var outEnd = clip.StartTime + clip.TailOverlapEnd;
                            double rawProgress = WelvoVan.Services.TransitionMath.FractionInWindow(playhead, outStart, outEnd);
                            bool tailIsCrossfade = IsCrossfadeKind(tailTransitionKind);
                            double tailCarry = 1.0;
                            if (tailIsCrossfade)
                                tailCarry = Math.Clamp(1.0 - rawProgress, 0.0, 1.0);
                            else if (string.Equals(tailTransitionKind, WelvoVan.Models.TransitionKind.EaseInEaseOut, StringComparison.OrdinalIgnoreCase) || WelvoVan.Models.TransitionKind.IsDipToColour(tailTransitionKind))
                                tailCarry = Math.Clamp(1.0 - rawProgress * 2.0, 0.0, 1.0);
                            else if (string.Equals(tailTransitionKind, WelvoVan.Models.TransitionKind.Rotate, StringComparison.OrdinalIgnoreCase))
                                tailCarry = Math.Clamp((1.0 - rawProgress) / 0.4, 0.0, 1.0);
                            opacityMultiplier = isHeadIn ? opacityMultiplier * tailCarry : tailCarry;
                            // Constant-power tail fade: Cos(p * PI/2) goes 1 -> 0.
                            envelopeOpacityMultiplier = Math.Min(envelopeOpacityMultiplier, Math.Cos(rawProgress * Math.PI * 0.5));
                        }
                    }

                    // Outside overlaps, the fade factor comes from ComputeClipFadeFactor, and the
                    // linear factor drives a sine envelope that stays 0 at 0.
                    // IsCrossfadeKind(null) is true, so when no fade is active the computed factor
                    // is kept. For other kinds, the factor is 1, except a Rotate fade-out, which
                    // uses (1-eased)/0.4.
                    double clipFadeFactor = isCrossfade ? 1.0 : ComputeClipFadeFactor(clip, playhead);
                    if (!isCrossfade)
                    {
                        double rawFadeCarry = ComputeClipFadeFactorLinear(clip, playhead);
                        envelopeOpacityMultiplier = rawFadeCarry <= 0.0 ? 0.0
                            : Math.Sin(Math.Clamp(rawFadeCarry, 0.0, 1.0) * Math.PI * 0.5);
                        if (!IsCrossfadeKind(transitionType) && !WelvoVan.Models.TransitionKind.IsDipToColour(transitionType))
                        {
                            if (string.Equals(transitionType, WelvoVan.Models.TransitionKind.Rotate, StringComparison.OrdinalIgnoreCase) & isTailOut)
                                clipFadeFactor = Math.Clamp((1.0 - easedProgress) / 0.4, 0.0, 1.0);
                            else
                                clipFadeFactor = 1.0;
                        }
                    }

                    // This product is the layer's drawn opacity. Example: clip opacity 0.8 with a
                    // crossfade carry of 0.5 gives 0.4.
                    double renderOpacity = clip.Opacity * opacityMultiplier * clipFadeFactor;

                    // Prioritize higher tracks (lower index).
                    // Use MaxPreviewLayers as stride for correct bounds regardless of trackCount.
                    int trackPriorityBonus = (Math.Max(expandedTracks.Count, MaxPreviewLayers) - originalTrackIndex) * MaxPreviewLayers;
                    bool isRotateOverlap = (isInTailOverlap && string.Equals(tailTransitionKind, WelvoVan.Models.TransitionKind.Rotate, StringComparison.OrdinalIgnoreCase))
                        || (isHeadIn && string.Equals(headTransitionKind, WelvoVan.Models.TransitionKind.Rotate, StringComparison.OrdinalIgnoreCase));
                    // During a Rotate overlap, the outgoing tail clip sits above the incoming one
                    // (2 vs 1). Otherwise the incoming head clip gets 2, a clip on the alternate
                    // layer gets 1, and the rest get 0.
                    int clipPriority = isRotateOverlap
                        ? trackPriorityBonus + (isInTailOverlap ? 2 : isHeadIn ? 1 : layerIndex == alternateLayerIndex ? 1 : 0)
                        : trackPriorityBonus + (isHeadIn ? 2 : layerIndex == alternateLayerIndex ? 1 : 0);

                    adjustmentTargets.TryGetValue(clip, out AdjustmentTargetData? adjustmentTarget);
                    double envelopeOpacity = clip.Opacity * envelopeOpacityMultiplier;

                    // The first video clip drawn, in track order, sets the layer whose source and
                    // seek offset are copied into the preview below.
                    if (activeVideoLayerIndex < 0 && clip.MediaItem != null && clip.MediaItem.Type == MediaType.Video && clip.ContainsTime(playhead))
                        activeVideoLayerIndex = layerIndex;

                    PopulatePreviewLayer(layerIndex, clip, renderOpacity, clipPriority, playhead, isPlayingUpdate, transitionType, easedProgress, isTailOut, adjustmentTarget, envelopeOpacity, isCrossfade, track.NestHost);
                    // The layer is marked after it is populated, so later tracks that prefer it
                    // fall back to their alternate.
                    occupiedLayers.Add(layerIndex);
                }

                // Preload imagery for the next 4 seconds of upcoming clips to ensure smooth playback.
                for (int ckI = 0; ckI < visibleClips.Count; ckI++)
                {
                    var clip = visibleClips[ckI];
                    if (clip.IsGraphic) continue;
                    if (clip.MediaItem == null) continue;
                    if (!(clip.StartTime > playhead && clip.StartTime <= playhead + TimeSpan.FromSeconds(4))) continue;
                    if (clip.MediaItem.Type == MediaType.Image && !string.IsNullOrEmpty(clip.MediaItem.FilePath))
                    {
                        PreloadImageAsync(ResolveImagePreviewSource(clip.MediaItem), null);
                    }
                    else if (clip.MediaItem.Type == MediaType.Video)
                    {
                        int nextClipLayerIndex = ckI < layerLists.Length ? layerLists[ckI] : preferredLayerIndex;
                        if (nextClipLayerIndex < 0 || nextClipLayerIndex >= layerCount) continue;
                        if (nextUriLayerOccupied.Contains(nextClipLayerIndex)) continue;
                        var layer = Preview.VisualLayers[nextClipLayerIndex];
                        string effectiveUri = GetEffectiveVideoSource(clip);
                        // The source and offset are written only when either differs, so a
                        // repeated tick leaves the queued source untouched.
                        if (layer.NextVideoSourceUri != effectiveUri || layer.NextVideoSeekOffset != clip.SourceStartTime)
                        {
                            layer.NextVideoSourceUri = effectiveUri;
                            layer.NextVideoSeekOffset = clip.SourceStartTime;
                        }
                        nextUriLayerOccupied.Add(nextClipLayerIndex);
                    }
                }
            }

            // Clear NextVideoSourceUri from layers that won't have a clip in the preload window
            for (int layerIndex = 0; layerIndex < layerCount; layerIndex++)
            {
                // Layers with no queued upcoming video this tick have any leftover next source
                // cleared.
                if (nextUriLayerOccupied.Contains(layerIndex)) continue;
                var layer = Preview.VisualLayers[layerIndex];
                if (layer.NextVideoSourceUri != null)
                {
                    layer.NextVideoSourceUri = null;
                    layer.NextVideoSeekOffset = TimeSpan.Zero;
                }
            }

            // When playback is paused (or nothing is on screen), clear layers that still have
            // content but no active clip at the current playhead position. While playing, such
            // a layer is hidden first and reset on the following idle frame.
            for (int layerIndex = 0; layerIndex < layerCount; layerIndex++)
            {
                // A layer counts as holding content if its tracked flag is set or it is still
                // active.
                bool hasVisualContent = _previewLayersWithContent[layerIndex] || Preview.VisualLayers[layerIndex].IsActive;
                if (!occupiedLayers.Contains(layerIndex) && hasVisualContent)
                {
                    // When paused or with nothing on screen, a stale layer resets at once. While
                    // playing, its first idle tick hides it by setting opacity to 0, and a
                    // following idle tick resets it, provided its idle count has reached 2. The
                    // counter is cleared whenever the layer is drawn again.
                    if (!Preview.IsPlaying || !anyActiveClipOnScreen)
                    {
                        _idleFramesPerLayer[layerIndex] = 0;
                        _previewLayersWithContent[layerIndex] = false;
                        Preview.VisualLayers[layerIndex].Reset();
                    }
                    else
                    {
                        _idleFramesPerLayer[layerIndex]++;
                        if (_idleFramesPerLayer[layerIndex] >= 1 && layerIndex < Preview.VisualLayers.Count)
                            Preview.VisualLayers[layerIndex].Opacity = 0;
                        if (_idleFramesPerLayer[layerIndex] >= 2)
                        {
                            _idleFramesPerLayer[layerIndex] = 0;
                            if (TimelineDebugLogger.Enabled)
                                TimelineDebugLogger.Log(TimelineDebugLogger.Previewing, $"idle-clear layer={layerIndex} playhead={playhead.TotalSeconds:F3}s");
                            _previewLayersWithContent[layerIndex] = false;
                            Preview.VisualLayers[layerIndex].Reset();
                        }
                    }
                }
                else if (occupiedLayers.Contains(layerIndex))
                {
                    _idleFramesPerLayer[layerIndex] = 0;
                    if (TimelineDebugLogger.Enabled && !_previewLayersWithContent[layerIndex] && layerIndex < Preview.VisualLayers.Count)
                    {
                        var vl = Preview.VisualLayers[layerIndex];
                        if (vl != null && !vl.IsVideo)
                            TimelineDebugLogger.Log(TimelineDebugLogger.Previewing, $"layer-occ layer={layerIndex} playhead={playhead.TotalSeconds:F3}s {PreviewDiagnostics.DescribeLayer(vl)}");
                    }
                }
            }

            // Recompute the native engine predicate, with a signature gate so segments are
            // only rebuilt when the composition actually changed.
            bool nativeEnabled = Preview.UseNativeEngine && Preview.NativeEngineAvailable;
            bool nativeEngageableThisTick = false;

            // Three signatures gate the work. A structure change rebuilds segments and starts
            // background pre-decoding, which has its own signature guard. A visual-only change
            // rebuilds segments only when paused or when ShouldRefreshNativeSignature agrees. That
            // check is skipped while a user scrub is pending and earlier signatures and segments
            // exist.
            if (nativeEnabled)
            {
                nativeEngageableThisTick = NativeEngageableAt(playhead);
                string sig = NativeStructureSignature();
                string vsig = NativeVisualSignature();
                bool structureChanged = sig != _lastNativeSignature;
                if (structureChanged)
                {
                    _lastNativeSignature = sig;
                    _lastNativeCombinedSignature = sig + "||vis||" + vsig;
                    Preview.NativeSegments = BuildNativeSegments();
                    // Background-decode the segments into the cache, only on a structure rebuild.
                    if (sig != _lastNativePreDecodeSignature)
                    {
                        _lastNativePreDecodeSignature = sig;
                        TimelinePreDecodeCache.Instance.PreDecodeSegments(Preview.NativeSegments);
                    }
                    if (TimelineDebugLogger.Enabled)
                    {
                        _nativeLastLoggedCombinedSignature = _lastNativeCombinedSignature;
                        TimelineDebugLogger.Log(TimelineDebugLogger.Previewing, $"native-structure-rebuild: playhead={playhead.TotalSeconds:F3}s segments={Preview.NativeSegments?.Count ?? 0} sigLen={sig.Length}");
                    }
                }
                else if (string.IsNullOrEmpty(_lastNativeCombinedSignature) || Preview.NativeSegments == null || !Preview.IsUserScrubPending)
                {
                    // Visual-signature refresh: rebuild only when animated visuals changed.
                    if (!Preview.IsPlaying || ShouldRefreshNativeSignature())
                    {
                        if (vsig != _lastNativeVisualSignature)
                        {
                            if (nativeEngageableThisTick)
                            {
                                // Segments are rebuilt only if the engine can engage this tick,
                                // and the signature is stored only with them, so a change made
                                // while it cannot engage is rebuilt once it can.
                                _lastNativeVisualSignature = vsig;
                                _lastNativeCombinedSignature = sig + "||vis||" + vsig;
                                Preview.NativeSegments = BuildNativeSegments();
                            }
                            if (TimelineDebugLogger.Enabled)
                                TimelineDebugLogger.Log(TimelineDebugLogger.Previewing, $"native-visual-refresh: playhead={playhead.TotalSeconds:F3}s engageable={nativeEngageableThisTick}");
                        }
                    }
                }
            }

            // On any change of engage state, the content flags are cleared and the engaged flag is
            // published. Segments are built first if the engine engages with none ready.
            if (nativeEngageableThisTick != _lastNativeEngageState)
            {
                _lastNativeEngageState = nativeEngageableThisTick;
                Array.Clear(_previewLayersWithContent, 0, _previewLayersWithContent.Length);
                if (nativeEngageableThisTick && Preview.NativeSegments == null)
                {
                    Preview.NativeSegments = BuildNativeSegments();
                }
                Preview.NativeEngineEngaged = nativeEngageableThisTick;
                if (TimelineDebugLogger.Enabled)
                {
                    string engageMessage = !nativeEngageableThisTick
                        ? $"native-engine-disengaged: playhead={playhead.TotalSeconds:F3}s"
                        : $"native-engine-engaged: playhead={playhead.TotalSeconds:F3}s segments={Preview.NativeSegments?.Count ?? 0}";
                    TimelineDebugLogger.Log(TimelineDebugLogger.Previewing, engageMessage);
                }
            }

            // The first audio clip at the playhead, in unmuted-track order, drives audio. Its
            // audio mute is applied below as zero volume rather than by skipping it.
            TimelineClip? activeAudioClip = expandedTracks
                .Where(t => !t.IsMuted)
                .SelectMany(t => t.Clips)
                .Where(c => c.IsAudioClip && c.ContainsTime(playhead))
                .FirstOrDefault();

            // If no video clip was placed this tick, the code uses the first layer that is both
            // active and video, if there is one.
            var activeVisualLayer = activeVideoLayerIndex >= 0 && activeVideoLayerIndex < layerCount
                ? Preview.VisualLayers[activeVideoLayerIndex]
                : Preview.VisualLayers.FirstOrDefault(l => l.IsActive && l.IsVideo);

            if (activeVisualLayer != null)
            {
                Preview.HasActiveVideo = true;
                Preview.VideoSeekOffset = activeVisualLayer.VideoSeekOffset;
                Preview.VideoSourceUri = activeVisualLayer.VideoSourceUri;
            }
            else
            {
                Preview.HasActiveVideo = false;
                Preview.VideoSourceUri = null;
                Preview.VideoSeekOffset = TimeSpan.Zero;
            }

            Preview.HasActiveMedia = anyActiveClipOnScreen || activeAudioClip != null;
            Preview.HasActiveVisual = anyActiveClipOnScreen;
            // The label shows the on-screen clip's name, then the audio clip's name, then the
            // no-visual text.
            Preview.ActiveClipName = anyActiveClipOnScreen ? firstActiveClipName : (activeAudioClip != null ? activeAudioClip.Name : Strings.LABEL_NO_VISUAL);

            if (activeAudioClip != null && activeAudioClip.MediaItem != null && !string.IsNullOrEmpty(activeAudioClip.MediaItem.FilePath))
            {
                Preview.HasActiveAudio = true;
                Preview.AudioSourceUri = activeAudioClip.MediaItem.FilePath;
                Preview.AudioSeekOffset = activeAudioClip.GetSourceOffset(playhead);
                // A clip speed that is not positive counts as 1 before scaling by playback speed,
                // so 2.0 at 0.5 playback gives 1.0. Volume is the clip volume times its fade
                // factor, or 0 when audio-muted.
                Preview.AudioSpeed = (activeAudioClip.Speed > 0 ? activeAudioClip.Speed : 1.0) * PlaybackSpeed;
                double audioFade = ComputeClipFadeFactor(activeAudioClip, playhead);
                Preview.AudioVolume = activeAudioClip.IsAudioMuted ? 0.0 : activeAudioClip.Volume * audioFade;
            }
            else
            {
                Preview.HasActiveAudio = false;
                Preview.AudioSourceUri = null;
                Preview.AudioSeekOffset = TimeSpan.Zero;
                Preview.AudioSpeed = 1.0;
                Preview.AudioVolume = 1.0;
            }

            // Called after every audio property above is set for this tick.
            PushAudioSnapshot(playhead, false);

            if (TimelineDebugLogger.Enabled)
            {
                var comp = PreviewDiagnostics.CompositionSignature(Preview);
                TimelineDebugLogger.LogChanged(TimelineDebugLogger.Previewing, "preview-composition", comp, 400,
                    () => $"at={PreviewDiagnostics.FormatTime(playhead)} {comp}");
            }

            // Receives the same canvas size, with the same fallback, that the adjustments used.
            Evaluate3DSpaceViewport(playhead, adjPreviewW, adjPreviewH);
        }
        finally
        {
            // The flag is cleared before notifying.
            Preview.IsUpdatingLayers = false;
            Preview.NotifyLayersUpdated();
        }
    }

    /// <summary>
    /// An empty kind counts as a plain crossfade, as do the menu's Fade and the timeline's Cross
    /// Dissolve; the kinds are compared ignoring case, as the other kinds of the preview are.
    /// </summary>
    private static bool IsCrossfadeKind(string? kind) => string.IsNullOrEmpty(kind)
        || string.Equals(kind, WelvoVan.Models.TransitionKind.Crossfade, StringComparison.OrdinalIgnoreCase)
        || string.Equals(kind, WelvoVan.Models.TransitionKind.Fade, StringComparison.OrdinalIgnoreCase)
        || string.Equals(kind, WelvoVan.Models.TransitionKind.CrossDissolve, StringComparison.OrdinalIgnoreCase);
}
