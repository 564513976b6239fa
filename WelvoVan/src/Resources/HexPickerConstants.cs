// Readable string table HexPickerConstants: the colour picker values that its callers use.
namespace WelvoVan.Views;

public static class HexPickerConstants
{
    /// <summary>
    /// BrightnessPercentSuffix and HexPrefix are pieces that get attached to a number or a hex
    /// value; they are not full texts.
    /// </summary>
    public const string BrightnessPercentSuffix = "%";
    public const string EyedropperContext = "ColorPicker";
    public const string HexPrefix = "#";
    /// <summary>
    /// Two rows of eight opaque colours each, written as #RRGGBB; White repeats the first entry of
    /// PresetRow1.
    /// </summary>
    public static readonly string[] PresetRow1 = { "#FFFFFF", "#000000", "#FF0000", "#00FF00", "#0000FF", "#FFFF00", "#00FFFF", "#FF00FF" };
    public static readonly string[] PresetRow2 = { "#808080", "#C0C0C0", "#800000", "#008000", "#000080", "#808000", "#008080", "#800080" };
    public const string PreviewAcceptValue = "OK";
    public const string PreviewInvalidValue = "Invalid";
    public const string White = "#FFFFFF";
}
