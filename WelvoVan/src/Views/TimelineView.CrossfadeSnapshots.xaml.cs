/*
 * Static helpers that copy a clip's state into a snapshot dictionary and set crossfade transition
 * and easing on a clip's head or tail end. A private record also describes how a moved run of
 * clips related to the clip after it. Each capture helper stores a snapshot only for a non-null
 * clip not already in the dictionary, so repeated captures keep the first state recorded. The
 * apply helpers do nothing for a null clip.
 */
using System;
using System.Collections.Generic;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.Views
{
    public partial class TimelineView
    {
        /// <summary>
        /// Refers to the same array as TransitionKind.Easings.
        /// </summary>
        private static readonly string[] TransitionEasings = TransitionKind.Easings;

        private static void CaptureClipSnapshot(
            TimelineClip clip,
            Dictionary<TimelineClip, ClipSnapshot> snapshots)
        {
            if (clip is not null && !snapshots.ContainsKey(clip))
            {
                snapshots[clip] = ClipSnapshot.Capture(clip);
            }
        }

        /// <summary>
        /// Uses the same first-capture-wins rule as CaptureClipSnapshot, applied to the clip next
        /// to the edited one.
        /// </summary>
        private static void CaptureNeighbourSnapshot(
            TimelineClip neighbour,
            Dictionary<TimelineClip, ClipSnapshot> snapshots)
        {
            if (neighbour is not null && !snapshots.ContainsKey(neighbour))
            {
                snapshots[neighbour] = ClipSnapshot.Capture(neighbour);
            }
        }

        /// <summary>
        /// isHead chooses the Head or Tail pair of properties, and both transition and easing are
        /// written to that same end.
        /// </summary>
        private static void ApplyCrossfadeTransition(
            TimelineClip clip,
            bool isHead,
            string easing,
            string transition)
        {
            if (clip is null)
            {
                return;
            }

            if (isHead)
            {
                clip.HeadCrossfadeTransition = transition;
            }
            else
            {
                clip.TailCrossfadeTransition = transition;
            }

            if (isHead)
            {
                clip.HeadCrossfadeEasing = easing;
                return;
            }

            clip.TailCrossfadeEasing = easing;
        }

        private static void CaptureEasingSnapshot(
            TimelineClip clip,
            Dictionary<TimelineClip, ClipSnapshot> snapshots)
        {
            if (clip is not null && !snapshots.ContainsKey(clip))
            {
                snapshots[clip] = ClipSnapshot.Capture(clip);
            }
        }

        private static void CaptureNeighbourEasingSnapshot(
            TimelineClip neighbour,
            Dictionary<TimelineClip, ClipSnapshot> snapshots)
        {
            // Delegates so that neighbour captures follow the same null and duplicate rules as
            // CaptureEasingSnapshot.
            CaptureEasingSnapshot(neighbour, snapshots);
        }

        /// <summary>
        /// Changes only the easing and leaves that end's transition as it was.
        /// </summary>
        private static void ApplyCrossfadeEasing(
            TimelineClip clip,
            bool isHead,
            string easing)
        {
            if (clip is null)
            {
                return;
            }

            if (isHead)
            {
                clip.HeadCrossfadeEasing = easing;
                return;
            }

            clip.TailCrossfadeEasing = easing;
        }

        /// <summary>
        /// Records the link between the last clip of a moved run and the clip after it, for the
        /// track given by FromTrackIndex.
        /// </summary>
        private class PreDragFollowingClipRelationship
        {
            public int FromTrackIndex { get; set; }

            public TimelineClip LastMovedClip { get; set; }

            /// <summary>
            /// The Guids are kept alongside the clip references.
            /// </summary>
            public Guid LastMovedClipId { get; set; }

            public TimelineClip NextClip { get; set; }

            /// <summary>The still clip that follows the moved run: the next clip.</summary>
            public TimelineClip FollowerClip => NextClip;

            public Guid NextClipId { get; set; }

            /// <summary>
            /// HadCrossfade tells whether the duration, transition and easing below describe a
            /// crossfade between the two clips.
            /// </summary>
            public bool HadCrossfade { get; set; }

            public TimeSpan CrossfadeDuration { get; set; }

            public string CrossfadeTransition { get; set; }

            public string CrossfadeEasing { get; set; }

            /// <summary>
            /// WasDirectlyJoint and OriginalGap record how the two clips were spaced.
            /// </summary>
            public bool WasDirectlyJoint { get; set; }

            public TimeSpan OriginalGap { get; set; }
        }
    }
}
