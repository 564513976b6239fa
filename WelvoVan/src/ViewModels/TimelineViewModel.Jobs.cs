using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Models;

namespace WelvoVan.ViewModels;

public partial class TimelineViewModel : ObservableObject
{
    // The multi-clip job that RemoveBackgroundCommand or StabilizeVideoCommand is running.
    private string? _multiClipJobSource;
    private int _multiClipJobTotal;

    // The clip-menu commands run a job per target; each job works on the single selected clip.
    private Task RemoveBackgroundForClipAsync(TimelineClip clip)
    {
        SelectClipProgrammatically(clip);
        return StartBackgroundRemovalAsync();
    }

    private Task StabilizeVideoForClipAsync(TimelineClip clip)
    {
        SelectClipProgrammatically(clip);
        return StartVideoStabilizeAsync();
    }
}
