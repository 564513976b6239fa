/*
 * Kinds of timeline layer; the default value (zero) is Regular.
 */
namespace WelvoVan.Models;

public enum TimelineLayerType
{
    Regular,
    Adjustment,
    Motion
}
