// The values of the timeline's speed indicator pattern, as the timeline settings set them.
using System.Windows.Media;

namespace WelvoVan.ViewModels;

public static class SpeedIndicatorShaderConstants
{
    public static Color Color { get; private set; } = Colors.Black;
    public static double PlaybackSpeed { get; private set; } = 1.0;
    public static double TrackHeight { get; private set; } = 1.5;
    public static double Wavelength { get; private set; } = 1.0;

    // An ARGB hex or a named color; a value that does not parse keeps the current color.
    public static void UpdateColorFromHex(string? value)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(value) && ColorConverter.ConvertFromString(value) is Color color)
                Color = color;
        }
        catch (FormatException) { }
    }

    public static void UpdatePlaybackSpeed(double value) => PlaybackSpeed = value;

    public static void UpdateTrackHeight(double value) => TrackHeight = value;

    public static void UpdateWavelength(double value) => Wavelength = value;
}
