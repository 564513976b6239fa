// Readable string table PropertyNames: the property names that its callers use.
namespace WelvoVan.ViewModels;

/// <summary>
/// Each value equals its field name. Nothing ties these strings to real properties, so a renamed
/// property must be changed here by hand.
/// </summary>
public static class PropertyNames
{
    public const string CenterPointX = "CenterPointX";
    public const string CenterPointY = "CenterPointY";
    public const string PositionX = "PositionX";
    public const string PositionY = "PositionY";
    public const string PositionZ = "PositionZ";
    public const string Rotation = "Rotation";
    public const string RotationX = "RotationX";
    public const string RotationY = "RotationY";
    public const string RotationZ = "RotationZ";
    public const string Scale = "Scale";
    public const string ScaleX = "ScaleX";
    public const string ScaleY = "ScaleY";
    public const string ScaleZ = "ScaleZ";
    public const string Transform = "Transform";
    public const string Transformation = "Transformation";
}
