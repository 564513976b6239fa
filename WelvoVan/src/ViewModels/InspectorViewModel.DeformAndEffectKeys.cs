/*
 * Keyframe editing for the inspector's Deform track and for per-effect keyframe tracks:
 * navigating, adding, moving, copying, pasting, deleting, resetting and re-easing keys. Each
 * editing method uses the same sequence: capture a ClipSnapshot before changing anything, change
 * the track, notify the clip, record the snapshot as one undo step, refresh selection and
 * keyframe-time lists, then request a preview update. Keys are found by time with a tolerance,
 * usually 0.02 s, not by identity. Effect edits on transformation effects also resync the clip's
 * motion track and, when crop animation is checked, apply the same operation to crop keys.
 * SyncEffectSlidersFromKeyframes and RecordEffectKeyframeFromEdit share the _isLoadingFromModel
 * flag so that slider updates driven by keyframes are not recorded back as new keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelvoVan.Controls;
using WelvoVan.Services;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Models;

namespace WelvoVan.ViewModels
{
    public partial class InspectorViewModel : ObservableObject, IDisposable
    {
        // ── Deform Keyframe Editing ───────────────────────────────────

        /// <summary>Move playhead to the next Deform keyframe using DeformEditTime.</summary>
        [RelayCommand]
        public void GoToNextDeformKey()
        {
            var clip = TargetClip;
            var track = clip?.DeformTrack;
            // Nothing happens without a Deform track that has at least one key.
            if (track == null || !track.HasKeyframes) return;

            // The search starts from the Deform editor's own time, not the timeline playhead, so
            // navigation works when the two are not synced.
            double curTime = DeformEditTime;

            // Find nearest next keyframe after current edit time
            var nextKey = track.Keyframes
                .Where(k => k.Time > curTime + 0.001)
                .OrderBy(k => k.Time)
                .FirstOrDefault();
            // When no key lies after the current time, the method does nothing; it does not wrap
            // to the first key.
            if (nextKey != null)
            {
                // The 0.001 s margin in the query above skips a key at the current time, so
                // repeated calls step through keys instead of staying on one. For example, at 2.0
                // s with keys at 2.0 and 3.5, the result is 3.5.
                DeformEditTime = nextKey.Time;
                SetDeformSelectedTimes(new[] { nextKey.Time });

                // Move the timeline playhead synchronously when Sync is enabled.
                if (IsDeformSyncPlayhead && _timelineViewModel != null)
                {
                    // Key times are relative to the clip, so the timeline position is clip start
                    // plus key time. It is then clamped so the playhead cannot land outside the
                    // clip.
                    var clipPos = clip.StartTime + TimeSpan.FromSeconds(nextKey.Time);
                    clipPos = clip.ClampInsideClip(clipPos);
                    _timelineViewModel.SetPlayhead(clipPos, true);
                }

                // Refreshes the editor after the move; it is passed false here as it is in
                // ClearDeformKeys.
                OnDeformPlayheadPositionChanged(false);
                _requestPreviewUpdate();
            }
        }

        public void AddDeformKeyAt(double seconds)
        {
            var clip = TargetClip;
            if (clip == null) return;
            // A Deform key can only be added once the clip has an effect named like the Deform
            // effect, matched without regard to case. Its parameters supply the values for the
            // first key.
            var effect = clip.Effects?.FirstOrDefault(e =>
                string.Equals(e.Name, TimelineClip.DeformEffectName, StringComparison.OrdinalIgnoreCase));
            if (effect == null) return;

            // The snapshot is taken before EnsureDeformTrack, so a track created by this call is
            // removed again on undo.
            var snapshot = ClipSnapshot.Capture(clip);
            var track = _timelineViewModel.EnsureDeformTrack(clip);
            // Times are clamped to the Deform track's span, so a request at -1 s becomes 0 and one
            // past the end lands on the last moment.
            double t = Math.Clamp(seconds, 0, DeformTrackDuration);

            // These defaults are the neutral Deform values: zero skew, pinch and curves, pinch
            // radius 50, scale and edges at 100, zero corner radii. ResetDeformKey writes the same
            // values.
            double skewX = effect.GetParamValue(TimelineClip.DeformParamSkewX, 0);
            double skewY = effect.GetParamValue(TimelineClip.DeformParamSkewY, 0);
            double pinch = effect.GetParamValue(TimelineClip.DeformParamPinch, 0);
            double pinchRadius = effect.GetParamValue(TimelineClip.DeformParamPinchRadius, 50);
            double scaleWidth = effect.GetParamValue(TimelineClip.DeformParamScaleWidth, 100);
            double scaleHeight = effect.GetParamValue(TimelineClip.DeformParamScaleHeight, 100);
            double edgeLeft = effect.GetParamValue(TimelineClip.DeformParamEdgeLeft, 100);
            double edgeRight = effect.GetParamValue(TimelineClip.DeformParamEdgeRight, 100);
            double edgeTop = effect.GetParamValue(TimelineClip.DeformParamEdgeTop, 100);
            double edgeBottom = effect.GetParamValue(TimelineClip.DeformParamEdgeBottom, 100);
            double curveTop = effect.GetParamValue(TimelineClip.DeformParamCurveTop, 0);
            double curveBottom = effect.GetParamValue(TimelineClip.DeformParamCurveBottom, 0);
            double curveLeft = effect.GetParamValue(TimelineClip.DeformParamCurveLeft, 0);
            double curveRight = effect.GetParamValue(TimelineClip.DeformParamCurveRight, 0);
            double rTL = effect.GetParamValue(TimelineClip.DeformParamRadiusTopLeft, 0);
            double rTR = effect.GetParamValue(TimelineClip.DeformParamRadiusTopRight, 0);
            double rBR = effect.GetParamValue(TimelineClip.DeformParamRadiusBottomRight, 0);
            double rBL = effect.GetParamValue(TimelineClip.DeformParamRadiusBottomLeft, 0);

            // Once keys exist, the new key takes the interpolated values at t instead of the
            // effect's static values. This keeps the rendered result at that time unchanged when
            // the key is inserted.
            if (track.HasKeyframes)
            {
                var sample = track.Sample(t);
                skewX = sample.SkewX; skewY = sample.SkewY; pinch = sample.Pinch; pinchRadius = sample.PinchRadius;
                scaleWidth = sample.ScaleWidth; scaleHeight = sample.ScaleHeight;
                edgeLeft = sample.EdgeLeft; edgeRight = sample.EdgeRight; edgeTop = sample.EdgeTop; edgeBottom = sample.EdgeBottom;
                curveTop = sample.CurveTop; curveBottom = sample.CurveBottom; curveLeft = sample.CurveLeft; curveRight = sample.CurveRight;
                rTL = sample.RadiusTopLeft; rTR = sample.RadiusTopRight; rBR = sample.RadiusBottomRight; rBL = sample.RadiusBottomLeft;
            }

            var keyframe = track.AddOrUpdate(
                t,
                skewX, skewY, pinch, pinchRadius,
                scaleWidth, scaleHeight,
                edgeLeft, edgeRight, edgeTop, edgeBottom,
                curveTop, curveBottom, curveLeft, curveRight,
                rTL, rTR, rBR, rBL,
                TimelineClip.DefaultEasing);

            clip.NotifyDeformTrackChanged();
            RecordSnapshotForClip(clip, snapshot, LanguageService.T("UndoAction.AddDeformKeyframe"));
            // The selection uses the returned keyframe's time rather than t, so it matches the key
            // that AddOrUpdate actually stored.
            SetDeformSelectedTimes(new[] { keyframe.Time });
            RefreshDeformKeyframeTimes();
            _requestPreviewUpdate();
        }

        public void MoveDeformKeys(IReadOnlyList<KeyframeMove> moves, bool isCopy = false)
        {
            var clip = TargetClip;
            // An empty batch or a clip without a Deform track leaves everything untouched and
            // records no undo step.
            if (clip?.DeformTrack == null || moves.Count == 0) return;

            var snapshot = ClipSnapshot.Capture(clip);
            var track = clip.DeformTrack;
            bool changed = false;
            // Re-adds are deferred until all removals are done, so a key moved onto another's old
            // time is not overwritten and then relocated by a later move in the same batch.
            var pending = new List<Action>();
            foreach (var move in moves)
            {
                // The source key is matched within 0.02 s of the requested time. A move whose
                // source is not found is skipped.
                var keyframe = track.KeyframeNear(move.From, 0.02);
                if (keyframe == null) continue;
                double newTime = Math.Clamp(move.To, 0, DeformTrackDuration);
                // Moves shorter than 0.0005 s after clamping count as no change. If every move is
                // like that, nothing is notified or recorded.
                if (Math.Abs(keyframe.Time - newTime) < 0.0005) continue;

                // The values are cloned before the key is removed, and the deferred add captures
                // the clone and this iteration's newTime. With isCopy the original stays in place
                // and a duplicate is added at the target.
                var cloned = keyframe.Clone();
                if (!isCopy)
                {
                    track.Keyframes.Remove(keyframe);
                }

                pending.Add(() => track.AddOrUpdate(
                    newTime,
                    cloned.SkewX, cloned.SkewY, cloned.Pinch, cloned.PinchRadius,
                    cloned.ScaleWidth, cloned.ScaleHeight,
                    cloned.EdgeLeft, cloned.EdgeRight, cloned.EdgeTop, cloned.EdgeBottom,
                    cloned.CurveTop, cloned.CurveBottom, cloned.CurveLeft, cloned.CurveRight,
                    cloned.RadiusTopLeft, cloned.RadiusTopRight, cloned.RadiusBottomRight, cloned.RadiusBottomLeft,
                    cloned.Easing));
                changed = true;
            }
            // All removals are done by this point, so each add runs against the track with every
            // moved key already taken out.
            foreach (var add in pending) add();
            if (!changed) return;

            clip.NotifyDeformTrackChanged();
            RecordSnapshotForClip(clip, snapshot, isCopy ? LanguageService.T("UndoAction.CopyDeformKeyframe") : LanguageService.T("UndoAction.MoveDeformKeyframe"));
            // The selection takes the clamped times, so keys dragged past either end are selected
            // where they now sit.
            SetDeformSelectedTimes(moves.Select(m => Math.Clamp(m.To, 0, DeformTrackDuration)).ToList());
            RefreshDeformKeyframeTimes();
            _requestPreviewUpdate();
        }

        [RelayCommand]
        public void DeleteSelectedDeformKeys()
        {
            var clip = TargetClip;
            if (clip?.DeformTrack == null) return;
            // A copy of the selection is taken so the removal loop does not depend on the live
            // collection.
            var targets = DeformSelectedTimes.ToList();
            if (targets.Count == 0)
            {
                // Default to nearest keyframe to the editor time
                var nearest = clip.DeformTrack.KeyframeNear(DeformEditTime, 0.02);
                if (nearest != null) targets.Add(nearest.Time);
            }
            if (targets.Count == 0) return;

            // The snapshot is only taken once there is something to delete.
            var snapshot = ClipSnapshot.Capture(clip);
            var track = clip.DeformTrack;
            bool removed = false;
            foreach (var t in targets)
            {
                if (track.RemoveNear(t, 0.02)) removed = true;
            }
            if (!removed) return;

            // If no keyframes remain, remove track
            if (!track.HasKeyframes)
            {
                // The clip drops its Deform track once the last key is removed. Later adds or
                // pastes create a new track through EnsureDeformTrack.
                clip.DeformTrack = null;
            }

            clip.NotifyDeformTrackChanged();
            RecordSnapshotForClip(clip, snapshot, LanguageService.T("UndoAction.DeleteDeformKeyframe"));
            // The selected times may now point at deleted keys, so the selection is emptied.
            DeformSelectedTimes.Clear();
            RefreshDeformKeyframeTimes();
            _requestPreviewUpdate();
        }

        public bool CopySelectedDeformKeys()
        {
            var clip = TargetClip;
            // Returns false when nothing can be copied. CutSelectedDeformKeys uses that result to
            // decide whether to delete.
            if (clip?.DeformTrack == null || DeformSelectedTimes.Count == 0) return false;
            // A key is copied if it lies within 0.02 s of any selected time, which is the same
            // tolerance that delete and move use.
            var keys = clip.DeformTrack.Keyframes
                .Where(k => DeformSelectedTimes.Any(t => Math.Abs(k.Time - t) < 0.02))
                .ToList();
            if (keys.Count == 0) return false;
            KeyframeClipboardService.CopyDeform(keys);
            return true;
        }

        public void CutSelectedDeformKeys()
        {
            // Delete runs only after a successful copy, and copy required a non-empty selection,
            // so the delete removes the selected keys rather than falling back to the nearest key.
            if (CopySelectedDeformKeys())
            {
                DeleteSelectedDeformKeys();
            }
        }

        public bool CanPasteDeformKeys()
        {
            // Deform keys carry no effect name, so null is passed where effect pastes pass the
            // target effect's name.
            return KeyframeClipboardService.CanPaste(KeyframeType.Deform, null);
        }

        public void PasteDeformKeysAt(double targetTime)
        {
            var clip = TargetClip;
            if (clip == null || KeyframeClipboardService.CopiedDeformKeys == null || KeyframeClipboardService.CopiedDeformKeys.Count == 0) return;

            var snapshot = ClipSnapshot.Capture(clip);
            // Pasting onto a clip with no Deform track creates one, and the track is re-enabled in
            // case it was disabled.
            var track = _timelineViewModel.EnsureDeformTrack(clip);
            track.Enabled = true;

            var sources = KeyframeClipboardService.CopiedDeformKeys;
            // Offsets are measured from the first clipboard key, whose time lands on targetTime.
            // For example, keys copied at 1.0, 1.5 and 2.25 s and pasted at 4.0 go to 4.0, 4.5 and
            // 5.25, each clamped to the track span.
            var firstTime = sources[0].Time;
            var newSelectedTimes = new List<double>();

            foreach (var src in sources)
            {
                double offset = src.Time - firstTime;
                // Because of clamping, several pasted keys near the end can fall on the same time
                // and reach AddOrUpdate with one timestamp.
                double pasteTime = Math.Clamp(targetTime + offset, 0, DeformTrackDuration);
                track.AddOrUpdate(
                    pasteTime,
                    src.SkewX, src.SkewY, src.Pinch, src.PinchRadius,
                    src.ScaleWidth, src.ScaleHeight,
                    src.EdgeLeft, src.EdgeRight, src.EdgeTop, src.EdgeBottom,
                    src.CurveTop, src.CurveBottom, src.CurveLeft, src.CurveRight,
                    src.RadiusTopLeft, src.RadiusTopRight, src.RadiusBottomRight, src.RadiusBottomLeft,
                    src.Easing);
                newSelectedTimes.Add(pasteTime);
            }

            clip.NotifyDeformTrackChanged();
            RecordSnapshotForClip(clip, snapshot, LanguageService.T("UndoAction.PasteDeformKeyframe"));
            // The pasted keys become the selection, so a following move or delete acts on them.
            SetDeformSelectedTimes(newSelectedTimes);
            RefreshDeformKeyframeTimes();
            _requestPreviewUpdate();
        }

        public void ResetDeformKey(double seconds)
        {
            var clip = TargetClip;
            if (clip?.DeformTrack == null) return;

            // Find the active keyframe at/near the given time
            var snapshot = ClipSnapshot.Capture(clip);
            var k = clip.DeformTrack.KeyframeNear(seconds, 0.02);
            if (k == null) return;  // no key at this time

            // Only the values are reset, to the same neutral defaults AddDeformKeyAt uses for a
            // fresh effect. The key keeps its time and easing.
            k.SkewX = 0; k.SkewY = 0; k.Pinch = 0; k.PinchRadius = 50;
            k.ScaleWidth = 100; k.ScaleHeight = 100;
            k.EdgeLeft = 100; k.EdgeRight = 100; k.EdgeTop = 100; k.EdgeBottom = 100;
            k.CurveTop = 0; k.CurveBottom = 0; k.CurveLeft = 0; k.CurveRight = 0;
            k.RadiusTopLeft = 0; k.RadiusTopRight = 0; k.RadiusBottomRight = 0; k.RadiusBottomLeft = 0;

            clip.NotifyDeformTrackChanged();
            RecordSnapshotForClip(clip, snapshot, LanguageService.T("UndoAction.ResetDeformKeyframe"));
            // The editor is refreshed through the default-argument overload here, unlike
            // navigation and clear, which pass false.
            OnDeformPlayheadPositionChanged();
            RefreshDeformKeyframeTimes();
            _requestPreviewUpdate();
        }

        public void SetDeformEasingForSelected(string easing)
        {
            var clip = TargetClip;
            if (clip?.DeformTrack == null || DeformSelectedTimes.Count == 0) return;
            var snapshot = ClipSnapshot.Capture(clip);
            // Each selected time is matched to a key within 0.02 s. Times with no key are ignored,
            // but the undo step is still recorded.
            foreach (var t in DeformSelectedTimes)
            {
                var k = clip.DeformTrack.KeyframeNear(t, 0.02);
                if (k != null) k.Easing = easing;
            }
            clip.NotifyDeformTrackChanged();
            RecordSnapshotForClip(clip, snapshot, LanguageService.T("UndoAction.ChangeDeformEasing"));
            RefreshDeformKeyframeTimes();
            _requestPreviewUpdate();
        }

        [RelayCommand]
        public void ClearDeformKeys()
        {
            var clip = TargetClip;
            if (clip == null) return;
            var snapshot = ClipSnapshot.Capture(clip);
            // The track being detached is also emptied and disabled before the clip's reference is
            // cleared.
            if (clip.DeformTrack != null)
            {
                clip.DeformTrack.Keyframes.Clear();
                clip.DeformTrack.Enabled = false;
            }
            // An undo step is recorded even when the clip had no Deform track to clear.
            clip.DeformTrack = null;
            clip.NotifyDeformTrackChanged();
            RecordSnapshotForClip(clip, snapshot, LanguageService.T("UndoAction.ClearDeformKeyframes"));
            DeformSelectedTimes.Clear();
            RefreshDeformKeyframeTimes();
            // The edit time returns to 0 because no keys remain to anchor it.
            DeformEditTime = 0;
            OnDeformPlayheadPositionChanged(false);
            _requestPreviewUpdate();
        }

        public void SyncEffectSlidersFromKeyframes(ClipEffect? eff, double time)
        {
            // Sliders change only when the effect has an enabled track with at least one key.
            // Otherwise the current values stay.
            if (eff == null || eff.KeyframeTrack == null || !eff.KeyframeTrack.HasKeyframes || !eff.KeyframeTrack.Enabled)
            { return; }

            // Mask effects apply their keyframes through their own method, and only when some
            // parameter is animated. They never reach the slider loop below.
            if (eff.IsMask)
            {
                if (eff.HasAnyAnimatedParam())
                {
                    eff.ApplyKeyframeAtTime(time);
                }
                return;
            }

            // While this flag is set, RecordEffectKeyframeFromEdit returns early. Setting p.Value
            // below would otherwise be treated as a user edit and written back as a key.
            _isLoadingFromModel = true;
            // The finally block clears the flag even if sampling throws, so later user edits are
            // not silently ignored.
            try
            {
                foreach (var p in eff.Parameters)
                {
                    if (p.IsNumeric)
                    {
                        // The current value is passed as the fallback for Sample.
                        p.Value = eff.KeyframeTrack.Sample(time, p.Name, p.Value);
                    }
                    else if (p.IsColorParameter)
                    {
                        string sampledHex = eff.KeyframeTrack.SampleColor(time, p.Name, p.ColorHex);
                        // A color is overwritten only when sampling gives a non-empty hex string,
                        // so an empty result does not blank the parameter.
                        if (!string.IsNullOrEmpty(sampledHex))
                        {
                            p.ColorHex = sampledHex;
                        }
                    }
                }
            }
            finally
            {
                _isLoadingFromModel = false;
            }
        }

        public void RecordEffectKeyframeFromEdit(ClipEffect? eff)
        {
            // Edits made while sliders are loaded from keyframes, edits to masks, and edits with
            // no target clip create no key.
            if (_isLoadingFromModel || eff == null || eff.IsMask || TargetClip == null) { return; }

            double time = eff.EditTime;
            // With effect sync on, the key time is the playhead position relative to the clip. For
            // example, a playhead at 12.5 s on a clip starting at 10 s gives 2.5 s, clamped to the
            // track duration. The result is also written back to EditTime so both stay aligned.
            if (IsEffectSyncPlayhead && _timelineViewModel != null)
            {
                var timelineTime = _timelineViewModel.PlayheadPosition - TargetClip.StartTime;
                time = Math.Clamp(timelineTime.TotalSeconds, 0, eff.TrackDuration);
                eff.EditTime = time;
            }
            else
            {
                time = Math.Clamp(eff.EditTime, 0, eff.TrackDuration);
            }

            // Parameter names are matched without regard to case, as in the other places that
            // build value maps here.
            var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var colorValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in eff.Parameters)
            {
                if (p.IsNumeric)
                {
                    values[p.Name] = p.Value;
                }
                else if (p.IsColorParameter && !string.IsNullOrEmpty(p.ColorHex))
                {
                    colorValues[p.Name] = p.ColorHex;
                }
            }

            // The first edit on an unanimated effect creates and enables its track and marks the
            // effect animated, so later sampling picks the key up.
            eff.KeyframeTrack ??= new EffectKeyframeTrack();
            eff.KeyframeTrack.Enabled = true;
            eff.IsAnimated = true;

            eff.KeyframeTrack.AddOrUpdate(time, values, colorValues, TimelineClip.DefaultEasing);
            eff.RefreshKeyframeTimes();
            TargetClip.NotifyEffectsChanged();
            _requestPreviewUpdate();
        }

        public void AddEffectKeyAt(ClipEffect? eff, double seconds)
        {
            var clip = TargetClip;
            if (clip == null || eff == null) return;

            // Mask effects record keys for their animated parameters only. With no animated
            // parameter, nothing is recorded.
            if (eff.IsMask)
            {
                if (eff.HasAnyAnimatedParam())
                {
                    eff.RecordKeyframeForAnimatedParameters(seconds);
                }
                return;
            }

            var snapshot = ClipSnapshot.Capture(clip);
            eff.IsAnimated = true;
            eff.KeyframeTrack ??= new EffectKeyframeTrack();
            eff.KeyframeTrack.Enabled = true;
            eff.IsAnimated = true;
            // The time is clamped to the effect's own track duration, and the crop key below
            // reuses the clamped t.
            double t = Math.Clamp(seconds, 0, eff.TrackDuration);
            var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var colorValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in eff.Parameters)
            {
                if (p.IsNumeric)
                {
                    values[p.Name] = p.Value;
                }
                else if (p.IsColorParameter)
                {
                    // A color parameter without a hex value is stored as "#000000", where
                    // RecordEffectKeyframeFromEdit leaves it out.
                    colorValues[p.Name] = p.ColorHex ?? "#000000";
                }
            }

            var keyframe = eff.KeyframeTrack.AddOrUpdate(t, values, colorValues, TimelineClip.DefaultEasing);
            eff.RefreshKeyframeTimes();
            // The new key replaces the whole selection for this effect.
            eff.SelectedTimes.Clear();
            eff.SelectedTimes.Add(keyframe.Time);
            // The check uses both the flag and the effect's identity, so a transformation effect
            // without the flag is still handled.
            if (eff.IsTransformation || TimelineClip.IsTransformationEffect(eff))
            {
                if (Is3DAnimateChecked)
                {
                    values[TimelineClip.TransformParamRotationX] = RotationX;
                    values[TimelineClip.TransformParamRotationY] = RotationY;
                    values[TimelineClip.TransformParamRotationZ] = RotationZ;
                    values[TimelineClip.TransformParamScaleZ] = ScaleZ;
                    values[TimelineClip.TransformParamPositionZ] = PositionZ;
                }
                // Transformation keys drive the clip's motion track, which is rebuilt from the
                // effect's keys after they change.
                clip.SyncMotionTrackFromEffect(eff);
                if (IsCropAnimateChecked)
                {
                    // With crop animation checked, a crop key is added at the same time so both
                    // tracks stay in step.
                    AddCropKeyAt(t);
                }
                Transformation?.Refresh();
                _timelineViewModel?.NotifyClipModified();
            }
            clip.NotifyEffectsChanged();
            RecordSnapshotForClip(clip, snapshot, LanguageService.T("UndoAction.AddKeyframeEffect").Replace("{0}", eff.Name));
            _requestPreviewUpdate();
        }

        public void MoveEffectKeys(ClipEffect? eff, IReadOnlyList<KeyframeMove> moves, bool isCopy = false)
        {
            var clip = TargetClip;
            if (clip == null || eff?.KeyframeTrack == null || moves.Count == 0) return;

            var snapshot = ClipSnapshot.Capture(clip);
            var track = eff.KeyframeTrack;
            var movedList = new List<EffectKeyframe>();
            // Unlike MoveDeformKeys, there is no minimum distance, so a move to the same time
            // removes the key and adds it back.
            foreach (var move in moves)
            {
                var keyframe = track.KeyframeNear(move.From, 0.02);
                if (keyframe == null) continue;
                if (!isCopy)
                {
                    track.Keyframes.Remove(keyframe);
                }
                // The copy gets its own value dictionaries, so the moved or copied key shares no
                // state with the original.
                movedList.Add(new EffectKeyframe
                {
                    Time = Math.Clamp(move.To, 0, eff.TrackDuration),
                    Easing = keyframe.Easing,
                    Values = new Dictionary<string, double>(keyframe.Values, StringComparer.OrdinalIgnoreCase),
                    ColorValues = new Dictionary<string, string>(keyframe.ColorValues, StringComparer.OrdinalIgnoreCase)
                });
            }
            // Re-adds come after all removals, so a key moved onto another moved key's old time is
            // not removed in the same batch.
            foreach (var item in movedList)
            {
                track.AddOrUpdate(item.Time, item.Values, item.ColorValues, item.Easing);
            }
            if (eff.IsTransformation || TimelineClip.IsTransformationEffect(eff))
            {
                clip.SyncMotionTrackFromEffect(eff);

                // If crop animation is enabled, also move crop keyframes
                if (IsCropAnimateChecked)
                {
                    // The same move list is applied to crop keys, matched by the source times.
                    MoveCropKeys(moves, isCopy);
                }

                Transformation?.Refresh();
                _timelineViewModel?.NotifyClipModified();
            }
            clip.NotifyEffectsChanged();
            RecordSnapshotForClip(clip, snapshot, isCopy
                ? LanguageService.T("UndoAction.CopyKeyframeEffect").Replace("{0}", eff.Name)
                : LanguageService.T("UndoAction.MoveKeyframeEffect").Replace("{0}", eff.Name));
            eff.RefreshKeyframeTimes();
            _requestPreviewUpdate();
        }

        public void DeleteSelectedEffectKeys(ClipEffect? eff)
        {
            var clip = TargetClip;
            if (clip == null || eff?.KeyframeTrack == null) return;
            var track = eff.KeyframeTrack;
            var snapshot = ClipSnapshot.Capture(clip);
            bool removed = false;
            // With no selection, delete falls back to the key within 0.02 s of the effect's edit
            // time.
            if (eff.SelectedTimes.Count == 0)
            {
                var nearest = track.KeyframeNear(eff.EditTime, 0.02);
                if (nearest != null)
                {
                    track.Keyframes.Remove(nearest);
                    removed = true;
                }
            }
            else
            {
                // The selection is copied before the loop, because removal may change the
                // selected-times collection.
                foreach (var t in eff.SelectedTimes.ToList())
                {
                    if (track.RemoveNear(t, 0.02)) removed = true;
                }
            }
            if (!removed) return;
            // Unlike the Deform track, an emptied effect track is kept. Only the animated flag is
            // cleared.
            if (!track.HasKeyframes)
            {
                eff.IsAnimated = false;
            }
            if (eff.IsTransformation || TimelineClip.IsTransformationEffect(eff))
            {
                clip.SyncMotionTrackFromEffect(eff);

                // If crop animation is enabled, also delete crop keyframes
                if (IsCropAnimateChecked)
                {
                    // Crop keys are deleted from the crop selection, not from this effect's
                    // selected times.
                    DeleteSelectedCropKeys();
                }

                Transformation?.Refresh();
                _timelineViewModel?.NotifyClipModified();
            }
            clip.NotifyEffectsChanged();
            RecordSnapshotForClip(clip, snapshot, LanguageService.T("UndoAction.DeleteKeyframeEffect").Replace("{0}", eff.Name));
            eff.SelectedTimes.Clear();
            eff.RefreshKeyframeTimes();
            _requestPreviewUpdate();
        }

        public bool CopySelectedEffectKeys(ClipEffect? eff)
        {
            // Returns false when nothing can be copied. CutSelectedEffectKeys uses this to skip
            // the delete.
            if (eff?.KeyframeTrack == null || eff.SelectedTimes.Count == 0) return false;
            var keys = eff.KeyframeTrack.Keyframes
                .Where(k => eff.SelectedTimes.Any(t => Math.Abs(k.Time - t) < 0.02))
                .ToList();
            if (keys.Count == 0) return false;
            // The effect name is stored with the keys, and CanPasteEffectKeys passes the target's
            // name to the clipboard check.
            KeyframeClipboardService.CopyEffect(eff.Name, keys);
            return true;
        }

        public void CutSelectedEffectKeys(ClipEffect? eff)
        {
            if (CopySelectedEffectKeys(eff))
            {
                DeleteSelectedEffectKeys(eff);
            }
        }

        public bool CanPasteEffectKeys(ClipEffect? eff)
        {
            return KeyframeClipboardService.CanPaste(KeyframeType.Effect, eff?.Name);
        }

        public void PasteEffectKeysAt(ClipEffect? eff, double targetTime)
        {
            var clip = TargetClip;
            // A missing effect or an empty clipboard leaves the clip untouched.
            if (clip == null || eff == null || KeyframeClipboardService.CopiedEffectKeys == null || KeyframeClipboardService.CopiedEffectKeys.Count == 0) return;

            var snapshot = ClipSnapshot.Capture(clip);
            eff.KeyframeTrack ??= new EffectKeyframeTrack();
            eff.KeyframeTrack.Enabled = true;
            eff.IsAnimated = true;
            eff.IsAnimated = true;

            var sources = KeyframeClipboardService.CopiedEffectKeys;
            var firstTime = sources[0].Time;
            var newSelectedTimes = new List<double>();
            // Unlike the other effect methods, this clamp uses the clip's duration rather than the
            // effect's track duration. The 0.0001 floor keeps the upper bound above zero, since
            // Math.Clamp throws when max is below min.
            double maxTime = Math.Max(0.0001, clip.Duration.TotalSeconds);

            foreach (var src in sources)
            {
                double offset = src.Time - firstTime;
                // The offset is taken from the first clipboard key, as in PasteDeformKeysAt. Keys
                // pushed past the end pile up at maxTime.
                double pasteTime = Math.Clamp(targetTime + offset, 0, maxTime);
                eff.KeyframeTrack.AddOrUpdate(
                    pasteTime,
                    new Dictionary<string, double>(src.Values),
                    new Dictionary<string, string>(src.ColorValues),
                    src.Easing);
                newSelectedTimes.Add(pasteTime);
            }

            if (eff.IsTransformation || TimelineClip.IsTransformationEffect(eff))
            {
                clip.SyncMotionTrackFromEffect(eff);
                Transformation?.Refresh();
                _timelineViewModel?.NotifyClipModified();
            }

            clip.NotifyEffectsChanged();
            RecordSnapshotForClip(clip, snapshot, LanguageService.T("UndoAction.PasteKeyframeEffect").Replace("{0}", eff.Name));
            // The pasted times become the effect's selection, ready for a move or delete.
            SetEffectSelectedTimes(eff, newSelectedTimes);
            eff.RefreshKeyframeTimes();
            _requestPreviewUpdate();
        }

        public void ResetEffectKey(ClipEffect? eff, double seconds)
        {
            var clip = TargetClip;
            if (clip == null || eff?.KeyframeTrack == null) return;
            var keyframe = eff.KeyframeTrack.KeyframeNear(seconds, 0.02);
            // Without a key within 0.02 s, the method returns before taking a snapshot, so nothing
            // is recorded.
            if (keyframe == null) return;

            var snapshot = ClipSnapshot.Capture(clip);
            foreach (var p in eff.Parameters)
            {
                if (p.IsNumeric)
                {
                    // Numeric parameters return to their declared defaults and color parameters to
                    // "#000000". Only entries for parameters the effect currently has are written.
                    keyframe.Values[p.Name] = p.DefaultValue;
                }
                else if (p.IsColorParameter)
                {
                    keyframe.ColorValues[p.Name] = "#000000";
                }
            }
            keyframe.Easing = TimelineClip.DefaultEasing;
            if (eff.IsTransformation || TimelineClip.IsTransformationEffect(eff))
            {
                clip.SyncMotionTrackFromEffect(eff);

                // If crop animation is enabled, also reset crop keyframe
                if (IsCropAnimateChecked)
                {
                    // With crop animation checked, the crop key at the same time is reset too.
                    ResetCropKey(seconds);
                }

                Transformation?.Refresh();
                _timelineViewModel?.NotifyClipModified();
            }
            clip.NotifyEffectsChanged();
            RecordSnapshotForClip(clip, snapshot, LanguageService.T("UndoAction.ResetKeyframeEffect").Replace("{0}", eff.Name));
            eff.RefreshKeyframeTimes();
            // The sliders are reloaded only when the editor sits within 0.05 s of the reset key,
            // so they show the reset values instead of the old ones.
            if (Math.Abs(eff.EditTime - seconds) < 0.05)
            {
                SyncEffectSlidersFromKeyframes(eff, seconds);
            }
            _requestPreviewUpdate();
        }
    }
}
