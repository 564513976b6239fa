/*
 * How finely text is split, from FullText down to single Characters.
 */
namespace WelvoVan.Models;

public enum TextBreakLevel
{
    FullText,
    Line,
    Word,
    Character
}
