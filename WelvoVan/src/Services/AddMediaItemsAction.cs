/*
 * Records each added media item with its current pool index so the add can be redone and undone.
 * Execute reinserts any item missing from the pool; Undo deselects and removes every item. Both
 * end with a pool refresh.
 */
using System.Collections.Generic;
using System.Linq;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services;

public class AddMediaItemsAction : IUndoableAction
{
    private readonly MediaPoolViewModel _pool;
    private readonly List<(MediaItem Item, int Index)> _entries;
    private readonly string _description;

    public string Description => _description;

    public AddMediaItemsAction(MediaPoolViewModel pool, IEnumerable<MediaItem> items)
    {
        _pool = pool;
        _entries = new List<(MediaItem, int)>();
        foreach (var item in items)
        {
            if (item == null)
                continue;

            // An item that is not yet in the pool gets index -1 here, and Execute treats that as
            // an append.
            int originalIndex = _pool.MediaItems.IndexOf(item);
            _entries.Add((item, originalIndex));
        }

        _description = _entries.Count == 1
            ? $"\"{_entries[0].Item.FileName}\" hinzufügen"
            : $"{_entries.Count} Einträge hinzufügen";
    }

    public void Execute()
    {
        foreach (var (item, idx) in _entries)
        {
            if (!_pool.MediaItems.Contains(item))
            {
                // An index of -1 or one past the end falls back to appending. For example, with 4
                // items and a stored index of 7, the item goes to position 4.
                int insertAt = (idx < 0 || idx > _pool.MediaItems.Count) ? _pool.MediaItems.Count : idx;
                _pool.MediaItems.Insert(insertAt, item);
            }
        }

        _pool.RefreshAfterMediaPoolMutation();
    }

    public void Undo()
    {
        foreach (var (item, _) in _entries)
        {
            item.IsSelected = false;
            _pool.MediaItems.Remove(item);
        }

        _pool.RefreshAfterMediaPoolMutation();
    }
}
