/*
 * Copies the editable settings of a timeline clip into a standalone object and later writes them
 * back onto a clip, so an earlier or later clip state can be restored. Capture reads the clip's
 * scalar properties directly, copies each keyframe track into a list of cloned keyframes, samples
 * eight selective-color slots per channel, and clones the graphic data and effects. Apply goes the
 * other way: it rebuilds each keyframe track from the stored lists, removes a track when its list
 * is null, replaces several zero or too-small values with fallbacks, and writes collections back
 * as new instances. The snapshot keeps no reference to the clip between the two calls. Apply
 * clones the stored data again on every call instead of handing over its own lists or objects, so
 * the same snapshot can be applied more than once.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using WelvoVan.Models;

namespace WelvoVan.Services;

/// <summary>
/// Deep copy of a timeline clip's editable state — used as the "before"/"after"
/// payload of <see cref="ClipChangeAction"/>. <see cref="Apply"/> restores the
/// captured state onto a clip wholesale.
/// </summary>
public class ClipSnapshot
{
    /// <summary>
    /// Most transform fields from here to IsCropBeforeTransform are copied directly in both
    /// directions. BlendMode gets a null fallback, and ScaleX and ScaleY are only written back when
    /// IsUniformScale is false.
    /// </summary>
    public double PositionX { get; set; }
    public double PositionY { get; set; }
    public double CenterPointX { get; set; }
    public double CenterPointY { get; set; }
    /// <summary>
    /// Scale and the per-axis scales default to 1.0, so a snapshot created with new rather than
    /// Capture describes an unscaled clip.
    /// </summary>
    public double Scale { get; set; } = 1.0;
    public double ScaleX { get; set; } = 1.0;
    public double ScaleY { get; set; } = 1.0;
    /// <summary>
    /// When true, Apply skips ScaleX and ScaleY entirely, so their captured values only matter for
    /// non-uniform clips.
    /// </summary>
    public bool IsUniformScale { get; set; } = true;
    public double ScaleZ { get; set; } = 1.0;

    public double Opacity { get; set; } = 1.0;
    /// <summary>
    /// Capture replaces a null clip value with Normal, so this is not null after Capture. Apply
    /// repeats that fallback in case the property was set to null later.
    /// </summary>
    public string BlendMode { get; set; } = "Normal";
    public double Rotation { get; set; }
    public double RotationX { get; set; }
    public double RotationY { get; set; }
    public double RotationZ { get; set; }
    public double PositionZ { get; set; }
    public bool IsFlippedHorizontally { get; set; }
    public bool IsFlippedVertically { get; set; }
    public bool IsTransformBypassed { get; set; }
    public bool IsColorAdjustBypassed { get; set; }
    public bool IsCropBeforeTransform { get; set; }

    /// <summary>Snapshot of the clip's motion keyframes (clone deep).</summary>
    public List<MotionKeyframe>? MotionKeyframes { get; set; }
    /// <summary>Whether the MotionTrack is enabled.</summary>
    public bool MotionTrackEnabled { get; set; } = true;
    /// <summary>Whether this clip's motion keys are frozen.</summary>
    public bool MotionKeysFrozen { get; set; }
    /// <summary>Remembered motion preset name.</summary>
    public string? MotionPresetName { get; set; }
    /// <summary>Id of the clip this clip modifies.</summary>
    public System.Guid? ModifiesClipId { get; set; }

    /// <summary>Snapshot of the clip's crop keyframes if it has a CropTrack.</summary>
    public List<CropKeyframe>? CropKeyframes { get; set; }
    /// <summary>Whether the CropTrack is enabled.</summary>
    public bool CropTrackEnabled { get; set; } = true;

    /// <summary>
    /// Static crop edges and shape values are kept alongside CropKeyframes, and Apply writes them
    /// back whether or not a crop track exists.
    /// </summary>
    public double CropLeft { get; set; }
    public double CropTop { get; set; }
    public double CropRight { get; set; }
    public double CropBottom { get; set; }
    public double CropCornerRadius { get; set; }
    public double CropRotation { get; set; }
    public double CropFeather { get; set; }

    /// <summary>Snapshot of the clip's camera keyframes (clone deep).</summary>
    public List<CameraKeyframe>? CameraKeyframes { get; set; }
    /// <summary>Whether the CameraTrack is enabled.</summary>
    public bool CameraTrackEnabled { get; set; } = true;

    /// <summary>Snapshot of the clip's deform keyframes.</summary>
    public List<DeformKeyframe>? DeformKeyframes { get; set; }
    /// <summary>Whether the DeformTrack is enabled.</summary>
    public bool DeformTrackEnabled { get; set; } = true;

    /// <summary>Copy of the clip's Space3D keyframe track (keys and enabled flag).</summary>
    public Space3DKeyframeTrack? Space3DTrack { get; set; }

    /// <summary>
    /// Space3D values are written back as stored, except the two range limits, which fall back to
    /// 5000.0 when they are 10.0 or less.
    /// </summary>
    public bool IsSpace3D { get; set; }
    public double Space3DDepth { get; set; }
    /// <summary>
    /// This default matches Apply's fallback, so an untouched snapshot restores the same limit
    /// either way.
    /// </summary>
    public double Space3DDepthRangeLimit { get; set; } = 5000.0;
    public double Space3DScale { get; set; } = 1.0;
    public double Space3DPosX { get; set; }
    public double Space3DPosY { get; set; }
    public double Space3DPosZ { get; set; }
    public double Space3DPosZRangeLimit { get; set; } = 5000.0;
    public double Space3DRotationX { get; set; }
    public double Space3DRotationY { get; set; }
    public double Space3DRotationZ { get; set; }

    public double CameraPosX { get; set; }
    /// <summary>
    /// CameraPosY, focal length, FOV and focus distance have nonzero defaults. Apply gives a
    /// fallback only to the focal length and the three position range limits, so a stored CameraFov
    /// of zero is restored as zero.
    /// </summary>
    public double CameraPosY { get; set; } = 800.0;
    public double CameraPosZ { get; set; }
    public double CameraPosXRangeLimit { get; set; } = 5000.0;
    public double CameraPosYRangeLimit { get; set; } = 5000.0;
    public double CameraPosZRangeLimit { get; set; } = 5000.0;
    public double CameraPitch { get; set; }
    public double CameraYaw { get; set; }
    public double CameraRoll { get; set; }
    public double ScenePitch { get; set; }
    public double SceneYaw { get; set; }
    public double SceneRoll { get; set; }
    public double CameraAnchorPoint { get; set; }
    public double CameraFocalLength { get; set; } = 50.0;
    public double CameraFov { get; set; } = 60.0;
    public bool CameraAutoCenter { get; set; } = true;
    public bool CameraDofEnabled { get; set; }
    public double CameraFocusDistance { get; set; } = 800.0;
    public double CameraBlurAmount { get; set; }
    public bool CameraApertureChangeBlur { get; set; }
    public bool CameraApertureChangeLight { get; set; }
    public bool IsFocusOnTargetObject { get; set; }
    public System.Guid? CameraFocusTargetId { get; set; }

    /// <summary>
    /// Playback, timing and audio fields. Duration is restored along with StartTime further down,
    /// so applying a snapshot can also move or resize the clip on the timeline.
    /// </summary>
    public double Speed { get; set; } = 1.0;
    public bool IsReversed { get; set; }
    public System.TimeSpan Duration { get; set; }
    public double Volume { get; set; } = 1.0;
    public double Pan { get; set; }
    public System.TimeSpan FadeInDuration { get; set; }
    public System.TimeSpan FadeOutDuration { get; set; }
    /// <summary>
    /// Unlike BlendMode, a null Filter is captured and restored as null. The None default only
    /// applies to snapshots not filled by Capture.
    /// </summary>
    public string Filter { get; set; } = "None";

    // Color correction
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
    /// The midpoint, white point and output white defaults match Apply's fallbacks. The black point
    /// and output black default to zero and are restored without a guard.
    /// </summary>
    public double LevelsMidpoint { get; set; } = 1.0;
    public double LevelsWhitePoint { get; set; } = 255.0;
    public double LevelsOutputBlack { get; set; }
    public double LevelsOutputWhite { get; set; } = 255.0;
    public double ColorBalanceRed { get; set; }
    public double ColorBalanceGreen { get; set; }
    public double ColorBalanceBlue { get; set; }
    /// <summary>
    /// The three curve points default to 25, 50 and 75. Apply substitutes the same values when the
    /// stored value is zero or negative.
    /// </summary>
    public double CurvesShadows { get; set; } = 25.0;
    public double CurvesMidtones { get; set; } = 50.0;
    public double CurvesHighlights { get; set; } = 75.0;
    /// <summary>
    /// Colorize hue and saturation have nonzero defaults but no fallback in Apply, so a stored zero
    /// is restored as zero.
    /// </summary>
    public double ColorizeHue { get; set; } = 180.0;
    public double ColorizeSaturation { get; set; } = 50.0;
    public double ColorizeAmount { get; set; }
    public double Grayscale { get; set; }
    public double Sepia { get; set; }
    public string CreativeLook { get; set; } = "None";
    public double CreativeLookIntensity { get; set; } = 100.0;
    public string? LutPath { get; set; }

    /// <summary>
    /// Each array holds one value per selective-color slot, indices 0 to 7, read through the clip's
    /// getters in Capture. They stay null only on snapshots filled without Capture.
    /// </summary>
    public double[]? SelectiveHues { get; set; }
    public double[]? SelectiveSats { get; set; }
    public double[]? SelectiveLums { get; set; }
    public double[]? SelectiveRanges { get; set; }
    public double[]? SelectiveShades { get; set; }
    public double[]? SelectiveSmooths { get; set; }

    public bool IsVideoMuted { get; set; }
    public bool IsAudioMuted { get; set; }
    public bool IsLocked { get; set; }
    public System.Guid? GroupId { get; set; }
    public System.TimeSpan StartTime { get; set; }
    public System.TimeSpan SourceStartTime { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ColorHex { get; set; } = string.Empty;
    public int ZIndex { get; set; }
    public double SourceRotation { get; set; }
    /// <summary>
    /// Starts as an empty list so a default-constructed snapshot has ids to restore. Apply still
    /// guards against null.
    /// </summary>
    public List<System.Guid> ChildLayerIds { get; set; } = new List<System.Guid>();
    public string? Space3DGroupColor { get; set; }
    public System.Guid? Space3DParentId { get; set; }

    /// <summary>
    /// Holds the value returned by Clone in Capture, not the clip's own instance.
    /// </summary>
    public GraphicClipData? GraphicData { get; set; }

    /// <summary>
    /// Transition and easing names are plain strings, copied in both directions with no validation
    /// or null fallback.
    /// </summary>
    public string FadeInTransition { get; set; } = "Normal";
    public string FadeOutTransition { get; set; } = "Normal";
    public string CrossfadeTransition { get; set; } = "Normal";
    public string FadeInEasing { get; set; } = "Linear";
    public string FadeOutEasing { get; set; } = "Linear";
    public string CrossfadeEasing { get; set; } = "Linear";
    public string HeadCrossfadeTransition { get; set; } = "Normal";
    public string TailCrossfadeTransition { get; set; } = "Normal";
    public string HeadCrossfadeEasing { get; set; } = "Linear";
    public string TailCrossfadeEasing { get; set; } = "Linear";

    /// <summary>Snapshot of the clip's effects (deep copy).</summary>
    public List<ClipEffect>? Effects { get; set; }

    /// <summary>
    /// Reads every value from the clip and copies each collection, so the result shares no list,
    /// array or track object with the clip.
    /// </summary>
    public static ClipSnapshot Capture(TimelineClip clip)
    {
        // The object initializer covers the transform block and the remaining fields are assigned
        // one by one below; the split does not change the result.
        var snap = new ClipSnapshot
        {
            PositionX = clip.PositionX, PositionY = clip.PositionY,
            CenterPointX = clip.CenterPointX, CenterPointY = clip.CenterPointY,
            Scale = clip.Scale, ScaleX = clip.ScaleX, ScaleY = clip.ScaleY,
            IsUniformScale = clip.IsUniformScale, IsCropBeforeTransform = clip.IsCropBeforeTransform,
            Rotation = clip.Rotation, RotationX = clip.RotationX, RotationY = clip.RotationY, RotationZ = clip.RotationZ,
            PositionZ = clip.PositionZ, ScaleZ = clip.ScaleZ,
            IsFlippedHorizontally = clip.IsFlippedHorizontally, IsFlippedVertically = clip.IsFlippedVertically,
            Opacity = clip.Opacity, BlendMode = clip.BlendMode ?? "Normal",
        };
        snap.IsTransformBypassed = clip.IsTransformBypassed;
        snap.IsColorAdjustBypassed = clip.IsColorAdjustBypassed;
        // A clip without a motion track yields null, while a track with no keys yields an empty
        // list. Apply keeps that distinction: it removes the track for null and creates an empty
        // track for an empty list.
        snap.MotionKeyframes = clip.MotionTrack?.ToList()?.Select(k => k.Clone()).ToList();
        snap.CropKeyframes = clip.CropTrack?.ToList()?.Select(k => k.Clone()).ToList();
        // With no crop track, the enabled flag is recorded as true to match the field default.
        // Apply ignores it in that case because the keyframe list is null.
        snap.CropTrackEnabled = clip.CropTrack?.Enabled ?? true;
        snap.CropLeft = clip.CropLeft;
        snap.CropTop = clip.CropTop;
        snap.CropRight = clip.CropRight;
        snap.CropBottom = clip.CropBottom;
        snap.CropCornerRadius = clip.CropCornerRadius;
        snap.CropRotation = clip.CropRotation;
        snap.CropFeather = clip.CropFeather;
        snap.CameraKeyframes = clip.CameraTrack?.ToList()?.Select(k => k.Clone()).ToList();
        snap.CameraTrackEnabled = clip.CameraTrack?.Enabled ?? true;
        snap.DeformKeyframes = clip.DeformTrack?.ToList()?.Select(k => k.Clone()).ToList();
        snap.DeformTrackEnabled = clip.DeformTrack?.Enabled ?? true;
        // The whole track is copied via Clone rather than as a keyframe list, so its enabled flag
        // travels inside the clone instead of in a separate field.
        snap.Space3DTrack = clip.Space3DTrack?.Clone();

        snap.IsSpace3D = clip.IsSpace3D;
        snap.Space3DDepth = clip.Space3DDepth;
        snap.Space3DDepthRangeLimit = clip.Space3DDepthRangeLimit;
        snap.Space3DScale = clip.Space3DScale;
        snap.Space3DPosX = clip.Space3DPosX;
        snap.Space3DPosY = clip.Space3DPosY;
        snap.Space3DPosZ = clip.Space3DPosZ;
        snap.Space3DPosZRangeLimit = clip.Space3DPosZRangeLimit;
        snap.Space3DRotationX = clip.Space3DRotationX;
        snap.Space3DRotationY = clip.Space3DRotationY;
        snap.Space3DRotationZ = clip.Space3DRotationZ;

        snap.CameraPosX = clip.CameraPosX;
        snap.CameraPosY = clip.CameraPosY;
        snap.CameraPosZ = clip.CameraPosZ;
        snap.CameraPosXRangeLimit = clip.CameraPosXRangeLimit;
        snap.CameraPosYRangeLimit = clip.CameraPosYRangeLimit;
        snap.CameraPosZRangeLimit = clip.CameraPosZRangeLimit;
        snap.CameraPitch = clip.CameraPitch;
        snap.CameraYaw = clip.CameraYaw;
        snap.CameraRoll = clip.CameraRoll;
        snap.ScenePitch = clip.ScenePitch;
        snap.SceneYaw = clip.SceneYaw;
        snap.SceneRoll = clip.SceneRoll;
        snap.CameraAnchorPoint = clip.CameraAnchorPoint;
        snap.CameraFocalLength = clip.CameraFocalLength;
        snap.CameraFov = clip.CameraFov;
        snap.CameraAutoCenter = clip.CameraAutoCenter;
        snap.CameraDofEnabled = clip.CameraDofEnabled;
        snap.CameraFocusDistance = clip.CameraFocusDistance;
        snap.CameraBlurAmount = clip.CameraBlurAmount;
        snap.CameraApertureChangeBlur = clip.CameraApertureChangeBlur;
        snap.CameraApertureChangeLight = clip.CameraApertureChangeLight;
        snap.IsFocusOnTargetObject = clip.IsFocusOnTargetObject;
        snap.CameraFocusTargetId = clip.CameraFocusTargetId;
        // In Apply this flag reaches the clip only through LoadFrom when the motion track is
        // rebuilt. It has no effect when the clip had no motion track.
        snap.MotionTrackEnabled = clip.MotionTrack?.Enabled ?? true;
        snap.MotionKeysFrozen = clip.IsMotionKeysFrozen;
        snap.MotionPresetName = clip.MotionPresetName;
        snap.ModifiesClipId = clip.ModifiesClipId;
        snap.Speed = clip.Speed; snap.IsReversed = clip.IsReversed; snap.Duration = clip.Duration;
        snap.Volume = clip.Volume; snap.Pan = clip.Pan;
        snap.FadeInDuration = clip.FadeInDuration; snap.FadeOutDuration = clip.FadeOutDuration;
        snap.Filter = clip.Filter;
        snap.Exposure = clip.Exposure; snap.Brightness = clip.Brightness; snap.Contrast = clip.Contrast;
        snap.Saturation = clip.Saturation; snap.Gamma = clip.Gamma; snap.Highlights = clip.Highlights;
        snap.Midtones = clip.Midtones; snap.Shadows = clip.Shadows; snap.Temperature = clip.Temperature;
        snap.Tint = clip.Tint; snap.Hue = clip.Hue; snap.Vibrance = clip.Vibrance;
        snap.InvertColors = clip.InvertColors; snap.Whites = clip.Whites; snap.Blacks = clip.Blacks;
        snap.LiftHue = clip.LiftHue; snap.LiftSaturation = clip.LiftSaturation; snap.LiftLuminance = clip.LiftLuminance;
        snap.GammaHue = clip.GammaHue; snap.GammaSaturation = clip.GammaSaturation; snap.GammaLuminance = clip.GammaLuminance;
        snap.GainHue = clip.GainHue; snap.GainSaturation = clip.GainSaturation; snap.GainLuminance = clip.GainLuminance;
        snap.OffsetHue = clip.OffsetHue; snap.OffsetSaturation = clip.OffsetSaturation; snap.OffsetLuminance = clip.OffsetLuminance;
        snap.LevelsBlackPoint = clip.LevelsBlackPoint; snap.LevelsMidpoint = clip.LevelsMidpoint;
        snap.LevelsWhitePoint = clip.LevelsWhitePoint; snap.LevelsOutputBlack = clip.LevelsOutputBlack;
        snap.LevelsOutputWhite = clip.LevelsOutputWhite;
        snap.ColorBalanceRed = clip.ColorBalanceRed; snap.ColorBalanceGreen = clip.ColorBalanceGreen;
        snap.ColorBalanceBlue = clip.ColorBalanceBlue;
        snap.CurvesShadows = clip.CurvesShadows; snap.CurvesMidtones = clip.CurvesMidtones;
        snap.CurvesHighlights = clip.CurvesHighlights;
        snap.ColorizeHue = clip.ColorizeHue; snap.ColorizeSaturation = clip.ColorizeSaturation;
        snap.ColorizeAmount = clip.ColorizeAmount;
        snap.Grayscale = clip.Grayscale; snap.Sepia = clip.Sepia;
        snap.CreativeLook = clip.CreativeLook; snap.CreativeLookIntensity = clip.CreativeLookIntensity;
        snap.LutPath = clip.LutPath;
        // Exactly eight slots, 0 through 7, are sampled for each selective channel without
        // consulting the clip. Arrays produced here therefore always satisfy Apply's Min(8,
        // Length) bound in full.
        snap.SelectiveHues = Enumerable.Range(0, 8).Select(i => clip.GetSelectiveHue(i)).ToArray();
        snap.SelectiveSats = Enumerable.Range(0, 8).Select(i => clip.GetSelectiveSat(i)).ToArray();
        snap.SelectiveLums = Enumerable.Range(0, 8).Select(i => clip.GetSelectiveLum(i)).ToArray();
        snap.SelectiveRanges = Enumerable.Range(0, 8).Select(i => clip.GetSelectiveRange(i)).ToArray();
        snap.SelectiveShades = Enumerable.Range(0, 8).Select(i => clip.GetSelectiveShade(i)).ToArray();
        snap.SelectiveSmooths = Enumerable.Range(0, 8).Select(i => clip.GetSelectiveSmooth(i)).ToArray();
        snap.IsVideoMuted = clip.IsVideoMuted;
        snap.IsAudioMuted = clip.IsAudioMuted;
        snap.IsLocked = clip.IsLocked;
        snap.GroupId = clip.GroupId;
        snap.StartTime = clip.StartTime;
        snap.SourceStartTime = clip.SourceStartTime;
        snap.Name = clip.Name;
        snap.ColorHex = clip.ColorHex;
        snap.ZIndex = clip.ZIndex;
        snap.SourceRotation = clip.SourceRotation;
        // ToList copies the ids, so later changes to the clip's collection do not alter the
        // snapshot. A null collection becomes an empty list.
        snap.ChildLayerIds = clip.ChildLayerIds?.ToList() ?? new List<System.Guid>();
        snap.Space3DGroupColor = clip.Space3DGroupColor;
        snap.Space3DParentId = clip.Space3DParentId;
        snap.FadeInTransition = clip.FadeInTransition;
        snap.FadeOutTransition = clip.FadeOutTransition;
        snap.CrossfadeTransition = clip.CrossfadeTransition;
        snap.HeadCrossfadeTransition = clip.HeadCrossfadeTransition;
        snap.TailCrossfadeTransition = clip.TailCrossfadeTransition;
        snap.HeadCrossfadeEasing = clip.HeadCrossfadeEasing;
        snap.TailCrossfadeEasing = clip.TailCrossfadeEasing;
        snap.FadeInEasing = clip.FadeInEasing;
        snap.FadeOutEasing = clip.FadeOutEasing;
        snap.CrossfadeEasing = clip.CrossfadeEasing;
        snap.GraphicData = clip.GraphicData?.Clone();
        // A clip with null Effects produces null here. Apply turns a null list into an empty
        // collection, so capturing and then applying replaces null with empty.
        snap.Effects = clip.Effects?.Select(e => e.Clone()).ToList();
        return snap;
    }

    /// <summary>
    /// Overwrites the clip in a fixed order: transform, keyframe tracks, Space3D and camera,
    /// playback and color, selective color, layout, transitions, then graphic data and effects. It
    /// finishes with NotifyEffectsChanged. Each track and collection is rebuilt from fresh clones,
    /// so applying again later gives the same result.
    /// </summary>
    public void Apply(TimelineClip clip)
    {
        clip.PositionX = PositionX; clip.PositionY = PositionY;
        clip.CenterPointX = CenterPointX; clip.CenterPointY = CenterPointY;
        // Uniform scale is applied first; the per-axis scale follows afterwards
        // to preserve the captured non-uniform state.
        clip.IsUniformScale = IsUniformScale;
        clip.IsCropBeforeTransform = IsCropBeforeTransform;
        clip.Scale = Scale;
        // In uniform mode the captured per-axis values are skipped. For example, a snapshot with
        // IsUniformScale true, Scale 2 and ScaleX 3 writes only Scale 2.
        if (!IsUniformScale)
        {
            clip.ScaleX = ScaleX; clip.ScaleY = ScaleY;
        }
        clip.Rotation = Rotation; clip.RotationX = RotationX; clip.RotationY = RotationY; clip.RotationZ = RotationZ;
        clip.PositionZ = PositionZ; clip.ScaleZ = ScaleZ;
        clip.IsFlippedHorizontally = IsFlippedHorizontally; clip.IsFlippedVertically = IsFlippedVertically;
        clip.Opacity = Opacity; clip.BlendMode = BlendMode ?? "Normal";
        clip.IsTransformBypassed = IsTransformBypassed;
        clip.IsColorAdjustBypassed = IsColorAdjustBypassed;

        // A null list means the clip had no motion track at capture, so the clip's current track
        // is removed rather than kept. Otherwise a new track is filled with clones, so the stored
        // list is never shared with the clip.
        if (MotionKeyframes != null)
        {
            var newTrack = new MotionKeyframeTrack();
            // The enabled flag goes in through LoadFrom together with the keys. It is never
            // applied when the stored list is null.
            newTrack.LoadFrom(MotionKeyframes.Select(k => k.Clone()), MotionTrackEnabled);
            clip.MotionTrack = newTrack;
        }
        else
        {
            clip.MotionTrack = null;
        }
        clip.IsMotionKeysFrozen = MotionKeysFrozen;
        // The stored preset name goes through SetMotionPresetName even when it is null, so a
        // snapshot without a name clears any name the clip now has.
        clip.SetMotionPresetName(MotionPresetName);
        clip.ModifiesClipId = ModifiesClipId;

        // Same rebuild-or-remove rule as the motion track. The static crop values below are
        // written whichever branch runs.
        if (CropKeyframes != null)
        {
            var newTrack = new CropKeyframeTrack();
            newTrack.LoadFrom(CropKeyframes.Select(k => k.Clone()), CropTrackEnabled);
            clip.CropTrack = newTrack;
        }
        else
        {
            clip.CropTrack = null;
        }
        clip.CropLeft = CropLeft;
        clip.CropTop = CropTop;
        clip.CropRight = CropRight;
        clip.CropBottom = CropBottom;
        clip.CropCornerRadius = CropCornerRadius;
        clip.CropRotation = CropRotation;
        clip.CropFeather = CropFeather;

        // Camera keyframes follow the same rule. A null list removes the clip's camera track, and
        // the scalar camera values further down are restored regardless.
        if (CameraKeyframes != null)
        {
            var newTrack = new CameraKeyframeTrack();
            newTrack.LoadFrom(CameraKeyframes.Select(k => k.Clone()), CameraTrackEnabled);
            clip.CameraTrack = newTrack;
        }
        else
        {
            clip.CameraTrack = null;
        }

        // Deform keyframes follow the same rule, with DeformTrackEnabled passed through LoadFrom.
        if (DeformKeyframes != null)
        {
            var newTrack = new DeformKeyframeTrack();
            newTrack.LoadFrom(DeformKeyframes.Select(k => k.Clone()), DeformTrackEnabled);
            clip.DeformTrack = newTrack;
        }
        else
        {
            clip.DeformTrack = null;
        }
        // Same null-means-no-track rule; the track is cloned so the snapshot stays independent.
        clip.Space3DTrack = Space3DTrack?.Clone();

        clip.IsSpace3D = IsSpace3D;
        clip.Space3DDepth = Space3DDepth;
        // Stored limits of 10.0 or less are replaced with 5000.0. A stored 0 or 10 restores 5000,
        // while 10.5 is kept.
        clip.Space3DDepthRangeLimit = Space3DDepthRangeLimit > 10.0 ? Space3DDepthRangeLimit : 5000.0;
        clip.Space3DScale = Space3DScale;
        clip.Space3DPosX = Space3DPosX;
        clip.Space3DPosY = Space3DPosY;
        clip.Space3DPosZ = Space3DPosZ;
        clip.Space3DPosZRangeLimit = Space3DPosZRangeLimit > 10.0 ? Space3DPosZRangeLimit : 5000.0;
        clip.Space3DRotationX = Space3DRotationX;
        clip.Space3DRotationY = Space3DRotationY;
        clip.Space3DRotationZ = Space3DRotationZ;

        clip.CameraPosX = CameraPosX;
        clip.CameraPosY = CameraPosY;
        clip.CameraPosZ = CameraPosZ;
        // The same 10.0 threshold applies to each of the three camera position limits, and each
        // falls back to 5000.0 on its own.
        clip.CameraPosXRangeLimit = CameraPosXRangeLimit > 10.0 ? CameraPosXRangeLimit : 5000.0;
        clip.CameraPosYRangeLimit = CameraPosYRangeLimit > 10.0 ? CameraPosYRangeLimit : 5000.0;
        clip.CameraPosZRangeLimit = CameraPosZRangeLimit > 10.0 ? CameraPosZRangeLimit : 5000.0;
        clip.CameraPitch = CameraPitch;
        clip.CameraYaw = CameraYaw;
        clip.CameraRoll = CameraRoll;
        clip.ScenePitch = ScenePitch;
        clip.SceneYaw = SceneYaw;
        clip.SceneRoll = SceneRoll;
        clip.CameraAnchorPoint = CameraAnchorPoint;
        // A zero or negative focal length falls back to 50.0. The FOV on the next line has no such
        // guard.
        clip.CameraFocalLength = CameraFocalLength > 0.0 ? CameraFocalLength : 50.0;
        clip.CameraFov = CameraFov;
        clip.CameraAutoCenter = CameraAutoCenter;
        clip.CameraDofEnabled = CameraDofEnabled;
        clip.CameraFocusDistance = CameraFocusDistance;
        clip.CameraBlurAmount = CameraBlurAmount;
        clip.CameraApertureChangeBlur = CameraApertureChangeBlur;
        clip.CameraApertureChangeLight = CameraApertureChangeLight;
        clip.IsFocusOnTargetObject = IsFocusOnTargetObject;
        clip.CameraFocusTargetId = CameraFocusTargetId;

        clip.Speed = Speed; clip.IsReversed = IsReversed; clip.Duration = Duration;
        clip.Volume = Volume; clip.Pan = Pan;
        clip.FadeInDuration = FadeInDuration; clip.FadeOutDuration = FadeOutDuration;
        clip.Filter = Filter;
        clip.Exposure = Exposure; clip.Brightness = Brightness; clip.Contrast = Contrast;
        clip.Saturation = Saturation; clip.Gamma = Gamma; clip.Highlights = Highlights;
        clip.Midtones = Midtones; clip.Shadows = Shadows; clip.Temperature = Temperature;
        clip.Tint = Tint; clip.Hue = Hue; clip.Vibrance = Vibrance;
        clip.InvertColors = InvertColors; clip.Whites = Whites; clip.Blacks = Blacks;
        clip.LiftHue = LiftHue; clip.LiftSaturation = LiftSaturation; clip.LiftLuminance = LiftLuminance;
        clip.GammaHue = GammaHue; clip.GammaSaturation = GammaSaturation; clip.GammaLuminance = GammaLuminance;
        clip.GainHue = GainHue; clip.GainSaturation = GainSaturation; clip.GainLuminance = GainLuminance;
        clip.OffsetHue = OffsetHue; clip.OffsetSaturation = OffsetSaturation; clip.OffsetLuminance = OffsetLuminance;
        clip.LevelsBlackPoint = LevelsBlackPoint;
        // Midpoint, white point and output white fall back to 1.0, 255.0 and 255.0 when the stored
        // value is zero or negative. For example, a stored midpoint of 0 restores 1.0, while the
        // black point above keeps a stored 0.
        clip.LevelsMidpoint = LevelsMidpoint > 0.0 ? LevelsMidpoint : 1.0;
        clip.LevelsWhitePoint = LevelsWhitePoint > 0.0 ? LevelsWhitePoint : 255.0;
        clip.LevelsOutputBlack = LevelsOutputBlack;
        clip.LevelsOutputWhite = LevelsOutputWhite > 0.0 ? LevelsOutputWhite : 255.0;
        clip.ColorBalanceRed = ColorBalanceRed; clip.ColorBalanceGreen = ColorBalanceGreen;
        clip.ColorBalanceBlue = ColorBalanceBlue;
        // The curve points use the same rule, so a stored shadows value of 0 restores 25.0 and a
        // stored 30 is kept.
        clip.CurvesShadows = CurvesShadows > 0.0 ? CurvesShadows : 25.0;
        clip.CurvesMidtones = CurvesMidtones > 0.0 ? CurvesMidtones : 50.0;
        clip.CurvesHighlights = CurvesHighlights > 0.0 ? CurvesHighlights : 75.0;
        clip.ColorizeHue = ColorizeHue; clip.ColorizeSaturation = ColorizeSaturation;
        clip.ColorizeAmount = ColorizeAmount;
        clip.Grayscale = Grayscale; clip.Sepia = Sepia;
        // A null look name becomes None, and an intensity of zero or less becomes 100.0. A look
        // therefore cannot be restored at zero intensity through this path.
        clip.CreativeLook = CreativeLook ?? "None";
        clip.CreativeLookIntensity = CreativeLookIntensity > 0.0 ? CreativeLookIntensity : 100.0;
        clip.LutPath = LutPath;
        // Each loop writes at most eight slots and stops early on a shorter array. A five-element
        // array sets slots 0 to 4 and leaves 5 to 7 at the clip's current values. A null array
        // leaves every slot of that channel untouched.
        if (SelectiveRanges != null)
            for (int i = 0; i < System.Math.Min(8, SelectiveRanges.Length); i++)
                clip.SetSelectiveRange(i, SelectiveRanges[i]);
        if (SelectiveShades != null)
            for (int i = 0; i < System.Math.Min(8, SelectiveShades.Length); i++)
                clip.SetSelectiveShade(i, SelectiveShades[i]);
        if (SelectiveSmooths != null)
            for (int i = 0; i < System.Math.Min(8, SelectiveSmooths.Length); i++)
                clip.SetSelectiveSmooth(i, SelectiveSmooths[i]);
        // Hue, saturation and luminance are restored only when all three arrays exist. The loop
        // length follows the hue array, and saturation or luminance is skipped for any index past
        // the end of its own array.
        if (SelectiveHues != null && SelectiveSats != null && SelectiveLums != null)
        {
            for (int i = 0; i < System.Math.Min(8, SelectiveHues.Length); i++)
            {
                clip.SetSelectiveHue(i, SelectiveHues[i]);
                if (i < SelectiveSats.Length) clip.SetSelectiveSat(i, SelectiveSats[i]);
                if (i < SelectiveLums.Length) clip.SetSelectiveLum(i, SelectiveLums[i]);
            }
        }
        // Restoring StartTime and SourceStartTime here, with Duration above, puts the clip back at
        // its captured timeline position and source offset.
        clip.IsVideoMuted = IsVideoMuted; clip.IsAudioMuted = IsAudioMuted; clip.IsLocked = IsLocked;
        clip.GroupId = GroupId; clip.StartTime = StartTime; clip.SourceStartTime = SourceStartTime;
        clip.Name = Name; clip.ColorHex = ColorHex; clip.ZIndex = ZIndex; clip.SourceRotation = SourceRotation;
        // The clip receives a new collection built from a copy of the stored ids, so the
        // snapshot's own list is never handed over. A null list becomes an empty collection.
        clip.ChildLayerIds = new ObservableCollection<System.Guid>(ChildLayerIds ?? new List<System.Guid>());
        clip.Space3DGroupColor = Space3DGroupColor;
        clip.Space3DParentId = Space3DParentId;
        clip.FadeInTransition = FadeInTransition;
        clip.FadeOutTransition = FadeOutTransition;
        clip.CrossfadeTransition = CrossfadeTransition;
        clip.HeadCrossfadeTransition = HeadCrossfadeTransition;
        clip.TailCrossfadeTransition = TailCrossfadeTransition;
        clip.HeadCrossfadeEasing = HeadCrossfadeEasing;
        clip.TailCrossfadeEasing = TailCrossfadeEasing;
        clip.FadeInEasing = FadeInEasing;
        clip.FadeOutEasing = FadeOutEasing;
        clip.CrossfadeEasing = CrossfadeEasing;
        // Null graphic data clears the clip's graphic data. Otherwise the clip gets a clone and
        // the snapshot keeps its own instance.
        clip.GraphicData = GraphicData?.Clone();
        // Effects are always replaced by a new collection of clones. A null stored list yields an
        // empty collection rather than null.
        clip.Effects = Effects != null
            ? new System.Collections.ObjectModel.ObservableCollection<ClipEffect>(Effects.Select(e => e.Clone()))
            : new System.Collections.ObjectModel.ObservableCollection<ClipEffect>();
        // Called last, after the Effects collection has been swapped and every other field
        // restored.
        clip.NotifyEffectsChanged();
    }
}
