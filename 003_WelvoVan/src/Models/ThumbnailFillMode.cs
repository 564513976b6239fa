namespace WelvoVan.Models;

public enum ThumbnailFillMode
{
    RepeatTile,
    Stretch,
    CenterOnce
}
