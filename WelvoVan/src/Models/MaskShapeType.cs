/*
 * Shapes a mask can take, including a Freeform shape that has no matching MaskActiveTool.
 */
namespace WelvoVan.Models;

public enum MaskShapeType
{
    Rectangle,
    Circle,
    Freeform
}
