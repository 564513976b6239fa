// Readable string table EngineConstants: the engine names that its callers use.
namespace WelvoVan.ViewModels;

public static class EngineConstants
{
    public const string GraphicType = "graphic";
    public const string ImageType = "image";
    public const string SignatureHashFormat = "X8";
    public const string SignatureSeparator = ":";
    public const string VideoType = "video";
    public const string ViewportMode2D = "2D";
    public const string ViewportMode3D = "3D";
    public const string WasmSignaturePrefix = "empty";
}
