/*
 * Defines the mutable data shape of a project: top-level settings and timeline state, media items
 * that can point at a bin by id, layers holding clips, and separate ProjectTimeline entries that
 * each carry their own duration, playhead, loop, zoom, markers and tracks. All types are plain
 * property bags with defaults, so a new instance is already populated. Several properties are
 * aliases over one backing value (Tracks over Layers, TrackIndex over LayerIndex, TrackType over
 * LayerType), so code using either name sees the same data.
 */
using System;
using System.Collections.Generic;
namespace WelvoVan.Models;
public class ProjectModel
{
    public string Version { get; set; } = "1.0";
    public string ProjectName { get; set; } = "Untitled Project";
    /// <summary>
    /// Each initializer reads the clock separately when an instance is built, so CreatedDate and
    /// ModifiedDate can differ slightly on a fresh object.
    /// </summary>
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedDate { get; set; } = DateTime.UtcNow;
    public TimeSpan TimelineDuration { get; set; } = TimeSpan.FromMinutes(3.0);
    public TimeSpan PlayheadPosition { get; set; } = TimeSpan.Zero;
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public double FrameRate { get; set; } = 25.0;
    public bool IsPortraitMode { get; set; } = false;
    public string AspectRatio { get; set; } = "16:9";
    public bool HasLoopRegion { get; set; } = false;
    public TimeSpan LoopInPosition { get; set; } = TimeSpan.Zero;
    public TimeSpan LoopOutPosition { get; set; } = TimeSpan.Zero;
    /// <summary>
    /// Every list starts as a new empty list per instance, so no two projects share one.
    /// </summary>
    public List<TimelineMarker> Markers { get; set; } = new List<TimelineMarker>();
    public List<ProjectMediaItem> MediaItems { get; set; } = new List<ProjectMediaItem>();
    public List<ProjectMediaBin> MediaBins { get; set; } = new List<ProjectMediaBin>();
    public List<ProjectLayer> Layers { get; set; } = new List<ProjectLayer>();
    /// <summary>
    /// Setting Tracks replaces Layers itself, and both names then return the same list object.
    /// </summary>
    public List<ProjectLayer> Tracks
    {
        get => Layers;
        set => Layers = value;
    }
    public List<ProjectTimeline> Timelines { get; set; } = new List<ProjectTimeline>();
    /// <summary>
    /// Nothing here ties this to the Timelines count; with the default empty list, index 0 names no
    /// entry.
    /// </summary>
    public int ActiveTimelineIndex { get; set; } = 0;
}
public class ProjectTimeline
{
    /// <summary>
    /// Each timeline gets a fresh Guid, whereas media items and bins start at Guid.Empty until an
    /// Id is assigned.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Timeline 1";
    public TimeSpan TimelineDuration { get; set; } = TimeSpan.FromMinutes(3.0);
    public TimeSpan PlayheadPosition { get; set; } = TimeSpan.Zero;
    public bool HasLoopRegion { get; set; } = false;
    public TimeSpan LoopInPosition { get; set; } = TimeSpan.Zero;
    public TimeSpan LoopOutPosition { get; set; } = TimeSpan.Zero;
    public double PixelsPerSecond { get; set; } = 50.0;
    public double ZoomLevel { get; set; } = 0.5;
    public List<TimelineMarker> Markers { get; set; } = new List<TimelineMarker>();
    public List<ProjectLayer> Tracks { get; set; } = new List<ProjectLayer>();
}
public class ProjectMediaItem
{
    public Guid Id { get; set; } = Guid.Empty;
    public bool IsNest { get; set; } = false;
    public Guid? NestedTimelineId { get; set; } = null;
    public Guid? BinId { get; set; } = null;
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    /// <summary>
    /// This has no initializer, so it and ThumbnailPath start null, unlike the other strings here,
    /// which start empty.
    /// </summary>
    public string ProxyFilePath { get; set; }

    public bool ProxySuppressed { get; set; } = false;
    public bool ProxyDisabled { get; set; } = false;
    /// <summary>
    /// It is uninitialised, so it holds the enum's zero value; LayerType on layers behaves the same
    /// way.
    /// </summary>
    public MediaType Type { get; set; }
    public TimeSpan Duration { get; set; } = TimeSpan.Zero;
    public int Width { get; set; } = 0;
    public int Height { get; set; } = 0;
    public double FrameRate { get; set; } = 0.0;
    public string VideoCodec { get; set; } = string.Empty;
    public string AudioCodec { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; } = 0L;
    public string ThumbnailPath { get; set; }
    public bool HasVideoStream { get; set; } = false;
    public bool HasAudioStream { get; set; } = false;
    public double Rotation { get; set; } = 0.0;
    public string PixelFormat { get; set; } = string.Empty;
    public int BitDepth { get; set; }
}
public class ProjectMediaBin
{
    public Guid Id { get; set; } = Guid.Empty;
    public string Name { get; set; } = string.Empty;
}
public class ProjectLayer
{
    /// <summary>
    /// This starts as Guid.Empty and Height starts at 0, as neither has an initializer.
    /// </summary>
    public Guid Id { get; set; }
    public string Name { get; set; } = "Video 1";
    public int LayerIndex { get; set; } = 0;
    public int TrackIndex
    {
        get => LayerIndex;
        set => LayerIndex = value;
    }
    public double Height { get; set; }
    /// <summary>
    /// A height the user set; fitting the lanes to the viewport leaves it alone.
    /// </summary>
    public bool IsHeightCustomised { get; set; }
    public bool IsMuted { get; set; } = false;
    public bool IsLocked { get; set; } = false;
    public bool IsSolo { get; set; } = false;
    public string ColorHex { get; set; }
    public TimelineLayerType LayerType { get; set; }
    public TimelineLayerType TrackType
    {
        get => LayerType;
        set => LayerType = value;
    }
    public List<ProjectClip> Clips { get; set; } = new List<ProjectClip>();
}
