// Readable string table EffectKeys: the parameter names that its callers use.
namespace WelvoVan.ViewModels;

/// <summary>
/// Parameter names that are compared as exact text, spaces and capitals included, e.g. "Rgb Levels
/// Red".
/// </summary>
public static class EffectKeys
{
    public const string Amount = "Amount";
    public const string ColorSeparateRange = "Color Separate Range";
    public const string Hue = "Hue";
    public const string Intensity = "Intensity";
    public const string Method = "Method";
    /// <summary>
    /// The three RGB level names differ only in their last word, so each channel has its own
    /// distinct key.
    /// </summary>
    public const string RgbLevelsBlue = "Rgb Levels Blue";
    public const string RgbLevelsGreen = "Rgb Levels Green";
    public const string RgbLevelsRed = "Rgb Levels Red";
    public const string Size = "Size";
    public const string Temperature = "Temperature";
    public const string Tint = "Tint";
    public const string VignetteAmount = "Vignette Amount";
    public const string VignetteSize = "Vignette Size";
}
