/*
 * Declares an undo/redo stack of IUndoableAction entries. It exposes whether each direction is
 * possible, the description of the next step each way, and a StateChanged event.
 */
using System;

namespace WelvoVan.Services
{
    // =====================================================================================================
    //  IUndoRedoService — Global undo/redo stack for the editor
    // =====================================================================================================

    /// <summary>
    /// Interface for undo/redo action tracking.
    /// </summary>
    public interface IUndoRedoService
    {
        bool CanUndo { get; }
        bool CanRedo { get; }
        string UndoDescription { get; }
        string RedoDescription { get; }
        void Execute(IUndoableAction action);
        void Record(IUndoableAction action);
        bool Undo();
        bool Redo();
        void Clear();
        /// <summary>
        /// The event carries no arguments; handlers reread CanUndo, CanRedo and the descriptions.
        /// </summary>
        event Action StateChanged;
    }
}
