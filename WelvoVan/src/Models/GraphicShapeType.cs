/*
 * Lists graphic shapes; Rectangle and RoundedRectangle both share Box's value, zero.
 */
namespace WelvoVan.Models;

public enum GraphicShapeType
{
    Box,
    Circle,
    Rectangle = Box,
    RoundedRectangle = Box
}
