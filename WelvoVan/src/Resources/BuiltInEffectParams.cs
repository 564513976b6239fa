// Readable string table BuiltInEffectParams: the parameter names that its callers use.
namespace WelvoVan.Models;

/// <summary>
/// Callers compare the values, not the constant names. Size holds "Block Size", and Color is the
/// only lower-case value, so a case-sensitive match on "Color" would not find it.
/// </summary>
public static class BuiltInEffectParams
{
    /// <summary>
    /// Amplitude and Wavelength each pair with an X variant, whose value appends " X" to the base
    /// value.
    /// </summary>
    public const string Amplitude = "Amplitude";
    public const string AmplitudeX = "Amplitude X";
    public const string Angle = "Angle";
    public const string Color = "color";
    /// <summary>
    /// The deform set names four edges, four curves and four corner radii by side. Each radius has
    /// a Lite variant, spelled by appending " Lite" to its base value.
    /// </summary>
    public const string DeformCurveBottom = "Deform Curve Bottom";
    public const string DeformCurveLeft = "Deform Curve Left";
    public const string DeformCurveRight = "Deform Curve Right";
    public const string DeformCurveTop = "Deform Curve Top";
    public const string DeformEdgeBottom = "Deform Edge Bottom";
    public const string DeformEdgeLeft = "Deform Edge Left";
    public const string DeformEdgeRight = "Deform Edge Right";
    public const string DeformEdgeTop = "Deform Edge Top";
    public const string DeformHeight = "Deform Height";
    public const string DeformPinch = "Deform Pinch";
    public const string DeformPinchRadius = "Deform Pinch Radius";
    public const string DeformRadiusBottomLeft = "Deform Radius Bottom Left";
    public const string DeformRadiusBottomLeftLite = "Deform Radius Bottom Left Lite";
    public const string DeformRadiusBottomRight = "Deform Radius Bottom Right";
    public const string DeformRadiusBottomRightLite = "Deform Radius Bottom Right Lite";
    public const string DeformRadiusTopLeft = "Deform Radius Top Left";
    public const string DeformRadiusTopLeftLite = "Deform Radius Top Left Lite";
    public const string DeformRadiusTopRight = "Deform Radius Top Right";
    public const string DeformRadiusTopRightLite = "Deform Radius Top Right Lite";
    public const string DeformSkewX = "Deform Skew X";
    public const string DeformSkewY = "Deform Skew Y";
    public const string DeformWidth = "Deform Width";
    public const string Intensity = "Intensity";
    /// <summary>
    /// Mode pairs with the Mode_ entries of BuiltInEffectOptions, whose values are "Normal" and
    /// "Along Track".
    /// </summary>
    public const string Mode = "Mode";
    public const string Radius = "Radius";
    public const string Size = "Block Size";
    public const string Speed = "Speed";
    public const string Wavelength = "Wavelength";
    public const string WavelengthX = "Wavelength X";
}
