/*
 * Captures one timeline clip into a flat set of render settings that export stages read instead of
 * the live clip. It is built in one of two ways. From does the full build: it works out track mute
 * and solo state, decides whether the clip has audio (probing video files when needed), resolves
 * the source path, and replaces bypassed transform and color values with neutral ones. It also
 * folds constant motion expressions into plain numbers and records the order of transform and mask
 * effects. The AudioClip initializer instead fills only the members the audio chain reads.
 * Computed properties such as HasColorAdjust, HasCrop, Has3D and EffectiveSourcePath compare the
 * stored values against their neutral defaults, so stages can tell whether they have work to emit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelvoVan.Models;
using WelvoVan.NativeCore;
using WelvoVan.Services;

namespace WelvoVan.Services.RenderPipeline;

/// <summary>
/// Snapshot of one timeline clip at export time.
/// Downstream stage logic reads from this instead of the live TimelineClip.
/// </summary>
public sealed class ClipRenderContext
{
    #region Identity

    /// <summary>
    /// Copied from the clip's Id, by From and by the AudioClip initializer alike.
    /// </summary>
    public Guid ClipId { get; init; }
    public string ClipName { get; init; } = string.Empty;
    public int TrackIndex { get; init; }
    /// <summary>
    /// Settable after construction; EffectiveZOrder reads it as the tie-break within one track.
    /// </summary>
    public int ZIndex { get; set; }

    /// <summary>Paint order as CompareClips gives it: a lower track paints in front of a higher one, then ZIndex.</summary>
    public long EffectiveZOrder() => -(long)TrackIndex * int.MaxValue + ZIndex;

    #endregion

    #region Timing

    /// <summary>
    /// StartTime and Duration stay settable, and EndTime is derived from them on each read, so
    /// changing either one moves EndTime too.
    /// </summary>
    public TimeSpan StartTime { get; set; }
    public TimeSpan Duration { get; set; }
    /// <summary>
    /// Copied unchanged from the clip's SourceStartTime; nothing in this class adjusts it for Speed
    /// or IsReversed.
    /// </summary>
    public TimeSpan SourceStartTime { get; init; }
    /// <summary>
    /// Example: StartTime 2 s and Duration 3 s give an EndTime of 5 s.
    /// </summary>
    public TimeSpan EndTime => StartTime + Duration;

    #endregion

    #region Source

    /// <summary>
    /// Holds the live clip reference that From or AudioClip was given, not a copy of it.
    /// </summary>
    public TimelineClip? SourceClip { get; set; }

    /// <summary>A clip of the audio mix (RenderAudioAsync): sets the members the audio chain reads.</summary>
    public TimelineClip? AudioClip
    {
        // Returns SourceClip, so reading AudioClip also gives back the clip stored by From.
        get => SourceClip;
        // Fills only identity, timing, source path, audio presence, speed, volume, pan, fade
        // durations, overlap spans and effects. Everything else (IsGraphic, MediaType, SkipAudio,
        // the transitions and easings) keeps its default.
        init
        {
            // A null clip leaves every member at its default, including a null SourceClip.
            if (value == null) return;
            (SourceClip, ClipId, ClipName, TrackIndex) = (value, value.Id, value.Name, value.TrackIndex);
            (StartTime, Duration, SourceStartTime) = (value.StartTime, value.Duration, value.SourceStartTime);
            // Always resolves with OriginalOnly, unlike From, which takes the policy as a
            // parameter; graphic clips are not excluded here.
            SourcePath = MediaSourceResolver.Resolve(value.MediaItem, RenderSourcePolicy.OriginalOnly);
            // Takes HasAudioPresence as it stands, without the media-type checks or the probe that
            // From runs.
            HasAudio = value.HasAudioPresence;
            (Speed, IsReversed, Volume, Pan) = (value.Speed > 0 ? value.Speed : 1.0, value.IsReversed, value.Volume, value.Pan);
            (FadeInDuration, FadeOutDuration) = (value.FadeInDuration, value.FadeOutDuration);
            (HeadOverlapSpan, TailOverlapSpan) = (value.HeadOverlapSpan, value.TailOverlapSpan);
            // Null entries are dropped so stages can read Effects without null checks; a null
            // Effects list becomes an empty one.
            Effects = value.Effects?.Where(e => e != null).ToList() ?? new();
        }
    }
    /// <summary>
    /// Left null by From for graphic clips; for other clips it holds whatever MediaSourceResolver
    /// returns under the chosen policy.
    /// </summary>
    public string? SourcePath { get; set; }

    /// <summary>
    /// Path the pipeline actually feeds to FFmpeg. For graphic clips with a rasterized PNG,
    /// this is the rasterized image; otherwise it's SourcePath. Stages that need the source
    /// should read this property, not GraphicData.SourcePath directly.
    /// </summary>
    public string EffectiveSourcePath
    {
        // Checks in a fixed order: the animated frame pattern, then the rasterized PNG, then
        // SourcePath. A graphic clip with neither of the first two falls through to SourcePath,
        // which From leaves null, so the result is an empty string.
        get
        {
            if (IsGraphic)
            {
                // For an animated graphic with an empty pattern, the rasterized path is tried
                // next.
                if (IsAnimatedGraphic && !string.IsNullOrEmpty(AnimatedFramePattern))
                    return AnimatedFramePattern!;
                if (!string.IsNullOrEmpty(RasterizedGraphicPath))
                    return RasterizedGraphicPath!;
            }
            // Never returns null; a missing path becomes an empty string.
            return SourcePath ?? string.Empty;
        }
    }

    /// <summary>
    /// Null when the clip has no MediaItem.
    /// </summary>
    public MediaType? MediaType { get; init; }
    /// <summary>
    /// From sets it only for non-graphic clips whose media is an image.
    /// </summary>
    public bool IsStillImage { get; init; }
    public bool IsGraphic { get; init; }
    public bool IsTextGraphic { get; init; }
    public bool IsShapeGraphic { get; init; }
    /// <summary>
    /// From sets it only for graphic clips whose GraphicData reports animated text.
    /// </summary>
    public bool IsAnimatedGraphic { get; init; }
    /// <summary>
    /// True for still images and for graphics that are not animated; an animated graphic reads as a
    /// frame sequence instead.
    /// </summary>
    public bool IsStillForRead => IsStillImage || (IsGraphic && !IsAnimatedGraphic);

    #endregion

    #region Cinematics

    /// <summary>
    /// Settable after construction; From clears it when the video has no audio stream, either by
    /// its flag or by probing.
    /// </summary>
    public bool HasAudio { get; set; }

    /// <summary>Set during validation: true = skip video for this clip (full audio-only).</summary>
    public bool SkipVideo { get; set; }
    /// <summary>Set during validation: true = skip audio for this clip (full video-only).</summary>
    public bool SkipAudio { get; init; }

    /// <summary>
    /// True if both video and audio should be skipped for this clip.
    /// </summary>
    public bool SkipEntirely => SkipVideo && SkipAudio;

    #endregion

    #region Transform

    /// <summary>
    /// From sets both positions to 0 when the motion track drives placement or the transform is
    /// bypassed.
    /// </summary>
    public double PositionX { get; set; }
    public double PositionY { get; set; }
    /// <summary>
    /// From adds postZ, which is 0 there, so this is the clip's PositionZ, or 0 when bypassed.
    /// </summary>
    public double PositionZ { get; set; }
    /// <summary>
    /// From uses 1.0 under a motion track or a bypass, and otherwise replaces a non-positive clip
    /// scale with 1.0.
    /// </summary>
    public double Scale { get; set; } = 1.0;
    /// <summary>
    /// From stores the clip's Rotation plus SourceRotation here, and 0 under a motion track or a
    /// bypass.
    /// </summary>
    public double Rotation { get; set; }
    /// <summary>
    /// From zeroes both center points when the transform is bypassed.
    /// </summary>
    public double CenterPointX { get; set; }
    public double CenterPointY { get; set; }

    /// <summary>
    /// Source rotation in degrees, taken from the clip unless its transform is bypassed.
    /// </summary>
    public double SourceRotation { get; set; }

    /// <summary>
    /// These are filled from From's rotX, rotY, rotZ and scaleZ, which may come from the first
    /// motion keyframe or from a constant expression.
    /// </summary>
    public double RotationX { get; set; }
    public double RotationY { get; set; }
    public double RotationZ { get; set; }
    public double ScaleZ { get; set; } = 1.0;

    /// <summary>
    /// From replaces a non-positive ScaleX or ScaleY with 1.0, and uses 1.0 when the transform is
    /// bypassed.
    /// </summary>
    public double ScaleX { get; set; } = 1.0;
    public double ScaleY { get; set; } = 1.0;
    /// <summary>
    /// Copied as is from the clip; no scale value is derived from it here.
    /// </summary>
    public bool IsUniformScale { get; set; } = true;
    public bool IsCropBeforeTransform { get; set; }

    #endregion

    #region Color & Blend

    /// <summary>
    /// From forces 1.0 when the transform is bypassed.
    /// </summary>
    public double Opacity { get; set; } = 1.0;
    /// <summary>
    /// From substitutes Constants.BlendModes.Normal when the clip's blend mode is null.
    /// </summary>
    public string BlendMode { get; set; } = "Normal";
    /// <summary>
    /// From has already replaced bypassed transform values with neutral ones; Has3D also checks
    /// this flag directly.
    /// </summary>
    public bool IsTransformBypassed { get; set; }
    /// <summary>
    /// HasColorAdjust returns false right away when this is set, whatever the stored values are.
    /// </summary>
    public bool IsColorAdjustBypassed { get; set; }
    /// <summary>
    /// From sets a flip when the clip is flipped or its filter is FlipH or FlipV, and clears both
    /// flips when the transform is bypassed.
    /// </summary>
    public bool IsFlipH { get; set; }
    public bool IsFlipV { get; set; }
    /// <summary>
    /// True unless both an enabled transform effect and an enabled mask exist with the mask earlier
    /// in the list.
    /// </summary>
    public bool IsTransformBeforeMask { get; set; }
    /// <summary>
    /// True only when an enabled effect follows the first enabled transform effect.
    /// </summary>
    public bool HasPostTransformEffects { get; set; }
    /// <summary>
    /// Example: IsFlipH false and IsFlipV true gives true.
    /// </summary>
    public bool HasFlip => IsFlipH || IsFlipV;

    /// <summary>Motion page expressions for 3D rotation and Z scale.</summary>
    public string? MotionRotationXExpr { get; init; }
    /// <summary>
    /// Null when From found the expression to be a constant and folded it into RotationY or ScaleZ.
    /// </summary>
    public string? MotionRotationYExpr { get; init; }
    public string? MotionScaleZExpr { get; init; }

    /// <summary>True if any 3D transform is active.</summary>
    public bool Has3D => !IsTransformBypassed && (IsSpace3D || Math.Abs(RotationX) > 0.1 || Math.Abs(RotationY) > 0.1 || Math.Abs(ScaleZ - 1.0) > 0.01 || Math.Abs(PositionZ) > 0.01 || !string.IsNullOrEmpty(MotionRotationXExpr) || !string.IsNullOrEmpty(MotionRotationYExpr) || !string.IsNullOrEmpty(MotionScaleZExpr));

    /// <summary>True when clip uses the true Space3D projective path.</summary>
    public bool IsSpace3D { get; set; }
    /// <summary>Space3D position (points, centered on canvas).</summary>
    public double Space3DPosX { get; set; }
    /// <summary>
    /// The Space3D position, depth, scale and rotation are copied by From as they are, except that
    /// a non-positive scale becomes 1.0.
    /// </summary>
    public double Space3DPosY { get; set; }
    public double Space3DPosZ { get; set; }
    /// <summary>Depth beyond canvas plane in points.</summary>
    public double Space3DDepth { get; set; }
    /// <summary>Uniform 3D layer scale (1.0 = no scale).</summary>
    public double Space3DScale { get; set; } = 1.0;
    /// <summary>Space3D rotation X (pitch) in degrees.</summary>
    public double Space3DRotationX { get; set; }
    /// <summary>Space3D rotation Y (yaw) in degrees.</summary>
    public double Space3DRotationY { get; set; }
    /// <summary>Space3D rotation Z (roll) in degrees.</summary>
    public double Space3DRotationZ { get; set; }
    /// <summary>Space3D parent clip ID for hierarchical offset computation.</summary>
    public Guid? Space3DParentId { get; set; }
    /// <summary>True when DS 3D Camera is active.</summary>
    public bool HasCamera3D { get; set; }
    /// <summary>Camera 3D state copied from clip/track parameters.</summary>
    public double CameraPosX { get; set; }
    /// <summary>
    /// From does not set the camera fields, so they keep these defaults: Z 800, FOV 60, focal
    /// length 50, auto-center on.
    /// </summary>
    public double CameraPosY { get; set; }
    public double CameraPosZ { get; set; } = 800;
    public double CameraPitch { get; set; }
    public double CameraYaw { get; set; }
    public double CameraRoll { get; set; }
    public double CameraFov { get; set; } = 60;
    public double CameraFocalLength { get; set; } = 50;
    public bool CameraAutoCenter { get; set; } = true;
    /// <summary>
    /// From does not set the scene rotation and pivot either, so all six stay 0.
    /// </summary>
    public double ScenePitch { get; set; }
    public double SceneYaw { get; set; }
    public double SceneRoll { get; set; }
    public double ScenePivotX { get; set; }
    public double ScenePivotY { get; set; }
    public double ScenePivotZ { get; set; }
    /// <summary>
    /// No member of this class reads or derives this value.
    /// </summary>
    public double Space3DCenterDist { get; set; }
    /// <summary>
    /// P0 to P3 hold four projected (X, Y) points; From leaves them at (0, 0).
    /// </summary>
    public (double X, double Y) Space3DP0 { get; set; }
    public (double X, double Y) Space3DP1 { get; set; }
    public (double X, double Y) Space3DP2 { get; set; }
    public (double X, double Y) Space3DP3 { get; set; }
    /// <summary>
    /// Defaults to true, so a clip counts as visible until this is set otherwise.
    /// </summary>
    public bool Space3DVisible { get; set; } = true;
    /// <summary>
    /// Each corner coordinate can carry its own expression string; each stays null unless set after
    /// construction.
    /// </summary>
    public string? Space3DP0XExpr { get; set; }
    public string? Space3DP0YExpr { get; set; }
    public string? Space3DP1XExpr { get; set; }
    public string? Space3DP1YExpr { get; set; }
    public string? Space3DP2XExpr { get; set; }
    public string? Space3DP2YExpr { get; set; }
    public string? Space3DP3XExpr { get; set; }
    public string? Space3DP3YExpr { get; set; }
    /// <summary>
    /// Settable after construction; From does not set it.
    /// </summary>
    public bool Space3DProjectionIsIdentity { get; set; }

    /// <summary>
    /// Pre-captured DS sequence path.
    /// </summary>
    public string? CapturedSequencePath { get; set; }

    /// <summary>
    /// The defaults come from CameraKeyframe constants; From sets none of the depth-of-field
    /// fields.
    /// </summary>
    public bool CameraDofEnabled { get; set; }
    public double CameraFocusDistance { get; set; } = CameraKeyframe.DefaultFocusDistance;
    public double CameraBlurAmount { get; set; } = CameraKeyframe.DefaultAperture;
    public bool CameraChangeBlur { get; set; } = true;
    public bool CameraChangeLight { get; set; } = true;
    public bool HasSpace3DDof { get; set; }
    public double Space3DConstantBlur { get; set; }
    /// <summary>
    /// Defaults to 1.0 while Space3DConstantBlur defaults to 0.
    /// </summary>
    public double Space3DConstantLight { get; set; } = 1.0;
    public string? Space3DDofSendCmdExpr { get; set; }
    /// <summary>
    /// A list of (time, blur) pairs; null unless assigned.
    /// </summary>
    public List<(double Time, double Blur)>? Space3DDofEvents { get; set; }

    #endregion

    #region Audio

    /// <summary>
    /// Both From and AudioClip replace a non-positive speed with 1.0, so a stored Speed is always
    /// positive.
    /// </summary>
    public double Speed { get; init; } = 1.0;
    public bool IsReversed { get; init; }
    /// <summary>
    /// The inclusive 0.01 threshold means 1.005 counts as no speed change, while 1.02 does.
    /// </summary>
    public bool HasSpeedEffect => Math.Abs(Speed - 1.0) >= 0.01;

    public double Volume { get; init; } = 1.0;
    public double Pan { get; init; } = 0.0;
    /// <summary>
    /// Both checks use a strict 0.01 margin; example: Volume 1.005 is no change, and Pan -0.5
    /// counts as panned.
    /// </summary>
    public bool HasVolume => Math.Abs(Volume - 1.0) > 0.01;
    public bool HasPan => Math.Abs(Pan) > 0.01;

    /// <summary>
    /// AudioClip copies only the fade durations and overlap spans; all transitions and easings stay
    /// at their defaults there.
    /// </summary>
    public TimeSpan FadeInDuration { get; init; } = TimeSpan.Zero;
    public TimeSpan FadeOutDuration { get; init; } = TimeSpan.Zero;
    public string FadeInTransition { get; init; } = Constants.CrossfadeTransitions.Default;
    public string FadeOutTransition { get; init; } = Constants.CrossfadeTransitions.Default;
    /// <summary>
    /// From uses the default easing when the clip's easing is null or empty, but copies transition
    /// names unchanged.
    /// </summary>
    public string FadeInEasing { get; init; } = Constants.LinkEasing.Default;
    public string FadeOutEasing { get; init; } = Constants.LinkEasing.Default;
    public string CrossfadeTransition { get; init; } = Constants.CrossfadeTransitions.Default;
    public string CrossfadeEasing { get; init; } = Constants.LinkEasing.Default;
    public string HeadCrossfadeTransition { get; init; } = Constants.CrossfadeTransitions.Default;
    public string TailCrossfadeTransition { get; init; } = Constants.CrossfadeTransitions.Default;
    public string HeadCrossfadeEasing { get; init; } = Constants.LinkEasing.Default;
    public string TailCrossfadeEasing { get; init; } = Constants.LinkEasing.Default;
    /// <summary>
    /// Copied from the clip as is; both stay zero unless the clip has overlaps.
    /// </summary>
    public TimeSpan HeadOverlapSpan { get; init; } = TimeSpan.Zero;
    public TimeSpan TailOverlapSpan { get; init; } = TimeSpan.Zero;

    #endregion

    #region Color Adjustments

    /// <summary>
    /// From writes 0 for each of these when color adjustment is bypassed.
    /// </summary>
    public double Exposure { get; set; }
    public double Brightness { get; set; }
    public double Contrast { get; set; }
    public double Saturation { get; set; }
    public double Gamma { get; set; }
    public double Highlights { get; set; }
    public double Midtones { get; set; }
    public double Shadows { get; set; }
    public double Temperature { get; set; }
    public double Tint { get; set; }
    public double Hue { get; set; }
    public double Vibrance { get; set; }
    public bool InvertColors { get; set; }
    public double Whites { get; set; }
    public double Blacks { get; set; }
    /// <summary>
    /// The Lift, Gamma, Gain and Offset hue values are stored, but HasColorAdjust does not check
    /// them; only their saturation and luminance count.
    /// </summary>
    public double LiftHue { get; set; }
    public double LiftSaturation { get; set; }
    public double LiftLuminance { get; set; }
    public double GammaHue { get; set; }
    public double GammaSaturation { get; set; }
    public double GammaLuminance { get; set; }
    public double GainHue { get; set; }
    public double GainSaturation { get; set; }
    public double GainLuminance { get; set; }
    public double OffsetHue { get; set; }
    public double OffsetSaturation { get; set; }
    public double OffsetLuminance { get; set; }
    public double LevelsBlackPoint { get; set; }
    /// <summary>
    /// The neutral levels are midpoint 1, white point 255 and output white 255, and HasColorAdjust
    /// compares against these same values.
    /// </summary>
    public double LevelsMidpoint { get; set; } = 1.0;
    public double LevelsWhitePoint { get; set; } = 255;
    public double LevelsOutputBlack { get; set; }
    public double LevelsOutputWhite { get; set; } = 255;
    public double ColorBalanceRed { get; set; }
    public double ColorBalanceGreen { get; set; }
    public double ColorBalanceBlue { get; set; }
    /// <summary>
    /// Curves are neutral at 25, 50 and 75; From writes these values back when color adjustment is
    /// bypassed.
    /// </summary>
    public double CurvesShadows { get; set; } = 25;
    public double CurvesMidtones { get; set; } = 50;
    public double CurvesHighlights { get; set; } = 75;
    /// <summary>
    /// ColorizeHue and ColorizeSaturation alone do not count as an adjustment; only a non-zero
    /// ColorizeAmount does.
    /// </summary>
    public double ColorizeHue { get; set; } = 180;
    public double ColorizeSaturation { get; set; } = 50;
    public double ColorizeAmount { get; set; }
    public double Grayscale { get; set; }
    public double Sepia { get; set; }
    /// <summary>
    /// From resets the look to None and the intensity to 100 when color adjustment is bypassed.
    /// </summary>
    public string CreativeLook { get; set; } = Constants.CreativeLooks.None;
    public double CreativeLookIntensity { get; set; } = 100;
    /// <summary>Resolved LUT file path. Null if not a LUT look.</summary>
    public string? LutPath { get; set; }
    /// <summary>
    /// From fills each of these with exactly 8 entries from the clip's per-index getters, or leaves
    /// them null when color adjustment is bypassed.
    /// </summary>
    public double[]? SelectiveCenterHues { get; set; }
    public double[]? SelectiveHues { get; set; }
    public double[]? SelectiveSats { get; set; }
    public double[]? SelectiveLums { get; set; }
    public double[]? SelectiveRanges { get; set; }
    public double[]? SelectiveShades { get; set; }
    public double[]? SelectiveSmooths { get; set; }

    /// <summary>True if any of the 8-color qualifier values are non-zero.</summary>
    public bool HasAnySelectiveColor
    {
        get
        {
            // All three arrays must be non-null before any value is read; the loop bound is taken
            // from SelectiveHues only.
            if (SelectiveHues != null && SelectiveSats != null && SelectiveLums != null)
            {
                // Example: a hue shift of 0.0005 on every color stays below the 0.001 margin and
                // returns false, unless the look is black and white or sepia.
                for (int i = 0; i < Math.Min(8, SelectiveHues.Length); i++)
                {
                    if (Math.Abs(SelectiveHues[i]) > 0.001 ||
                        Math.Abs(SelectiveSats[i]) > 0.001 ||
                        Math.Abs(SelectiveLums[i]) > 0.001)
                        return true;
                }
            }
            // Black & white and sepia looks count as selective color even with default values.
            if (!string.IsNullOrEmpty(CreativeLook) &&
                (string.Equals(CreativeLook, Constants.CreativeLooks.BlackAndWhite, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(CreativeLook, Constants.CreativeLooks.Sepia, StringComparison.OrdinalIgnoreCase)))
                return true;
            // False as well when color adjustment is bypassed, since From then leaves the arrays
            // null and CreativeLook at None.
            return false;
        }
    }

    #endregion

    #region Grading

    /// <summary>
    /// True when any value differs from its neutral default. Example: Contrast 0.002 or
    /// LevelsWhitePoint 254 makes it true, while LiftHue 30 alone does not.
    /// </summary>
    public bool HasColorAdjust
    {
        get
        {
            // The bypass check comes first, so stored values are ignored while bypassed.
            if (IsColorAdjustBypassed)
                return false;
            // The CreativeLook comparison here is case-sensitive, unlike the case-insensitive
            // checks in HasAnySelectiveColor.
            return Math.Abs(Exposure) > 0.001 ||
                   Math.Abs(Brightness) > 0.001 ||
                   Math.Abs(Contrast) > 0.001 ||
                   Math.Abs(Saturation) > 0.001 ||
                   Math.Abs(Gamma) > 0.001 ||
                   Math.Abs(Highlights) > 0.001 ||
                   Math.Abs(Midtones) > 0.001 ||
                   Math.Abs(Shadows) > 0.001 ||
                   Math.Abs(Temperature) > 0.001 ||
                   Math.Abs(Tint) > 0.001 ||
                   Math.Abs(Hue) > 0.001 ||
                   Math.Abs(Vibrance) > 0.001 ||
                   Math.Abs(Whites) > 0.001 ||
                   Math.Abs(Blacks) > 0.001 ||
                   InvertColors ||
                   Math.Abs(LiftSaturation) > 0.001 ||
                   Math.Abs(LiftLuminance) > 0.001 ||
                   Math.Abs(GammaSaturation) > 0.001 ||
                   Math.Abs(GammaLuminance) > 0.001 ||
                   Math.Abs(GainSaturation) > 0.001 ||
                   Math.Abs(GainLuminance) > 0.001 ||
                   Math.Abs(OffsetSaturation) > 0.001 ||
                   Math.Abs(OffsetLuminance) > 0.001 ||
                   Math.Abs(LevelsBlackPoint) > 0.001 ||
                   Math.Abs(LevelsMidpoint - 1.0) > 0.001 ||
                   Math.Abs(LevelsWhitePoint - 255.0) > 0.001 ||
                   Math.Abs(LevelsOutputBlack) > 0.001 ||
                   Math.Abs(LevelsOutputWhite - 255.0) > 0.001 ||
                   Math.Abs(ColorBalanceRed) > 0.001 ||
                   Math.Abs(ColorBalanceGreen) > 0.001 ||
                   Math.Abs(ColorBalanceBlue) > 0.001 ||
                   Math.Abs(CurvesShadows - 25.0) > 0.001 ||
                   Math.Abs(CurvesMidtones - 50.0) > 0.001 ||
                   Math.Abs(CurvesHighlights - 75.0) > 0.001 ||
                   Math.Abs(ColorizeAmount) > 0.001 ||
                   Math.Abs(Grayscale) > 0.001 ||
                   Math.Abs(Sepia) > 0.001 ||
                   (!string.IsNullOrEmpty(CreativeLook) && CreativeLook != Constants.CreativeLooks.None) ||
                   !string.IsNullOrEmpty(LutPath) ||
                   HasAnySelectiveColor;
        }
    }

    /// <summary>
    /// From stores None instead of FlipH or FlipV, because those filters become IsFlipH and
    /// IsFlipV.
    /// </summary>
    public string Filter { get; set; } = Constants.Filters.None;
    /// <summary>
    /// A filter whose name matches any entry in Effects, disabled ones included and ignoring case,
    /// does not count, so it is not also applied as a filter.
    /// </summary>
    public bool HasFilter => Filter != Constants.Filters.None &&
                             !string.IsNullOrEmpty(Filter) &&
                             !Effects.Any(e => string.Equals(e.Name, Filter, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// From and AudioClip both fill this with the clip's non-null effects, in their original order.
    /// </summary>
    public List<ClipEffect> Effects { get; set; } = new();
    /// <summary>
    /// From stores clones of the motion, Space3D and crop tracks, so later edits to the live clip's
    /// tracks do not change this snapshot.
    /// </summary>
    public MotionKeyframeTrack? MotionTrack { get; set; }
    public Space3DKeyframeTrack? Space3DTrack { get; set; }
    public CropKeyframeTrack? CropTrack { get; set; }
    /// <summary>
    /// Copied from the clip unchanged; HasCrop treats values of 0.01 or less as no crop.
    /// </summary>
    public double CropLeft { get; init; }
    public double CropTop { get; init; }
    public double CropRight { get; init; }
    public double CropBottom { get; init; }
    public double CropCornerRadius { get; init; }
    public double CropRotation { get; init; }
    /// <summary>
    /// Example: CropLeft 0.005 and no enabled keyframed CropTrack gives false, while CropRotation
    /// -2 gives true.
    /// </summary>
    public bool HasCrop => CropLeft > 0.01 ||
                           CropTop > 0.01 ||
                           CropRight > 0.01 ||
                           CropBottom > 0.01 ||
                           CropCornerRadius > 0.01 ||
                           Math.Abs(CropRotation) > 0.01 ||
                           (CropTrack != null && CropTrack.HasKeyframes && CropTrack.Enabled);
    /// <summary>
    /// Disabled effects don't count; an Effects list with only disabled entries gives false.
    /// </summary>
    public bool HasEffects => Effects.Any(e => e.IsEnabled);

    /// <summary>Original clip data for graphic content resolution (text properties, shape type, flow boards).</summary>
    public GraphicClipData? GraphicData { get; init; }

    /// <summary>Per-clip rasterized PNG path for graphic clips.</summary>
    public string? RasterizedGraphicPath { get; set; }

    /// <summary>
    /// Frame-sequence pattern (printf-style, e.g. "/path/WelvoVan_frame_%06d.png") for
    /// animated graphic clips.
    /// Stages should use <see cref="EffectiveSourcePath"/> rather than this directly.
    /// </summary>
    public string? AnimatedFramePattern { get; set; }

    #endregion

    #region Stage outputs

    /// <summary>
    /// Passed in by the caller of From; only the rotation expressions are folded or dropped there.
    /// </summary>
    public string? MotionScaleExpr { get; init; }
    public string? MotionShiftXExpr { get; init; }
    public string? MotionShiftYExpr { get; init; }
    public string? MotionRotationExpr { get; init; }
    /// <summary>
    /// Checks the scale expression only; shift and rotation expressions alone do not make it true.
    /// </summary>
    public bool HasMotionEffects => !string.IsNullOrEmpty(MotionScaleExpr);
    /// <summary>
    /// From sets it when the clip is a transformation clip with an enabled motion track that has
    /// keyframes.
    /// </summary>
    public bool HasKeyframedPlacement { get; init; }

    #endregion

    /// <summary>
    /// Builds a full snapshot for the export stages. The optional expressions come from the caller
    /// and are folded into numbers when they are plain constants. The clip's MediaItem can be
    /// changed when a probe shows a video has no audio.
    /// </summary>
    public static ClipRenderContext From(TimelineClip clip, IReadOnlyList<TrackExportState> trackStates,
        RenderSourcePolicy sourcePolicy = RenderSourcePolicy.OriginalOnly,
        string? motionScaleExpr = null, string? motionShiftXExpr = null, string? motionShiftYExpr = null,
        string? motionRotationExpr = null,
        string? motionRotationXExpr = null, string? motionRotationYExpr = null, string? motionScaleZExpr = null)
    {
        // Takes the first state with a matching track index; when none matches, the clip is
        // treated as unmuted.
        TrackExportState? trackState = trackStates.FirstOrDefault(s => s.TrackIndex == clip.TrackIndex);
        // Solo applies across all tracks: once any track is solo, every non-solo track with a
        // state counts as muted.
        bool soloActive = trackStates.Any(s => s.IsSolo);
        // Example: track 0 is solo and track 1 is not, so a clip on track 1 is muted for both
        // video and audio.
        bool trackMuted = trackState != null && (trackState.IsMuted || (soloActive && !trackState.IsSolo));

        // Graphics, adjustment clips, clips without media and image media never have audio;
        // anything else needs HasAudioPresence.
        bool hasAudio = !clip.IsGraphic &&
                        !clip.IsAdjustmentClip &&
                        clip.MediaItem != null &&
                        clip.MediaItem.Type != Models.MediaType.Image &&
                        clip.HasAudioPresence;
        // An adjustment clip never renders its own video; a video-muted clip or a muted track
        // skips it too.
        bool skipVideo = (clip.IsAdjustmentClip || clip.IsVideoMuted) || trackMuted;
        // This is computed before the probe below, so the later !hasAudio check is needed to catch
        // a cleared audio flag.
        bool skipAudio = (!hasAudio || clip.IsAudioMuted) || trackMuted;

        string? sourcePath = null;
        // Graphic clips get no resolved source path; their input comes from the rasterized or
        // animated paths.
        if (!clip.IsGraphic)
        {
            sourcePath = MediaSourceResolver.Resolve(clip.MediaItem, sourcePolicy);
        }

        if (hasAudio)
        {
            // Only video media is checked further; audio-only media keeps the presence flag as it
            // is.
            if (clip.MediaItem?.Type == Models.MediaType.Video)
            {
                // A MediaItem already flagged with no audio stream skips the probe.
                if (!clip.MediaItem.HasAudioStream)
                {
                    // A probe runs only when the path is non-empty and the file exists; a failed
                    // probe leaves hasAudio true.
                    hasAudio = false;
                }
                else if (!string.IsNullOrEmpty(sourcePath) && File.Exists(sourcePath) &&
                         NativeImageTools.TryProbe(sourcePath, out NativeMediaInfo probe) &&
                         probe.HasAudio == 0)
                {
                    hasAudio = false;
                    // Writes the probe result back to the shared MediaItem, so later calls take
                    // the cheaper branch above.
                    clip.MediaItem.HasAudioStream = false;
                    clip.MediaItem.AudioCodec = string.Empty;
                }
            }
        }

        if (!hasAudio)
        {
            // Keeps SkipAudio consistent with HasAudio after the probe.
            skipAudio = true;
        }

        bool isStillImage = !clip.IsGraphic && clip.MediaItem?.Type == Models.MediaType.Image;
        // A non-graphic clip can never be an animated graphic, whatever its GraphicData says.
        bool isAnimatedGraphic = clip.IsGraphic && clip.GraphicData?.IsAnimatedText == true;

        bool hasFlipFilter = string.Equals(clip.Filter, Constants.Filters.FlipH, StringComparison.OrdinalIgnoreCase);
        bool hasMirrorFilter = string.Equals(clip.Filter, Constants.Filters.FlipV, StringComparison.OrdinalIgnoreCase);
        // A null clip filter becomes None.
        string effectiveFilter = (hasFlipFilter || hasMirrorFilter) ? Constants.Filters.None : (clip.Filter ?? Constants.Filters.None);

        bool hasMotionTrack = clip.IsTransformationClip && clip.MotionTrack is { HasKeyframes: true, Enabled: true };

        // A bypassed transform zeroes the 3D rotations; a non-positive ScaleZ becomes 1.0.
        double rotX = clip.IsTransformBypassed ? 0.0 : clip.RotationX;
        double rotY = clip.IsTransformBypassed ? 0.0 : clip.RotationY;
        double rotZ = clip.IsTransformBypassed ? 0.0 : clip.RotationZ;
        double scaleZ = clip.IsTransformBypassed ? 1.0 : (clip.ScaleZ > 0.0 ? clip.ScaleZ : 1.0);
        // Each static value equal to 0, or a ScaleZ within 0.001 of 1, is replaced by the first
        // keyframe's value. Example: RotationX 0 and a first keyframe of 30 give 30, while a
        // static RotationX of 10 stays 10.
        if (hasMotionTrack)
        {
            var track = clip.MotionTrack;
            if (track != null && track.Keyframes is { Count: > 0 })
            {
                if (rotX == 0.0)
                    rotX = track.Keyframes[0].RotationX;
                if (rotY == 0.0)
                    rotY = track.Keyframes[0].RotationY;
                if (rotZ == 0.0)
                    rotZ = track.Keyframes[0].RotationZ;
                // The keyframe's ScaleZ is used only when it is above 0.001.
                if (Math.Abs(scaleZ - 1.0) < 0.001 && track.Keyframes[0].ScaleZ > 0.001)
                    scaleZ = track.Keyframes[0].ScaleZ;
            }
        }
        // Outer parentheses and spaces are trimmed, then the rest is parsed with the invariant
        // culture. Example: "(15)" becomes rotX 15 and the expression is cleared; an expression
        // with variables fails to parse and is kept.
        if (!string.IsNullOrEmpty(motionRotationXExpr) && double.TryParse(motionRotationXExpr.Trim('(', ')', ' '), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var evalRx))
        {
            // Results closer to 0 than 0.0001 snap to exactly 0.
            rotX = Math.Abs(evalRx) < 0.0001 ? 0.0 : evalRx;
            motionRotationXExpr = null;
        }
        if (!string.IsNullOrEmpty(motionRotationYExpr) && double.TryParse(motionRotationYExpr.Trim('(', ')', ' '), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var evalRy))
        {
            rotY = Math.Abs(evalRy) < 0.0001 ? 0.0 : evalRy;
            motionRotationYExpr = null;
        }
        // Example: "(1.00005)" snaps to exactly 1.0, and "(2)" becomes scaleZ 2.
        if (!string.IsNullOrEmpty(motionScaleZExpr) && double.TryParse(motionScaleZExpr.Trim('(', ')', ' '), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var evalSz))
        {
            scaleZ = Math.Abs(evalSz - 1.0) < 0.0001 ? 1.0 : evalSz;
            motionScaleZExpr = null;
        }
        // Drop the Motion Rotation expression when it evaluates to zero.
        if (!string.IsNullOrEmpty(motionRotationExpr) && double.TryParse(motionRotationExpr.Trim('(', ')', ' '), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var evalRot) && Math.Abs(evalRot) < 0.0001)
        {
            // A constant non-zero rotation expression is kept as a string, not folded into
            // Rotation.
            motionRotationExpr = null;
        }

        // Crop values are copied without changes, and a bypass does not reset them.
        double cropLeft = clip.CropLeft;
        double cropTop = clip.CropTop;
        double cropRight = clip.CropRight;
        double cropBottom = clip.CropBottom;
        double cropCornerRadius = clip.CropCornerRadius;
        double cropRotation = clip.CropRotation;
        bool isCropBeforeTransform = clip.IsCropBeforeTransform;

        // Always 0 here, so PositionZ gets nothing added.
        double postZ = 0.0;

        // Finds the first enabled transformation effect; null entries are skipped but still count
        // as positions, matching the Skip below.
        int transformIdx = clip.Effects != null
            ? clip.Effects.ToList().FindIndex(e => e != null && e.IsEnabled && (e.IsTransformation || TimelineClip.IsTransformationEffect(e) || string.Equals(e.Name, Constants.Transformation.Default, StringComparison.OrdinalIgnoreCase)))
            : -1;
        // Finds the first enabled mask, recognized by its flag or by the shape mask name.
        int maskIdx = clip.Effects != null
            ? clip.Effects.ToList().FindIndex(e => e != null && e.IsEnabled && (e.IsMask || string.Equals(e.Name, Constants.Masks.Shape, StringComparison.OrdinalIgnoreCase)))
            : -1;
        // Example: effects [Mask, Transform] give transformIdx 1 and maskIdx 0, so this is false;
        // with no mask it is true.
        bool transformBeforeMask = clip.Effects == null || transformIdx < 0 || maskIdx < 0 || transformIdx < maskIdx;
        // Example: [Transform, Blur (disabled)] gives false, and [Transform, Blur] gives true.
        bool hasPostTransformEffects = transformIdx >= 0 &&
            clip.Effects != null &&
            clip.Effects.Skip(transformIdx + 1).Any(e => e != null && e.IsEnabled);

        // Position, scale and rotation are neutral when a motion track or bypass applies. Color
        // fields are neutral when color adjustment is bypassed, and audio easings fall back to the
        // default when empty.
        return new ClipRenderContext
        {
            ClipId = clip.Id,
            ClipName = clip.Name,
            TrackIndex = clip.TrackIndex,
            ZIndex = clip.ZIndex,
            StartTime = clip.StartTime,
            Duration = clip.Duration,
            SourceClip = clip,
            SourceStartTime = clip.SourceStartTime,
            SourcePath = sourcePath,
            MediaType = clip.MediaItem?.Type,
            IsStillImage = isStillImage,
            IsGraphic = clip.IsGraphic,
            IsTextGraphic = clip.IsTextGraphic,
            IsShapeGraphic = clip.IsShapeGraphic,
            IsAnimatedGraphic = isAnimatedGraphic,
            HasAudio = hasAudio,
            SkipVideo = skipVideo,
            SkipAudio = skipAudio,

            // Transform stage reads from here
            HasKeyframedPlacement = hasMotionTrack,
            PositionX = (hasMotionTrack || clip.IsTransformBypassed) ? 0.0 : clip.PositionX,
            CenterPointX = clip.IsTransformBypassed ? 0.0 : clip.CenterPointX,
            CenterPointY = clip.IsTransformBypassed ? 0.0 : clip.CenterPointY,
            PositionY = (hasMotionTrack || clip.IsTransformBypassed) ? 0.0 : clip.PositionY,
            PositionZ = (clip.IsTransformBypassed ? 0.0 : clip.PositionZ) + (clip.IsTransformBypassed ? 0.0 : postZ),
            Scale = hasMotionTrack || clip.IsTransformBypassed ? 1.0 : (clip.Scale > 0.0 ? clip.Scale : 1.0),
            ScaleX = clip.IsTransformBypassed ? 1.0 : (clip.ScaleX > 0.0 ? clip.ScaleX : 1.0),
            ScaleY = clip.IsTransformBypassed ? 1.0 : (clip.ScaleY > 0.0 ? clip.ScaleY : 1.0),
            IsUniformScale = clip.IsUniformScale,
            IsCropBeforeTransform = isCropBeforeTransform,
            Rotation = (hasMotionTrack || clip.IsTransformBypassed) ? 0.0 : clip.Rotation + clip.SourceRotation,
            SourceRotation = clip.IsTransformBypassed ? 0.0 : clip.SourceRotation,
            RotationX = rotX,
            RotationY = rotY,
            RotationZ = rotZ,
            ScaleZ = scaleZ,
            IsSpace3D = clip.IsSpace3D,
            Space3DPosX = clip.Space3DPosX,
            Space3DPosY = clip.Space3DPosY,
            Space3DPosZ = clip.Space3DPosZ,
            Space3DDepth = clip.Space3DDepth,
            Space3DScale = clip.Space3DScale > 0.0 ? clip.Space3DScale : 1.0,
            Space3DRotationX = clip.Space3DRotationX,
            Space3DRotationY = clip.Space3DRotationY,
            Space3DRotationZ = clip.Space3DRotationZ,
            Space3DParentId = clip.Space3DParentId,

            // Blend stage reads from here
            Opacity = clip.IsTransformBypassed ? 1.0 : clip.Opacity,
            BlendMode = clip.BlendMode ?? Constants.BlendModes.Normal,
            IsFlipH = !clip.IsTransformBypassed && (clip.IsFlippedHorizontally || hasFlipFilter),
            IsFlipV = !clip.IsTransformBypassed && (clip.IsFlippedVertically || hasMirrorFilter),
            IsTransformBypassed = clip.IsTransformBypassed,
            IsColorAdjustBypassed = clip.IsColorAdjustBypassed,

            // Audio stage reads from here
            Speed = clip.Speed > 0 ? clip.Speed : 1.0,
            IsReversed = clip.IsReversed,
            Volume = clip.Volume,
            Pan = clip.Pan,
            FadeInDuration = clip.FadeInDuration,
            FadeOutDuration = clip.FadeOutDuration,
            FadeInTransition = clip.FadeInTransition,
            FadeOutTransition = clip.FadeOutTransition,
            FadeInEasing = string.IsNullOrEmpty(clip.FadeInEasing) ? Constants.LinkEasing.Default : clip.FadeInEasing,
            FadeOutEasing = string.IsNullOrEmpty(clip.FadeOutEasing) ? Constants.LinkEasing.Default : clip.FadeOutEasing,
            CrossfadeTransition = clip.CrossfadeTransition,
            CrossfadeEasing = string.IsNullOrEmpty(clip.CrossfadeEasing) ? Constants.LinkEasing.Default : clip.CrossfadeEasing,
            HeadCrossfadeTransition = clip.HeadCrossfadeTransition,
            TailCrossfadeTransition = clip.TailCrossfadeTransition,
            HeadCrossfadeEasing = string.IsNullOrEmpty(clip.HeadCrossfadeEasing) ? Constants.LinkEasing.Default : clip.HeadCrossfadeEasing,
            TailCrossfadeEasing = string.IsNullOrEmpty(clip.TailCrossfadeEasing) ? Constants.LinkEasing.Default : clip.TailCrossfadeEasing,
            HeadOverlapSpan = clip.HeadOverlapSpan,
            TailOverlapSpan = clip.TailOverlapSpan,

            // Color adjustments
            Exposure = clip.IsColorAdjustBypassed ? 0.0 : clip.Exposure,
            Brightness = clip.IsColorAdjustBypassed ? 0.0 : clip.Brightness,
            Contrast = clip.IsColorAdjustBypassed ? 0.0 : clip.Contrast,
            Saturation = clip.IsColorAdjustBypassed ? 0.0 : clip.Saturation,
            Gamma = clip.IsColorAdjustBypassed ? 0.0 : clip.Gamma,
            Highlights = clip.IsColorAdjustBypassed ? 0.0 : clip.Highlights,
            Midtones = clip.IsColorAdjustBypassed ? 0.0 : clip.Midtones,
            Shadows = clip.IsColorAdjustBypassed ? 0.0 : clip.Shadows,
            Temperature = clip.IsColorAdjustBypassed ? 0.0 : clip.Temperature,
            Tint = clip.IsColorAdjustBypassed ? 0.0 : clip.Tint,
            Hue = clip.IsColorAdjustBypassed ? 0.0 : clip.Hue,
            Vibrance = clip.IsColorAdjustBypassed ? 0.0 : clip.Vibrance,
            InvertColors = !clip.IsColorAdjustBypassed && clip.InvertColors,
            Whites = clip.IsColorAdjustBypassed ? 0.0 : clip.Whites,
            Blacks = clip.IsColorAdjustBypassed ? 0.0 : clip.Blacks,
            LiftHue = clip.IsColorAdjustBypassed ? 0.0 : clip.LiftHue,
            LiftSaturation = clip.IsColorAdjustBypassed ? 0.0 : clip.LiftSaturation,
            LiftLuminance = clip.IsColorAdjustBypassed ? 0.0 : clip.LiftLuminance,
            GammaHue = clip.IsColorAdjustBypassed ? 0.0 : clip.GammaHue,
            GammaSaturation = clip.IsColorAdjustBypassed ? 0.0 : clip.GammaSaturation,
            GammaLuminance = clip.IsColorAdjustBypassed ? 0.0 : clip.GammaLuminance,
            GainHue = clip.IsColorAdjustBypassed ? 0.0 : clip.GainHue,
            GainSaturation = clip.IsColorAdjustBypassed ? 0.0 : clip.GainSaturation,
            GainLuminance = clip.IsColorAdjustBypassed ? 0.0 : clip.GainLuminance,
            OffsetHue = clip.IsColorAdjustBypassed ? 0.0 : clip.OffsetHue,
            OffsetSaturation = clip.IsColorAdjustBypassed ? 0.0 : clip.OffsetSaturation,
            OffsetLuminance = clip.IsColorAdjustBypassed ? 0.0 : clip.OffsetLuminance,
            LevelsBlackPoint = clip.IsColorAdjustBypassed ? 0.0 : clip.LevelsBlackPoint,
            LevelsMidpoint = clip.IsColorAdjustBypassed ? 1.0 : clip.LevelsMidpoint,
            LevelsWhitePoint = clip.IsColorAdjustBypassed ? 255 : clip.LevelsWhitePoint,
            LevelsOutputBlack = clip.IsColorAdjustBypassed ? 0.0 : clip.LevelsOutputBlack,
            LevelsOutputWhite = clip.IsColorAdjustBypassed ? 255 : clip.LevelsOutputWhite,
            ColorBalanceRed = clip.IsColorAdjustBypassed ? 0.0 : clip.ColorBalanceRed,
            ColorBalanceGreen = clip.IsColorAdjustBypassed ? 0.0 : clip.ColorBalanceGreen,
            ColorBalanceBlue = clip.IsColorAdjustBypassed ? 0.0 : clip.ColorBalanceBlue,
            CurvesShadows = clip.IsColorAdjustBypassed ? 25.0 : clip.CurvesShadows,
            CurvesMidtones = clip.IsColorAdjustBypassed ? 50.0 : clip.CurvesMidtones,
            CurvesHighlights = clip.IsColorAdjustBypassed ? 75.0 : clip.CurvesHighlights,
            ColorizeHue = clip.IsColorAdjustBypassed ? 180.0 : clip.ColorizeHue,
            ColorizeSaturation = clip.IsColorAdjustBypassed ? 50.0 : clip.ColorizeSaturation,
            ColorizeAmount = clip.IsColorAdjustBypassed ? 0.0 : clip.ColorizeAmount,
            Grayscale = clip.IsColorAdjustBypassed ? 0.0 : clip.Grayscale,
            Sepia = clip.IsColorAdjustBypassed ? 0.0 : clip.Sepia,
            CreativeLook = clip.IsColorAdjustBypassed ? Constants.CreativeLooks.None : clip.CreativeLook,
            CreativeLookIntensity = clip.IsColorAdjustBypassed ? 100 : clip.CreativeLookIntensity,
            LutPath = clip.IsColorAdjustBypassed ? null : clip.LutPath,
            SelectiveCenterHues = clip.IsColorAdjustBypassed ? null : Enumerable.Range(0, 8).Select(i => clip.GetSelectiveCenterHue(i)).ToArray(),
            SelectiveHues = clip.IsColorAdjustBypassed ? null : Enumerable.Range(0, 8).Select(i => clip.GetSelectiveHue(i)).ToArray(),
            SelectiveSats = clip.IsColorAdjustBypassed ? null : Enumerable.Range(0, 8).Select(i => clip.GetSelectiveSat(i)).ToArray(),
            SelectiveLums = clip.IsColorAdjustBypassed ? null : Enumerable.Range(0, 8).Select(i => clip.GetSelectiveLum(i)).ToArray(),
            SelectiveRanges = clip.IsColorAdjustBypassed ? null : Enumerable.Range(0, 8).Select(i => clip.GetSelectiveRange(i)).ToArray(),
            SelectiveShades = clip.IsColorAdjustBypassed ? null : Enumerable.Range(0, 8).Select(i => clip.GetSelectiveShade(i)).ToArray(),
            SelectiveSmooths = clip.IsColorAdjustBypassed ? null : Enumerable.Range(0, 8).Select(i => clip.GetSelectiveSmooth(i)).ToArray(),

            // Filter stage reads from here
            Filter = effectiveFilter,
            Effects = clip.Effects?.Where(e => e != null).ToList() ?? new(),
            IsTransformBeforeMask = transformBeforeMask,
            HasPostTransformEffects = hasPostTransformEffects,

            // Keyframe animation track (Motion page keyframes)
            MotionTrack = clip.MotionTrack?.Clone(),
            Space3DTrack = clip.Space3DTrack?.Clone(),
            // Crop keyframe animation track
            CropTrack = clip.CropTrack?.Clone(),

            // Crop stage reads from here
            CropLeft = cropLeft,
            CropTop = cropTop,
            CropRight = cropRight,
            CropBottom = cropBottom,
            CropCornerRadius = cropCornerRadius,
            CropRotation = cropRotation,

            // Graphic data
            GraphicData = clip.GraphicData,

            MotionScaleExpr = motionScaleExpr,
            MotionShiftXExpr = motionShiftXExpr,
            MotionShiftYExpr = motionShiftYExpr,
            MotionRotationExpr = motionRotationExpr,
            MotionRotationXExpr = motionRotationXExpr,
            MotionRotationYExpr = motionRotationYExpr,
            MotionScaleZExpr = motionScaleZExpr,
        };
    }
}
