/*
 * Mask drawing tools; unlike MaskShapeType, it has no Freeform option.
 */
namespace WelvoVan.Models;

public enum MaskActiveTool
{
    Rectangle,
    Circle
}
