/*
 * Holds project width, height, frame rate, orientation flags and a list of clips paired with saved
 * snapshots, set through init setters. ChangeProjectSettingsAction reads it to apply one full
 * settings state.
 */
using System.Collections.Generic;
using WelvoVan.Models;

namespace WelvoVan.Services;

public sealed class ProjectSettingsState
{
    private readonly int _width;
    private readonly int _height;
    private readonly double _fps;
    private readonly bool _isLandscape;
    private readonly bool _isPortrait;
    /// <summary>
    /// Starts as an empty list, so a state built without Clips applies no snapshots. The list stays
    /// mutable even though the property has only an init setter.
    /// </summary>
    private readonly List<(TimelineClip Clip, ClipSnapshot Snapshot)> _clips = new List<(TimelineClip, ClipSnapshot)>();

    public int Width
    {
        get => _width;
        init => _width = value;
    }

    public int Height
    {
        get => _height;
        init => _height = value;
    }

    public double Fps
    {
        get => _fps;
        init => _fps = value;
    }

    public bool IsLandscape
    {
        get => _isLandscape;
        init => _isLandscape = value;
    }

    public bool IsPortrait
    {
        get => _isPortrait;
        init => _isPortrait = value;
    }

    public List<(TimelineClip Clip, ClipSnapshot Snapshot)> Clips
    {
        get => _clips;
        init => _clips = value;
    }
}
