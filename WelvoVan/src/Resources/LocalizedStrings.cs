// Readable string table LocalizedStrings: the texts that its callers use.
namespace WelvoVan;

public static partial class Strings
{
    // Reached as WelvoVan.Strings.LocalizedStrings, and unqualified through `using static WelvoVan.Strings`.
    public static class LocalizedStrings
    {
        public const string EasingEaseInOut = "EaseInOut";
        public const string MediaFilterFlippedHorizontal = "FlipH";
        public const string MediaFilterFlippedVertical = "FlipV";
        public const string MediaFilterNone = "None";
        public const string UndoApplyNamed = "Apply {0}";
        public const string UndoEditTransform = "Undo edit transform";
        public const string UndoRotateClockwise = "Undo rotate clockwise";
        public const string UndoRotateCounterClockwise = "Undo rotate counter clockwise";
    }

    // The default title and subtitle of GradingWheelControl; their names are codes, so each holds its own name.
    public static class Culori
    {
        public static class Libraries
        {
            public static class WelvoVanResources
            {
                public const string gh_bj = "gh_bj";
                public const string gh_bk = "gh_bk";
            }
        }
    }
}
