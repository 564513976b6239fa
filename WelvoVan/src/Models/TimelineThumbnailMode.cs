/*
 * Filmstrip aliases ThumbnailsStrip, while MiddleFrame and MiddleOnly alias FullClipSingleFrame.
 */
namespace WelvoVan.Models;

public enum TimelineThumbnailMode
{
    ThumbnailsStrip,
    HeadFrame,
    HeadMidTail,
    FullClipSingleFrame,
    None,
    Filmstrip = ThumbnailsStrip,
    MiddleFrame = FullClipSingleFrame,
    MiddleOnly = FullClipSingleFrame
}
