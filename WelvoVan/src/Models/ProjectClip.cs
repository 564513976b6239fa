using System;
using System.Collections.Generic;

namespace WelvoVan.Models
{
    /// <summary>
    /// Represents a single audio/video clip placed within a timeline track.
    /// </summary>
    public class ProjectClip
    {
        /// <summary>
        /// Unique identifier for this clip instance.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Identifier reference to the media asset this clip originated from.
        /// </summary>
        public Guid MediaItemId { get; set; }

        /// <summary>
        /// Display name of the clip on the timeline.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Zero-based index of the track this clip belongs to.
        /// </summary>
        public int TrackIndex { get; set; }

        /// <summary>
        /// Alias of <see cref="TrackIndex"/>.
        /// </summary>
        public int LayerIndex
        {
            // Both names read and write the same backing value, so a serializer that emits both
            // properties writes the index twice. On load, whichever is assigned last wins.
            get => TrackIndex;
            set => TrackIndex = value;
        }

        /// <summary>
        /// The start position of the clip on the timeline.
        /// </summary>
        public TimeSpan StartTime { get; set; }

        /// <summary>
        /// The total duration of the clip on the timeline.
        /// </summary>
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// The starting offset point within the original source media file.
        /// </summary>
        public TimeSpan SourceStartTime { get; set; }

        /// <summary>
        /// Custom color tag hex string (e.g. #FFFF0000) for labeling the clip on the timeline.
        /// </summary>
        public string ColorHex { get; set; } = "#FFE74C3C";

        /// <summary>
        /// Indicates if this clip is the half-clip tail resulting from a split at playhead.
        /// </summary>
        public bool IsSplitTail { get; set; }

        /// <summary>
        /// Indicates if this is an Adjustment/Motion Clip applied over lower tracks (no media stream of its own).
        /// </summary>
        public bool IsAdjustmentClip { get; set; }

        /// <summary>
        /// Ordered child layer IDs forming this Motion Clip's internal stack.
        /// </summary>
        public List<Guid> ChildLayerIds { get; set; } = new();

        #region AE Mode / Motion Graph Properties

        /// <summary>
        /// Position, anchor, scale and rotation default to zero or one. A freshly constructed clip
        /// therefore renders untransformed until these are edited.
        /// </summary>
        public double PositionX { get; set; }
        public double PositionY { get; set; }
        public double CenterPointX { get; set; }
        public double CenterPointY { get; set; }
        /// <summary>
        /// Scale sits alongside the per-axis ScaleX and ScaleY. This model does not keep the three
        /// in step, so code that changes IsUniformScale must reconcile them itself.
        /// </summary>
        public double Scale { get; set; } = 1.0;
        public double ScaleX { get; set; } = 1.0;
        public double ScaleY { get; set; } = 1.0;
        public bool IsUniformScale { get; set; } = true;
        public bool IsCropBeforeTransform { get; set; }
        public double Rotation { get; set; }
        public double SourceRotation { get; set; }
        public double RotationX { get; set; }
        public double RotationY { get; set; }
        public double RotationZ { get; set; }
        public double PositionZ { get; set; }
        public double ScaleZ { get; set; } = 1.0;
        public double Opacity { get; set; } = 1.0;
        public bool IsTransformBypassed { get; set; }
        /// <summary>
        /// The blend mode is stored as a plain name. Renaming a mode the renderer recognises would
        /// leave saved projects carrying the old string.
        /// </summary>
        public string BlendMode { get; set; } = "Normal";

        public bool IsSpace3D { get; set; }
        public double Space3DDepth { get; set; }
        /// <summary>
        /// Each RangeLimit pairs with the value declared just above it and holds that value's
        /// slider span. It is not clamped here: assigning Space3DDepth beyond 5000 is accepted
        /// as-is.
        /// </summary>
        public double Space3DDepthRangeLimit { get; set; } = 5000.0;
        public double Space3DScale { get; set; } = 1.0;
        public double Space3DScaleRangeLimit { get; set; } = 2.0;
        public double Space3DPosX { get; set; }
        /// <summary>
        /// The X span defaults to 1920, unlike the 5000 used by the other positional limits in this
        /// block.
        /// </summary>
        public double Space3DPosXRangeLimit { get; set; } = 1920.0;
        public double Space3DPosY { get; set; }
        public double Space3DPosYRangeLimit { get; set; } = 5000.0;
        public double Space3DPosZ { get; set; }
        public double Space3DPosZRangeLimit { get; set; } = 5000.0;
        public double Space3DRotationX { get; set; }
        public double Space3DRotationXRangeLimit { get; set; } = 360.0;
        public double Space3DRotationY { get; set; }
        public double Space3DRotationYRangeLimit { get; set; } = 360.0;
        public double Space3DRotationZ { get; set; }
        public double Space3DRotationZRangeLimit { get; set; } = 360.0;

        public double CameraPosX { get; set; }
        public double CameraPosXRangeLimit { get; set; } = 5000.0;
        /// <summary>
        /// Camera height defaults to 800, the same number as CameraFocusDistance's default. A new
        /// clip therefore starts focused at the camera's initial height offset.
        /// </summary>
        public double CameraPosY { get; set; } = 800.0;
        public double CameraPosYRangeLimit { get; set; } = 5000.0;
        public double CameraPosZ { get; set; }
        public double CameraPosZRangeLimit { get; set; } = 5000.0;
        public double CameraPitch { get; set; }
        public double CameraYaw { get; set; }
        public double CameraRoll { get; set; }
        public double ScenePitch { get; set; }
        public double SceneYaw { get; set; }
        public double SceneRoll { get; set; }
        public double CameraAnchorPoint { get; set; }
        /// <summary>
        /// Field of view and focal length are stored independently. Nothing in this model derives
        /// one from the other, so editing one leaves the other unchanged.
        /// </summary>
        public double CameraFov { get; set; } = 68.0;
        public double CameraFocalLength { get; set; } = 50.0;
        public bool CameraAutoCenter { get; set; }

        public bool CameraDofEnabled { get; set; }
        public double CameraFocusDistance { get; set; } = 800.0;
        public double CameraBlurAmount { get; set; } = 2.8;
        public bool CameraApertureChangeBlur { get; set; } = true;
        public bool CameraApertureChangeLight { get; set; } = true;
        public bool IsFocusOnTargetObject { get; set; }
        /// <summary>
        /// Null means no focus target. This value is kept even when IsFocusOnTargetObject is false,
        /// so toggling the flag back on restores the previous target.
        /// </summary>
        public Guid? CameraFocusTargetId { get; set; }

        /// <summary>
        /// The null defaults below mean the clip has no 3D group colour, no 3D parent, no group and
        /// no thumbnail.
        /// </summary>
        public string? Space3DGroupColor { get; set; }
        public Guid? Space3DParentId { get; set; }
        public bool IsFlippedHorizontally { get; set; }
        public bool IsFlippedVertically { get; set; }
        /// <summary>
        /// Crop amounts default to zero on every edge, meaning no crop.
        /// </summary>
        public double CropLeft { get; set; }
        public double CropRight { get; set; }
        public double CropTop { get; set; }
        public double CropBottom { get; set; }
        public double CropCornerRadius { get; set; }
        /// <summary>
        /// A Volume and Speed of 1.0 are unity: full level and normal playback rate.
        /// </summary>
        public double Volume { get; set; } = 1.0;
        public double Pan { get; set; }
        public double Speed { get; set; } = 1.0;
        public bool IsReversed { get; set; }
        public GraphicClipData? GraphicData { get; set; }
        public bool IsAudioMuted { get; set; }
        public bool IsVideoMuted { get; set; }
        /// <summary>
        /// ZIndex is stored separately from TrackIndex. Moving a clip to another track does not
        /// change its stacking value.
        /// </summary>
        public int ZIndex { get; set; }
        /// <summary>
        /// IsSplitHead and IsSplitTail are independent flags. Nothing here prevents both from being
        /// set at once.
        /// </summary>
        public bool IsSplitHead { get; set; }
        public bool IsLocked { get; set; }
        public Guid? GroupId { get; set; }
        public string? ClipThumbnailPath { get; set; }
        /// <summary>
        /// "None" is used as a string sentinel for no filter, as is CreativeLook's default.
        /// </summary>
        public string Filter { get; set; } = "None";

        // Color correction settings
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
        /// The levels defaults are an identity mapping on a 0–255 scale. The input black point is
        /// 0, the midpoint is 1.0 and the white point is 255, and output likewise spans 0 to 255.
        /// </summary>
        public double LevelsMidpoint { get; set; } = 1.0;
        public double LevelsWhitePoint { get; set; } = 255.0;
        public double LevelsOutputBlack { get; set; }
        public double LevelsOutputWhite { get; set; } = 255.0;
        public double ColorBalanceRed { get; set; }
        public double ColorBalanceGreen { get; set; }
        public double ColorBalanceBlue { get; set; }
        /// <summary>
        /// The three curve points default to evenly spaced values of 25, 50 and 75.
        /// </summary>
        public double CurvesShadows { get; set; } = 25.0;
        public double CurvesMidtones { get; set; } = 50.0;
        public double CurvesHighlights { get; set; } = 75.0;
        /// <summary>
        /// The colorize hue and saturation have non-zero defaults, but the amount defaults to zero.
        /// </summary>
        public double ColorizeHue { get; set; } = 180.0;
        public double ColorizeSaturation { get; set; } = 50.0;
        public double ColorizeAmount { get; set; }
        public double Grayscale { get; set; }
        public double Sepia { get; set; }
        public string CreativeLook { get; set; } = "None";
        /// <summary>
        /// Intensity defaults to 100, the top of a percentage range, while the look itself defaults
        /// to "None".
        /// </summary>
        public double CreativeLookIntensity { get; set; } = 100.0;
        public string? LutPath { get; set; }

        // Selective Color fields
        public List<double>? SelectiveHues { get; set; }
        public List<double>? SelectiveSats { get; set; }
        public List<double>? SelectiveLums { get; set; }
        public List<double>? SelectiveRanges { get; set; }
        public List<double>? SelectiveShades { get; set; }
        public List<double>? SelectiveSmooths { get; set; }

        public bool IsColorAdjustBypassed { get; set; }

        // Motion Graph Keyframes Tracking
        public List<ProjectMotionKeyframe>? MotionKeyframes { get; set; }

        // Deform Tracking Enabled flag and deform keyframes
        public List<ProjectDeformKeyframe>? DeformKeyframes { get; set; }
        /// <summary>
        /// Every track-enabled flag defaults to true. A new clip that later receives keyframes
        /// animates immediately without a separate enable step.
        /// </summary>
        public bool DeformTrackEnabled { get; set; } = true;

        // Crop Tracking Enabled flag and crop keyframes
        public List<ProjectCropKeyframe>? CropKeyframes { get; set; }
        public bool CropTrackEnabled { get; set; } = true;

        /// <summary>
        /// CropRotation has no keyframe field of its own in this class. Whether it is animated
        /// depends on ProjectCropKeyframe's contents.
        /// </summary>
        public double CropRotation { get; set; }
        public double CropFeather { get; set; }

        // Motion Camera Tracking Enabled flag and position/orientation keyframes
        public List<ProjectCameraKeyframe>? CameraKeyframes { get; set; }
        public bool CameraTrackEnabled { get; set; } = true;

        // Move 3D Space Tracking Enabled flag and x, y, z, scale, rotation keyframes
        public List<ProjectSpace3DKeyframe>? Space3DKeyframes { get; set; }
        public bool Space3DTrackEnabled { get; set; } = true;

        // Global Motion Graph enable flag
        public bool MotionTrackEnabled { get; set; } = true;
        /// <summary>
        /// Frozen and enabled are separate flags. Keys can be frozen while the motion track remains
        /// enabled.
        /// </summary>
        public bool MotionKeysFrozen { get; set; }
        /// <summary>
        /// Null means no preset has been applied.
        /// </summary>
        public string? MotionPresetName { get; set; }

        #endregion

        #region Adjustment Layer & Modifier Data

        /// <summary>
        /// When non-null, this clip is an adjustment/dynamic track modifier clip that hosts
        /// a pinned reference to the target lower-track clip it modifies.
        /// </summary>
        public Guid? ModifiesClipId { get; set; }

        /// <summary>
        /// The duration of the clip's fade-in.
        /// </summary>
        public TimeSpan FadeInDuration { get; set; }

        /// <summary>
        /// The duration of the clip's fade-out.
        /// </summary>
        public TimeSpan FadeOutDuration { get; set; }

        /// <summary>
        /// The transition designator name applied to the clip's head fade-in (e.g. "Crossfade", "Dip_To_Black").
        /// </summary>
        public string FadeInTransition { get; set; } = Services.TransitionService.CrossfadeId;

        /// <summary>
        /// The transition designator name applied to the clip's tail fade-out (e.g. "Crossfade", "Dip_To_Black").
        /// </summary>
        public string FadeOutTransition { get; set; } = Services.TransitionService.CrossfadeId;

        /// <summary>
        /// The transition designator type used for crossfades.
        /// </summary>
        public string CrossfadeTransition { get; set; } = Services.TransitionService.CrossfadeId;

        /// <summary>
        /// The parameter easing curve name assigned to the head opacity fade-in animation (e.g. "Linear", "Ease_In", "Ease_Out", "Ease_In_Out").
        /// </summary>
        public string FadeInEasing { get; set; } = TweenEasing.LinearEaseIn.ToString();

        /// <summary>
        /// The parameter easing curve name assigned to the tail opacity fade-out animation (e.g. "Linear", "Ease_In", "Ease_Out", "Ease_In_Out").
        /// </summary>
        public string FadeOutEasing { get; set; } = TweenEasing.LinearEaseIn.ToString();

        /// <summary>
        /// The parameter easing curve name assigned to the crossfade animation (e.g. "Linear", "Ease_In", "Ease_Out", "Ease_In_Out").
        /// </summary>
        public string CrossfadeEasing { get; set; } = TweenEasing.LinearEaseIn.ToString();

        /// <summary>
        /// Stored fade-in duration of the shadowed clip.
        /// </summary>
        public TimeSpan? ShadowedFadeInDuration { get; set; }

        /// <summary>
        /// Stored fade-out duration of the shadowed clip.
        /// </summary>
        public TimeSpan? ShadowedFadeOutDuration { get; set; }

        /// <summary>
        /// The head crossfade transition designator referencing a linked clip (e.g. "Crossfade").
        /// </summary>
        public string? HeadCrossfadeTransition { get; set; }

        /// <summary>
        /// The tail crossfade transition designator referencing a linked clip (e.g. "Crossfade").
        /// </summary>
        public string? TailCrossfadeTransition { get; set; }

        /// <summary>
        /// The head crossfade easing curve referencing a linked clip (e.g. "Linear", "Ease_In").
        /// </summary>
        public string? HeadCrossfadeEasing { get; set; }

        /// <summary>
        /// The tail crossfade easing curve referencing a linked clip (e.g. "Linear", "Ease_In").
        /// </summary>
        public string? TailCrossfadeEasing { get; set; }

        #endregion

        #region Clip Effects

        /// <summary>
        /// Effects applied to this clip.
        /// </summary>
        public List<ProjectClipEffect> Effects { get; set; } = new();

        #endregion
    }
}
