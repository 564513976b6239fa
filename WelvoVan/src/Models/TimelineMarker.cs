/*
 * Holds a named point in time for a sequence, named Marker by default.
 */
using System;

namespace WelvoVan.Models;

public class TimelineMarker
{
    public TimeSpan Time { get; set; }
    public string Name { get; set; } = "Marker";
}
