// Readable string table StabilizerParams: the stabilizer parameter names that its callers use.
namespace WelvoVan.ViewModels;

public static class StabilizerParams
{
    public const string Accuracy = "Accuracy";
    public const string Shakiness = "Shakiness";
    public const string Smoothing = "Smoothing";
    public const string Zoom = "Zoom";
}
