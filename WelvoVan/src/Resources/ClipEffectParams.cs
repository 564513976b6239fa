// Readable string table ClipEffectParams: the gradient map parameter names that its callers use.
namespace WelvoVan.Controls;

public static class ClipEffectParams
{
    public const string gmapBlend = "gmapBlend";
    public const string gmapModeIdx = "gmapModeIdx";
    public const string gmapStrength = "gmapStrength";
    public const string gmapStrengthPct = "gmapStrengthPct";
}
