// Readable string table StillCatalog: the still transition names that its callers use.
namespace WelvoVan.ViewModels;

public static class StillCatalog
{
    public const string CameraMoveKind = "Camera Move";
    public const string DefaultCameraEasing = "Linear";
    public const string SmartReframeEasing = "EaseInOut";
    public const string SmartReframeKind = "Smart Reframe";
}
