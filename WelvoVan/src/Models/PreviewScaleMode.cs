/*
 * Ways of scaling the preview image; the default value (zero) is Fit.
 */
namespace WelvoVan.Models;

public enum PreviewScaleMode
{
    Fit,
    Fill,
    Stretch,
    ActualSize
}
