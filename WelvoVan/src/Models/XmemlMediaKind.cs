/*
 * Media kinds with Unknown as the zero default, so an unset value reads as Unknown.
 */
namespace WelvoVan.Models;

public enum XmemlMediaKind
{
    Unknown,
    Video,
    Audio,
    Image
}
