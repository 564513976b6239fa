using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.ViewModels;

public partial class TimelineViewModel : ObservableObject
{
    // ─── Track Management ───

    /// <summary>
    /// Move a track from one index to another in the timeline (visual order).
    /// Higher track index = rendered on top.
    /// Called internally by undo/redo — does NOT record to undo history.
    /// </summary>
    public void MoveTrackInternal(int fromIndex, int toIndex)
    {
        // Out-of-range indexes or a no-op move return before Move, which would otherwise throw or
        // needlessly reindex.
        if (fromIndex < 0 || fromIndex >= Tracks.Count ||
            toIndex < 0 || toIndex >= Tracks.Count || fromIndex == toIndex)
            return;
        Tracks.Move(fromIndex, toIndex);
        // Reindexing must follow Move so that TrackIndex on every track and its clips matches the
        // new position before observers are notified.
        ReindexAndRenameTracks();
        NotifyClipModified();
    }

    /// <summary>
    /// Toggle track lock (undoable).
    /// </summary>
    [RelayCommand]
    public void ToggleTrackLock(TimelineLayer track)
    {
        track.IsLocked = !track.IsLocked;
        // Locking clears selection on the track and its clips. Unlocking restores none of it.
        if (track.IsLocked)
        {
            track.IsSelected = false;
            // Deselect all clips on this track when locking
            foreach (var clip in track.Clips)
            {
                clip.IsSelected = false;
                clip.IsPrimarySelected = false;
            }
            if (SelectedClip != null && track.Clips.Contains(SelectedClip))
            {
                // Select first clip on an unlocked track instead
                SelectedClip = Tracks.SelectMany(t => t.Clips).FirstOrDefault(c => c.IsSelected && !c.IsLocked);
            }
            NotifySelectionChanged();
        }

        // The undo action is recorded after the selection changes, with the new lock state.
        UndoRedoService?.Record(new LockTrackAction(track, track.IsLocked));
    }

    /// <summary>
    /// Toggle track mute (undoable).
    /// </summary>
    [RelayCommand]
    public void ToggleTrackMute(TimelineLayer track)
    {
        track.IsMuted = !track.IsMuted;
        UndoRedoService?.Record(new MuteTrackAction(track, track.IsMuted));
    }

    /// <summary>
    /// Store original name before editing starts (called from Rename button click).
    /// </summary>
    [RelayCommand]
    public void RenameTrack(TimelineLayer? track)
    {
        // A null argument falls back to the first selected track. With no track selected, nothing
        // happens.
        track ??= Tracks.FirstOrDefault(t => t.IsSelected);
        if (track is not null)
        {
            // The pre-edit name is keyed by track, so several tracks can be mid-rename at once.
            _trackNameBeforeEdit[track] = track.Name;
            track.IsEditingName = true;
        }
    }

    /// <summary>
    /// Commit track name rename — records undo action if name changed.
    /// Called when the rename TextBox loses focus.
    /// </summary>
    public void CommitTrackRename(TimelineLayer track)
    {
        if (track is null)
            return;
        track.OriginalNameBeforeEdit = null;
        // An undo step is recorded only when a stored pre-edit name exists and differs. Committing
        // without RenameTrack having run records nothing.
        if (_trackNameBeforeEdit.TryGetValue(track, out var oldName) && oldName != track.Name)
        {
            UndoRedoService?.Record(new RenameTrackAction(track, oldName, track.Name));
        }
        // The entry is removed whether or not the name changed, so a later commit cannot reuse a
        // stale old name.
        _trackNameBeforeEdit.Remove(track);
    }

    /// <summary>
    /// Cancel track rename — reverts the name to original.
    /// </summary>
    public void CancelTrackRename(TimelineLayer track)
    {
        if (track is null)
            return;
        track.CancelRename();
        _trackNameBeforeEdit.Remove(track);
    }

    /// <summary>
    /// Update TrackIndex on all tracks and clips to match their current position,
    /// and auto-rename any tracks with empty names to their new positional names.
    /// </summary>
    public void ReindexAndRenameTracks()
    {
        for (var i = 0; i < Tracks.Count; i++)
        {
            var track = Tracks[i];
            track.TrackIndex = i;

            // Auto-rename untitled tracks to match their new position
            if (string.IsNullOrWhiteSpace(track.Name))
            {
                // Only blank names are replaced; tracks whose names the user has set keep them
                // across moves.
                track.Name = GetNextLayerName();
            }

            foreach (var clip in track.Clips)
            {
                clip.TrackIndex = i;
            }
        }
    }

    /// <summary>
    /// Get the topmost visible visual clip at the given time across all tracks.
    /// Tracks are ordered top (highest layer) to bottom (layer 1), so the first
    /// visible visual clip found is the one that should render. TextOnly layers
    /// surface text clips; Video/Overlay layers render their media clips.
    /// </summary>
    public TimelineClip? GetTopmostVisualClipAt(TimeSpan time)
    {
        foreach (var track in Tracks)
        {
            var clip = track.GetClipAt(time);
            // Tracks are scanned in collection order, so the first track with a visible visual
            // clip at this time wins over any below it.
            if (clip is not null && clip.IsVisibleVisual)
                return clip;
        }
        return null;
    }

    /// <summary>
    /// Get the next visual (video/text/overlay) clip that starts after a given time.
    /// Used by Play TO Next Cut.
    /// </summary>
    public TimelineClip? GetNextVideoClipAfter(TimeSpan time)
    {
        // Find the topmost visual at the given time to exclude it
        var current = GetTopmostVisualClipAt(time);

        TimelineClip? best = null;
        var bestTime = TimeSpan.MaxValue;

        // Clips on locked tracks are never considered a next cut, while the exclusion of the
        // current clip above still looks at every track.
        foreach (var track in Tracks.Where(t => !t.IsLocked))
        {
            foreach (var clip in track.Clips)
            {
                // The current topmost clip is skipped by reference. Without this, a clip starting
                // exactly at time would satisfy ">=" and the cut would never advance.
                if (clip == current || !clip.IsVisibleVisual)
                    continue;
                // The ">=" allows a clip on a lower track that starts exactly at time. On equal
                // start times the earlier track in Tracks wins because later ones must be strictly
                // smaller.
                if (clip.StartTime >= time && clip.StartTime < bestTime)
                {
                    bestTime = clip.StartTime;
                    best = clip;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Find the first unmuted audio clip that contains the given time.
    /// </summary>
    public TimelineClip? GetFirstAudioClipAt(TimeSpan time)
    {
        foreach (var track in Tracks.Where(t => !t.IsMuted))
        {
            var clip = track.GetClipAt(time);
            // The track must be unmuted, and the clip itself must be unmuted and have audio. The
            // first match in track order is returned even if other tracks also have sound at this
            // time.
            if (clip is not null && !clip.IsAudioMuted && clip.HasAudioPresence)
                return clip;
        }
        return null;
    }

    // ─── Snap logic ───

    /// <summary>
    /// Snap strength (0–100%) as a 0–1 factor applied to the pixel capture radius.
    /// 0% disables snapping (radius 0).
    /// </summary>
    private double SnapStrength => Math.Clamp(SnapStrengthPercent, 0.0, 100.0) / 100.0;

    /// <summary>Drops the snap-hysteresis anchors — call on drag/trim/selection end so a fresh
    /// drag re-snaps based on whatever's near it now (not where the last one settled).</summary>
    public void ResetSnapHysteresis()
    {
        _snapTrimAnchorTime = null;
        _snapAnchorTime = null;
        _snapClipAnchorTime = null;
    }

    private static TimeSpan Abs(TimeSpan value) => value < TimeSpan.Zero ? -value : value;

    /// <summary>Seconds-equivalent capture radius for basePixels at the current zoom. Returns
    /// <see cref="TimeSpan.Zero"/> when snapping strength is zero or the zoom is not valid.</summary>
    private TimeSpan SnapRadius(double basePixels)
    {
        var effectivePixels = basePixels * SnapStrength;
        // The 0.0001 floor catches a tiny strength times pixel product before dividing. Example: 8
        // px at 50% strength and 200 px/s gives 4 / 200 = 0.02 s.
        if (effectivePixels <= 0.0001 || PixelsPerSecond <= 0)
            return TimeSpan.Zero;
        return TimeSpan.FromSeconds(effectivePixels / PixelsPerSecond);
    }

    /// <summary>
    /// Resolve a snapped time given a raw target, the capture radius, and a stream of candidate
    /// times, using <c>anchor</c> as a hysteresis cache:
    ///
    ///   1. Keep snapped — if hysteresis is enabled and the raw target is within
    ///      <c>captureRadius * 2</c> of the active anchor, return the anchor unchanged. The 2×
    ///      release threshold means a drag must travel noticeably past the anchor before the
    ///      snap drops.
    ///   2. Otherwise walk the candidate stream and keep the strict minimum distance within the
    ///      capture radius. Ties keep the first candidate seen, so candidate order matters.
    ///
    /// A new target updates the anchor; nothing close clears it.
    /// </summary>
    private TimeSpan ApplySnapHysteresis(
        TimeSpan raw,
        TimeSpan captureRadius,
        System.Collections.Generic.List<TimeSpan> candidates,
        ref TimeSpan? anchor)
    {
        // Radius zero (snap strength 0 or invalid zoom) clears the anchor, so turning strength
        // back up never revives a stale snap.
        if (captureRadius <= TimeSpan.Zero)
        {
            anchor = null;
            return raw;
        }

        // Rule 1 — keep snapped while the user is still within 2× the capture radius of the
        // active anchor. The wider release window prevents accidental un-snapping from a drag
        // wobble; only a deliberate push past 2× radius drops the snap.
        if (SnapHysteresis && anchor is { } active && Abs(raw - active) <= captureRadius * 2)
            return active;

        // Rule 2 — candidate walk: strict minimum-distance, first-seen wins ties.
        var best = raw;
        // The search starts at the capture radius with a strict "<", so a candidate exactly at the
        // radius never wins. Example: 10 px at 100 px/s and full strength gives 0.1 s, so an edge
        // 0.1 s away is ignored and one 0.099 s away snaps.
        var bestDistance = captureRadius;
        foreach (var c in candidates)
        {
            var d = Abs(raw - c);
            if (d < bestDistance)
            {
                bestDistance = d;
                best = c;
            }
        }

        // A candidate that equals the raw target leaves best == raw and clears the anchor. An
        // exact hit therefore sets up no hysteresis, and the next move resnaps from scratch.
        anchor = (best != raw) ? best : null;
        return best;
    }

    /// <summary>
    /// Snap the playhead or scrub cursor to the nearest clip edges.
    /// Holding Shift disables snapping.
    /// </summary>
    public TimeSpan SnapPlayheadTime(TimeSpan rawTime, double pixelThreshold = 8.0)
    {
        if (!SnapToGrid || PixelsPerSecond <= 0)
            return rawTime;

        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            return rawTime;

        // Negative raw times are clamped to zero before the search, and the result is clamped
        // again because a snap can only land on a clip edge.
        var target = rawTime < TimeSpan.Zero ? TimeSpan.Zero : rawTime;
        System.Collections.Generic.List<TimeSpan>? candidates = null;
        if (SnapToClips)
        {
            foreach (var track in Tracks)
            {
                foreach (var clip in track.Clips)
                {
                    candidates ??= new System.Collections.Generic.List<TimeSpan>();
                    candidates.Add(clip.StartTime);
                    candidates.Add(clip.EndTime);
                }
            }
        }

        // A null list means clip snapping is off or no track has clips. The target is returned
        // without touching _snapAnchorTime, so an earlier anchor survives until
        // ResetSnapHysteresis.
        if (candidates is null) return target;
        var radius = SnapRadius(pixelThreshold);
        var snapped = ApplySnapHysteresis(target, radius, candidates, ref _snapAnchorTime);
        // The zero clamp on the result keeps the playhead from ever going below the origin.
        return snapped < TimeSpan.Zero ? TimeSpan.Zero : snapped;
    }

    /// <summary>
    /// Snap the clip's start position to align its edges with other edit lines.
    /// Holding Shift disables snapping.
    /// </summary>
    /// <param name="primaryClip">The clip being moved (used for duration to snap its end too)</param>
    /// <param name="rawStartTime">The raw projected start time (e.g. from mouse position)</param>
    /// <param name="excludeClips">Clips to exclude from snap target consideration (e.g. other selected clips)</param>
    /// <param name="pixelThreshold">Radius in pixels where snapping is evaluated</param>
    /// <returns>The snapped start time</returns>
    public TimeSpan SnapClipStartTime(
        TimelineClip primaryClip,
        TimeSpan rawStartTime,
        IEnumerable<TimelineClip>? excludeClips = null,
        double pixelThreshold = 10.0)
    {
        if (!SnapToGrid || PixelsPerSecond <= 0)
            return rawStartTime;

        // Shift bypasses the configured snapping stack.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            return rawStartTime;

        var targetTime = rawStartTime < TimeSpan.Zero ? TimeSpan.Zero : rawStartTime;
        var radius = SnapRadius(pixelThreshold);
        if (radius <= TimeSpan.Zero)
            return targetTime;

        var duration = primaryClip.Duration;

        // Candidates are start times: for each edit line, one that aligns the clip's start to it
        // and one that aligns the clip's end to it. First-seen wins ties.
        var candidates = new System.Collections.Generic.List<TimeSpan>();

        // t=0 — origin is always a meaningful anchor for the clip's start.
        candidates.Add(TimeSpan.Zero);

        if (SnapToPlayhead)
        {
            candidates.Add(PlayheadPosition);            // new start ≈ playhead
            // Subtracting the duration gives the start that puts the clip's end on the playhead,
            // and this may be negative. For a 5 s clip and the playhead at 3 s it is -2 s; a win
            // there is clamped to zero on return.
            candidates.Add(PlayheadPosition - duration); // new end ≈ playhead
        }

        if (HasLoopRegion && SnapToMarkers)
        {
            candidates.Add(LoopInPosition);
            candidates.Add(LoopInPosition - duration);
            candidates.Add(LoopOutPosition);
            candidates.Add(LoopOutPosition - duration);
        }

        if (SnapToClips)
        {
            foreach (var track in Tracks)
            {
                foreach (var clip in track.Clips)
                {
                    if (clip == primaryClip) continue;
                    // Contains is evaluated for every clip, so a lazily enumerated excludeClips is
                    // re-enumerated each time. Passing a set or list keeps this cheap.
                    if (excludeClips != null && excludeClips.Contains(clip)) continue;

                    candidates.Add(clip.EndTime);              // new start ≈ existing end
                    candidates.Add(clip.StartTime);            // new start ≈ existing start
                    candidates.Add(clip.StartTime - duration); // new end ≈ existing start
                    candidates.Add(clip.EndTime - duration);   // new end ≈ existing end
                }
            }
        }

        var snappedStart = ApplySnapHysteresis(targetTime, radius, candidates, ref _snapClipAnchorTime);
        return snappedStart < TimeSpan.Zero ? TimeSpan.Zero : snappedStart;
    }

    /// <summary>
    /// Snap a trim target time to nearby edit lines: t=0, the playhead, loop markers, and
    /// other clips' edges.
    /// </summary>
    /// <param name="rawTime">The raw drag/single-shot time before snap.</param>
    /// <param name="excludeClip">The clip being trimmed — excluded from edge candidates (can't snap to self).</param>
    /// <param name="pixelThreshold">Magnetic capture radius in pixels (converted via <see cref="PixelsPerSecond"/>).</param>
    /// <param name="extraExcludeClips">Optional additional clips whose edges must NOT be snap candidates — separate
    /// from <paramref name="excludeClip"/> so a caller can exclude its other selected clips from being snap targets.</param>
    public TimeSpan SnapTrimTime(TimeSpan rawTime, TimelineClip? excludeClip = null, double pixelThreshold = 16.0, IEnumerable<TimelineClip>? extraExcludeClips = null)
    {
        // Unlike the playhead and clip-move snaps, trim snapping has no Shift check here; any
        // bypass must come from the caller.
        if (!SnapToGrid || PixelsPerSecond <= 0)
            return rawTime;
        var target = rawTime < TimeSpan.Zero ? TimeSpan.Zero : rawTime;
        var radius = SnapRadius(pixelThreshold);
        if (radius <= TimeSpan.Zero)
            return target;

        // t=0 — applied regardless of SnapToPlayhead/SnapToMarkers toggles since origin is
        // always a meaningful anchor.
        var candidates = new System.Collections.Generic.List<TimeSpan>();
        candidates.Add(TimeSpan.Zero);

        if (SnapToPlayhead)
            candidates.Add(PlayheadPosition);

        if (HasLoopRegion && SnapToMarkers)
        {
            candidates.Add(LoopInPosition);
            candidates.Add(LoopOutPosition);
        }

        if (SnapToClips)
        {
            foreach (var track in Tracks)
            {
                foreach (var clip in track.Clips)
                {
                    if (clip == excludeClip) continue;
                    if (extraExcludeClips is not null && extraExcludeClips.Contains(clip)) continue;
                    candidates.Add(clip.StartTime);
                    candidates.Add(clip.EndTime);
                }
            }
        }

        var snapped = ApplySnapHysteresis(target, radius, candidates, ref _snapTrimAnchorTime);
        return snapped < TimeSpan.Zero ? TimeSpan.Zero : snapped;
    }
}
