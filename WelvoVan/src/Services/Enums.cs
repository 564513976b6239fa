// ═════════════════════════════════════════════════════════════════════════════
// Shared Enums
// ═════════════════════════════════════════════════════════════════════════════
namespace WelvoVan.Services
{
    /// <summary>
    /// Members take the values 0 to 4 in the order listed, so default(LogLevel) is Debug.
    /// </summary>
    public enum LogLevel { Debug, Info, Warning, Error, Fatal }

    /// <summary>
    /// Transformation is value 0 and so the default.
    /// </summary>
    public enum KeyframeType { Transformation, Crop, Deform, Effect, Camera, Space3D }
}

namespace WelvoVan.Services.BackgroundRemoval
{
    /// <summary>
    /// Rvm is value 0 and the default.
    /// </summary>
    public enum MattingEngine { Rvm, BiRefNet }
}
