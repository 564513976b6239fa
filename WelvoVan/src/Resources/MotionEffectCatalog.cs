// Readable string table MotionEffectCatalog: the effect names that its callers use.
namespace WelvoVan.ViewModels;

public static class MotionEffectCatalog
{
    public const string Crop3D = "3D Crop";
    public const string CropPhased = "Crop Phased";
    public const string FlipHorizontal = "Flip Horizontal";
    public const string FlipVertical = "Flip Vertical";
    public const string Move3D = "3D Move";
    public const string Reset3D = "3D Reset";
}
