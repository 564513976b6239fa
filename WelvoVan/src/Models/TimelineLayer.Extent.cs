using System;
using System.Linq;

namespace WelvoVan.Models;

public partial class TimelineLayer
{
    /// <summary>Where the layer's first clip starts; zero for an empty layer.</summary>
    public TimeSpan StartTime => Clips.Count > 0 ? Clips.Min(c => c.StartTime) : TimeSpan.Zero;

    /// <summary>Where the layer's last clip ends; zero for an empty layer.</summary>
    public TimeSpan EndTime => Clips.Count > 0 ? Clips.Max(c => c.EndTime) : TimeSpan.Zero;

    /// <summary>A layer of picture clips, as opposed to an adjustment layer.</summary>
    public bool IsVideo => !IsAdjustmentLayer;

    /// <summary>True when the layer is heard or seen in the preview: unmuted with a visible clip.</summary>
    public bool IsInPreviewStack => !IsMuted && Clips.Any(c => c.HasVisualPresence && !c.IsVideoMuted);
}
