// Readable string table Strings (continued): the undo names and labels of the transformation editor.
namespace WelvoVan;

public static partial class Strings
{
    public const string EditClipTransformTitle = "Edit clip transform";
    /// <summary>
    /// Bound to Constants.Filters.None at compile time. Both must stay const, and changing that
    /// value changes this one after a rebuild.
    /// </summary>
    public const string None = Constants.Filters.None;
    public const string Preview_NoMedia_Status = "No media";
    public const string TransformationKeyCopyName = "Copy transformation keyframe";
    public const string TransformationKeyDeleteName = "Delete transformation keyframe";
    public const string TransformationKeyMoveName = "Move transformation keyframe";
    public const string TransformationKeyResetName = "Reset transformation";
    public const string TransformationKeyframeName = "Transformation keyframe";
    /// <summary>
    /// Position and rotation labels here are display text. They differ from the PropertyNames
    /// values and cannot stand in for them.
    /// </summary>
    public const string TransformationPositionName = "Position";
    public const string TransformationPositionZName = "Position Z";
    public const string TransformationPresetApplyName = "Apply transformation preset";
    public const string TransformationPresetCreateName = "Create transformation preset";
    public const string TransformationPresetLabel = "Preset";
    public const string TransformationRotateXName = "Rotate X";
    public const string TransformationRotateYName = "Rotate Y";
    public const string TransformationRotateZName = "Rotate Z";
    public const string TransformationRotationName = "Rotation";
    public const string TransformationScaleName = "Scale";
    public const string TransformationScaleZName = "Scale Z";
}
