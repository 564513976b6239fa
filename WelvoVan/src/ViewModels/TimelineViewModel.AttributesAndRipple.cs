/*
 * Pastes a previously copied clip snapshot onto clips and performs ripple edits that close up time
 * on the timeline. For a paste, the user picks attribute categories in a dialog. Each target clip
 * is snapshotted before anything changes, then the chosen categories are applied, and one undo
 * action is recorded with the same category flags. Ripple code moves clips earlier (or later) by a
 * computed delta and deletes or shifts timeline markers over the removed span. The session path
 * also cascades moves to clips linked by group, 3D parent or child layers, and can set up a
 * crossfade between an anchor clip and the first moved clip. Marker state is always captured
 * before any clip moves, so the undo actions can put the markers back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Views;

namespace WelvoVan.ViewModels;

public partial class TimelineViewModel : ObservableObject
{
    public void PasteAttributes()
    {
        // With nothing copied, the user is told and the method returns before touching any clip,
        // so no undo entry is made.
        if (copiedClipSnapshot == null)
        {
            AppDialog.Show(Strings.DlgNoAttributesCopied, Strings.DlgCopyAttributes, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Gather target clips (selected clips or active clip)
        var targets = Tracks.SelectMany(t => t.Clips).Where(c => c.IsSelected).ToList();
        // The active clip is used only when no clip in any track is flagged selected; a
        // multi-selection always wins over it.
        if (targets.Count == 0 && SelectedClip != null)
            targets.Add(SelectedClip);

        if (targets.Count == 0)
        {
            AppDialog.Show(Strings.DlgNoClipsToPasteAttrs, Strings.DlgCopyAttributes, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Show selective paste dialog
        var dialog = new PasteAttributesDialog(copiedClipSnapshot, targets.Count) { Owner = Application.Current.MainWindow };
        // Cancelling or closing the dialog (false or null) aborts before any change, so no
        // snapshots or undo entry are produced.
        if (dialog.ShowDialog() != true) return;

        // Capture before snapshots for undo
        var beforeSnapshots = new Dictionary<TimelineClip, ClipSnapshot>();
        // Snapshots are taken in a separate loop before the apply loop, so every before-state is
        // the untouched original.
        foreach (var clip in targets)
            beforeSnapshots[clip] = ClipSnapshot.Capture(clip);

        // Apply selected attribute categories to all target clips
        foreach (var clip in targets)
        {
            ApplySelectedAttributes(clip, copiedClipSnapshot, dialog);
        }
        // Keeps the snapshot reference used for this paste, so the undo action holds it even if
        // the copied snapshot is later replaced.
        var clipSnapshotForUndo = copiedClipSnapshot;

        // With no undo service the paste still applies but cannot be undone.
        UndoRedoService?.Record(new PasteAttributesAction(
            this, targets, beforeSnapshots, clipSnapshotForUndo,
            dialog.PasteEffects, dialog.PasteTransform, dialog.PasteColorAdjustments,
            dialog.PasteSpeed, dialog.PasteOpacity, dialog.PasteTransitions,
            dialog.PasteAudio, dialog.PasteBlendMode, dialog.PasteCrop));
        // Duration refresh and change notification run once for the whole paste rather than once
        // per clip.
        UpdateTimelineDuration();
        NotifyClipModified();
        AppLogger.LogInfo($"Attributes pasted to {targets.Count} clip(s) — " +
            $"Effects={dialog.PasteEffects}, Transform={dialog.PasteTransform}, Speed={dialog.PasteSpeed}, " +
            $"Opacity={dialog.PasteOpacity}, Transitions={dialog.PasteTransitions}, Audio={dialog.PasteAudio}, " +
            $"Color={dialog.PasteColorAdjustments}, BlendMode={dialog.PasteBlendMode}, Crop={dialog.PasteCrop}", Strings.SrcTimeline);
    }

    /// <summary>
    /// Selectively applies attribute categories from source to target based on dialog checkboxes.
    /// </summary>
    private static void ApplySelectedAttributes(TimelineClip target, ClipSnapshot source, PasteAttributesDialog dialog)
    {
        // Effects are replaced wholesale with clones made separately for each target, so no two
        // clips share effect objects. A null source list leaves the target's effects alone even
        // when the category is checked.
        if (dialog.PasteEffects && source.Effects != null)
        {
            target.Effects = new System.Collections.ObjectModel.ObservableCollection<ClipEffect>(
                source.Effects.Select(e => e.Clone()));
            target.NotifyEffectsChanged();
        }

        if (dialog.PasteTransform)
        {
            target.PositionX = source.PositionX;
            target.PositionY = source.PositionY;
            target.IsUniformScale = source.IsUniformScale;
            target.Scale = source.Scale;
            // Per-axis scale is copied only for non-uniform sources; for a uniform source the
            // target keeps its own ScaleX/ScaleY and relies on Scale.
            if (!source.IsUniformScale) { target.ScaleX = source.ScaleX; target.ScaleY = source.ScaleY; }
            target.Rotation = source.Rotation;
            target.RotationX = source.RotationX;
            target.RotationY = source.RotationY;
            target.RotationZ = source.RotationZ;
            target.PositionZ = source.PositionZ;
            target.ScaleZ = source.ScaleZ;
            target.IsFlippedHorizontally = source.IsFlippedHorizontally;
            target.IsFlippedVertically = source.IsFlippedVertically;
            target.IsTransformBypassed = source.IsTransformBypassed;
            // Copy all keyframe tracks — clones so the two clips remain independent
            if (source.MotionKeyframes != null)
            {
                // Wrap the cloned list in a fresh track.
                var newTrack = new MotionKeyframeTrack();
                // The new track gets cloned keyframes plus the source's enabled flag. A null
                // source keyframe list clears the target's motion track, unlike Effects, where
                // null leaves the target unchanged.
                newTrack.LoadFrom(source.MotionKeyframes.Select(k => k.Clone()), source.MotionTrackEnabled);
                target.MotionTrack = newTrack;
            }
            else
            {
                target.MotionTrack = null;
            }
            target.IsMotionKeysFrozen = source.MotionKeysFrozen;
            target.SetMotionPresetName(source.MotionPresetName);
            // Both notifications are raised only after every transform and motion field has been
            // set.
            target.NotifyTransformChanged();
            target.NotifyMotionTrackChanged();
        }

        if (dialog.PasteColorAdjustments)
        {
            target.Filter = source.Filter;
            target.Exposure = source.Exposure;
            target.Brightness = source.Brightness;
            target.Contrast = source.Contrast;
            target.Saturation = source.Saturation;
            target.Gamma = source.Gamma;
            target.Highlights = source.Highlights;
            target.Midtones = source.Midtones;
            target.Shadows = source.Shadows;
            target.Temperature = source.Temperature;
            target.Tint = source.Tint;
            target.Hue = source.Hue;
            target.Vibrance = source.Vibrance;
            target.InvertColors = source.InvertColors;
            target.Whites = source.Whites;
            target.Blacks = source.Blacks;
            target.LiftHue = source.LiftHue;
            target.LiftSaturation = source.LiftSaturation;
            target.LiftLuminance = source.LiftLuminance;
            target.GammaHue = source.GammaHue;
            target.GammaSaturation = source.GammaSaturation;
            target.GammaLuminance = source.GammaLuminance;
            target.GainHue = source.GainHue;
            target.GainSaturation = source.GainSaturation;
            target.GainLuminance = source.GainLuminance;
            target.OffsetHue = source.OffsetHue;
            target.OffsetSaturation = source.OffsetSaturation;
            target.OffsetLuminance = source.OffsetLuminance;
            target.LevelsBlackPoint = source.LevelsBlackPoint;
            target.LevelsMidpoint = source.LevelsMidpoint;
            target.LevelsWhitePoint = source.LevelsWhitePoint;
            target.LevelsOutputBlack = source.LevelsOutputBlack;
            target.LevelsOutputWhite = source.LevelsOutputWhite;
            target.ColorBalanceRed = source.ColorBalanceRed;
            target.ColorBalanceGreen = source.ColorBalanceGreen;
            target.ColorBalanceBlue = source.ColorBalanceBlue;
            target.CurvesShadows = source.CurvesShadows;
            target.CurvesMidtones = source.CurvesMidtones;
            target.CurvesHighlights = source.CurvesHighlights;
            target.ColorizeHue = source.ColorizeHue;
            target.ColorizeSaturation = source.ColorizeSaturation;
            target.ColorizeAmount = source.ColorizeAmount;
            target.Grayscale = source.Grayscale;
            target.Sepia = source.Sepia;
            // A null creative look falls back to the default look name, so this property never
            // receives null here.
            target.CreativeLook = source.CreativeLook ?? Strings.DefaultCreativeLook;
            target.CreativeLookIntensity = source.CreativeLookIntensity;
            target.LutPath = source.LutPath;
            // Hue, saturation and luminance are copied only when all three arrays exist. The loop
            // is bounded by the hue array, capped at 8, and the other two are indexed only within
            // their own lengths. For example, 8 hues with 6 saturations leaves the target's
            // saturation at indices 6 and 7 unchanged.
            if (source.SelectiveHues != null && source.SelectiveSats != null && source.SelectiveLums != null)
                for (int i = 0; i < Math.Min(8, source.SelectiveHues.Length); i++)
                {
                    target.SetSelectiveHue(i, source.SelectiveHues[i]);
                    if (i < source.SelectiveSats.Length) target.SetSelectiveSat(i, source.SelectiveSats[i]);
                    if (i < source.SelectiveLums.Length) target.SetSelectiveLum(i, source.SelectiveLums[i]);
                }
            // The range array drives this loop, capped at 8; shades and smooths are optional and
            // each is copied only within its own length.
            if (source.SelectiveRanges != null)
                for (int i = 0; i < Math.Min(8, source.SelectiveRanges.Length); i++)
                {
                    target.SetSelectiveRange(i, source.SelectiveRanges[i]);
                    if (source.SelectiveShades != null && i < source.SelectiveShades.Length) target.SetSelectiveShade(i, source.SelectiveShades[i]);
                    if (source.SelectiveSmooths != null && i < source.SelectiveSmooths.Length) target.SetSelectiveSmooth(i, source.SelectiveSmooths[i]);
                }
            target.IsColorAdjustBypassed = source.IsColorAdjustBypassed;
        }

        // Speed and reverse direction travel together as one category.
        if (dialog.PasteSpeed)
        {
            target.Speed = source.Speed;
            target.IsReversed = source.IsReversed;
        }

        if (dialog.PasteOpacity)
        {
            target.Opacity = source.Opacity;
        }

        // Copies the fade durations, every transition name and its easing, for the fade in/out,
        // crossfade and head/tail crossfade slots.
        if (dialog.PasteTransitions)
        {
            target.FadeInDuration = source.FadeInDuration;
            target.FadeOutDuration = source.FadeOutDuration;
            target.FadeInTransition = source.FadeInTransition;
            target.FadeOutTransition = source.FadeOutTransition;
            target.CrossfadeTransition = source.CrossfadeTransition;
            target.HeadCrossfadeTransition = source.HeadCrossfadeTransition;
            target.TailCrossfadeTransition = source.TailCrossfadeTransition;
            target.HeadCrossfadeEasing = source.HeadCrossfadeEasing;
            target.TailCrossfadeEasing = source.TailCrossfadeEasing;
            target.FadeInEasing = source.FadeInEasing;
            target.FadeOutEasing = source.FadeOutEasing;
            target.CrossfadeEasing = source.CrossfadeEasing;
        }

        if (dialog.PasteAudio)
        {
            target.Volume = source.Volume;
            target.Pan = source.Pan;
            target.IsAudioMuted = source.IsAudioMuted;
        }

        if (dialog.PasteBlendMode)
        {
            target.BlendMode = source.BlendMode;
        }

        // Crop edges, corner radius, rotation and feather are copied, and the crop keyframe track
        // follows the same clone-or-clear pattern as the motion track.
        if (dialog.PasteCrop)
        {
            target.CropLeft = source.CropLeft;
            target.CropTop = source.CropTop;
            target.CropRight = source.CropRight;
            target.CropBottom = source.CropBottom;
            target.CropCornerRadius = source.CropCornerRadius;
            target.CropRotation = source.CropRotation;
            target.CropFeather = source.CropFeather;
            // Replace the whole crop track — clones so the copy is independent
            if (source.CropKeyframes != null)
            {
                var newTrack = new CropKeyframeTrack();
                newTrack.LoadFrom(source.CropKeyframes.Select(k => k.Clone()), source.CropTrackEnabled);
                target.CropTrack = newTrack;
            }
            else
            {
                target.CropTrack = null;
            }
            // Only the crop-track notification is raised for this category.
            target.NotifyCropTrackChanged();
        }
    }

    /// <summary>Finds an already-imported MediaItem for a given file path, checking all timeline
    /// clips.</summary>
    private MediaItem? FindMediaItem(string filePath)
    {
        // Null or empty paths return null without scanning. Otherwise the first clip, in track and
        // clip order, whose media path matches exactly (a case-sensitive string comparison)
        // supplies the result.
        if (string.IsNullOrEmpty(filePath)) return null;
        foreach (var track in Tracks)
            foreach (var clip in track.Clips)
                if (clip.MediaItem?.FilePath == filePath) return clip.MediaItem;
        return null;
    }

    /// <summary>
    /// Shifts timeline markers when space is removed between removeStart and removeEnd.
    /// Markers at or after removeEnd move left by shiftLeftSeconds, and markers inside
    /// the removed range are deleted to mirror ripple-delete semantics.
    /// </summary>
    private void ShiftMarkersForRipple(TimeSpan removeStart, TimeSpan removeEnd, double shiftLeftSeconds)
    {
        // No markers means nothing to remove or shift.
        if (Markers.Count == 0) return;
        // A negative shift is clamped to zero, so markers are never pushed later by this method.
        var shift = TimeSpan.FromSeconds(Math.Max(0, shiftLeftSeconds));

        // The removed range is half-open: a marker exactly at removeEnd is shifted, not deleted.
        // Both lists are materialised before Markers is modified.
        var removed = Markers.Where(m => m.Time >= removeStart && m.Time < removeEnd).ToList();
        var shifted = Markers.Where(m => m.Time >= removeEnd).OrderBy(m => m.Time).ToList();

        foreach (var marker in removed)
            Markers.Remove(marker);

        foreach (var marker in shifted)
        {
            Markers.Remove(marker);
            // Shifted times are clamped at zero. Example: removeEnd 8s with a shift of 3s moves a
            // marker at 10s to 7s.
            marker.Time = (marker.Time - shift) < TimeSpan.Zero ? TimeSpan.Zero : marker.Time - shift;
            Markers.Add(marker);
        }

        // Re-added markers end up at the end of the collection, so it is rebuilt in time order.
        // OrderBy is stable, so markers with equal times keep their relative order.
        var sorted = Markers.OrderBy(m => m.Time).ToList();
        Markers.Clear();
        foreach (var marker in sorted)
            Markers.Add(marker);
    }

    /// <summary>
    /// Removes a gap by shifting all clips after it backward by the gap duration.
    /// Recorded as a single undoable action so the user can revert.
    /// </summary>
    public void RippleDeleteGap(TimelineLayer track, TimeSpan gapStart, TimeSpan gapEnd)
    {
        // A zero or negative gap (end not after start) is a no-op.
        var gapDuration = gapEnd - gapStart;
        if (gapDuration <= TimeSpan.Zero) return;

        // Only clips on this track that start at or after gapEnd move; a clip overlapping the gap
        // stays put. Example: gap 5s–8s, so a clip at 8s moves to 5s and one at 12s moves to 9s.
        var clipsToMove = track.Clips
            .Where(c => c.StartTime >= gapEnd)
            .OrderBy(c => c.StartTime)
            .ToList();

        // With no clips after the gap, markers are not shifted either.
        if (clipsToMove.Count == 0) return;

        // Captured before any clip or marker moves so undo can restore the original marker layout.
        var markerSnapshot = MarkerState.Capture(Markers);

        var actionEntries = new List<(TimelineClip Clip, int SourceTrackIndex, int TargetTrackIndex, TimeSpan OldStart, TimeSpan NewStart)>();
        foreach (var clip in clipsToMove)
        {
            var oldStart = clip.StartTime;
            var newStart = clip.StartTime - gapDuration;
            // Source and target track are the same, so the move action only changes times.
            actionEntries.Add((clip, track.TrackIndex, track.TrackIndex, oldStart, newStart));
            clip.StartTime = newStart;
        }

        // Markers are timeline-wide, so those inside the gap are deleted and later ones shift left
        // regardless of which track was rippled.
        ShiftMarkersForRipple(gapStart, gapEnd, gapDuration.TotalSeconds);

        // When a marker restore action is produced, it is combined with the clip moves into one
        // compound action, so a single undo reverts both. Otherwise only the moves are recorded.
        IUndoableAction? markerAction = BuildMarkerRestoreAction(markerSnapshot);
        UndoRedoService?.Record(
            markerAction != null
                ? new CompoundAction(new List<IUndoableAction>
                {
                    new BatchMoveClipsAction(this, actionEntries),
                    markerAction
                }, Strings.UndoRippleDeleteGap)
                : new BatchMoveClipsAction(this, actionEntries));

        UpdateTimelineDuration();
        NotifyClipModified();
        AppLogger.LogInfo($"Ripple delete gap {gapDuration.TotalSeconds:0.###}s @ {gapStart}-{gapEnd} on track {track.Name} ({clipsToMove.Count} clip(s) shifted)", Strings.SrcTimeline);
    }

    // ===================================================================
    // Ripple Delete — marker-based session
    // ===================================================================

    /// <summary>Registers a pending ripple session created by the "Mark Ripple" context menu.</summary>
    public void RegisterPendingRipple(PendingRippleSession session)
    {
        // Replaces any previous pending session; nothing runs until the session is executed.
        pendingRipple = session;
    }

    /// <summary>Clears any pending ripple session without executing it.</summary>
    public void ClearPendingRipple()
    {
        pendingRipple = null;
    }

    /// <summary>
    /// True if a group id, Space3DParentId or ChildLayerIds link exists between the two clips.
    /// Ripple edits must be prevented from shifting one half of a group without the other.
    /// </summary>
    private static bool AreClipsGrouped(TimelineClip a, TimelineClip b)
    {
        // A shared group id always counts — the link is symmetric.
        if (a.GroupId.HasValue && b.GroupId.HasValue && a.GroupId.Value == b.GroupId.Value) return true;
        // Parent and child links are tested in both directions, so the result does not depend on
        // argument order.
        if (a.Space3DParentId.HasValue && a.Space3DParentId.Value == b.Id) return true;
        if (b.Space3DParentId.HasValue && b.Space3DParentId.Value == a.Id) return true;
        if (a.ChildLayerIds != null && a.ChildLayerIds.Contains(b.Id)) return true;
        if (b.ChildLayerIds != null && b.ChildLayerIds.Contains(a.Id)) return true;
        return false;
    }

    /// <summary>
    /// Convenience overload that discards the built action list.
    /// </summary>
    public bool ExecuteRippleSession(PendingRippleSession? session, bool recordUndo = true)
    {
        return ExecuteRippleSession(session, recordUndo, out _);
    }

    /// <summary>
    /// Executes every operation of the ripple session. <paramref name="actions"/> receives the
    /// individual IUndoableAction objects that were built. When <paramref name="recordUndo"/>
    /// is true, a single action is recorded as is and several are recorded as one CompoundAction.
    /// </summary>
    public bool ExecuteRippleSession(PendingRippleSession? session, bool recordUndo, out List<IUndoableAction> actions)
    {
        // The out list is assigned first so it is set, and empty, on every false return.
        actions = new List<IUndoableAction>();

        // A null session or one with no operations changes nothing.
        if (session == null || session.Operations.Count == 0)
            return false;

        bool anyChange = false;
        // Every clip named by any operation, so the group cascade does not move a clip that
        // another operation will move itself.
        var allClipsMoved = new HashSet<TimelineClip>(
            session.Operations.SelectMany(o => o.ClipsToMove));
        // Shared across operations so each clip is shifted at most once per session.
        var alreadyShifted = new HashSet<TimelineClip>();

        foreach (var op in session.Operations)
        {
            // Operations with an out-of-range track index, a locked track or no clips are skipped
            // without failing the session.
            if (op.TrackIndex < 0 || op.TrackIndex >= Tracks.Count) continue;
            var track = Tracks[op.TrackIndex];
            if (track.IsLocked) continue;
            if (op.ClipsToMove.Count == 0) continue;

            // The anchor is looked up by id on this track first, falling back to the stored clip
            // reference when there is no id or no match.
            var anchorClip = op.AnchorClipId.HasValue
                ? track.Clips.FirstOrDefault(c => c.Id == op.AnchorClipId.Value)
                : null;
            anchorClip ??= op.AnchorClip;

            TimeSpan target;
            bool hasCrossfade = false;
            string? capturedCrossfade = op.CrossfadeTransition;
            string? capturedCrossfadeEasing = op.CrossfadeEasing;

            // The target start is chosen in one of three ways. With a crossfade, the first clip
            // overlaps the anchor's end by the crossfade length (anchor ends 10s, 1s crossfade, so
            // target 9s). Otherwise it snaps to the anchor's end when that lies after TargetTime.
            // Otherwise it uses TargetTime, clamped at zero.
            if (op.HasCrossfade && anchorClip != null && op.CrossfadeDuration > TimeSpan.Zero)
            {
                target = anchorClip.EndTime - op.CrossfadeDuration;
                if (target < TimeSpan.Zero) target = TimeSpan.Zero;
                hasCrossfade = true;
            }
            else if (anchorClip != null && anchorClip.EndTime > op.TargetTime)
                target = anchorClip.EndTime;
            else
            {
                target = op.TargetTime;
                if (target < TimeSpan.Zero) target = TimeSpan.Zero;
            }

            // Marker state must be captured BEFORE mutating clip starts so undo
            // restores retained/removed markers to their pre-ripple positions.
            var markerSnapshot = MarkerState.Capture(Markers);

            var batchEntries = new List<(TimelineClip Clip, TimeSpan OldStart, TimeSpan NewStart)>();

            // The delta is measured from the first listed clip still on this track, so all clips
            // move by the same amount and keep their spacing. Example: first at 12s, target 9s
            // gives a delta of 3s, so a clip at 15s moves to 12s. A negative delta moves clips
            // later.
            var firstClip = op.ClipsToMove.FirstOrDefault(c => track.Clips.Contains(c));
            if (firstClip != null)
            {
                var delta = firstClip.StartTime - target;
                if (delta != TimeSpan.Zero)
                {
                    var selectedInThisTrack = new List<TimelineClip>();
                    foreach (var clip in op.ClipsToMove)
                    {
                        if (!track.Clips.Contains(clip)) continue;
                        if (alreadyShifted.Contains(clip)) continue;
                        var oldStart = clip.StartTime;
                        var newStart = clip.StartTime - delta;
                        // Each clip is clamped at zero individually, so spacing can shrink for
                        // clips that would otherwise go negative.
                        if (newStart < TimeSpan.Zero) newStart = TimeSpan.Zero;
                        batchEntries.Add((clip, oldStart, newStart));
                        clip.StartTime = newStart;
                        alreadyShifted.Add(clip);
                        selectedInThisTrack.Add(clip);
                    }
                    // Cascade by group: if a selected clip is linked to other layers, shift
                    // those partners by the same delta so the whole group stays time-aligned
                    // after the ripple.
                    if (selectedInThisTrack.Count > 0)
                    {
                        // Breadth-first search across unlocked tracks that follows links
                        // transitively. If A shares a group with B and B is the 3D parent of C,
                        // both B and C are reached from A.
                        var trackLayers = Tracks.Where(t => !t.IsLocked).ToList();
                        var queue = new Queue<TimelineClip>(selectedInThisTrack);
                        var partnerClips = new HashSet<TimelineClip>(selectedInThisTrack);
                        var newPartners = new List<TimelineClip>();
                        while (queue.Count > 0)
                        {
                            var current = queue.Dequeue();
                            foreach (var t in trackLayers)
                            {
                                foreach (var other in t.Clips)
                                {
                                    if (partnerClips.Contains(other)) continue;
                                    if (!AreClipsGrouped(current, other)) continue;
                                    partnerClips.Add(other);
                                    queue.Enqueue(other);
                                    // Partners are traversed regardless, but only those on other
                                    // tracks, not scheduled by any operation and not yet shifted
                                    // are actually moved.
                                    if (!track.Clips.Contains(other) &&
                                        !allClipsMoved.Contains(other) &&
                                        !alreadyShifted.Contains(other))
                                        newPartners.Add(other);
                                }
                            }
                        }
                        foreach (var clip in newPartners)
                        {
                            var oldStart = clip.StartTime;
                            var newStart = clip.StartTime - delta;
                            if (newStart < TimeSpan.Zero) newStart = TimeSpan.Zero;
                            batchEntries.Add((clip, oldStart, newStart));
                            clip.StartTime = newStart;
                            alreadyShifted.Add(clip);
                        }
                    }
                    // Markers change only when clips moved left; the span [target, target+delta)
                    // is cleared and later markers shift by delta.
                    if (delta > TimeSpan.Zero)
                        ShiftMarkersForRipple(target, target + delta, delta.TotalSeconds);
                }

                // If nothing moved, the operation contributes no crossfade, undo action or change
                // flag.
                if (batchEntries.Count == 0) continue;
                anyChange = true;

                // Crossfade sync: apply the tail/head crossfade on anchor + first clip so
                // the two clips dissolve between each other at their new shared time.
                (TimelineClip Clip, string? OldTransition, string? OldEasing, string? NewTransition, string? NewEasing)? anchorFadeSnapshot = null;
                (TimelineClip Clip, string? OldTransition, string? OldEasing, string? NewTransition, string? NewEasing)? firstClipFadeSnapshot = null;
                // ApplyCrossfadePair also shadows and zeroes the pair's fades; full snapshots put those back.
                var pairActions = new List<IUndoableAction>();
                // The crossfade is applied to the first entry of ClipsToMove. The transition name
                // and easing come from the operation, then the timeline defaults, then the
                // built-in defaults.
                if (hasCrossfade && anchorClip != null && op.ClipsToMove.Count > 0)
                {
                    var firstMoved = op.ClipsToMove[0];
                    string txTransition = !string.IsNullOrWhiteSpace(capturedCrossfade) ? capturedCrossfade! : (string.IsNullOrWhiteSpace(DefaultCrossfadeTransition) ? Strings.DefaultCrossfadeTransitionName : DefaultCrossfadeTransition);
                    string txEasing = !string.IsNullOrWhiteSpace(capturedCrossfadeEasing) ? capturedCrossfadeEasing! : (string.IsNullOrWhiteSpace(DefaultTransitionEasing) ? Strings.DefaultTransitionEasingName : DefaultTransitionEasing);
                    // The head/tail before-and-after values go to the ripple action, while the
                    // full-state snapshots cover the other fields the pairing changes.
                    anchorFadeSnapshot = (anchorClip, anchorClip.TailCrossfadeTransition, anchorClip.TailCrossfadeEasing, txTransition, txEasing);
                    firstClipFadeSnapshot = (firstMoved, firstMoved.HeadCrossfadeTransition, firstMoved.HeadCrossfadeEasing, txTransition, txEasing);
                    var anchorBefore = ClipSnapshot.Capture(anchorClip);
                    var firstBefore = ClipSnapshot.Capture(firstMoved);
                    ApplyCrossfadePair(anchorClip, firstMoved, txTransition, txEasing);
                    pairActions.Add(new ModifyClipFullStateAction(anchorClip, anchorBefore, ClipSnapshot.Capture(anchorClip), NotifyClipModified));
                    pairActions.Add(new ModifyClipFullStateAction(firstMoved, firstBefore, ClipSnapshot.Capture(firstMoved), NotifyClipModified));
                }

                // For each operation, the ripple action comes first, then the pair actions, then
                // the marker restore, appended in that order.
                var rippleAction = new RippleDeleteSpaceAction(this, track.TrackIndex, batchEntries, anchorFadeSnapshot, firstClipFadeSnapshot, markerSnapshot);
                actions.Add(rippleAction);
                actions.AddRange(pairActions);
                // The ripple action puts markers back on undo only; this one also shifts them again on redo.
                RecordIfAnyInto(actions, BuildMarkerRestoreAction(markerSnapshot));
            }
        }

        // Passing recordUndo false lets a caller fold the returned actions into its own undo
        // entry.
        if (anyChange)
        {
            if (recordUndo)
            {
                if (actions.Count == 1)
                    UndoRedoService?.Record(actions[0]);
                else if (actions.Count > 1)
                    UndoRedoService?.Record(new CompoundAction(actions, session.Description));
            }

            // Post-ripple state changes so the new neighbor adjacencies are picked
            // up by subsequent snaps.
            ResetSnapHysteresis();
            UpdateOverlaps();
            UpdateTimelineDuration();
            NotifyClipModified();
            // The view model is taken from the property, else from the main window's data context;
            // if neither is available the modified flag is not set.
            var vm = MainViewModel ?? Application.Current?.MainWindow?.DataContext as MainViewModel;
            vm?.MarkModified();
            RaiseTimelineVisualRefresh();
            NotifySelectionChanged();
            AppLogger.LogInfo(Strings.LogRippleSessionPrefix + session.Description + Strings.LogRippleSessionSuffix, Strings.SrcTimeline);
            return true;
        }

        // Returned when no operation moved any clip.
        return false;
    }
}
