using System;
using System.Collections.Generic;
using WelvoVan.Video;

namespace WelvoVan.Media;

/// <summary>
/// Visible layer stack ordered bottom-to-top: first element is the base, final element is overlay topmost.
/// Disposing releases every frame held by the stack.
/// </summary>
public sealed class LayerCompositeResult : IDisposable
{
    public IReadOnlyList<LayerVideoEntry> Stack { get; }

    /// <summary>Top layer entry, or null when nothing is visible.</summary>
    public LayerVideoEntry? Primary { get; }

    public bool HasBaseOccluder { get; }

    /// <summary>Collected track count before viewport visibility culling.</summary>
    public int CollectedTrackCount { get; }
    public int VisibleTrackCount { get; }

    /// <summary>Human-readable eliminated layer trail for logs.</summary>
    public string CullingTrail { get; }

    public double TimelineSeconds { get; }

    public LayerCompositeResult(IReadOnlyList<LayerVideoEntry> stack, bool hasBaseOccluder,
        int collectedTrackCount, string cullingTrail, double timelineSeconds)
    {
        Stack = stack;
        HasBaseOccluder = hasBaseOccluder;
        CollectedTrackCount = collectedTrackCount;
        CullingTrail = cullingTrail;
        // Taken from the stack as given, so it counts the layers left after culling, while
        // CollectedTrackCount counts those before it.
        VisibleTrackCount = stack.Count;
        TimelineSeconds = timelineSeconds;
        // Primary is the last stack element, because the stack runs bottom to top.
        Primary = stack.Count > 0 ? stack[^1] : null;
    }

    /// <summary>
    /// Frees the frames of every entry, so the entries must not be used after disposal; a second
    /// call disposes the same frames again.
    /// </summary>
    public void Dispose()
    {
        // Guards a null stack, since the constructor stores whatever it is passed without checking
        // it.
        if (Stack is null) return;
        for (int i = 0; i < Stack.Count; i++)
            Stack[i].Frame?.Dispose();
    }
}
