// Readable string table AppMessages: the drag tags that its callers use.
namespace WelvoVan.Views;

public static class AppMessages
{
    public const string DragTagTransformRotate = "Rotate";
    public const string DragTagTransformScale = "Scale";
}
