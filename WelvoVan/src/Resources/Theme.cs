// Readable table WelvoVan.Controls.Theme: the ruler's colours (#RRGGBB / #AARRGGBB) for the dark and
// blue themes, its font list and the resource keys of its icon and foreground brush.
namespace WelvoVan.Controls;

public static class Theme
{
    public const string FontFamilyList = "Segoe UI, Arial";

    public const string TimelineBackground = "#16191D";
    public const string TimelineBackgroundBlue = "#1A2430";
    public const string TimelineBorder = "#262A30";
    public const string TimelineRulerTickMajor = "#8A939E";
    public const string TimelineRulerTickMajorBlue = "#8FA3B8";
    public const string TimelineRulerTickMinor = "#4A525C";
    public const string TimelineRulerTickMinorBlue = "#4A5D72";
    public const string TimelineRulerText = "#C9D1D9";
    public const string TimelineRulerTextBlue = "#D6E2EE";
    public const string TimelinePlayhead = "#FFD54F";
    public const string TimelinePlayheadBlue = "#3B82F6";
    public const string TimelineLoopSelection = "#40FFD54F";
    public const string TimelineLoopSelectionBlue = "#403B82F6";
    public const string TimelineLoopBorderBlue = "#60A5FA";

    public const string TrashX = "TrashX";
    public const string ThemeForeground = "TextPrimaryBrush";
}
