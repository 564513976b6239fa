// Readable string table BuiltInEffectNames: the effect names that its callers use.
namespace WelvoVan.Models;

public static class BuiltInEffectNames
{
    public const string Blur = "Blur";
    public const string Deform = "Deform";
    public const string EdgeSharpen = "Edge Sharpen";
    public const string MotionBlur = "Motion Blur";
    public const string MotionBlurCv = "Motion Blur CV";
    public const string Wave = "Wave";
    public const string WaveOk = "Wave OK";
}
