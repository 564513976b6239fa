/*
 * Holds the timeline's ripple-planning pieces: colour palettes, playhead-based fade checks,
 * busy-progress forwarding and the types for pending ripple work. The two static TryTighten
 * helpers take a best candidate by ref and overwrite its delta and target time only when a new
 * distance is strictly smaller, so callers can loop over candidates and keep the closest. Pending
 * work is grouped as a session of move or insert operations, and TrackSpaceEvent describes the gap
 * a clip was released into.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Services.BackgroundRemoval;
// ReSharper disable InconsistentNaming

namespace WelvoVan.ViewModels;

public partial class TimelineViewModel : ObservableObject
{
/// <summary>
/// Splits one literal on the '∈' separator into hex colour strings.
/// </summary>
public static readonly string[] AdjustmentGroupColorPalette = "#1e3a5f∈#2d4a1e∈#3a1e4a∈#5f3a1e∈#1e4a3a∈#1e3a5f".Split('∈');

    /// <summary>
    /// Refers to the same array instance, so changing an element through either field shows up in
    /// both.
    /// </summary>
    public static readonly string[] GroupColorPalette = AdjustmentGroupColorPalette;

    /// <summary>
    /// True only when the clip is unlocked and its span contains the current playhead.
    /// </summary>
    private bool GetAutoFade(TimelineClip c) => !c.IsLocked && c.ContainsTime(PlayheadPosition);
    private bool GetManualFade(TimelineClip c) => !c.IsLocked && c.ContainsTime(PlayheadPosition);

    /// <summary>
    /// Copies only the percentage into BusyProgress and ignores the other progress data.
    /// </summary>
    private void UpdateBgProgress(BackgroundRemovalProgress p)
         => BusyProgress = p.Percent;
    
    #region ripple planning

    /// <summary>
    /// Measures the distance, via Abs, from the candidate's clip end or start (chosen by
    /// fromClipEnd) to targetEdge. A strictly smaller delta replaces BestDelta and stores
    /// candidateStart as the target. Example: end 10s, edge 9.5s, best 1s gives delta 0.5s, so the
    /// candidate wins. Ties keep the earlier one.
    /// </summary>
    private static void TryTightenRippleTarget(TimeSpan candidateStart, TimeSpan targetEdge, bool fromClipEnd, ref RippleSnapCandidate bestCandidate)
    {
        var delta = Abs((fromClipEnd ? bestCandidate.CandidateClipEnd : bestCandidate.CandidateClipStart) - targetEdge);
        if (delta < bestCandidate.BestDelta)
        {
            bestCandidate.BestDelta = delta;
            bestCandidate.TargetTime = candidateStart;
        }
    }

    /// <summary>
    /// Compares the fixed BestClipStart against each target and keeps the nearest target, with ties
    /// going to the earlier one.
    /// </summary>
    private static void TryTightenFallbackRippleTarget(TimeSpan target, ref FallbackRippleSnapCandidate bestCandidate)
    {
        var delta = Abs(bestCandidate.BestClipStart - target);
        if (delta < bestCandidate.BestDelta)
        {
            bestCandidate.BestDelta = delta;
            bestCandidate.TargetTime = target;
        }
    }

    /// <summary>Unit of pending ripple work — either move or insert.</summary>
    public class PendingRippleOperation
    {
        public RippleOperationKind Kind           { get; set; }
        public int            TrackIndex     { get; set; }

        /// <summary>For Move ops: the anchor clip being moved.</summary>
        public TimelineClip? AnchorClip      { get; set; }
        public Guid?          AnchorClipId   { get; set; }

        public TimeSpan       TargetTime     { get; set; }

        /// <summary>
        /// Starts empty rather than null, so callers can add to it right away.
        /// </summary>
        public List<TimelineClip> ClipsToMove { get; set; } = [];

        // Insert-specific crossfade info
        public bool       HasCrossfade          { get; set; }
        public TimeSpan   CrossfadeDuration     { get; set; }
        public string?    CrossfadeTransition   { get; set; }
        public string?    CrossfadeEasing       { get; set; }
    }

    /// <summary>Container for one drag/resize/ripple session.</summary>
    public class PendingRippleSession
    {
        public List<PendingRippleOperation> Operations { get; } = [];
        /// <summary>
        /// Used as the label whenever the caller does not set its own description.
        /// </summary>
        public string Description { get; set; } = "Drag timeline";
    }

    /// <summary>Event describing where a dragged clip was released relative to other clips
    /// on its (possibly new) track.</summary>
    public partial class TrackSpaceEvent
    {
        public int TrackIndex { get; set; }

        public TimeSpan SpaceStartTime { get; set; }

        public TimeSpan SpaceEndTime { get; set; }

        public Guid? PrevClipId { get; set; }
    }
    #endregion
}
