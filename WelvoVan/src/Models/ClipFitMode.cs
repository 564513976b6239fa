/*
 * Ways a clip can be sized to a frame; the default value (zero) is None.
 */
namespace WelvoVan.Models;

public enum ClipFitMode
{
    None,
    Fit,
    Fill,
    Stretch
}
