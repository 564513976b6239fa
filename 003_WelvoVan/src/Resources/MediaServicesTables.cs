// Readable tables of WelvoVan.Media.Services: the names that their callers use.
namespace WelvoVan.Media.Services;

public static class PointKind
{
    // The kind of mask point being dragged: a vertex (else one of its tangent handles).
    public const string Vertex = "Vertex";
}
