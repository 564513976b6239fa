/*
 * Moves selected clips one track up or down, swaps a clip with its neighbour on the same track,
 * deletes and reorders tracks, and handles track selection. Clip edits collect (clip, old track,
 * new track, old time, new time) tuples into one BatchMoveClipsAction, run it, record it with
 * UndoRedoService when one is set, then refresh the duration and raise change notifications. Track
 * reordering goes through MoveTrack, which records one MoveTrackAction per single-step move, so
 * moving several tracks leaves several undo entries. Track selection lives in each layer's
 * IsSelected flag plus the shared anchorLayer field, which range clicks read and plain or multi
 * clicks update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.ViewModels
{
    public partial class TimelineViewModel
    {
        [RelayCommand]
        public void MoveSelectedClipsUp()
        {
            // Explicitly selected clips win; SelectedClip is only a fallback when no clip has
            // IsSelected set.
            var selectedClips = Tracks.SelectMany(t => t.Clips).Where(c => c.IsSelected).ToList();
            if (selectedClips.Count == 0 && this.SelectedClip != null) selectedClips.Add(this.SelectedClip);
            if (selectedClips.Count == 0) return;

            // Groups by source track and orders them top-first, so moves[0] later belongs to the
            // topmost group that was accepted.
            var clipsByTrack = selectedClips.GroupBy(c => c.TrackIndex).OrderBy(g => g.Key).ToList();
            // If any selected clip is already on track 0, the whole command is abandoned rather
            // than moving only the other clips.
            if (clipsByTrack.Min(g => g.Key) <= 0) return;

            var moves = new List<(TimelineClip clip, int oldTrack, int newTrack, TimeSpan oldTime, TimeSpan newTime)>();
            foreach (var group in clipsByTrack)
            {
                int oldTrackIndex = group.Key;
                int newTrackIndex = oldTrackIndex - 1;
                if (newTrackIndex >= 0)
                {
                    var firstClip = group.First();
                    // Only the group's first clip is tested against the target track; a rejected
                    // group is skipped while the other groups still move.
                    if (!Tracks[newTrackIndex].CanAcceptClip(firstClip)) continue;

                    foreach (var clip in group)
                    {
                        // Start times are passed through unchanged, so clips keep their position
                        // in time and only change track.
                        moves.Add((clip, oldTrackIndex, newTrackIndex, clip.StartTime, clip.StartTime));
                    }
                }
            }

            if (moves.Count > 0)
            {
                // One batch action holds every clip, so a single undo puts all of them back on
                // their original tracks.
                var action = new BatchMoveClipsAction(this, moves);
                action.Execute();
                UndoRedoService?.Record(action); 
                // Track selection is cleared before the destination track becomes the active
                // target.
                DeselectAllTracks();
                if (moves[0].newTrack >= 0 && moves[0].newTrack < Tracks.Count) 
                    SetActiveTargetTrack(Tracks[moves[0].newTrack]);
                UpdateTimelineDuration();
                NotifyClipModified();
                NotifySelectionChanged();
                AppLogger.LogInfo($"{CoreMessages.Base.TimelineClipsMoved}{moves.Count}{CoreMessages.Base.TimelineHigherTracks}", CoreMessages.Base.TimelineTitle);
            }
        }

        [RelayCommand]
        public void MoveSelectedClipsDown()
        {
            var selectedClips = Tracks.SelectMany(t => t.Clips).Where(c => c.IsSelected).ToList();
            if (selectedClips.Count == 0 && this.SelectedClip != null) selectedClips.Add(this.SelectedClip);
            if (selectedClips.Count == 0) return;

            // Ordered bottom-first, the mirror of the upward move, so moves[0] comes from the
            // lowest source track.
            var clipsByTrack = selectedClips.GroupBy(c => c.TrackIndex).OrderByDescending(g => g.Key).ToList();
            // Abandons the whole command when any selected clip sits on the last track.
            if (clipsByTrack.Max(g => g.Key) >= Tracks.Count - 1) return;

            var moves = new List<(TimelineClip clip, int oldTrack, int newTrack, TimeSpan oldTime, TimeSpan newTime)>();
            foreach (var group in clipsByTrack)
            {
                int oldTrackIndex = group.Key;
                int newTrackIndex = oldTrackIndex + 1;
                if (newTrackIndex < Tracks.Count)
                {
                    var firstClip = group.First();
                    // As in the upward move, only the group's first clip decides whether the whole
                    // group may go to the lower track.
                    if (!Tracks[newTrackIndex].CanAcceptClip(firstClip)) continue;

                    foreach (var clip in group)
                    {
                        moves.Add((clip, oldTrackIndex, newTrackIndex, clip.StartTime, clip.StartTime));
                    }
                }
            }

            if (moves.Count > 0)
            {
                var action = new BatchMoveClipsAction(this, moves);
                action.Execute();
                UndoRedoService?.Record(action);
                DeselectAllTracks();
                if (moves[0].newTrack >= 0 && moves[0].newTrack < Tracks.Count) 
                    SetActiveTargetTrack(Tracks[moves[0].newTrack]);
                UpdateTimelineDuration();
                NotifyClipModified();
                NotifySelectionChanged();
                AppLogger.LogInfo($"{CoreMessages.Base.TimelineClipsMoved}{moves.Count}{CoreMessages.Base.TimelineLowerTracks}", CoreMessages.Base.TimelineTitle);
            }
        }

        [RelayCommand]
        public void ShuffleSelectedClipLeft()
        {
            // Prefers SelectedClip; otherwise takes the first IsSelected clip, scanning tracks in
            // order.
            var clip = SelectedClip ?? Tracks.SelectMany(t => t.Clips).FirstOrDefault(c => c.IsSelected);
            if (clip == null) return;

            var track = Tracks.FirstOrDefault(t => t.Clips.Contains(clip));
            if (track == null) return;

            // The previous clip is the one with the latest start time before this clip's start,
            // whether or not the two overlap.
            var prevClip = track.Clips
                .Where(c => c.StartTime < clip.StartTime)
                .OrderByDescending(c => c.StartTime)
                .FirstOrDefault();

            if (prevClip == null) return;

            // The gap between the two clips is kept through the swap; overlapping clips give a
            // negative value, which is clamped to zero.
            TimeSpan gap = clip.StartTime - prevClip.EndTime;
            if (gap < TimeSpan.Zero) gap = TimeSpan.Zero;

            // Example: previous clip 2s–6s, this clip starts at 10s and is 3s long. The gap is 4s,
            // this clip moves to 2s and the previous clip to 2 + 3 + 4 = 9s, so they trade places
            // with the same gap between them.
            TimeSpan newThisStart = prevClip.StartTime;
            TimeSpan newPrevStart = newThisStart + clip.Duration + gap;

            var moves = new List<(TimelineClip clip, int oldTrack, int newTrack, TimeSpan oldTime, TimeSpan newTime)>
            {
                (clip, track.TrackIndex, track.TrackIndex, clip.StartTime, newThisStart),
                (prevClip, track.TrackIndex, track.TrackIndex, prevClip.StartTime, newPrevStart)
            };

            var action = new BatchMoveClipsAction(this, moves);
            action.Execute();
            if (UndoRedoService != null) UndoRedoService.Record(action);
            // Reselects the moved clip so repeated shuffles keep acting on the same clip.
            SelectClip(clip);
            UpdateTimelineDuration();
            NotifyClipModified();
            AppLogger.LogInfo($"{CoreMessages.Base.TimelineShuffleLeft}{clip.Name}{CoreMessages.Base.TimelineOrigAppAfter}{prevClip.Name}{CoreMessages.Base.TimelineOrigEto}", CoreMessages.Base.TimelineTitle);
        }

        [RelayCommand]
        public void ShuffleSelectedClipRight()
        {
            var clip = SelectedClip ?? Tracks.SelectMany(t => t.Clips).FirstOrDefault(c => c.IsSelected);
            if (clip == null) return;

            var track = Tracks.FirstOrDefault(t => t.Clips.Contains(clip));
            if (track == null) return;

            // The next clip is the one with the earliest start time after this clip's start on the
            // same track.
            var nextClip = track.Clips
                .Where(c => c.StartTime > clip.StartTime)
                .OrderBy(c => c.StartTime)
                .FirstOrDefault();

            if (nextClip == null) return;

            // Example: this clip 2s–5s, next clip starts at 8s and is 4s long. The gap is 3s, the
            // next clip takes this clip's old start of 2s, and this clip moves to 2 + 4 + 3 = 9s.
            TimeSpan gap = nextClip.StartTime - clip.EndTime;
            if (gap < TimeSpan.Zero) gap = TimeSpan.Zero;

            TimeSpan newThisStart = clip.StartTime;
            TimeSpan newNextStart = newThisStart + nextClip.Duration + gap;

            var moves = new List<(TimelineClip clip, int oldTrack, int newTrack, TimeSpan oldTime, TimeSpan newTime)>
            {
                (clip, track.TrackIndex, track.TrackIndex, clip.StartTime, newNextStart),
                (nextClip, track.TrackIndex, track.TrackIndex, nextClip.StartTime, newThisStart)
            };

            var action = new BatchMoveClipsAction(this, moves);
            action.Execute();
            if (UndoRedoService != null) UndoRedoService.Record(action);
            SelectClip(clip);
            UpdateTimelineDuration();
            NotifyClipModified();
            AppLogger.LogInfo($"{CoreMessages.Base.TimelineShuffleRight}{clip.Name}{CoreMessages.Base.TimelineOrigAppBg}{nextClip.Name}{CoreMessages.Base.TimelineOrigEto}", CoreMessages.Base.TimelineTitle);
        }

        [RelayCommand]
        public void DeleteTrack(TimelineLayer track)
        {
            // Locked tracks and null arguments are ignored without any message.
            if (track == null || track.IsLocked) return;
            
            // Only tracks that hold clips ask for confirmation, and only while a WPF Application
            // exists; empty tracks, or runs without one, delete at once.
            if (track.Clips.Count > 0 && System.Windows.Application.Current != null)
            {
                var result = Views.AppDialog.Show(
                    System.Windows.Application.Current.MainWindow,
                    $"{CoreMessages.Base.TimelineDeleteTrackConfirm}{track.Name}{CoreMessages.Base.TimelineDeleteTrackConfirmEnd}{track.Clips.Count}{CoreMessages.Base.TimelineOrigclipsGroup}",
                    "Delete Track: " + track.Name,
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning);
                if (result != System.Windows.MessageBoxResult.Yes)
                {
                    AppLogger.LogInfo($"{CoreMessages.Base.TimelineDeleteTrackCancelled}{track.Name}{CoreMessages.Base.TimelineDeleteTrackCancelEnd}", CoreMessages.Base.TimelineDeleteTrackTitle);
                    return;
                }
            }

            // The old index is kept so the undo action can reinsert the track where it was.
            int oldIndex = Tracks.IndexOf(track);
            if (oldIndex >= 0)
            {
                Tracks.RemoveAt(oldIndex);
                // Remaining tracks are reindexed after removal so their indexes match their new
                // positions.
                ReindexAndRenameTracks();
                UpdateTimelineDuration();
                AppLogger.LogInfo($"{CoreMessages.Base.TimelineTrackDeleted}{track.Name}{CoreMessages.Base.TimelineOrigWasAt}{oldIndex}", CoreMessages.Base.TimelineDeleteTrackTitle);
                UndoRedoService?.Record(new DeleteTrackAction(this, track, oldIndex));
            }
        }

        [RelayCommand]
        public void DeleteLayer(TimelineLayer layer) => DeleteTrack(layer);

        [RelayCommand]
        public void MoveTrackUp(TimelineLayer track)
        {
            // With no argument, the topmost selected track is used.
            if (track == null) track = Tracks.FirstOrDefault(t => t.IsSelected);
            if (track == null) return;

            // If the track belongs to a selection of two or more, the whole selection moves
            // together instead.
            if (track.IsSelected && Tracks.Count(t => t.IsSelected) > 1)
            {
                MoveSelectedTracksUp();
                return;
            }

            int oldIndex = Tracks.IndexOf(track);
            // Index 0 is already the top, and -1 means the track is not in Tracks.
            if (oldIndex <= 0) return;
            
            int newIndex = oldIndex - 1;
            MoveTrack(oldIndex, newIndex);
        }

        [RelayCommand]
        public void MoveTrackDown(TimelineLayer track)
        {
            // With no argument, the bottommost selected track is used, mirroring MoveTrackUp.
            if (track == null) track = Tracks.LastOrDefault(t => t.IsSelected);
            if (track == null) return;

            if (track.IsSelected && Tracks.Count(t => t.IsSelected) > 1)
            {
                MoveSelectedTracksDown();
                return;
            }

            int oldIndex = Tracks.IndexOf(track);
            if (oldIndex < 0 || oldIndex >= Tracks.Count - 1) return;
            
            int newIndex = oldIndex + 1;
            MoveTrack(oldIndex, newIndex);
        }

        [RelayCommand]
        public void MoveSelectedTracksUp()
        {
            // Sorted top-first so each track is moved in turn after the one above it has already
            // moved.
            var selected = Tracks.Where(t => t.IsSelected).OrderBy(t => Tracks.IndexOf(t)).ToList();
            if (selected.Count == 0) return;
            
            // Check if first selected track is already at the top
            if (selected.Any(t => Tracks.IndexOf(t) == 0)) return;
            
            // Indexes are read again on each pass because earlier moves shift positions. Example:
            // selected tracks at 2 and 3 go 2 to 1, then 3 to 2, keeping the block together.
            foreach (var track in selected)
            {
                int index = Tracks.IndexOf(track);
                if (index > 0) MoveTrack(index, index - 1);
            }
            NotifyClipModified(); 
        }

        [RelayCommand]
        public void MoveSelectedTracksDown()
        {
            // Sorted bottom-first, the mirror of the upward move, so the lowest track moves first.
            var selected = Tracks.Where(t => t.IsSelected).OrderByDescending(t => Tracks.IndexOf(t)).ToList();
            if (selected.Count == 0) return;
            
            // Check if last selected track is already at the bottom
            if (selected.Any(t => Tracks.IndexOf(t) >= Tracks.Count - 1)) return;

            foreach (var track in selected)
            {
                int index = Tracks.IndexOf(track);
                if (index < Tracks.Count - 1) MoveTrack(index, index + 1);
            }
            NotifyClipModified(); 
        }

        [RelayCommand]
        public void PageUpAction()
        {
            // A track selection takes priority; clips are moved only when no track is selected.
            var selectedTrack = Tracks.Any(t => t.IsSelected);
            if (selectedTrack)
            {
                MoveSelectedTracksUp();
            }
            else if (this.SelectedClip != null || Tracks.Any(t => t.Clips.Any(c => c.IsSelected)))
            {
                MoveSelectedClipsUp();
            }
        }

        [RelayCommand]
        public void PageDownAction()
        {
            var selectedTrack = Tracks.Any(t => t.IsSelected);
            if (selectedTrack)
            {
                MoveSelectedTracksDown();
            }
            else if (this.SelectedClip != null || Tracks.Any(t => t.Clips.Any(c => c.IsSelected)))
            {
                MoveSelectedClipsDown();
            }
        }

        /// <summary>
        /// isRange selects every track between anchorLayer and the clicked track, isMulti toggles
        /// just the clicked track, and any other click selects only that track.
        /// </summary>
        public void SelectTrack(TimelineLayer track, bool isMulti = false, bool isRange = false, bool makePrimary = true)
        {
             if (track == null) return;

             // A range needs an anchor in anchorLayer; without one, the click falls through to multi or
             // single selection.
             if (isRange && anchorLayer != null)
             {
                 // Example: anchor at index 4 and a click at index 1 select indexes 1 through 4
                 // and clear all others; the anchor stays where it is.
                 int firstIdx = Math.Min(Tracks.IndexOf(anchorLayer), Tracks.IndexOf(track));
                 int lastIdx = Math.Max(Tracks.IndexOf(anchorLayer), Tracks.IndexOf(track));
                 for (int i = 0; i < Tracks.Count; i++)
                 {
                     Tracks[i].IsSelected = i >= firstIdx && i <= lastIdx;
                     // Highlighting is only switched on here, never off, so tracks that leave the
                     // range keep whatever IsHighlighted they had.
                     if (Tracks[i].IsSelected) Tracks[i].IsHighlighted = true;
                 }
             }
             else if (isMulti)
             {
                 // Toggling on makes the track the new anchor; toggling off the anchor moves it to
                 // the topmost remaining selected track, or null if none is left.
                 track.IsSelected = !track.IsSelected;
                 if (track.IsSelected) 
                 {
                     anchorLayer = track;
                     track.IsHighlighted = true;
                 }
                 else if (anchorLayer == track)
                 {
                     anchorLayer = Tracks.FirstOrDefault(t => t.IsSelected);
                 }
             }
             else
             {
                 // A plain click selects exactly this track and, with makePrimary, makes it the active target.
                 foreach (var t in Tracks) t.IsSelected = (t == track);
                 anchorLayer = track;
                 if (makePrimary) SetActiveTargetTrack(track);
             }
             // Both events fire after every accepted click, even when the selection ended up
             // unchanged.
             TrackSelectionChanged?.Invoke();
             layersChanged?.Invoke();
        }

        public void SelectLayer(TimelineLayer layer, bool isMulti = false, bool isRange = false) => SelectTrack(layer, isMulti, isRange);

        public void DeselectAllTracks()
        {
            // Events fire only when something was actually selected, so clearing an empty
            // selection stays silent.
            bool wasAnySelected = Tracks.Any(t => t.IsSelected);
            foreach (var track in Tracks) track.IsSelected = false;
            // The anchor is cleared too, so a range click straight after deselecting acts like a
            // multi or single click.
            anchorLayer = null;
            if (wasAnySelected)
            {
                TrackSelectionChanged?.Invoke();
                layersChanged?.Invoke();
            }
        }

        public void DeselectAllLayers() => DeselectAllTracks();

        public void MoveTrack(int fromIndex, int toIndex)
        {
            // Out-of-range indexes and no-op moves return before anything is logged or recorded.
            if (fromIndex < 0 || fromIndex >= Tracks.Count || toIndex < 0 || toIndex >= Tracks.Count || fromIndex == toIndex) return;

            // The track is captured before the move so the log names the track that moved, not the
            // one that takes its place.
            var track = Tracks[fromIndex];
            MoveTrackInternal(fromIndex, toIndex);
            
            AppLogger.LogInfo($"{CoreMessages.Base.TimelineTrackMoved}{track.Name}{CoreMessages.Base.TimelineOrigApp}{fromIndex}{CoreMessages.Base.TimelineOrigMto}{toIndex}", CoreMessages.Base.TimelineOrigKeyTimeline);
            UndoRedoService?.Record(new MoveTrackAction(this, fromIndex, toIndex));
        }
    }
}
