using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace WelvoVan.Services;

/// <summary>
/// Undoable action that removes a media bin. Execute() unassigns all items from the bin (BinId = null),
/// removes the bin from the collection, and clears ActiveBinId if the removed bin was active.
/// Undo() reinserts the bin at its original position and restores BinId on all previously-assigned items.
/// </summary>
public class RemoveMediaBinAction : IUndoableAction
{
    private readonly MediaPoolViewModel _pool;
    private readonly MediaBin _bin;
    private readonly int _binIndex;
    private readonly List<(MediaItem item, Guid? previousBinId)> _snapshot;
    private readonly string _description;

    public string Description => _description;

    /// <summary>
    /// Captures pre-removal state so the action can fully restore the bin and all item assignments on undo.
    /// binIndex is the original collection position used to reinsert the bin at the exact prior sort order.
    /// </summary>
    public RemoveMediaBinAction(MediaPoolViewModel pool, MediaBin bin, int index)
    {
        _pool = pool;
        _bin = bin;
        _binIndex = index;
        // The snapshot is taken at construction, so Execute and Undo both act on the members as
        // they were then. Items assigned to the bin afterwards are not unassigned by Execute. Each
        // stored previous id always equals bin.Id.
        _snapshot = pool.MediaItems
            .Where(item => item.BinId == bin.Id)
            .Select(item => (item, (Guid?)item.BinId))
            .ToList();
        _description = "Remove Bin '" + bin.Name + "'";
    }

    /// <summary>
    /// Unassigns every item in the bin (sets BinId = null), removes the bin from the collection,
    /// and clears ActiveBinId if the removed bin was the active one — no orphaned folder reference remains.
    /// </summary>
    public void Execute()
    {
        foreach ((MediaItem item, Guid? _) in this._snapshot)
        {
            item.BinId = null;
        }

        // Items are unassigned before the bin leaves the collection, so no item refers to a bin
        // that is no longer listed when the refresh below runs.
        this._pool.Bins.Remove(this._bin);
        Guid? activeBinId = this._pool.ActiveBinId;
        Guid guid = this._bin.Id;
        // ActiveBinId is cleared only when it points at the removed bin; any other active bin
        // selection is kept.
        if (activeBinId.HasValue && activeBinId.GetValueOrDefault() == guid)
        {
            this._pool.ActiveBinId = null;
        }

        this._pool.RefreshAfterMediaPoolMutation();
    }

    /// <summary>
    /// Reinserts the bin at its original collection index (clamped for safety) and restores BinId
    /// on every item that was assigned to it before removal.
    /// </summary>
    public void Undo()
    {
        // The Contains guard keeps a repeated Undo from duplicating the bin. The clamp covers a
        // collection that has shrunk, so index 7 with 4 bins inserts at 4.
        if (!this._pool.Bins.Contains(this._bin))
        {
            this._pool.Bins.Insert(Math.Clamp(this._binIndex, 0, this._pool.Bins.Count), this._bin);
        }

        foreach ((MediaItem item, Guid? previousBinId) in this._snapshot)
        {
            item.BinId = previousBinId;
        }

        this._pool.RefreshAfterMediaPoolMutation();
    }
}

/// <summary>
/// Undoable action for reassigning media items to a bin (or clearing bin assignment).
/// Stores each item alongside its previous BinId so undo restores per-item state correctly,
/// even when multiple items had different previous bins.
/// </summary>
public class MoveMediaToBinAction : IUndoableAction
{
    private readonly MediaPoolViewModel _pool;
    private readonly List<(MediaItem item, Guid? previousBinId)> _changes;
    private readonly Guid? _newBinId;
    private readonly string _description;

    public string Description => _description;

    /// <summary>
    /// Number of items actually changed by this action.
    /// </summary>
    public int MovedCount => _changes.Count;

    /// <summary>
    /// Filters to items whose BinId actually changes so no-op drops (target bin already equals
    /// current bin) don't pollute the undo stack with empty entries.
    /// </summary>
    public MoveMediaToBinAction(IEnumerable<MediaItem> items, Guid? newBinId, MediaPoolViewModel pool)
    {
        _pool = pool;
        _newBinId = newBinId;
        // Null entries are dropped, and items already in the target bin are skipped, so MovedCount
        // can be 0 when every item is already there. A null newBinId means "no bin".
        _changes = items
            .Where(item => item != null)
            .Select(item => (item, item.BinId))
            .Where(t => t.Item1.BinId != newBinId)
            .ToList();
        // Description is built from the filtered change set, not the raw input — a drop
        // of N items where M already live in the target bin would otherwise under-count
        // by M and report a Description that no longer matches what Execute() touched.
        string binLabel = newBinId.HasValue ? "Move to Bin" : "Remove from Bin";
        // With exactly one change the file name is shown. Zero or several changes use the count
        // form, so an empty set reads "Move 0 media items…".
        _description = _changes.Count == 1
            ? "Move '" + _changes[0].item.FileName + "' to " + binLabel
            : $"Move {_changes.Count} media items to {binLabel}";
    }

    public void Execute()
    {
        // The same item list is used in both directions, and each item gets back its own previous
        // bin, so a mixed selection from three bins returns to all three.
        foreach ((MediaItem item, Guid? _) in _changes)
        {
            item.BinId = _newBinId;
        }

        _pool.RefreshAfterMediaPoolMutation();
    }

    public void Undo()
    {
        foreach ((MediaItem item, Guid? previousBinId) in _changes)
        {
            item.BinId = previousBinId;
        }

        _pool.RefreshAfterMediaPoolMutation();
    }
}

/// <summary>
/// Undoable action for toggling proxy suppression on a MediaItem.
/// Execute applies the new suppression and proxy fields; Undo restores the previous ones.
/// </summary>
public class SetProxySuppressedAction : IUndoableAction
{
    private readonly MediaItem _item;
    private readonly bool _oldValue;
    private readonly bool _newValue;
    private readonly string? _oldProxyFilePath;
    private readonly bool _oldIsProxyActive;
    private readonly string? _newProxyFilePath;
    private readonly bool _newIsProxyActive;
    private readonly bool _oldProxyDisabled;
    private readonly bool _newProxyDisabled;
    private readonly string _description;

    public string Description => _description;

    /// <summary>
    /// Captures only the proxy-relevant fields before and after the change.
    /// Post-change values (newProxyFilePath etc.) are pre-computed so Execute is a pure field
    /// write — no file I/O, no activation logic, no side effects beyond the property assignment.
    /// </summary>
    public SetProxySuppressedAction(
        MediaItem item,
        bool oldValue,
        bool newValue,
        string? oldProxyFilePath = null,
        bool oldIsProxyActive = false,
        string? newProxyFilePath = null,
        bool newIsProxyActive = false,
        bool oldProxyDisabled = false,
        bool newProxyDisabled = false)
    {
        _item = item;
        _oldValue = oldValue;
        _newValue = newValue;
        _oldProxyFilePath = oldProxyFilePath;
        _oldIsProxyActive = oldIsProxyActive;
        _newProxyFilePath = newProxyFilePath;
        _newIsProxyActive = newIsProxyActive;
        _oldProxyDisabled = oldProxyDisabled;
        _newProxyDisabled = newProxyDisabled;
        _description = newValue ? "Disable Proxy" : "Enable Proxy";
    }

    /// <summary>
    /// Applies the pre-computed values in plain assignments,
    /// because all target values were already computed by the caller.
    /// </summary>
    public void Execute()
    {
        // The caller decides every value, so Undo restores exactly what the caller captured, even
        // when those values differ from the item's real state.
        _item.ProxySuppressed = _newValue;
        _item.ProxyFilePath = _newProxyFilePath;
        _item.IsProxyActive = _newIsProxyActive;
        _item.ProxyDisabled = _newProxyDisabled;
    }

    /// <summary>
    /// Restores the four captured fields without calling ProxyService.
    /// </summary>
    public void Undo()
    {
        _item.ProxySuppressed = _oldValue;
        _item.ProxyFilePath = _oldProxyFilePath;
        _item.IsProxyActive = _oldIsProxyActive;
        _item.ProxyDisabled = _oldProxyDisabled;
    }
}

/// <summary>
/// Undoable action for switching an existing proxy on or off for playback.
/// Both directions re-pin the proxy file through ProxyService after writing the flags.
/// </summary>
public class SetProxyActiveAction : IUndoableAction
{
    private readonly MediaItem _item;
    private readonly bool _oldDisabled;
    private readonly bool _newDisabled;
    private readonly bool _oldActive;
    private readonly bool _newActive;
    private readonly string? _proxyFilePath;
    private readonly string _description;

    public string Description => _description;

    public SetProxyActiveAction(MediaItem item, bool oldDisabled, bool newDisabled, bool oldActive, bool newActive, string? proxyFilePath)
    {
        _item = item;
        _oldDisabled = oldDisabled;
        _newDisabled = newDisabled;
        _oldActive = oldActive;
        _newActive = newActive;
        _proxyFilePath = proxyFilePath;
        _description = newActive ? "Use Proxy" : "Stop Using Proxy";
    }

    public void Execute()
    {
        _item.ProxyDisabled = _newDisabled;
        _item.IsProxyActive = _newActive;
        // The same path is written in both directions, so the switch changes only the flags and
        // never which proxy file is attached.
        _item.ProxyFilePath = _proxyFilePath;
        // ProxyService is called after all three fields are set, so it sees the final state of the
        // item.
        ProxyService.PinExistingProxy(_item);
    }

    public void Undo()
    {
        _item.ProxyDisabled = _oldDisabled;
        _item.IsProxyActive = _oldActive;
        _item.ProxyFilePath = _proxyFilePath;
        ProxyService.PinExistingProxy(_item);
    }
}

/// <summary>
/// Groups several undoable actions under one description. Execute runs them in order;
/// Undo reverts them in reverse order.
/// </summary>
public sealed class CompositeUndoableAction : IUndoableAction
{
    private readonly IReadOnlyList<IUndoableAction> _actions;
    private readonly string _description;

    public string Description => _description;

    public CompositeUndoableAction(string description, IEnumerable<IUndoableAction> actions)
    {
        _description = description;
        // The sequence is copied once, so later changes to the caller's collection do not affect
        // this action, and a lazy query is not re-run on each Execute.
        _actions = actions.ToList();
    }

    public void Execute()
    {
        foreach (IUndoableAction action in _actions)
        {
            action.Execute();
        }
    }

    public void Undo()
    {
        // Actions are undone in reverse order so that each undo sees the state its own Execute
        // left. Later steps may depend on earlier ones, for example a detach that follows an
        // activation.
        for (int i = _actions.Count - 1; i >= 0; i--)
        {
            _actions[i].Undo();
        }
    }
}

/// <summary>
/// Undoable action for removing a proxy file from a MediaItem.
/// Execute clears ProxyFilePath (disk file is not deleted); Undo restores the captured path and active state.
/// </summary>
public class DetachProxyAction : IUndoableAction
{
    private readonly MediaItem _item;
    private readonly string? _oldProxyFilePath;
    private readonly bool _oldIsProxyActive;

    public string Description => "Remove Proxy";

    /// <summary>
    /// Snapshots the current ProxyFilePath and IsProxyActive before detachment so Undo can
    /// reconstruct the exact prior state rather than re-generating the proxy from scratch.
    /// </summary>
    public DetachProxyAction(MediaItem item, string? oldProxyFilePath, bool oldIsProxyActive)
    {
        _item = item;
        _oldProxyFilePath = oldProxyFilePath;
        _oldIsProxyActive = oldIsProxyActive;
    }

    /// <summary>
    /// Clears ProxyFilePath and IsProxyActive without touching the on-disk file —
    /// the proxy remains accessible if the user wants to reconnect it later via Undo.
    /// </summary>
    public void Execute()
    {
        // ProxySuppressed and ProxyDisabled are left untouched, so after a detach those flags
        // still hold their earlier values.
        _item.ProxyFilePath = null;
        _item.IsProxyActive = false;
    }

    /// <summary>
    /// Restores the path and active flag from the snapshot.
    /// </summary>
    public void Undo()
    {
        _item.ProxyFilePath = _oldProxyFilePath;
        _item.IsProxyActive = _oldIsProxyActive;
    }
}

/// <summary>
/// Snapshot of per-clip state captured before a WholeClip source replacement.
/// </summary>
public readonly record struct ReplaceWholeClipState(
    TimelineClip Clip,
    MediaItem OldMedia,
    TimeSpan OldSourceStart,
    TimeSpan OldDuration,
    string? OldName,
    string? OldThumb,
    string? OldMidThumb,
    string? OldTailThumb,
    string? OldFilmstrip,
    TimeSpan NewDuration,
    bool OldIsReversed = false);

/// <summary>
/// Undoable action that replaces one source MediaItem with another across every clip
/// referencing it. Each affected clip's MediaItem swaps, SourceStartTime is kept, Duration becomes
/// newDuration, reverse is cleared, and the thumbnail and filmstrip fields are cleared.
/// </summary>
public class ReplaceWholeMediaAction : IUndoableAction
{
    private readonly MediaPoolViewModel _pool;
    private readonly TimelineViewModel _timeline;
    private readonly MediaItem _oldMedia;
    private readonly MediaItem _newMedia;
    private readonly int _originalPoolIndex;
    private readonly bool _newMediaWasInPool;
    private readonly List<ReplaceWholeClipState> _clips;

    /// <summary>
    /// Status-bar summary in the form 'Replace "old.wav" with "new.wav"'.
    /// </summary>
    public string Description => $"Replace \"{_oldMedia.FileName}\" with \"{_newMedia.FileName}\"";

    /// <summary>
    /// Snapshots every clip in the affected set before mutation.
    /// </summary>
    public ReplaceWholeMediaAction(
        MediaPoolViewModel pool,
        TimelineViewModel timeline,
        MediaItem oldMedia,
        MediaItem newMedia,
        bool newMediaWasInPool,
        IEnumerable<ReplaceWholeClipState> clips)
    {
        _pool = pool;
        _timeline = timeline;
        _oldMedia = oldMedia;
        _newMedia = newMedia;
        _newMediaWasInPool = newMediaWasInPool;
        // The index is captured at construction, before Execute removes the old item; reading it
        // later would return -1. A missing item falls back to 0, so Undo reinserts it at the
        // front.
        _originalPoolIndex = pool.MediaItems.IndexOf(oldMedia);
        if (_originalPoolIndex < 0) _originalPoolIndex = 0;
        _clips = clips.ToList();
    }

    public void Execute()
    {
        foreach (ReplaceWholeClipState state in _clips)
        {
            // Every affected clip keeps its source offset, as the replacement itself does, so a
            // clip trimmed to 00:05–00:12 of the old file plays from 00:05 of the new one, and it
            // takes the new file name. The thumbnail and filmstrip arguments are left null, which
            // makes ApplyWholeToClip regenerate the start thumbnail.
            ApplyWholeToClip(state.Clip, _newMedia, state.OldSourceStart, state.NewDuration, _newMedia.FileName);
            state.Clip.IsReversed = false;
        }

        _pool.MediaItems.Remove(_oldMedia);

        // Both checks are needed: the flag covers media that started in the pool, and Contains
        // prevents a duplicate entry when Execute runs again as a redo.
        if (!_newMediaWasInPool && !_pool.MediaItems.Contains(_newMedia))
        {
            _pool.MediaItems.Add(_newMedia);
        }

        // The pool refresh runs after both collection edits, and the timeline length is recomputed
        // because every replaced clip's Duration may have changed.
        _pool.RefreshAfterMediaPoolMutation();
        _timeline.UpdateTimelineDuration();
        _timeline.NotifyClipModified();
    }

    public void Undo()
    {
        foreach (ReplaceWholeClipState state in _clips)
        {
            // The thumbnail and filmstrip paths are passed back explicitly, so a non-null OldThumb
            // skips regeneration and the captured images are shown again.
            ApplyWholeToClip(
                state.Clip,
                state.OldMedia,
                state.OldSourceStart,
                state.OldDuration,
                state.OldName,
                state.OldThumb,
                state.OldMidThumb,
                state.OldTailThumb,
                state.OldFilmstrip);
            state.Clip.IsReversed = state.OldIsReversed;
        }

        // Only media that this action added is taken out again. Media that was already in the pool
        // stays, because other clips or bins may use it.
        if (!_newMediaWasInPool)
        {
            _pool.MediaItems.Remove(_newMedia);
        }

        // The Contains guard keeps a repeated Undo from inserting the old item twice. The range
        // check keeps Insert from throwing when the pool has shrunk since Execute, and appends at
        // the end instead.
        if (!_pool.MediaItems.Contains(_oldMedia))
        {
            // For example, with an original index of 5 and only 3 items now in the pool, the old
            // item is inserted at 3.
            int insertIndex = _originalPoolIndex >= 0 && _originalPoolIndex <= _pool.MediaItems.Count
                ? _originalPoolIndex
                : _pool.MediaItems.Count;
            _pool.MediaItems.Insert(insertIndex, _oldMedia);
        }

        _pool.RefreshAfterMediaPoolMutation();
        _timeline.UpdateTimelineDuration();
        _timeline.NotifyClipModified();
    }

    /// <summary>
    /// Applies the WholeClip shape to a single clip — preserves StartTime+TrackLayer position,
    /// swaps MediaItem and writes the given source start, duration, thumbnail and filmstrip paths.
    /// </summary>
    private void ApplyWholeToClip(
        TimelineClip clip,
        MediaItem media,
        TimeSpan sourceStart,
        TimeSpan duration,
        string? name,
        string? thumb = null,
        string? midThumb = null,
        string? tailThumb = null,
        string? filmstrip = null)
    {
        // The clip's start time and lane are never written here, so only the source, trim and
        // images change while the position on the timeline stays.
        clip.MediaItem = media;
        // Drop any inherited GraphicData reference so Name and Thumb project through MediaItem.
        clip.GraphicData = null;
        clip.SourceStartTime = sourceStart;
        clip.Duration = duration;
        clip.Name = name;
        clip.ClipThumbnailPath = thumb;
        clip.MidFrameThumbnailPath = midThumb;
        clip.TailFrameThumbnailPath = tailThumb;
        clip.ClipFilmstripPath = filmstrip;
        // Invalidate the cached effective video source so playback picks up the swapped media.
        _timeline.MainViewModel?.InvalidateEffectiveVideoSource(clip.Id);
        // Only regenerate thumbnails when the caller didn't supply them (i.e. wholeClip path).
        if (thumb == null && clip.CanGenerateStartThumbnail)
        {
            clip.UpdateStartThumbnailAsync();
        }
    }
}

/// <summary>
/// Expanded clip editing view-model: one renderable/editable track inside the expanded panel.
/// </summary>
public sealed class ExpandedTimelineTrack
{
    /// <summary>
    /// The timeline lane being edited.
    /// </summary>
    public TimelineLayer Track { get; }

    /// <summary>
    /// The clip this panel was expanded from. Null for a plain track shown without any expansion.
    /// </summary>
    public TimelineClip? NestHost { get; }

    /// <summary>
    /// Clips to iterate for rendering this lane.
    /// </summary>
    public IReadOnlyList<TimelineClip> Clips { get; }

    /// <summary>
    /// Whether this lane is shown as muted.
    /// </summary>
    public bool IsMuted { get; }

    /// <summary>True when NestHost is non-null.</summary>
    public bool IsNested => NestHost != null;

    /// <summary>
    /// Stable unique key for this lane's UI slots, combining the nest host id (if any) with the track id.
    /// </summary>
    public string SlotKey { get; }

    public ExpandedTimelineTrack(TimelineLayer track, TimelineClip? nestHost, IReadOnlyList<TimelineClip> clips, bool isMuted)
    {
        Track = track;
        NestHost = nestHost;
        Clips = clips;
        IsMuted = isMuted;
        // The "N" format gives 32 hex digits without dashes. The same track reached through two
        // different nest hosts gets two distinct keys, and the "track:" and "nest:" prefixes keep
        // plain and nested keys from ever colliding.
        SlotKey = nestHost == null
            ? "track:" + track.Id.ToString("N")
            : "nest:" + nestHost.Id.ToString("N") + "/" + track.Id.ToString("N");
    }
}

/// <summary>
/// Undoable action for turning a media item's proxy on: holds the item's proxy state from before
/// the toggle and the state it has when the action is made; both sides pin the proxy again.
/// </summary>
public sealed class ProxyToggleUndoAction : IUndoableAction
{
    private readonly MediaPoolViewModel _pool;
    private readonly MediaItem _item;
    private readonly (bool Disabled, bool Active, string? Path) _old;
    private readonly (bool Disabled, bool Active, string? Path) _new;

    public string Description => "Enable Proxy";

    public ProxyToggleUndoAction(MediaPoolViewModel pool, MediaItem item, bool oldDisabled, bool oldActive, string? oldProxyFilePath)
    {
        _pool = pool;
        _item = item;
        _old = (oldDisabled, oldActive, oldProxyFilePath);
        _new = (item.ProxyDisabled, item.IsProxyActive, item.ProxyFilePath);
    }

    public void Execute() => Apply(_new);

    public void Undo() => Apply(_old);

    private void Apply((bool Disabled, bool Active, string? Path) state)
    {
        _item.ProxyDisabled = state.Disabled;
        _item.IsProxyActive = state.Active;
        _item.ProxyFilePath = state.Path;
        ProxyService.PinExistingProxy(_item);
        _pool.RefreshBinState();
    }
}
