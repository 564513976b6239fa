/*
 * Undoable rename of a timeline clip that also rewrites its graphic display index name and, when
 * the clip has a media item, that item's file name. The constructor records the prior values of
 * all three. Execute and Undo both go through ApplyName, which sets them and then runs the
 * optional change callback.
 */
using System;
using WelvoVan.Models;

namespace WelvoVan.Services
{
    public class RenameClipAction : IUndoableAction
    {
        private readonly TimelineClip _clip;
        private readonly string _oldName;
        private readonly string _newName;
        private readonly string? _oldIndexName;
        private readonly string? _oldMediaFileName;
        private readonly Action? _onChanged;

        public string Description => "Rename Clip to " + _newName + ".";

        public RenameClipAction(TimelineClip clip, string oldName, string newName, Action? onChanged = null)
        {
            _clip = clip;
            _oldName = oldName;
            _newName = newName;
            // A null index name is stored as empty, so Undo writes an empty string, not null, back
            // to GraphicDisplayIndexName.
            _oldIndexName = clip.GraphicDisplayIndexName ?? string.Empty;
            _oldMediaFileName = clip.MediaItem?.FileName;
            _onChanged = onChanged;
        }

        public void Execute() => ApplyName(_newName, _newName, _newName);

        public void Undo()  => ApplyName(_oldName, _oldIndexName, _oldMediaFileName);

        private void ApplyName(string name, string? indexName, string? mediaFileName)
        {
            _clip.Name = name;
            _clip.GraphicDisplayIndexName = indexName;
            // When the clip had no media item at construction, the saved file name is null and
            // Undo leaves the current file name untouched.
            if (_clip.MediaItem != null && mediaFileName != null)
                _clip.MediaItem.FileName = mediaFileName;
            _onChanged?.Invoke();
        }
    }
}
