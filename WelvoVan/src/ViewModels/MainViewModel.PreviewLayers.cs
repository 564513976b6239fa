/*
 * Fills one preview visual layer with the state of a timeline clip at a given playhead. The clip's
 * transform comes from keyframes, from the inspector's live values or from the clip's stored
 * properties, and an optional adjustment target is then folded in. Colour, crop, effect, fade,
 * audio and media-source settings are copied onto the layer. A per-layer FNV-style signature, kept
 * in _lastLayerSignatures and _lastLayerSignatureValid, lets a playback update skip that costly
 * copy when nothing it hashes has changed and no animation source is active. Opacity, volume,
 * transition state, motion-effect offsets and the pre-mask and post-mask transform matrices are
 * rewritten on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.ViewModels
{
public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Writes the state of clip at playhead onto Preview.VisualLayers[layerIndex]. effectiveOpacity
    /// is multiplied by the adjustment target's opacity multiplier and clamped. A null or empty
    /// activeTransitionKind means no transition is running. transitionProgress is read as 0 to 1,
    /// and values of 0.999 or more skip all transition geometry. adj, when given, adds its own
    /// offsets, multipliers, colour and effects on top of the clip's. isPlayingUpdate lets an
    /// unchanged, static layer skip the costly property copy.
    /// </summary>
    private void PopulatePreviewLayer(int layerIndex, TimelineClip clip, double effectiveOpacity, int zIndex, TimeSpan playhead, bool isPlayingUpdate, string? activeTransitionKind = null, double transitionProgress = 1.0, bool isTransitionOutgoing = false, AdjustmentTargetData? adj = null, double audioGain = 1.0, bool isCrossfade = false, TimelineClip? nestHost = null)
    {
        // A missing preview or an out-of-range index returns at once and leaves every layer
        // untouched, so callers may pass any index.
        if (Preview == null || layerIndex < 0 || layerIndex >= Preview.VisualLayers.Count) return;
        // Runs before any per-layer state is indexed by layerIndex below.
        EnsureLastLayerClipIdsCapacity(layerIndex + 1);

        var activeLayer = Preview.VisualLayers[layerIndex];
        // Binding happens on every call, including calls where the costly copy is skipped, so the
        // layer always points at the clip it currently shows.
        activeLayer.BoundClip = clip;
        activeLayer.NestHost = nestHost;

        // The inspector is showing this clip (or its nest host) while paused.
        bool inspectingThisClip = !Preview.IsPlaying
            && (Inspector?.TargetClip == clip || (nestHost != null && Inspector?.TargetClip == nestHost));
        // When the inspector is editing a secondary transformation effect, its position and scale
        // fields belong to that effect. They must not be read as the clip's primary transform, so
        // useInspectorTransform is switched off.
        bool secondaryTransformActive = inspectingThisClip && Inspector != null && Inspector.IsActiveTransformationSecondary;
        bool useInspectorTransform = inspectingThisClip && !secondaryTransformActive;

        // Clip-local time, clamped to [0, duration]. Example: a clip starting at 10 s that lasts 5
        // s gives 5 at playhead 17 s and 0 at playhead 8 s. A negative duration clamps to 0.
        double sourceTime = Math.Clamp((playhead - clip.StartTime).TotalSeconds, 0, Math.Max(0, clip.Duration.TotalSeconds));

        // Determine if this clip has keyframes
        bool clipHasKF = clip.HasMotionKeyframes
            || (clip.MotionTrack != null && clip.MotionTrack.HasKeyframes
                && (clip.MotionTrack.Enabled || clip.MotionTrack.Keyframes.Count > 1))
            || (adj?.HasKeyframedTransform ?? false);
        // A motion track counts when it is enabled, or when it holds more than one keyframe even
        // while disabled. Keyframes inherited through the adjustment target also count.
        var sampled = clipHasKF ? clip.ResolveTransform(sourceTime) : default;

        // Without keyframes, the sample is built from the static properties, so later code can
        // read sampled the same way in both cases.
        if (!clipHasKF)
        {
            sampled = new MotionTransformSample(
                clip.PositionX, clip.PositionY, clip.Scale,
                clip.Rotation, clip.RotationX, clip.RotationY, clip.RotationZ, clip.ScaleZ, clip.PositionZ,
                clip.CenterPointX, clip.CenterPointY,
                clip.ScaleX, clip.ScaleY);
        }

        // True only while paused and while an inspector slider is being dragged on this clip or on
        // its nest host.
        bool draggingThisClip = !Preview.IsPlaying
            && Inspector != null
            && (Inspector.TargetClip == clip || (nestHost != null && Inspector.TargetClip == nestHost))
            && Inspector.IsSliderDragging;
        // A live drag of the primary transform (or of the selected transformation
        // effect) wins over the keyframe samples.
        bool usePrimaryEffectTransform = draggingThisClip
            && !Inspector!.IsActiveTransformationSecondary
            && (Inspector.SelectedTab == InspectorTab.Transform
                    && Inspector.SelectedTransformSubTabIndex == 0
                || Inspector.SelectedTab == InspectorTab.Effects
                    && Inspector.SelectedVideoEffect != null
                    && (Inspector.SelectedVideoEffect.IsTransformation
                        || TimelineClip.IsTransformationEffect(Inspector.SelectedVideoEffect)));

        // Priority for every motion component: the keyframe sample, unless a primary drag is in
        // progress; then the dragged inspector value; then the inspector's value while this clip
        // is inspected; then the clip's stored value. Example: while a keyframed clip is dragged
        // on the Transform tab, sub-tab 0, the live inspector value is shown instead of the
        // sample.
        double motionPosX = clipHasKF && !usePrimaryEffectTransform ? sampled.PositionX
            : usePrimaryEffectTransform ? Inspector!.PositionX
            : (useInspectorTransform ? Inspector!.PositionX : clip.PositionX);
        double motionPosY = clipHasKF && !usePrimaryEffectTransform ? sampled.PositionY
            : usePrimaryEffectTransform ? Inspector!.PositionY
            : (useInspectorTransform ? Inspector!.PositionY : clip.PositionY);
        // A non-positive scale from any source falls back to 1.0, so a zero or unset scale never
        // collapses the layer.
        double motionSc = clipHasKF && !usePrimaryEffectTransform ? (sampled.Scale > 0 ? sampled.Scale : 1.0)
            : usePrimaryEffectTransform ? (Inspector!.Scale > 0 ? Inspector.Scale : 1.0)
            : (useInspectorTransform ? (Inspector!.Scale > 0 ? Inspector.Scale : 1.0)
            : (clip.Scale > 0 ? clip.Scale : 1.0));
        double motionScX, motionScY;
        // The uniform flag comes from the inspector only while it is the transform source. When
        // the flag is set, both axes take the combined scale and any per-axis values are ignored.
        if (useInspectorTransform ? Inspector!.IsUniformScale : clip.IsUniformScale)
        {
            motionScX = motionSc;
            motionScY = motionSc;
        }
        else if (clipHasKF && !usePrimaryEffectTransform)
        {
            // Per-axis values use the same priority order. A non-positive axis value falls back to
            // the combined scale. Example: ScaleX 0 with a combined scale of 1.5 gives 1.5 on X.
            motionScX = sampled.ScaleX > 0 ? sampled.ScaleX : motionSc;
            motionScY = sampled.ScaleY > 0 ? sampled.ScaleY : motionSc;
        }
        else if (usePrimaryEffectTransform)
        {
            motionScX = Inspector!.ScaleX > 0 ? Inspector.ScaleX : motionSc;
            motionScY = Inspector.ScaleY > 0 ? Inspector.ScaleY : motionSc;
        }
        else if (useInspectorTransform)
        {
            motionScX = Inspector!.ScaleX > 0 ? Inspector.ScaleX : motionSc;
            motionScY = Inspector.ScaleY > 0 ? Inspector.ScaleY : motionSc;
        }
        else
        {
            motionScX = clip.ScaleX > 0 ? clip.ScaleX : motionSc;
            motionScY = clip.ScaleY > 0 ? clip.ScaleY : motionSc;
        }
        // All four rotations follow the same source priority as position.
        double motionRot = clipHasKF && !usePrimaryEffectTransform ? sampled.Rotation
            : usePrimaryEffectTransform ? Inspector!.Rotation
            : (useInspectorTransform ? Inspector!.Rotation : clip.Rotation);
        double motionRotX = clipHasKF && !usePrimaryEffectTransform ? sampled.RotationX
            : usePrimaryEffectTransform ? Inspector!.RotationX
            : (useInspectorTransform ? Inspector!.RotationX : clip.RotationX);
        double motionRotY = clipHasKF && !usePrimaryEffectTransform ? sampled.RotationY
            : usePrimaryEffectTransform ? Inspector!.RotationY
            : (useInspectorTransform ? Inspector!.RotationY : clip.RotationY);
        double motionRotZ = clipHasKF && !usePrimaryEffectTransform ? sampled.RotationZ
            : usePrimaryEffectTransform ? Inspector!.RotationZ
            : (useInspectorTransform ? Inspector!.RotationZ : clip.RotationZ);
        double motionPosZ = clipHasKF && !usePrimaryEffectTransform ? sampled.PositionZ
            : usePrimaryEffectTransform ? Inspector!.PositionZ
            : (useInspectorTransform ? Inspector!.PositionZ : clip.PositionZ);

        // Space3D keyframes are used only when the track has keyframes and is enabled. A disabled
        // track with keyframes falls through to the static values.
        bool hasSpace3DKF = clip.Space3DTrack is { HasKeyframes: true, Enabled: true };
        var space3dSample = hasSpace3DKF ? clip.ResolveSpace3D(sourceTime) : default;
        // A Space3D drag is a slider drag on the Space3D tab, or on sub-tab 1 of the Transform
        // tab.
        bool space3DDrag = draggingThisClip
            && (Inspector?.SelectedTab == InspectorTab.Space3D
                || (Inspector?.SelectedTab == InspectorTab.Transform
                    && Inspector.SelectedTransformSubTabIndex == 1));
        // Priority for Space3D values: drag, then keyframe sample, then inspector while
        // inspecting, then the clip. space3DPosZ is read from the PosY sources and space3DPosY
        // from the PosZ sources, and the IsSpace3D block below adds space3DPosY to the vertical
        // offset and space3DPosZ to depth.
        double space3DPosZ = space3DDrag ? Inspector!.Space3DPosY
            : hasSpace3DKF ? space3dSample.PosY
            : inspectingThisClip ? Inspector!.Space3DPosY : clip.Space3DPosY;
        double space3DPosX = space3DDrag ? Inspector!.Space3DPosX
            : hasSpace3DKF ? space3dSample.PosX
            : inspectingThisClip ? Inspector!.Space3DPosX : clip.Space3DPosX;
        double space3DPosY = space3DDrag ? Inspector!.Space3DPosZ
            : hasSpace3DKF ? space3dSample.PosZ
            : inspectingThisClip ? Inspector!.Space3DPosZ : clip.Space3DPosZ;
        // Keyframed and stored scales at or below 0.0001 fall back to 1.0. Dragged and inspected
        // scales are used as they are, and the IsSpace3D block applies the same threshold again.
        double space3DScale = space3DDrag ? Inspector!.Space3DScale
            : hasSpace3DKF ? (space3dSample.Scale > 0.0001 ? space3dSample.Scale : 1.0)
            : inspectingThisClip ? Inspector!.Space3DScale : (clip.Space3DScale > 0.0001 ? clip.Space3DScale : 1.0);
        double space3DRotX = space3DDrag ? Inspector!.Space3DRotationX
            : hasSpace3DKF ? space3dSample.RotX
            : inspectingThisClip ? Inspector!.Space3DRotationX : clip.Space3DRotationX;
        double space3DRotY = space3DDrag ? Inspector!.Space3DRotationY
            : hasSpace3DKF ? space3dSample.RotY
            : inspectingThisClip ? Inspector!.Space3DRotationY : clip.Space3DRotationY;
        double space3DRotZ = space3DDrag ? Inspector!.Space3DRotationZ
            : hasSpace3DKF ? space3dSample.RotZ
            : inspectingThisClip ? Inspector!.Space3DRotationZ : clip.Space3DRotationZ;
        // Space3D values are layered on the motion values only for Space3D clips. Scale multiplies
        // the combined and both per-axis scales, and the Space3D Z rotation is added to both
        // Rotation and RotationZ. Example: motionSc 1.2 with space3DScale 0.5 becomes 0.6.
        if (clip.IsSpace3D) { motionPosX += space3DPosX; motionPosY += space3DPosY; motionSc *= space3DScale > 0.0001 ? space3DScale : 1; motionScX *= space3DScale > 0.0001 ? space3DScale : 1; motionScY *= space3DScale > 0.0001 ? space3DScale : 1; motionRot += space3DRotZ; motionRotX += space3DRotX; motionRotY += space3DRotY; motionRotZ += space3DRotZ; motionPosZ += space3DPosZ; }

        bool hasDeformKF = (clip.DeformTrack is { HasKeyframes: true, Enabled: true })
            || (adj?.HasKeyframedDeform ?? false);
        // The clip's own crop track wins; otherwise the adjustment clip's one applies.
        var cropTrack = clip.CropTrack ?? adj?.CropTrack;
        var hasCropKF = (cropTrack is { HasKeyframes: true, Enabled: true })
            || (adj?.HasKeyframedCrop ?? false);

        // Camera keyframes count from the clip, or, when the adjustment target has a 3D camera,
        // from any of its applied clips.
        var hasAdjCameraKF = (clip.CameraTrack is { HasKeyframes: true, Enabled: true })
            || (adj != null && adj.HasCamera3D && adj.AppliedClips.Any(c => c.CameraTrack is { HasKeyframes: true, Enabled: true }));
        bool effectsChanged;
        // True when any enabled effect has an enabled, non-empty keyframe track. The clip's
        // effects are checked first, and the adjustment target's only when the clip has none
        // animated.
        if (clip.Effects != null && clip.Effects.Any(e => e.IsEnabled && e.KeyframeTrack is { HasKeyframes: true, Enabled: true }))
        {
            effectsChanged = true;
        }
        else if (adj?.Effects != null)
        {
            effectsChanged = adj.Effects.Any(e => e.IsEnabled && e.KeyframeTrack is { HasKeyframes: true, Enabled: true });
        }
        else
        {
            effectsChanged = false;
        }

        // Whether ANY animation source is active for this clip; animated clips
        // key the layer signature on the current source time.
        var hasAnyAnimationSource = clipHasKF || hasDeformKF || hasCropKF || hasAdjCameraKF || hasSpace3DKF || effectsChanged;

        // Per-layer signature of everything that affects the rendered layer, so
        // unchanged frames can skip the rebuild while real state changes always
        // trigger it.
        bool layerChanged;
        var preview = Preview;
        // While a user scrub is pending and a signature already exists, the layer is treated as
        // unchanged and the stored signature is left as it is. The costly copy can still run below
        // for non-playing updates or animated clips.
        if (preview != null && preview.IsUserScrubPending && _lastLayerSignatureValid[layerIndex])
        {
            layerChanged = false;
        }
        else
        {
            // This constant is the 64-bit FNV offset basis, the seed that FnvMix folds each value
            // into, one call after another.
            ulong effectsHash = 14695981039346656037UL;
            if (clip.Effects != null)
            {
                foreach (var effect in clip.Effects)
                {
                    // Each effect contributes its Id, enabled flag and every parameter. Colour
                    // parameters contribute their hex string, other parameters their value and
                    // selected option.
                    effectsHash = FnvMix(effectsHash, effect.Id);
                    effectsHash = FnvMix(effectsHash, effect.IsEnabled);
                    if (effect.Parameters != null)
                    {
                        foreach (var parameter in effect.Parameters)
                        {
                            effectsHash = FnvMix(effectsHash, parameter.Name);
                            if (parameter.IsColor)
                            {
                                effectsHash = FnvMix(effectsHash, parameter.ColorHex);
                            }
                            else
                            {
                                effectsHash = FnvMix(effectsHash, R2(parameter.Value));
                                effectsHash = FnvMix(effectsHash, parameter.SelectedOptionIndex);
                            }
                        }
                        // Time enters this hash only for effects with an enabled keyframe track,
                        // so static effects hash the same on every frame.
                        if (effect.KeyframeTrack != null && effect.KeyframeTrack.HasKeyframes && effect.KeyframeTrack.Enabled)
                        {
                            effectsHash = FnvMix(effectsHash, effect.KeyframeTrack.Keyframes.Count);
                            effectsHash = FnvMix(effectsHash, R4(sourceTime));
                        }
                    }
                }
            }
            // Without an adjustment target, the string returned by q.ahb.ujg() stands in for its
            // signature.
            string adjSignature = adj?.CacheSignature ?? q.ahb.ujg();
            // -1 marks a missing track, so it hashes differently from a track with zero keyframes.
            int motionKfCount = clip.MotionTrack?.Keyframes.Count ?? -1;
            int deformKfCount = clip.DeformTrack?.Keyframes.Count ?? -1;
            string deformSignature = DeformKeyframeSignature(clip.DeformTrack);
            int cropKfCount = clip.CropTrack?.Keyframes.Count ?? -1;
            string cropSignature = CropKeyframeSignature(clip.CropTrack);
            string motionSignature = MotionKeyframeSignature(clip.MotionTrack);

            ulong signature = 14695981039346656037UL;
            // Canvas size is mixed in first, so resizing the canvas changes every layer's
            // signature.
            signature = FnvMix(signature, Preview?.CanvasWidth ?? ProjectWidth);
            signature = FnvMix(signature, Preview?.CanvasHeight ?? ProjectHeight);
            signature = FnvMix(signature, clip.Id);
            signature = FnvMix(signature, clip.TrackIndex);
            signature = FnvMix(signature, zIndex);
            signature = FnvMix(signature, clip.MediaItem?.FilePath);
            signature = FnvMix(signature, clip.MediaItem?.Width ?? 0);
            signature = FnvMix(signature, clip.MediaItem?.Height ?? 0);
            signature = FnvMix(signature, clip.StartTime.Ticks);
            signature = FnvMix(signature, clip.SourceStartTime.Ticks);
            signature = FnvMix(signature, clip.IsGraphic);
            signature = FnvMix(signature, clip.Speed);
            signature = FnvMix(signature, R2(motionPosX));
            signature = FnvMix(signature, R2(motionPosY));
            signature = FnvMix(signature, R2(motionPosZ));
            // For uniform scale, the combined scale is hashed for both axes, so stale per-axis
            // values do not cause rebuilds.
            signature = FnvMix(signature, R4(clip.IsUniformScale ? motionSc : motionScX));
            signature = FnvMix(signature, R4(clip.IsUniformScale ? motionSc : motionScY));
            signature = FnvMix(signature, clip.IsUniformScale);
            // The hash takes SourceRotation together with motion rotation, because both feed the
            // layer's final rotation.
            signature = FnvMix(signature, R1(motionRot + clip.SourceRotation));
            signature = FnvMix(signature, R1(motionRotX));
            signature = FnvMix(signature, R1(motionRotY));
            signature = FnvMix(signature, R1(motionRotZ));
            bool motionTrackActive = clip.MotionTrack != null && clip.MotionTrack.HasKeyframes
                && (clip.MotionTrack.Enabled || clip.MotionTrack.Keyframes.Count > 1);
            // Time is mixed in only for animated clips. A static clip keeps the same signature
            // while the playhead moves, which lets playback skip its rebuild.
            if (hasAnyAnimationSource || motionTrackActive)
            {
                signature = FnvMix(signature, R4(sourceTime));
            }
            signature = FnvMix(signature, R3(clip.ScaleZ));
            signature = FnvMix(signature, R2(clip.Opacity));
            signature = FnvMix(signature, clip.BlendMode);
            signature = FnvMix(signature, clip.Filter);
            signature = FnvMix(signature, clip.FlipFlags);
            signature = FnvMix(signature, clip.Exposure);
            signature = FnvMix(signature, clip.Brightness);
            signature = FnvMix(signature, clip.Contrast);
            signature = FnvMix(signature, clip.Saturation);
            signature = FnvMix(signature, clip.Gamma);
            signature = FnvMix(signature, clip.Highlights);
            signature = FnvMix(signature, clip.Midtones);
            signature = FnvMix(signature, clip.Shadows);
            signature = FnvMix(signature, clip.Temperature);
            signature = FnvMix(signature, clip.Tint);
            signature = FnvMix(signature, clip.Hue);
            signature = FnvMix(signature, clip.Vibrance);
            signature = FnvMix(signature, clip.InvertColors);
            signature = FnvMix(signature, clip.IsTransformBypassed);
            signature = FnvMix(signature, clip.IsColorAdjustBypassed);
            signature = FnvMix(signature, clip.Whites);
            signature = FnvMix(signature, clip.Blacks);
            signature = FnvMix(signature, clip.LiftHue);
            signature = FnvMix(signature, clip.LiftSaturation);
            signature = FnvMix(signature, clip.LiftLuminance);
            signature = FnvMix(signature, clip.GammaHue);
            signature = FnvMix(signature, clip.GammaSaturation);
            signature = FnvMix(signature, clip.GammaLuminance);
            signature = FnvMix(signature, clip.GainHue);
            signature = FnvMix(signature, clip.GainSaturation);
            signature = FnvMix(signature, clip.GainLuminance);
            signature = FnvMix(signature, clip.OffsetHue);
            signature = FnvMix(signature, clip.OffsetSaturation);
            signature = FnvMix(signature, clip.OffsetLuminance);
            signature = FnvMix(signature, clip.LevelsBlackPoint);
            signature = FnvMix(signature, clip.LevelsMidpoint);
            signature = FnvMix(signature, clip.LevelsWhitePoint);
            signature = FnvMix(signature, clip.LevelsOutputBlack);
            signature = FnvMix(signature, clip.LevelsOutputWhite);
            signature = FnvMix(signature, clip.ColorBalanceRed);
            signature = FnvMix(signature, clip.ColorBalanceGreen);
            signature = FnvMix(signature, clip.ColorBalanceBlue);
            signature = FnvMix(signature, clip.CurvesShadows);
            signature = FnvMix(signature, clip.CurvesMidtones);
            signature = FnvMix(signature, clip.CurvesHighlights);
            signature = FnvMix(signature, clip.ColorizeHue);
            signature = FnvMix(signature, clip.ColorizeSaturation);
            signature = FnvMix(signature, clip.ColorizeAmount);
            signature = FnvMix(signature, clip.Grayscale);
            signature = FnvMix(signature, clip.Sepia);
            signature = FnvMix(signature, clip.CreativeLook);
            signature = FnvMix(signature, clip.CreativeLookIntensity);
            signature = FnvMix(signature, clip.LutPath);
            // The eight selective-colour bands here match the eight-element arrays copied onto the
            // layer further down.
            for (int band = 0; band < 8; band++)
            {
                signature = FnvMix(signature, clip.GetSelectiveCenterHue(band));
                signature = FnvMix(signature, clip.GetSelectiveHue(band));
                signature = FnvMix(signature, clip.GetSelectiveSat(band));
                signature = FnvMix(signature, clip.GetSelectiveLum(band));
                signature = FnvMix(signature, clip.GetSelectiveRange(band));
                signature = FnvMix(signature, clip.GetSelectiveShade(band));
                signature = FnvMix(signature, clip.GetSelectiveSmooth(band));
            }
            signature = FnvMix(signature, motionKfCount);
            signature = FnvMix(signature, motionSignature);
            signature = FnvMix(signature, deformKfCount);
            signature = FnvMix(signature, deformSignature);
            signature = FnvMix(signature, cropKfCount);
            signature = FnvMix(signature, cropSignature);
            signature = FnvMix(signature, R2(clip.CropLeft));
            signature = FnvMix(signature, R2(clip.CropTop));
            signature = FnvMix(signature, R2(clip.CropRight));
            signature = FnvMix(signature, R2(clip.CropBottom));
            signature = FnvMix(signature, R2(clip.CropCornerRadius));
            signature = FnvMix(signature, R1(clip.CropRotation));
            // Fade durations and kinds, volume and pan are part of the signature, so audio or fade
            // edits also cause a rebuild.
            signature = FnvMix(signature, clip.FadeInDuration.Ticks);
            signature = FnvMix(signature, clip.FadeOutDuration.Ticks);
            signature = FnvMix(signature, clip.FadeInTransition);
            signature = FnvMix(signature, clip.FadeOutTransition);
            signature = FnvMix(signature, R2(clip.Volume));
            signature = FnvMix(signature, R2(clip.Pan));
            signature = FnvMix(signature, clip.IsReversed);
            signature = FnvMix(signature, adjSignature);
            signature = FnvMix(signature, effectsHash);
            signature = FnvMix(signature, clip.IsSpace3D);
            signature = FnvMix(signature, R2(space3DPosZ));
            signature = FnvMix(signature, R2(space3DPosX));
            signature = FnvMix(signature, R2(space3DPosY));
            signature = FnvMix(signature, R4(space3DScale));
            signature = FnvMix(signature, R1(space3DRotX));
            signature = FnvMix(signature, R1(space3DRotY));
            signature = FnvMix(signature, R1(space3DRotZ));
            signature = FnvMix(signature, clip.IsUniformScale);
            signature = FnvMix(signature, clip.IsCropBeforeTransform);
            // The effect list is mixed in a second time by name, Order, raw parameter value and
            // option. Reordering or renaming effects therefore changes the signature too.
            if (clip.Effects != null)
            {
                for (int effectIdx = 0; effectIdx < clip.Effects.Count; effectIdx++)
                {
                    var effect = clip.Effects[effectIdx];
                    signature = FnvMix(signature, effect.Name);
                    signature = FnvMix(signature, effect.IsEnabled);
                    signature = FnvMix(signature, effect.Order);
                    if (effect.Parameters != null)
                    {
                        for (int paramIdx = 0; paramIdx < effect.Parameters.Count; paramIdx++)
                        {
                            var parameter = effect.Parameters[paramIdx];
                            signature = FnvMix(signature, parameter.Name);
                            signature = FnvMix(signature, parameter.Value);
                            if (!string.IsNullOrEmpty(parameter.ColorHex))
                            {
                                signature = FnvMix(signature, parameter.ColorHex);
                            }
                            signature = FnvMix(signature, parameter.SelectedOptionIndex);
                        }
                    }
                }
            }
            // A layer counts as changed when no earlier signature exists or the new one differs.
            // The new value is stored for the next call's comparison.
            layerChanged = !_lastLayerSignatureValid[layerIndex] || _lastLayerSignatures[layerIndex] != signature;
            _lastLayerSignatures[layerIndex] = signature;
            _lastLayerSignatureValid[layerIndex] = true;
        }

        // Alpha-channel clips need per-frame images unless the native engine is engaged.
        bool hasAlphaFrames = clip.HasAlphaSource && !(Preview?.NativeEngineEngaged ?? false);
        bool hasTransition = !string.IsNullOrEmpty(activeTransitionKind);
        bool hasMotionEffects;
        // Motion effects on the clip or on any applied clip of the adjustment target force the
        // costly copy on every update.
        if (clip.Effects != null && clip.Effects.Any(e => e.IsEnabled && e.IsMotionEffect))
        {
            hasMotionEffects = true;
        }
        else if (adj == null)
        {
            hasMotionEffects = false;
        }
        else
        {
            hasMotionEffects = adj.AppliedClips.Any(c => c.Effects != null && c.Effects.Any(e => e.IsEnabled && e.IsMotionEffect));
        }

        // The costly copy runs when the signature changed, on every non-playing update, and on
        // every update of a clip with any animation, alpha, transition or motion-effect source.
        // Only a static, unchanged layer during playback skips it.
        if (layerChanged || !isPlayingUpdate || clipHasKF || hasDeformKF || hasCropKF || hasAlphaFrames || hasTransition || hasMotionEffects || hasAdjCameraKF || effectsChanged || hasSpace3DKF)
        {
            activeLayer.ZIndex = zIndex;
            activeLayer.IsTransformBypassed = clip.IsTransformBypassed;
            activeLayer.IsColorAdjustBypassed = clip.IsColorAdjustBypassed;

            // Non-positive adjustment multipliers fall back to 1.0. The per-axis factors include
            // the overall multiplier, so adjScale 2 with ScaleXMultiplier 1.5 gives adjScaleX 3.
            double adjScale = adj != null && adj.ScaleMultiplier > 0 ? adj.ScaleMultiplier : 1.0;
            double adjScaleX = adjScale * (adj != null && adj.ScaleXMultiplier > 0 ? adj.ScaleXMultiplier : 1.0);
            double adjScaleY = adjScale * (adj != null && adj.ScaleYMultiplier > 0 ? adj.ScaleYMultiplier : 1.0);
            // The clip's offset is scaled by the adjustment's per-axis factors before it is
            // rotated. Example: an offset of (100, 50) with adjScaleX 2 and adjScaleY 1 becomes
            // (200, 50).
            double scaledPosX = motionPosX * adjScaleX;
            double scaledPosY = motionPosY * adjScaleY;
            double adjRotation = adj?.Rotation ?? 0.0;
            double rotatedPosX = scaledPosX;
            double rotatedPosY = scaledPosY;
            // The adjustment clip's rotation turns the clip's offset around the canvas centre.
            if (Math.Abs(adjRotation) > 0.001)
            {
                // Standard 2D rotation of the offset, with the angle in degrees. It is skipped
                // below 0.001 degrees. Example: (100, 0) rotated by 90 degrees becomes about (0,
                // 100).
                double radians = adjRotation * Math.PI / 180.0;
                double cos = Math.Cos(radians);
                double sin = Math.Sin(radians);
                rotatedPosX = scaledPosX * cos - scaledPosY * sin;
                rotatedPosY = scaledPosX * sin + scaledPosY * cos;
            }
            // The adjustment's own translation is added after the rotation, so it is not turned by
            // adjRotation.
            activeLayer.TranslateX = rotatedPosX + (adj?.TranslateX ?? 0.0);
            activeLayer.TranslateY = rotatedPosY + (adj?.TranslateY ?? 0.0);
            // Scale takes the overall adjustment multiplier, while ScaleX and ScaleY take only the
            // per-axis multipliers.
            activeLayer.Scale = motionSc * adjScale;
            activeLayer.ScaleX = motionScX * (adj != null && adj.ScaleXMultiplier > 0 ? adj.ScaleXMultiplier : 1.0);
            activeLayer.ScaleY = motionScY * (adj != null && adj.ScaleYMultiplier > 0 ? adj.ScaleYMultiplier : 1.0);
            activeLayer.IsCropBeforeTransform = clip.IsCropBeforeTransform;
            activeLayer.Is3DTransformBeforeMask = clip.Is3DTransformBeforeMask;

            // An unstabilized stabilizer effect zooms in to hide its borders.
            var stabilizer = clip.Effects?.FirstOrDefault(e => e.IsEnabled
                && (string.Equals(e.Name, q.ahb.vyg(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(e.Name, q.ahb.zmt(), StringComparison.OrdinalIgnoreCase)));
            // An enabled effect named like either of the two names from q.ahb, and not yet
            // stabilized, zooms the layer. The zoom parameter defaults to 5 and is clamped to 0–30
            // percent, so 5 multiplies Scale by 1.05.
            if (stabilizer != null && !stabilizer.IsStabilized)
            {
                double stabilizerZoom = Math.Clamp(stabilizer.GetParamValue(q.ahb.vwr(), 5.0), 0.0, 30.0);
                if (stabilizerZoom > 0)
                {
                    activeLayer.Scale *= 1.0 + stabilizerZoom / 100.0;
                }
            }

            activeLayer.SourceRotation = clip.SourceRotation;
            activeLayer.Rotation = motionRot + adjRotation;
            activeLayer.RotationX = motionRotX + (adj?.RotationX ?? 0.0);
            activeLayer.RotationY = motionRotY + (adj?.RotationY ?? 0.0);
            activeLayer.RotationZ = motionRotZ + (adj?.RotationZ ?? 0.0);
            // A keyframed ScaleZ is used as sampled. A static ScaleZ that is non-positive falls
            // back to 1.0. Both are multiplied by the adjustment's ScaleZ.
            activeLayer.ScaleZ = (clipHasKF ? sampled.ScaleZ : clip.ScaleZ > 0 ? clip.ScaleZ : 1.0) * (adj?.ScaleZ ?? 1.0);
            activeLayer.PositionZ = motionPosZ + (adj?.PositionZ ?? 0.0);
            // Flips are combined by XOR, so a flip on both the clip and the adjustment cancels
            // out.
            activeLayer.IsFlippedHorizontally = clip.IsFlipH ^ (adj?.FlipH ?? false);
            activeLayer.IsFlippedVertically = clip.IsFlipV ^ (adj?.FlipV ?? false);
            // A null blend mode falls back to the name from q.ahb.vbi().
            activeLayer.BlendMode = clip.BlendMode ?? q.ahb.vbi();
            // Layer speed is the clip speed times the global PlaybackSpeed. A non-positive clip
            // speed counts as 1.
            activeLayer.Speed = (clip.Speed > 0 ? clip.Speed : 1.0) * PlaybackSpeed;
            // The clip's filter wins, and the adjustment's filter applies only when the clip has
            // none.
            activeLayer.Filter = string.IsNullOrEmpty(clip.Filter) ? adj?.Filter : clip.Filter;

            // Bypass zeroes only the clip's contribution; the adjustment's values are still added.
            // Example: with bypass on, a clip Exposure of 0.5 and an adjustment Exposure of 0.3
            // give 0.3.
            bool bypassColor = clip.IsColorAdjustBypassed;
            activeLayer.Exposure = (bypassColor ? 0.0 : clip.Exposure) + (adj?.Exposure ?? 0.0);
            activeLayer.Brightness = (bypassColor ? 0.0 : clip.Brightness) + (adj?.Brightness ?? 0.0);
            activeLayer.Contrast = (bypassColor ? 0.0 : clip.Contrast) + (adj?.Contrast ?? 0.0);
            activeLayer.Saturation = (bypassColor ? 0.0 : clip.Saturation) + (adj?.Saturation ?? 0.0);
            activeLayer.Gamma = (bypassColor ? 0.0 : clip.Gamma) + (adj?.Gamma ?? 0.0);
            activeLayer.Highlights = (bypassColor ? 0.0 : clip.Highlights) + (adj?.Highlights ?? 0.0);
            activeLayer.Midtones = (bypassColor ? 0.0 : clip.Midtones) + (adj?.Midtones ?? 0.0);
            activeLayer.Shadows = (bypassColor ? 0.0 : clip.Shadows) + (adj?.Shadows ?? 0.0);
            activeLayer.Temperature = (bypassColor ? 0.0 : clip.Temperature) + (adj?.Temperature ?? 0.0);
            activeLayer.Tint = (bypassColor ? 0.0 : clip.Tint) + (adj?.Tint ?? 0.0);
            activeLayer.Hue = (bypassColor ? 0.0 : clip.Hue) + (adj?.Hue ?? 0.0);
            activeLayer.Vibrance = (bypassColor ? 0.0 : clip.Vibrance) + (adj?.Vibrance ?? 0.0);
            activeLayer.InvertColors = (!bypassColor && clip.InvertColors) || (adj?.InvertColors ?? false);
            activeLayer.Whites = (bypassColor ? 0.0 : clip.Whites) + (adj?.Whites ?? 0.0);
            activeLayer.Blacks = (bypassColor ? 0.0 : clip.Blacks) + (adj?.Blacks ?? 0.0);
            // The lift, gamma, gain and offset wheels take only the clip's values, and the
            // adjustment target adds nothing to them.
            activeLayer.LiftHue = bypassColor ? 0.0 : clip.LiftHue;
            activeLayer.LiftSat = bypassColor ? 0.0 : clip.LiftSaturation;
            activeLayer.LiftLum = bypassColor ? 0.0 : clip.LiftLuminance;
            activeLayer.GammaHue = bypassColor ? 0.0 : clip.GammaHue;
            activeLayer.GammaSat = bypassColor ? 0.0 : clip.GammaSaturation;
            activeLayer.GammaLum = bypassColor ? 0.0 : clip.GammaLuminance;
            activeLayer.GainHue = bypassColor ? 0.0 : clip.GainHue;
            activeLayer.GainSat = bypassColor ? 0.0 : clip.GainSaturation;
            activeLayer.GainLum = bypassColor ? 0.0 : clip.GainLuminance;
            activeLayer.OffsetHue = bypassColor ? 0.0 : clip.OffsetHue;
            activeLayer.OffsetSat = bypassColor ? 0.0 : clip.OffsetSaturation;
            activeLayer.OffsetLum = bypassColor ? 0.0 : clip.OffsetLuminance;
            activeLayer.LevelsBlackPoint = bypassColor ? 0.0 : clip.LevelsBlackPoint;
            // Under bypass, the levels take fixed values: black points 0, midpoint 1.0, white
            // points 255.
            activeLayer.LevelsMidpoint = bypassColor ? 1.0 : clip.LevelsMidpoint;
            activeLayer.LevelsWhitePoint = bypassColor ? 255.0 : clip.LevelsWhitePoint;
            activeLayer.LevelsOutputBlack = bypassColor ? 0.0 : clip.LevelsOutputBlack;
            activeLayer.LevelsOutputWhite = bypassColor ? 255.0 : clip.LevelsOutputWhite;
            activeLayer.ColorBalanceRed = (bypassColor ? 0.0 : clip.ColorBalanceRed) + (adj?.ColorBalanceRed ?? 0.0);
            activeLayer.ColorBalanceGreen = (bypassColor ? 0.0 : clip.ColorBalanceGreen) + (adj?.ColorBalanceGreen ?? 0.0);
            activeLayer.ColorBalanceBlue = (bypassColor ? 0.0 : clip.ColorBalanceBlue) + (adj?.ColorBalanceBlue ?? 0.0);
            // Under bypass, the curves take the fixed points 25, 50 and 75.
            activeLayer.CurvesShadows = bypassColor ? 25.0 : clip.CurvesShadows;
            activeLayer.CurvesMidtones = bypassColor ? 50.0 : clip.CurvesMidtones;
            activeLayer.CurvesHighlights = bypassColor ? 75.0 : clip.CurvesHighlights;
            // Hue and saturation come from the clip when it is not bypassed and has a positive
            // amount, otherwise from the adjustment when its amount is positive, otherwise 0. The
            // amounts add and are clamped, so 60 plus 60 gives 100.
            activeLayer.ColorizeHue = !bypassColor && clip.ColorizeAmount > 0 ? clip.ColorizeHue
                : adj != null && adj.ColorizeAmount > 0 ? adj.ColorizeHue : 0.0;
            activeLayer.ColorizeSat = !bypassColor && clip.ColorizeAmount > 0 ? clip.ColorizeSaturation
                : adj != null && adj.ColorizeAmount > 0 ? adj.ColorizeSaturation : 0.0;
            activeLayer.ColorizeAmount = Math.Clamp((bypassColor ? 0.0 : clip.ColorizeAmount) + (adj?.ColorizeAmount ?? 0.0), 0.0, 100.0);
            activeLayer.Grayscale = Math.Clamp((bypassColor ? 0.0 : clip.Grayscale) + (adj?.Grayscale ?? 0.0), 0.0, 100.0);
            activeLayer.Sepia = Math.Clamp((bypassColor ? 0.0 : clip.Sepia) + (adj?.Sepia ?? 0.0), 0.0, 100.0);

            // The clip's look applies unless bypassed, empty, or equal in any case to the name
            // from q.ahb.vex(). Otherwise the adjustment's look is used, falling back to that
            // name, with intensity 100 when the adjustment has no look.
            bool clipHasLook = !bypassColor && !string.IsNullOrEmpty(clip.CreativeLook)
                && !string.Equals(clip.CreativeLook, q.ahb.vex(), StringComparison.OrdinalIgnoreCase);
            activeLayer.CreativeLook = clipHasLook ? clip.CreativeLook : adj?.CreativeLook ?? q.ahb.vex();
            activeLayer.CreativeLookIntensity = clipHasLook ? clip.CreativeLookIntensity
                : adj?.CreativeLook != null ? adj.CreativeLookIntensity : 100.0;
            // Under bypass, or without a clip LUT, the adjustment's LUT path (possibly null) is
            // used.
            activeLayer.LutPath = bypassColor || string.IsNullOrEmpty(clip.LutPath) ? adj?.LutPath : clip.LutPath;

            // Each selective array holds one value per band 0–7. All of them are null under
            // bypass.
            activeLayer.SelectiveCenterHues = bypassColor ? null : Enumerable.Range(0, 8).Select(band => clip.GetSelectiveCenterHue(band)).ToArray();
            activeLayer.SelectiveHues = bypassColor ? null : Enumerable.Range(0, 8).Select(band => clip.GetSelectiveHue(band)).ToArray();
            activeLayer.SelectiveSats = bypassColor ? null : Enumerable.Range(0, 8).Select(band => clip.GetSelectiveSat(band)).ToArray();
            activeLayer.SelectiveLums = bypassColor ? null : Enumerable.Range(0, 8).Select(band => clip.GetSelectiveLum(band)).ToArray();
            activeLayer.SelectiveRanges = bypassColor ? null : Enumerable.Range(0, 8).Select(band => clip.GetSelectiveRange(band)).ToArray();
            activeLayer.SelectiveShades = bypassColor ? null : Enumerable.Range(0, 8).Select(band => clip.GetSelectiveShade(band)).ToArray();
            activeLayer.SelectiveSmooths = bypassColor ? null : Enumerable.Range(0, 8).Select(band => clip.GetSelectiveSmooth(band)).ToArray();

            activeLayer.FadeInDuration = clip.FadeInDuration;
            activeLayer.FadeOutDuration = clip.FadeOutDuration;
            activeLayer.FadeInTransition = clip.FadeInTransition;
            activeLayer.FadeOutTransition = clip.FadeOutTransition;
            // Muting forces 0. Otherwise the clip volume is scaled by audioGain, and the end of
            // the method sets the same value again on every call.
            activeLayer.Volume = clip.IsAudioMuted ? 0.0 : clip.Volume * audioGain;
            activeLayer.Pan = clip.Pan;
            activeLayer.MediaWidth = clip.MediaItem != null ? clip.MediaItem.Width : 0;
            activeLayer.MediaHeight = clip.MediaItem != null ? clip.MediaItem.Height : 0;
            activeLayer.ClipStartTime = clip.StartTime;
            activeLayer.ClipDuration = clip.Duration;

            activeLayer.CropTrack = cropTrack;
            // Each crop edge and the corner radius take the larger of the clip and adjustment
            // values. Example: left 0.1 and adjustment left 0.2 give 0.2. Rotations add, and
            // feather comes from the clip only.
            activeLayer.CropLeft = Math.Max(clip.CropLeft, adj?.CropLeft ?? 0.0);
            activeLayer.CropTop = Math.Max(clip.CropTop, adj?.CropTop ?? 0.0);
            activeLayer.CropRight = Math.Max(clip.CropRight, adj?.CropRight ?? 0.0);
            activeLayer.CropBottom = Math.Max(clip.CropBottom, adj?.CropBottom ?? 0.0);
            activeLayer.CropCornerRadius = Math.Max(clip.CropCornerRadius, adj?.CropCornerRadius ?? 0.0);
            activeLayer.CropRotation = clip.CropRotation + (adj?.CropRotation ?? 0.0);
            activeLayer.CropFeather = clip.CropFeather;
            activeLayer.IsCropBeforeTransform = clip.IsCropBeforeTransform;
            activeLayer.Is3DTransformBeforeMask = clip.Is3DTransformBeforeMask;

            // The effect list is rebuilt only when AreEffectsEqual reports a difference. Keyframed
            // values are then written onto the objects returned by Clone() rather than onto the
            // clip's list.
            if (!AreEffectsEqual(activeLayer.ActiveEffects, clip, adj))
            {
                // Enabled effects are cloned and their keyframed parameters sampled at the source time.
                var layerEffects = clip.Effects?.Where(e => e.IsEnabled).Select(e => e.Clone()).ToList()
                    ?? new List<ClipEffect>();
                for (int effectIdx = 0; effectIdx < layerEffects.Count; effectIdx++)
                {
                    var effect = layerEffects[effectIdx];
                    var track = effect.KeyframeTrack;
                    if (track != null && track.HasKeyframes && track.Enabled && effect.Parameters != null)
                    {
                        for (int paramIdx = 0; paramIdx < effect.Parameters.Count; paramIdx++)
                        {
                            var parameter = effect.Parameters[paramIdx];
                            if (parameter.IsNumeric)
                            {
                                // Numeric parameters are sampled at the clip-local time, with
                                // their current value as the fallback. Colour parameters are
                                // replaced only when the sample is non-empty.
                                parameter.Value = track.Sample(sourceTime, parameter.Name, parameter.Value);
                            }
                            else if (parameter.IsColorParameter)
                            {
                                string sampledColor = track.SampleColor(sourceTime, parameter.Name, parameter.ColorHex);
                                if (!string.IsNullOrEmpty(sampledColor))
                                {
                                    parameter.ColorHex = sampledColor;
                                }
                            }
                        }
                    }
                }
                // The adjustment's effects are appended after the clip's, cloned but not sampled.
                if (adj?.Effects != null && adj.Effects.Count > 0)
                {
                    layerEffects.AddRange(adj.Effects.Select(e => e.Clone()));
                }
                activeLayer.ActiveEffects = layerEffects;
            }

            // Exactly one of IsGraphic, IsImage and IsVideo is set, chosen in that order: a
            // graphic with data, an image file, any other file.
            if (clip.IsGraphic && clip.GraphicData != null)
            {
                activeLayer.IsGraphic = true;
                activeLayer.IsImage = false;
                activeLayer.IsVideo = false;
                activeLayer.GraphicData = clip.GraphicData;
            }
            else if (clip.MediaItem != null && clip.MediaItem.Type == MediaType.Image && !string.IsNullOrEmpty(clip.MediaItem.FilePath))
            {
                activeLayer.IsImage = true;
                activeLayer.IsGraphic = false;
                activeLayer.IsVideo = false;
                string imageSource = ResolveImagePreviewSource(clip.MediaItem);
                // The image is reloaded only when its source changed or none is loaded. A null
                // load keeps the previous ImageSource while the URI is already updated.
                if (activeLayer.ImageUri != imageSource || activeLayer.ImageSource == null)
                {
                    activeLayer.ImageUri = imageSource;
                    var image = GetOrLoadImage(imageSource, isPlayingUpdate, activeLayer);
                    if (image != null)
                    {
                        activeLayer.ImageSource = image;
                    }
                }
            }
            else if (clip.MediaItem != null && !string.IsNullOrEmpty(clip.MediaItem.FilePath))
            {
                // While a proxy is being built, every media flag is cleared along with the video
                // URI, so the layer shows no media.
                if (clip.IsProxyGenerating)
                {
                    activeLayer.IsVideo = false;
                    activeLayer.IsGraphic = false;
                    activeLayer.IsImage = false;
                    activeLayer.VideoSourceUri = null;
                }
                else
                {
                    // Clips with an alpha channel are shown frame by frame unless the native engine renders them.
                    BitmapSource? alphaFrame = clip.HasAlphaSource && !(Preview?.NativeEngineEngaged ?? false)
                        ? AlphaVideoPreviewService.GetFrame(clip, playhead)
                        : null;
                    // A decoded alpha frame turns the layer into an image layer for this frame and
                    // clears both URIs.
                    if (alphaFrame != null)
                    {
                        activeLayer.IsImage = true;
                        activeLayer.IsVideo = false;
                        activeLayer.IsGraphic = false;
                        activeLayer.ImageSource = alphaFrame;
                        activeLayer.ImageUri = null;
                        activeLayer.VideoSourceUri = null;
                    }
                    else
                    {
                        activeLayer.IsVideo = true;
                        activeLayer.IsGraphic = false;
                        activeLayer.IsImage = false;
                        string videoSource = GetEffectiveVideoSource(clip);
                        // Here the seek offset is taken only on non-playing updates or when the
                        // source changes. The end of the method sets it again for every video
                        // layer.
                        if (!isPlayingUpdate || activeLayer.VideoSourceUri != videoSource)
                        {
                            activeLayer.VideoSeekOffset = clip.GetSourceOffset(playhead);
                        }
                        activeLayer.VideoSourceUri = videoSource;
                    }
                }
            }
        }

        // Everything from here on runs on every call, whether or not the costly copy above ran.
        activeLayer.CanvasWidth = Preview.CanvasWidth;
        activeLayer.CanvasHeight = Preview.CanvasHeight;
        double opacityMultiplier = adj?.OpacityMultiplier ?? 1.0;
        // Example: an opacity of 0.8 with a multiplier of 1.5 gives 1.2, which is clamped to 1.0.
        activeLayer.Opacity = Math.Clamp(effectiveOpacity * opacityMultiplier, 0.0, 1.0);
        activeLayer.Volume = clip.IsAudioMuted ? 0.0 : clip.Volume * audioGain;
        activeLayer.ActiveTransitionKind = activeTransitionKind;
        activeLayer.TransitionProgress = transitionProgress;
        activeLayer.IsTransitionOutgoing = isTransitionOutgoing;

        // A non-positive canvas size falls back to 1920×1080 for the geometry below.
        double canvasW = Preview.CanvasWidth > 0 ? Preview.CanvasWidth : 1920;
        double canvasH = Preview.CanvasHeight > 0 ? Preview.CanvasHeight : 1080;

        double kfMotionScaleMulti = 1.0;
        double kfMotionTranslateX = 0.0;
        double kfMotionTranslateY = 0.0;
        double kfMotionRotation = 0.0;
        double kfMotionBlurRadius = 0.0;
        // Motion-style effects accumulate on top of the adjustment clip's motion values.
        if (clip.Effects != null)
        {
            // A non-positive duration is replaced by 1 s before it is passed on. Unlike
            // sourceTime, hostSourceTime is not clamped to the clip.
            var hostDuration = clip.Duration.TotalSeconds;
            if (hostDuration <= 0) hostDuration = 1.0;
            var hostSourceTime = (playhead - clip.StartTime).TotalSeconds;
            foreach (var effect in clip.Effects.Where(e => e.IsEnabled && e.IsMotionEffect))
            {
                var (msMulti, txAdd, tyAdd, rotAdd, motionBlurAdd) =
                    EvaluateMotionEffect(effect, hostSourceTime, hostDuration, canvasW, canvasH);
                // Scale multipliers multiply while offsets, rotation and blur add. Example: two
                // effects giving 1.1 and 1.2 make 1.32.
                kfMotionScaleMulti *= msMulti;
                kfMotionTranslateX += txAdd;
                kfMotionTranslateY += tyAdd;
                kfMotionRotation += rotAdd;
                kfMotionBlurRadius += motionBlurAdd;
            }
        }
        // The clip's motion-effect results are combined with the adjustment's values in the same
        // way: scale multiplied, everything else added.
        activeLayer.MotionScaleMultiplier = (adj?.MotionScaleMultiplier ?? 1.0) * kfMotionScaleMulti;
        activeLayer.MotionTranslateX = (adj?.MotionTranslateX ?? 0.0) + kfMotionTranslateX;
        activeLayer.MotionTranslateY = (adj?.MotionTranslateY ?? 0.0) + kfMotionTranslateY;
        activeLayer.MotionRotation = (adj?.MotionRotation ?? 0.0) + kfMotionRotation;
        activeLayer.MotionBlurRadius = (adj?.MotionBlurRadius ?? 0.0) + kfMotionBlurRadius;

        // This value is unclamped, so it is negative before the clip starts and exceeds the
        // duration after it ends.
        activeLayer.LayerPlayheadSeconds = (playhead - clip.StartTime).TotalSeconds;

        // Precompute transform matrices
        double posX = canvasW / 2.0;
        double posY = canvasH / 2.0;

        System.Windows.Media.Matrix preMaskTransformMtx = System.Windows.Media.Matrix.Identity;
        System.Windows.Media.Matrix postMaskTransformMtx = System.Windows.Media.Matrix.Identity;
        // With the transform bypassed and no keyframes, both matrices stay identity apart from any
        // adjustment clips applied below.
        if (!clip.IsTransformBypassed || clipHasKF)
        {
            // Same clamped clip-local time as sourceTime, used to take the transform sample again
            // for the matrix path.
            double currentSourceTime = Math.Clamp((playhead - clip.StartTime).TotalSeconds, 0, Math.Max(0, clip.Duration.TotalSeconds));

            MotionTransformSample sampledTransform;
            if (clipHasKF)
            {
                sampledTransform = clip.ResolveTransform(currentSourceTime);
            }
            else
            {
                sampledTransform = default;
            }

            if (!clipHasKF)
            {
                sampledTransform = new MotionTransformSample(
                    clip.PositionX,
                    clip.PositionY,
                    clip.Scale,
                    clip.Rotation,
                    clip.RotationX,
                    clip.RotationY,
                    clip.RotationZ,
                    clip.ScaleZ,
                    clip.PositionZ,
                    clip.CenterPointX,
                    clip.CenterPointY,
                    clip.ScaleX,
                    clip.ScaleY);
            }

            // The layer properties above already used the motion values. These copies take the
            // extra factors that apply only to the matrices: stabilizer zoom, flips, motion-effect
            // scale and transitions.
            double motionPosX2 = motionPosX;
            double motionPosY2 = motionPosY;
            double motionScX2 = motionScX;
            double motionScY2 = motionScY;

            var stabilizerEffect = clip.Effects?.FirstOrDefault(e => e.IsEnabled
                && (string.Equals(e.Name, q.ahb.vyg(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(e.Name, q.ahb.zmt(), StringComparison.OrdinalIgnoreCase)));
            if (stabilizerEffect != null && !stabilizerEffect.IsStabilized)
            {
                double stabilizerZoom = Math.Clamp(stabilizerEffect.GetParamValue(q.ahb.vwr(), 5.0), 0.0, 30.0);
                if (stabilizerZoom > 0)
                {
                    motionScX2 *= 1.0 + stabilizerZoom / 100.0;
                    motionScY2 *= 1.0 + stabilizerZoom / 100.0;
                }
            }

            // Handle flips for scale.
            bool filterHFlip = clip.IsFlipH || clip.Filter == q.ahb.wgv() || (clip.Effects != null && clip.Effects.Any(e => e.IsEnabled && e.Name.Contains(q.ahb.wgv(), StringComparison.OrdinalIgnoreCase) && e.Parameters.Any(p => p.Name == q.ahb.xjt() && p.Value > 0.5)));
            bool filterVFlip = clip.IsFlipV || clip.Filter == q.ahb.wgx() || (clip.Effects != null && clip.Effects.Any(e => e.IsEnabled && e.Name.Contains(q.ahb.wgv(), StringComparison.OrdinalIgnoreCase) && e.Parameters.Any(p => p.Name == q.ahb.vky() && p.Value > 0.5)));
            if (filterHFlip)
            {
                motionScX2 = -Math.Abs(motionScX2);
            }
            if (filterVFlip)
            {
                motionScY2 = -Math.Abs(motionScY2);
            }

            // The animated motion-effect multiplier scales the resolved per-clip scale.
            motionScX2 *= kfMotionScaleMulti;
            motionScY2 *= kfMotionScaleMulti;

            // Zoom transitions scale the geometry; opacity handles the cross-fade.
            if (!string.IsNullOrEmpty(activeTransitionKind) && transitionProgress < 0.999)
            {
                double transProgress = Math.Clamp(transitionProgress, 0.0, 1.0);
                if (isTransitionOutgoing)
                {
                    // Example: outgoing, progress 0.5, gives a scale factor of 1.75.
                    if (string.Equals(activeTransitionKind, q.ahb.uhq(), StringComparison.OrdinalIgnoreCase))
                    {
                        // ZOOM IN — the outgoing clip grows up to 2.5x at full progress.
                        motionScX2 *= 1.0 + transProgress * 1.5;
                        motionScY2 *= 1.0 + transProgress * 1.5;
                    }
                    else if (string.Equals(activeTransitionKind, q.ahb.uhr(), StringComparison.OrdinalIgnoreCase))
                    {
                        // ZOOM OUT - shrink the geometry progressively; opacity handles the cross-fade.
                        motionScX2 *= Math.Clamp(1.0 - transProgress, 0.001, 1.0);
                        motionScY2 *= Math.Clamp(1.0 - transProgress, 0.001, 1.0);
                    }
                }
                else
                {
                    if (string.Equals(activeTransitionKind, q.ahb.uhq(), StringComparison.OrdinalIgnoreCase))
                    {
                        // ZOOM IN — incoming zooms in from ~0% to 100% with a 0.01 floor.
                        motionScX2 *= Math.Clamp(transProgress, 0.01, 1.0);
                        motionScY2 *= Math.Clamp(transProgress, 0.01, 1.0);
                    }
                }
            }
            // Motion-effect offsets are added before any slide offset.
            double motionPosX3 = motionPosX2 + kfMotionTranslateX;
            double motionPosY3 = motionPosY2 + kfMotionTranslateY;

            // Slide/push transitions move the clip fully off or onto the canvas.
            if (!string.IsNullOrEmpty(activeTransitionKind) && transitionProgress < 0.999)
            {
                double slideProgress = Math.Clamp(transitionProgress, 0.0, 1.0);
                // The distance is at least one canvas dimension and grows with scale and offset,
                // so the clip ends fully off canvas. Example: width 1920, scale 1, offset 0 gives
                // 960 × 2 + 20 = 1940. Scale 2 with offset 100 gives 2880 + 100 + 20 = 3000.
                double slideDistanceX = Math.Max(canvasW, canvasW / 2.0 * (1.0 + Math.Max(1.0, Math.Abs(motionScX2))) + Math.Abs(motionPosX2) + 20.0);
                double slideDistanceY = Math.Max(canvasH, canvasH / 2.0 * (1.0 + Math.Max(1.0, Math.Abs(motionScY2))) + Math.Abs(motionPosY2) + 20.0);
                if (isTransitionOutgoing)
                {
                    // The outgoing clip moves for push kinds always, and for slide kinds only when
                    // this is not a crossfade. Both prefix tests ignore case.
                    bool isPushKind = activeTransitionKind!.StartsWith(q.ahb.vfd(), StringComparison.OrdinalIgnoreCase);
                    bool isSlideKind = activeTransitionKind.StartsWith(q.ahb.vfc(), StringComparison.OrdinalIgnoreCase);
                    bool movesOutgoing = isPushKind || (!isCrossfade && isSlideKind);
                    if (movesOutgoing)
                    {
                        // Each pair of kind names sets one direction, matched case-sensitively.
                        // Example: progress 0.25 with a distance of 1940 moves the outgoing clip
                        // 485 along its axis.
                        if (activeTransitionKind == q.ahb.vrf() || activeTransitionKind == q.ahb.vrb())
                        {
                            motionPosX3 -= slideDistanceX * slideProgress;
                        }
                        else if (activeTransitionKind == q.ahb.vrg() || activeTransitionKind == q.ahb.vrc())
                        {
                            motionPosX3 += slideDistanceX * slideProgress;
                        }
                        if (activeTransitionKind == q.ahb.vrh() || activeTransitionKind == q.ahb.vrd())
                        {
                            motionPosY3 -= slideDistanceY * slideProgress;
                        }
                        else if (activeTransitionKind == q.ahb.vri() || activeTransitionKind == q.ahb.vre())
                        {
                            motionPosY3 += slideDistanceY * slideProgress;
                        }
                    }
                }
                else
                {
                    // The incoming clip moves for any matching kind, whatever the prefix or
                    // crossfade flag. It starts a full distance away on the opposite side and
                    // reaches its rest position at progress 1. Example: progress 0.25 leaves 0.75
                    // × 1940 = 1455 to go.
                    if (activeTransitionKind == q.ahb.vrf() || activeTransitionKind == q.ahb.vrb())
                    {
                        motionPosX3 += slideDistanceX * (1.0 - slideProgress);
                    }
                    else if (activeTransitionKind == q.ahb.vrg() || activeTransitionKind == q.ahb.vrc())
                    {
                        motionPosX3 -= slideDistanceX * (1.0 - slideProgress);
                    }
                    if (activeTransitionKind == q.ahb.vrh() || activeTransitionKind == q.ahb.vrd())
                    {
                        motionPosY3 += slideDistanceY * (1.0 - slideProgress);
                    }
                    else if (activeTransitionKind == q.ahb.vri() || activeTransitionKind == q.ahb.vre())
                    {
                        motionPosY3 -= slideDistanceY * (1.0 - slideProgress);
                    }
                }
            }

            // Rotation uses the same source priority as above. SourceRotation is added only when
            // the layer is not a video layer, checked through the layer's current IsVideo flag.
            // Motion-effect rotation is added last.
            double motionRot3 = (clipHasKF && !usePrimaryEffectTransform ? sampledTransform.Rotation : useInspectorTransform ? motionRot : clipHasKF ? sampledTransform.Rotation : clip.Rotation) + (activeLayer.IsVideo ? 0.0 : clip.SourceRotation) + kfMotionRotation;

            var combinedTransform = System.Windows.Media.Matrix.Identity;

            // Fetch precise pivot points
            double precisePivotX = clipHasKF && !usePrimaryEffectTransform ? sampledTransform.CenterPointX : useInspectorTransform && Inspector != null ? Inspector.CenterPointX : clipHasKF ? sampledTransform.CenterPointX : clip.CenterPointX;
            double precisePivotY = clipHasKF && !usePrimaryEffectTransform ? sampledTransform.CenterPointY : useInspectorTransform && Inspector != null ? Inspector.CenterPointY : clipHasKF ? sampledTransform.CenterPointY : clip.CenterPointY;

            var absPivotX = posX + precisePivotX;
            var absPivotY = posY + precisePivotY;

            // WPF Matrix operations append, so the clip is scaled, then rotated in degrees about
            // the same pivot, then translated.
            combinedTransform.ScaleAt(motionScX2, motionScY2, absPivotX, absPivotY);
            combinedTransform.RotateAt(motionRot3, absPivotX, absPivotY);
            combinedTransform.Translate(motionPosX3, motionPosY3);

            // Determine where the mask is and where primary transformation effects are
            int maskIdx = -1;
            if (clip.Effects != null)
            {
                for (int j = 0; j < clip.Effects.Count; j++)
                {
                    if (clip.Effects[j].IsEnabled && clip.Effects[j].IsMask) { maskIdx = j; break; }
                }
            }

            // The index of the first effect flagged as a transformation, by either test.
            int primaryTransformIdx = -1;
            if (clip.Effects != null)
            {
                for (int j = 0; j < clip.Effects.Count; j++)
                {
                    if (clip.Effects[j].IsTransformation || TimelineClip.IsTransformationEffect(clip.Effects[j])) { primaryTransformIdx = j; break; }
                }
            }

            // Without a mask or without a transformation effect, the primary transform goes before
            // the mask.
            bool isPrimaryPreMask = true;
            if (maskIdx >= 0 && primaryTransformIdx >= 0)
            {
                // Primary pre-mask if Transformation is first (index lower than Mask).
                isPrimaryPreMask = (primaryTransformIdx < maskIdx);
            }

            if (isPrimaryPreMask)
            {
                preMaskTransformMtx.Append(combinedTransform);
            }
            else
            {
                postMaskTransformMtx.Append(combinedTransform);
            }

            // Dynamically apply active transformation effects in the correct pre/post-mask order
            if (clip.Effects != null)
            {
                // The first enabled transformation effect is covered by the primary matrix. Each
                // later one builds its own matrix from its parameters.
                bool isFirstPrimary = true;
                for (int i = 0; i < clip.Effects.Count; i++)
                {
                    var e = clip.Effects[i];
                    if (!e.IsEnabled) continue;

                    if (e.IsTransformation || TimelineClip.IsTransformationEffect(e))
                    {
                        if (isFirstPrimary)
                        {
                            isFirstPrimary = false;
                            // Already accounted for in the primary single clip pipeline above.
                            continue;
                        }

                        // It is a secondary transform effect. Check if it matches the active one
                        bool isDraggingSecondary = inspectingThisClip && Inspector?.SelectedVideoEffect == e;

                        var trackSecondary = e.KeyframeTrack;
                        bool hasKeyframedSecondary = trackSecondary != null && trackSecondary.HasKeyframes && trackSecondary.Enabled;

                        // Live inspector values are used while this effect's slider is being
                        // dragged on the Effects tab or on Transform sub-tab 0. They are also used
                        // when the effect is merely selected while inspecting and has no active
                        // keyframes.
                        bool useSecondaryDrag = (inspectingThisClip && Inspector != null && Inspector.IsSliderDragging && Inspector.SelectedVideoEffect == e
                                   && (Inspector.SelectedTab == InspectorTab.Effects
                                        || (Inspector.SelectedTab == InspectorTab.Transform
                                            && Inspector.SelectedTransformSubTabIndex == 0)))
                            || (isDraggingSecondary && !hasKeyframedSecondary);

                        // Stored positions, rotation and pivots default to 0. Stored scales are
                        // percentages, so a value of 150 becomes 1.5, while dragged inspector
                        // values are used as factors directly.
                        double posXSecondary = useSecondaryDrag
                            ? Inspector!.PositionX
                            : e.SampleParamValue("pos_x", sourceTime, 0);

                        double posYSecondary = useSecondaryDrag
                            ? Inspector!.PositionY
                            : e.SampleParamValue("pos_y", sourceTime, 0);

                        double rotSecondary = useSecondaryDrag
                            ? Inspector!.Rotation
                            : e.SampleParamValue("rotation", sourceTime, 0);

                        // A stored value of 0.5 or more means uniform, and a missing value
                        // defaults to uniform.
                        bool uniformScaleSecondary = useSecondaryDrag
                            ? Inspector!.IsUniformScale
                            : e.SampleParamValue("is_uniform_scale", sourceTime, 1.0) >= 0.5;

                        double scaleSecondary = useSecondaryDrag
                            ? Inspector!.Scale
                            : e.SampleParamValue("scale", sourceTime, 100.0) / 100.0;

                        // Non-uniform scale reads the per-axis percentages s_x and s_y, each
                        // defaulting to 100.
                        double scaleXSecondary = uniformScaleSecondary
                            ? scaleSecondary
                            : (useSecondaryDrag ? Inspector!.ScaleX : e.SampleParamValue("s_x", sourceTime, 100.0) / 100.0);

                        double scaleYSecondary = uniformScaleSecondary
                            ? scaleSecondary
                            : (useSecondaryDrag ? Inspector!.ScaleY : e.SampleParamValue("s_y", sourceTime, 100.0) / 100.0);

                        var secondaryMtx = System.Windows.Media.Matrix.Identity;

                        double pivotX_sec = useSecondaryDrag
                            ? Inspector!.CenterPointX
                            : e.SampleParamValue("c_x", sourceTime, 0.0);

                        double pivotY_sec = useSecondaryDrag
                            ? Inspector!.CenterPointY
                            : e.SampleParamValue("c_y", sourceTime, 0.0);

                        // Secondary pivots are also measured from the canvas centre.
                        var absPivotX_sec = posX + pivotX_sec;
                        var absPivotY_sec = posY + pivotY_sec;

                        // Same order as the primary: scale, then rotate about the pivot, then
                        // translate.
                        secondaryMtx.ScaleAt(scaleXSecondary, scaleYSecondary, absPivotX_sec, absPivotY_sec);
                        secondaryMtx.RotateAt(rotSecondary, absPivotX_sec, absPivotY_sec);
                        secondaryMtx.Translate(posXSecondary, posYSecondary);

                        // Append to pre or post mask dynamically based on its relation to the mask
                        if (maskIdx >= 0 && i > maskIdx)
                        {
                            postMaskTransformMtx.Append(secondaryMtx);
                        }
                        else
                        {
                            preMaskTransformMtx.Append(secondaryMtx);
                        }
                    }
                }
            }
        }

        // Adjustment/transformation clips act as single-layout controllers which transform composited clips beneath them.
        if (adj != null && adj.AppliedClips.Count > 0)
        {
            var sortedClips = adj.AppliedClips.OrderByDescending(c => c.TrackIndex).ToList();
            foreach (var adjClip in sortedClips)
            {
                // Clips with their transform bypassed add nothing to the matrix.
                if (adjClip.IsTransformBypassed) continue;

                double adjSourceTime = Math.Clamp((playhead - adjClip.StartTime).TotalSeconds, 0, Math.Max(0, adjClip.Duration.TotalSeconds));
                MotionTransformSample adjSampled;
                // Transformation clips and clips with motion keyframes are sampled at their own
                // clamped time. Others use static values with a zero pivot and unit per-axis
                // scale.
                if (adjClip.IsTransformationClip || adjClip.HasMotionKeyframes)
                {
                    adjSampled = adjClip.ResolveTransform(adjSourceTime);
                }
                else
                {
                    adjSampled = new MotionTransformSample(adjClip.PositionX, adjClip.PositionY, adjClip.Scale, adjClip.Rotation, adjClip.RotationX, adjClip.RotationY, adjClip.RotationZ, adjClip.ScaleZ, adjClip.PositionZ, 0, 0, 1.0, 1.0);
                }

                double adjSc = adjSampled.Scale > 0 ? adjSampled.Scale : 1.0;
                // Per-axis scale comes from the clip's stored properties, not the sample. Uniform
                // clips use 1 on both axes, with the sample's overall scale applied in the matrix.
                double adjScX = adjClip.IsUniformScale ? 1.0 : (adjClip.ScaleX > 0 ? adjClip.ScaleX : 1.0);
                double adjScY = adjClip.IsUniformScale ? 1.0 : (adjClip.ScaleY > 0 ? adjClip.ScaleY : 1.0);
                double adjRot = adjSampled.Rotation;
                double adjPosX = adjSampled.PositionX;
                double adjPosY = adjSampled.PositionY;

                // Flips negate the axis factor, so the flip is built into the scale matrix.
                if (adjClip.IsFlipH) adjScX *= -1;
                if (adjClip.IsFlipV) adjScY *= -1;

                if (adjClip.Effects != null)
                {
                    double adjDur = adjClip.Duration.TotalSeconds;
                    if (adjDur <= 0) adjDur = 1.0;

                    // Motion effects change scale, offset and rotation here. Their blur result is
                    // not used.
                    foreach (var effect in adjClip.Effects.Where(e => e.IsEnabled && e.IsMotionEffect))
                    {
                        var (msMulti, txAdd, tyAdd, rotAdd, motionBlurAdd) = EvaluateMotionEffect(effect, adjSourceTime, adjDur, canvasW, canvasH);
                        adjSc *= msMulti;
                        adjPosX += txAdd;
                        adjPosY += tyAdd;
                        adjRot += rotAdd;
                    }
                }

                var adjTransform = System.Windows.Media.Matrix.Identity;
                // Scales about the canvas centre, rotates about the centre plus the sampled pivot,
                // then translates.
                adjTransform.ScaleAt(adjSc * adjScX, adjSc * adjScY, posX, posY);
                adjTransform.RotateAt(adjRot, posX + adjSampled.CenterPointX, posY + adjSampled.CenterPointY);
                adjTransform.Translate(adjPosX, adjPosY);
                postMaskTransformMtx.Append(adjTransform);
            }
        }

        activeLayer.EffectivePreMaskTransformMatrix = preMaskTransformMtx;
        activeLayer.EffectivePostMaskTransformMatrix = postMaskTransformMtx;

        // Matrix is a struct, so appending to this copy leaves the stored pre-mask matrix
        // unchanged. The result applies the pre-mask transform, then the post-mask one.
        var combinedT = preMaskTransformMtx;
        combinedT.Append(postMaskTransformMtx);
        activeLayer.EffectiveTransformMatrix = combinedT;

        // For video layers, the seek offset is refreshed on every call.
        if (activeLayer.IsVideo)
        {
            activeLayer.VideoSeekOffset = clip.GetSourceOffset(playhead);
        }
        // Set last, after every property above has been written for this call.
        activeLayer.IsActive = true;
    }
}
}
