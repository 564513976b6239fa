namespace WelvoVan.Controls;

/// <summary>
/// The easing presets the text-animation thumbnails hand to EasingEquations.Ease, named by the
/// curve they give: a smooth in-out, an overshoot that hangs past the end, and a bounce that settles.
/// </summary>
public static class CubicBezierEasing
{
    public const string Cinematic = "Ease In-Out";
    public const string OffsetHang = "Elastic";
    public const string Settle = "Bounce";
}
