/*
 * Preview quality choices; the default value (zero) is Optimized rather than Original.
 */
namespace WelvoVan.Models;

public enum PreviewQualityMode
{
    Optimized,
    Original
}
