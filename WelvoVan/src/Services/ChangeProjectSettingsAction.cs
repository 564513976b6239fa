/*
 * Switches the project between two captured settings states: after for execute, before for undo.
 * Each switch writes width, height, frame rate and orientation to the main view model and applies
 * every stored clip snapshot to its clip.
 */
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.ViewModels;

namespace WelvoVan.Services;

public class ChangeProjectSettingsAction : IUndoableAction
{
    private readonly MainViewModel _main;
    private readonly ProjectSettingsState _before;
    private readonly ProjectSettingsState _after;
    private readonly string _description;

    public string Description => _description;

    public ChangeProjectSettingsAction(MainViewModel main, string description, ProjectSettingsState before, ProjectSettingsState after)
    {
        _main = main;
        _before = before;
        _after = after;
        _description = description;
    }

    public void Execute() => Apply(_after);

    public void Undo() => Apply(_before);

    private void Apply(ProjectSettingsState state)
    {
        _main.ProjectWidth = state.Width;
        _main.ProjectHeight = state.Height;
        _main.ProjectFps = state.Fps;
        _main.ApplyOrientationFlags(state.IsLandscape, state.IsPortrait);

        foreach (var (clip, snapshot) in state.Clips)
            snapshot.Apply(clip);

        // Runs last, after both the project values and all clip snapshots have been written.
        _main.RefreshAfterProjectSettingsChange();
    }
}
