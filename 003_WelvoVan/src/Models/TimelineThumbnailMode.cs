namespace WelvoVan.Models;

public enum TimelineThumbnailMode
{
    ThumbnailsStrip,
    HeadFrame,
    HeadMidTail,
    FullClipSingleFrame
}
