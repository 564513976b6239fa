/*
 * Lists render source choices; Original and Proxy alias the first two.
 */
namespace WelvoVan.Models;

public enum RenderSourcePolicy
{
    OriginalOnly,
    PreferProxy,
    PreferOriginal,
    Original = OriginalOnly,
    Proxy = PreferProxy,
}
