namespace WelvoVan.ViewModels;

/// <summary>The preview viewport modes: the flat 2D canvas or the 3D space view.</summary>
public static class ViewportModes
{
    public const string Native2D = "Native2D";
    public const string Space3D = "Space3D";
}
