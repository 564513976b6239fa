/*
 * Kinds of graphic item; the default value (zero) is None, meaning no graphic.
 */
namespace WelvoVan.Models;

public enum GraphicKind
{
    None,
    Text,
    Shape
}
