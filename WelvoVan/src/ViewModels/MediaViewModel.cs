/*
 * Holds only constant undo step names as plain strings; they are display text rather than unique
 * keys, so two of them may share the same text.
 */
namespace WelvoVan.ViewModels;

// Undo step names of the preview's mouse, wheel and key edits.
public static class MediaViewModel
{
    public const string UndoCategory_MaskPoint = "Move Mask Point";
    public const string UndoCategory_MaskTangent = "Move Mask Tangent";
    public const string UndoCategory_MaskItemLifecycle = "Delete Mask";
    public const string UndoCategory_TransformDrag = "Move";
    public const string UndoCategory_TransformRotate = "Rotate";
    /// <summary>
    /// Same text as UndoCategory_TransformRotate, so a wheel rotation and a drag rotation carry the
    /// same step name.
    /// </summary>
    public const string UndoCategory_WheelRotate = "Rotate";
    public const string UndoCategory_WheelDragX = "Position X";
    public const string UndoCategory_WheelDragY = "Position Y";
    public const string UndoCategory_WheelZoom = "Scale";
}
