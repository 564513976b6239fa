/*
 * Defines two immutable data carriers: one describes a background-removal job by paths, source
 * size, timing, audio and image flags and engine settings, and the other is a progress snapshot
 * with percent, message and frame counts.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;

namespace WelvoVan.Services.BackgroundRemoval;

/// <summary>
/// The three paths are required init-only properties, so an instance cannot be created without all
/// of them.
/// </summary>
public sealed class BackgroundRemovalRequest
{
    public required string InputPath { get; init; }
    public required string ModelPath { get; init; }
    public required string OutputPath { get; init; }
    public int SourceWidth { get; init; }
    public int SourceHeight { get; init; }
    public double FrameRate { get; init; } = 30.0;
    public TimeSpan Start { get; init; } = TimeSpan.Zero;
    public TimeSpan Duration { get; init; }
    public bool HasAudio { get; init; }
    public bool IsImage { get; init; }
    public MattingEngine Engine { get; init; }
    public int MaxDimension { get; init; } = 1920;
    public float DownsampleRatio { get; init; } = 0.375f;
}

public sealed class BackgroundRemovalProgress
{
    public int Percent { get; init; }
    public string Message { get; init; }
    public int Frame { get; init; }
    public int TotalFrames { get; init; }
}
