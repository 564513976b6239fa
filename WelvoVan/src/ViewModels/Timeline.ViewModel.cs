/*
 * Trims clips at the playhead and closes the gaps such edits leave, with full undo. TrimStart and
 * TrimEnd take their clips from ResolveClipsUnderPlayhead and cut each one at the playhead. If
 * RippleDeleteActive is set, they shift the later clips on the same track at once. If it is not,
 * they store a PendingRippleSession in pendingRipple, and ExecuteRippleDelete consumes and runs it
 * later. Each trim gathers its undo actions into one compound entry with a marker restore, then
 * refreshes overlaps, timeline duration and change notifications. ClearLastSpace resets both
 * stored fields, spaceSnapshot and pendingRipple.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Windows;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.ViewModels;
using WelvoVan.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelvoVan.ViewModels
{
    public partial class TimelineViewModel
    {
        public void RegisterCreatedSpace(TimelineSpaceSnapshot snapshot)
        {
            // Only a non-null snapshot holding at least one space replaces the stored one; a null
            // or empty snapshot leaves the earlier value in place rather than clearing it.
            if (snapshot != null && snapshot.Spaces.Count > 0)
                spaceSnapshot = snapshot;
        }

        public void ClearLastSpace()
        {
            // Clearing both fields means HasGapAtPlayhead turns false and a following
            // ExecuteRippleDelete only logs.
            spaceSnapshot = null;
            pendingRipple = null;
        }

        public void DeleteSelectedClipWithRipple()
        {
            // Only selected clips that are not locked count; with none, the method returns before
            // the ripple toggle is touched.
            var hasSelection = Tracks
                .SelectMany(t => t.Clips)
                .Where(c => c.IsSelected && !c.IsLocked)
                .ToList()
                .Count > 0;
            if (!hasSelection) return;

            // The session toggle is set for the delete alone; the finally restores its old value
            // even if the delete throws.
            var previous = IsRippleDeleteEnabled;
            try
            {
                IsRippleDeleteEnabled = true;
                DeleteSelectedClip();
            }
            finally
            {
                IsRippleDeleteEnabled = previous;
            }
        }

        [RelayCommand]
        public void ExecuteRippleDelete()
        {
            // Playback stops and snap hysteresis resets before any clip is moved.
            if (IsPlaying) IsPlaying = false;
            ResetSnapHysteresis();
            if (pendingRipple != null && pendingRipple.Operations.Count > 0)
            {
                var session = pendingRipple;
                // The field is cleared before the session runs, so a stored plan runs at most
                // once; calling again with nothing new stored only logs.
                pendingRipple = null;
                ExecuteRippleSession(session, recordUndo: true);
            }
            else
            {
                AppLogger.LogInfo(localXaml.UI_ViewModel_Timeline__No_ca, LogCategory);
            }
        }
        
        [RelayCommand]
        public void RippleDeleteGapAtPlayhead()
        {
            ExecuteRippleDelete();
        }
        
        /// <summary>
        /// Depends only on whether a stored plan has operations, not on where the playhead is now.
        /// </summary>
        public bool HasGapAtPlayhead => pendingRipple != null && pendingRipple.Operations.Count > 0;

        public bool HasAnyGapToClose()
        {
            return HasGapAtPlayhead;
        }
        
        /// <summary>
        /// These three properties return the generated command objects under playhead-oriented
        /// names, so binding to either name reaches the same command.
        /// </summary>
        public IRelayCommand SplitAtPlayheadCommand => SplitClipAtPlayheadCommand;

        public IRelayCommand TrimStartAtPlayheadCommand => TrimStartCommand;

        public IRelayCommand TrimEndAtPlayheadCommand => TrimEndCommand;

        [RelayCommand]
        public void TrimStart(TimelineClip target = null)
        {
            if (IsPlaying) IsPlaying = false;
            var clips = ResolveClipsUnderPlayhead(target);

            if (clips.Count == 0)
            {
                AppLogger.LogWarning($"No clip found under playhead at {PlayheadPosition}.", LogCategory);
                return;
            }

            var actions = new List<IUndoableAction>();
            var markerSnapshot = MarkerState.Capture(Markers);

            foreach (var clip in clips)
            {
                var offset = PlayheadPosition - clip.StartTime;
                // A cut within 0.033s of either end is skipped. For example, with a clip starting
                // at 10s and the playhead at 10.02s, the offset is 0.02s and the clip is left as
                // it is.
                if (offset.TotalSeconds < 0.033) continue;
                if ((clip.Duration - offset).TotalSeconds < 0.033) continue;

                var oldStart = clip.StartTime;
                var oldDuration = clip.Duration;
                var oldSourceStart = clip.SourceStartTime;
                // The trim moves or rescales the clip's keys; undo puts them back from this.
                var keysBefore = ClipSnapshot.Capture(clip);
                var speed = clip.Speed > 0 ? clip.Speed : 1.0;
                // The timeline offset is scaled by speed to get source time. A 2s cut on a clip at
                // speed 2 advances the source by 4s, and a speed of zero or less counts as 1.
                var sourceOffset = TimeSpan.FromSeconds(offset.TotalSeconds * speed);

                // A reversed clip plays its source window backwards, so its head is the window's end
                // and the source start stays.
                if (!clip.IsReversed) clip.SourceStartTime += sourceOffset;
                clip.Duration -= offset;
                // Keys are rippled by the timeline offset in seconds, not by the source offset.
                clip.RippleKeyframesStartTrim(offset.TotalSeconds);

                var shifted = new List<(TimelineClip Clip, TimeSpan FromStart, TimeSpan ToStart)>();

                // The track is the one that holds the clip, or else a video track with the same
                // index; if neither exists, StartTime is never changed and no ripple plan is made.
                var isVideo = Tracks.FirstOrDefault(t => t.Clips.Contains(clip))
                              ?? Tracks.FirstOrDefault(t => t.IsVideo && t.TrackIndex == clip.TrackIndex);

                if (isVideo != null)
                {
                    // This runs after the duration cut but before StartTime moves. Of the clips
                    // DoesOverlap matches, the one ending latest becomes the anchor.
                    var overlapped = isVideo.Clips
                        .Where(c => clip.DoesOverlap(c))
                        .OrderByDescending(c => c.EndTime)
                        .FirstOrDefault();

                    var hasPairCrossfade = false;
                    var pairDuration = TimeSpan.Zero;
                    string pairTransition = null;
                    string pairEasing = null;
                    if (overlapped != null)
                    {
                        // A tail crossfade on the anchor wins over a head crossfade on the trimmed
                        // clip; the span between overlap end and start becomes the crossfade
                        // length.
                        if (overlapped.TailOverlapEnd > overlapped.TailOverlapStart)
                        {
                            hasPairCrossfade = true;
                            pairDuration = overlapped.TailOverlapEnd - overlapped.TailOverlapStart;
                            pairTransition = overlapped.TailCrossfadeTransition;
                            pairEasing = overlapped.TailCrossfadeEasing;
                        }
                        else if (clip.HeadOverlapEnd > clip.HeadOverlapStart)
                        {
                            hasPairCrossfade = true;
                            pairDuration = clip.HeadOverlapEnd - clip.HeadOverlapStart;
                            pairTransition = clip.HeadCrossfadeTransition;
                            pairEasing = clip.HeadCrossfadeEasing;
                        }
                    }

                    // EndTime here reflects the shortened duration with the old start, so
                    // neighbours are the clips starting at or after the clip's new end.
                    var neighbors = isVideo.Clips
                        .Where(c => c.StartTime >= clip.EndTime)
                        .OrderBy(c => c.StartTime)
                        .ToList();

                    // Unlike neighbors, this list also holds the trimmed clip itself, which the gap
                    // close moves back first. The pending plan keeps its own list, apart from the
                    // one the ripple loop walks.
                    var clipsToMove = isVideo.Clips
                        .Where(c => c == clip || c.StartTime >= clip.EndTime)
                        .OrderBy(c => c.StartTime)
                        .ToList();

                    var plan = new TimelineViewModel.PendingRippleSession
                    {
                        Description = $"Ripple Drag Trim '{clip.Name}' Start"
                    };

                    if (clipsToMove.Count > 0)
                    {
                        // With a crossfade, the target is the anchor's end minus its length. For
                        // example, an anchor ending at 9s with a 1s crossfade gives a target of
                        // 8s, so the pair overlaps again. With no crossfade the target is the
                        // anchor's end, or the old start when there is no anchor, clamped at zero.
                        var desiredStart = (hasPairCrossfade && overlapped != null && pairDuration > TimeSpan.Zero)
                            ? overlapped.EndTime - pairDuration
                            : overlapped?.EndTime ?? oldStart;
                        if (desiredStart < TimeSpan.Zero) desiredStart = TimeSpan.Zero;
                        plan.Operations.Add(new TimelineViewModel.PendingRippleOperation
                        {
                            Kind = RippleOperationKind.CloseGapToAnchor,
                            TrackIndex = isVideo.TrackIndex,
                            AnchorClip = overlapped,
                            AnchorClipId = overlapped?.Id,
                            TargetTime = desiredStart,
                            ClipsToMove = clipsToMove,
                            HasCrossfade = hasPairCrossfade,
                            CrossfadeDuration = pairDuration,
                            CrossfadeTransition = pairTransition,
                            CrossfadeEasing = pairEasing
                        });
                    }

                    if (RippleDeleteActive)
                    {
                        // An immediate ripple drops any stored plan, so it cannot be run again on
                        // top of this edit.
                        pendingRipple = null;

                        foreach (var neighbor in neighbors)
                        {
                            var fromStart = neighbor.StartTime;
                            var toStart = fromStart - offset;
                            // Neighbours move left by the cut and are clamped at zero, so a move
                            // that would go below zero is recorded with its clamped target.
                            if (toStart < TimeSpan.Zero) toStart = TimeSpan.Zero;
                            shifted.Add((neighbor, fromStart, toStart));
                            neighbor.StartTime = toStart;
                        }

                        // The clip keeps its old start, so the removed head is closed at once.
                        // With start 10s, duration 5s and the playhead at 12s, the clip now runs
                        // from 10s to 13s and later clips move 2s left.
                        clip.StartTime = oldStart;
                        // With the numbers above, markers between 13s and 15s are shifted by 2s.
                        ShiftMarkersForRipple(oldStart + oldDuration - offset, oldStart + oldDuration, offset.TotalSeconds);
                    }
                    else
                    {
                        // Without ripple, the clip starts at the playhead, so the remaining
                        // footage stays where it was and a gap is left before it. The plan stored
                        // below can close that gap later.
                        clip.StartTime = PlayheadPosition;
                        // An empty plan is passed as null rather than as a session with no
                        // operations.
                        RegisterPendingRipple(plan.Operations.Count > 0 ? plan : null);
                    }
                }

                // The ripple undo action is used only when neighbours were actually moved;
                // otherwise a plain trim action records start, duration and source start.
                if (RippleDeleteActive && shifted.Count > 0)
                    actions.Add(new TrimClipWithRippleAction(this, clip, oldStart, clip.StartTime, oldDuration, clip.Duration, oldSourceStart, clip.SourceStartTime, shifted));
                else
                    actions.Add(new TrimClipAction(this, clip, oldStart, clip.StartTime, oldDuration, clip.Duration, oldSourceStart, clip.SourceStartTime));

                // The key snapshot taken before the trim, paired with one taken now, lets undo
                // restore rescaled or moved keys apart from the timing values.
                actions.Add(new ModifyClipFullStateAction(clip, keysBefore, ClipSnapshot.Capture(clip), NotifyClipModified));
                RecordIfAnyInto(actions, ReconcileModifiersAfterSpanEdit(clip));
                AppLogger.LogInfo($"Trimmed start of clip '{clip.Name}' by {offset.TotalSeconds:0.000}s.", LogCategory);
                clip.UpdateStartThumbnailAsync();
            }

            // All clips trimmed in this call undo as one step, together with restoring the markers
            // captured before the loop.
            RecordCompound(actions, "Trim Start(s)", BuildMarkerRestoreAction(markerSnapshot));
            UpdateOverlaps();
            UpdateTimelineDuration();
            NotifyClipModified();
        }

        [RelayCommand]
        public void TrimEnd(TimelineClip target = null)
        {
            if (IsPlaying) IsPlaying = false;
            var clips = ResolveClipsUnderPlayhead(target);

            if (clips.Count == 0)
            {
                AppLogger.LogWarning($"No clip found under playhead at {PlayheadPosition}.", LogCategory);
                return;
            }

            var actions = new List<IUndoableAction>();
            var markerSnapshot = MarkerState.Capture(Markers);

            foreach (var clip in clips)
            {
                // The offset becomes the new duration and the rest is cut. For example, start 10s,
                // duration 5s and playhead 12s give a 2s duration and a 3s cut; both must be at
                // least 0.033s.
                var offset = PlayheadPosition - clip.StartTime;
                var remainingDuration = clip.Duration - offset;
                if (offset.TotalSeconds < 0.033) continue;
                if (remainingDuration.TotalSeconds < 0.033) continue;

                var oldStart = clip.StartTime;
                var oldDuration = clip.Duration;
                var oldSourceStart = clip.SourceStartTime;
                // The trim moves or rescales the clip's keys; undo puts them back from this.
                var keysBefore = ClipSnapshot.Capture(clip);

                // TrimEnd keeps the part before the playhead as the new duration. Motion keys are
                // rescaled to fit, and SourceStartTime stays as it was, unless the clip is reversed:
                // then its tail plays the window's start, which moves on by the cut.
                clip.SetDurationWithMotionKeyRescale(offset);
                // For a reversed clip, the source start moves by the cut length times speed. A 3s
                // cut at speed 1 advances it by 3s.
                if (clip.IsReversed) clip.SourceStartTime += TimeSpan.FromSeconds(remainingDuration.TotalSeconds * (clip.Speed > 0 ? clip.Speed : 1.0));
                var trimEndTime = clip.EndTime;

                var shifted = new List<(TimelineClip Clip, TimeSpan FromStart, TimeSpan ToStart)>();

                var isVideo = Tracks.FirstOrDefault(t => t.Clips.Contains(clip))
                              ?? Tracks.FirstOrDefault(t => t.IsVideo && t.TrackIndex == clip.TrackIndex);

                if (isVideo != null)
                {
                    // After the cut, the anchor is the first clip starting at or after the clip's
                    // new end, that is, the next clip.
                    var overlapped = isVideo.Clips
                        .Where(c => c.StartTime >= clip.EndTime)
                        .OrderBy(c => c.StartTime)
                        .FirstOrDefault();

                    var hasPairCrossfade = false;
                    var pairDuration = TimeSpan.Zero;
                    string pairTransition = null;
                    string pairEasing = null;
                    if (overlapped != null)
                    {
                        // A tail crossfade on the trimmed clip wins over a head crossfade on the
                        // next clip.
                        if (clip.TailOverlapEnd > clip.TailOverlapStart)
                        {
                            hasPairCrossfade = true;
                            pairDuration = clip.TailOverlapEnd - clip.TailOverlapStart;
                            pairTransition = clip.TailCrossfadeTransition;
                            pairEasing = clip.TailCrossfadeEasing;
                        }
                        else if (overlapped.HeadOverlapEnd > overlapped.HeadOverlapStart)
                        {
                            hasPairCrossfade = true;
                            pairDuration = overlapped.HeadOverlapEnd - overlapped.HeadOverlapStart;
                            pairTransition = overlapped.HeadCrossfadeTransition;
                            pairEasing = overlapped.HeadCrossfadeEasing;
                        }
                    }

                    // Neighbours are every clip starting after the trimmed clip's start, including
                    // any that begin inside the part just cut away.
                    var neighbors = isVideo.Clips
                        .Where(c => c.StartTime > clip.StartTime)
                        .OrderBy(c => c.StartTime)
                        .ToList();

                    var plan = new TimelineViewModel.PendingRippleSession
                    {
                        Description = $"Ripple Drag Trim '{clip.Name}' End"
                    };

                    // The stored plan anchors on the trimmed clip itself and targets its new end.
                    if (neighbors.Count > 0)
                    {
                        plan.Operations.Add(new TimelineViewModel.PendingRippleOperation
                        {
                            Kind = RippleOperationKind.CloseGapToAnchor,
                            TrackIndex = isVideo.TrackIndex,
                            AnchorClip = clip,
                            AnchorClipId = clip.Id,
                            TargetTime = trimEndTime,
                            ClipsToMove = neighbors,
                            HasCrossfade = hasPairCrossfade,
                            CrossfadeDuration = pairDuration,
                            CrossfadeTransition = pairTransition,
                            CrossfadeEasing = pairEasing
                        });
                    }

                    if (RippleDeleteActive)
                    {
                        pendingRipple = null;

                        var firstNeighbor = neighbors.Count > 0 ? neighbors[0] : null;
                        if (firstNeighbor != null)
                        {
                            // ApplyCrossfadePair below also changes the neighbour; undo puts it back from this.
                            var neighborBefore = ClipSnapshot.Capture(firstNeighbor);
                            // A crossfade pulls the target back by its length. For example, a new
                            // end at 12s with a 1s crossfade gives 11s; if the next clip starts at
                            // 15s, the shift is 4s, and neighbours at 15s and 20s move to 11s and
                            // 16s.
                            var desiredTargetStart = hasPairCrossfade && pairDuration > TimeSpan.Zero
                                ? trimEndTime - pairDuration
                                : trimEndTime;
                            if (desiredTargetStart < TimeSpan.Zero) desiredTargetStart = TimeSpan.Zero;

                            var shift = firstNeighbor.StartTime - desiredTargetStart;
                            // Nothing moves when the next clip already starts at or before the
                            // target.
                            if (shift > TimeSpan.Zero)
                            {
                                {
                                    foreach (var neighbor in neighbors)
                                    {
                                        var fromStart = neighbor.StartTime;
                                        var toStart = fromStart - shift;
                                        if (toStart < TimeSpan.Zero) toStart = TimeSpan.Zero;
                                        shifted.Add((neighbor, fromStart, toStart));
                                        neighbor.StartTime = toStart;
                                    }
                                }

                                if (hasPairCrossfade)
                                {
                                    // Each value falls back from the pair's own setting, to the
                                    // view model default, to the constant, skipping null or
                                    // whitespace at each step.
                                    var transitionValue = !string.IsNullOrWhiteSpace(pairTransition)
                                        ? pairTransition
                                        : (string.IsNullOrWhiteSpace(DefaultCrossfadeTransition)
                                            ? TimelineEditConstants.DefaultCrossfadeTransition
                                            : DefaultCrossfadeTransition);
                                    var easingValue = !string.IsNullOrWhiteSpace(pairEasing)
                                        ? pairEasing
                                        : (string.IsNullOrWhiteSpace(DefaultTransitionEasing)
                                            ? TimelineEditConstants.DefaultTransitionEasing
                                            : DefaultTransitionEasing);
                                    ApplyCrossfadePair(clip, firstNeighbor, transitionValue, easingValue);
                                    actions.Add(new ModifyClipFullStateAction(firstNeighbor, neighborBefore, ClipSnapshot.Capture(firstNeighbor), NotifyClipModified));
                                }

                                // The marker range is the gap being closed, from the target to the
                                // old start of the next clip.
                                ShiftMarkersForRipple(desiredTargetStart, desiredTargetStart + shift, shift.TotalSeconds);
                            }
                        }

                        if (shifted.Count > 0)
                            actions.Add(new TrimClipWithRippleAction(this, clip, oldStart, clip.StartTime, oldDuration, clip.Duration, oldSourceStart, clip.SourceStartTime, shifted));
                        else
                            actions.Add(new TrimClipAction(this, clip, oldStart, clip.StartTime, oldDuration, clip.Duration, oldSourceStart, clip.SourceStartTime));
                    }
                    else
                    {
                        // Without ripple, the clip keeps its cut and any gap is left to the stored
                        // plan.
                        RegisterPendingRipple(plan.Operations.Count > 0 ? plan : null);
                        actions.Add(new TrimClipAction(this, clip, oldStart, clip.StartTime, oldDuration, clip.Duration, oldSourceStart, clip.SourceStartTime));
                    }
                }
                else
                {
                    // With no track found, only the trim itself is recorded.
                    actions.Add(new TrimClipAction(this, clip, oldStart, clip.StartTime, oldDuration, clip.Duration, oldSourceStart, clip.SourceStartTime));
                }

                actions.Add(new ModifyClipFullStateAction(clip, keysBefore, ClipSnapshot.Capture(clip), NotifyClipModified));
                RecordIfAnyInto(actions, ReconcileModifiersAfterSpanEdit(clip));
                AppLogger.LogInfo($"Trimmed end of clip '{clip.Name}' by {remainingDuration.TotalSeconds:0.000}s.", LogCategory);
                clip.UpdateStartThumbnailAsync();
            }

            RecordCompound(actions, "Trim End(s)", BuildMarkerRestoreAction(markerSnapshot));
            UpdateOverlaps();
            UpdateTimelineDuration();
            NotifyClipModified();
        }

        /// <summary>
        /// Returns the clips a playhead trim acts on, so TrimStart and TrimEnd share one choice of
        /// clips.
        /// </summary>
        private List<TimelineClip> ResolveClipsUnderPlayhead(TimelineClip target)
        {
            if (target != null)
            {
                // An explicit target is used alone. If it is locked or not under the playhead, the
                // result is empty and no other clips are tried.
                if (target.IsLocked || !target.ContainsTime(PlayheadPosition))
                    return new List<TimelineClip>();
                return new List<TimelineClip> { target };
            }
            // The first choice is selected, unlocked clips on unlocked tracks under the playhead.
            var result = Tracks.Where(t => !t.IsLocked)
                .SelectMany(t => t.Clips)
                .Where(c => !c.IsLocked && c.IsSelected && c.ContainsTime(PlayheadPosition))
                .ToList();
            if (result.Count == 0)
            {
                // If no clip is selected, the choice falls back to clips under the playhead on
                // selected, unlocked tracks.
                var selectedTracks = Tracks.Where(t => t.IsSelected && !t.IsLocked).ToList();
                if (selectedTracks.Count > 0)
                    result = selectedTracks.SelectMany(t => t.Clips)
                        .Where(c => !c.IsLocked && c.ContainsTime(PlayheadPosition))
                        .ToList();
            }
            // The last fallback is every unlocked clip under the playhead on any unlocked track,
            // so a playhead over several tracks trims them all.
            if (result.Count == 0)
                result = Tracks.Where(t => !t.IsLocked).SelectMany(t => t.Clips)
                    .Where(c => !c.IsLocked && c.ContainsTime(PlayheadPosition))
                    .ToList();
            return result;
        }
    }
}
