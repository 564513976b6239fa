// Readable string table LanguageService: the undo texts that its callers look up by key; {0} is the effect name.
// A key without an entry comes back as it is.
namespace WelvoVan.Services;

public static class LanguageService
{
    private static readonly Dictionary<string, string> Table = new(StringComparer.Ordinal)
    {
        ["UndoAction.AddDeformKeyframe"] = "Add deform keyframe",
        ["UndoAction.CopyDeformKeyframe"] = "Copy deform keyframe",
        ["UndoAction.MoveDeformKeyframe"] = "Move deform keyframe",
        ["UndoAction.DeleteDeformKeyframe"] = "Delete deform keyframe",
        ["UndoAction.PasteDeformKeyframe"] = "Paste deform keyframe",
        ["UndoAction.ResetDeformKeyframe"] = "Reset deform keyframe",
        ["UndoAction.ChangeDeformEasing"] = "Change deform easing",
        ["UndoAction.ClearDeformKeyframes"] = "Clear deform keyframes",
        ["UndoAction.AddKeyframeEffect"] = "Add {0} keyframe",
        ["UndoAction.CopyKeyframeEffect"] = "Copy {0} keyframe",
        ["UndoAction.MoveKeyframeEffect"] = "Move {0} keyframe",
        ["UndoAction.DeleteKeyframeEffect"] = "Delete {0} keyframe",
        ["UndoAction.PasteKeyframeEffect"] = "Paste {0} keyframe",
        ["UndoAction.ResetKeyframeEffect"] = "Reset {0} keyframe",
    };

    public static string T(string key) => Table.TryGetValue(key, out var text) ? text : key;
}
