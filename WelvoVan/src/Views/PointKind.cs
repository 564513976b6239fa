namespace WelvoVan.Media.Services;

// What a mask point drag in the preview holds: the point itself or its tangent.
public enum PointKind
{
    Vertex,
    Tangent
}
