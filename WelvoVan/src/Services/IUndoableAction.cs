/*
 * Declares one reversible step that has a description, a run method and an undo method.
 */
namespace WelvoVan.Services;

public interface IUndoableAction
{
    string Description { get; }
    void Execute();
    void Undo();
}
