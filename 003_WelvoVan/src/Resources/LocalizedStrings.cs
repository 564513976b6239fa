// Readable string table LocalizedStrings: the texts that its callers use.
namespace WelvoVan;

public static class LocalizedStrings
{
    public const string EasingEaseInOut = "EaseInOut";
    public const string MediaFilterFlippedHorizontal = "FlipH";
    public const string MediaFilterFlippedVertical = "FlipV";
    public const string MediaFilterNone = "None";
    public const string UndoEditTransform = "Undo edit transform";
    public const string UndoRotateClockwise = "Undo rotate clockwise";
    public const string UndoRotateCounterClockwise = "Undo rotate counter clockwise";
}
