namespace WelvoVan.Models;

public enum RenderSourcePolicy
{
    OriginalOnly,
    PreferProxy,
    PreferOriginal,
}
