// Readable string table DynamicEffectEngine: the effect and parameter names that its callers use.
namespace WelvoVan.Services;

/// <summary>
/// Every member is a compile-time constant, so code that uses these names gets the value embedded
/// in its own build; changing a value here means rebuilding every assembly that references it.
/// </summary>
public static class DynamicEffectEngine
{
    /// <summary>
    /// A colour written as #RRGGBB: six hex digits after the hash and no alpha channel.
    /// </summary>
    public const string DefRed = "#FF0000";
    /// <summary>
    /// Not every effect name starts with "Fx ": FxBlurGaussian and FxVhsRetro do not, so that
    /// prefix cannot be used to tell effect names apart from parameter names.
    /// </summary>
    public const string FxBlurGaussian = "Gaussian Blur";
    public const string FxColorBalance = "Fx Color Balance";
    public const string FxColorCorrection = "Fx Color Correction";
    public const string FxColorGrade = "Fx Color Grade";
    public const string FxColorTemperature = "Fx Color Temperature";
    public const string FxFastBlur = "Fx Fast Blur";
    public const string FxGlitch = "Fx Glitch";
    public const string FxMask = "Fx Mask";
    public const string FxSepia = "Fx Sepia";
    public const string FxTint = "Fx Tint";
    public const string FxVhsRetro = "VHS Retro";
    /// <summary>
    /// The P-prefixed members are parameter names; PIntensity holds the same text "Intensity" as
    /// EffectKeys.Intensity, so the two compare equal wherever they meet.
    /// </summary>
    public const string PBlendMode = "Blend Mode";
    public const string PBlurSize = "Blur Size";
    public const string PBlurStrength = "Blur Strength";
    public const string PBoxHeight = "Box Height";
    public const string PBoxMaxRadius = "Box Max Radius";
    public const string PBrightness = "Brightness";
    public const string PCbBlue = "Cb Blue";
    public const string PCbGreen = "Cb Green";
    public const string PCbRed = "Cb Red";
    public const string PContrast = "Contrast";
    public const string PDuration = "Duration";
    public const string PFrequency = "Frequency";
    public const string PGlitchColor = "Glitch Color";
    public const string PGlitchDuration = "Glitch Duration";
    public const string PGradeEnable = "Grade Enable";
    public const string PGradeTintSat = "Grade Tint Sat";
    public const string PGradeTintTemp = "Grade Tint Temp";
    public const string PIntensity = "Intensity";
    public const string POffset = "Offset";
    public const string PPosX = "Pos X";
    public const string PPosY = "Pos Y";
    public const string PRotation = "Rotation";
    public const string PSaturation = "Saturation";
    public const string PStretch = "Stretch";
    public const string PVhsNoise = "Vhs Noise";
    public const string PVhsScanlines = "Vhs Scanlines";
}
