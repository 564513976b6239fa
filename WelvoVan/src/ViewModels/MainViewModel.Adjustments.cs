/*
 * Folds one clip's settings into an AdjustmentTargetData that keeps its values from call to call.
 * ApplyAdjustmentToTarget takes the clip's transform, opacity, flips, crop, camera, motion
 * effects, keyframe-sampled effects and color grading at the clip-local playhead time, and adds or
 * multiplies each one into adjData. Every field is combined with what adjData already holds, so
 * calling it for several clips in turn stacks them, and the call order decides which clip wins
 * where a field keeps the first or the last value. Each call also appends a string to
 * adjData.CacheSignature. The two signature helpers hash deform and crop keyframes into that
 * string, so editing keyframes changes it even when the playhead stays put.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;
using Media = System.Windows.Media;
using MediaPixelFormats = System.Windows.Media.PixelFormats;
using Microsoft.Win32;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace WelvoVan.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Hashes every keyframe of a deform track into a hex string, or returns empty for a null track
    /// or one with no keyframes, so keyframe edits change the cache key.
    /// </summary>
    private static string DeformKeyframeSignature(DeformKeyframeTrack? track)
    {
        if (track == null || track.Keyframes.Count == 0)
            return string.Empty;

        // Seed 23, and each field multiplies by 31 before adding, so both the values and their
        // order shape the result. Time is scaled by 1000 (milliseconds) and the others by 100
        // before rounding. For example, SkewX 0.126 becomes 12.6 and rounds to 13, so changes
        // smaller than about 0.005 may not alter the signature.
        long signature = 23L;
        foreach (var keyframe in track.Keyframes)
        {
            signature = unchecked(signature * 31L + (long)Math.Round(keyframe.Time * 1000.0));
            signature = unchecked(signature * 31L + (long)Math.Round(keyframe.SkewX * 100.0));
            signature = unchecked(signature * 31L + (long)Math.Round(keyframe.SkewY * 100.0));
            signature = unchecked(signature * 31L + (long)Math.Round(keyframe.Pinch * 100.0));
            signature = unchecked(signature * 31L + (long)Math.Round(keyframe.ScaleWidth * 100.0));
            signature = unchecked(signature * 31L + (long)Math.Round(keyframe.ScaleHeight * 100.0));
            signature = unchecked(signature * 31L + (long)Math.Round(keyframe.EdgeLeft * 100.0));
            signature = unchecked(signature * 31L + (long)Math.Round(keyframe.EdgeRight * 100.0));
            signature = unchecked(signature * 31L + (long)Math.Round(keyframe.EdgeTop * 100.0));
            signature = unchecked(signature * 31L + (long)Math.Round(keyframe.EdgeBottom * 100.0));
            signature = unchecked(signature * 31L + (long)Math.Round(keyframe.CurveTop * 100.0));
            signature = unchecked(signature * 31L + (long)Math.Round(keyframe.CurveBottom * 100.0));
            signature = unchecked(signature * 31L + (long)Math.Round(keyframe.CurveLeft * 100.0));
            signature = unchecked(signature * 31L + (long)Math.Round(keyframe.CurveRight * 100.0));
            signature = unchecked(signature * 31L + (long)Math.Round(keyframe.RadiusTopLeft * 100.0));
            signature = unchecked(signature * 31L + (long)Math.Round(keyframe.RadiusTopRight * 100.0));
            signature = unchecked(signature * 31L + (long)Math.Round(keyframe.RadiusBottomRight * 100.0));
            signature = unchecked(signature * 31L + (long)Math.Round(keyframe.RadiusBottomLeft * 100.0));
            // Easing adds its hash code, or 0 when it is null. unchecked lets the long wrap on
            // overflow instead of throwing.
            signature = unchecked(signature * 31L + (keyframe.Easing?.GetHashCode() ?? 0));
        }
        // Hex format of a long; once the hash wraps negative, this gives the 16-digit
        // two's-complement form.
        return signature.ToString("X", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Same scheme as DeformKeyframeSignature but over crop fields: time in milliseconds, edges,
    /// corner radius and rotation at two decimal places, plus the easing hash.
    /// </summary>
    private static string CropKeyframeSignature(CropKeyframeTrack? track)
    {
        if (track == null || track.Keyframes.Count == 0)
            return string.Empty;

        long signature = 23L;
        foreach (var keyframe in track.Keyframes)
        {
            signature = unchecked(signature * 31L + (long)Math.Round(keyframe.Time * 1000.0));
            signature = unchecked(signature * 31L + (long)Math.Round(keyframe.Left * 100.0));
            signature = unchecked(signature * 31L + (long)Math.Round(keyframe.Top * 100.0));
            signature = unchecked(signature * 31L + (long)Math.Round(keyframe.Right * 100.0));
            signature = unchecked(signature * 31L + (long)Math.Round(keyframe.Bottom * 100.0));
            signature = unchecked(signature * 31L + (long)Math.Round(keyframe.CornerRadius * 100.0));
            signature = unchecked(signature * 31L + (long)Math.Round(keyframe.Rotation * 100.0));
            signature = unchecked(signature * 31L + (keyframe.Easing?.GetHashCode() ?? 0));
        }

        return signature.ToString("X", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// adjData is the accumulator and is changed in place; mClip supplies the values. canvasW and
    /// canvasH are only passed on to EvaluateMotionEffect.
    /// </summary>
    private void ApplyAdjustmentToTarget(
        AdjustmentTargetData adjData,
        TimelineClip mClip,
        TimelineClip? targetBelow,
        TimeSpan playhead,
        double canvasW,
        double canvasH)
    {
            // Clip-local time. For example, playhead 5 s, StartTime 3 s and Duration 1.5 s give
            // localTime 2, which clamps to 1.5. A negative duration clamps the upper bound to 0.
            double localTime = (playhead - mClip.StartTime).TotalSeconds;
            double localTimeClamped = Math.Clamp(localTime, 0, Math.Max(0, mClip.Duration.TotalSeconds));

            // Transform
            if (!mClip.IsTransformBypassed)
            {
                // A track counts as keyframed if it has keyframes and is either enabled or holds
                // more than one keyframe, so a single keyframe on a disabled track is treated as
                // static.
                bool isKeyframed = mClip.MotionTrack != null && mClip.MotionTrack.HasKeyframes
                    && (mClip.MotionTrack.Enabled || mClip.MotionTrack.Keyframes.Count > 1);
                // Effect tracks on transformation effects and HasMotionKeyframes can also force
                // sampling through ResolveTransform, even when MotionTrack alone would not.
                bool useKeyframeBoost = isKeyframed || (mClip.Effects != null && mClip.Effects.Any(e =>
                    (e.IsTransformation || TimelineClip.IsTransformationEffect(e)) &&
                    e.KeyframeTrack is { HasKeyframes: true } &&
                    (e.KeyframeTrack.Enabled || e.KeyframeTrack.Keyframes.Count > 1)))
                    || mClip.HasMotionKeyframes;
                // Without keyframes, the sample is built straight from the clip's stored transform
                // fields, with the last four constructor arguments fixed.
                var sample = useKeyframeBoost
                    ? mClip.ResolveTransform(localTimeClamped)
                    : new MotionTransformSample(
                        mClip.PositionX, mClip.PositionY, mClip.Scale, mClip.Rotation,
                        mClip.RotationX, mClip.RotationY, mClip.RotationZ, mClip.ScaleZ, mClip.PositionZ,
                        0, 0, 1.0, 1.0);
                // These Has* flags are only ever set to true here, never cleared. Once one clip
                // sets one, it stays set for later clips in the same accumulation and shapes their
                // signature strings.
                if (useKeyframeBoost)
                    adjData.HasKeyframedTransform = true;
                var deformTrack = mClip.DeformTrack;
                if (deformTrack != null && deformTrack.HasKeyframes && deformTrack.Enabled)
                    adjData.HasKeyframedDeform = true;
                var cropTrack = mClip.CropTrack;
                if (cropTrack != null && cropTrack.HasKeyframes && cropTrack.Enabled)
                    adjData.HasKeyframedCrop = true;

                // Last clip with a crop track wins. Crop edges and radius below copy only positive
                // values, so a zero does not clear a value an earlier clip set.
                if (mClip.CropTrack != null)
                    adjData.CropTrack = mClip.CropTrack;

                if (mClip.CropLeft > 0) adjData.CropLeft = mClip.CropLeft;
                if (mClip.CropTop > 0) adjData.CropTop = mClip.CropTop;
                if (mClip.CropRight > 0) adjData.CropRight = mClip.CropRight;
                if (mClip.CropBottom > 0) adjData.CropBottom = mClip.CropBottom;
                if (mClip.CropCornerRadius > 0) adjData.CropCornerRadius = mClip.CropCornerRadius;
                // Rotations within 0.01 of zero are treated as none.
                if (Math.Abs(mClip.CropRotation) > 0.01) adjData.CropRotation = mClip.CropRotation;

                // Positions and rotations add across clips, while scales multiply.
                adjData.TranslateX += sample.PositionX;
                adjData.TranslateY += sample.PositionY;
                // A non-positive sampled scale is treated as 1 so one clip cannot collapse or
                // invert the stack. For example, Scale 2 makes ScaleMultiplier, ScaleXMultiplier
                // and ScaleYMultiplier each twice as large for a uniform clip.
                double sampledUniformScale = sample.Scale > 0 ? sample.Scale : 1.0;
                adjData.ScaleMultiplier *= sampledUniformScale;
                // When the clip itself is uniform-scaled its ScaleX/ScaleY fields
                // are frozen at the multi-scale base capture value, so reading
                // them directly would render the effect stuck at the base size.
                // Only honour explicit per-axis values which the user has
                // actively decoupled (IsUniformScale == false).
                double adjScaleX = mClip.IsUniformScale
                    ? sampledUniformScale
                    : (sample.ScaleX > 0 ? sample.ScaleX : (mClip.ScaleX > 0 ? mClip.ScaleX : 1.0));
                // Non-uniform fallback order: the sampled axis scale, then the clip's stored axis
                // scale, then 1. For example, sample.ScaleX 0 with mClip.ScaleX 1.5 gives 1.5.
                adjData.ScaleXMultiplier *= adjScaleX;
                double adjScaleY = mClip.IsUniformScale
                    ? sampledUniformScale
                    : (sample.ScaleY > 0 ? sample.ScaleY : (mClip.ScaleY > 0 ? mClip.ScaleY : 1.0));
                adjData.ScaleYMultiplier *= adjScaleY;
                adjData.Rotation += sample.Rotation;
                adjData.RotationX += sample.RotationX;
                adjData.RotationY += sample.RotationY;
                adjData.RotationZ += sample.RotationZ;
                // ScaleZ gets the same non-positive-to-1 guard as the other scales.
                adjData.ScaleZ *= sample.ScaleZ > 0 ? sample.ScaleZ : 1.0;
                adjData.PositionZ += sample.PositionZ;

                // Opacity × in/out fade (ClipEffects Fade In / Fade Out).
                double fadeFactor = ComputeClipFadeFactor(mClip, playhead);
                // Opacity is clamped to 0..1 before the fade multiplies it. For example, opacity
                // 1.4 with fade 0.5 multiplies OpacityMultiplier by 0.5.
                adjData.OpacityMultiplier *= Math.Clamp(mClip.Opacity, 0, 1) * fadeFactor;

                // XOR means two flipped clips cancel each other.
                adjData.FlipH ^= mClip.IsFlipH;
                adjData.FlipV ^= mClip.IsFlipV;

                var cameraTrack = mClip.CameraTrack;
                bool hasKeyedCamera = cameraTrack != null && cameraTrack.HasKeyframes && cameraTrack.Enabled;
                // The whole condition reduces to IsSpace3D, so the camera block runs for every
                // 3D-space clip whatever its camera values are.
                if (mClip.IsSpace3D && (mClip.IsSpace3D || hasKeyedCamera
                    || mClip.CameraPitch != 0 || mClip.CameraYaw != 0 || mClip.CameraRoll != 0
                    || Math.Abs(mClip.CameraPosY - 800) > 1 || mClip.CameraPosZ != 0
                    || mClip.CameraDofEnabled
                    || mClip.ScenePitch != 0 || mClip.SceneYaw != 0 || mClip.SceneRoll != 0
                    || (mClip == Inspector.TargetClip && (Inspector.ScenePitch != 0 || Inspector.SceneYaw != 0 || Inspector.SceneRoll != 0))))
                {
                    // Camera values overwrite rather than accumulate, so the last 3D clip applied
                    // sets the camera.
                    var camSample = mClip.SampleCamera(localTimeClamped);
                    adjData.HasCamera3D = true;
                    adjData.CameraPosX = camSample.PosX;
                    adjData.CameraPosY = camSample.PosY;
                    adjData.CameraPosZ = camSample.PosZ;
                    adjData.CameraPitch = camSample.Pitch;
                    adjData.CameraYaw = camSample.Yaw;
                    adjData.CameraRoll = camSample.Roll;
                    adjData.CameraFov = camSample.Fov;
                    adjData.CameraFocalLength = camSample.FocalLength;
                    adjData.CameraDofEnabled = camSample.DofEnabled;
                    adjData.CameraFocusDistance = camSample.FocusDistance;
                    adjData.CameraBlurAmount = camSample.BlurAmount;
                    adjData.CameraChangeBlur = camSample.ChangeBlur;
                    adjData.CameraChangeLight = camSample.ChangeLight;
                    adjData.ScenePitch = camSample.ScenePitch;
                    adjData.SceneYaw = camSample.SceneYaw;
                    adjData.SceneRoll = camSample.SceneRoll;

                    // While scrubbing (not actively playing), the camera track can sample
                    // to weak/zero default values even when the user has crafted the
                    // camera in the inspector. Prefer the live inspector values so the
                    // canvas preview reacts even before record-mode auto-keys land in
                    // the track during play.
                    if (!Preview.IsPlaying && mClip == Inspector.TargetClip)
                    {
                        adjData.CameraPosX = Inspector.CameraPosX;
                        adjData.CameraPosY = Inspector.CameraPosY;
                        adjData.CameraPosZ = Inspector.CameraPosZ;
                        adjData.CameraPitch = Inspector.CameraPitch;
                        adjData.CameraYaw = Inspector.CameraYaw;
                        adjData.CameraRoll = Inspector.CameraRoll;
                        adjData.CameraFov = Inspector.CameraFov;
                        adjData.CameraFocalLength = Inspector.CameraFocalLength;
                        adjData.CameraDofEnabled = Inspector.CameraDofEnabled;
                        adjData.CameraFocusDistance = Inspector.CameraFocusDistance;
                        adjData.CameraBlurAmount = Inspector.CameraBlurAmount;
                        adjData.CameraChangeBlur = Inspector.CameraApertureChangeBlur;
                        adjData.CameraChangeLight = Inspector.CameraApertureChangeLight;
                        adjData.ScenePitch = Inspector.ScenePitch;
                        adjData.SceneYaw = Inspector.SceneYaw;
                        adjData.SceneRoll = Inspector.SceneRoll;
                    }
                }
            }

            // Scale multipliers for motion effects based on clip duration
            double clipDur = mClip.Duration.TotalSeconds;
            // A zero or negative duration becomes 1 second, so motion evaluation never receives a
            // non-positive duration.
            if (clipDur <= 0) clipDur = 1.0;
            double localT = localTimeClamped;

                // Motion effects — evaluate at the adjustment's current playhead time
                // so keyframed zoom/rotate animate as the playhead moves.
                if (mClip.Effects != null)
                {
                    // Motion effects fold into separate Motion* accumulators: scale multiplies and
                    // the rest add. For example, two zooms giving 1.2 and 1.5 yield 1.8.
                    foreach (var effect in mClip.Effects.Where(e => e.IsEnabled && e.IsMotionEffect))
                    {
                        var (scaleMult, transX, transY, rotation, blurRadius) = EvaluateMotionEffect(
                            effect, localTimeClamped, clipDur, canvasW, canvasH);
                        adjData.MotionScaleMultiplier *= scaleMult;
                        adjData.MotionTranslateX += transX;
                        adjData.MotionTranslateY += transY;
                        adjData.MotionRotation += rotation;
                        adjData.MotionBlurRadius += blurRadius;

                        // Only Zoom, Rotate and Zcam (by name, ignoring case) are also copied into
                        // adjData.Effects. Other motion effects act only through the accumulators.
                        if (string.Equals(effect.Name, "Zoom", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(effect.Name, "Rotate", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(effect.Name, "Zcam", StringComparison.OrdinalIgnoreCase))
                        {
                            adjData.Effects.Add(effect.Clone());
                        }
                    }

                    // Non-motion effects: sample keyframed parameters at the current time.
                    foreach (var rawEffect in mClip.Effects.Where(e => e.IsEnabled && !e.IsMotionEffect))
                    {
                        // Keyframe samples are written to the clone, and that clone is what
                        // adjData.Effects receives; rawEffect is kept for the name check.
                        var effect = rawEffect.Clone();
                        var track = effect.KeyframeTrack;
                        if (track != null && track.HasKeyframes && track.Enabled && effect.Parameters != null)
                        {
                            for (int pi = 0; pi < effect.Parameters.Count; pi++)
                            {
                                var p = effect.Parameters[pi];
                                if (p.IsNumeric)
                                {
                                    // Numeric parameters are sampled by name at localT, with the
                                    // stored value passed in alongside.
                                    p.Value = track.Sample(localT, p.Name, p.Value);
                                }
                                else if (p.IsColorParameter)
                                {
                                    string? sampledColorHex = track.SampleColor(localT, p.Name, p.ColorHex);
                                    // A null or empty sampled color leaves the stored hex
                                    // unchanged.
                                    if (!string.IsNullOrEmpty(sampledColorHex))
                                    {
                                        p.ColorHex = sampledColorHex;
                                    }
                                }
                            }
                        }

                        // For Deform, the clip's DeformTrack samples override the effect's
                        // parameters. Corner radii are written under both the long and the short
                        // parameter names.
                        if (string.Equals(rawEffect.Name, "Deform", StringComparison.OrdinalIgnoreCase))
                        {
                            var deformTrackForFx = mClip.DeformTrack;
                            if (deformTrackForFx != null && deformTrackForFx.HasKeyframes && deformTrackForFx.Enabled)
                            {
                                adjData.HasKeyframedDeform = true;
                                var deformx = deformTrackForFx.Sample(localT);
                                effect.SetParamValue("Skew X", deformx.SkewX);
                                effect.SetParamValue("Skew Y", deformx.SkewY);
                                effect.SetParamValue("Pinch", deformx.Pinch);
                                effect.SetParamValue("Pinch Radius", deformx.PinchRadius);
                                effect.SetParamValue("Scale Width", deformx.ScaleWidth);
                                effect.SetParamValue("Scale Height", deformx.ScaleHeight);
                                effect.SetParamValue("Edge L", deformx.EdgeLeft);
                                effect.SetParamValue("Edge R", deformx.EdgeRight);
                                effect.SetParamValue("Edge T", deformx.EdgeTop);
                                effect.SetParamValue("Edge B", deformx.EdgeBottom);
                                effect.SetParamValue("Curve T", deformx.CurveTop);
                                effect.SetParamValue("Curve B", deformx.CurveBottom);
                                effect.SetParamValue("Curve L", deformx.CurveLeft);
                                effect.SetParamValue("Curve R", deformx.CurveRight);
                                effect.SetParamValue("Radius TL", deformx.RadiusTopLeft);
                                effect.SetParamValue("Radius TR", deformx.RadiusTopRight);
                                effect.SetParamValue("Radius BR", deformx.RadiusBottomRight);
                                effect.SetParamValue("Radius BL", deformx.RadiusBottomLeft);
                                effect.SetParamValue("TL", deformx.RadiusTopLeft);
                                effect.SetParamValue("TR", deformx.RadiusTopRight);
                                effect.SetParamValue("BR", deformx.RadiusBottomRight);
                                effect.SetParamValue("BL", deformx.RadiusBottomLeft);
                            }
                        }

                        adjData.Effects.Add(effect);
                    }
                }

                // Color adjustments (skipped when Color Adjust is bypassed)
                if (!mClip.IsColorAdjustBypassed)
                {
                    // Grading values add across clips. For example, Brightness 0.1 then 0.2 gives
                    // 0.3.
                    adjData.Exposure += mClip.Exposure;
                    adjData.Brightness += mClip.Brightness;
                    adjData.Contrast += mClip.Contrast;
                    adjData.Saturation += mClip.Saturation;
                    adjData.Gamma += mClip.Gamma;
                    adjData.Highlights += mClip.Highlights;
                    adjData.Midtones += mClip.Midtones;
                    adjData.Shadows += mClip.Shadows;
                    adjData.Temperature += mClip.Temperature;
                    adjData.Tint += mClip.Tint;
                    adjData.Hue += mClip.Hue;
                    adjData.Vibrance += mClip.Vibrance;
                    adjData.Whites += mClip.Whites;
                    adjData.Blacks += mClip.Blacks;
                    adjData.Grayscale += mClip.Grayscale;
                    adjData.Sepia += mClip.Sepia;
                    adjData.ColorBalanceRed += mClip.ColorBalanceRed;
                    adjData.ColorBalanceGreen += mClip.ColorBalanceGreen;
                    adjData.ColorBalanceBlue += mClip.ColorBalanceBlue;
                    // Colorize hue and saturation come from the last clip with a positive amount,
                    // while the amount keeps the largest seen.
                    if (mClip.ColorizeAmount > 0)
                    {
                        adjData.ColorizeHue = mClip.ColorizeHue;
                        adjData.ColorizeSaturation = mClip.ColorizeSaturation;
                        adjData.ColorizeAmount = Math.Max(adjData.ColorizeAmount, mClip.ColorizeAmount);
                    }
                    // The first clip with a real creative look wins; "None" counts as no look.
                    // LutPath and Filter below also keep their first non-empty value.
                    if (string.IsNullOrEmpty(adjData.CreativeLook)
                        && !string.IsNullOrEmpty(mClip.CreativeLook)
                        && !string.Equals(mClip.CreativeLook, "None", StringComparison.OrdinalIgnoreCase))
                    {
                        adjData.CreativeLook = mClip.CreativeLook;
                        adjData.CreativeLookIntensity = mClip.CreativeLookIntensity;
                    }
                    if (string.IsNullOrEmpty(adjData.LutPath)
                        && !string.IsNullOrEmpty(mClip.LutPath))
                    {
                        adjData.LutPath = mClip.LutPath;
                    }
                    if (string.IsNullOrEmpty(adjData.Filter) && !string.IsNullOrEmpty(mClip.Filter)) adjData.Filter = mClip.Filter;

                    // Inversion is on if any clip enables it.
                    adjData.InvertColors = adjData.InvertColors || mClip.InvertColors;
                }

                // Build effects signature
                string effCacheSig = mClip.Effects != null
                    ? string.Join("|", mClip.Effects.Select(e => $"{e.Id}:{e.IsEnabled}:{string.Join(",", e.Parameters.Select(p => $"{p.Name}={p.Value:E3}"))}"))
                    : string.Empty;

                // Holds only the local time to the millisecond, so any enabled keyframed effect
                // makes the key change as the playhead moves.
                string effectKeyframeSig = mClip.Effects != null
                    && mClip.Effects.Any(e => e.IsEnabled && e.KeyframeTrack is { HasKeyframes: true, Enabled: true })
                    ? $"{localTimeClamped:F3}"
                    : string.Empty;

                // Adds the motion track's own signature to the time when a track exists, so
                // editing transform keyframes changes the key even at an unchanged time.
                string transformKeyframeSig = !adjData.HasKeyframedTransform
                    ? string.Empty
                    : mClip.MotionTrack == null
                        ? $"{localTimeClamped:F3}"
                        : $"{localTimeClamped:F3}_{MotionKeyframeSignature(mClip.MotionTrack)}";

                string deformKeyframeSig = !adjData.HasKeyframedDeform || mClip.DeformTrack == null
                    ? string.Empty
                    : $"{localTimeClamped:F3}_{DeformKeyframeSignature(mClip.DeformTrack)}";

                string cropKeyframeSig = !adjData.HasKeyframedCrop || mClip.CropTrack == null
                    ? string.Empty
                    : $"{localTimeClamped:F3}_{CropKeyframeSignature(mClip.CropTrack)}";

                // Appended with +=, so the full key is every applied clip's segment in call order.
                // The camera part reads adjData after the inspector override, so live inspector
                // edits also change the key.
                adjData.CacheSignature += $"|{mClip.Id}|{mClip.IsTransformBypassed}|{mClip.IsColorAdjustBypassed}|{mClip.PositionX:E3}|{mClip.PositionY:E3}|{mClip.Scale:E3}|{mClip.ScaleX:E3}|{mClip.ScaleY:E3}|{mClip.Rotation:E3}|{mClip.Opacity:E3}|{mClip.IsFlipH}|{mClip.IsFlipV}|{mClip.CropLeft:E3}|{mClip.CropTop:E3}|{mClip.CropRight:E3}|{mClip.CropBottom:E3}|{mClip.CropCornerRadius:E3}|{mClip.CropRotation:E3}|{mClip.Whites:E3}|{mClip.Blacks:E3}|{mClip.Grayscale:E3}|{mClip.Sepia:E3}|{mClip.CreativeLook}|{mClip.LutPath}|{mClip.Filter}|{effCacheSig}|{effectKeyframeSig}|{transformKeyframeSig}|{deformKeyframeSig}|{cropKeyframeSig}|cam={adjData.HasCamera3D}_{adjData.CameraPosX:E3}_{adjData.CameraPosY:E3}_{adjData.CameraPosZ:E3}_{adjData.CameraPitch:E3}_{adjData.CameraYaw:E3}_{adjData.CameraRoll:E3}_{adjData.CameraFocalLength:E3}_{adjData.CameraDofEnabled}_{adjData.CameraFocusDistance:E3}_{adjData.CameraBlurAmount:E3}_{adjData.ScenePitch:E3}_{adjData.SceneYaw:E3}_{adjData.SceneRoll:E3}";
    }
}
