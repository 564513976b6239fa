/*
 * Two ways of showing the media pool, with Thumbnails as the default.
 */
namespace WelvoVan.Models;

public enum MediaPoolViewMode
{
    Thumbnails,
    List
}
