/*
 * Adds a media bin to the pool as an undoable step and takes it out again on undo. Bin state is
 * refreshed after either change.
 */
using System;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services;

public class AddMediaBinAction : IUndoableAction
{
    private readonly MediaPoolViewModel _pool;
    private readonly MediaBin _bin;
    private readonly int _index;
    private readonly string _description;

    public string Description => _description;

    public AddMediaBinAction(MediaPoolViewModel pool, MediaBin bin, int index)
    {
        _pool = pool;
        _bin = bin;
        _index = index;
        _description = $"Mediathek erstellen: \"{bin.Name}\"";
    }

    public void Execute()
    {
        if (!_pool.Bins.Contains(_bin))
        {
            // The stored index is clamped to 0..Count, so a bin recorded at index 5 in a pool that
            // now holds 3 bins is placed at the end, at 3.
            int insertAt = Math.Clamp(_index, 0, _pool.Bins.Count);
            _pool.Bins.Insert(insertAt, _bin);
        }
        _pool.RefreshBinState();
    }

    public void Undo()
    {
        _pool.Bins.Remove(_bin);
        // Undo clears the active bin id when it is the removed bin.
        if (_pool.ActiveBinId == _bin.Id) _pool.ActiveBinId = null;
        _pool.RefreshBinState();
    }
}
