// Readable string table CeConstants: the effect and parameter names that its callers use.
namespace WelvoVan.ViewModels;

/// <summary>
/// Every effect value starts with "Effect " except EffectCrop. Its value is plain "Crop", which
/// equals ClipEffectCatalog.Crop.
/// </summary>
public static class CeConstants
{
    public const string EffectBlur = "Effect Blur";
    public const string EffectCreativeBlur = "Effect Creative Blur";
    public const string EffectCrop = "Crop";
    public const string EffectCropViewfinder = "Effect Crop Viewfinder";
    public const string EffectDropShadow = "Effect Drop Shadow";
    public const string EffectGlow = "Effect Glow";
    public const string EffectMotionBlur = "Effect Motion Blur";
    /// <summary>
    /// The four ParamCrop values equal the ClipEffectCatalog crop side names, so a parameter found
    /// in one table matches the other. ParamIntensity and ParamRadius likewise equal
    /// BuiltInEffectParams.Intensity and Radius.
    /// </summary>
    public const string ParamCropBottom = "Crop Bottom";
    public const string ParamCropLeft = "Crop Left";
    public const string ParamCropRight = "Crop Right";
    public const string ParamCropTop = "Crop Top";
    public const string ParamDirection = "Direction";
    public const string ParamIntensity = "Intensity";
    public const string ParamRadius = "Radius";
    public const string ParamScaleBottom = "Scale Bottom";
    public const string ParamScaleTop = "Scale Top";
    public const string ParamStrength = "Strength";
}
