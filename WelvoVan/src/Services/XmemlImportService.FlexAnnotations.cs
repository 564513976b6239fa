/*
 * Copies the editor's own clip settings from a stored XML node onto a ProjectClip that already
 * holds values built from FCP7 data, changing it in place. Child blocks are read in a fixed order.
 * Each block is skipped when its element is missing, except the crop fields, which are reset
 * whenever a node exists. Fields follow three patterns: a missing or unparsable value keeps the
 * clip's current value, resets it to a fixed default, or, for flags, becomes false or true
 * depending on the field. Keyframe, child-id, selective-colour and effect lists found in the node
 * are rebuilt from scratch rather than merged.
 */
using System.Xml.Linq;
using WelvoVan.Models;

namespace WelvoVan.Services;

public static partial class XmemlImportService
{
    /// <summary>
    /// Restores the editor's own settings from the stored node; it runs last for each clip in Import
    /// and overrides values derived from FCP7. A null node changes nothing.
    /// </summary>
    private static void ApplyProjectAnnotations(ProjectClip clip, XElement? flexNode)
    {
        // Returning before any assignment means a clip without a stored node keeps every value set
        // during import, including its crop values and keyframes.
        if (flexNode == null) return;

        // Clip identifiers (id, color, z-index, split flags, modifier target).
        var projectNode = flexNode.Element("Clip");
        // A missing Clip block leaves all of these untouched; inside it, each field has its own
        // rule for missing values.
        if (projectNode != null)
        {
            // A stored non-empty id replaces the generated one, so the media map in Import must be
            // keyed after this call.
            if (Guid.TryParse(projectNode.Element("ClipId")?.Value, out var idGuid) && idGuid != Guid.Empty)
                clip.Id = idGuid;
            // Only a non-blank stored colour replaces the clip's colour; a missing, empty or
            // whitespace-only value keeps the current one.
            var colorHex = projectNode.Element("colorhex")?.Value;
            if (colorHex is not null && !string.IsNullOrWhiteSpace(colorHex))
                clip.ColorHex = colorHex;
            // ZIndex is parsed with the invariant culture and is overwritten only on success, so a
            // missing value, or one such as "2.5" that NumberStyles.Integer rejects, keeps the
            // current z-index.
            if (int.TryParse(projectNode.Element("ZIndex")?.Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var z))
                clip.ZIndex = z;
            // Unlike ZIndex, both split flags are always assigned: only text that bool.TryParse
            // reads as true (any case) sets them, so a missing or malformed value clears a flag
            // set during import.
            clip.IsSplitHead = bool.TryParse(projectNode.Element("IsSplitHead")?.Value, out var sh) && sh;
            clip.IsSplitTail = bool.TryParse(projectNode.Element("IsSplitTail")?.Value, out var st) && st;
            // Unlike ClipId, no parsed value is excluded here: any string Guid.TryParse accepts is
            // stored, and a missing or unparsable value leaves ModifiesClipId unchanged.
            if (Guid.TryParse(projectNode.Element("ModifiesClipId")?.Value, out var modId))
                clip.ModifiesClipId = modId;
        }

        // Transform: position, scale, rotation, opacity, blend mode, flips, bypass, motion.
        var transformNode = flexNode.Element("Transform");
        // The whole transform block, motion keyframes included, is skipped when the Transform
        // element is missing, so position, scale and keyframes from the FCP7 Motion mapping then
        // stay on the clip.
        if (transformNode != null)
        {
            // The clip's current value is passed as the fallback, so position keeps what import
            // set when an element is missing or does not parse.
            clip.PositionX = ParseDouble(transformNode.Element("PositionX")?.Value, clip.PositionX);
            clip.PositionY = ParseDouble(transformNode.Element("PositionY")?.Value, clip.PositionY);
            clip.PositionZ = ParseDouble(transformNode.Element("PositionZ")?.Value, clip.PositionZ);
            clip.Scale = ParseDouble(transformNode.Element("scale")?.Value, clip.Scale);
            // The per-axis scales are read independently of the uniform Scale; nothing here keeps
            // them consistent with it or with IsUniformScale.
            clip.ScaleX = ParseDouble(transformNode.Element("ScaleX")?.Value, clip.ScaleX);
            clip.ScaleY = ParseDouble(transformNode.Element("ScaleY")?.Value, clip.ScaleY);
            clip.ScaleZ = ParseDouble(transformNode.Element("ScaleZ")?.Value, clip.ScaleZ);
            // Parsed like the split flags, but a failed parse keeps the current IsUniformScale
            // instead of forcing false.
            clip.IsUniformScale = bool.TryParse(transformNode.Element("IsUniformScale")?.Value, out var uni) ? uni : clip.IsUniformScale;
            // Rotation defaults to 0 here, not to the current value; the source rotation is reset.
            clip.Rotation = ParseDouble(transformNode.Element("rotation")?.Value, 0.0);
            clip.SourceRotation = 0.0;
            // The per-axis rotations also fall back to 0 rather than to the current value,
            // matching Rotation above.
            clip.RotationX = ParseDouble(transformNode.Element("RotationX")?.Value, 0.0);
            clip.RotationY = ParseDouble(transformNode.Element("RotationY")?.Value, 0.0);
            clip.RotationZ = ParseDouble(transformNode.Element("RotationZ")?.Value, 0.0);
            // Centre points keep their current values as the fallback, unlike the rotations just
            // above.
            clip.CenterPointX = ParseDouble(transformNode.Element("CenterPointX")?.Value, clip.CenterPointX);
            clip.CenterPointY = ParseDouble(transformNode.Element("CenterPointY")?.Value, clip.CenterPointY);
            // Only an explicit true enables crop-before-transform; any other content, or no
            // element at all, turns it off.
            clip.IsCropBeforeTransform = bool.TryParse(transformNode.Element("IsCropBeforeTransform")?.Value, out var cbt) && cbt;
            // Opacity keeps its current value when missing, which may be the value mapped from an
            // FCP7 opacity filter onto 0..1.
            clip.Opacity = ParseDouble(transformNode.Element("opacity")?.Value, clip.Opacity);
            var blend = transformNode.Element("BlendMode")?.Value;
            // The blend mode changes only for a non-blank stored name; the name is not checked
            // against any list here.
            if (blend is not null && !string.IsNullOrWhiteSpace(blend)) clip.BlendMode = blend;
            // The flip, bypass and frozen-keys flags all reset to false unless the stored text
            // parses as true.
            clip.IsFlippedHorizontally = bool.TryParse(transformNode.Element("IsFlippedHorizontally")?.Value, out var fh) && fh;
            clip.IsFlippedVertically = bool.TryParse(transformNode.Element("IsFlippedVertically")?.Value, out var fv) && fv;
            clip.IsTransformBypassed = bool.TryParse(transformNode.Element("IsTransformBypassed")?.Value, out var byp) && byp;
            // The element name IsMotionKeysFrozen differs from the property name MotionKeysFrozen,
            // and XML element lookups here use the exact, case-sensitive name.
            clip.MotionKeysFrozen = bool.TryParse(transformNode.Element("IsMotionKeysFrozen")?.Value, out var frz) && frz;
            // Assigned directly, so a missing element sets MotionPresetName to null rather than
            // keeping an earlier preset.
            clip.MotionPresetName = transformNode.Element("MotionPresetName")?.Value;
            // The motion track defaults to enabled: only an explicit false disables it.
            clip.MotionTrackEnabled = bool.TryParse(transformNode.Element("MotionEnabled")?.Value, out var mte) ? mte : true;

            // Reconstruct motion keyframes from FLEX metadata
            var motionKeysNode = transformNode.Element("MotionKeyframes");
            // Keyframes are replaced only when the MotionKeyframes element exists; an element with
            // no keyframe children still leaves an empty list.
            if (motionKeysNode != null)
            {
                // Stored keyframes replace any keyframes built from animated Motion parameters.
                clip.MotionKeyframes = new List<ProjectMotionKeyframe>();
                // Keyframes are added in document order with no sorting or duplicate-time check,
                // so any required order must already be present in the stored node.
                foreach (var keyframeNode in motionKeysNode.Elements("keyframe"))
                {
                    // Missing keyframe fields take neutral values, not the clip's: 0 for time,
                    // positions, centres and rotations, 1 for every scale, and Linear easing.
                    var kfx = new ProjectMotionKeyframe
                    {
                        Time = ParseDouble(keyframeNode.Element("time")?.Value, 0.0),
                        PositionX = ParseDouble(keyframeNode.Element("PositionX")?.Value, 0.0),
                        PositionY = ParseDouble(keyframeNode.Element("PositionY")?.Value, 0.0),
                        PositionZ = ParseDouble(keyframeNode.Element("PositionZ")?.Value, 0.0),
                        Scale = ParseDouble(keyframeNode.Element("scale")?.Value, 1.0),
                        ScaleX = ParseDouble(keyframeNode.Element("ScaleX")?.Value, 1.0),
                        ScaleY = ParseDouble(keyframeNode.Element("ScaleY")?.Value, 1.0),
                        ScaleZ = ParseDouble(keyframeNode.Element("ScaleZ")?.Value, 1.0),
                        CenterPointX = ParseDouble(keyframeNode.Element("CenterPointX")?.Value, 0.0),
                        CenterPointY = ParseDouble(keyframeNode.Element("CenterPointY")?.Value, 0.0),
                        Rotation = ParseDouble(keyframeNode.Element("rotation")?.Value, 0.0),
                        RotationX = ParseDouble(keyframeNode.Element("RotationX")?.Value, 0.0),
                        RotationY = ParseDouble(keyframeNode.Element("RotationY")?.Value, 0.0),
                        RotationZ = ParseDouble(keyframeNode.Element("RotationZ")?.Value, 0.0),
                        Easing = keyframeNode.Element("easing")?.Value ?? "Linear",
                    };
                    clip.MotionKeyframes.Add(kfx);
                }
            }
        }

        // Crop comes from the stored Crop block; without one it is reset.
        var cropNode = flexNode.Element("Crop");
        // These run even when cropNode is null, because the null-conditional chain passes null as
        // the text, so any earlier crop value, including a corner radius from the rounded-corners
        // filter mapping, becomes 0.
        clip.CropLeft = ParseDouble(cropNode?.Element("CropLeft")?.Value, 0.0);
        clip.CropTop = ParseDouble(cropNode?.Element("CropTop")?.Value, 0.0);
        clip.CropRight = ParseDouble(cropNode?.Element("CropRight")?.Value, 0.0);
        clip.CropBottom = ParseDouble(cropNode?.Element("CropBottom")?.Value, 0.0);
        clip.CropCornerRadius = ParseDouble(cropNode?.Element("CropCornerRadius")?.Value, 0.0);
        clip.CropRotation = ParseDouble(cropNode?.Element("CropRotation")?.Value, 0.0);
        // The crop track is enabled unless an explicit false is stored; with no Crop block
        // TryParse fails and the result is true.
        clip.CropTrackEnabled = !bool.TryParse(cropNode?.Element("CropEnabled")?.Value, out var cre) || cre;
        // The null-conditional chain makes CropKeyframes null, not an empty list, when either the
        // Crop block or its CropKeyframes child is missing; Feather and the other missing keyframe
        // fields default to 0.
        clip.CropKeyframes = cropNode?.Element("CropKeyframes")?.Elements("keyframe").Select(k => new ProjectCropKeyframe
        {
            Time = ParseDouble(k.Element("time")?.Value, 0.0),
            Left = ParseDouble(k.Element("Left")?.Value, 0.0),
            Top = ParseDouble(k.Element("Top")?.Value, 0.0),
            Right = ParseDouble(k.Element("Right")?.Value, 0.0),
            Bottom = ParseDouble(k.Element("Bottom")?.Value, 0.0),
            CornerRadius = ParseDouble(k.Element("CornerRadius")?.Value, 0.0),
            Rotation = ParseDouble(k.Element("rotation")?.Value, 0.0),
            Feather = ParseDouble(k.Element("Feather")?.Value, 0.0),
            Easing = k.Element("easing")?.Value ?? "Linear",
        }).ToList();

        // Unlike Crop, deform values change only when a Deform block exists; otherwise the clip
        // keeps its current deform settings.
        var deformNode = flexNode.Element("Deform");
        if (deformNode != null)
        {
            // Enabled unless the stored value is an explicit false.
            clip.DeformTrackEnabled = !bool.TryParse(deformNode.Element("DeformEnabled")?.Value, out var dfe) || dfe;
            // A Deform block without DeformKeyframes sets the list to null. Missing fields default
            // to 100 for the scale widths, heights and edges, 50 for the pinch radius, and 0
            // elsewhere.
            clip.DeformKeyframes = deformNode.Element("DeformKeyframes")?.Elements("keyframe").Select(k => new ProjectDeformKeyframe
            {
                Time = ParseDouble(k.Element("time")?.Value, 0.0),
                SkewX = ParseDouble(k.Element("SkewX")?.Value, 0.0),
                SkewY = ParseDouble(k.Element("SkewY")?.Value, 0.0),
                Pinch = ParseDouble(k.Element("Pinch")?.Value, 0.0),
                PinchRadius = ParseDouble(k.Element("PinchRadius")?.Value, 50.0),
                ScaleWidth = ParseDouble(k.Element("ScaleWidth")?.Value, 100.0),
                ScaleHeight = ParseDouble(k.Element("ScaleHeight")?.Value, 100.0),
                EdgeLeft = ParseDouble(k.Element("EdgeLeft")?.Value, 100.0),
                EdgeRight = ParseDouble(k.Element("EdgeRight")?.Value, 100.0),
                EdgeTop = ParseDouble(k.Element("EdgeTop")?.Value, 100.0),
                EdgeBottom = ParseDouble(k.Element("EdgeBottom")?.Value, 100.0),
                CurveTop = ParseDouble(k.Element("CurveTop")?.Value, 0.0),
                CurveBottom = ParseDouble(k.Element("CurveBottom")?.Value, 0.0),
                CurveLeft = ParseDouble(k.Element("CurveLeft")?.Value, 0.0),
                CurveRight = ParseDouble(k.Element("CurveRight")?.Value, 0.0),
                RadiusTopLeft = ParseDouble(k.Element("RadiusTopLeft")?.Value, 0.0),
                RadiusTopRight = ParseDouble(k.Element("RadiusTopRight")?.Value, 0.0),
                RadiusBottomRight = ParseDouble(k.Element("RadiusBottomRight")?.Value, 0.0),
                RadiusBottomLeft = ParseDouble(k.Element("RadiusBottomLeft")?.Value, 0.0),
                Easing = k.Element("easing")?.Value ?? "Linear",
            }).ToList();
        }

        // Space3D values, including the parent id and group id, change only when this block
        // exists.
        var space3dNode = flexNode.Element("Space3D");
        if (space3dNode != null)
        {
            // IsSpace3D resets to false unless the stored text parses as true.
            clip.IsSpace3D = bool.TryParse(space3dNode.Element("IsSpace3D")?.Value, out var is3d) && is3d;
            // Depth keeps its current value when missing, while the range limit, scale and
            // positions below fall back to the fixed values 5000, 1 and 0.
            clip.Space3DDepth = ParseDouble(space3dNode.Element("Space3DDepth")?.Value, clip.Space3DDepth);
            clip.Space3DDepthRangeLimit = ParseDouble(space3dNode.Element("Space3DDepthRangeLimit")?.Value, 5000.0);
            clip.Space3DScale = ParseDouble(space3dNode.Element("Space3DScale")?.Value, 1.0);
            clip.Space3DPosX = ParseDouble(space3dNode.Element("Space3DPosX")?.Value, 0.0);
            clip.Space3DPosY = ParseDouble(space3dNode.Element("Space3DPosY")?.Value, 0.0);
            clip.Space3DPosZ = ParseDouble(space3dNode.Element("Space3DPosZ")?.Value, 0.0);
            // Enabled unless an explicit false is stored.
            clip.Space3DTrackEnabled = !bool.TryParse(space3dNode.Element("Space3DEnabled")?.Value, out var s3e) || s3e;
            // As with deform, a missing Space3DKeyframes child makes the list null; keyframe scale
            // defaults to 1 and the other numbers to 0.
            clip.Space3DKeyframes = space3dNode.Element("Space3DKeyframes")?.Elements("keyframe").Select(k => new ProjectSpace3DKeyframe
            {
                Time = ParseDouble(k.Element("time")?.Value, 0.0),
                PosX = ParseDouble(k.Element("PosX")?.Value, 0.0),
                PosY = ParseDouble(k.Element("PosY")?.Value, 0.0),
                PosZ = ParseDouble(k.Element("PosZ")?.Value, 0.0),
                Scale = ParseDouble(k.Element("scale")?.Value, 1.0),
                RotX = ParseDouble(k.Element("RotX")?.Value, 0.0),
                RotY = ParseDouble(k.Element("RotY")?.Value, 0.0),
                RotZ = ParseDouble(k.Element("RotZ")?.Value, 0.0),
                Easing = k.Element("easing")?.Value ?? "Linear",
            }).ToList();
            // Base rotations reset to 0 when missing rather than keeping their current values.
            clip.Space3DRotationX = ParseDouble(space3dNode.Element("Space3DRotationX")?.Value, 0.0);
            clip.Space3DRotationY = ParseDouble(space3dNode.Element("Space3DRotationY")?.Value, 0.0);
            clip.Space3DRotationZ = ParseDouble(space3dNode.Element("Space3DRotationZ")?.Value, 0.0);
            // Parent and group ids are assigned only when they parse, so a bad value keeps the
            // previous id instead of clearing it. Because GroupId is read inside this block, a
            // node without Space3D never restores it.
            if (Guid.TryParse(space3dNode.Element("Space3DParentId")?.Value, out var parentId))
                clip.Space3DParentId = parentId;
            if (Guid.TryParse(space3dNode.Element("GroupId")?.Value, out var groupId))
                clip.GroupId = groupId;
            // Assigned directly: a missing element sets the group colour to null.
            clip.Space3DGroupColor = space3dNode.Element("Space3DGroupColor")?.Value;
        }
        // Camera settings change only when the Camera block exists.
        var cameraViewNode = flexNode.Element("Camera");
        if (cameraViewNode != null)
        {
            // Most camera fields reset to fixed defaults rather than to current values: position Y
            // to 800, field of view to 68, focal length to 50, each range limit to 5000, and
            // positions and angles to 0.
            clip.CameraPosX = ParseDouble(cameraViewNode.Element("CameraPosX")?.Value, 0.0);
            clip.CameraPosXRangeLimit = ParseDouble(cameraViewNode.Element("CameraPosXRangeLimit")?.Value, 5000.0);
            clip.CameraPosY = ParseDouble(cameraViewNode.Element("CameraPosY")?.Value, 800.0);
            clip.CameraPosYRangeLimit = ParseDouble(cameraViewNode.Element("CameraPosYRangeLimit")?.Value, 5000.0);
            clip.CameraPosZ = ParseDouble(cameraViewNode.Element("CameraPosZ")?.Value, 0.0);
            clip.CameraPosZRangeLimit = ParseDouble(cameraViewNode.Element("CameraPosZRangeLimit")?.Value, 5000.0);
            clip.CameraPitch = ParseDouble(cameraViewNode.Element("CameraPitch")?.Value, 0.0);
            clip.CameraYaw = ParseDouble(cameraViewNode.Element("CameraYaw")?.Value, 0.0);
            clip.CameraRoll = ParseDouble(cameraViewNode.Element("CameraRoll")?.Value, 0.0);
            clip.ScenePitch = ParseDouble(cameraViewNode.Element("ScenePitch")?.Value, 0.0);
            clip.SceneYaw = ParseDouble(cameraViewNode.Element("SceneYaw")?.Value, 0.0);
            clip.SceneRoll = ParseDouble(cameraViewNode.Element("SceneRoll")?.Value, 0.0);
            clip.CameraAnchorPoint = ParseDouble(cameraViewNode.Element("CameraAnchorPoint")?.Value, 0.0);
            clip.CameraFov = ParseDouble(cameraViewNode.Element("CameraFov")?.Value, 68.0);
            clip.CameraFocalLength = ParseDouble(cameraViewNode.Element("CameraFocalLength")?.Value, 50.0);
            // Auto-centre and depth of field stay off unless explicitly true, the reverse of the
            // aperture flags below.
            clip.CameraAutoCenter = bool.TryParse(cameraViewNode.Element("CameraAutoCenter")?.Value, out var ac) && ac;
            clip.CameraDofEnabled = bool.TryParse(cameraViewNode.Element("CameraDofEnabled")?.Value, out var dof) && dof;
            // Focus distance and blur amount fall back to shared constants on CameraKeyframe, so
            // the clip-level and keyframe defaults match.
            clip.CameraFocusDistance = ParseDouble(cameraViewNode.Element("CameraFocusDistance")?.Value, CameraKeyframe.DefaultFocusDistance);
            clip.CameraBlurAmount = ParseDouble(cameraViewNode.Element("CameraBlurAmount")?.Value, CameraKeyframe.DefaultAperture);
            // These two flags default to true: only an explicit "false" turns them off.
            clip.CameraApertureChangeBlur = !bool.TryParse(cameraViewNode.Element("CameraApertureChangeBlur")?.Value, out var acb) || acb;
            clip.CameraApertureChangeLight = !bool.TryParse(cameraViewNode.Element("CameraApertureChangeLight")?.Value, out var acl) || acl;
            // Focus-on-target is off unless stored as true; the target id below is read whatever
            // this flag holds.
            clip.IsFocusOnTargetObject = bool.TryParse(cameraViewNode.Element("IsFocusOnTargetObject")?.Value, out var ftgt) && ftgt;
            // A missing or unparsable target id keeps the current CameraFocusTargetId.
            if (Guid.TryParse(cameraViewNode.Element("CameraFocusTargetId")?.Value, out var focusTarget))
                clip.CameraFocusTargetId = focusTarget;
            // The camera track is enabled unless an explicit false is stored.
            clip.CameraTrackEnabled = bool.TryParse(cameraViewNode.Element("CameraEnabled")?.Value, out var cte) ? cte : true;

            // Reconstruct camera keyframes from FLEX metadata
            var cameraKeysNode = cameraViewNode.Element("CameraKeyframes");
            // Camera keyframes are rebuilt, in document order, only when the element exists; an
            // empty element clears them.
            if (cameraKeysNode != null)
            {
                clip.CameraKeyframes = new List<ProjectCameraKeyframe>();
                foreach (var keyframeNode in cameraKeysNode.Elements("keyframe"))
                {
                    // Per-keyframe defaults mirror the clip-level ones: PosY 800, Fov 68,
                    // FocalLength 50, ChangeBlur and ChangeLight true unless explicitly false, and
                    // AutoCenter and DofEnabled false unless explicitly true.
                    var kf = new ProjectCameraKeyframe
                    {
                        Time = ParseDouble(keyframeNode.Element("time")?.Value, 0.0),
                        PosX = ParseDouble(keyframeNode.Element("PosX")?.Value, 0.0),
                        PosY = ParseDouble(keyframeNode.Element("PosY")?.Value, 800.0),
                        PosZ = ParseDouble(keyframeNode.Element("PosZ")?.Value, 0.0),
                        Pitch = ParseDouble(keyframeNode.Element("Pitch")?.Value, 0.0),
                        Yaw = ParseDouble(keyframeNode.Element("Yaw")?.Value, 0.0),
                        Roll = ParseDouble(keyframeNode.Element("Roll")?.Value, 0.0),
                        ScenePitch = ParseDouble(keyframeNode.Element("ScenePitch")?.Value, 0.0),
                        SceneYaw = ParseDouble(keyframeNode.Element("SceneYaw")?.Value, 0.0),
                        SceneRoll = ParseDouble(keyframeNode.Element("SceneRoll")?.Value, 0.0),
                        Fov = ParseDouble(keyframeNode.Element("Fov")?.Value, 68.0),
                        FocalLength = ParseDouble(keyframeNode.Element("FocalLength")?.Value, 50.0),
                        AnchorPoint = ParseDouble(keyframeNode.Element("AnchorPoint")?.Value, 0.0),
                        AutoCenter = bool.TryParse(keyframeNode.Element("AutoCenter")?.Value, out var kfAc) && kfAc,
                        ChangeBlur = !bool.TryParse(keyframeNode.Element("ChangeBlur")?.Value, out var kfCb) || kfCb,
                        ChangeLight = !bool.TryParse(keyframeNode.Element("ChangeLight")?.Value, out var kfCl) || kfCl,
                        DofEnabled = bool.TryParse(keyframeNode.Element("DofEnabled")?.Value, out var kfDof) && kfDof,
                        FocusDistance = ParseDouble(keyframeNode.Element("FocusDistance")?.Value, CameraKeyframe.DefaultFocusDistance),
                        BlurAmount = ParseDouble(keyframeNode.Element("BlurAmount")?.Value, CameraKeyframe.DefaultAperture),
                        Easing = keyframeNode.Element("easing")?.Value ?? "Linear",
                    };
                    clip.CameraKeyframes.Add(kf);
                }
            }
        }

        // Adjustment data.
        var adjNode = flexNode.Element("Adjustment");
        // Adjustment settings change only when this block exists.
        if (adjNode != null)
        {
            // IsAdjustmentClip becomes false unless stored as true.
            clip.IsAdjustmentClip = bool.TryParse(adjNode.Element("IsAdjustmentClip")?.Value, out var isAdj) && isAdj;
            var childLayers = adjNode.Element("ChildLayerIds");
            // The child-layer list is replaced only when ChildLayerIds exists; without it the
            // current list is kept.
            if (childLayers != null)
            {
                clip.ChildLayerIds = new List<Guid>();
                foreach (var childId in childLayers.Elements("id"))
                {
                    // Ids that fail to parse are dropped without notice, so the list can be
                    // shorter than the stored id elements; duplicates are kept.
                    if (Guid.TryParse(childId.Value, out var gid))
                        clip.ChildLayerIds.Add(gid);
                }
            }
        }

        // Master color-adjust panel: all sliders, color wheels, filters, LUT and creative-look keys.
        var cadNode = flexNode.Element("ColorAdjust");
        // When this block is absent, colour values mapped earlier from FCP7 filters, such as
        // brightness, saturation or invert, stay on the clip.
        if (cadNode != null)
        {
            // Colour fields missing from the stored panel reset to neutral defaults and discard
            // values from FCP7 filters.
            clip.Temperature = ParseDouble(cadNode.Element("temperature")?.Value, 0.0);
            clip.Tint = ParseDouble(cadNode.Element("tint")?.Value, 0.0);
            clip.Exposure = ParseDouble(cadNode.Element("exposure")?.Value, 0.0);
            clip.Brightness = ParseDouble(cadNode.Element("brightness")?.Value, 0.0);
            clip.Contrast = ParseDouble(cadNode.Element("contrast")?.Value, 0.0);
            clip.Highlights = ParseDouble(cadNode.Element("highlights")?.Value, 0.0);
            // Element names mix cases (temperature, Midtones, Whites, saturation), and XElement
            // lookups are case-sensitive, so each name must match the stored one exactly.
            clip.Midtones = ParseDouble(cadNode.Element("Midtones")?.Value, 0.0);
            clip.Shadows = ParseDouble(cadNode.Element("shadows")?.Value, 0.0);
            clip.Whites = ParseDouble(cadNode.Element("Whites")?.Value, 0.0);
            clip.Blacks = ParseDouble(cadNode.Element("Blacks")?.Value, 0.0);
            clip.Saturation = ParseDouble(cadNode.Element("saturation")?.Value, 0.0);
            clip.Vibrance = ParseDouble(cadNode.Element("Vibrance")?.Value, 0.0);
            clip.Gamma = ParseDouble(cadNode.Element("gamma")?.Value, 0.0);
            clip.Hue = ParseDouble(cadNode.Element("Hue")?.Value, 0.0);
            // Invert resets to false unless stored as true, so a stored panel without it cancels
            // an invert mapped from FCP7.
            clip.InvertColors = bool.TryParse(cadNode.Element("InvertColors")?.Value, out var inv) && inv;
            clip.IsColorAdjustBypassed = bool.TryParse(cadNode.Element("IsColorAdjustBypassed")?.Value, out var byp) && byp;
            // The wheel, levels, balance, curves and filter groups all read from the ColorAdjust
            // element itself, not from child elements; cadNode is non-null inside this block, so
            // each of these checks passes.
            var wheels = cadNode;
            if (wheels != null)
            {
                // Each of the four wheels has hue, saturation and luminance fields that reset to 0
                // when missing.
                clip.LiftHue = ParseDouble(wheels.Element("LiftHue")?.Value, 0.0);
                clip.LiftSaturation = ParseDouble(wheels.Element("LiftSaturation")?.Value, 0.0);
                clip.LiftLuminance = ParseDouble(wheels.Element("LiftLuminance")?.Value, 0.0);
                clip.GammaHue = ParseDouble(wheels.Element("GammaHue")?.Value, 0.0);
                clip.GammaSaturation = ParseDouble(wheels.Element("GammaSaturation")?.Value, 0.0);
                clip.GammaLuminance = ParseDouble(wheels.Element("GammaLuminance")?.Value, 0.0);
                clip.GainHue = ParseDouble(wheels.Element("GainHue")?.Value, 0.0);
                clip.GainSaturation = ParseDouble(wheels.Element("GainSaturation")?.Value, 0.0);
                clip.GainLuminance = ParseDouble(wheels.Element("GainLuminance")?.Value, 0.0);
                clip.OffsetHue = ParseDouble(wheels.Element("OffsetHue")?.Value, 0.0);
                clip.OffsetSaturation = ParseDouble(wheels.Element("OffsetSaturation")?.Value, 0.0);
                clip.OffsetLuminance = ParseDouble(wheels.Element("OffsetLuminance")?.Value, 0.0);
            }
            var lvl = cadNode;
            if (lvl != null)
            {
                // Levels defaults use a 0..255 scale: input black 0 and white 255, midpoint 1, and
                // output 0 to 255.
                clip.LevelsBlackPoint = ParseDouble(lvl.Element("LevelsBlackPoint")?.Value, 0.0);
                clip.LevelsMidpoint = ParseDouble(lvl.Element("LevelsMidpoint")?.Value, 1.0);
                clip.LevelsWhitePoint = ParseDouble(lvl.Element("LevelsWhitePoint")?.Value, 255.0);
                clip.LevelsOutputBlack = ParseDouble(lvl.Element("LevelsOutputBlack")?.Value, 0.0);
                clip.LevelsOutputWhite = ParseDouble(lvl.Element("LevelsOutputWhite")?.Value, 255.0);
            }
            var bal = cadNode;
            if (bal != null)
            {
                // Colour balance resets to 0 for each channel.
                clip.ColorBalanceRed = ParseDouble(bal.Element("ColorBalanceRed")?.Value, 0.0);
                clip.ColorBalanceGreen = ParseDouble(bal.Element("ColorBalanceGreen")?.Value, 0.0);
                clip.ColorBalanceBlue = ParseDouble(bal.Element("ColorBalanceBlue")?.Value, 0.0);
            }
            var curv = cadNode;
            if (curv != null)
            {
                // Curves fall back to 25, 50 and 75 rather than 0.
                clip.CurvesShadows = ParseDouble(curv.Element("CurvesShadows")?.Value, 25.0);
                clip.CurvesMidtones = ParseDouble(curv.Element("CurvesMidtones")?.Value, 50.0);
                clip.CurvesHighlights = ParseDouble(curv.Element("CurvesHighlights")?.Value, 75.0);
            }
            var filt = cadNode;
            if (filt != null)
            {
                // Filter and CreativeLook default to the text None; LutPath is assigned directly,
                // so a missing element clears any LUT path to null.
                clip.Filter = filt.Element("filter")?.Value ?? "None";
                // Colorize defaults to hue 180 and saturation 50 with amount 0; grayscale and
                // sepia reset to 0, and creative-look intensity to 100.
                clip.ColorizeHue = ParseDouble(filt.Element("ColorizeHue")?.Value, 180.0);
                clip.ColorizeSaturation = ParseDouble(filt.Element("ColorizeSaturation")?.Value, 50.0);
                clip.ColorizeAmount = ParseDouble(filt.Element("ColorizeAmount")?.Value, 0.0);
                clip.Grayscale = ParseDouble(filt.Element("Grayscale")?.Value, 0.0);
                clip.Sepia = ParseDouble(filt.Element("Sepia")?.Value, 0.0);
                clip.CreativeLook = filt.Element("CreativeLook")?.Value ?? "None";
                clip.CreativeLookIntensity = ParseDouble(filt.Element("CreativeLookIntensity")?.Value, 100.0);
                clip.LutPath = filt.Element("LutPath")?.Value;
            }
            // Selective colours are replaced only when the SelectiveColors element exists;
            // otherwise all six lists keep their current contents.
            var selc = cadNode.Element("SelectiveColors");
            if (selc != null)
            {
                // The hue, saturation and luminance lists start empty here and are filled by the
                // loop below.
                clip.SelectiveHues = new List<double>();
                clip.SelectiveSats = new List<double>();
                clip.SelectiveLums = new List<double>();
                // Ranges, shades and smooths each enumerate the same SelectiveColor children in
                // document order, defaulting to 50, 100 and 50, so all six lists end with one
                // length and shared indices.
                clip.SelectiveRanges = selc.Elements("SelectiveColor").Select(e => ParseDouble(e.Element("Range")?.Value, 50.0)).ToList();
                clip.SelectiveShades = selc.Elements("SelectiveColor").Select(e => ParseDouble(e.Element("Shade")?.Value, 100.0)).ToList();
                clip.SelectiveSmooths = selc.Elements("SelectiveColor").Select(e => ParseDouble(e.Element("Smooth")?.Value, 50.0)).ToList();
                // The three lists are filled in step, so index i of each list describes the same
                // entry.
                foreach (var entry in selc.Elements("SelectiveColor"))
                {
                    // Per-entry hue, saturation and luminance fall back to 0; the saturation
                    // element is lower-case while the other two are capitalised.
                    clip.SelectiveHues.Add(ParseDouble(entry.Element("Hue")?.Value, 0.0));
                    clip.SelectiveSats.Add(ParseDouble(entry.Element("saturation")?.Value, 0.0));
                    clip.SelectiveLums.Add(ParseDouble(entry.Element("Luminance")?.Value, 0.0));
                }
            }
        }

        // Effects list (skip auto-managed effects; the transform/camera/graphic/audio panels already cover them).
        var effectsNode = flexNode.Element("Effects");
        // Without an Effects block, catalog effects created from FCP7 filters stay on the clip.
        if (effectsNode != null)
        {
            // The stored effect list replaces every catalog effect added from FCP7 filters.
            clip.Effects.Clear();
            // Effects are appended in document order; their Order comes from the stored value, not
            // from their position in the list.
            foreach (var effectNode in effectsNode.Elements("effect"))
            {
                // A missing name gives an empty string, which matches no skip entry and produces
                // an effect with an empty Name.
                var typeName = effectNode.Element("name")?.Value ?? string.Empty;
                // These entries are skipped because the dedicated panels restored above already
                // cover them.
                if (string.Equals(typeName, "Graphic", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(typeName, "GraphicClip", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(typeName, "TextBlockData", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(typeName, "TransformMotionKeyframes", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(typeName, "Camera", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(typeName, "AudioEffect", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(typeName, "Softness", StringComparison.OrdinalIgnoreCase))
                {
                    // Skipped entries are neither added nor reported.
                    continue;
                }

                // IsEnabled, IsExpanded and KeyframeTrackEnabled default to true unless explicitly
                // false; the last reads the enabled child of the keyframes element parsed below.
                // Order falls back to 0, and this int.TryParse overload uses the current culture.
                var effect = new ProjectClipEffect
                {
                    Id = effectNode.Element("id")?.Value ?? string.Empty,
                    Name = effectNode.Element("name")?.Value ?? string.Empty,
                    Category = effectNode.Element("category")?.Value ?? "Other",
                    SubCategory = effectNode.Element("sub_category")?.Value ?? "General",
                    Description = effectNode.Element("description")?.Value ?? string.Empty,
                    IsEnabled = !bool.TryParse(effectNode.Element("is_enabled")?.Value, out var on) || on,
                    IsExpanded = !bool.TryParse(effectNode.Element("expanded")?.Value, out var exp) || exp,
                    KeyframeTrackEnabled = !bool.TryParse(effectNode.Element("keyframes")?.Element("enabled")?.Value, out var kfe) || kfe,
                    CustomName = effectNode.Element("custom_name")?.Value ?? string.Empty,
                    KeyColorHex = effectNode.Element("keycolorhex")?.Value,
                    Order = int.TryParse(effectNode.Element("order")?.Value, out var ord) ? ord : 0,
                };

                // Parameters are taken as stored, with no clamping to min and max, unlike
                // SetEffectParameter; a missing range becomes 0..100 with step 1.
                var paramsNode = effectNode.Element("parameters");
                if (paramsNode != null)
                {
                    foreach (var pNode in paramsNode.Elements("parameter"))
                    {
                        effect.Parameters.Add(new ProjectEffectParameter
                        {
                            Name = pNode.Element("name")?.Value ?? string.Empty,
                            DisplayName = pNode.Element("display_name")?.Value ?? string.Empty,
                            Value = ParseDouble(pNode.Element("value")?.Value, 0.0),
                            MinValue = ParseDouble(pNode.Element("min")?.Value, 0.0),
                            MaxValue = ParseDouble(pNode.Element("max")?.Value, 100.0),
                            DefaultValue = ParseDouble(pNode.Element("default")?.Value, 0.0),
                            Step = ParseDouble(pNode.Element("step")?.Value, 1.0),
                            Unit = pNode.Element("unit")?.Value ?? string.Empty,
                            IsColor = bool.TryParse(pNode.Element("is_color")?.Value, out var isC) && isC,
                            ColorHex = pNode.Element("colorhex")?.Value ?? string.Empty,
                        });
                    }
                }

                // The same keyframes element read above for KeyframeTrackEnabled also holds the
                // keyframe children.
                var kfsNode = effectNode.Element("keyframes");
                if (kfsNode != null)
                {
                    foreach (var kfNode in kfsNode.Elements("keyframe"))
                    {
                        var kf = new ProjectEffectKeyframe
                        {
                            Time = ParseDouble(kfNode.Element("time")?.Value, 0.0),
                            Easing = kfNode.Element("easing")?.Value ?? "Linear",
                        };
                        // Scalar values are keyed by each entry's key attribute; entries with a
                        // missing or empty key are skipped.
                        var valsNode = kfNode.Element("valuesdict");
                        if (valsNode != null)
                        {
                            foreach (var vNode in valsNode.Elements("entry"))
                            {
                                var pName = vNode.Attribute("key")?.Value ?? string.Empty;
                                if (!string.IsNullOrEmpty(pName))
                                {
                                    // Text that does not parse gives 0 for that parameter rather
                                    // than being skipped.
                                    kf.Values[pName] = ParseDouble(vNode.Value, 0.0);
                                }
                            }
                        }

                        // Colour values sit under a separate element with color children and are
                        // stored as raw text, with no format check.
                        var colValsNode = kfNode.Element("colorvaluesdict");
                        if (colValsNode != null)
                        {
                            foreach (var cvNode in colValsNode.Elements("color"))
                            {
                                var cName = cvNode.Attribute("key")?.Value ?? string.Empty;
                                if (!string.IsNullOrEmpty(cName))
                                {
                                    // XElement.Value is never null, so the white fallback is never
                                    // used.
                                    kf.ColorValues[cName] = cvNode.Value ?? "#FFFFFF";
                                }
                            }
                        }
                        // Each keyframe is added even when both dictionaries are empty, and then
                        // carries only its time and easing.
                        effect.Keyframes.Add(kf);
                    }
                }

                clip.Effects.Add(effect);
            }
        }

        // Graphic payload (title/caption text or shape).
        var graphicNode = flexNode.Element("Graphic");
        // A Graphic block replaces GraphicData with a new object, so no field from an earlier
        // GraphicData survives.
        if (graphicNode != null)
        {
            // Missing fields take the editor's defaults for a new graphic.
            clip.GraphicData = new GraphicClipData
            {
                TextContent = graphicNode.Element("TextContent")?.Value ?? "Text",
                FontFamily = graphicNode.Element("FontFamily")?.Value ?? "Segoe UI",
                FontSize = ParseDouble(graphicNode.Element("FontSize")?.Value, 54.0),
                FontColorHex = graphicNode.Element("FontColor")?.Value ?? "#FFFFFF",
                IsBold = bool.TryParse(graphicNode.Element("IsBold")?.Value, out var gb) && gb,
                IsItalic = bool.TryParse(graphicNode.Element("IsItalic")?.Value, out var gi) && gi,
                TextAlignment = graphicNode.Element("TextAlignment")?.Value ?? "Center",
                HasOutline = bool.TryParse(graphicNode.Element("HasOutline")?.Value, out var ho) && ho,
                OutlineColorHex = graphicNode.Element("OutlineColor")?.Value ?? "#000000",
                OutlineThickness = ParseDouble(graphicNode.Element("OutlineThickness")?.Value, 4.0),
                ShadowOpacity = ParseDouble(graphicNode.Element("ShadowOpacity")?.Value, 1.0),
                HasTextOutline = bool.TryParse(graphicNode.Element("HasTextOutline")?.Value, out var gto) && gto,
                TextOutlineColorHex = graphicNode.Element("TextOutlineColor")?.Value ?? "#000000",
                TextOutlineThickness = ParseDouble(graphicNode.Element("TextOutlineThickness")?.Value, 2.0),
                Tracking = ParseDouble(graphicNode.Element("Tracking")?.Value, 0.0),
                LineSpacing = ParseDouble(graphicNode.Element("LineSpacing")?.Value, 0.0),
                AnimationType = graphicNode.Element("AnimationType")?.Value ?? "None",
                AnimationExitType = graphicNode.Element("AnimationExitType")?.Value ?? "None",
                AnimationEndPercent = ParseDouble(graphicNode.Element("AnimationEndPercent")?.Value, 100.0),
                AnimationEasing = graphicNode.Element("AnimationEasing")?.Value ?? "EaseOut",
                TypingMode = graphicNode.Element("TypingMode")?.Value ?? "CharacterLevel",
                AnimationFadeInOut = bool.TryParse(graphicNode.Element("AnimationFadeInOut")?.Value, out var fadeIO) && fadeIO,
                AnimationFadeOut = bool.TryParse(graphicNode.Element("AnimationFadeOut")?.Value, out var fadeO) && fadeO,
                HasBackground = bool.TryParse(graphicNode.Element("HasBackground")?.Value, out var gbg) && gbg,
                BackgroundColorHex = graphicNode.Element("BackgroundColor")?.Value ?? "#000000",
                BackgroundOpacity = ParseDouble(graphicNode.Element("BackgroundOpacity")?.Value, 0.6),
                CornerRadius = ParseDouble(graphicNode.Element("CornerRadius")?.Value, 12.0),
                Padding = ParseDouble(graphicNode.Element("Padding")?.Value, 20.0),
                BackgroundWidth = ParseDouble(graphicNode.Element("BackgroundWidth")?.Value, 0.0),
                BackgroundHeight = ParseDouble(graphicNode.Element("BackgroundHeight")?.Value, 0.0),
                FillColorHex = graphicNode.Element("FillColor")?.Value ?? "#FF0055FF",
                StrokeColorHex = graphicNode.Element("StrokeColor")?.Value ?? "#FFFFFF",
                StrokeThickness = ParseDouble(graphicNode.Element("StrokeThickness")?.Value, 2.0),
                ShapeCornerRadius = ParseDouble(graphicNode.Element("ShapeCornerRadius")?.Value, 0.0),
                ShapeWidth = ParseDouble(graphicNode.Element("ShapeWidth")?.Value, 300.0),
                ShapeHeight = ParseDouble(graphicNode.Element("ShapeHeight")?.Value, 200.0),
            };
            // Kind and ShapeType use Enum.TryParse, which is case-sensitive and also accepts
            // numeric text; a failed parse leaves the value the new GraphicClipData starts with.
            if (Enum.TryParse<GraphicKind>(graphicNode.Element("Kind")?.Value, out var gkind))
            {
                clip.GraphicData.Kind = gkind;
            }
            if (Enum.TryParse<GraphicShapeType>(graphicNode.Element("ShapeType")?.Value, out var gshape))
            {
                clip.GraphicData.ShapeType = gshape;
            }
        }

        // Audio transform data.
        var audioNode = flexNode.Element("Playback");
        // Playback settings change only when this block exists.
        if (audioNode != null)
        {
            // Volume, pan and speed keep their current values when missing, so values such as gain
            // and pan mapped from FCP7 audio filters survive an incomplete node.
            clip.Volume = ParseDouble(audioNode.Element("Volume")?.Value, clip.Volume);
            clip.Pan = ParseDouble(audioNode.Element("pan")?.Value, clip.Pan);
            // Mute is only changed when the stored value parses; otherwise the import's own mute
            // decision stands.
            clip.IsAudioMuted = bool.TryParse(audioNode.Element("IsAudioMuted")?.Value, out var ma) ? ma : clip.IsAudioMuted;
            clip.Speed = ParseDouble(audioNode.Element("Speed")?.Value, clip.Speed);
            // Reverse is off unless stored as true.
            clip.IsReversed = bool.TryParse(audioNode.Element("IsReversed")?.Value, out var rev) && rev;
            // Stored fade durations are seconds and override the durations derived from
            // transitions.
            clip.FadeInDuration = TimeSpan.FromSeconds(ParseDouble(audioNode.Element("fade_in_duration")?.Value, clip.FadeInDuration.TotalSeconds));
            clip.FadeOutDuration = TimeSpan.FromSeconds(ParseDouble(audioNode.Element("fade_out_duration")?.Value, clip.FadeOutDuration.TotalSeconds));
            // Each transition name is replaced only by a non-blank stored value; otherwise the
            // current name stays, which ToProjectClip sets to Fade for fade-in, fade-out and
            // crossfade.
            var fi = audioNode.Element("FadeInTransition")?.Value;
            if (fi is not null && !string.IsNullOrWhiteSpace(fi)) clip.FadeInTransition = fi;
            var fo = audioNode.Element("FadeOutTransition")?.Value;
            if (fo is not null && !string.IsNullOrWhiteSpace(fo)) clip.FadeOutTransition = fo;
            var xf = audioNode.Element("CrossfadeTransition")?.Value;
            if (xf is not null && !string.IsNullOrWhiteSpace(xf)) clip.CrossfadeTransition = xf;
            var hex = audioNode.Element("HeadCrossfadeTransition")?.Value;
            if (hex is not null && !string.IsNullOrWhiteSpace(hex)) clip.HeadCrossfadeTransition = hex;
            var txe = audioNode.Element("TailCrossfadeTransition")?.Value;
            if (txe is not null && !string.IsNullOrWhiteSpace(txe)) clip.TailCrossfadeTransition = txe;
            // These three easings use ?? instead of a blank check, so an empty element sets an
            // empty string, while the head and tail easings below ignore blank values.
            clip.FadeInEasing = audioNode.Element("FadeInEasing")?.Value ?? clip.FadeInEasing;
            clip.FadeOutEasing = audioNode.Element("FadeOutEasing")?.Value ?? clip.FadeOutEasing;
            clip.CrossfadeEasing = audioNode.Element("CrossfadeEasing")?.Value ?? clip.CrossfadeEasing;
            var hcf = audioNode.Element("HeadCrossfadeEasing")?.Value;
            if (hcf is not null && !string.IsNullOrWhiteSpace(hcf)) clip.HeadCrossfadeEasing = hcf;
            var tcf = audioNode.Element("TailCrossfadeEasing")?.Value;
            if (tcf is not null && !string.IsNullOrWhiteSpace(tcf)) clip.TailCrossfadeEasing = tcf;
            // The one-argument ParseDouble returns a nullable value; each shadowed duration, in
            // seconds, is assigned only when it yields one, and otherwise keeps its current value.
            if (ParseDouble(audioNode.Element("ShadowedFadeInDuration")?.Value) is double sfi) clip.ShadowedFadeInDuration = TimeSpan.FromSeconds(sfi);
            if (ParseDouble(audioNode.Element("ShadowedFadeOutDuration")?.Value) is double sfo) clip.ShadowedFadeOutDuration = TimeSpan.FromSeconds(sfo);
        }
    }
}
