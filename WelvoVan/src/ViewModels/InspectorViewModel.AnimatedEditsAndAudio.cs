/*
 * Records and resets transform values on the inspected clip, and resets its opacity, blend mode,
 * speed and audio settings. Animated edits resolve the clip behind the active transformation and
 * ensure its motion track. They then either update the keyframe near the scope-relative time or,
 * when an animate mode allows, create one seeded from the clip's resolved transform. Slider resets
 * either write a secondary transformation effect's parameters or follow the same keyframe and
 * base-value path, then mirror the value into the inspector properties with _isLoadingFromModel
 * raised. The commands and the reset and toggle methods wrap their changes between
 * RecordSnapshotBeforeEdit and CommitSnapshotAfterEdit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.ViewModels;

/// <summary>
/// ViewModel for the property inspector panel.
/// Supports text, shapes, images, audio, and video clips.
/// </summary>
public partial class InspectorViewModel : ObservableObject, IDisposable
{
    // ──────────────── Target ────────────────

    public TimelineClip? TargetClip { get; set; }

    // ──────────────── All Recordable Properties ────────────────

    private static void UpdateKeyframeProperty(MotionKeyframe kf, string propertyName, double value, bool isUniformScale = true)
    {
        // Writes one named value into an existing keyframe; a name matching no case leaves the
        // keyframe untouched. With isUniformScale, any of the three scale names writes all three
        // scale fields, so setting the ScaleX name to 1.5 gives Scale = ScaleX = ScaleY = 1.5;
        // without it only the named field changes.
        switch (propertyName)
        {
            case var _ when propertyName == q.ahb.tgp(): kf.PositionX = value; break;
            case var _ when propertyName == q.ahb.tgq(): kf.PositionY = value; break;
            case var _ when propertyName == q.ahb.tgr():
                kf.Scale = value;
                if (isUniformScale) { kf.ScaleX = value; kf.ScaleY = value; }
                break;
            case var _ when propertyName == q.ahb.tlg():
                kf.ScaleX = value;
                if (isUniformScale) { kf.Scale = value; kf.ScaleY = value; }
                break;
            case var _ when propertyName == q.ahb.tlh():
                kf.ScaleY = value;
                if (isUniformScale) { kf.Scale = value; kf.ScaleX = value; }
                break;
            case var _ when propertyName == q.ahb.tln(): kf.CenterPointX = value; break;
            case var _ when propertyName == q.ahb.tlo(): kf.CenterPointY = value; break;
            case var _ when propertyName == q.ahb.tgf(): kf.Rotation = value; break;
            case var _ when propertyName == q.ahb.tlp(): kf.RotationX = value; break;
            case var _ when propertyName == q.ahb.tlq(): kf.RotationY = value; break;
            case var _ when propertyName == q.ahb.tlr(): kf.RotationZ = value; break;
            case var _ when propertyName == q.ahb.tls(): kf.ScaleZ = value; break;
            case var _ when propertyName == q.ahb.tlt(): kf.PositionZ = value; break;
        }
    }

    /// <summary>
    /// Takes the normal edit snapshot and also captures the animation clip's state into
    /// _clipSnapshots.
    /// </summary>
    private void RecordSnapshotBeforeAnimatedEdit()
    {
        RecordSnapshotBeforeEdit();
        TimelineClip? clip = ResolveActiveTransformationClip();
        if (clip is null) return;
        // The ContainsKey check keeps the first capture for a clip, so later calls do not replace
        // the earlier captured state.
        if (!_clipSnapshots.ContainsKey(clip))
        {
            _clipSnapshots[clip] = ClipSnapshot.Capture(clip);
        }
    }

    /// <summary>
    /// Records a value as a keyframe on the target clip's MotionKeyframeTrack.
    /// Placement respects sub-clip scope: playhead or Transform timebar EditTime within clip.
    /// Target resolved through ResolveActiveTransformationClip — animation
    /// lands on the active transformation effect's MotionTrack.
    /// </summary>
    private void RecordAnimatedProperty(string propertyName, double value)
    {
        // Both the inspected clip and the timeline are required; without either, nothing is
        // recorded.
        if (TargetClip is null || _timelineViewModel is null) return;
        TimelineClip? animClip = ResolveActiveTransformationClip();
        if (animClip is null) return;
        MotionKeyframeTrack? track = _timelineViewModel?.EnsureMotionTrack(animClip);
        // A null track ends the edit with no change to the clip.
        if (track is null) return;

        // Ensure the track records
        track!.Enabled = true;

        // Scope-relative time: the transformation editor's EditTime, or the
        // playhead when transform editing is synced to it.
        TimeSpan playheadAbs = _timelineViewModel!.PlayheadPosition;
        // Time is seconds from the clip start, clamped to the clip length; the 0.0001 floor keeps
        // the upper bound positive for a zero-length clip. Example: playhead 12.5 s, clip start 10
        // s, duration 2 s gives 2.5, clamped to 2.0. With sync off and an editor present, its
        // EditTime is clamped the same way instead.
        double scopeRelative = IsTransformSyncPlayhead || Transformation is null
            ? Math.Clamp((playheadAbs - animClip.StartTime).TotalSeconds, 0.0, Math.Max(0.0001, animClip.Duration.TotalSeconds))
            : Math.Clamp(Transformation!.EditTime, 0.0, Math.Max(0.0001, animClip.Duration.TotalSeconds));
        double t = scopeRelative;

        // A keyframe returned for t is edited in place without checking any animate mode, so a
        // keyed time accepts edits even with all modes off.
        MotionKeyframe? existing = track!.KeyframeNear(t);
        if (existing is not null)
        {
            // Update existing keyframe at this time
            UpdateKeyframeProperty(existing, propertyName, value, IsUniformScale);
        }
        else
        {
            // 3D properties create a key only in 3D animate mode; all others
            // in Basic animate or Auto-Key mode.
            bool is3DProp = propertyName == q.ahb.tlp() ||
                            propertyName == q.ahb.tlq() ||
                            propertyName == q.ahb.tlr() ||
                            propertyName == q.ahb.tls() ||
                            propertyName == q.ahb.tlt();
            // 3D names need the 3D animate toggle; the others need Auto-Key or Basic animate. If
            // the needed mode is off, the method returns before the base value is written, so the
            // edit changes nothing.
            if (is3DProp ? Is3DAnimateChecked : (IsAutoKeyEnabled || IsBasicAnimateChecked))
            {
                // Auto-create keyframe: gather current values as defaults (prop)
                MotionTransformSample current = animClip.ResolveTransform(t);
                // The new key copies every field from the transform resolved at t and replaces
                // only the edited one, so the other channels keep their current animated values at
                // that time.
                double kfPosX = propertyName == q.ahb.tgp() ? value : current.PositionX;
                double kfPosY = propertyName == q.ahb.tgq() ? value : current.PositionY;
                // With uniform scale on, ScaleX or ScaleY edits also set Scale; for example,
                // editing ScaleY to 0.8 with IsUniformScale true gives Scale, ScaleX and ScaleY
                // all 0.8.
                double kfScale = (propertyName == q.ahb.tgr() || (IsUniformScale && (propertyName == q.ahb.tlg() || propertyName == q.ahb.tlh())))
                    ? value
                    : current.Scale;
                double kfRot = propertyName == q.ahb.tgf() ? value : current.Rotation;
                double kfRotX = propertyName == q.ahb.tlp() ? value : current.RotationX;
                double kfRotY = propertyName == q.ahb.tlq() ? value : current.RotationY;
                double kfRotZ = propertyName == q.ahb.tlr() ? value : current.RotationZ;
                double kfSclZ = propertyName == q.ahb.tls() ? value : current.ScaleZ;
                double kfPosZ = propertyName == q.ahb.tlt() ? value : current.PositionZ;
                double kfCenterX = propertyName == q.ahb.tln() ? value : current.CenterPointX;
                double kfCenterY = propertyName == q.ahb.tlo() ? value : current.CenterPointY;
                // When not edited, an axis scale falls back to the overall Scale if the resolved
                // axis value is zero or negative. For example, ScaleX 0 with Scale 1.2 stores 1.2.
                double kfScaleX = (propertyName == q.ahb.tlg() || (IsUniformScale && (propertyName == q.ahb.tgr() || propertyName == q.ahb.tlh())))
                    ? value
                    : (current.ScaleX > 0 ? current.ScaleX : current.Scale);
                double kfScaleY = (propertyName == q.ahb.tlh() || (IsUniformScale && (propertyName == q.ahb.tgr() || propertyName == q.ahb.tlg())))
                    ? value
                    : (current.ScaleY > 0 ? current.ScaleY : current.Scale);

                // Center point and both axis scales are passed explicitly, so the new key carries
                // every channel the inspector edits.
                track!.AddOrUpdate(
                    t,
                    posX: kfPosX,
                    posY: kfPosY,
                    scale: kfScale,
                    rotation: kfRot,
                    rotationX: kfRotX,
                    rotationY: kfRotY,
                    rotationZ: kfRotZ,
                    scaleZ: kfSclZ,
                    posZ: kfPosZ,
                    easing: q.ahb.uov(),
                    centerPointX: kfCenterX,
                    centerPointY: kfCenterY,
                    scaleX: kfScaleX,
                    scaleY: kfScaleY);
            }
            else
            {
                // No keyframe mode enabled — bail.
                return;
            }
        }

        // Edits to the five 3D names are logged through Space3DLogger with the clip name, the time
        // and the value; the tag and format strings come from q.ahb.
        bool is3DPropCheck = propertyName == q.ahb.tlt() ||
                             propertyName == q.ahb.tls() ||
                             propertyName == q.ahb.tlp() ||
                             propertyName == q.ahb.tlq() ||
                             propertyName == q.ahb.tlr();
        if (is3DPropCheck)
        {
            string __tag1 = q.ahb.wdf();
            Services.Space3DLogger.Log(__tag1, $"{q.ahb.wet()}{animClip.Name}{q.ahb.wdh()}{t.ToString(q.ahb.ugo())}{q.ahb.weu()}{propertyName}{q.ahb.wev()}{value.ToString(q.ahb.vaa())}");
        }

        // Also set the base clip value so it shows when playhead is off keyframes.
        bool wasBatchModifying = _timelineViewModel.IsBatchModifying;
        // The batch flag is raised for the clip writes and notifications below and restored to its
        // prior value in finally, so a call made inside an outer batch leaves the outer flag set.
        _timelineViewModel.IsBatchModifying = true;
        try
        {
            // The base property is written only at the clip start (t of 1 ms or less) or when the
            // track has at most one keyframe. For example, t = 1.2 s on a track with three keys
            // leaves the clip's own property unchanged, and only the keyframe holds the new value.
            if (t <= 0.001 || track!.Keyframes.Count <= 1)
            {
                SetClipPropertyByName(animClip, propertyName, value);
                // Uniform scale: also set Scale = ScaleX = ScaleY
                if (IsUniformScale && (propertyName == q.ahb.tgr() || propertyName == q.ahb.tlg() || propertyName == q.ahb.tlh()))
                {
                    // This mirroring follows the inspector's IsUniformScale and writes all three
                    // scale names; inside SetClipPropertyByName the clip's own IsUniformScale also
                    // applies.
                    SetClipPropertyByName(animClip, q.ahb.tgr(), value);
                    SetClipPropertyByName(animClip, q.ahb.tlg(), value);
                    SetClipPropertyByName(animClip, q.ahb.tlh(), value);
                }
                animClip.NotifyTransformChanged();
            }
            // The motion-track change is raised whether or not the base value was written.
            animClip.NotifyMotionTrackChanged();
            // Notify preview renderers only — no transform refresh or effects serialization.
            animClip.RaisePropertyChanged(q.ahb.weo());
            animClip.RaisePropertyChanged(q.ahb.vzw());
            // Push the motion-track data into the clip's transformation effect.
            ClipEffect? primaryEffect = animClip.Effects?.FirstOrDefault(e => e.IsTransformation || TimelineClip.IsTransformationEffect(e));
            // Only the first effect that is flagged or recognised as a transformation receives the
            // synced track data.
            if (primaryEffect is not null)
            {
                animClip.SyncEffectFromMotionTrack(primaryEffect);
            }
        }
        finally
        {
            _timelineViewModel.IsBatchModifying = wasBatchModifying;
        }

        // The editor refresh runs after the batch flag has been restored.
        Transformation?.Refresh();
    }

    /// <summary>
    /// Resets one transform slider to defaultValue, as a keyframe, as a direct clip write, or as an
    /// effect parameter, depending on the active transformation and animate modes.
    /// </summary>
    private void ResetSingleSliderProperty(string propertyName, double defaultValue)
    {
        // Secondary transformation: the reset goes to the active effect's
        // parameters instead of the clip properties.
        ClipEffect? activeEffect = ActiveTransformationEffect;
        // A secondary transformation takes the reset into its parameters and returns early; the
        // clip's own properties and the keyframe path are not touched.
        if (IsActiveTransformationSecondary && activeEffect is not null)
        {
            RecordSnapshotBeforeEdit();
            // Maps the inspector name to the effect's parameter key; unmapped names pass through
            // unchanged as keys.
            string secondaryKey = propertyName switch
            {
                _ when propertyName == q.ahb.tgp() => q.ahb.vwc(),
                _ when propertyName == q.ahb.tgq() => q.ahb.vwd(),
                _ when propertyName == q.ahb.tgr() => q.ahb.tgr(),
                _ when propertyName == q.ahb.tlg() => q.ahb.vwf(),
                _ when propertyName == q.ahb.tlh() => q.ahb.vwg(),
                _ when propertyName == q.ahb.tgf() => q.ahb.tgf(),
                _ when propertyName == q.ahb.tln() => q.ahb.vwh(),
                _ when propertyName == q.ahb.tlo() => q.ahb.vwi(),
                _ => propertyName,
            };
            // Scale parameters are stored as percentages.
            double secondaryValue = (secondaryKey == q.ahb.tgr() ||
                                     secondaryKey == q.ahb.vwf() ||
                                     secondaryKey == q.ahb.vwg()) ? defaultValue * 100.0 : defaultValue;
            // For example, a scale default of 1.0 is stored as 100, while position, center and
            // rotation defaults are stored unchanged.
            activeEffect.SetParamValue(secondaryKey, secondaryValue);

            // Uniform scale: mirror Scale into Scale X / Scale Y.
            if (secondaryKey == q.ahb.tgr() && IsUniformScale)
            {
                activeEffect.SetParamValue(q.ahb.vwf(), secondaryValue);
                activeEffect.SetParamValue(q.ahb.vwg(), secondaryValue);
            }

            // Effect keyframes are recorded only when the effect is already animated or Basic
            // animate is on.
            if (activeEffect.IsAnimated || IsBasicAnimateChecked)
            {
                // With playhead sync, edit time is the playhead offset into TargetClip clamped to
                // the effect's TrackDuration; otherwise the effect's own EditTime is used.
                // Example: playhead 7 s, clip start 5 s, TrackDuration 1.5 gives 1.5.
                double editTime = IsTransformSyncPlayhead && _timelineViewModel is not null && TargetClip is not null
                    ? Math.Clamp((_timelineViewModel.PlayheadPosition - TargetClip.StartTime).TotalSeconds, 0.0, activeEffect.TrackDuration)
                    : activeEffect.EditTime;
                RecordEffectAnimatedProperty(activeEffect, secondaryKey, secondaryValue, editTime);

                if (secondaryKey == q.ahb.tgr() && IsUniformScale)
                {
                    RecordEffectAnimatedProperty(activeEffect, q.ahb.vwf(), secondaryValue, editTime);
                    RecordEffectAnimatedProperty(activeEffect, q.ahb.vwg(), secondaryValue, editTime);
                }
            }

            TargetClip?.NotifyEffectsChanged();

            // Re-sync the inspector values so the textboxes show the reset values.
            SyncFromActiveTransformation();
            _timelineViewModel?.NotifyClipModified();
            _requestPreviewUpdate();
            // Flush pending transform refresh before committing the snapshot.
            (System.Windows.Application.Current?.MainWindow?.DataContext as MainViewModel)?.FlushPendingTransformRefresh();
            CommitSnapshotAfterEdit(q.ahb.wew() + propertyName, raiseClipEdited: false);
            return;
        }

        // Primary-transformation path: one snapshot, then either a keyframe reset or a direct clip
        // write, then the inspector update.
        RecordSnapshotBeforeEdit();

        // Position/Scale/Rotation reset as keyframes in Basic animate mode;
        // all other properties in 3D animate mode.
        bool isMajorAxis = propertyName == q.ahb.tgp() ||
                           propertyName == q.ahb.tgq() ||
                           propertyName == q.ahb.tgr() ||
                           propertyName == q.ahb.tlg() ||
                           propertyName == q.ahb.tlh() ||
                           propertyName == q.ahb.tgf();

        // If the required animate mode is off, the reset bypasses keyframes and goes through
        // ApplyTransform.
        if (isMajorAxis ? IsBasicAnimateChecked : Is3DAnimateChecked)
        {
            TimelineClip? animClip = ResolveActiveTransformationClip();
            if (animClip is not null && _timelineViewModel is not null)
            {
                MotionKeyframeTrack? track = _timelineViewModel.EnsureMotionTrack(animClip);
                if (track is not null)
                {
                    TimeSpan playheadAbs = _timelineViewModel.PlayheadPosition;
                    // Unlike recording, this ignores IsTransformSyncPlayhead, and the editor's
                    // EditTime is used whenever an editor exists.
                    double scopeRelative = Transformation is null
                        ? Math.Clamp((playheadAbs - animClip.StartTime).TotalSeconds, 0.0, Math.Max(0.0001, animClip.Duration.TotalSeconds))
                        : Math.Clamp(Transformation.EditTime, 0.0, Math.Max(0.0001, animClip.Duration.TotalSeconds));

                    MotionKeyframe? existing = track.KeyframeNear(scopeRelative);
                    if (existing is not null)
                    {
                        UpdateKeyframeProperty(existing, propertyName, defaultValue, IsUniformScale);
                    }
                    else
                    {
                        // Auto-create a keyframe if none exists at this time.
                        MotionTransformSample current = animClip.ResolveTransform(scopeRelative);
                        double kfPosX = propertyName == q.ahb.tgp() ? defaultValue : current.PositionX;
                        double kfPosY = propertyName == q.ahb.tgq() ? defaultValue : current.PositionY;
                        // Any of the three scale names resets Scale here regardless of
                        // IsUniformScale. This key is created without the center-point, axis-scale
                        // and easing arguments passed during recording.
                        double kfScale = (propertyName == q.ahb.tgr() || propertyName == q.ahb.tlg() || propertyName == q.ahb.tlh()) ? defaultValue : current.Scale;
                        double kfRot = propertyName == q.ahb.tgf() ? defaultValue : current.Rotation;
                        double kfRotX = propertyName == q.ahb.tlp() ? defaultValue : current.RotationX;
                        double kfRotY = propertyName == q.ahb.tlq() ? defaultValue : current.RotationY;
                        double kfRotZ = propertyName == q.ahb.tlr() ? defaultValue : current.RotationZ;
                        double kfSclZ = propertyName == q.ahb.tls() ? defaultValue : current.ScaleZ;
                        double kfPosZ = propertyName == q.ahb.tlt() ? defaultValue : current.PositionZ;
                        track.AddOrUpdate(
                            scopeRelative,
                            posX: kfPosX,
                            posY: kfPosY,
                            scale: kfScale,
                            rotation: kfRot,
                            rotationX: kfRotX,
                            rotationY: kfRotY,
                            rotationZ: kfRotZ,
                            scaleZ: kfSclZ,
                            posZ: kfPosZ);
                    }

                    // The base clip value is only written at the start of the
                    // clip or when there is at most one keyframe.
                    if (scopeRelative <= 0.001 || track.Keyframes.Count <= 1)
                    {
                        // The same base-value rule as in recording applies, but here without the
                        // scale mirroring and without raising the batch flag.
                        SetClipPropertyByName(animClip, propertyName, defaultValue);
                        animClip.NotifyTransformChanged();
                    }
                    animClip.NotifyMotionTrackChanged();
                    animClip.RaisePropertyChanged(q.ahb.weo());
                    animClip.RaisePropertyChanged(q.ahb.vzw());
                    Transformation?.Refresh();
                }
            }
        }
        else
        {
            // ApplyTransform is given a callback that writes the default to the clip it receives.
            ApplyTransform(clip2 =>
            {
                SetClipPropertyByName(clip2, propertyName, defaultValue);
            });
        }

        // The flag is raised only while the inspector property is set, and cleared in finally even
        // if a setter throws.
        _isLoadingFromModel = true;
        try
        {
            SetPropertyByName(propertyName, defaultValue);
        }
        finally
        {
            _isLoadingFromModel = false;
        }
        _requestPreviewUpdate();
        CommitSnapshotAfterEdit(q.ahb.wew() + propertyName, raiseClipEdited: false);
    }

    /// <summary>
    /// Directly sets a property value, bypassing ApplyTransform.
    /// Used for reset-to-default operations.
    /// </summary>
    private void SetPropertyByName(string propertyName, double value)
    {
        // Unmatched names are ignored. Scale names fan out to all three scale properties when
        // IsUniformScale is set, matching UpdateKeyframeProperty.
        switch (propertyName)
        {
            case var _ when propertyName == q.ahb.tgp(): PositionX = value; break;
            case var _ when propertyName == q.ahb.tgq(): PositionY = value; break;
            case var _ when propertyName == q.ahb.tgr():
                Scale = value;
                if (IsUniformScale) { ScaleX = value; ScaleY = value; }
                break;
            case var _ when propertyName == q.ahb.tlg():
                ScaleX = value;
                if (IsUniformScale) { Scale = value; ScaleY = value; }
                break;
            case var _ when propertyName == q.ahb.tlh():
                ScaleY = value;
                if (IsUniformScale) { Scale = value; ScaleX = value; }
                break;
            case var _ when propertyName == q.ahb.tgf(): Rotation = value; break;
            case var _ when propertyName == q.ahb.tlp(): RotationX = value; break;
            case var _ when propertyName == q.ahb.tlq(): RotationY = value; break;
            case var _ when propertyName == q.ahb.tlr(): RotationZ = value; break;
            case var _ when propertyName == q.ahb.tls(): ScaleZ = value; break;
            case var _ when propertyName == q.ahb.tlt(): PositionZ = value; break;
            case var _ when propertyName == q.ahb.tln(): CenterPointX = value; break;
            case var _ when propertyName == q.ahb.tlo(): CenterPointY = value; break;
        }
    }

    /// <summary>
    /// Clip-side counterpart of SetPropertyByName; uniform scale here follows the clip's own
    /// IsUniformScale, not the inspector's flag.
    /// </summary>
    private static void SetClipPropertyByName(TimelineClip clip, string propertyName, double value)
    {
        switch (propertyName)
        {
            case var _ when propertyName == q.ahb.tgp(): clip.PositionX = value; break;
            case var _ when propertyName == q.ahb.tgq(): clip.PositionY = value; break;
            case var _ when propertyName == q.ahb.tgr():
                clip.Scale = value;
                if (clip.IsUniformScale) { clip.ScaleX = value; clip.ScaleY = value; }
                break;
            case var _ when propertyName == q.ahb.tlg():
                clip.ScaleX = value;
                if (clip.IsUniformScale) { clip.Scale = value; clip.ScaleY = value; }
                break;
            case var _ when propertyName == q.ahb.tlh():
                clip.ScaleY = value;
                if (clip.IsUniformScale) { clip.Scale = value; clip.ScaleX = value; }
                break;
            case var _ when propertyName == q.ahb.tgf(): clip.Rotation = value; break;
            case var _ when propertyName == q.ahb.tlp(): clip.RotationX = value; break;
            case var _ when propertyName == q.ahb.tlq(): clip.RotationY = value; break;
            case var _ when propertyName == q.ahb.tlr(): clip.RotationZ = value; break;
            case var _ when propertyName == q.ahb.tls(): clip.ScaleZ = value; break;
            case var _ when propertyName == q.ahb.tlt(): clip.PositionZ = value; break;
            case var _ when propertyName == q.ahb.tln(): clip.CenterPointX = value; break;
            case var _ when propertyName == q.ahb.tlo(): clip.CenterPointY = value; break;
        }
    }

    /// <summary>
    /// Resets Opacity to 1.0.
    /// </summary>
    [RelayCommand]
    public void ResetOpacity()
    {
        // Only the inspector's Opacity is set here; unlike ResetBlendMode, no clip property is
        // written and no preview update is requested in this method.
        RecordSnapshotBeforeEdit();
        Opacity = 1.0;
        CommitSnapshotAfterEdit(q.ahb.wex(), raiseClipEdited: false);
    }

    /// <summary>
    /// Resets BlendMode to Normal.
    /// </summary>
    [RelayCommand]
    public void ResetBlendMode()
    {
        RecordSnapshotBeforeEdit();
        // The same q.ahb.vbi() value is set on the inspector selection and on the clip; the
        // preview refresh is requested only when a clip is present.
        SelectedBlendMode = q.ahb.vbi();
        if (TargetClip is not null)
        {
            TargetClip.BlendMode = q.ahb.vbi();
            _requestPreviewUpdate();
        }
        CommitSnapshotAfterEdit(q.ahb.wey(), raiseClipEdited: false);
    }

    /// <summary>
    /// Resets Speed to 1.0x and IsReversed to false.
    /// </summary>
    [RelayCommand]
    public void ResetSpeed()
    {
        RecordSnapshotBeforeEdit();
        // Speed and IsReversed are set with _isLoadingFromModel raised, then written to the clip
        // directly below.
        _isLoadingFromModel = true;
        Speed = 1.0;
        IsReversed = false;
        _isLoadingFromModel = false;

        if (TargetClip is not null)
        {
            TargetClip.Speed = 1.0;
            TargetClip.IsReversed = false;
            // The clip length is restored to the media length only when the media has a positive
            // duration. For example, 10 s media sets the clip to 10 s, while a zero or missing
            // media duration leaves the length as is and skips the timeline refreshes.
            if (TargetClip.MediaItem is not null && TargetClip.MediaItem.Duration > TimeSpan.Zero)
            {
                TargetClip.Duration = TargetClip.MediaItem.Duration;
                _timelineViewModel.RefreshFilmstrip(TargetClip);
                _timelineViewModel.UpdateTimelineDuration();
                _timelineViewModel.NotifyClipModified();
            }
            _requestPreviewUpdate();
            // The snapshot is committed only inside the clip branch.
            CommitSnapshotAfterEdit(q.ahb.wez(), raiseClipEdited: false);
        }
    }

    // ──────────────── Audio Property Reset Commands ────────────────

    [RelayCommand]
    public void ResetAudio()
    {
        // Volume 1.0 and pan 0.0 go to both the inspector and the clip; the fades are then
        // cleared, all under one snapshot.
        RecordSnapshotBeforeEdit();
        _isLoadingFromModel = true;
        Volume = 1.0;
        Pan = 0.0;
        _isLoadingFromModel = false;
        if (TargetClip is not null)
        {
            TargetClip.Volume = 1.0;
            TargetClip.Pan = 0.0;
        }
        ResetAudioFadesCore();
        _requestPreviewUpdate();
        CommitSnapshotAfterEdit(q.ahb.wfa(), raiseClipEdited: false);
    }

    /// <summary>
    /// Clears the target clip's audio fade-in and fade-out settings.
    /// </summary>
    private void ResetAudioFadesCore()
    {
        // Without a clip there are no fades to clear.
        if (TargetClip is null) return;

        // Each fade is cleared only if present: its duration becomes zero and its transition and
        // easing take fixed values from q.ahb.
        if (TargetClip.HasFadeIn)
        {
            TargetClip.FadeInDuration = TimeSpan.Zero;
            TargetClip.FadeInTransition = q.ahb.vey();
            TargetClip.FadeInEasing = q.ahb.uou();
        }
        if (TargetClip.HasFadeOut)
        {
            TargetClip.FadeOutDuration = TimeSpan.Zero;
            TargetClip.FadeOutTransition = q.ahb.vey();
            TargetClip.FadeOutEasing = q.ahb.uou();
        }
        // Effects-changed is raised even when neither fade existed.
        TargetClip.NotifyEffectsChanged();
    }

    /// <summary>
    /// Resets only the volume, leaving pan and fades as they are.
    /// </summary>
    [RelayCommand]
    public void ResetAudioVolume()
    {
        RecordSnapshotBeforeEdit();
        _isLoadingFromModel = true;
        Volume = 1.0;
        _isLoadingFromModel = false;
        if (TargetClip is not null)
            TargetClip.Volume = 1.0;
        _requestPreviewUpdate();
        CommitSnapshotAfterEdit(q.ahb.wfb(), raiseClipEdited: false);
    }

    /// <summary>
    /// Resets only the pan, leaving volume and fades as they are.
    /// </summary>
    [RelayCommand]
    public void ResetAudioPan()
    {
        RecordSnapshotBeforeEdit();
        _isLoadingFromModel = true;
        Pan = 0.0;
        _isLoadingFromModel = false;
        if (TargetClip is not null)
            TargetClip.Pan = 0.0;
        _requestPreviewUpdate();
        CommitSnapshotAfterEdit(q.ahb.wfc(), raiseClipEdited: false);
    }

    // ──────────────── Audio Effect Toggle Helpers ────────────────

    private void ToggleAudioEffect(string effectName, bool enable)
    {
        // Without a clip, the method returns before taking a snapshot.
        if (TargetClip is null) return;

        RecordSnapshotBeforeEdit();
        // The existing effect comes from the dedicated reference table; names outside it give
        // null.
        ClipEffect? existing = GetDedicatedAudioEffect(effectName);

        if (enable)
        {
            if (existing is null)
            {
                // A missing effect is created from the catalog and passed to
                // SetDedicatedAudioEffect; if creation yields null, nothing is added.
                existing = ClipEffectCatalog.CreateEffect(effectName);
                SetDedicatedAudioEffect(effectName, existing);
            }
            if (existing is not null)
            {
                existing.IsEnabled = true;
                existing.IsExpanded = false; // Collapsed by default — user expands to edit
                // The Contains check prevents a second list entry when an effect still in the list
                // is enabled again.
                if (!TargetClip.Effects.Contains(existing))
                    TargetClip.Effects.Add(existing);
                // Subscribe to parameter changes so modifying values triggers a data update
                foreach (EffectParameter ep in existing.Parameters)
                {
                    // Removing the handler before adding it keeps exactly one subscription per
                    // parameter across repeated enables.
                    ep.PropertyChanged -= OnEffectParameterPropertyChanged;
                    ep.PropertyChanged += OnEffectParameterPropertyChanged;
                }
            }
        }
        else
        {
            if (existing is not null)
            {
                existing.IsEnabled = false;
                TargetClip.Effects.Remove(existing);
            }
            else
            {
                // Fallback: search by name in case the dedicated reference was lost
                ClipEffect? effect = TargetClip.Effects.FirstOrDefault(e => e.Name == effectName);
                // The fallback matches the first effect whose Name equals effectName exactly.
                if (effect is not null)
                {
                    effect.IsEnabled = false;
                    TargetClip.Effects.Remove(effect);
                }
            }
        }

        // After either branch, the clip is notified, the inspector effect lists are rebuilt from
        // the clip, and the preview is refreshed.
        TargetClip.NotifyEffectsChanged();
        RebuildEffectsLists(TargetClip);
        OnPropertyChanged(q.ahb.wfd());
        _requestPreviewUpdate();
        // The history label is one of two prefixes chosen by enable, then a separator, then the
        // effect name.
        CommitSnapshotAfterEdit((enable ? q.ahb.wff() : q.ahb.wfe()) + q.ahb.uyv() + effectName, raiseClipEdited: false);
    }

    /// <summary>
    /// Maps effect names to the dedicated effect properties; unlisted names give null.
    /// </summary>
    private ClipEffect? GetDedicatedAudioEffect(string effectName) => effectName switch
    {
        _ when effectName == q.ahb.wfg() => NoiseReductionEffect,
        _ when effectName == q.ahb.wfi() => EnhanceAudioEffect,
        _ when effectName == q.ahb.wfk() => ReverbEffect,
        _ when effectName == q.ahb.wfl() => DelayEffect,
        _ when effectName == q.ahb.wfj() => PitchShifterEffect,
        _ when effectName == q.ahb.wfm() => EqualizerEffect,
        _ when effectName == q.ahb.wfh() => VolumeEnhancerEffect,
        _ => null,
    };
}
