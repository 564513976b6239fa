/*
 * Enumerates four media kinds, numbered zero to three in order.
 */
namespace WelvoVan.Models;

public enum MediaType
{
    Video,
    Audio,
    Image,
    Text
}
