namespace WelvoVan.Core;

/// <summary>Default values of effect parameters, kept as invariant-culture strings.</summary>
public static class EffectDefaultValues
{
    /// <summary>Opacity (percent) of a mask's coloured fill inside the mask.</summary>
    public const string DefaultColoredFillOpacity = "61.2";

    /// <summary>Opacity (percent) of a mask's coloured fill outside the mask.</summary>
    public const string DefaultColoredFillOutsideOpacity = "0";
}

/// <summary>Value rules shared by the effect parameter editors and the preview.</summary>
public static class EffectParameterModels
{
    /// <summary>A coloured fill opacity is a percentage: 0..100.</summary>
    public static double ClampColoredFillOpacityPercent(double value) => Math.Clamp(value, 0.0, 100.0);
}
