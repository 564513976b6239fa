namespace WelvoVan.Models;

/// <summary>The named look filters that a preview layer's Filter string can hold.</summary>
public enum FilterType
{
    Glow,
    Glow2,
    GlowSelection,
    ThermalSelection,
    Threshold,
    ColorThreshold,
    MotionBlur
}

public static class FilterTypeExtensions
{
    /// <summary>The filter's name as the Filter property stores it.</summary>
    public static string AsComponentString(this FilterType type) => type switch
    {
        FilterType.Glow2 => "Glow 2",
        FilterType.GlowSelection => "Glow Selection",
        FilterType.ThermalSelection => "Thermal Selection",
        FilterType.ColorThreshold => "Color Threshold",
        FilterType.MotionBlur => "Motion Blur",
        _ => type.ToString()
    };
}
