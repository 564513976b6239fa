/*
 * Choices for audio monitoring; the default value (zero) is Off.
 */
namespace WelvoVan.Models;

public enum AudioMonitorMode
{
    Off,
    Mono,
    Stereo
}
