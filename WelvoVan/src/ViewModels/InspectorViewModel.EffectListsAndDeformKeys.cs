/*
 * Rebuilds the Inspector's effect collections whenever the target clip changes, and drives the
 * Deform panel's keyframe editing for that clip. RebuildEffectsLists clears and refills the effect
 * lists and raises the Has* flags. It then sets the audio toggles while _isLoadingFromModel is
 * raised, resolves each dedicated audio effect field through SyncDedicatedAudioEffect, and
 * restores the video-effect selection, keeping its name in _lastEffectName for the next rebuild.
 * On the Deform side, OnDeformPlayheadPositionChanged maps the playhead into DeformEditTime and
 * writes sampled track values into the Deform effect's parameters. RecordDeformKeyframeFromEdit
 * reads those parameters back into a keyframe, and RefreshDeformKeyframeTimes rebuilds the sorted
 * time and easing lists the panel binds to.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Controls;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.ViewModels
{
    // Clip properties handling
    public partial class InspectorViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Rebuild observible effects list after target clip changed or Add/Remove interaction with Timeline.
        /// </summary>
        /// <param name="clip">Target clip.</param>
        private void RebuildEffectsLists(TimelineClip clip)
        {
            // Capture the currently-selected video effect identity BEFORE clearing the collections.
            // When effects are rebuilt (e.g. a new Enhance Audio effect is added) the previously
            // selected Transformation / Shadow / Border objects are recreated and IsSelected is
            // lost, causing the gizmos to disappear.  We restore it after rebuilding.
            string preSelectedVideoEffectId = SelectedVideoEffect?.Id;
            // Captured before the collections are cleared. When no video effect is selected, the
            // name falls back to _lastEffectName, which is set after each rebuild (see below), so the
            // name-only restore branch can still run.
            string preSelectedVideoEffectName = SelectedVideoEffect?.Name ?? _lastEffectName;

            // All five collections are emptied first, so nothing from the previous clip remains
            // when the clip is null or has no effects.
            ActiveEffects.Clear();
            ActiveColorEffects.Clear();
            ActiveVideoEffects.Clear();
            ActiveMotionEffects.Clear();
            ActiveAudioEffects.Clear();

            if (clip != null)
            {
                // Synthesize/migrate a Transformation effect for any clip with a visual presence
                // or an adjustment clip.  EnsureDefaultTransformationEffect() is idempotent — it
                // does nothing when a Transformation effect is already present.
                if (clip.HasVisualPresence || clip.IsAdjustmentClip)
                {
                    clip.EnsureDefaultTransformationEffect();
                }
            }

            // Called after EnsureDefaultTransformationEffect, so any Transformation effect it
            // added is already in the clip's effects when this runs.
            UpdateEffectOrderIndices();

            // Counts selected clips across every track. With more than one selected, stabilizers
            // are hidden and the Id and name restore branches below are skipped, so the last
            // branch picks the Transformation effect.
            bool hasMultipleSelection = _timelineViewModel != null &&
                _timelineViewModel.Tracks.SelectMany(t => t.Clips).Count(c => c.IsSelected) > 1;

            if (clip?.Effects != null)
            {
                foreach (var item in clip.Effects)
                {
                    // Stabilizer effects are only shown in the Inspector when a single clip is selected.
                    if (hasMultipleSelection && item.IsStabilizer)
                    {
                        continue;
                    }

                    // ActiveEffects gets every shown effect, while each effect also goes into
                    // exactly one of the audio or video lists below.
                    ActiveEffects.Add(item);

                    // Register for saved-preset-applied notification.
                    item.SavedPresetSelected -= OnEffectSavedPresetSelected;
                    // Removing before adding keeps exactly one subscription, even when the same
                    // effect object survives many rebuilds.
                    item.SavedPresetSelected += OnEffectSavedPresetSelected;

                    // Populate the effect's saved-preset names from the cached preset list.
                    try { item.RefreshEffectPresetNames(_presetService.EffectPresets.Where(p => MatchesEffectPreset(p, item)).Select(p => p.Name)); } catch { }

                    // The category check ignores case. Anything that is not Audio, including
                    // effects with an empty or unknown category, lands in the video list.
                    if (string.Equals(item.Category, Strings.PropertyCategoryAudio, StringComparison.OrdinalIgnoreCase))
                    {
                        ActiveAudioEffects.Add(item);
                    }
                    else
                    {
                        ActiveVideoEffects.Add(item);
                    }
                }

                // Attach PropertyChanged handlers to newly rebuilt clip effect parameters immediately.
                HookEffectEvents(clip);

                // Synchronize track duration for the keyframe offset calculations.
                if (clip != null)
                {
                    // A clip of zero or negative length gives 0.0001 here, so TrackDuration is
                    // always positive. For example, a 4 s clip gives 4.0 and a 0 s clip gives
                    // 0.0001.
                    double trackActualDuration = Math.Max(0.0001, clip.Duration.TotalSeconds);
                    foreach (var vEffect in ActiveVideoEffects)
                    {
                        vEffect.TrackDuration = trackActualDuration;
                        vEffect.RefreshKeyframeTimes();
                    }
                }
            }

            // These flags are computed after the lists are filled, so they reflect the filtered
            // contents, for example with stabilizers hidden under a multi-selection.
            HasEffects = ActiveEffects.Count > 0;
            HasColorEffects = ActiveColorEffects.Count > 0;
            HasVideoEffects = ActiveVideoEffects.Count > 0;
            HasMotionEffects = ActiveMotionEffects.Count > 0;
            HasAudioEffects = ActiveAudioEffects.Count > 0;

            // The previous value is restored in finally, so an exception from a setter cannot
            // leave _isLoadingFromModel changed.
            bool prevFlag = _isLoadingFromModel;
            _isLoadingFromModel = true;
            try
            {
                // The result is compared with true, so a null clip or a null effects list gives
                // false rather than null. The name match ignores case.
                IsNoiseReductionEnabled = clip?.Effects?.Any(e => string.Equals(e.Name, Strings.EffectNoiseReduction, StringComparison.OrdinalIgnoreCase)) == true;
                IsEnhanceAudioEnabled = clip?.Effects?.Any(e => string.Equals(e.Name, Strings.EffectEnhanceAudio, StringComparison.OrdinalIgnoreCase)) == true;
                IsReverbEnabled = clip?.Effects?.Any(e => string.Equals(e.Name, Strings.EffectAudioReverb, StringComparison.OrdinalIgnoreCase)) == true;
                IsDelayEnabled = clip?.Effects?.Any(e => string.Equals(e.Name, Strings.EffectAudioDelay, StringComparison.OrdinalIgnoreCase)) == true;
                IsPitchShifterEnabled = clip?.Effects?.Any(e => string.Equals(e.Name, Strings.EffectAudioPitchShifter, StringComparison.OrdinalIgnoreCase)) == true;
                IsEqualizerEnabled = clip?.Effects?.Any(e => string.Equals(e.Name, Strings.EffectAudioEqualizer, StringComparison.OrdinalIgnoreCase)) == true;
                IsVolumeEnhancerEnabled = clip?.Effects?.Any(e => string.Equals(e.Name, Strings.EffectAudioVolumeEnhancer, StringComparison.OrdinalIgnoreCase)) == true;
            }
            finally
            {
                _isLoadingFromModel = prevFlag;
            }

            // Each dedicated field gets the clip's matching effect, a reused or new placeholder
            // for audio or VA clips, or null. The previous field value is passed in so its
            // handlers can be released.
            NoiseReductionEffect = SyncDedicatedAudioEffect(Strings.EffectNoiseReduction, NoiseReductionEffect, clip);
            EnhanceAudioEffect = SyncDedicatedAudioEffect(Strings.EffectEnhanceAudio, EnhanceAudioEffect, clip);
            ReverbEffect = SyncDedicatedAudioEffect(Strings.EffectAudioReverb, ReverbEffect, clip);
            DelayEffect = SyncDedicatedAudioEffect(Strings.EffectAudioDelay, DelayEffect, clip);
            PitchShifterEffect = SyncDedicatedAudioEffect(Strings.EffectAudioPitchShifter, PitchShifterEffect, clip);
            EqualizerEffect = SyncDedicatedAudioEffect(Strings.EffectAudioEqualizer, EqualizerEffect, clip);
            VolumeEnhancerEffect = SyncDedicatedAudioEffect(Strings.EffectAudioVolumeEnhancer, VolumeEnhancerEffect, clip);

            // Raised once after every dedicated effect field is set, so anything derived from them
            // is re-read with the new values.
            OnPropertyChanged(nameof(PreviewEffects));

            // Restore the pre-rebuild selection for video effects so the HUD gizmos stay visible
            // after Add/Remove operations.  Match by Id when available (most reliable), falling
            // back to Name.  If the effect is not found in the rebuilt list (e.g. it was removed)
            // the Transformation effect or the first effect is selected instead.
            if (!hasMultipleSelection && !string.IsNullOrEmpty(preSelectedVideoEffectId))
            {
                // Tried in order: same Id, then same name, then the Transformation effect (by flag
                // or by name), then the first video effect. The result is null only when the list
                // is empty.
                SelectedVideoEffect =
                    ActiveVideoEffects.FirstOrDefault(e => e.Id == preSelectedVideoEffectId) ??
                    ActiveVideoEffects.FirstOrDefault(e => e.Name == preSelectedVideoEffectName) ??
                    ActiveVideoEffects.FirstOrDefault(e => e.IsTransformation ||
                        string.Equals(e.Name, Strings.EffectNameTransformation, StringComparison.OrdinalIgnoreCase)) ??
                    ActiveVideoEffects.FirstOrDefault();
            }
            else if (!hasMultipleSelection && !string.IsNullOrEmpty(preSelectedVideoEffectName))
            {
                // Name-only fallback (no Id captured — typically right after a Remove operation
                // where the selected effect was deleted and we need to find its replacement).
                var found = ActiveVideoEffects.FirstOrDefault(e => e.Name == preSelectedVideoEffectName);
                if (found == null)
                {
                    // The previously selected effect was removed; pick the Transformation as default.
                    found = ActiveVideoEffects.FirstOrDefault(e => e.IsTransformation ||
                                string.Equals(e.Name, Strings.EffectNameTransformation, StringComparison.OrdinalIgnoreCase)) ??
                            ActiveVideoEffects.FirstOrDefault();
                }
                // This may be null when ActiveVideoEffects is empty.
                SelectedVideoEffect = found;
            }
            else
            {
                // First open / new clip — auto-select and enable the first Transformation
                // or Shadow (LayerStyle) effect.
                var target = ActiveVideoEffects.FirstOrDefault(e => e.IsTransformation ||
                                string.Equals(e.Name, Strings.EffectNameTransformation, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(e.Name, Strings.EffectNameLayerStyle, StringComparison.OrdinalIgnoreCase));
                // Only on first open or a new clip is the chosen Transformation or LayerStyle
                // effect also switched on.
                if (target != null)
                    target.IsEnabled = true;
                SelectedVideoEffect = target ?? ActiveVideoEffects.FirstOrDefault();
            }

            // IsSelected is set on the rebuilt object, since the object that was selected before
            // the rebuild may have been replaced.
            if (SelectedVideoEffect != null)
            {
                // _lastEffectName is remembered here so the next rebuild can restore by name.
                SelectedVideoEffect.IsSelected = true;
                _lastEffectName = SelectedVideoEffect.Name;
            }

            // Ensure [SelectedMotionEffect] is valid for the new clip
            if (SelectedMotionEffect != null && !ActiveMotionEffects.Contains(SelectedMotionEffect))
            {
                // A motion effect from the previous clip is dropped in favour of the first one in
                // the new list, or null if the list is empty.
                SelectedMotionEffect = ActiveMotionEffects.FirstOrDefault();
            }
            else if (SelectedMotionEffect == null && ActiveMotionEffects.Count > 0)
            {
                SelectedMotionEffect = ActiveMotionEffects.FirstOrDefault();
            }
        }

        /// <summary>
        /// Returns the object a dedicated audio field should hold for the given clip, and moves the
        /// parameter handler from the old object to the new one. There are three outcomes. If the
        /// clip has the effect by name, that effect is returned. If the clip is an audio or VA clip
        /// without it, a disabled placeholder from ClipEffectCatalog is returned, reused when
        /// possible. Otherwise null is returned after the old object's handlers are released.
        /// </summary>
        private ClipEffect SyncDedicatedAudioEffect(string effectName, ClipEffect currentField, TimelineClip clip)
        {
            var effect = clip?.Effects?.FirstOrDefault(e => string.Equals(e.Name, effectName, StringComparison.OrdinalIgnoreCase));
            if (effect != null)
            {
                // The handlers are released only when the field pointed at a different object. If
                // it is the same effect, the remove and add below keep a single subscription.
                if (currentField != null && currentField != effect)
                {
                    foreach (var p in currentField.Parameters)
                        p.PropertyChanged -= OnEffectParameterPropertyChanged;
                }
                foreach (var p in effect.Parameters)
                {
                    p.PropertyChanged -= OnEffectParameterPropertyChanged;
                    p.PropertyChanged += OnEffectParameterPropertyChanged;
                }
                return effect;
            }
            else if (clip != null && (clip.IsVAClip || clip.IsAudioClip))
            {
                // An existing placeholder is reused across rebuilds rather than recreated, so
                // values already set on it are kept. An effect that belongs to a clip is not a
                // placeholder and is released instead.
                if (currentField != null && _timelineViewModel != null &&
                    _timelineViewModel.Tracks.SelectMany(t => t.Clips).Any(c => c.Effects?.Contains(currentField) == true))
                {
                    foreach (var p in currentField.Parameters)
                        p.PropertyChanged -= OnEffectParameterPropertyChanged;
                    currentField = null;
                }
                if (currentField == null)
                {
                    // CreateEffect may return null, and in that case null is returned to the
                    // caller.
                    currentField = ClipEffectCatalog.CreateEffect(effectName);
                    if (currentField != null)
                    {
                        // The placeholder starts disabled, so it is not treated as active until
                        // the user turns it on.
                        currentField.IsEnabled = false;
                        foreach (var p in currentField.Parameters)
                        {
                            p.PropertyChanged -= OnEffectParameterPropertyChanged;
                            p.PropertyChanged += OnEffectParameterPropertyChanged;
                        }
                    }
                }
                return currentField;
            }
            else
            {
                if (currentField != null)
                {
                    foreach (var p in currentField.Parameters)
                        p.PropertyChanged -= OnEffectParameterPropertyChanged;
                }
                // For a null clip, or a clip that is neither audio nor VA, the field is cleared
                // after its handlers are detached.
                return null;
            }
        }
    }

    public partial class InspectorViewModel
    {
        /// <summary>
        /// Length of the deform timeline in seconds: 5.0 when no clip is targeted, otherwise the
        /// clip duration with a floor of 0.0001. For example, a 3.2 s clip gives 3.2.
        /// </summary>
        public double DeformTrackDuration
        {
            get
            {
                const double min = 0.0001;
                if (TargetClip == null) return 5.0;
                return Math.Max(min, TargetClip.Duration.TotalSeconds);
            }
        }

        /// <summary>
        /// These three expose the backing collections themselves, so bindings keep the same
        /// instances while the contents are cleared and refilled.
        /// </summary>
        public ObservableCollection<double> DeformKeyframeTimes => _deformKeyframeTimes;
        public ObservableCollection<WelvoVan.Controls.KeyEasingInfo> DeformKeyEasings => _deformKeyEasings;
        public ObservableCollection<double> DeformSelectedTimes => _deformSelectedKeyTimes;

        /// <summary>
        /// A null argument follows IsDeformSyncPlayhead, true always re-reads the playhead, and
        /// false keeps the current DeformEditTime.
        /// </summary>
        public void OnDeformPlayheadPositionChanged(bool? updateEditTimeFromTimeline = null)
        {
            var clip = TargetClip;
            if (clip == null)
            {
                // With no clip the edit time resets to 0 and no parameters are touched.
                DeformEditTime = 0.0;
                return;
            }

            if (updateEditTimeFromTimeline ?? IsDeformSyncPlayhead)
            {
                var playhead = _timelineViewModel?.PlayheadPosition ?? TimeSpan.Zero;
                // Converts the timeline playhead to clip-local seconds, clamped to [0,
                // DeformTrackDuration]. For a clip at 10 s lasting 5 s, a playhead of 12 s gives
                // 2, 8 s gives 0, and 20 s gives 5.
                double localSec = (playhead - clip.StartTime).TotalSeconds;
                DeformEditTime = Math.Clamp(localSec, 0.0, DeformTrackDuration);
            }

            var track = clip.DeformTrack;
            // Parameters are only overwritten from the track when it has keyframes and is enabled.
            // Otherwise the user's current values stay as they are.
            if (track != null && track.HasKeyframes && track.Enabled)
            {
                var sample = track.Sample(DeformEditTime);
                var effect = clip.Effects?.FirstOrDefault(e => string.Equals(e.Name, Strings.EffectNameDeform, StringComparison.OrdinalIgnoreCase));
                if (effect != null)
                {
                    // The flag is raised while the sampled values are written, so these writes are
                    // marked as loads from the model. The finally block lowers it even if a setter
                    // throws.
                    _isLoadingFromModel = true;
                    try
                    {
                        // Map interpolated parameters to deform effect parameters
                        SetParam(effect, Strings.PropSkewX, sample.SkewX);
                        SetParam(effect, Strings.PropSkewY, sample.SkewY);
                        SetParam(effect, Strings.PropPinch, sample.Pinch);
                        SetParam(effect, Strings.PropPinchRadius, sample.PinchRadius);
                        SetParam(effect, Strings.PropDistortPipelineSrcW, sample.ScaleWidth);
                        SetParam(effect, Strings.PropDistortPipelineSrcH, sample.ScaleHeight);
                        SetParam(effect, Strings.PropEdgeLeft, sample.EdgeLeft);
                        SetParam(effect, Strings.PropEdgeRight, sample.EdgeRight);
                        SetParam(effect, Strings.PropEdgeTop, sample.EdgeTop);
                        SetParam(effect, Strings.PropEdgeBottom, sample.EdgeBottom);
                        SetParam(effect, Strings.PropCurveTop, sample.CurveTop);
                        SetParam(effect, Strings.PropCurveBottom, sample.CurveBottom);
                        SetParam(effect, Strings.PropCurveLeft, sample.CurveLeft);
                        SetParam(effect, Strings.PropCurveRight, sample.CurveRight);
                        SetParam(effect, Strings.PropRadiusTopLeft, sample.RadiusTopLeft);
                        SetParam(effect, Strings.PropRadiusTopRight, sample.RadiusTopRight);
                        SetParam(effect, Strings.PropRadiusBottomRight, sample.RadiusBottomRight);
                        SetParam(effect, Strings.PropRadiusBottomLeft, sample.RadiusBottomLeft);
                    }
                    finally
                    {
                        _isLoadingFromModel = false;
                    }
                }
            }
        }

        /// <summary>
        /// Writes a value rounded to 2 decimals, for example 12.3456 becomes 12.35. A missing
        /// parameter list or name is silently skipped.
        /// </summary>
        private static void SetParam(ClipEffect eff, string paramName, double val)
        {
            var p = eff.Parameters?.FirstOrDefault(x => x.Name == paramName);
            if (p != null)
            {
                p.Value = Math.Round(val, 2);
            }
        }

        private void RecordDeformKeyframeFromEdit()
        {
            var clip = TargetClip;
            if (clip == null)
            {
                return;
            }

            var effect = clip.Effects?.FirstOrDefault(ef => string.Equals(ef.Name, Strings.EffectNameDeform, StringComparison.OrdinalIgnoreCase));
            if (effect == null)
            {
                return;
            }

            // The track is created if needed and enabled, so recording a key also turns deform
            // animation on for the clip.
            var track = _timelineViewModel.EnsureDeformTrack(clip);
            track.Enabled = true;

            // The key time comes from the playhead when sync is on, otherwise from DeformEditTime,
            // clamped into the clip in both cases. For a clip at 10 s, a playhead at 10.5 s gives
            // 0.5.
            double targetTime = (IsDeformSyncPlayhead && _timelineViewModel != null) ? Math.Clamp((_timelineViewModel.PlayheadPosition - clip.StartTime).TotalSeconds, 0.0, DeformTrackDuration) : Math.Clamp(DeformEditTime, 0.0, DeformTrackDuration);
            DeformEditTime = targetTime;

            // When a parameter is missing, its fallback is used: 50 for pinch radius, 100 for the
            // source size and edge values, and 0 for all others.
            double skX = effect.GetParamValue(Strings.PropSkewX, 0.0);
            double skY = effect.GetParamValue(Strings.PropSkewY, 0.0);
            double pinch = effect.GetParamValue(Strings.PropPinch, 0.0);
            double pinchR = effect.GetParamValue(Strings.PropPinchRadius, 50.0);
            double srcW = effect.GetParamValue(Strings.PropDistortPipelineSrcW, 100.0);
            double srcH = effect.GetParamValue(Strings.PropDistortPipelineSrcH, 100.0);
            double eL = effect.GetParamValue(Strings.PropEdgeLeft, 100.0);
            double eR = effect.GetParamValue(Strings.PropEdgeRight, 100.0);
            double eT = effect.GetParamValue(Strings.PropEdgeTop, 100.0);
            double eB = effect.GetParamValue(Strings.PropEdgeBottom, 100.0);
            double cT = effect.GetParamValue(Strings.PropCurveTop, 0.0);
            double cB = effect.GetParamValue(Strings.PropCurveBottom, 0.0);
            double cL = effect.GetParamValue(Strings.PropCurveLeft, 0.0);
            double cR = effect.GetParamValue(Strings.PropCurveRight, 0.0);
            double rTL = effect.GetParamValue(Strings.PropRadiusTopLeft, 0.0);
            double rTR = effect.GetParamValue(Strings.PropRadiusTopRight, 0.0);
            double rBR = effect.GetParamValue(Strings.PropRadiusBottomRight, 0.0);
            double rBL = effect.GetParamValue(Strings.PropRadiusBottomLeft, 0.0);

            // Keys get the same default easing string that RefreshDeformKeyframeTimes substitutes
            // for keys without one.
            track.AddOrUpdate(targetTime,
                skX, skY, pinch, pinchR, srcW, srcH,
                eL, eR, eT, eB,
                cT, cB, cL, cR,
                rTL, rTR, rBR, rBL,
                "#77 BEZIER 1 1 0 0");
            // The clip is notified before the lists are rebuilt, so listeners see the new key
            // before the panel refreshes.
            clip.NotifyDeformTrackChanged();
            RefreshDeformKeyframeTimes();
        }

        public void RefreshDeformKeyframeTimes()
        {
            // Both lists are cleared even when no track exists, so a clip without keys shows none.
            DeformKeyframeTimes.Clear();
            DeformKeyEasings.Clear();
            var track = TargetClip?.DeformTrack;
            if (track != null && track.HasKeyframes)
            {
                // Keys are sorted by time, so DeformKeyframeTimes and DeformKeyEasings hold the
                // same keys at the same indices.
                foreach (var key in track.Keyframes.OrderBy(k => k.Time))
                {
                    DeformKeyframeTimes.Add(key.Time);
                    DeformKeyEasings.Add(new WelvoVan.Controls.KeyEasingInfo(key.Time, key.Easing ?? "#77 BEZIER 1 1 0 0"));
                }
            }
        }

        /// <summary>
        /// Invalidates the derived Deform key look-up data so the Inspector Deform
        /// panel picks up the current keyframes of the active clip's
        /// <see cref="TimelineClip.DeformTrack"/> instead of displaying stale
        /// times/easing data.
        /// </summary>
        public void RefreshDeformKeyframeItems()
        {
            // Order matters here: notify the items, rebuild the time and easing lists, and then
            // resample parameters at the current edit time.
            OnPropertyChanged(nameof(DeformKeyframeItems));

            RefreshDeformKeyframeTimes();
            OnDeformPlayheadPositionChanged();
        }

        public void SetDeformSelectedTimes(IReadOnlyList<double> times)
        {
            // The contents are replaced rather than merged. An empty list clears the selection.
            DeformSelectedTimes.Clear();
            foreach (var t in times)
            {
                DeformSelectedTimes.Add(t);
            }
        }

        /// <summary>
        /// Adds the key at DeformEditTime, which may differ from the timeline playhead when sync is
        /// off.
        /// </summary>
        [RelayCommand]
        public void AddDeformKeyAtPlayhead() => AddDeformKeyAt(DeformEditTime);

        [RelayCommand]
        public void DeleteDeformKeyAtPlayhead()
        {
            // A non-empty key selection takes priority, and then only the selected keys are
            // deleted.
            if (DeformSelectedTimes.Count > 0)
            {
                DeleteSelectedDeformKeys();
                return;
            }

            var clip = TargetClip;
            var track = clip?.DeformTrack;
            if (track == null || !track.HasKeyframes)
            {
                return;
            }

            // Only a key close to DeformEditTime is deleted, using a 0.02 s tolerance. If none is
            // near, nothing changes and no undo entry is made.
            var near = track.KeyframeNear(DeformEditTime, 0.02);
            if (near != null)
            {
                // The snapshot is taken before the removal, so the undo entry can bring the key
                // back.
                var snap = ClipSnapshot.Capture(clip);
                track.Keyframes.Remove(near);
                // The track is disabled once its last key is removed, so the effect is no longer
                // driven from the track.
                track.Enabled = track.Keyframes.Count > 0;
                clip.NotifyDeformTrackChanged();
                RecordSnapshotForClip(clip, snap, Strings.UndoDeleteDeformKey);
                RefreshDeformKeyframeTimes();
                _requestPreviewUpdate();
            }
        }

        [RelayCommand]
        public void GoToPreviousDeformKey()
        {
            var clip = TargetClip;
            var track = clip?.DeformTrack;
            if (track == null || !track.HasKeyframes)
            {
                return;
            }

            double currentTime = DeformEditTime;
            // The nearest key strictly earlier than the edit time minus 0.001 s is chosen. At an
            // edit time of 2.0 with keys at 1.5 and 2.0, the key at 1.5 is chosen, so repeated
            // presses keep stepping back.
            var prev = track.Keyframes.Where(k => k.Time < currentTime - 0.001).OrderByDescending(k => k.Time).FirstOrDefault();
            if (prev != null)
            {
                DeformEditTime = prev.Time;
                SetDeformSelectedTimes(new[] { prev.Time });

                if (IsDeformSyncPlayhead && _timelineViewModel != null)
                {
                    // Converts clip-local time to timeline time. For a clip at 10 s and a key at
                    // 1.5 s, this gives 11.5 s, clamped inside the clip.
                    var globalTime = clip.StartTime + TimeSpan.FromSeconds(prev.Time);
                    globalTime = clip.ClampInsideClip(globalTime);
                    _timelineViewModel.SetPlayhead(globalTime, true);
                }
                // False keeps DeformEditTime at the key's exact time instead of re-reading the
                // possibly clamped playhead, and then the parameters are resampled at it.
                OnDeformPlayheadPositionChanged(false);
                _requestPreviewUpdate();
            }
        }
    }
}
