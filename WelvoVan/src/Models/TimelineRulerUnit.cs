/*
 * Units for ruler labels; the default value (zero) is Timecode.
 */
namespace WelvoVan.Models;

public enum TimelineRulerUnit
{
    Timecode,
    Seconds,
    Frames,
    Meters
}
