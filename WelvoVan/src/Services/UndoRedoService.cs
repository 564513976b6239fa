namespace WelvoVan.Services
{
    /// <summary>
    /// Manages undo/redo history using the Command pattern.
    /// </summary>
    public class UndoRedoService : IUndoRedoService
    {
        /// <summary>
        /// The newest action is on top of each stack. Redo entries stay valid only until a new
        /// action is recorded.
        /// </summary>
        private readonly Stack<IUndoableAction> _undoStack = new();
        private readonly Stack<IUndoableAction> _redoStack = new();
        private const int MaxHistory = 500;

        public bool CanUndo => _undoStack.Count > 0;
        public bool CanRedo => _redoStack.Count > 0;

        public string? UndoDescription => CanUndo ? _undoStack.Peek().Description : null;
        public string? RedoDescription => CanRedo ? _redoStack.Peek().Description : null;

        public event Action? StateChanged;

        /// <summary>
        /// Executes an action and records it for undo.
        /// </summary>
        public void Execute(IUndoableAction action)
        {
            // Execute runs before Record. If it throws, nothing is recorded and the redo history
            // survives.
            action.Execute();
            Record(action);
        }

        /// <summary>
        /// Records an action that has already been performed.
        /// </summary>
        public void Record(IUndoableAction action)
        {
            _undoStack.Push(action);
            // A newly recorded action starts a new branch, so the undone actions can no longer be
            // redone.
            _redoStack.Clear();

            // Trim history if it exceeds the max, discarding the oldest entries
            if (_undoStack.Count > MaxHistory)
            {
                // ToArray returns the top first, so indexes 0..MaxHistory-1 are the newest
                // entries. Pushing them from the highest index down to 0 rebuilds the stack with
                // the newest on top and drops the single oldest entry.
                var kept = _undoStack.ToArray(); // newest first
                _undoStack.Clear();
                for (int i = MaxHistory - 1; i >= 0; i--)
                {
                    _undoStack.Push(kept[i]);
                }
            }

            StateChanged?.Invoke();
        }

        /// <summary>
        /// Undoes the last performed action.
        /// </summary>
        public bool Undo()
        {
            if (!CanUndo) return false;

            var action = _undoStack.Pop();
            try
            {
                action.Undo();
            }
            catch (Exception ex)
            {
                // On failure the action goes back onto the undo stack so the stacks keep matching
                // the document. The redo stack is left unchanged.
                _undoStack.Push(action); // Restore
                AppLogger.LogError(Loc.Format("Undo/redo", "UndoRedoFailedUndoFormat", action.Description, ex.Message), Loc.Format("Undo/redo", "UndoRedoLog"), ex);
                StateChanged?.Invoke();
                return false;
            }

            _redoStack.Push(action);
            StateChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Re-executes the last undone action.
        /// </summary>
        public bool Redo()
        {
            if (!CanRedo) return false;

            var action = _redoStack.Pop();
            try
            {
                // Redo calls Execute again, so actions must be re-executable after their Undo.
                action.Execute();
            }
            catch (Exception ex)
            {
                _redoStack.Push(action); // Restore
                AppLogger.LogError(Loc.Format("Undo/redo", "UndoRedoFailedRedoFormat", action.Description, ex.Message), Loc.Format("Undo/redo", "UndoRedoLog"), ex);
                StateChanged?.Invoke();
                return false;
            }

            _undoStack.Push(action);
            StateChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Clears all undo/redo history.
        /// </summary>
        public void Clear()
        {
            _undoStack.Clear();
            _redoStack.Clear();
            StateChanged?.Invoke();
        }
    }
}
