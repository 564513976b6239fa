/*
 * Decides whether the native video path can render the preview at a playhead, sends throttled clip
 * snapshots to the audio mixer, and keeps the project's modified flag in step with edits.
 * NativeEngageableAt narrows tracks by mute and solo and returns false when an adjustment clip, a
 * non-video visual or a visible nested clip sits at the playhead. It then judges the clips under
 * or next after the playhead with the smaller eligibility helpers. Dirty tracking walks from
 * tracks to clips, effects and parameters, and from media, bins and sequences, attaching named
 * handlers that all lead to MarkModified, which marshals to the UI thread. The project settings
 * methods capture state before and after each change and record one undo action for it.
 */
using System;
using System.Windows;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Linq;
using System.Text.Json;
using System.Windows.Threading;
using WelvoVan.Services;
using WelvoVan.Services.AudioEngine;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services.RenderPipeline;
using WelvoVan.Localization;

namespace WelvoVan.ViewModels;

// Core workspace state for the editor. Keeps timeline, media pool, preview, and editing commands aligned.
public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Returns the parts of [from, to) that no claim covers, as ordered spans. Claims outside the
    /// range are dropped and the rest are walked by start, with a cursor marking the end of covered
    /// time so overlapping claims merge. Example: from 0 to 10 with claims (2,4), (3,6), (8,12)
    /// yields (0,2) then (6,8); the cursor reaches 12 and the loop stops. With no claims the whole
    /// range comes back as one span, and when from &gt;= to the list is empty.
    /// </summary>
    private static List<(double InSeconds, double OutSeconds)> SubtractClaims(double from, double to, List<(double Start, double End)> claims)
    {
        var remaining = new List<(double, double)>();
        var cursor = from;
        foreach (var c in claims.Where(c => c.End > from && c.Start < to).OrderBy(c => c.Start))
        {
            if (cursor < c.Start) remaining.Add((cursor, Math.Min(c.Start, to)));
            // Math.Max keeps the cursor from moving back when a claim ends inside time already
            // covered by an earlier, longer claim.
            cursor = Math.Max(cursor, c.End);
            if (cursor >= to) break;
        }
        if (cursor < to) remaining.Add((cursor, to));
        return remaining;
    }

    /// <summary>
    /// Answers whether native playback can render the frame at the playhead. Only unmuted tracks
    /// count, and while any track is soloed only soloed tracks count. The filtered list reuses the
    /// _nativeLayerScratch field, so nested or concurrent calls would share and clear the same
    /// list.
    /// </summary>
    private bool NativeEngageableAt(TimeSpan playhead)
    {
        if (Timeline.Tracks.Count == 0) return false;
        bool soloActive = false;
        foreach (var track in Timeline.Tracks)
            if (track.IsSolo) { soloActive = true; break; }
        var audible = _nativeLayerScratch;
        audible.Clear();
        foreach (var track in Timeline.Tracks)
        {
            if (track.IsMuted) continue;
            if (soloActive && !track.IsSolo) continue;
            audible.Add(track);
        }
        // Sorting by TrackIndex decides ties in the earliest-upcoming search below: with equal
        // start times, the first clip found, on the lowest-index track, is kept.
        audible.Sort((a, b) => a.TrackIndex.CompareTo(b.TrackIndex));
        // An active adjustment clip on any audible track rules out native rendering at this
        // instant.
        foreach (var track in audible)
            foreach (var c in track.Clips)
                if (c.IsAdjustmentClip && !c.IsVideoMuted && c.ContainsTime(playhead))
                    return false;
        // Any visible visual at the playhead that is not a graphic must be backed by video media;
        // an image, or a clip with no media, makes the frame non-native.
        foreach (var track in audible)
            foreach (var c in track.Clips)
                if (c.IsVisibleVisual && !c.IsVideoMuted && c.ContainsTime(playhead) && !c.IsGraphic)
                {
                    if (c.MediaItem == null || c.MediaItem.Type != MediaType.Video)
                        return false;
                }
        // Nested timelines are expanded, and a visible, unmuted clip inside any nested one at the
        // playhead also forces the non-native path.
        foreach (var expanded in _nestedTimelineExpander.Expand(Timeline.Tracks, Timeline.Timelines))
        {
            if (!expanded.IsNested) continue;
            foreach (var c in expanded.Clips)
                if (!c.IsVideoMuted && c.IsVisibleVisual && c.ContainsTime(playhead))
                    return false;
        }
        // Collects the eligible video clips whose half-open span [StartTime, EndTime) holds the
        // playhead, so a clip ending exactly at the playhead is not active.
        var actives = new List<TimelineClip>();
        foreach (var track in audible)
            foreach (var c in track.Clips)
                if (c.MediaItem != null && !c.IsVideoMuted && c.MediaItem.Type == MediaType.Video && IsNativeEligibleClip(c))
                {
                    if (c.StartTime <= playhead && playhead < c.EndTime)
                        actives.Add(c);
                }
        // In a gap, the decision follows the next eligible clip to start after the playhead,
        // judged at its own start. If none starts later, any eligible clip with a resolvable
        // source is enough, and with none at all the result is false.
        if (actives.Count == 0)
        {
            TimelineClip? early = null;
            foreach (var track in audible)
                foreach (var c in track.Clips)
                    if (c.MediaItem != null && !c.IsVideoMuted && c.MediaItem.Type == MediaType.Video && IsNativeEligibleClip(c)
                        && c.StartTime > playhead)
                        if (early == null || c.StartTime < early.StartTime) early = c;
            if (early != null) return GetNativeSource(early) != null && IsNativeRenderableState(early, early.StartTime);
            foreach (var track in audible)
                foreach (var c in track.Clips)
                    if (c.MediaItem != null && !c.IsVideoMuted && c.MediaItem.Type == MediaType.Video && IsNativeEligibleClip(c)
                        && GetNativeSource(c) != null && IsNativeRenderableState(c, c.StartTime))
                        return true;
            return false;
        }
        // With active clips, every one must be eligible, have an existing source file and pass the
        // render-state check at the playhead; a single failure returns false.
        for (int i = 0; i < actives.Count; i++)
        {
            var c = actives[i];
            if (!IsNativeEligibleClip(c)) return false;
            if (GetNativeSource(c) == null) return false;
            if (!IsNativeRenderableState(c, playhead)) return false;
        }
        return true;
    }

    private bool NativeAspectMismatch(TimelineClip clip) => false;

    /// <summary>
    /// True when the media reports a codec that is not in NativeDecodableCodecs; a missing or blank
    /// codec counts as not requiring it.
    /// </summary>
    private static bool RequiresNativeDecode(TimelineClip clip)
    {
        string codec = clip.MediaItem?.VideoCodec ?? string.Empty;
        return !string.IsNullOrWhiteSpace(codec) && !NativeDecodableCodecs.Contains(codec);
    }

    /// <summary>
    /// Clips with IsSpace3D set are rejected whatever the time.
    /// </summary>
    private static bool IsNativeRenderableState(TimelineClip clip, TimeSpan playhead) => !clip.IsSpace3D;

    /// <summary>
    /// Samples the crop at clip-local time clamped to [0, Duration]; any edge, corner radius or
    /// rotation beyond 0.001 counts as visible. Example: a playhead 2 s before StartTime samples at
    /// 0.
    /// </summary>
    private static bool HasVisibleCrop(TimelineClip clip, TimeSpan playhead)
    {
        double seconds = Math.Clamp((playhead - clip.StartTime).TotalSeconds, 0, Math.Max(0, clip.Duration.TotalSeconds));
        var crop = clip.SampleCrop(seconds);
        return crop.Left > 0.001 || crop.Top > 0.001 || crop.Right > 0.001 || crop.Bottom > 0.001 || crop.CornerRadius > 0.001 || Math.Abs(crop.Rotation) > 0.001;
    }

    /// <summary>
    /// Speeds at or below 0.001, including zero and negative values, disqualify a clip; otherwise
    /// it needs video media with a non-empty file path.
    /// </summary>
    private static bool IsNativeEligibleClip(TimelineClip clip)
    {
        if (clip.Speed <= 0.001) return false;
        return clip.MediaItem != null && clip.MediaItem.Type == MediaType.Video && !string.IsNullOrEmpty(clip.MediaItem.FilePath);
    }

    /// <summary>
    /// Animation counts as live only with an enabled motion track that has keyframes, on a
    /// transformation clip, and with at least two keyframes.
    /// </summary>
    private static bool HasLiveKeyframeAnimation(TimelineClip clip)
    {
        var track = clip.MotionTrack;
        return track != null && track.HasKeyframes && track.Enabled && clip.IsTransformationClip && track.Keyframes.Count > 1;
    }

    /// <summary>
    /// Checks fade in, fade out and both crossfade overlaps; each matters only when its duration or
    /// overlap is positive, and any one unsupported kind makes the clip unsupported.
    /// </summary>
    private static bool HasUnsupportedNativeTransition(TimelineClip clip)
    {
        if (clip.HasFadeIn && clip.FadeInDuration > TimeSpan.Zero && !IsNativeSupportedTransition(clip.FadeInTransition)) return true;
        if (clip.HasFadeOut && clip.FadeOutDuration > TimeSpan.Zero && !IsNativeSupportedTransition(clip.FadeOutTransition)) return true;
        if (clip.HeadOverlapSpan > TimeSpan.Zero && !IsNativeSupportedTransition(clip.HeadCrossfadeTransition)) return true;
        if (clip.TailOverlapSpan > TimeSpan.Zero && !IsNativeSupportedTransition(clip.TailCrossfadeTransition)) return true;
        return false;
    }

    /// <summary>
    /// Null or blank kinds count as supported; other names are trimmed and lower-cased with the
    /// invariant culture before matching, so "Wipe Left" and "wipe left" are treated alike.
    /// </summary>
    public static bool IsNativeSupportedTransition(string? transitionKind)
    {
        if (string.IsNullOrWhiteSpace(transitionKind)) return true;
        var trimmed = transitionKind.Trim();
        var normalized = trimmed.ToLowerInvariant();
        if (normalized == "crossfade" || normalized == "none" || normalized == "cut" ||
            normalized.StartsWith("iris") || normalized.StartsWith("star"))
            return true;
        if (normalized.StartsWith("wipe")) return true;
        if (normalized.StartsWith("slide")) return true;
        if (normalized.StartsWith("pinwheel")) return true;
        if (normalized == "zigzag") return true;

        if (normalized.StartsWith("heart"))
            return true;
        if (normalized.StartsWith("split"))
            return true;
        return true;
    }

    /// <summary>
    /// Returns EffectiveVideoSourcePath only when the item has a file path and
    /// ResolvedSourceExists; otherwise null, which NativeEngageableAt treats as not renderable.
    /// </summary>
    private string? GetNativeSource(TimelineClip clip)
    {
        var media = clip.MediaItem;
        if (media == null || string.IsNullOrEmpty(media.FilePath)) return null;
        if (!media.ResolvedSourceExists) return null;
        return media.EffectiveVideoSourcePath;
    }

    /// <summary>
    /// Sends the flattened audio clips to the mixer at most every 150 ms while playing and every 25
    /// ms otherwise, and skips while a user scrub is pending; force bypasses both gates. Example:
    /// playing with the last push 100 ms ago returns without work.
    /// </summary>
    private void PushAudioSnapshot(TimeSpan playhead, bool force = false)
    {
        if (_audioMixer == null) return;
        var previewVm = Preview;
        if (previewVm != null && previewVm.IsUserScrubPending && !force) return;
        var now = DateTime.UtcNow;
        double pushIntervalMs = (Preview != null && Preview.IsPlaying) ? 150.0 : 25.0;
        if (!force && (now - _lastAudioPush).TotalMilliseconds < pushIntervalMs) return;
        _lastAudioPush = now;
        var clips = GetFlattenedAudioClips();
        // The signature packs the clip fields that feed the mixer into one string. The cached list
        // is replaced only when the signature differs, so with no edits the mixer keeps getting
        // the same list instance.
        var sig = string.Join(",", clips.Select(c => $"{c.Id}:{c.StartTime.Ticks}:{c.Duration.Ticks}:{c.SourceStartTime.Ticks}:{c.Volume:0.000}:{c.Pan:0.000}:{c.IsAudioMuted}:{c.Speed:0.000}:{c.FadeInDuration.Ticks}:{c.FadeOutDuration.Ticks}:{c.MediaItem?.FilePath}"));
        if (force || sig != _lastAudioSnapshotSig)
        {
            _lastAudioSnapshotSig = sig;
            _cachedFlatClips = clips;
        }
        // Every push that passes the gates updates the mixer's playhead, even when the clips are
        // unchanged.
        _audioMixer.UpdateSnapshot(playhead, _cachedFlatClips);
    }

    /// <summary>
    /// Sets the modified flag and appends an asterisk to the title unless suppression is on.
    /// </summary>
    public void MarkModified()
    {
        if (_suppressMarkModified) return;
        var disp = System.Windows.Application.Current?.Dispatcher;
        // A call from another thread is re-posted to the dispatcher and returns at once, so the
        // flag is only written on the UI thread.
        if (disp != null && !disp.CheckAccess())
        {
            disp.BeginInvoke(new Action(MarkModified));
            return;
        }
        // Suppression is read again because it may have changed between posting and running the
        // call.
        if (_suppressMarkModified) return;
        IsProjectModified = true;
        ProjectTitle = $"{ProjectName}*";
    }

    /// <summary>
    /// Subscribes to every collection and object whose edits should dirty the project, then hooks
    /// the items already present. The anonymous handlers are attached without a prior removal, so
    /// each call adds another copy of them.
    /// </summary>
    private void SubscribeDirtyTracking()
    {
        Timeline.Tracks.CollectionChanged += OnTracksChangedForDirty;
        foreach (var t in Timeline.Tracks) HookTrackForDirty(t);
        Timeline.Markers.CollectionChanged += (_, _) => MarkModified();
        Timeline.PropertyChanged += OnTimelinePropForDirty;

        // Two handlers: one marks the project modified, the other hooks added items and unhooks
        // removed ones.
        MediaPool.MediaItems.CollectionChanged += (_, _) => MarkModified();
        MediaPool.MediaItems.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null) foreach (MediaItem m in e.NewItems) HookMediaForDirty(m);
            if (e.OldItems != null) foreach (MediaItem m in e.OldItems) UnhookMediaForDirty(m);
        };
        foreach (var m in MediaPool.MediaItems) HookMediaForDirty(m);

        MediaPool.Bins.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null) foreach (MediaBin b in e.NewItems) HookBinForDirty(b);
            if (e.OldItems != null) foreach (MediaBin b in e.OldItems) UnhookBinForDirty(b);
            MarkModified();
        };
        foreach (var b in MediaPool.Bins) HookBinForDirty(b);

        // Queuing a render job also counts as a project change.
        RenderQueueProvider.Queue.JobQueued += _ => MarkModified();

        Timeline.Timelines.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null) foreach (TimelineSequence s in e.NewItems) HookSequenceForDirty(s);
            if (e.OldItems != null) foreach (TimelineSequence s in e.OldItems) UnhookSequenceForDirty(s);
            MarkModified();
        };
        foreach (var s in Timeline.Timelines) HookSequenceForDirty(s);
    }

    /// <summary>
    /// Removing before adding keeps at most one subscription per object, so hooking an item twice
    /// does not make it fire twice; the other Hook methods follow the same pattern.
    /// </summary>
    private void HookSequenceForDirty(TimelineSequence sequence)
    {
        sequence.PropertyChanged -= OnSequencePropForDirty;
        sequence.PropertyChanged += OnSequencePropForDirty;
    }

    private void UnhookSequenceForDirty(TimelineSequence sequence)
    {
        sequence.PropertyChanged -= OnSequencePropForDirty;
    }

    /// <summary>
    /// Only property names in DirtySequencePropsSet mark the project; the bin, media, track, clip
    /// and timeline handlers apply the same rule with their own sets.
    /// </summary>
    private void OnSequencePropForDirty(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != null && DirtySequencePropsSet.Contains(e.PropertyName)) MarkModified();
    }

    private void HookBinForDirty(MediaBin bin)
    {
        bin.PropertyChanged -= OnBinPropForDirty;
        bin.PropertyChanged += OnBinPropForDirty;
    }

    private void UnhookBinForDirty(MediaBin bin)
    {
        bin.PropertyChanged -= OnBinPropForDirty;
    }

    private void OnBinPropForDirty(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != null && DirtyBinPropsSet.Contains(e.PropertyName)) MarkModified();
    }

    private void HookMediaForDirty(MediaItem media)
    {
        media.PropertyChanged -= OnMediaPropForDirty;
        media.PropertyChanged += OnMediaPropForDirty;
    }

    private void UnhookMediaForDirty(MediaItem media)
    {
        media.PropertyChanged -= OnMediaPropForDirty;
    }

    private void OnMediaPropForDirty(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != null && DirtyMediaPropsSet.Contains(e.PropertyName)) MarkModified();
        // Switching a proxy on or off (pool, timeline, undo) or relinking the item changes the file
        // the preview decodes; the redraw is queued on the UI thread, after the toggle has set all
        // of the item's fields.
        if (e.PropertyName is nameof(MediaItem.IsProxyActive) or nameof(MediaItem.FilePath))
            Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(NotifyPreviewSourcePolicyChanged));
    }

    /// <summary>
    /// Old items are unhooked before new ones are hooked, so an item listed in both, as in a move,
    /// ends up hooked. The preview is refreshed because the tracks at the playhead may have
    /// changed.
    /// </summary>
    private void OnTracksChangedForDirty(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null) foreach (TimelineLayer t in e.OldItems) UnhookTrackForDirty(t);
        if (e.NewItems != null) foreach (TimelineLayer t in e.NewItems) HookTrackForDirty(t);
        MarkModified();
        UpdatePreviewForPlayhead(Timeline.PlayheadPosition);
    }

    private void HookTrackForDirty(TimelineLayer track)
    {
        track.PropertyChanged -= OnTrackPropForDirty;
        track.PropertyChanged += OnTrackPropForDirty;
        track.Clips.CollectionChanged -= OnClipsChangedForDirty;
        track.Clips.CollectionChanged += OnClipsChangedForDirty;
        foreach (TimelineClip c in track.Clips) HookClipForDirty(c);
    }

    private void UnhookTrackForDirty(TimelineLayer track)
    {
        track.PropertyChanged -= OnTrackPropForDirty;
        track.Clips.CollectionChanged -= OnClipsChangedForDirty;
        foreach (TimelineClip c in track.Clips) UnhookClipForDirty(c);
    }

    private void OnTrackPropForDirty(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != null && DirtyTrackPropsSet.Contains(e.PropertyName)) MarkModified();
    }

    /// <summary>
    /// Same order as the track handler one level down: unhook, hook, mark modified, then refresh
    /// the preview for the playhead.
    /// </summary>
    private void OnClipsChangedForDirty(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null) foreach (TimelineClip c in e.OldItems) UnhookClipForDirty(c);
        if (e.NewItems != null) foreach (TimelineClip c in e.NewItems) HookClipForDirty(c);
        MarkModified();
        UpdatePreviewForPlayhead(Timeline.PlayheadPosition);
    }

    /// <summary>
    /// Hooks the clip and, when it has an Effects collection, that collection and each effect with
    /// its parameters; a clip with null Effects gets only the property hook.
    /// </summary>
    private void HookClipForDirty(TimelineClip clip)
    {
        clip.PropertyChanged -= OnClipPropForDirty;
        clip.PropertyChanged += OnClipPropForDirty;
        if (clip.Effects == null) return;
        clip.Effects.CollectionChanged -= OnEffectsChangedForDirty;
        clip.Effects.CollectionChanged += OnEffectsChangedForDirty;
        foreach (ClipEffect eff in clip.Effects) HookEffectForDirty(eff);
    }

    private void UnhookClipForDirty(TimelineClip clip)
    {
        clip.PropertyChanged -= OnClipPropForDirty;
        if (clip.Effects == null) return;
        clip.Effects.CollectionChanged -= OnEffectsChangedForDirty;
        foreach (ClipEffect eff in clip.Effects) UnhookEffectForDirty(eff);
    }

    private void OnClipPropForDirty(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != null && DirtyClipPropsSet.Contains(e.PropertyName)) MarkModified();
    }

    private void OnEffectsChangedForDirty(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null) foreach (ClipEffect eff in e.OldItems) UnhookEffectForDirty(eff);
        if (e.NewItems != null) foreach (ClipEffect eff in e.NewItems) HookEffectForDirty(eff);
        MarkModified();
    }

    /// <summary>
    /// Each parameter is hooked directly, because a change to its Value alone dirties the project.
    /// </summary>
    private void HookEffectForDirty(ClipEffect eff)
    {
        eff.PropertyChanged -= OnEffectPropForDirty;
        eff.PropertyChanged += OnEffectPropForDirty;
        eff.Parameters.CollectionChanged -= OnEffectParamsChangedForDirty;
        eff.Parameters.CollectionChanged += OnEffectParamsChangedForDirty;
        foreach (EffectParameter p in eff.Parameters)
        {
            p.PropertyChanged -= OnEffectParamForDirty;
            p.PropertyChanged += OnEffectParamForDirty;
        }
    }

    private void UnhookEffectForDirty(ClipEffect eff)
    {
        eff.PropertyChanged -= OnEffectPropForDirty;
        eff.Parameters.CollectionChanged -= OnEffectParamsChangedForDirty;
        foreach (EffectParameter p in eff.Parameters)
            p.PropertyChanged -= OnEffectParamForDirty;
    }

    private void OnEffectPropForDirty(object? sender, PropertyChangedEventArgs e)
    {
        // Every effect property except IsShowAdvanced and IsActive dirties the project.
        if (e.PropertyName != null && e.PropertyName != "IsShowAdvanced" && e.PropertyName != "IsActive")
            MarkModified();
    }

    /// <summary>
    /// Adding or removing parameters marks the project even when no value changed.
    /// </summary>
    private void OnEffectParamsChangedForDirty(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems != null)
            foreach (EffectParameter p in e.NewItems)
            {
                p.PropertyChanged -= OnEffectParamForDirty;
                p.PropertyChanged += OnEffectParamForDirty;
            }
        if (e.OldItems != null)
            foreach (EffectParameter p in e.OldItems)
                p.PropertyChanged -= OnEffectParamForDirty;
        MarkModified();
    }

    private void OnEffectParamForDirty(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "Value") MarkModified();
    }

    private void OnTimelinePropForDirty(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != null && DirtyTimelinePropsSet.Contains(e.PropertyName)) MarkModified();
    }

    /// <summary>
    /// Sizes the project to a media item and takes its frame rate. Effective dimensions win when
    /// positive, otherwise the raw ones are used, and an unknown size stops with a status message.
    /// Non-video items and video without a frame rate get 25 fps. Example: a 1080x1920 image gives
    /// a 1080x1920 portrait project at 25 fps.
    /// </summary>
    public void SetProjectSettingsFromMedia(MediaItem? item)
    {
        if (item == null)
        {
            return;
        }

        int w = item.EffectiveWidth > 0 ? item.EffectiveWidth : item.Width;
        int h = item.EffectiveHeight > 0 ? item.EffectiveHeight : item.Height;
        if (w <= 0 || h <= 0)
        {
            StatusMessage = Strings.StatusProjectMediaSizeUnknown;
            return;
        }

        double fps = item.Type == MediaType.Video && item.FrameRate > 0 ? item.FrameRate : 25d;

        // The before state is captured ahead of any change, and graphics are rescaled while
        // ProjectWidth and ProjectHeight still hold the old size, which the rescale uses as its
        // source.
        ProjectSettingsState before = CaptureProjectSettingsState();
        RescaleGraphicsForResolution(ProjectWidth, ProjectHeight, w, h);
        ProjectWidth = w;
        ProjectHeight = h;
        ProjectFps = fps;
        bool newLandscape = w >= h;
        // Both flags are compared, so a mismatched pair is corrected even when the orientation did
        // not change. A square size such as 1000x1000 counts as landscape.
        if (IsLandscapeMode != newLandscape || IsPortraitMode == newLandscape)
        {
            IsLandscapeMode = newLandscape;
            IsPortraitMode = !newLandscape;
            Preview?.NotifyOrientationChanged();
        }
        UpdatePreviewForPlayhead(Timeline.PlayheadPosition);
        Inspector?.NotifyProjectSizeChanged();
        Inspector?.UpdateSelectionState();
        MarkModified();

        // Push a single undo entry covering the whole metadata change so
        // ProjectWidth/Height/Fps come back when the user hits Undo. We capture
        // the state AFTER we mutate so Redo restores it.
        ProjectSettingsState after = CaptureProjectSettingsState();
        UndoRedo?.Record(new ChangeProjectSettingsAction(this, Strings.ActionApplyMediaAsProject, before, after));

        StatusMessage = Strings.StatusProjectSizeUpdate(w, h, Math.Round(fps, 2));
        AppLogger.LogInfo(Strings.LogProjectSettingsUpdated(item.FileName, w, h, Math.Round(fps, 2)), "media");
    }

    /// <summary>
    /// Update the project's fps directly, without resizing the project the way
    /// <see cref="SetProjectSettingsFromMedia"/> does.
    /// </summary>
    public void SetProjectFrameRate(double fps)
    {
        // Non-positive rates and rates within 0.0001 of the current one are ignored, so no undo
        // entry is recorded for them. Unlike the resize paths, graphics and the preview are left
        // as they are.
        if (fps <= 0 || Math.Abs(fps - ProjectFps) < 0.0001)
        {
            return;
        }

        ProjectSettingsState before = CaptureProjectSettingsState();
        ProjectFps = fps;
        MarkModified();

        ProjectSettingsState after = CaptureProjectSettingsState();
        UndoRedo?.Record(new ChangeProjectSettingsAction(this, Strings.ActionSetFrameRate, before, after));
    }

    /// <summary>
    /// Change the project's video resolution and frame rate from the Project Settings panel.
    /// </summary>
    public void ChangeProjectVideoSettings(int newWidth, int newHeight, double newFps)
    {
        // A size counts only when both dimensions are positive and one differs; a rate counts when
        // positive and at least 0.01 away. So 29.97 to 29.975 changes nothing, while a zero width
        // still lets a new rate apply.
        bool sizeChanged = newWidth > 0 && newHeight > 0 && (newWidth != ProjectWidth || newHeight != ProjectHeight);
        bool fpsChanged = newFps > 0 && Math.Abs(newFps - ProjectFps) >= 0.01;
        if (!sizeChanged && !fpsChanged)
            return;

        ProjectSettingsState before = CaptureProjectSettingsState();
        if (sizeChanged)
        {
            RescaleGraphicsForResolution(ProjectWidth, ProjectHeight, newWidth, newHeight);
            ProjectWidth = newWidth;
            ProjectHeight = newHeight;
            // Orientation flags are reset only when the landscape flag disagrees with the new
            // size, which counts as landscape when width >= height.
            if (IsLandscapeMode != (newWidth >= newHeight)) ApplyOrientationFlags(newWidth >= newHeight, newWidth < newHeight);
        }

        if (fpsChanged)
            ProjectFps = newFps;

        // The preview and inspector refresh runs for either change, and the single undo entry
        // covers both.
        UpdatePreviewForPlayhead(Timeline.PlayheadPosition);
        Inspector.NotifyProjectSizeChanged();
        Inspector.UpdateSelectionState();

        MarkModified();

        ProjectSettingsState after = CaptureProjectSettingsState();
        UndoRedo?.Record(new ChangeProjectSettingsAction(this, Strings.ActionProjectVideoSize, before, after));
    }
}
