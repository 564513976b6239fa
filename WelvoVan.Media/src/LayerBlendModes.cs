namespace WelvoVan.Video;

/// <summary>Names of the blend modes a layer can take.</summary>
public static class LayerBlendModes
{
    public const string Normal = "normal";
}
