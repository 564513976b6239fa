/*
 * Plain property bags hold animated clip state: four keyframe types for motion, deform, crop and
 * camera, plus clip effects that carry their own parameters and keyframes of named values. Every
 * keyframe type pairs a Time with an Easing string that starts as "None". No member computes
 * anything, so the property initializers are the only behaviour. Each ProjectClipEffect builds its
 * own empty Parameters and Keyframes lists rather than sharing one.
 */
using System;
using System.Collections.Generic;

namespace WelvoVan.Models
{
    public class ProjectMotionKeyframe
    {
        public double Time { get; set; }
        public double PositionX { get; set; }
        public double PositionY { get; set; }
        /// <summary>
        /// Scale, ScaleX, ScaleY and ScaleZ start at 1 while positions, rotations and centre points
        /// start at 0, so a fresh keyframe has neutral scale factors rather than zero ones.
        /// </summary>
        public double Scale { get; set; } = 1;
        public double ScaleX { get; set; } = 1;
        public double ScaleY { get; set; } = 1;
        public double Rotation { get; set; }
        public double RotationX { get; set; }
        public double RotationY { get; set; }
        public double RotationZ { get; set; }
        public double ScaleZ { get; set; } = 1;
        public double PositionZ { get; set; }
        public double CenterPointX { get; set; }
        public double CenterPointY { get; set; }
        public string Easing { get; set; } = "None";
    }

    public class ProjectDeformKeyframe
    {
        public double Time { get; set; }
        public string Easing { get; set; } = "None";
        public double SkewX { get; set; }
        public double SkewY { get; set; }
        public double Pinch { get; set; }
        public double PinchRadius { get; set; } = 50.0;
        /// <summary>
        /// ScaleWidth, ScaleHeight and the four Edge values start at 100 and PinchRadius at 50,
        /// while skew, pinch, curve and corner radius values start at 0.
        /// </summary>
        public double ScaleWidth { get; set; } = 100.0;
        public double ScaleHeight { get; set; } = 100.0;
        public double EdgeLeft { get; set; } = 100.0;
        public double EdgeRight { get; set; } = 100.0;
        public double EdgeTop { get; set; } = 100.0;
        public double EdgeBottom { get; set; } = 100.0;
        public double CurveTop { get; set; }
        public double CurveBottom { get; set; }
        public double CurveLeft { get; set; }
        public double CurveRight { get; set; }
        public double RadiusTopLeft { get; set; }
        public double RadiusTopRight { get; set; }
        public double RadiusBottomRight { get; set; }
        public double RadiusBottomLeft { get; set; }
    }
    public class ProjectCropKeyframe
    {
        public double Time { get; set; }
        public string Easing { get; set; } = "None";
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
        public double CornerRadius { get; set; }
        public double Rotation { get; set; }
        public double Feather { get; set; }
    }

    public class ProjectCameraKeyframe
    {
        public double Time { get; set; }
        public string Easing { get; set; } = "None";
        public double PosX { get; set; }
        public double PosY { get; set; } = 800;
        public double PosZ { get; set; }
        public double Pitch { get; set; }
        public double Yaw { get; set; }
        public double Roll { get; set; }
        public double ScenePitch { get; set; }
        public double SceneYaw { get; set; }
        public double SceneRoll { get; set; }
        public double Fov { get; set; } = 60.0;
        public double FocalLength { get; set; } = 50.0;
        public double AnchorPoint { get; set; }
        /// <summary>
        /// AutoCenter and DofEnabled start false while ChangeBlur and ChangeLight start true, so a
        /// new keyframe has DofEnabled off but both change flags already set.
        /// </summary>
        public bool AutoCenter { get; set; }
        public bool DofEnabled { get; set; }
        public double FocusDistance { get; set; } = 800;
        public double BlurAmount { get; set; } = 2.8;
        public bool ChangeBlur { get; set; } = true;
        public bool ChangeLight { get; set; } = true;
    }

    public class ProjectClipEffect
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Category { get; set; } = q.ahb.yzw();
        public string SubCategory { get; set; } = q.ahb.yzx();
        public string Description { get; set; } = string.Empty;
        public string IconGeometry { get; set; } = string.Empty;
        public bool IsEnabled { get; set; } = true;
        public bool IsExpanded { get; set; } = true;
        /// <summary>
        /// Defaults to 0 for every new effect, so several effects can share an Order until one is
        /// assigned explicitly.
        /// </summary>
        public int Order { get; set; }
        public string CustomName { get; set; } = string.Empty;
        /// <summary>
        /// Starts as null even though the type is non-nullable; the null-forgiving initializer only
        /// silences the nullable check, so readers of this property must still expect null.
        /// </summary>
        public string KeyColorHex { get; set; } = null!;
        public bool ApplyBeforeTransform { get; set; }
        /// <summary>
        /// A stabilized clip plays its stabilized file; the original path lets the stabilizer revert it.
        /// </summary>
        public bool IsStabilized { get; set; }
        public string? OriginalMediaFilePath { get; set; }
        public List<ProjectEffectParameter> Parameters { get; set; } = new List<ProjectEffectParameter>();
        public List<ProjectEffectKeyframe> Keyframes { get; set; } = new List<ProjectEffectKeyframe>();
        /// <summary>
        /// Starts true even while the Keyframes list is still empty.
        /// </summary>
        public bool KeyframeTrackEnabled { get; set; } = true;
    }

    public class ProjectEffectKeyframe
    {
        public double Time { get; set; }
        public string Easing { get; set; } = "None";
        /// <summary>
        /// The default dictionary ignores case, so keys "Opacity" and "opacity" reach the same
        /// entry and the later write replaces the earlier one; a dictionary assigned through the
        /// setter keeps whatever comparer it was built with.
        /// </summary>
        public Dictionary<string, double> Values { get; set; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds string values, kept apart from the numeric Values, under the same case-insensitive
        /// key rule as Values.
        /// </summary>
        public Dictionary<string, string> ColorValues { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public class ProjectEffectParameter
    {
        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public double Value { get; set; }
        public double MinValue { get; set; }
        /// <summary>
        /// A new parameter spans 0 to 100 in steps of 1, with Value and DefaultValue both 0.
        /// </summary>
        public double MaxValue { get; set; } = 100.0;
        public double DefaultValue { get; set; }
        public double Step { get; set; } = 1.0;
        public string Unit { get; set; } = string.Empty;
        /// <summary>
        /// Left null when the parameter has no fixed choices.
        /// </summary>
        public string[]? Options { get; set; }
        public bool IsColor { get; set; }
        /// <summary>
        /// ColorHex and DefaultColorHex come from the same initializer call, so a new colour
        /// parameter starts equal to its default.
        /// </summary>
        public string ColorHex { get; set; } = q.ahb.unt();
        public string DefaultColorHex { get; set; } = q.ahb.unt();
    }
}
