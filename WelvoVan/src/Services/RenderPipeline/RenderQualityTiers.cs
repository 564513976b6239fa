namespace WelvoVan.Services.RenderPipeline;

/// <summary>
/// Encoder quality values for each <see cref="RenderQuality"/> tier: a CRF for the software
/// encoders and a constant-quality value for the hardware ones (lower is better in both).
/// </summary>
public static class RenderQualityTiers
{
    public static (int Crf, int HardwareQuality) For(RenderQuality quality) => quality switch
    {
        RenderQuality.Draft => (28, 30),
        RenderQuality.High => (18, 19),
        RenderQuality.Lossless => (0, 1),
        _ => (23, 24),
    };

    public static string LabelFor(RenderQuality quality) => quality switch
    {
        RenderQuality.Draft => "Draft",
        RenderQuality.High => "High",
        RenderQuality.Lossless => "Lossless",
        _ => "Normal",
    };
}
