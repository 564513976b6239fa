using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelvoVan.Models;

/// <summary>
/// The core of a timeline clip: its place on the timeline, its source, playback, transform,
/// audio and fades. The other pieces build on these.
/// </summary>
public partial class TimelineClip
{
    [ObservableProperty]
    private MediaItem? _mediaItem;
}
