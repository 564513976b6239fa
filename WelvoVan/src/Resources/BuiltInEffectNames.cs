// Readable string table BuiltInEffectNames: the effect names that its callers use.
namespace WelvoVan.Models;

public static class BuiltInEffectNames
{
    public const string Blur = "Blur";
    public const string Deform = "Deform";
    public const string EdgeSharpen = "Sharpen";
    public const string Mask = Constants.Masks.Shape;
    public const string MotionBlur = "Blur";
    public const string MotionBlurCv = "Motion Blur CV";
    public const string Pixelate = "Pixelate";
    // The strobe and its two variants (as the catalog names the base one).
    public const string Strobe = "Strobe";
    public const string StrobeAb = "Strobe AB";
    public const string StrobeMf = "Strobe MF";
    public const string Wave = "Wave";
    public const string WaveOk = "Wave OK";
}
