// Readable string table EffectPropertyKeys: the effect parameter keys that its callers use.
namespace WelvoVan.ViewModels;

public static class EffectPropertyKeys
{
    public const string CenterPointX = "CenterPointX";
    public const string CenterPointY = "CenterPointY";
    public const string KeyframeUniformScale = "UniformScale";
    public const string PositionX = "PositionX";
    public const string PositionY = "PositionY";
    public const string ScaleX = "ScaleX";
    public const string ScaleY = "ScaleY";
}
