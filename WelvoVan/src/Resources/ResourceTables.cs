// Readable tables of WelvoVan.Resources: the texts and resource keys that their callers use.
namespace WelvoVan.Resources;

public static class PreviewView
{
    public const string InvertMask = "Invert mask";
    public const string InvertMaskHint = "Show the outside of the mask instead of the inside";
}

public static class ThemeColorKeys
{
    // Resource keys; callers fall back to their own brush when the theme does not define them.
    public const string BorderDefaultBrush = "BorderDefaultBrush";
    public const string BorderSelectedBrush = "BorderSelectedBrush";
}
