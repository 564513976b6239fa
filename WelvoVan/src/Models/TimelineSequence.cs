/*
 * Holds one timeline sequence: its tracks and markers together with playhead, duration, loop
 * region and zoom settings. Only Name and IsActive raise change notifications; the other
 * properties are plain auto-properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.ObjectModel;

namespace WelvoVan.Models;
/// <summary>
/// Represents a complete timeline sequence
/// </summary>
public partial class TimelineSequence : ObservableObject
{
    #region Fields
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private bool _isActive;
    #endregion

    #region Constructors
    public TimelineSequence()
    {
    }

    public TimelineSequence(string name)
    {
        Name = name;
    }
    #endregion

    #region Properties
    public Guid Id { get; set; } = Guid.NewGuid();
    public ObservableCollection<TimelineLayer> Tracks { get; set; } = new();
    public ObservableCollection<TimelineMarker> Markers { get; set; } = new();
    public TimeSpan PlayheadPosition { get; set; } = TimeSpan.Zero;
    public TimeSpan TimelineDuration { get; set; } = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Both loop positions start at zero and keep their values while HasLoopRegion is false;
    /// nothing here keeps LoopInPosition before LoopOutPosition.
    /// </summary>
    public bool HasLoopRegion { get; set; }
    public TimeSpan LoopInPosition { get; set; } = TimeSpan.Zero;
    public TimeSpan LoopOutPosition { get; set; } = TimeSpan.Zero;
    public double PixelsPerSecond { get; set; } = 50;
    public double ZoomLevel { get; set; } = 0.5;
    #endregion
}
