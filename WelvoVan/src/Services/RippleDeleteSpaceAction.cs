/*
 * Undoable closing of empty space on a track. A caller-supplied list of clips gets new start
 * times, and the clips on either side of the closed gap may get new crossfade settings at their
 * facing edges. Execute sets the new starts and crossfades. Undo sets the old starts and
 * crossfades and, when a snapshot was given, restores markers. Both then recompute overlaps and
 * duration and notify. Execute never touches markers; they change only on Undo.
 */
using System;
using System.Collections.Generic;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services
{
    public class RippleDeleteSpaceAction : IUndoableAction
    {
        private readonly TimelineViewModel _timeline;
        private readonly int _trackIndex;

        // Clips that were shifted left, with their before (original) and after (new) start times.
        private readonly List<(TimelineClip Clip, TimeSpan OldStart, TimeSpan NewStart)> _movedClips;

        // Adjacent-edge crossfade before/after states.
        // Each entry is (clip, transitionBefore, easingBefore, transitionAfter, easingAfter).
        private readonly (TimelineClip Clip, string? TransitionBefore, string? EasingBefore,
                          string? TransitionAfter, string? EasingAfter)? _prevCrossfade;
        /// <summary>
        /// The previous clip's crossfade is applied at its End edge and the next clip's at its
        /// Start edge. Either tuple may be null, in which case that side is left alone in both
        /// directions.
        /// </summary>
        private readonly (TimelineClip Clip, string? TransitionBefore, string? EasingBefore,
                          string? TransitionAfter, string? EasingAfter)? _nextCrossfade;

        // Marker list snapshot (before). Null when no markers needed shifting.
        private readonly List<MarkerStateEntry>? _markerBefore;

        public string Description => "Ripple Delete Space";

        public RippleDeleteSpaceAction(
            TimelineViewModel timeline,
            int trackIndex,
            List<(TimelineClip Clip, TimeSpan OldStart, TimeSpan NewStart)> movedClips,
            (TimelineClip, string?, string?, string?, string?)? prevCrossfade,
            (TimelineClip, string?, string?, string?, string?)? nextCrossfade,
            List<MarkerStateEntry>? markerBefore)
        {
            _timeline = timeline;
            _trackIndex = trackIndex;
            // The moved-clip list is kept by reference, so changes the caller makes to it
            // afterward show up in later Execute and Undo calls.
            _movedClips = movedClips;
            _prevCrossfade = prevCrossfade;
            _nextCrossfade = nextCrossfade;
            _markerBefore = markerBefore;
        }

        public void Execute()
        {
            // Apply new clip positions.
            foreach (var (clip, _, newStart) in _movedClips)
                clip.StartTime = newStart;

            // Apply new crossfade states (the clips now share the same edge zone).
            if (_prevCrossfade is var (prevClip, _, _, prevTAfter, prevEAfter)
                && !string.IsNullOrEmpty(prevTAfter))
            {
                // The after state is applied only when its transition name is non-empty, and a
                // missing easing defaults to "linear"; for example, a transition with a null
                // easing is set with "linear".
                prevClip.SetCrossfadeTransition(OverlapEdge.End, prevTAfter);
                prevClip.SetCrossfadeEasing(OverlapEdge.End, prevEAfter ?? "linear");
            }
            if (_nextCrossfade is var (nextClip, _, _, nextTAfter, nextEAfter)
                && !string.IsNullOrEmpty(nextTAfter))
            {
                nextClip.SetCrossfadeTransition(OverlapEdge.Start, nextTAfter);
                nextClip.SetCrossfadeEasing(OverlapEdge.Start, nextEAfter ?? "linear");
            }

            _timeline.UpdateOverlaps();
            _timeline.UpdateTimelineDuration();
            _timeline.NotifyClipModified();
        }

        public void Undo()
        {
            // Restore clip positions.
            foreach (var (clip, oldStart, _) in _movedClips)
                clip.StartTime = oldStart;

            // Restore crossfade states to their pre-ripple-delete values.
            if (_prevCrossfade is var (prevClip, prevTBefore, prevEBefore, _, _))
            {
                // Undo writes the before state whenever the tuple exists, turning a null
                // transition or easing into an empty string. A side that had no prior crossfade is
                // therefore reset to empty rather than skipped.
                prevClip.SetCrossfadeTransition(OverlapEdge.End, prevTBefore ?? string.Empty);
                prevClip.SetCrossfadeEasing(OverlapEdge.End, prevEBefore ?? string.Empty);
            }
            if (_nextCrossfade is var (nextClip, nextTBefore, nextEBefore, _, _))
            {
                nextClip.SetCrossfadeTransition(OverlapEdge.Start, nextTBefore ?? string.Empty);
                nextClip.SetCrossfadeEasing(OverlapEdge.Start, nextEBefore ?? string.Empty);
            }

            // Restore marker positions.
            if (_markerBefore != null)
                MarkerState.Restore(_timeline.Markers, _markerBefore);

            _timeline.UpdateOverlaps();
            _timeline.UpdateTimelineDuration();
            _timeline.NotifyClipModified();
        }
    }
}
