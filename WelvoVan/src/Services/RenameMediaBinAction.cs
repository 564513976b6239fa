/*
 * Renames a media bin between a stored old and new name, refreshing bin state after the change on
 * both execute and undo.
 */
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services;

public class RenameMediaBinAction : IUndoableAction
{
    private readonly MediaPoolViewModel _pool;
    private readonly MediaBin _bin;
    private readonly string _oldName;
    private readonly string _newName;
    private readonly string _description;

    public string Description => _description;

    public RenameMediaBinAction(MediaPoolViewModel pool, MediaBin bin, string oldName, string newName)
    {
        _pool = pool;
        _bin = bin;
        _oldName = oldName;
        _newName = newName;
        // The description names the new name for both directions.
        _description = $"Mediathek umbenennen: \"{newName}\"";
    }

    public void Execute()
    {
        _bin.Name = _newName;
        _pool.RefreshBinState();
    }

    public void Undo()
    {
        _bin.Name = _oldName;
        _pool.RefreshBinState();
    }
}
