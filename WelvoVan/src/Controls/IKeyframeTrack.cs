using System;
using System.Collections.Generic;
using System.Windows;

namespace WelvoVan.Controls;

/// <summary>
/// Move operation captured on drag end: a keyframe moved from one key
/// time to another.
/// </summary>
public record struct KeyframeMove(double From, double To);

/// <summary>
/// Event args for bulk keyframe-move notifications. Lets the host apply
/// a batch of moves in one editor state-change tick rather than firing
/// a per-key event for every member of a multi-selection.
/// </summary>
public sealed class KeyframeMoveEventArgs :EventArgs
{
    /// <summary>
    /// One entry per keyframe of the selection, all applied together by the host.
    /// </summary>
    public IReadOnlyList<KeyframeMove> Moves { get; }
    /// <summary>
    /// When true, the host keeps each From key and adds a key at To instead of moving it.
    /// </summary>
    public bool IsCopy { get; }

    public KeyframeMoveEventArgs(IReadOnlyList<KeyframeMove> moves, bool isCopy =false)
    {
        Moves =moves;
        IsCopy =isCopy;
    }
}

/// <summary>Right-click context-menu request with the click time.</summary>
public sealed class KeyframeTimeEventArgs :EventArgs
{
    public double Seconds { get; }

    /// <summary>
    /// Mouse position of the right-click, used to place the context menu.
    /// </summary>
    public Point Position { get;  }

    public KeyframeTimeEventArgs(double seconds, Point position)
    {
        Seconds =seconds; Position =position;
    }
}

/// <summary>
/// Fired whenever the set of selected keyframes changes (marquee,
/// ctrl+click toggle, click-empty-space to clear, etc.). The host
/// uses this to drive multi-keyframe operations.
/// </summary>
public sealed class KeyframeSelectionEventArgs :EventArgs
{
    /// <summary>
    /// Key times of every selected keyframe after the change; empty when the selection was cleared.
    /// </summary>
    public IReadOnlyList<double> Times { get; }

    public KeyframeSelectionEventArgs(IReadOnlyList<double> times)
    {
        Times =times;
    }
}

/// <summary>
/// A key time paired with the name of its easing.
/// </summary>
public sealed record KeyEasingInfo(double Time, string Easing);
