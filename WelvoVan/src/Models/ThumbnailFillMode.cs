/*
 * Lists thumbnail fill modes; Actual equals CenterOnce and Fit equals Stretch.
 */
namespace WelvoVan.Models;

public enum ThumbnailFillMode
{
    RepeatTile,
    Stretch,
    CenterOnce,
    Actual = CenterOnce,
    Fit = Stretch
}
