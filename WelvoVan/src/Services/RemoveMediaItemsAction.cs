/*
 * Removes media items from the pool as an undoable step. It records each item's position at
 * construction so undo can restore the original order.
 */
using System.Collections.Generic;
using System.Linq;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services;

public class RemoveMediaItemsAction : IUndoableAction
{
    private readonly MediaPoolViewModel _pool;
    private readonly List<(MediaItem Item, int Index)> _entries;
    private readonly string _description;

    public string Description => _description;

    public RemoveMediaItemsAction(MediaPoolViewModel pool, IEnumerable<MediaItem> items)
    {
        _pool = pool;
        _entries = new List<(MediaItem, int)>();
        foreach (var item in items)
        {
            var idx = _pool.MediaItems.IndexOf(item);
            if (idx < 0) idx = _entries.Count;
            _entries.Add((item, idx));
        }
        // Sorting by index lets Undo reinsert from front to back. For example, removing the items
        // at indices 1 and 3 from [a,b,c,d] leaves [a,c]; undo inserts b at 1, then d at 3.
        _entries = _entries.OrderBy(e => e.Index).ToList();

        _description = _entries.Count == 1
            ? $"\"{_entries[0].Item.FileName}\" entfernen"
            : $"{_entries.Count} Einträge entfernen";
    }

    public void Execute()
    {
        foreach (var (item, _) in _entries)
        {
            item.IsSelected = false;
            _pool.MediaItems.Remove(item);
        }
        _pool.RefreshAfterMediaPoolMutation();
    }

    public void Undo()
    {
        foreach (var (item, idx) in _entries)
        {
            int insertAt = (idx < 0 || idx > _pool.MediaItems.Count) ? _pool.MediaItems.Count : idx;
            // An item still in the pool is moved rather than inserted, so undo never holds it
            // twice.
            if (_pool.MediaItems.Contains(item))
                _pool.MediaItems.Move(_pool.MediaItems.IndexOf(item), insertAt);
            else
                _pool.MediaItems.Insert(insertAt, item);
        }
        _pool.RefreshAfterMediaPoolMutation();
    }
}
