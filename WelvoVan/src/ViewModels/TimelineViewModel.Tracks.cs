using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Utils;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.ViewModels;

/// <summary>
/// Track, undo-recording and modifier helpers that views, menus and undo actions call on the
/// timeline, plus the commands that the main window reaches under their menu names.
/// </summary>
public partial class TimelineViewModel
{
    private static TimelineViewModel? lastCreated;
    private readonly List<TimelineLayer> trackClipboard = new();

    // Menu and key commands, joined to the commands that do the work.
    public IRelayCommand SplitSelectedClipCommand => SplitClipAtPlayheadCommand;
    public IRelayCommand CopySelectedCommand => CopyClipsCommand;
    public IRelayCommand CutSelectedCommand => CutClipsCommand;
    public IRelayCommand PasteSelectedCommand => PasteClipsCommand;
    public IRelayCommand RippleDeleteGapCommand => RippleDeleteGapAtPlayheadCommand;

    public void ZoomIn() => ZoomAnchoredOnPlayhead(1.25);
    public void ZoomOut() => ZoomAnchoredOnPlayhead(0.8);

    #region Undo recording

    public void RecordCompound(List<IUndoableAction> actions, string description, IUndoableAction? last = null)
    {
        RecordIfAnyInto(actions, last);
        var valid = actions.Where(a => a is not null).ToList();
        if (valid.Count == 1) UndoRedoService?.Record(valid[0]);
        else if (valid.Count > 1) UndoRedoService?.Record(new CompoundAction(valid, description));
    }

    private void RecordIfAny(IUndoableAction? action)
    {
        if (action is not null) UndoRedoService?.Record(action);
    }

    private static void RecordIfAnyInto(List<IUndoableAction> actions, IUndoableAction? action)
    {
        if (action is not null) actions.Add(action);
    }

    /// <summary>Undo for marker moves made since <paramref name="before"/>; null when none moved.</summary>
    private IUndoableAction? BuildMarkerRestoreAction(List<MarkerStateEntry> before)
    {
        var after = MarkerState.Capture(Markers);
        return before.SequenceEqual(after) ? null : new RestoreMarkersAction(Markers, before, after);
    }

    #endregion

    #region Modifiers bound to clips

    /// <summary>Removes the modifiers bound to the clips being deleted; null when there are none.</summary>
    private IUndoableAction? BuildModifierRemovalAction(IEnumerable<TimelineClip> clipsToDelete)
    {
        var deleting = clipsToDelete.ToList();
        var modifiers = deleting.Select(FindBoundModifier)
            .Where(m => m is not null && !deleting.Contains(m)).Distinct().ToList();
        if (modifiers.Count == 0) return null;
        // The action takes the modifiers' places before they leave their tracks.
        var action = new BatchDeleteClipsAction(this, modifiers!);
        foreach (var m in modifiers)
            foreach (var t in Tracks) if (t.Clips.Remove(m!)) break;
        return action;
    }

    /// <summary>Splits the modifier bound to <paramref name="head"/> at the split point and binds
    /// the tail part to <paramref name="tail"/>; null when the head has no modifier there.</summary>
    private IUndoableAction? BuildModifierSplitAction(TimelineClip head, TimelineClip tail)
    {
        var modifier = FindBoundModifier(head);
        var track = modifier is null ? null : Tracks.FirstOrDefault(t => t.Clips.Contains(modifier));
        if (modifier is null || track is null || tail.StartTime <= modifier.StartTime || tail.StartTime >= modifier.EndTime)
            return null;
        var before = ClipSnapshot.Capture(modifier);
        var tailModifier = modifier.Clone();
        tailModifier.Id = Guid.NewGuid();
        tailModifier.ModifiesClipId = tail.Id;
        tailModifier.StartTime = tail.StartTime;
        tailModifier.Duration = modifier.EndTime - tail.StartTime;
        modifier.Duration = tail.StartTime - modifier.StartTime;
        track.Clips.Add(tailModifier);
        return new SplitModifierAction(this, modifier, tailModifier, before);
    }

    public IUndoableAction ReconcileModifiersAfterSpanEdit(TimelineClip clip) => ReconcileModifiersAfterSpanEdit(new[] { clip });

    /// <summary>Moves and resizes the modifiers bound to <paramref name="clips"/> onto their clip's new span.</summary>
    public IUndoableAction ReconcileModifiersAfterSpanEdit(IEnumerable<TimelineClip> clips)
    {
        var changes = new ClipSnapshotsAction(this, "Reconcile modifiers");
        foreach (var clip in clips)
        {
            if (FindBoundModifier(clip) is not { } m || (m.StartTime == clip.StartTime && m.Duration == clip.Duration)) continue;
            changes.Change(m, () => { m.StartTime = clip.StartTime; m.Duration = clip.Duration; });
        }
        return changes;
    }

    /// <summary>Unbinds dragged modifiers whose target clip no longer lies under them.</summary>
    public IUndoableAction RelinkDraggedModifiers(IEnumerable<TimelineClip> draggedClips)
    {
        var changes = new ClipSnapshotsAction(this, "Relink modifiers");
        foreach (var m in draggedClips)
        {
            if (FindModifierTarget(m) is not { } target || draggedClips.Contains(target)) continue;
            if (m.StartTime < target.EndTime && target.StartTime < m.EndTime) continue;
            changes.Change(m, () => m.ModifiesClipId = null);
        }
        return changes;
    }

    /// <summary>Undo for in-place clip edits, held as before/after snapshots.</summary>
    private sealed class ClipSnapshotsAction(TimelineViewModel timeline, string description) : IUndoableAction
    {
        private readonly List<(TimelineClip Clip, ClipSnapshot Before, ClipSnapshot After)> changes = new();
        public string Description => description;

        public void Change(TimelineClip clip, Action edit)
        {
            var before = ClipSnapshot.Capture(clip);
            edit();
            changes.Add((clip, before, ClipSnapshot.Capture(clip)));
        }

        public void Execute() { foreach (var c in changes) c.After.Apply(c.Clip); timeline.NotifyClipModified(); }
        public void Undo() { for (int i = changes.Count - 1; i >= 0; i--) changes[i].Before.Apply(changes[i].Clip); timeline.NotifyClipModified(); }
    }

    #endregion

    #region Track lookup for undo actions

    public Guid GetTrackId(int trackIndex) => trackIndex >= 0 && trackIndex < Tracks.Count ? Tracks[trackIndex].Id : Guid.Empty;
    public Guid GetTrackUid(int trackIndex) => GetTrackId(trackIndex);
    public Guid ResolveLayerId(int trackIndex) => GetTrackId(trackIndex);

    /// <summary>Every sequence's tracks, nests included: the open one's through Tracks, then the others' through their own Tracks.</summary>
    public IEnumerable<TimelineLayer> TracksOfAllSequences =>
        Tracks.Concat(Timelines.Where(s => !ReferenceEquals(s, ActiveTimeline)).SelectMany(s => s.Tracks));

    /// <summary>The track with <paramref name="trackId"/>, in the open sequence or another, else the open one's at <paramref name="trackIndex"/>.</summary>
    public TimelineLayer? FindTrackById(Guid trackId, int trackIndex) =>
        TracksOfAllSequences.FirstOrDefault(t => t.Id == trackId)
        ?? (trackIndex >= 0 && trackIndex < Tracks.Count ? Tracks[trackIndex] : null);
    public TimelineLayer? GetTrackByUidOrIndex(Guid trackUid, int trackIndex) => FindTrackById(trackUid, trackIndex);
    public TimelineLayer? ResolveLayer(Guid layerId, int trackIndex) => FindTrackById(layerId, trackIndex);

    public int GetClipIndex(int trackIndex, TimelineClip clip) =>
        trackIndex >= 0 && trackIndex < Tracks.Count ? Tracks[trackIndex].Clips.IndexOf(clip) : -1;
    public int ResolveClipIndex(int trackIndex, TimelineClip clip) => GetClipIndex(trackIndex, clip);

    #endregion

    #region Track commands

    /// <summary>Adds a track at <paramref name="index"/> (0 = top), or at the bottom.</summary>
    public void AddTrack(int index = -1) => InsertTrack(CreateTrack(), index < 0 ? Tracks.Count : index);
    public void AddTrackToTop() => AddTrack(0);
    public void AddTrackToBottom() => AddTrack(Tracks.Count);

    public TimelineLayer CreateTrackAbove(TimelineLayer? track)
    {
        var created = CreateTrack();
        InsertTrack(created, track is null ? 0 : Math.Max(0, Tracks.IndexOf(track)));
        return created;
    }

    /// <summary>Deletes every track without clips, keeping at least one track.</summary>
    public void ClearEmptyTracks()
    {
        var empty = Tracks.Select((t, i) => (track: t, originalTrackIndex: i)).Where(e => e.track.Clips.Count == 0).ToList();
        if (empty.Count == Tracks.Count) empty.RemoveAt(0);
        if (empty.Count == 0) return;
        foreach (var e in empty) Tracks.Remove(e.track);
        ReindexAndRenameTracks();
        UndoRedoService?.Record(new BatchDeleteTracksAction(this, empty));
    }
    public void ClearEmptyLanes() => ClearEmptyTracks();

    public void CopyTrack(TimelineLayer track)
    {
        trackClipboard.Clear();
        trackClipboard.Add(track);
    }

    /// <summary>Inserts copies of the copied tracks above the selected track (or at the top).</summary>
    public void PasteTracks()
    {
        if (trackClipboard.Count == 0) return;
        var at = Tracks.FirstOrDefault(t => t.IsSelected);
        int index = at is null ? 0 : Tracks.IndexOf(at);
        var actions = new List<IUndoableAction>();
        foreach (var source in trackClipboard.ToList())
            actions.Add(InsertTrackCopy(source, index++));
        RecordCompound(actions, "Paste Tracks");
    }

    public void DuplicateTrack(TimelineLayer track) =>
        RecordCompound(new List<IUndoableAction> { InsertTrackCopy(track, Tracks.IndexOf(track)) }, "Duplicate Track");

    public void DuplicateSelectedTracks() =>
        RecordCompound(Tracks.Where(t => t.IsSelected).ToList().Select(t => InsertTrackCopy(t, Tracks.IndexOf(t))).ToList(), "Duplicate Tracks");

    /// <summary>Inserts an empty track at <paramref name="index"/> holding copies of <paramref name="source"/>'s clips.</summary>
    private IUndoableAction InsertTrackCopy(TimelineLayer source, int index)
    {
        var copy = CreateTrack();
        copy.Height = source.Height;
        InsertTrack(copy, index, recordUndo: false);
        var clips = new List<TimelineClip>();
        foreach (var clip in source.Clips)
        {
            var dup = clip.Clone();
            dup.Id = Guid.NewGuid();
            dup.GroupId = null;
            dup.ModifiesClipId = null;
            dup.TrackIndex = copy.TrackIndex;
            copy.Clips.Add(dup);
            clips.Add(dup);
        }
        var actions = new List<IUndoableAction> { new AddTrackAction(this, copy, Tracks.IndexOf(copy)) };
        if (clips.Count > 0) actions.Add(new BatchAddClipsAction(this, clips));
        return new CompoundAction(actions, "Copy Track");
    }

    public void SetTrackHighlight(Guid trackId, bool isHighlighted)
    {
        if (Tracks.FirstOrDefault(t => t.Id == trackId) is { } track) track.IsHighlighted = isHighlighted;
    }

    /// <summary>Sets the hover highlight of a layer of the timeline that was created last.</summary>
    public static void SetLayerHoverHighlight(Guid layerId, bool isHighlighted) => lastCreated?.SetTrackHighlight(layerId, isHighlighted);

    /// <summary>Fits the lane heights to <paramref name="availableHeight"/>; 0 keeps the current heights.
    /// Tracks the user sized (header drag, Ctrl+wheel, or the height slider's scale) keep their height.</summary>
    public void UpdateTrackHeights(double availableHeight)
    {
        lastCreated = this;
        if (availableHeight <= 0 || IsLayerHeightLocked || Tracks.Count == 0) return;
        ViewportHeight = availableHeight;
        if (Math.Abs(LayerHeightScale - 1.0) > 0.001) return;
        double height = Math.Max(TimelineLayer.MinHeight, availableHeight / Tracks.Count);
        foreach (var t in Tracks.Where(t => !t.IsHeightCustomised)) t.Height = Math.Min(height, TimelineLayer.DefaultHeight);
        RefreshFilmstripsForZoom();
    }

    #endregion

    #region Clips and markers from context menus

    public void AddAutomaticTextClipOnTrack(TimelineLayer track, TimeSpan time) => AddTextClip(track, time);

    public void PasteAtPosition(TimeSpan time)
    {
        SetPlayhead(time);
        PasteClips();
    }
    public void PasteClipboardAtPlayhead() => PasteClips();

    /// <summary>An empty clip (an adjustment clip, it holds no media) at <paramref name="time"/>.</summary>
    public void AddEmptyClipAt(TimeSpan time, TimelineLayer track) => AddAdjustmentClip(track, time);

    /// <summary>Asks for an image, imports it into the media pool and places it on <paramref name="track"/>.</summary>
    public async System.Threading.Tasks.Task AddImageClipOnTrack(TimelineLayer track, TimeSpan time)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.tif;*.tiff" };
        if (dialog.ShowDialog() != true) return;
        var mediaPool = (System.Windows.Application.Current?.MainWindow?.DataContext as MainViewModel)?.MediaPool;
        if (mediaPool == null) return;
        await mediaPool.AddFilesAsync(new[] { dialog.FileName });
        var item = mediaPool.MediaItems.FirstOrDefault(m => string.Equals(m.FilePath, dialog.FileName, StringComparison.OrdinalIgnoreCase));
        if (item != null) AddClip(item, Tracks.IndexOf(track), time);
    }

    /// <summary>Zooms so the range fills the viewport and centres it, with the playhead at its middle.</summary>
    public void NavigateClipView(double startSeconds, double endSeconds)
    {
        double span = Math.Max(0.1, endSeconds - startSeconds);
        PixelsPerSecond = Math.Clamp(ViewportWidth / span, MinPixelsPerSecond, MaxPixelsPerSecond);
        SetPlayhead(TimeSpan.FromSeconds(startSeconds + (endSeconds - startSeconds) / 2));
        ScrollPlayheadIntoView();
    }

    /// <summary>The "Add transitions" dialog; on OK the chosen transitions go onto the selected clips.</summary>
    public void OpenAddTransitionsDialog()
    {
        var dialog = new WelvoVan.Views.CrossfadeDialog { Owner = System.Windows.Application.Current?.MainWindow };
        if (dialog.ShowDialog() == true)
            ApplyTransitions(dialog.DurationSeconds, dialog.IsRandomMix, dialog.IncludeFadeInOut);
    }

    /// <summary>A proxy finished: clips that show the item redraw.</summary>
    public void HandleProxyCompleted(MediaItem item)
    {
        if (Tracks.SelectMany(t => t.Clips).Any(c => ReferenceEquals(c.MediaItem, item)))
            RaiseTimelineVisualRefresh();
    }

    public void ClearAllMarkers()
    {
        if (Markers.Count == 0) return;
        var action = new ClearMarkersAction(Markers);
        action.Execute();
        UndoRedoService?.Record(action);
    }

    /// <summary>Adds an adjustment clip on <paramref name="layer"/> (5 s by default).</summary>
    public void AddAdjustmentClip(TimelineLayer? layer, TimeSpan start, TimeSpan? duration = null)
    {
        if (layer is null || layer.IsLocked) return;
        var length = duration ?? TimeSpan.FromSeconds(5);
        var clip = new TimelineClip
        {
            IsAdjustmentClip = true,
            Name = ((i18n)i18n.CurrentLanguage).Adjustment(),
            ColorHex = ((i18n)i18n.CurrentLanguage).Text_3(),
            StartTime = start,
            Duration = length,
            TrackIndex = layer.TrackIndex,
            MediaItem = new MediaItem { Id = Guid.NewGuid(), Type = MediaType.Image, Duration = length }
        };
        layer.Clips.Add(clip);
        UndoRedoService?.Record(new AddClipAction(this, clip, layer.TrackIndex));
        UpdateTimelineDuration();
        SelectClip(clip);
    }

    #endregion

    #region Clip edits

    /// <summary>Sets a clip's speed and direction; its length follows the speed, and with
    /// <paramref name="ripple"/> the later clips of its track follow its new end.</summary>
    private void ApplyClipSpeed(TimelineClip clip, double speed, bool ripple, bool reverse)
    {
        if (speed <= 0) return;
        var oldEnd = clip.EndTime;
        var sourceTicks = clip.Duration.Ticks * clip.Speed;
        clip.Speed = speed;
        clip.IsReversed = reverse;
        clip.Duration = TimeSpan.FromTicks((long)(sourceTicks / speed));
        var delta = clip.EndTime - oldEnd;
        if (ripple && delta != TimeSpan.Zero && Tracks.FirstOrDefault(t => t.Clips.Contains(clip)) is { } track)
            foreach (var c in track.Clips.Where(c => c != clip && c.StartTime >= oldEnd).ToList()) c.StartTime += delta;
        RefreshFilmstrip(clip);
        UpdateTimelineDuration();
        NotifyClipModified();
    }

    /// <summary>True when the timeline <paramref name="sourceTimelineId"/> is the active one or nests it.</summary>
    private bool ReachesActiveTimeline(Guid sourceTimelineId, HashSet<Guid> visited)
    {
        if (sourceTimelineId == ActiveTimeline?.Id) return true;
        if (!visited.Add(sourceTimelineId)) return false;
        var sequence = Timelines.FirstOrDefault(t => t.Id == sourceTimelineId);
        return sequence != null && sequence.Tracks.SelectMany(t => t.Clips)
            .Any(c => c.MediaItem is { IsNest: true, NestedTimelineId: Guid nested } && ReachesActiveTimeline(nested, visited));
    }

    /// <summary>Reloads a split half's stills: its start frame when its start moved, else its mid and tail frames.</summary>
    private System.Threading.Tasks.Task RegenerateStillsAsync(TimelineClip clip, bool startMoved)
    {
        if (startMoved) return clip.EnsureThumbnailAsync();
        // EnsureMidAndTailThumbnailsAsync fills only missing paths; the head's are the whole clip's.
        clip.MidFrameThumbnailPath = clip.TailFrameThumbnailPath = null;
        return clip.EnsureMidAndTailThumbnailsAsync();
    }

    #endregion
}
