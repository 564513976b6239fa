/*
 * Supplies the timeline editing commands for the editor: display settings, creating, switching and
 * closing timeline sequences, in and out points and markers, selection, grouping and locking,
 * plain and ripple deletion, copy, cut and paste, trimming, splitting, and background media
 * processing of the composite clip. Most commands that change the timeline wrap their work in an
 * undo step, either MainViewModel.PushUndoState and CommitUndoState with the same label or an
 * interaction undo scope that is armed and then marked pending. They then set HasUnsavedChanges
 * and ask MainViewModel for a frame render or a selection notification. Layers are read through
 * Tracks, but each clip is also held in the active sequence's Clips list, so inserting or removing
 * a clip has to touch both lists. Display settings with change hooks redraw through
 * RaiseTimelineVisualRefresh, and the thumbnail mode is pushed into every clip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Services.Effects;

namespace WelvoVan.ViewModels;

public partial class TimelineViewModel : ObservableObject
{
    /// <summary>
    /// Together with the three flags below, this holds the bypass and lock state shown for the
    /// selected clip. The Toggle commands further down reload all of these flags from
    /// MainViewModel's selected-clip properties after flipping a value on a clip.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MainViewModel.HasSelectedClip))]
    [NotifyPropertyChangedFor(nameof(MainViewModel.IsMotionKeyframeLockedOnSelectedClip))]
    [NotifyPropertyChangedFor(nameof(MainViewModel.IsClipEffectsBypassedOnSelectedClip))]
    [NotifyPropertyChangedFor(nameof(MainViewModel.IsClipTransformBypassedOnSelectedClip))]
    [NotifyPropertyChangedFor(nameof(MainViewModel.IsClipColorBypassedOnSelectedClip))]
    [NotifyPropertyChangedFor(nameof(MainViewModel.IsSelectedClipLocked))]
    private bool _isClipEffectsBypassed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MainViewModel.IsClipTransformBypassedOnSelectedClip))]
    [NotifyPropertyChangedFor(nameof(MainViewModel.IsClipEffectsBypassedOnSelectedClip))]
    [NotifyPropertyChangedFor(nameof(MainViewModel.IsClipColorBypassedOnSelectedClip))]
    private bool _isClipTransformBypassed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MainViewModel.IsMotionKeyframeLockedOnSelectedClip))]
    [NotifyPropertyChangedFor(nameof(MainViewModel.IsClipEffectsBypassedOnSelectedClip))]
    [NotifyPropertyChangedFor(nameof(MainViewModel.IsClipTransformBypassedOnSelectedClip))]
    private bool _isClipColorBypassed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MainViewModel.HasSelectedClip))]
    [NotifyPropertyChangedFor(nameof(MainViewModel.IsMotionKeyframeLockedOnSelectedClip))]
    [NotifyPropertyChangedFor(nameof(MainViewModel.IsClipEffectsBypassedOnSelectedClip))]
    [NotifyPropertyChangedFor(nameof(MainViewModel.IsClipTransformBypassedOnSelectedClip))]
    [NotifyPropertyChangedFor(nameof(MainViewModel.IsClipColorBypassedOnSelectedClip))]
    [NotifyPropertyChangedFor(nameof(MainViewModel.IsSelectedClipLocked))]
    private bool _isMotionKeyframeLocked;


    /// <summary>
    /// Each display setting that has an On…Changed hook redraws the timeline when it changes.
    /// ShowWaveform, ShowConnectionLines, UseMasterSpeed and ShowSpeedIndicator have no hook, so
    /// they only raise their own property change.
    /// </summary>
    [ObservableProperty]
    private bool _showClipName = true;
    partial void OnShowClipNameChanged(bool value) => RaiseTimelineVisualRefresh();

    [ObservableProperty]
    private bool _showWaveform = true;

    [ObservableProperty]
    private bool _showConnectionLines = true;

    [ObservableProperty]
    private bool _enableFilmstripGeneration = true;
    partial void OnEnableFilmstripGenerationChanged(bool value) => RaiseTimelineVisualRefresh();

    [ObservableProperty]
    private bool _useMasterSpeed = false;

    [ObservableProperty]
    private bool _showSpeedIndicator = true;

    [ObservableProperty]
    private string _speedIndicatorColor = "Yellow";
    partial void OnSpeedIndicatorColorChanged(string value) => RaiseTimelineVisualRefresh();

    [ObservableProperty]
    private double _playbackSpeed = 1.0;
    /// <summary>
    /// Only a difference above 0.001 is written to MainViewModel. Equal values are therefore not
    /// written back, which stops the two speeds from bouncing a change between each other if
    /// MainViewModel also sets this property.
    /// </summary>
    partial void OnPlaybackSpeedChanged(double value)
    {
        if (MainViewModel != null && Math.Abs(MainViewModel.PlaybackSpeed - value) > 0.001)
        {
            MainViewModel.PlaybackSpeed = value;
        }
    }

    [ObservableProperty]
    private double _speedIndicatorThickness = 3.0;
    partial void OnSpeedIndicatorThicknessChanged(double value) => RaiseTimelineVisualRefresh();

    [ObservableProperty]
    private double _speedIndicatorWavelength = 24.0;
    partial void OnSpeedIndicatorWavelengthChanged(double value) => RaiseTimelineVisualRefresh();

    [ObservableProperty]
    private double _thumbnailHeightRatio = 0.55;
    partial void OnThumbnailHeightRatioChanged(double value) => RaiseTimelineVisualRefresh();

    [ObservableProperty]
    private ThumbnailFillMode _thumbnailFillMode = ThumbnailFillMode.Fit;
    partial void OnThumbnailFillModeChanged(ThumbnailFillMode value) => RaiseTimelineVisualRefresh();

    [ObservableProperty]
    private TimelineRulerUnit _timelineRulerUnit = TimelineRulerUnit.Frames;
    partial void OnTimelineRulerUnitChanged(TimelineRulerUnit value) => RaiseTimelineVisualRefresh();

    [ObservableProperty]
    private double _viewportWidth = 800;
    partial void OnViewportWidthChanged(double value) => UpdateTimelineDuration();

    [ObservableProperty]
    private double _layerHeightScale = 1.0;
    /// <summary>
    /// The layer scale feeds the summed track height, so TotalTracksHeight is raised for any
    /// binding that sizes the track area.
    /// </summary>
    partial void OnLayerHeightScaleChanged(double value) => OnPropertyChanged(nameof(TotalTracksHeight));

    [ObservableProperty]
    private TimelineThumbnailMode _timelineThumbnailMode = TimelineThumbnailMode.MiddleOnly;
    /// <summary>
    /// The new mode is pushed into every clip of every layer in Tracks so each clip can refresh its
    /// thumbnails. Clips of sequences that are not shown in Tracks are not notified.
    /// </summary>
    partial void OnTimelineThumbnailModeChanged(TimelineThumbnailMode value)
    {
        foreach (var layer in Tracks)
        {
            foreach (var clip in layer.Clips)
            {
                clip.NotifyThumbnailModeChanged(value);
            }
        }
    }

    [RelayCommand]
    private void ToggleShowFileNameOnClip() => ShowClipName = !ShowClipName;

    /// <summary>
    /// The undo range spans from zero to the current total duration plus 30 seconds. The new
    /// sequence's number is CustomTimelines.Count + 1, so with two custom timelines it is named
    /// "Timeline 3". Because the number comes from the count and not from existing names, a name
    /// can recur after a timeline has been closed.
    /// </summary>
    [RelayCommand]
    private void AddNewTimeline()
    {
        if (MainViewModel == null) return;

        MainViewModel.PushUndoStateTimes("Add Timeline", TimeSpan.Zero, MainViewModel.TotalDuration.Add(TimeSpan.FromSeconds(30)));

        int newIndex = CustomTimelines.Count + 1;
        var newTimeline = new TimelineSequence
        {
            Name = $"Timeline {newIndex}",
            LayerHeightScale = 1.0,
            LayerHeightScaleRight = 1.0,
            ContentTop = 0.0,
            ContentTopRight = 0.0,
        };

        // A new sequence starts with 30 empty layers, numbered 1 to 30.
        for (int i = 0; i < 30; i++)
        {
            newTimeline.Tracks.Add(new TimelineLayer(i + 1));
        }

        CustomTimelines.Add(newTimeline);
        // Switching makes the new sequence active and updates the title. Its duration is left
        // alone because the new sequence has no clips.
        SwitchToTimeline(newTimeline);
        MainViewModel.EditorTitle = $"v{MainViewModel.AssemblyVersion} - {newTimeline.Name}";

        MainViewModel.CommitUndoStateTimes("Add Timeline", TimeSpan.Zero, MainViewModel.TotalDuration.Add(TimeSpan.FromSeconds(30)));
    }

    /// <summary>
    /// Nothing happens for null or for the sequence that is already active. The maximum duration is
    /// taken from the sequence only when it has clips, so switching to an empty sequence keeps the
    /// previous maximum.
    /// </summary>
    [RelayCommand]
    private void SwitchToTimeline(TimelineSequence? seq)
    {
        if (seq == null || ReferenceEquals(seq, ActiveTimeline)) return;
        ActiveTimeline = seq;
        MainViewModel.EditorTitle = $"v{MainViewModel.AssemblyVersion} - {seq.Name}";
        if (seq.Clips.Count > 0)
            MainViewModel.TimelineMaxDuration = seq.Duration;
    }

    /// <summary>
    /// The main timeline can never be closed. When the active sequence is closed, the one that took
    /// its place in the list becomes active; if the closed one was last, the new last one does. For
    /// example, closing B in [A, B, C] selects C, and then closing C selects B. With no custom
    /// timelines left, the main timeline is used.
    /// </summary>
    [RelayCommand]
    private void CloseTimeline(TimelineSequence? seq)
    {
        if (MainViewModel == null || seq == null || ReferenceEquals(seq, MainTimeline)) return;

        MainViewModel.PushUndoState("Close Timeline");
        int index = CustomTimelines.IndexOf(seq);
        CustomTimelines.Remove(seq);

        if (ReferenceEquals(ActiveTimeline, seq))
        {
            if (index >= CustomTimelines.Count)
                index = CustomTimelines.Count - 1;
            // An index of -1 occurs when the list is now empty, or when the sequence was not in
            // it. Both cases fall through to MainTimeline.
            TimelineSequence? next = index >= 0 ? CustomTimelines[index] : null;
            SwitchToTimeline(next ?? MainTimeline);
        }

        HasUnsavedChanges = true;
        MainViewModel.CommitUndoState("Close Timeline");
    }

    /// <summary>
    /// A request is ignored when the playhead is within 0.013 seconds of the current in point. An
    /// OutPoint of zero counts as unset, so the end bound becomes TotalDuration. For example, with
    /// OutPoint 0, TotalDuration 60 s and the playhead at 10 s, the in point becomes 10 s. A
    /// playhead at or past the end is rejected.
    /// </summary>
    [RelayCommand]
    public void SetInPoint()
    {
        if (MainViewModel == null || Math.Abs(MainViewModel.PlaybackTime.TotalSeconds - InPoint.TotalSeconds) < 0.013) return;
        var start = MainViewModel.PlaybackTime;
        var end = OutPoint == TimeSpan.Zero ? TotalDuration : OutPoint;
        if (start >= end) return;

        MainViewModel.PushUndoStateTimes("Set In Point", start, end);

        InPoint = MainViewModel.PlaybackTime;
        // The in point is kept both on this view model and on the active sequence, which keeps it
        // per timeline.
        ActiveTimeline.InPoint = InPoint;

        HasUnsavedChanges = true;
        MainViewModel.CommitUndoStateTimes("Set In Point", start, end);
    }

    /// <summary>
    /// The start bound is the current in point, which is zero when unset. An out point at or before
    /// it is rejected, so the out point always lies after the in point.
    /// </summary>
    [RelayCommand]
    public void SetOutPoint()
    {
        if (MainViewModel == null || Math.Abs(MainViewModel.PlaybackTime.TotalSeconds - OutPoint.TotalSeconds) < 0.013) return;
        var start = InPoint;
        var end = MainViewModel.PlaybackTime;
        if (end <= start) return;

        MainViewModel.PushUndoStateTimes("Set Out Point", start, end);

        OutPoint = MainViewModel.PlaybackTime;
        ActiveTimeline.OutPoint = OutPoint;

        HasUnsavedChanges = true;
        MainViewModel.CommitUndoStateTimes("Set Out Point", start, end);
    }

    [RelayCommand]
    public void ClearLoopRegion()
    {
        // When all four points are already zero, no undo step is recorded. Otherwise both the
        // view-model copies and the active sequence's copies are reset together so they stay in
        // step.
        if (MainViewModel == null || (InPoint == TimeSpan.Zero && OutPoint == TimeSpan.Zero && LoopStartPoint == TimeSpan.Zero && LoopEndPoint == TimeSpan.Zero)) return;
        MainViewModel.PushUndoState("Clear Loop");

        InPoint = TimeSpan.Zero;
        OutPoint = TimeSpan.Zero;
        LoopStartPoint = TimeSpan.Zero;
        LoopEndPoint = TimeSpan.Zero;

        ActiveTimeline.InPoint = TimeSpan.Zero;
        ActiveTimeline.OutPoint = TimeSpan.Zero;
        ActiveTimeline.LoopStart = TimeSpan.Zero;
        ActiveTimeline.LoopEnd = TimeSpan.Zero;

        HasUnsavedChanges = true;
        MainViewModel.CommitUndoState("Clear Loop");
    }

    /// <summary>
    /// Duplicates are found by exact TimeSpan equality, so a marker a single tick away is still
    /// added. The undo step is pushed and committed whether or not a marker is added.
    /// </summary>
    [RelayCommand]
    public void AddMarker()
    {
        if (MainViewModel == null) return;
        MainViewModel.PushUndoState("Add Marker");

        var time = MainViewModel.PlaybackTime;
        if (!ActiveTimeline.Markers.Contains(time))
        {
            // The marker is inserted in order, not appended, so the sequence's marker list stays
            // sorted by time.
            InsertMarkerSorted(time);
            HasUnsavedChanges = true;
        }

        MainViewModel.CommitUndoState("Add Marker");
    }

    /// <summary>
    /// Removal matches the exact time value. The markers layout version is bumped whether or not a
    /// marker was removed.
    /// </summary>
    [RelayCommand]
    public void RemoveMarker(TimeSpan time)
    {
        if (MainViewModel == null) return;
        MainViewModel.PushUndoState("Remove Marker");

        ActiveTimeline.Markers.Remove(time);
        BumpMarkersLayoutVersion();
        HasUnsavedChanges = true;

        MainViewModel.CommitUndoState("Remove Marker");
    }

    [RelayCommand]
    public void GoToStart()
    {
        if (MainViewModel == null) return;
        MainViewModel.PlaybackTime = TimeSpan.Zero;
    }

    [RelayCommand]
    public void GoToEnd()
    {
        if (MainViewModel == null) return;
        MainViewModel.PlaybackTime = TotalDuration;
    }

    /// <summary>
    /// This is a one-shot flag. NotifyClickBoxSelect sets it, and ConsumeClickBoxSelectFlag returns
    /// it and clears it, so only the first check after a box selection sees true.
    /// </summary>
    private bool _ignoreNextClickAfterboxSelect = false;

    public void NotifyClickBoxSelect()
    {
        _ignoreNextClickAfterboxSelect = true;
    }

    public bool ConsumeClickBoxSelectFlag()
    {
        bool result = _ignoreNextClickAfterboxSelect;
        _ignoreNextClickAfterboxSelect = false;
        return result;
    }

    /// <summary>
    /// Every clip of every layer in Tracks becomes selected. Representatives for empty containers
    /// are then selected, and the preview follows whatever SelectedClip resolves to.
    /// </summary>
    [RelayCommand]
    public void SelectAll()
    {
        if (MainViewModel == null) return;

        foreach (var layer in Tracks)
        {
            foreach (var clip in layer.Clips)
            {
                clip.IsSelected = true;
            }
        }
        SelectEmptyContainerRepresentatives();
        SelectedClipForPreview = SelectedClip;
    }

    /// <summary>
    /// When no selected clip is grouped, the command returns before the undo push, so no empty undo
    /// entry is recorded.
    /// </summary>
    [RelayCommand]
    public void UngroupSelectedClips()
    {
        if (MainViewModel == null) return;

        bool anyGrouped = Tracks.Any(l => l.Clips.Any(c => c.IsSelected && c.IsGrouped));
        if (!anyGrouped) return;

        MainViewModel.PushUndoState("Ungroup Clips");

        foreach (var layer in Tracks)
        {
            foreach (var clip in layer.Clips)
            {
                if (clip.IsSelected && clip.IsGrouped)
                {
                    clip.IsGrouped = false;
                }
            }
        }

        if (MainViewModel.TrackLinkingRules is { } rules)
        {
            // The linking rules to remove are taken from every layer that holds a selected clip,
            // grouped or not. The sorted layer values are read in adjacent pairs, so for layers 2,
            // 5 and 7 the rules (2,5) and (5,7) are removed, while (2,7) is kept. Equal values are
            // skipped, and the rules are then serialized back to JSON.
            var selectedLayerValues = Tracks
                .Where(l => l.Clips.Any(c => c.IsSelected))
                .Select(l => l.LayerValue)
                .OrderBy(v => v)
                .ToList();
            if (selectedLayerValues.Count >= 2)
            {
                for (int i = 0; i < selectedLayerValues.Count - 1; i++)
                {
                    int lo = selectedLayerValues[i], hi = selectedLayerValues[i + 1];
                    if (lo == hi) continue;
                    rules.Remove(lo < hi ? (lo, hi) : (hi, lo));
                }
                MainViewModel.TrackLinkingRulesJson = TrackLinkingRulesParser.Serialize(rules);
            }
        }

        HasUnsavedChanges = true;
        MainViewModel.CommitUndoState("Ungroup Clips");
        MainViewModel.RequestFrameRender();
    }

    /// <summary>
    /// At least two selected clips are needed. When all of them are already grouped, the command
    /// returns before any undo step is recorded.
    /// </summary>
    [RelayCommand]
    public void GroupSelectedClips()
    {
        if (MainViewModel == null) return;

        var selectedClips = Tracks.SelectMany(l => l.Clips).Where(c => c.IsSelected).ToList();
        if (selectedClips.Count <= 1) return;

        bool allGrouped = selectedClips.All(c => c.IsGrouped);
        if (allGrouped) return;

        MainViewModel.PushUndoState("Group Clips");

        foreach (var clip in selectedClips)
        {
            if (!clip.IsGrouped)
            {
                clip.IsGrouped = true;
            }
        }

        if (MainViewModel.TrackLinkingRules is { } rules)
        {
            // Adjacent layer pairs are linked by the same scheme used for ungrouping, each set to
            // RelativeOffset. Selected clips on layers 2, 5 and 7 add or overwrite (2,5) and
            // (5,7), with the lower value always first in the key.
            var selectedLayerValues = Tracks
                .Where(l => l.Clips.Any(c => c.IsSelected))
                .Select(l => l.LayerValue)
                .OrderBy(v => v)
                .ToList();
            if (selectedLayerValues.Count >= 2)
            {
                for (int i = 0; i < selectedLayerValues.Count - 1; i++)
                {
                    int lo = selectedLayerValues[i], hi = selectedLayerValues[i + 1];
                    if (lo == hi) continue;
                    int min = lo < hi ? lo : hi;
                    int max = lo < hi ? hi : lo;
                    rules[(min, max)] = TrackLinkingMode.RelativeOffset;
                }
                MainViewModel.TrackLinkingRulesJson = TrackLinkingRulesParser.Serialize(rules);
            }
        }

        HasUnsavedChanges = true;
        MainViewModel.CommitUndoState("Group Clips");
        MainViewModel.RequestFrameRender();
    }

    /// <summary>
    /// With fewer than two selected clips this does nothing, even when a lone selected clip is
    /// grouped. Otherwise the clips are ungrouped only when every selected clip is grouped; a mixed
    /// selection is grouped.
    /// </summary>
    [RelayCommand]
    public void ToggleGroupSelectedClips()
    {
        var selectedClips = Tracks.SelectMany(l => l.Clips).Where(c => c.IsSelected).ToList();
        if (selectedClips.Count <= 1) return;

        bool allGrouped = selectedClips.All(c => c.IsGrouped);
        if (allGrouped)
        {
            UngroupSelectedClips();
        }
        else
        {
            GroupSelectedClips();
        }
    }

    /// <summary>
    /// The new lock state is the inverse of the first selected clip's state and is applied to every
    /// selected clip. A mixed selection therefore becomes uniform: if the first clip is locked, all
    /// of the selected clips end up unlocked.
    /// </summary>
    [RelayCommand]
    public void ToggleLockSelectedClips()
    {
        if (MainViewModel == null) return;

        var selected = ActiveTimeline.GetAllSelectedClips();
        if (selected.Count == 0) return;

        MainViewModel.PushUndoState(selected.Count == 1 ? "Lock Clip" : "Lock Clips");

        bool lockState = !selected[0].IsLocked;
        foreach (var clip in selected)
        {
            clip.IsLocked = lockState;
            clip.NotifyIsLockedChanged();
        }

        HasUnsavedChanges = true;
        MainViewModel.CommitUndoState(selected.Count == 1 ? "Lock Clip" : "Lock Clips");
    }

    /// <summary>
    /// The clip is marked selected before the undo push, and then only its own lock state is
    /// flipped.
    /// </summary>
    [RelayCommand]
    public void ToggleLockClip(TimelineClip? clip)
    {
        if (MainViewModel == null || clip == null) return;

        clip.IsSelected = true;
        MainViewModel.PushUndoState("Lock Clip");

        clip.IsLocked = !clip.IsLocked;
        clip.NotifyIsLockedChanged();

        HasUnsavedChanges = true;
        MainViewModel.CommitUndoState("Lock Clip");
    }

    [RelayCommand]
    public void OpenClipEffects(TimelineClip? clip)
    {
        if (MainViewModel == null || clip == null) return;
        // The workspace is started only for a clip whose id differs from the open one, compared
        // ignoring case, so reopening the same clip does not restart it.
        if (!string.Equals(MainViewModel.EffectsWorkspaceClipId, clip.Id, StringComparison.OrdinalIgnoreCase))
            MainViewModel.BeginEffectsWorkspaceForClip(clip);
    }

    /// <summary>
    /// After flipping the clip's value, all four flags are reloaded from MainViewModel's
    /// selected-clip values. They therefore describe the selected clip, which may not be the clip
    /// that was toggled. No undo step is recorded.
    /// </summary>
    [RelayCommand]
    public void ToggleMotionKeyFreeze(TimelineClip? clip)
    {
        if (MainViewModel == null || clip == null) return;

        clip.IsMotionKeyframeLocked = !clip.IsMotionKeyframeLocked;
        clip.NotifyMotionKeyframeLockChanged();
        IsMotionKeyframeLocked = MainViewModel.IsMotionKeyframeLockedOnSelectedClip;
        IsClipEffectsBypassed = MainViewModel.IsClipEffectsBypassedOnSelectedClip;
        IsClipTransformBypassed = MainViewModel.IsClipTransformBypassedOnSelectedClip;
        IsClipColorBypassed = MainViewModel.IsClipColorBypassedOnSelectedClip;
    }

    /// <summary>
    /// This flips the effects bypass on the given clip without an undo step, then reloads three of
    /// the selection flags. The motion lock flag is left as it was.
    /// </summary>
    [RelayCommand]
    public void ToggleClipEffects(TimelineClip? clip)
    {
        if (MainViewModel == null || clip == null) return;
        clip.AreClipEffectsBypassed = !clip.AreClipEffectsBypassed;
        IsClipEffectsBypassed = MainViewModel.IsClipEffectsBypassedOnSelectedClip;
        IsClipTransformBypassed = MainViewModel.IsClipTransformBypassedOnSelectedClip;
        IsClipColorBypassed = MainViewModel.IsClipColorBypassedOnSelectedClip;
    }

    [RelayCommand]
    public void ToggleClipTransformBypass(TimelineClip? clip)
    {
        if (MainViewModel == null || clip == null) return;
        clip.IsClipTransformBypassed = !clip.IsClipTransformBypassed;
        IsClipEffectsBypassed = MainViewModel.IsClipEffectsBypassedOnSelectedClip;
        IsClipTransformBypassed = MainViewModel.IsClipTransformBypassedOnSelectedClip;
        IsClipColorBypassed = MainViewModel.IsClipColorBypassedOnSelectedClip;
    }

    [RelayCommand]
    public void ToggleClipColorBypass(TimelineClip? clip)
    {
        if (MainViewModel == null || clip == null) return;
        clip.IsClipColorBypassed = !clip.IsClipColorBypassed;
        IsClipEffectsBypassed = MainViewModel.IsClipEffectsBypassedOnSelectedClip;
        IsClipTransformBypassed = MainViewModel.IsClipTransformBypassedOnSelectedClip;
        IsClipColorBypassed = MainViewModel.IsClipColorBypassedOnSelectedClip;
    }

    /// <summary>
    /// This and the three commands after it only guard against null and hand the clip to the
    /// same-named MainViewModel method.
    /// </summary>
    [RelayCommand]
    public void AddMotionKeyframeAtPlayhead(TimelineClip? clip)
    {
        if (MainViewModel == null || clip == null) return;
        MainViewModel.AddMotionKeyframeAtPlayhead(clip);
    }

    [RelayCommand]
    public void RemoveMotionKeyframeAtPlayhead(TimelineClip? clip)
    {
        if (MainViewModel == null || clip == null) return;
        MainViewModel.RemoveMotionKeyframeAtPlayhead(clip);
    }

    [RelayCommand]
    public void ClearMotionKeyframes(TimelineClip? clip)
    {
        if (MainViewModel == null || clip == null) return;
        MainViewModel.ClearMotionKeyframes(clip);
    }

    [RelayCommand]
    public void ResetClipTransform(TimelineClip? clip)
    {
        if (MainViewModel == null || clip == null) return;
        MainViewModel.ResetClipTransform(clip);
    }

    /// <summary>
    /// The largest layer scale whose summed layer heights fit ViewportHeight is found by bisecting
    /// between 0.25 and 5.0 ten times. This leaves a bracket width of about 4.75 / 1024 ≈ 0.0046.
    /// minScale only ever moves to a scale that fit, so if even 0.25 is too tall, every step lowers
    /// maxScale and 0.25 is applied anyway.
    /// </summary>
    [RelayCommand]
    public void FitToContent()
    {
        if (Tracks.Count == 0 || TotalDuration == TimeSpan.Zero) return;

        double availableHeight = ViewportHeight;
        if (availableHeight <= 0) return;

        double maxScale = 5.0;
        
        double minScale = 0.25;
        for (int i = 0; i < 10; i++)
        {
            double mid = (minScale + maxScale) / 2.0;
            
            // Evaluate
            double currentTotal = 0;
            for (int j = 0; j < Tracks.Count; j++)
            {
                // Each layer's height depends on the candidate scale, the layer's position, the
                // layer count and the sequence's ContentTop, so the whole stack is summed again at
                // every step.
                currentTotal += Tracks[j].GetHeight(mid, j, Tracks.Count, ActiveTimeline.ContentTop);
            }

            if (currentTotal > availableHeight)
            {
                maxScale = mid; // Need smaller scale
            }
            else
            {
                minScale = mid; // Need larger scale
            }
        }
        
        LayerHeightScale = minScale;
    }

    /// <summary>
    /// Raised after a clip deletion with the first selected clip, the one that also names the undo
    /// step.
    /// </summary>
    public event Action<TimelineClip?> ClipSelectedForDeletion;

    [RelayCommand]
    public void DeleteSelected()
    {
        // The ids are captured before anything is deleted because the clips are gone afterwards. A
        // selected layer takes precedence: when any layer is selected, only tracks are deleted,
        // and selected clips on other layers stay. Neighbour previews are still computed for every
        // captured id.
        var clipIds = Tracks.SelectMany(x => x.Clips).Where(x => x.IsSelected).Select(x => x.Id).ToList();

        if (Tracks.Any(x => x.IsLayerSelected))
        {
            DeleteSelectedTracks();
        }
        else
        {
            DeleteSelectedClip();
        }

        if (clipIds.Count > 0)
        {
            MainViewModel?.ComputeNeighbourPreviews(clipIds);
        }
    }

    [RelayCommand]
    public void DeleteSelectedClip()
    {
        // The first selected clip leads the undo step and the refocus; every selected clip is
        // deleted.
        var clip = Tracks.SelectMany(x => x.Clips).FirstOrDefault(x => x.IsSelected);

        if (clip != null)
        {
            var layer = Tracks.FirstOrDefault(l => l.Clips.Contains(clip));
            MainViewModel?.PushUndoState("Delete Clip");
            var sequence = ActiveTimeline;
            TimelineClip? nextFocus = null;
            // A follow-up focus is chosen only when the first clip's layer keeps other clips and
            // none of them covers the current time. It is read before the removal loop, while the
            // selection is still intact.
            if (layer != null && SelectAfterClipRemoval(sequence, layer, clip))
                nextFocus = SmartPlaybackSwitching.FirstSelectedClipByStart(sequence);

            // Each selected clip leaves its layer and the sequence's clip list.
            foreach (var selected in Tracks.SelectMany(x => x.Clips).Where(x => x.IsSelected).ToList())
            {
                // The selection is copied to a list first because both the layer lists and the
                // sequence list are changed during the loop.
                Tracks.FirstOrDefault(l => l.Clips.Contains(selected))?.Clips.Remove(selected);
                sequence.Clips.Remove(selected);
            }
            HasUnsavedChanges = true;
            // The undo label carries only the first clip's file name, even when several clips are
            // deleted.
            MainViewModel?.CommitUndoState($"Delete {clip.FileName}");
            ClipSelectedForDeletion?.Invoke(clip);
            ApplyClipSelectionAndCompositeFocus(sequence, nextFocus);
            MainViewModel?.NotifySelectedClipsChanged();
            MainViewModel?.RequestFrameRender();

            // When the clip open in the effects workspace no longer exists in the sequence,
            // effects edit mode is turned off.
            if (MainViewModel != null)
            {
                MainViewModel.EffectsWorkspaceMultipleClipsSelected = MainViewModel.TimelineHasMultipleSelectedClips;
                if (MainViewModel.IsInEffectsEditMode && !string.IsNullOrEmpty(MainViewModel.EffectsWorkspaceClipId))
                {
                    if (!sequence.Clips.Any(c => c.Id == MainViewModel.EffectsWorkspaceClipId))
                        MainViewModel.IsInEffectsEditMode = false;
                }
            }
        }
    }

    /// <summary>
    /// Returns true only when the layer keeps at least one other clip, none of those covers the
    /// current time, and at least one either starts after the current time or ends at or before it.
    /// An emptied layer returns false.
    /// </summary>
    private bool SelectAfterClipRemoval(TimelineSequence sequence, TimelineLayer layer, TimelineClip clip)
    {
        var remainingClipsInTrack = layer.Clips.Where(c => c != clip).OrderBy(c => c.TimelineInPoint).ToList();
        if (remainingClipsInTrack.Count == 0) return false;
        if (remainingClipsInTrack.Any(c2 => SequencePlaybackHelper.DoesClipCover(c2, sequence.CurrentTime))) return false;

        var nextClipInTrack = remainingClipsInTrack.FirstOrDefault(c => c.TimelineInPoint > sequence.CurrentTime);
        var prevClipInTrack = remainingClipsInTrack.LastOrDefault(c => c.TimelineInPoint + c.TimelineDuration <= sequence.CurrentTime);
        return nextClipInTrack != null || prevClipInTrack != null;
    }

    /// <summary>
    /// The deleted layer values go into _ignoreLinkColorSync for the duration of the delete. The
    /// set is cleared and link colors are synced again after a 500 ms delay, which runs after the
    /// undo commit.
    /// </summary>
    [RelayCommand]
    public void DeleteSelectedTracks()
    {
        var selectedLayers = Tracks.Where(x => x.IsLayerSelected).ToList();
        if (selectedLayers.Count == 0) return;
        foreach (var layer in selectedLayers) _ignoreLinkColorSync.Add(layer.LayerValue);

        MainViewModel?.PushUndoState(selectedLayers.Count == 1 ? "Delete Track" : "Delete Tracks");

        bool needsRecalc = false;
        var sequence = ActiveTimeline;
        var clipsToNotify = new List<TimelineClip>();

        foreach (var layer in selectedLayers)
        {
            foreach (var clip in layer.Clips)
            {
                // Clips with generating points have their cached drop shadow dropped before
                // removal.
                if (!string.IsNullOrEmpty(clip.GeneratingPoints) && MainViewModel != null)
                    MainViewModel.EffectPipeline.InvalidateDropShadow(clip, MainViewModel.ProcessingContext);

                if (sequence.Clips.FirstOrDefault(c => c.Id == clip.Id) != null)
                    sequence.Clips.Remove(clip);
            }
            // The duration is recalculated only when a deleted layer actually held clips.
            if (layer.Clips.Count > 0) needsRecalc = true;
            layer.Clips.Clear();

            if (sequence.Tracks.Contains(layer)) sequence.Tracks.Remove(layer);
        }

        if (needsRecalc) sequence.CalculateDuration();
        TimelineClip? nextFocus = sequence.Clips.Any() ? SmartPlaybackSwitching.FirstSelectedClipByStart(sequence) : null;
        HasUnsavedChanges = true;
        // Linking rules that mention any deleted layer value are removed along with the layers.
        MainViewModel?.RemoveRulesForLayerIds(selectedLayers.Select(l => l.LayerValue));

        ApplyClipSelectionAndCompositeFocus(sequence, nextFocus);
        MainViewModel?.NotifySelectedClipsChanged();
        SelectedClipForPreview = SelectedClip;

        if (MainViewModel != null)
        {
            MainViewModel.EffectsWorkspaceMultipleClipsSelected = MainViewModel.TimelineHasMultipleSelectedClips;
        }

        MainViewModel?.CommitUndoState(selectedLayers.Count == 1 ? "Delete Track" : "Delete Tracks");

        // The continuation is not bound to the UI thread, so the color sync is sent through the
        // application dispatcher. When no application is running, the sync is skipped.
        _ = Task.Delay(500).ContinueWith(_ =>
        {
            _ignoreLinkColorSync.Clear();
            Application.Current?.Dispatcher.Invoke(() => SyncTrackLinkColorsFromRules(rules: MainViewModel.TrackLinkingRules));
        });
    }

    [RelayCommand]
    public void CopyClips()
    {
        if (MainViewModel == null) return;

        // A SortedList keyed by layer value keeps the layers ascending, so the clipboard's layer
        // list and its origin (the smallest value) follow track order.
        var clipsToCopy = new SortedList<int, List<TimelineClip>>();
        var allSelected = Tracks.SelectMany(t => t.Clips).Where(c => c.IsSelected).ToList();

        foreach (var clip in allSelected)
        {
            var layer = Tracks.FirstOrDefault(l => l.Clips.Contains(clip));
            if (layer != null)
            {
                if (!clipsToCopy.TryGetValue(layer.LayerValue, out var list))
                {
                    list = new List<TimelineClip>();
                    clipsToCopy[layer.LayerValue] = list;
                }
                list.Add(clip);
            }
        }

        // Only layerValuesOrder is used here, as an emptiness check. Both early returns happen
        // before any clipboard state is touched, so an empty copy keeps the previous clipboard.
        TrackLayerSignatureParser.BuildCompact(Tracks, out var layerValuesOrder, out var trackIndexByLayerValue, out var layerValueToPos);
        if (layerValuesOrder.Count == 0)
            return;
        if (clipsToCopy.Count == 0)
            return;

        var clipboardLayerValues = clipsToCopy.Keys.ToList();
        int minLayerValue = clipsToCopy.Keys.Min();
        // Stored clip times are relative to the earliest selected start. For example, clips at 12
        // s and 15 s are stored at 0 s and 3 s, with a base of 12 s.
        var baseTime = clipsToCopy.Values.SelectMany(l => l).Min(c => c.TimelineInPoint);

        MainViewModel.ClipboardLayerOriginValue = minLayerValue;
        MainViewModel.ClipboardLayerValues = clipboardLayerValues;
        // The version counter is bumped on every copy so other code can tell that the clipboard
        // content changed.
        MainViewModel.ClipboardVersion++;
        MainViewModel.ClipboardBaseReferencePosition = baseTime;
        MainViewModel.ClipboardUseAbsoluteReference = false;
        MainViewModel.ClipboardClips.Clear();

        foreach (var kvp in clipsToCopy)
        {
            var layerClips = kvp.Value;
            // A layer with a single clip is copied as it is. On layers with several clips, the
            // copies are chained by start time: each copy takes the previous copy's NextTransition
            // as its own PreviousTransition, and the previous copy's NextTransition is then
            // cleared. The shared transition is therefore kept once, on the later clip.
            if (layerClips.Count <= 1)
            {
                MainViewModel.ClipboardClips.AddRange(layerClips.Select(c => new TimelineClip(c) { TimelineInPoint = c.TimelineInPoint - baseTime }));
            }
            else
            {
                TimelineClip? lastAdded = null;
                foreach (var clip in layerClips.OrderBy(c => c.TimelineInPoint))
                {
                    var copy = new TimelineClip(clip)
                    {
                        TimelineInPoint = clip.TimelineInPoint - baseTime,
                        PreviousTransition = lastAdded?.NextTransition ?? clip.PreviousTransition
                    };
                    if (lastAdded != null) lastAdded.NextTransition = null;
                    MainViewModel.ClipboardClips.Add(copy);
                    lastAdded = copy;
                }
            }
        }

        string payload = TrackLayerSignatureParser.BuildSignaturesPayload(clipsToCopy);
        const string Pfx = TrackLayerSignatureParser.ClipboardTag;

        // The system clipboard text is the tag followed by the signature payload. A failure to set
        // it is swallowed, so the internal clipboard still holds the copy.
        try
        {
            Clipboard.SetText(Pfx + payload);
        }
        catch { }

        MainViewModel.RefreshRelativeClipboardTimelineFromSnapshot();
        MainViewModel.LogMessageForced($"{MainViewModel.ClipboardClips.Count} Clips copied ({payload})");
    }

    [RelayCommand]
    public void CutClips()
    {
        // Copy runs first, then DeleteSelected. When a layer is selected, the delete removes
        // tracks rather than only the copied clips.
        CopyClips();
        DeleteSelected();
    }

    [RelayCommand]
    public void PasteClips()
    {
        if (MainViewModel == null || MainViewModel.ClipboardClips.Count == 0) return;

        // The zoom applied to pasted clips without locked zoom comes from the hovered clip when
        // its zoom is locked. Otherwise it is the zoom computed at the playhead.
        double currentZoom = 1.0;
        if (!string.IsNullOrEmpty(MainViewModel.HoveredClipId))
        {
            var hoveredClip = Tracks.SelectMany(l => l.Clips).FirstOrDefault(c => c.Id == MainViewModel.HoveredClipId);
            if (hoveredClip?.IsZoomKeyframeLocked == true)
            {
                currentZoom = hoveredClip.ZoomAmount;
            }
            else
            {
                currentZoom = MainViewModel.CalculateZoomAt(MainViewModel.PlaybackTime);
            }
        }
        else
        {
            currentZoom = MainViewModel.CalculateZoomAt(MainViewModel.PlaybackTime);
        }

        // The scope compares the clip lists before and after. Arm is called before any change and
        // ArmPending after all changes; the using disposes the scope when the method ends.
        using var scope = MainViewModel.BeginTimelineInteractionUndoScope("Paste Clips");
        scope.Register(scope.CreateTimelineClipListComparer($"Paste {MainViewModel.ClipboardClips.Count} clips"));

        try
        {
            scope.Arm();

            MainViewModel.ActiveSequence.ClearSelectionOnClipsAndLayers();
            var snapshot = MainViewModel.ClipboardClips.Select(c => new TimelineClip(c)).ToList();

            bool useAbsolutePaste = MainViewModel.ClipboardUseAbsoluteReference;
            // An absolute paste keeps the stored times. A relative paste shifts every clip by the
            // playhead minus the stored base reference position.
            TimeSpan timeOffset = useAbsolutePaste
                ? TimeSpan.Zero
                : MainViewModel.PlaybackTime - MainViewModel.ClipboardBaseReferencePosition;

            var targetTracksFromClipboard = MainViewModel.ClipboardLayerValues.Count > 0
                ? MainViewModel.ClipboardLayerValues.ToList()
                : snapshot.Select(c => c.TrackIndex).Distinct().OrderBy(x => x).ToList();

            var referenceOrigin = MainViewModel.ClipboardLayerOriginValue;

            // referenceIndex is the position of the layer whose value equals the clipboard origin.
            // When no such layer exists it is the track count, which points past the end so the
            // missing layers get created.
            int referenceIndex = MainViewModel.ActiveSequence.Tracks
                .Select((t, i) => new { t.LayerValue, Index = i })
                .FirstOrDefault(x => x.LayerValue == referenceOrigin)?.Index ?? MainViewModel.ActiveSequence.Tracks.Count;

            var createdLayersByTarget = new Dictionary<int, TimelineLayer>();

            foreach (var original in snapshot)
            {
                var copy = new TimelineClip(original);
                copy.TimelineInPoint = original.TimelineInPoint + timeOffset;

                // Read desired track from saved index even if caller set clip.Track.
                int targetLayerIndex = original.TrackIndex;

                int relativeTrackIndex = targetLayerIndex - referenceOrigin;
                // The target keeps the clip's distance from the origin layer. With origin 3 found
                // at position 2, a clip from track index 5 targets layer value 4.
                int targetLayerValue = referenceIndex + relativeTrackIndex;

                TimelineLayer targetLayer;

                // The cache makes clips that target the same layer value reuse one layer, so
                // layers created for the first clip are not looked up or created again.
                if (createdLayersByTarget.TryGetValue(targetLayerValue, out var createdLayer))
                {
                    targetLayer = createdLayer;
                }
                else
                {
                    // The layer is looked up in the sequence pasted into, where a missing one is
                    // also created.
                    targetLayer = MainViewModel.ActiveSequence.Tracks.FirstOrDefault(l => l.LayerValue == targetLayerValue);

                    if (targetLayer == null)
                    {
                        // Layers are appended, numbered count + 1, until the position exists. The
                        // layer is then taken by position, not by value.
                        while (MainViewModel.ActiveSequence.Tracks.Count <= targetLayerValue)
                        {
                            int nextIndex = MainViewModel.ActiveSequence.Tracks.Count + 1;
                            MainViewModel.ActiveSequence.Tracks.Add(new TimelineLayer(nextIndex));
                        }

                        targetLayer = MainViewModel.ActiveSequence.Tracks[targetLayerValue];
                    }

                    createdLayersByTarget[targetLayerValue] = targetLayer;
                }

                // Every pasted clip joins its target layer's Clips as well as the sequence's
                // Clips list.
                copy.Layer = targetLayer;
                targetLayer.Clips.Add(copy);
                copy.OriginalOpacity = copy.Opacity;
                copy.OriginalPlaybackSpeed = copy.SpeedRatio;
                copy.IsSelected = true;
                copy.IsExpanded = false;
                MainViewModel.ActiveSequence.Clips.Add(copy);
            }

            // Each snapshot entry is paired with the last snapshot.Count clips of the sequence
            // list. This relies on the loop above having appended the copies in snapshot order.
            for (int i = 0; i < snapshot.Count; i++)
            {
                var src = snapshot[i];
                var dst = MainViewModel.ActiveSequence.Clips[MainViewModel.ActiveSequence.Clips.Count - snapshot.Count + i];

                if (!src.IsZoomKeyframeLocked)
                {
                    // The zoom is added only when the clip has no "vzoom" value yet. Commas are
                    // replaced so the decimal separator is always a dot, whatever the culture.
                    dst.EffectManager.ValuesDictionary.TryAdd("vzoom", currentZoom.ToString("0." + new string('#', 339)).Replace(",", "."));
                }
                else
                {
                    // Locked zoom keyframes are copied, and shifted by the paste offset when there
                    // is one, so they stay aligned with the clip's new position.
                    if (timeOffset == TimeSpan.Zero)
                    {
                        dst.ZoomKeyframes = new List<TimelineEffectKeyframe>(src.ZoomKeyframes);
                    }
                    else
                    {
                        dst.ZoomKeyframes = src.ZoomKeyframes.Select(kf => new TimelineEffectKeyframe
                        {
                            TimelineOffset = kf.TimelineOffset + timeOffset, Value = kf.Value, IsIncluded = kf.IsIncluded
                        }).ToList();
                    }
                }

                // Clips that support motion are set to the upper-left anchor. Frame dimensions are
                // probed from the media when either of them is unknown.
                if (dst.SupportsMotion)
                {
                    if (dst.MotionPathAnchor != TimelineMotionPathAnchor.UpperLeft)
                        dst.MotionPathAnchor = TimelineMotionPathAnchor.UpperLeft;
                    if (dst.MotionSourceFrameWidth <= 0 || dst.MotionSourceFrameHeight <= 0)
                    {
                        var (mw, mh) = MainViewModel.ProbeClipMediaFrameDimensions(dst);
                        dst.SetMotionSourceFrameDimensions(mw, mh);
                    }
                }

                dst.MarkMotionEffectCacheDirty();

                // Master speed sync can change the clip's speed, so its duration is recalculated
                // when that happens.
                if (MainViewModel.ApplyMasterSpeedSyncIfNeeded(dst))
                    dst.CalculateDuration();
            }

            scope.ArmPending();
        }
        finally
        {
            // Runs even when the paste throws.
            omegaAudio.SetOmegaStates(true);
        }

        // The horizontal scroll target is the current time in seconds multiplied by the sequence
        // zoom.
        double deltaX = MainViewModel.ActiveSequence.CurrentTime.TotalSeconds * MainViewModel.ActiveSequence.Zoom;
        int deltaY = 0;

        if (MainViewModel.SelectedSpecialBin != null && MainViewModel.SelectedBinClip != null)
        {
            // Starting at the selected bin clip's track, the first track whose clips all start
            // after the current time is chosen. An empty track qualifies because All is true for
            // no clips.
            for (int y = MainViewModel.SelectedBinClip.TrackIndex; y < MainViewModel.ActiveSequence.Tracks.Count; y++)
            {
                var clipsOnTrack = MainViewModel.ActiveSequence.Tracks[y].Clips.Select(x => x.TimelineInPoint).OrderBy(x => x).ToList();
                if (clipsOnTrack.All(ts => ts > MainViewModel.ActiveSequence.CurrentTime))
                {
                    deltaY = y;
                    break;
                }
            }
        }

        MainCanvas.ScrollToHorizontalOffset(deltaX);
        // The vertical offset is the chosen track index plus 100 × LayerHeightScale. Track 2 at
        // scale 1.0 gives 102.
        MainCanvas.ScrollToVerticalOffset(deltaY + LayerHeightScale * 100);

        MainViewModel.SelectedClipForPreview = MainViewModel.SelectedClip;
        MainViewModel.NotifySelectedClipsChanged();
        MainViewModel.RequestFrameRender();
    }

    [RelayCommand]
    public void ExecuteRippleDelete()
    {
        if (MainViewModel == null) return;

        var selectedClips = Tracks.SelectMany(l => l.Clips).Where(c => c.IsSelected).ToList();
        if (selectedClips.Count == 0) return;
        MainViewModel.PushUndoState("Ripple Delete");

        // Clips are grouped by start time, and the groups are processed from the latest to the
        // earliest. Closing a later gap never moves an earlier group's start. For example, with
        // selected clips at 10 s (5 s long) and 30 s (4 s long), the 30 s gap closes first, then
        // the 10 s gap, and an unselected clip at 40 s ends up at 31 s.
        var groupedClips = selectedClips.GroupBy(c => c.TimelineInPoint).OrderBy(g => g.Key).ToList();

        for (int i = groupedClips.Count - 1; i >= 0; i--)
        {
            var group = groupedClips[i];
            // The gap length is the first clip's duration even when clips sharing a start time
            // differ in length; a group starting at zero closes its gap too.
            TimeSpan gapInTime = group.First().TimelineDuration;

            if (gapInTime.TotalSeconds > 0)
            {
                var rippleSequence = ActiveTimeline;
                // The deleted clips leave the sequence's clip list first, so the new total and
                // later lookups no longer count them.
                foreach (var c in group) rippleSequence.Clips.Remove(c);
                foreach (var clip in rippleSequence.Clips)
                {
                    // Only clips starting strictly after the group's start shift left. An
                    // unselected clip that starts at the same time stays in place.
                    if (clip.TimelineInPoint > group.Key)
                    {
                        clip.TimelineInPoint -= gapInTime;

                        if (omegaAudio.IsPlaying)
                        {
                            var layer = Tracks.FirstOrDefault(l => l.Clips.Contains(clip));
                            // While playback runs, the decoders of each shifted clip are resynced
                            // to its new position.
                            img.ImageProcessSyncedDecoders(this, clip.Hash, null, layer, true, true);
                        }
                    }
                }

                if (rippleSequence.InPoint > group.Key) rippleSequence.InPoint -= gapInTime;
                if (rippleSequence.OutPoint > group.Key) rippleSequence.OutPoint -= gapInTime;

                RebuildMarkersShiftedByPlayheadDelta(rippleSequence, -gapInTime);
                // Every remaining clip receives the new overall end as its total timeline
                // duration; an emptied sequence gets zero.
                TimeSpan newTotal = rippleSequence.Clips.Count > 0 ? rippleSequence.Clips.Max(c => c.TimelineInPoint + c.TimelineDuration) : TimeSpan.Zero;
                foreach (var c in rippleSequence.Clips) c.TotalTimelineDuration = newTotal;
                rippleSequence.CalculateDuration();

                foreach (var c in group.ToList())
                {
                    RemoveClipEffectVisualsIfAny(c);
                }

                foreach (var l in Tracks)
                {
                    var toRemove = l.Clips.Where(c => group.Contains(c)).ToList();
                    if (toRemove.Count == 0) continue;
                    // The group's clips leave every layer that holds them, and each layer changed
                    // this way rebuilds its adjacency cache.
                    l.Clips.RemoveAll(c => toRemove.Contains(c));
                    l.RebuildAdjacencyCache();
                }
            }
        }

        // When every layer is now empty, all tracks are removed from both the main and the active
        // timeline. Under full sync, every linking rule that touches a removed layer is removed as
        // well.
        if (Tracks.All(l => l.Clips.Count == 0))
        {
            for (int i = Tracks.Count - 1; i >= 0; i--)
            {
                var l = Tracks[i];

                if (MainViewModel.CurrentTrackLinkMode == TrackLinkingMode.FullSync)
                {
                    var tail = MainViewModel.TrackLinkingRules.Where(kv => kv.Key.min == l.LayerValue || kv.Key.max == l.LayerValue).Select(kv => kv.Key).ToList();
                    foreach (var key in tail) MainViewModel.TrackLinkingRules.Remove(key);
                    MainViewModel.TrackLinkingRulesJson = TrackLinkingRulesParser.Serialize(MainViewModel.TrackLinkingRules);
                }

                RemoveTrackPluginFxUi(l);

                MainTimeline.Tracks.Remove(l);
                ActiveTimeline.Tracks.Remove(l);
                HasUnsavedChanges = true;
            }

            SelectedLayer = null;
        }

        HasUnsavedChanges = true;

        bool currentIsComposite = IsUserSelectedComposite();
        TimelineClip? selectedClip = currentIsComposite ? (MainViewModel?.CompositePlaybackClip ?? SelectedClip) : SelectedClip;
        var sequence = ActiveTimeline;

        // When the user had selected a composite, that choice is cleared. Focus moves to the first
        // clip starting at or after the current time, or else to the clip that starts latest.
        if (currentIsComposite)
        {
            IsUserSelectedComposite(clear: true);
            var nextClip = sequence.Tracks.SelectMany(l => l.Clips).Where(c => c.TimelineInPoint >= sequence.CurrentTime).OrderBy(c => c.TimelineInPoint).FirstOrDefault();
            selectedClip = nextClip ?? sequence.Tracks.SelectMany(l => l.Clips).OrderByDescending(c => c.TimelineInPoint).FirstOrDefault();
        }

        // A stored previous clip hash whose clip is gone is cleared.
        if (!string.IsNullOrEmpty(sequence.PreviousClipHash) && Tracks.SelectMany(l => l.Clips).FirstOrDefault(c => c.Hash == sequence.PreviousClipHash) == null)
        {
            sequence.PreviousClipHash = string.Empty;
        }

        TimelineClip? finalFocus = selectedClip ?? sequence.Tracks.SelectMany(l => l.Clips).OrderBy(c => c.TimelineInPoint).FirstOrDefault();
        // In composite mode, the playback time is re-resolved after the deletion and the composite
        // clip is set without clearing layers. A clip that is not a media file reference falls
        // back to the last main timeline media clip when there is one.
        if (currentIsComposite && finalFocus != null && MainViewModel != null)
        {
            MainViewModel.PlaybackTime = MainViewModel.ResolveCompositeTimeAfterRippleDelete(sequence.CurrentTime);
            SelectedClip = null;
            SelectedLayer = null;
            MainViewModel.SetCompositePlaybackClipWithoutLayerClear(
                IsMediaFileReferenceClip(finalFocus) ? finalFocus : LastMainTimelineMediaClip ?? finalFocus);
            omegaAudio?.SetOmegaStates(false);
        }
        else
        {
            if (finalFocus != null) ActiveTimeline.ApplyClipSelection(finalFocus);
            else ActiveTimeline.ClearSelectionOnClipsAndLayers();
            SelectedClipForPreview = SelectedClip;
            MainViewModel?.NotifySelectedClipsChanged();
        }

        UpdateTimelineDuration();

        if (MainViewModel != null)
        {
            // Playback stops and recording controls are disabled when no composite clip is active.
            if (MainViewModel.CompositePlaybackClip == null && MainViewModel.IsCompositeClip == false)
            {
                MainViewModel.IsPlaying = false;
                MainViewModel.DisableRecordingControls();
            }

            MainViewModel.EffectsWorkspaceMultipleClipsSelected = MainViewModel.TimelineHasMultipleSelectedClips;
            // When the effects workspace's clip survived, the workspace is restarted for it so it
            // picks up the shifted timing. Otherwise edit mode is turned off.
            if (MainViewModel.IsInEffectsEditMode && !string.IsNullOrEmpty(MainViewModel.EffectsWorkspaceClipId))
            {
                var edited = sequence.Clips.FirstOrDefault(c => c.Id == MainViewModel.EffectsWorkspaceClipId);
                if (edited == null)
                    MainViewModel.IsInEffectsEditMode = false;
                else
                    MainViewModel.BeginEffectsWorkspaceForClip(edited);
            }

            // A clip with crop keyframes whose effect data is missing from the pipeline is reduced
            // to a single crop keyframe at the current time, built from its crop amount and
            // bounds.
            var all = sequence.Clips.Where(c => c.CropKeyframes is { Count: > 0 }).ToList();
            foreach (var clip in all)
            {
                var hash = clip.GetEffectHash();
                if (!MainViewModel.EffectPipeline.DoesEffectKeyframeDataExist(hash))
                {
                    clip.CropKeyframes = [];
                    clip.CropKeyframes.Add(new TimelineEffectKeyframe { IsIncluded = true, TimelineOffset = sequence.CurrentTime, Value = new TimelineCropValue(clip.CropAmount, clip.Bounds.Width, clip.Bounds.Height) });
                }
            }

            MainViewModel.NotifySelectedClipsChanged();
            omegaAudio.SetOmegaStates(false);
            MainViewModel.CommitUndoState("Ripple Delete");
        }
    }

    /// <summary>
    /// The gap runs from the latest end of any clip ending at or before the playhead to the
    /// earliest start of any clip starting at or after it. For example, with a clip ending at 8 s,
    /// the next starting at 11 s and the playhead at 9 s, the gap is 3 s. Nothing happens when the
    /// bounds are missing or do not form a positive gap. A selected clip is required, but the
    /// selection does not limit which layers change.
    /// </summary>
    [RelayCommand]
    public void RippleDeleteGapAtPlayhead()
    {
        if (MainViewModel == null) return;
        var sequence = ActiveTimeline;

        if (!sequence.Clips.Any(c => c.IsSelected)) return;

        TimeSpan playheadTime = sequence.CurrentTime;
        TimeSpan? leftClipEnd = null;
        TimeSpan? rightClipStart = null;

        foreach (var layer in sequence.Tracks)
        {
            var layerClips = layer.Clips.OrderBy(c => c.TimelineInPoint).ToList();
            var left = layerClips.LastOrDefault(c => c.TimelineInPoint + c.TimelineDuration <= playheadTime);
            var right = layerClips.FirstOrDefault(c => c.TimelineInPoint >= playheadTime);

            if (left != null && (leftClipEnd == null || left.TimelineInPoint + left.TimelineDuration > leftClipEnd)) leftClipEnd = left.TimelineInPoint + left.TimelineDuration;
            if (right != null && (rightClipStart == null || right.TimelineInPoint < rightClipStart)) rightClipStart = right.TimelineInPoint;
        }

        if (leftClipEnd == null || rightClipStart == null || rightClipStart <= leftClipEnd) return;
        TimeSpan gapDuration = rightClipStart.Value - leftClipEnd.Value;

        MainViewModel.PushUndoState("Ripple Delete Gap");
        MainViewModel.ActiveSequence.ClearSelectionOnClipsAndLayers();

        foreach (var layer in sequence.Tracks)
        {
            var left = layer.Clips.Any(c => c.TimelineInPoint + c.TimelineDuration <= playheadTime && c.TimelineInPoint + c.TimelineDuration >= leftClipEnd);
            var right = layer.Clips.Any(c => c.TimelineInPoint >= playheadTime && c.TimelineInPoint <= rightClipStart);

            // Only layers holding the clips that border the gap on both sides are changed; the
            // clips from the gap's end on shift left, so the bordering clips meet.
            if (left && right)
            {
                foreach (var clip in layer.Clips)
                {
                    // Every clip of a qualifying layer ends up selected, because the selection was
                    // cleared above.
                    clip.IsSelected = true;
                    if (clip.TimelineInPoint < leftClipEnd) continue;
                    clip.TimelineInPoint -= gapDuration;
                    TimelineClip s = sequence.Clips.FirstOrDefault(x => x.Id == clip.Id);
                    // The sequence's list may hold this very clip, already shifted above.
                    if (s != null && !ReferenceEquals(s, clip)) s.TimelineInPoint -= gapDuration;
                }
            }
        }

        SelectedClipForPreview = SelectedClip;

        // Only while playing, the playback time is moved back by the gap when it lies after the
        // left edge, and it never goes below zero.
        if (omegaAudio.IsPlaying)
        {
            TimeSpan current = MainViewModel.PlaybackTime;
            if (current > leftClipEnd) current -= gapDuration;
            if (current < TimeSpan.Zero) current = TimeSpan.Zero;
            MainViewModel.PlaybackTime = current;
        }

        RebuildMarkersShiftedByPlayheadDelta(sequence, -gapDuration);

        // Max throws on an empty sequence; a selected clip was required above, so it holds one.
        TimeSpan newTotal = sequence.Clips.Max(c => c.TimelineInPoint + c.TimelineDuration);
        foreach (var clip in sequence.Clips) clip.TotalTimelineDuration = newTotal;

        sequence.CalculateDuration();
        HasUnsavedChanges = true;
        MainViewModel.CommitUndoState("Ripple Delete Gap");
    }

    /// <summary>
    /// The playhead must lie strictly inside the clip. When it does not, the method returns before
    /// the scope is armed, so no undo entry is recorded.
    /// </summary>
    [RelayCommand]
    public void TrimStart(TimelineClip? clip)
    {
        if (MainViewModel == null || clip == null) return;
        using var scope = MainViewModel.BeginTimelineInteractionUndoScope("Trim Start");
        scope.Register(scope.CreateTimelineClipContentComparer($"Trim start on {clip.FileName}"));

        TimeSpan playhead = MainViewModel.PlaybackTime;
        if (playhead <= clip.TimelineInPoint || playhead >= clip.TimelineInPoint + clip.TimelineDuration) return;

        scope.Arm();

        // When clone siblings are resynced or the clip is in a link group, the other members are
        // trimmed first, each at the playhead mapped by its start; the clip itself is then trimmed
        // in the block below.
        if (TrimStartResyncCloneSiblings && LinkedCloneChainClips(clip).Count > 1)
        {
            HashSet<TimelineClip> trimStartCloneFamilySel = [.. LinkedCloneChainClips(clip)];
            foreach (var layer in Tracks)
            foreach (var other in layer.Clips.ToList())
            {
                if (ReferenceEquals(other, clip)) continue;
                if (ReferenceEquals(other.Layer, clip.Layer)) continue;
                if (!trimStartCloneFamilySel.Contains(other)) continue;
                // The playhead is mapped by start offset. For a clip starting at 10 s with the
                // playhead at 13 s, a sibling starting at 20 s is trimmed at 23 s, and only when
                // 23 s falls strictly inside that sibling. Siblings on the clip's own layer are
                // skipped.
                TimeSpan playheadOther = playhead - clip.TimelineInPoint + other.TimelineInPoint;
                if (playheadOther <= other.TimelineInPoint || playheadOther >= other.TimelineInPoint + other.TimelineDuration) continue;
                MainViewModel.ActiveSequence.ApplyClipSelection(clip);
                PerformTrim(other, playheadOther, isStart: true);
            }
        }
        else if (LinkService.IsClipInGroup(clip, out var trimGroup) && trimGroup.Count > 1)
        {
            foreach (var linked in trimGroup.ToList())
            {
                if (ReferenceEquals(linked, clip)) continue;
                TimeSpan playheadLinked = playhead - clip.TimelineInPoint + linked.TimelineInPoint;
                if (playheadLinked <= linked.TimelineInPoint || playheadLinked >= linked.TimelineInPoint + linked.TimelineDuration) continue;
                MainViewModel.ActiveSequence.ApplyClipSelection(clip);
                PerformTrim(linked, playheadLinked, isStart: true);
            }
        }
        {
            MainViewModel.ActiveSequence.ApplyClipSelection(clip);
            PerformTrim(clip, playhead, isStart: true);
        }

        // The sequence duration is recalculated once, after every trim.
        ActiveTimeline.CalculateDuration();
        scope.ArmPending();
    }

    /// <summary>
    /// Mirrors TrimStart, trimming the out edge instead. The same strict range check comes before
    /// arming, and the same mapping and order apply to clone siblings or link group members.
    /// </summary>
    [RelayCommand]
    public void TrimEnd(TimelineClip? clip)
    {
        if (MainViewModel == null || clip == null) return;
        using var scope = MainViewModel.BeginTimelineInteractionUndoScope("Trim End");
        scope.Register(scope.CreateTimelineClipContentComparer($"Trim end on {clip.FileName}"));

        TimeSpan playhead = MainViewModel.PlaybackTime;
        if (playhead <= clip.TimelineInPoint || playhead >= clip.TimelineInPoint + clip.TimelineDuration) return;

        scope.Arm();

        if (TrimEndResyncCloneSiblings && LinkedCloneChainClips(clip).Count > 1)
        {
            HashSet<TimelineClip> trimEndCloneFamilySel = [.. LinkedCloneChainClips(clip)];
            foreach (var layer in Tracks)
            foreach (var other in layer.Clips.ToList())
            {
                if (ReferenceEquals(other, clip)) continue;
                if (ReferenceEquals(other.Layer, clip.Layer)) continue;
                if (!trimEndCloneFamilySel.Contains(other)) continue;
                TimeSpan playheadOther = playhead - clip.TimelineInPoint + other.TimelineInPoint;
                if (playheadOther <= other.TimelineInPoint || playheadOther >= other.TimelineInPoint + other.TimelineDuration) continue;
                MainViewModel.ActiveSequence.ApplyClipSelection(clip);
                PerformTrim(other, playheadOther, isStart: false);
            }
        }
        else if (LinkService.IsClipInGroup(clip, out var trimGroupEnd) && trimGroupEnd.Count > 1)
        {
            foreach (var linked in trimGroupEnd.ToList())
            {
                if (ReferenceEquals(linked, clip)) continue;
                TimeSpan playheadLinked = playhead - clip.TimelineInPoint + linked.TimelineInPoint;
                if (playheadLinked <= linked.TimelineInPoint || playheadLinked >= linked.TimelineInPoint + linked.TimelineDuration) continue;
                MainViewModel.ActiveSequence.ApplyClipSelection(clip);
                PerformTrim(linked, playheadLinked, isStart: false);
            }
        }
        {
            MainViewModel.ActiveSequence.ApplyClipSelection(clip);
            PerformTrim(clip, playhead, isStart: false);
        }

        ActiveTimeline.CalculateDuration();
        scope.ArmPending();
    }

    /// <summary>
    /// The playhead must lie strictly inside the clip. The clip's effect cache is invalidated, and
    /// the need for an effects refresh is read, before anything is changed.
    /// </summary>
    [RelayCommand]
    public void SplitClipAtPlayhead(TimelineClip? clip)
    {
        if (MainViewModel == null || clip == null) return;
        TimeSpan playhead = MainViewModel.PlaybackTime;
        if (playhead <= clip.TimelineInPoint || playhead >= clip.TimelineInPoint + clip.TimelineDuration) return;

        MainViewModel.EffectPipeline.InvalidateClip(clip, MainViewModel.ProcessingContext);

        bool needsRefresh = MainViewModel.CheckIfEffectsNeedRefresh(clip);
        MainViewModel.PushUndoState("Split Clip");
        MainViewModel.ActiveSequence.ClearSelectionOnClipsAndLayers();

        // The split point in source time is the playhead minus the timeline start plus the source
        // in point. For example, a clip at 10 s on the timeline with source in 2 s and a duration
        // of 8 s, split at 13 s, gives source 5 s. The first half lasts 3 s; the second starts at
        // 13 s, lasts 5 s and begins at source 5 s.
        TimeSpan splitPointClip = playhead - clip.TimelineInPoint + clip.InPoint;

        // The first half's start rect is the last animation keyframe at or before the split, or a
        // unit rect. Its end rect is the value evaluated at the split.
        var bounds = clip.AnimationKeyframes.Where(k => k.TimelineOffset <= splitPointClip).OrderBy(k => k.TimelineOffset).ToList();
        Rect b1Start = bounds.Count > 0 ? bounds[^1].Value : new Rect(0, 0, 1, 1);
        Rect b1End = MainViewModel.GoToValue(clip, splitPointClip, true);

        TimeSpan totalOriginalDur = clip.TimelineDuration;
        TimeSpan secondDur = (clip.TimelineInPoint + totalOriginalDur) - playhead;
        TimeSpan firstDur = playhead - clip.TimelineInPoint;
        TimeSpan secondClipStart = playhead;

        TimeSpan newClipInPoint = clip.InPoint + firstDur;
        var clip2 = new TimelineClip(
            clip.FileName,
            clip.Layer,
            newClipInPoint,
            totalOriginalDur - firstDur,
            secondClipStart,
            secondDur,
            clip.FilePathOnSearch,
            clip.WorkingFilePath) { HasAudio = clip.HasAudio, AudioPreview = clip.AudioPreview, AudioLevels = clip.AudioLevels };

        clip2.ChildLinks.Clear();

        // Child links ending at or before the second half's source start stay with the first half.
        // Every other child is copied into the second half with its offset rebased by that start,
        // and is removed from the first half; i-- keeps the index on the next item.
        for (int i = 0; i < clip.ChildLinks.Count; i++)
        {
            var child = clip.ChildLinks[i];

            if (child.RelativeOffset + child.Clip.TimelineDuration <= newClipInPoint) continue;

            var relativeChild = new TimelineClip(child.Clip)
            {
                SharedID = child.Clip.SharedID,
                RelativeOffset = child.RelativeOffset - newClipInPoint,
                CachedClipHash = !string.IsNullOrEmpty(child.Clip.GeneratingPoints) ? child.Clip.CachedClipHash : string.Empty
            };

            clip2.ChildLinks.Add(new TimelineClipLink(clip2, relativeChild));
            clip.ChildLinks.RemoveAt(i);
            i--;
        }

        // A next transition moves to the second half with its offset mirrored inside the effect
        // duration, and the first half gets a fresh, empty next transition.
        if (!string.IsNullOrEmpty(clip.NextTransitionHash))
        {
            clip2.NextTransition = new TimelineTransition(clip2, TimelineTransitionEdge.Next) { Hash = clip.NextTransitionHash, TimelineOffset = clip.NextTransition.TimelineEffectDuration - clip.NextTransition.TimelineOffset };
            clip.NextTransition = new TimelineTransition(clip, TimelineTransitionEdge.Next);
        }

        // Each effect's keyframes are split at the source split point. Keyframes before it go to
        // the first half and keyframes exactly on it go to both; later keyframes go to the second
        // half with offsets rebased to the split or to the preceding keyframe, following the
        // branches below.
        foreach (var withEffect in clip.GetEffectiveEffectsMosaicQuad())
        {
            var kf1 = new List<TimelineEffectKeyframe>();
            var kf2 = new List<TimelineEffectKeyframe>();
            bool added = false;

            for (int k = 0; k < withEffect.Keyframes.Count; k++)
            {
                TimelineEffectKeyframe kf = withEffect.Keyframes[k];

                if (kf.TimelineOffset < splitPointClip)
                {
                    kf1.Add(kf);
                }
                else if (kf.TimelineOffset == splitPointClip)
                {
                    kf1.Add(kf);
                    kf2.Add(kf);
                    added = true;
                    // A keyframe exactly on the split point goes to both halves, and the next
                    // keyframe, if any, is re-based to the split so the second half starts with a span.
                    if (k + 1 < withEffect.Keyframes.Count)
                    kf2.Add(
                        new TimelineEffectKeyframe()
                        {
                            IsIncluded = withEffect.Keyframes[k + 1].IsIncluded, TimelineOffset = withEffect.Keyframes[k + 1].TimelineOffset - splitPointClip, Value = withEffect.Keyframes[k + 1].Value
                        });
                }
                else
                {
                    TimeSpan offset = kf.TimelineOffset - withEffect.Keyframes.Where(item => item.TimelineOffset < kf.TimelineOffset).MaxBy(item => item.TimelineOffset)!.TimelineOffset;
                    if (kf2.Count == 0) { kf2.Add(kf); kf2.Add(new TimelineEffectKeyframe    { TimelineOffset = kf.TimelineOffset - splitPointClip, IsIncluded = kf2.FirstOrDefault()!.IsIncluded, Value = kf2.FirstOrDefault()!.Value }); added = true; }
                    else
                    {
                        TimeSpan prev = kf2.Where(item => item.TimelineOffset < kf.TimelineOffset).OrderBy(item => item.TimelineOffset).LastOrDefault()?.TimelineOffset ?? TimeSpan.Zero;
                        offset = kf.TimelineOffset - prev;
                    }

                    if (!added && kf.TimelineOffset < secondClipStart + withEffect.Keyframes.Where(item => item.TimelineOffset > withEffect.Keyframes[k].TimelineOffset).OrderBy(item => item.TimelineOffset).FirstOrDefault()?.TimelineOffset)
                    {
                        kf2.Add(new TimelineEffectKeyframe() { IsIncluded = kf.IsIncluded, TimelineOffset = kf.TimelineOffset - splitPointClip, Value = kf.Value });
                        added = true;
                    }
                    else if (!added)
                    {
                        kf2.Add(new TimelineEffectKeyframe() { IsIncluded = kf.IsIncluded, TimelineOffset = offset, Value = kf.Value });
                        added = true;
                    }
                    else
                    {
                        kf2.Add(new TimelineEffectKeyframe() { IsIncluded = kf.IsIncluded, TimelineOffset = offset, Value = kf.Value });
                    }
                }
            }

            // Id 0 holds crop, 1 blur and 2 zoom. Any other id is a mosaic effect found by the
            // negated id, whose old keyframes are replaced by non-empty wrappers for each half.
            if (withEffect.Id == 0)
            {
                clip.CropKeyframes = kf1;
                clip2.CropKeyframes = kf2;
                TimelineCropValue v1 = clip.CropKeyframes.LastOrDefault()?.Value as TimelineCropValue;
                if (v1 == null)
                {
                    MainViewModel.LogMessageForced($"ERROR: Crop keyframe value has no crop data at this point! {clip.CropKeyframes}");
                    // Only the crop step is skipped; the split goes on and commits its undo state.
                    continue;
                }

                // Shrinks the right and bottom crop by the second half's share of the bounds; the
                // divisor is a double, so a crop length of 0 or over 100 cannot divide by zero.
                v1.RightCropLength -= Convert.ToInt32(clip2.Bounds.Width / (100.0 / v1.RightCropLength));
                v1.DownCropLength -= Convert.ToInt32(clip2.Bounds.Height / (100.0 / v1.DownCropLength));
                clip.CropKeyframes.Last().Value = v1;
            }
            else if (withEffect.Id == 1)
            {
                clip.BlurKeyframes = kf1; clip2.BlurKeyframes = kf2;
            }
            else if (withEffect.Id == 2)
            {
                clip.ZoomKeyframes = kf1; clip2.ZoomKeyframes = kf2;
            }
            else
            {
                TimelineMosaicKeyFrames value = clip.ParseMosaicKeyframes();
                TimelineMosaicKeyFrames.TimelineMosaicKeyFrameWrapper effect = value.FirstOrDefault(item => item.Id == -withEffect.Id);
                if (effect == null) continue;

                foreach (var child in effect.Keyframes) value.Remove(child);

                if (kf1.Count > 0) value.Add(new TimelineEffectKeyframeWrapper(-withEffect.Id, kf1));
                if (kf2.Count > 0) value.Add(new TimelineEffectKeyframeWrapper(-withEffect.Id, kf2));

                clip.MosaicKeyFrames = TimelineMosaicKeyFrames.Encode(value)!;
            }
        }

        // The first half keeps its start rect only when it had more than one animation keyframe.
        // Its end rect and the second half's start rect are both set to the rect at the split, so
        // the halves meet.
        clip.Left = bounds.Count > 0 && clip.AnimationKeyframes.Count > 1 ? b1Start : new Rect(0, 0, 1, 1);
        clip.Right = clip2.Left = b1End;

        clip2.OriginalOpacity = clip.OriginalOpacity;
        clip2.OriginalPlaybackSpeed = clip.OriginalPlaybackSpeed;

        // The second half switches to a matched phrase's file only when that phrase spans the
        // second half's whole source range. Its phrases are then matched again against that file.
        string? newWorkingFile = clip.Phrases.FirstOrDefault(item =>
            item.IsMatch &&
            item.TimelineOffset <= newClipInPoint &&
            item.TimelineOffset + item.TimelineDuration > newClipInPoint + clip2.TimelineDuration
        )?.FilePath;

        if (newWorkingFile != null)
        {
            clip2.WorkingFilePath = newWorkingFile;
            clip2.Phrases = img.GetWordMatch(clip2.WorkingFilePath, new List<TimelineClip> { clip2 });
            clip2.CurrentPhrase = clip2.Phrases.FirstOrDefault(item =>
                item.TimelineOffset <= newClipInPoint && item.TimelineOffset + item.TimelineDuration >= newClipInPoint + clip.TimelineDuration
            );
        }

        // Both halves share the sidecar path found for the original clip.
        clip.XMPFilePath = clip2.XMPFilePath = FindXMPForSubclip(clip);
        // The first half now ends at the split point.
        clip.TimelineDuration = firstDur;
        clip.Layer.Clips.Add(clip2);

        ActiveTimeline.Clips.Add(clip2);
        clip2.ProxyFilePath = UpdateTimelineProxyFilePath(clip2.FilePath);
        clip2.FilePathOnSearch = !string.IsNullOrWhiteSpace(clip.FilePathOnSearch) ? clip.FilePathOnSearch : clip.FilePath;
        // A proxy path whose file does not exist is dropped.
        if (!string.IsNullOrEmpty(clip2.ProxyFilePath) && !File.Exists(clip2.ProxyFilePath)) clip2.ProxyFilePath = string.Empty;

        // The playhead was read from PlaybackTime at the start, so the second half is selected
        // unless playback time has moved before it in the meantime.
        if (MainViewModel.PlaybackTime < playhead)
        {
            SelectedClip = clip;
            clip.IsExpanded = false;
        }
        else
        {
            SelectedClip = clip2;
            clip2.IsExpanded = false;
        }

        // Effects are resynced to the trimmed time range only when a refresh was needed or the
        // clip carries effects, and it still has effective effects.
        if ((needsRefresh || clip.Effects != null) && clip.GetEffectiveEffectsMosaicQuad().Count > 0)
        {
            MainViewModel.ResyncEffectsAfterClipTimeTrim(clip, MainViewModel.DocumentProvider, applyToRenderContext: true);
        }

        ActiveTimeline.CalculateDuration();
        UpdateClipTransitionCanvasObjects(clip);
        UpdateClipTransitionCanvasObjects(clip2);

        // While playing, the decoders of both halves are resynced.
        if (omegaAudio.IsPlaying)
        {
            var cl = Tracks.FirstOrDefault(l => l.Clips.Contains(clip));
            var cl2 = Tracks.FirstOrDefault(l => l.Clips.Contains(clip2));
            img.ImageProcessSyncedDecoders(this, clip.Hash, null, cl, true, true);
            img.ImageProcessSyncedDecoders(this, clip2.Hash, null, cl2, true, true);
        }

        HasUnsavedChanges = true;
        MainViewModel.CommitUndoState("Split Clip");
    }

    /// <summary>
    /// This works on the composite playback clip. IsExporting serves as a busy flag: the command
    /// returns at once while it is set, and it is set here until the finally block. The progress
    /// cancel action cancels the token source and clears the shared reference.
    /// </summary>
    [RelayCommand]
    public async Task StabilizeVideoAsync()
    {
        if (MainViewModel == null || MainViewModel.CompositePlaybackClip == null || MainViewModel.IsExporting) return;
        var clip = MainViewModel.CompositePlaybackClip;

        MainViewModel.IsExporting = true;
        var cts = new CancellationTokenSource();
        MainViewModel.MediaExportCancellationTokenSource = cts;
        MainViewModel.LoadingStatusService.ShowProgressStatus($"Stabilizing {clip.FileName}...", 0, cancelAction: () => { cts.Cancel(); MainViewModel.MediaExportCancellationTokenSource = null; });

        try
        {
            string stabilizedPath = await MainViewModel.EffectPipeline.ApplyStabilizationEffect(clip);

            // The clip is replaced with a copy pointing at the new file only when the pipeline
            // returned a different path. Failures are logged, and the finally block always resets
            // the busy state and hides the status.
            if (stabilizedPath != clip.WorkingFilePath)
            {
                var layer = MainViewModel.ActiveSequence.Tracks.FirstOrDefault(l => l.Clips.Contains(clip));
                ReplaceClip(clip, [new TimelineClip(clip) { WorkingFilePath = stabilizedPath }], layerOverview: layer);
            }
        }
        catch (Exception ex) { MainViewModel.LogMessage($"Stabilization failed: {ex.Message}", LogErrorLevel.Error); }
        finally
        {
            MainViewModel.IsExporting = false;
            MainViewModel.MediaExportCancellationTokenSource?.Dispose();
            MainViewModel.MediaExportCancellationTokenSource = null;
            MainViewModel.LoadingStatusService.HideLoadingStatus();
        }
    }

    /// <summary>
    /// Follows the same busy-flag and cancel pattern as stabilization. After a replacement, a new
    /// render stack token is assigned, the runtime cache is cleared and a render is forced.
    /// </summary>
    [RelayCommand]
    public async Task RemoveBackgroundAsync()
    {
        if (MainViewModel == null || MainViewModel.CompositePlaybackClip == null || MainViewModel.IsExporting) return;
        var clip = MainViewModel.CompositePlaybackClip;

        MainViewModel.IsExporting = true;
        var cts = new CancellationTokenSource();
        MainViewModel.MediaExportCancellationTokenSource = cts;
        MainViewModel.LoadingStatusService.ShowProgressStatus($"Removing Background from {clip.FileName}...", 0, cancelAction: () => { cts.Cancel(); MainViewModel.MediaExportCancellationTokenSource = null; });

        try
        {
            string alphaPath = await MainViewModel.EffectPipeline.ApplyBackgroundRemoval(clip);

            if (alphaPath != clip.WorkingFilePath)
            {
                var layer = MainViewModel.ActiveSequence.Tracks.FirstOrDefault(l => l.Clips.Contains(clip));
                ReplaceClip(clip, [new TimelineClip(clip) { WorkingFilePath = alphaPath }], layerOverview: layer);
                MainViewModel.RenderStackToken = Guid.NewGuid();
                MainViewModel.RenderStackRuntimeCache?.Clear();
                MainViewModel.RequestFrameRender(true);
            }
        }
        catch (Exception ex) { MainViewModel.LogMessage($"Background removal failed: {ex.Message}", LogErrorLevel.Error); }
        finally
        {
            MainViewModel.IsExporting = false;
            MainViewModel.MediaExportCancellationTokenSource?.Dispose();
            MainViewModel.MediaExportCancellationTokenSource = null;
            MainViewModel.LoadingStatusService.HideLoadingStatus();
        }
    }

    [RelayCommand]
    public void DetachAudio(TimelineClip? clip)
    {
        // Only clips without HasAudio are handled. The extracted file must exist before any undo
        // step is recorded.
        if (MainViewModel == null || clip == null) return;
        if (clip.HasAudio) { MainViewModel.LogMessageForced("Clip already has audio."); return; }

        string extractedAudio = MainViewModel.ExtractAudioFileFromClip(clip);
        if (extractedAudio == null || !File.Exists(extractedAudio)) return;

        MainViewModel.PushUndoState("Detach Audio");

        TimelineLayer targetLayer = new(-1) { PreferredHeight = 50, Clips = [] },
            layer = Tracks.FirstOrDefault(item => item.Clips.Contains(clip));

        // The layer after the clip's layer in the main timeline is reused when it already holds
        // audio clips. Otherwise AddLayer creates the target through the ref argument.
        int exists = MainTimeline.Tracks.IndexOf(layer) + 1;
        if (exists < MainTimeline.Tracks.Count && MainTimeline.Tracks[exists].Clips.Any(item => item.HasAudio == true)) targetLayer = MainTimeline.Tracks[exists];
        else AddLayer(ref targetLayer);

        TimelineClip newAudioClip = new(extractedAudio, targetLayer, clip.InPoint, clip.TimelineDuration, clip.TimelineInPoint, clip.TimelineDuration, extractedAudio, extractedAudio) { HasAudio = true };

        // For effects with id -1, the mosaic wrapper with id 1 is copied to the audio clip.
        // Parsing stops for that group when no such wrapper exists.
        foreach (IGrouping<string, TimelineEffectData> grouped in clip.GetEffectiveEffectsMosaicQuad().GroupBy(item => item.Hash))
        {
            foreach (TimelineEffectData effect in grouped)
            {
                if (effect.Id != -1) continue;
                TimelineMosaicKeyFrames value = clip.ParseMosaicKeyframes();
                TimelineMosaicKeyFrames.TimelineMosaicKeyFrameWrapper match = value.FirstOrDefault(item => item.Id == 1);
                if (match == null) break;
                newAudioClip.MosaicKeyFrames = TimelineMosaicKeyFrames.Encode(TimelineMosaicKeyFrames.Wrap(match))!;
            }
        }

        // The audio clip is linked as a child of the source clip and is added to the sequence's
        // clip list.
        clip.ChildLinks.Add(new TimelineClipLink(clip, newAudioClip));
        newAudioClip.IsLinkedWithFlag = LinkService.CanClipBeLinked(clip);
        ActiveTimeline.Clips.Add(newAudioClip);

        HasUnsavedChanges = true;
        MainViewModel.CommitUndoState("Detach Audio");
    }

    /// <summary>
    /// Flips the audio mute without an undo step, then refreshes the audio ring so playback
    /// reflects it.
    /// </summary>
    [RelayCommand]
    public void ToggleAudioMute(TimelineClip? clip)
    {
        if (clip == null) return;
        clip.IsMutedAudio = !clip.IsMutedAudio;
        RefreshAudioRing();
    }

    [RelayCommand]
    public void ToggleVideoMute(TimelineClip? clip)
    {
        if (clip == null) return;
        // Muting the video drops the clip's cached thumbnail offsets before the timeline
        // thumbnails are refreshed.
        clip.IsMutedVideo = !clip.IsMutedVideo;
        if (clip.IsMutedVideo) clip.ThumbnailOffsetPair.Clear();
        RefreshTimelineThumbnails();
    }

    [RelayCommand]
    public void ResetSelectedTransform(TimelineClip? clip)
    {
        if (MainViewModel == null || clip == null) return;
        MainViewModel.ResetClipTransform(clip);
    }
}
