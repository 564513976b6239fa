/*
 * Applies effects to timeline clips, toggles effect, transform and color bypasses across the
 * resolved target clips, and edits motion keyframes on lazily created tracks. The toggle commands
 * share one pattern: derive the new state from whether any target is currently active, record an
 * undo action carrying that state and a refresh callback, then change every target and call
 * NotifyClipModified. Motion keyframe commands capture a ClipSnapshot before and after the edit
 * and record a full-state modify action. The file also recalculates the timeline length from clip
 * extents, playhead, viewport and zoom, clears selection under a re-entrancy guard, and routes
 * deletion to either tracks or clips.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.ViewModels;
using Microsoft.Win32;
using WelvoVan.Services;

namespace WelvoVan.ViewModels
{
    public partial class TimelineViewModel : ObservableObject
    {
        /// <summary>
        /// Transitions are kept unique per EffectId: a second request re-enables and collapses the
        /// existing instance instead of adding a copy. Any other effect is added again each time,
        /// so the same effect can appear more than once on a clip.
        /// </summary>
        private void ApplySelectedEffect(TimelineClip clip, ClipEffect catalogEntry)
        {
            if (catalogEntry.IsTransition)
            {
                var existing = clip.Effects?.FirstOrDefault(ef => ef.EffectId == catalogEntry.EffectId);
                if (existing != null)
                {
                    existing.IsEnabled = true;
                    existing.IsExpanded = false;
                    clip.NotifyEffectsChanged();
                    return;
                }
            }

            clip.Effects ??= new System.Collections.ObjectModel.ObservableCollection<ClipEffect>();

            // The clip receives the result of Clone, never the catalog entry itself.
            var newEffect = catalogEntry.Clone();
            newEffect.IsEnabled = true;
            newEffect.IsExpanded = false;
            clip.Effects.Insert(0, newEffect);

            // Renumbers Order to match the list index after inserting at the top; for example,
            // with [A(0), B(1)] and a new C, the result is C=0, A=1, B=2.
            for (int i = 0; i < clip.Effects.Count; i++)
                clip.Effects[i].Order = i;

            clip.RefreshMotionClipName(true);
            clip.NotifyEffectsChanged();
        }

        [RelayCommand]
        public void ToggleMotionKeyFreeze(TimelineClip? clip)
        {
            // The property pattern rejects null as well as clips that are not adjustment clips.
            if (clip is not { IsAdjustmentClip: true })
                return;

            var before = ClipSnapshot.Capture(clip);
            clip.IsMotionKeysFrozen = !clip.IsMotionKeysFrozen;
            NotifyClipModified();
            var after = ClipSnapshot.Capture(clip);
            // The last argument is chosen by the frozen state after the flip.
            UndoRedoService?.Record(new ModifyClipFullStateAction(clip, before, after, NotifyClipModified,
                clip.IsMotionKeysFrozen ? q.ahb.xmc() : q.ahb.xmb()));
        }

        [RelayCommand]
        public void ToggleClipEffects(TimelineClip? clip)
        {
            var targets = ResolveTargetClips(clip);
            if (targets.Count == 0) return;

            // If any non-transform effect on any target is enabled, they are all disabled; they
            // are enabled only when every one is already off. For example, with two clips where
            // only one has an enabled effect, newState is false.
            bool anyEnabled = targets.Any(c =>
                c.Effects != null && c.Effects.Any(e =>
                    TimelineClip.IsNonTransformEffect(e) && e.IsEnabled));
            bool newState = !anyEnabled;

            // The undo action is recorded before any target changes. Its callback refreshes the
            // timeline and, when the main window's DataContext is a MainViewModel, the inspector's
            // selection state.
            UndoRedoService?.Record(new ToggleClipEffectsBypassAction(targets, newState, () =>
            {
                NotifyClipModified();
                (System.Windows.Application.Current.MainWindow?.DataContext as MainViewModel)
                    ?.Inspector.UpdateSelectionState();
            }));

            foreach (var target in targets)
            {
                // Clips with no effect list are skipped here and never counted as enabled above.
                if (target.Effects is null) continue;
                foreach (var ef in target.Effects)
                    if (TimelineClip.IsNonTransformEffect(ef))
                        ef.IsEnabled = newState;
                target.NotifyEffectsChanged();
            }
            NotifyClipModified();
        }

        [RelayCommand]
        public void ToggleClipTransformBypass(TimelineClip? clip)
        {
            var targets = ResolveTargetClips(clip);
            if (targets.Count == 0) return;

            // One bypassed target is enough to clear the bypass on all of them; otherwise all
            // become bypassed.
            bool anyActive = targets.Any(c => c.IsTransformBypassed);
            bool newState  = !anyActive;

            UndoRedoService?.Record(new ToggleClipTransformBypassAction(targets, newState, () =>
            {
                NotifyClipModified();
                (System.Windows.Application.Current.MainWindow?.DataContext as MainViewModel)
                    ?.Inspector.UpdateSelectionState();
            }));

            foreach (var target in targets)
            {
                target.IsTransformBypassed = newState;

                if (target.Effects is not null)
                {
                    // Transform, crop and 3D effects follow the inverse of the bypass flag, so
                    // bypassing disables them and clearing it re-enables them.
                    foreach (var ef in target.Effects)
                        if (TimelineClip.IsTransformCropOr3DEffect(ef))
                            ef.IsEnabled = !newState;

                    target.NotifyEffectsChanged();
                }
            }
            NotifyClipModified();
        }

        [RelayCommand]
        public void ToggleClipColorBypass(TimelineClip? clip)
        {
            var targets = ResolveTargetClips(clip);
            if (targets.Count == 0) return;

            // Only clips that have a color adjustment take part in both the state decision and the
            // undo action; if none qualify, nothing is recorded.
            var colored = targets.Where(c => c.HasColorAdjust).ToList();
            if (colored.Count == 0) return;

            bool anyActive = colored.Any(c => c.IsColorAdjustBypassed);
            bool newState  = !anyActive;

            UndoRedoService?.Record(new ToggleClipColorBypassAction(colored, newState, () =>
            {
                NotifyClipModified();
                (System.Windows.Application.Current.MainWindow?.DataContext as MainViewModel)
                    ?.Inspector.UpdateSelectionState();
            }));
            foreach (var target in colored)
                target.IsColorAdjustBypassed = newState;
            NotifyClipModified();
        }

        /// <summary>
        /// Each Ensure helper creates its track on first use and returns the same instance on later
        /// calls, so callers always get a non-null track.
        /// </summary>
        public DeformKeyframeTrack EnsureDeformTrack(TimelineClip clip)
        {
            clip.DeformTrack ??= new DeformKeyframeTrack();
            return clip.DeformTrack;
        }
        public CropKeyframeTrack EnsureCropTrack(TimelineClip clip)
        {
            clip.CropTrack ??= new CropKeyframeTrack();
            return clip.CropTrack;
        }
        public CameraKeyframeTrack EnsureCameraTrack(TimelineClip clip)
        {
            clip.CameraTrack ??= new CameraKeyframeTrack();
            return clip.CameraTrack;
        }
        public Space3DKeyframeTrack EnsureSpace3DTrack(TimelineClip clip)
        {
            clip.Space3DTrack ??= new Space3DKeyframeTrack();
            return clip.Space3DTrack;
        }

        /// <summary>Creates <see cref="TimelineClip.MotionTrack"/> on demand.</summary>
        public MotionKeyframeTrack EnsureMotionTrack(TimelineClip clip)
        {
            clip.MotionTrack ??= new MotionKeyframeTrack();
            return clip.MotionTrack;
        }

        /// <summary>
        /// Records a keyframe using the clip's CURRENT transform values at the given clip-local time.
        /// Does NOT push an undo entry — caller owns that.
        /// </summary>
        public void WriteMotionKeyframe(TimelineClip clip, double clipLocalSeconds, string? easing = null)
        {
            // Uses the clip's static PositionX, PositionY, Scale and Rotation, not the animated
            // values that AddMotionKeyframeAtPlayhead samples.
            if (!clip.IsTransformationClip) return;
            var track = EnsureMotionTrack(clip);
            if (track is null) return;
            track.AddOrUpdate(
                clipLocalSeconds,
                clip.PositionX,
                clip.PositionY,
                clip.Scale,
                clip.Rotation,
                easing);
            clip.NotifyMotionTrackChanged();
            NotifyClipModified();
        }

        public bool RemoveMotionKeyframe(TimelineClip clip, double clipLocalSeconds)
        {
            if (clip.MotionTrack is null) return false;
            // Matches a key within 0.02 seconds of the given time; when nothing is removed, there
            // is no notification and the method returns false.
            if (!clip.MotionTrack.RemoveNear(clipLocalSeconds, 0.02)) return false;
            clip.NotifyMotionTrackChanged();
            NotifyClipModified();
            return true;
        }

        [RelayCommand]
        public void AddMotionKeyframeAtPlayhead(TimelineClip clip)
        {
            if (clip is null || !clip.IsTransformationClip) return;

            var targetClip  = clip;
            // Converts the playhead to clip-local time clamped to the clip's length; with a start
            // of 5 s, a duration of 3 s and the playhead at 9 s, the result is 3. Math.Max keeps
            // the upper bound from falling below zero, because Math.Clamp throws when min exceeds
            // max.
            double local    = Math.Clamp((PlayheadPosition - targetClip.StartTime).TotalSeconds,
                                         0, Math.Max(0, targetClip.Duration.TotalSeconds));
            // Captured before EnsureMotionTrack, so the snapshot shows the clip before any track
            // was created.
            var before      = ClipSnapshot.Capture(targetClip);

            var track = EnsureMotionTrack(targetClip);
            if (track is null) return;

            // Samples the resolved transform so the new key matches the pose currently shown at
            // that time, even between existing keys.
            var sample = targetClip.ResolveTransform(local);
            track.AddOrUpdate(local, sample.PositionX, sample.PositionY, sample.Scale, sample.Rotation, null);
            targetClip.NotifyMotionTrackChanged();

            var after = ClipSnapshot.Capture(targetClip);
            UndoRedoService?.Record(new ModifyClipFullStateAction(targetClip, before, after, NotifyClipModified, q.ahb.xmd()));
            NotifyClipModified();
        }

        [RelayCommand]
        public void RemoveMotionKeyframeAtPlayhead(TimelineClip clip)
        {
            if (clip is null || clip.MotionTrack is null) return;

            var targetClip = clip;
            double local   = Math.Clamp((PlayheadPosition - targetClip.StartTime).TotalSeconds,
                                        0, Math.Max(0, targetClip.Duration.TotalSeconds));
            var before     = ClipSnapshot.Capture(targetClip);

            // When no key lies near the playhead, the method returns without notifying or
            // recording undo.
            if (!targetClip.MotionTrack.RemoveNear(local, 0.02)) return;
            targetClip.NotifyMotionTrackChanged();

            var after = ClipSnapshot.Capture(targetClip);
            UndoRedoService?.Record(new ModifyClipFullStateAction(targetClip, before, after, NotifyClipModified, q.ahb.xme()));
            NotifyClipModified();
        }

        [RelayCommand]
        public void ClearMotionKeyframes(TimelineClip clip)
        {
            if (clip is null || clip.MotionTrack is null) return;

            var targetClip = clip;
            var before     = ClipSnapshot.Capture(targetClip);

            double local         = Math.Clamp((PlayheadPosition - targetClip.StartTime).TotalSeconds,
                                              0, Math.Max(0, targetClip.Duration.TotalSeconds));
            // Bakes the animated pose at the playhead into the static transform, so the clip keeps
            // that pose once its keys are gone.
            var resolvedSample   = targetClip.ResolveTransform(local);
            targetClip.PositionX = resolvedSample.PositionX;
            targetClip.PositionY = resolvedSample.PositionY;
            targetClip.Scale     = resolvedSample.Scale;
            targetClip.Rotation  = resolvedSample.Rotation;

            // The track is dropped rather than emptied; a later EnsureMotionTrack starts a new
            // one.
            targetClip.MotionTrack = null;
            targetClip.NotifyMotionTrackChanged();

            var after = ClipSnapshot.Capture(targetClip);
            UndoRedoService?.Record(new ModifyClipFullStateAction(targetClip, before, after, NotifyClipModified, q.ahb.xmf()));
            NotifyClipModified();
        }

        [RelayCommand]
        public void ResetClipTransform(TimelineClip? clip)
        {
            var targets = ResolveTargetClips(clip);
            if (targets.Count == 0) return;

            // Records the reset as a single undo action before each target's ResetTransforms runs.
            UndoRedoService?.Record(new ResetClipTransformAction(targets, () =>
            {
                NotifyClipModified();
                (System.Windows.Application.Current.MainWindow?.DataContext as MainViewModel)
                    ?.Inspector.UpdateSelectionState();
            }));
            foreach (var target in targets)
                target.ResetTransforms();
            NotifyClipModified();
        }

        [RelayCommand]
        public void FitToContent()
        {
            RequestFitToContent();
        }

        /// <summary>Recalculate TimelineDuration from current clips + playhead + viewport + zoom.</summary>
        public void UpdateTimelineDuration()
        {
            // The content end is the later of the last clip's end and the playhead.
            TimeSpan maxEnd = MaxClipEndTime;
            if (PlayheadPosition > maxEnd)
                maxEnd = PlayheadPosition;

            // Falls back to 800 px when the viewport is 50 px or narrower, and to 50 px per second
            // when the zoom is not positive.
            double viewportW = ViewportWidth > 50 ? ViewportWidth : 800;
            double pps = PixelsPerSecond > 0 ? PixelsPerSecond : 50;

            if (maxEnd > TimeSpan.Zero)
            {
                double contentWidth = maxEnd.TotalSeconds * pps;
                // With pps 50 and viewport 800: content ending at 10 s (500 px) fits, so the
                // duration is 16 s; content ending at 20 s (1000 px) does not fit, so the duration
                // is 20 + 60/50 = 21.2 s, leaving a 60 px tail.
                if (contentWidth <= viewportW)
                    TimelineDuration = TimeSpan.FromSeconds(viewportW / pps);
                else
                    TimelineDuration = maxEnd + TimeSpan.FromSeconds(60 / pps);
            }
            else
            {
                // An empty timeline spans at least 10 seconds, or the whole viewport if that is
                // longer.
                TimelineDuration = TimeSpan.FromSeconds(Math.Max(10, viewportW / pps));
            }
            // TimelineWidth is notified together with TimelineDuration after every recalculation.
            OnPropertyChanged(nameof(TimelineDuration));
            OnPropertyChanged(nameof(TimelineWidth));
        }
        public void DeselectAllClips()
        {
            // Re-entrancy guard: clearing SelectedClip or the SelectionChanged callback can call back into this
            // method, and the guard stops that loop.
            if (isUpdatingSelection)
                return;

            isUpdatingSelection = true;
            try
            {
            // Clears IsSelected and IsPrimarySelected on every clip before SelectedClip is nulled
            // and SelectionChanged fires.
            foreach (var track in Tracks)
            {
                foreach (var clip in track.Clips)
                {
                    clip.IsSelected = false;
                    clip.IsPrimarySelected = false;
                }
            }

            SelectedClip = null;
            SelectionChanged?.Invoke();
            }
            finally
            {
                // Resetting in finally keeps the guard from staying set if a handler throws.
                isUpdatingSelection = false;
            }
        }

        [RelayCommand]
        public void DeleteSelected()
        {
            // Playback is stopped before anything is removed.
            if (IsPlaying) IsPlaying = false;

            // When any track is selected, only tracks are deleted and the clip selection is left
            // alone.
            if (Tracks.Any(t => t.IsSelected))
            {
                DeleteSelectedTracks();
                return;
            }
            DeleteSelectedClip();
    }
}
}
