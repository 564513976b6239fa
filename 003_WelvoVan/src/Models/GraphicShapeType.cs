namespace WelvoVan.Models;

public enum GraphicShapeType
{
    Box,
    Circle
}
