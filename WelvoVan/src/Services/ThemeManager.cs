/*
 * Switches the application between a dark and a light palette by writing colours and brushes into
 * Application.Current.Resources, then raises ThemeChanged. ApplyTheme picks one of two token
 * tables and derives a Color key and a Brush key from each token name. For each pair it either
 * recolours an existing unfrozen brush or stores a new one. It then replaces the checkerboard and
 * grid-overlay brushes with frozen tiled DrawingBrush objects built by the CreateCheckerboardBrush
 * overloads. CurrentTheme is shared static state and is updated even when no application resources
 * exist.
 */
using System.Windows;
using System.Windows.Media;

namespace WelvoVan.Services
{
    public static class ThemeManager
    {
        /// <summary>
        /// Starts as Dark and can only change through ApplyTheme.
        /// </summary>
        public static AppTheme CurrentTheme { get; private set; }
        = AppTheme.Dark;

        /// <summary>
        /// Raised at the end of ApplyTheme, after all resources are written, so handlers see the
        /// new brushes. It is not raised when ApplyTheme returns early.
        /// </summary>
        public static event Action<AppTheme>? ThemeChanged;

        public static void ApplyTheme(AppTheme theme)
        {
            // Set before the resource checks, so the chosen theme is remembered even when there is
            // no Application or resource dictionary to update.
            CurrentTheme = theme;

            if (Application.Current == null)
                return;

            var resources = Application.Current.Resources;
            if (resources == null)
                return;

            // Both palettes are rebuilt on every call. A key present in only one palette keeps the
            // previous theme's value after switching.
            // Monochrome and Blue are both dark themes; only Light takes the light palette.
            var tokens = theme != AppTheme.Light ? DarkModeTokens() : LightModeTokens();

            // Every token in the chosen table is processed. ColorConverter throws on a malformed
            // hex value, which would stop the loop part way with earlier keys already changed.
            foreach (var (key, hex) in tokens)
            {
                var color = (Color)ColorConverter.ConvertFromString(hex);
                // Example: "PanelBrush" gives "PanelColor" and "PanelBrush", because key[..^5]
                // drops the five letters of "Brush". "TransitionRenderedText" gives
                // "TransitionRenderedTextColor" and "TransitionRenderedTextBrush".
                var colorKey = key.EndsWith("Brush") ? key[..^5] + "Color" : key + "Color";
                var brushKey = key.EndsWith("Brush") ? key : key + "Brush";

                resources[colorKey] = color;

                // The indexer yields null for a missing key, which fails the type test. An
                // unfrozen brush already in the dictionary is recoloured in place, so every
                // element holding that same instance repaints without looking the resource up
                // again.
                if (resources[brushKey] is SolidColorBrush brush && !brush.IsFrozen)
                {
                    brush.Color = color;
                }
                else
                {
                    // A frozen brush cannot be changed, so a frozen or missing entry is replaced
                    // with a new brush. Only consumers that resolve the key dynamically see the
                    // new instance.
                    var newBrush = new SolidColorBrush(color);
                    resources[brushKey] = newBrush;
                }
            }

            // Update checkerboard transparency pattern
            if (theme != AppTheme.Light)
            {
                // The arguments are the two colours, the cell size in device-independent units,
                // and whether the inset layout is used. These brushes are rebuilt as new objects
                // on every call.
                resources["CheckerboardBrush"] = CreateCheckerboardBrush("#1A2430", "#212D3B", 8, true);
                resources["CheckerboardTimelineBrush"] = CreateCheckerboardBrush("#1A2430", "#212D3B", 10, false);
                resources["CheckerboardPreviewBrush"] = CreateCheckerboardBrush("#0F1720", "#121E2A", 12, true);
                resources["CheckerboardMoodleBrush"] = CreateCheckerboardBrush("#0F1720", "#121E2A", 12, false);
                // With only two arguments, the compiler picks the two-parameter overload over the
                // one with optional parameters, giving a 16-unit tile with 8-unit squares. Both
                // colours are equal here, so the tile paints as one flat colour.
                resources["PanelGridOverlayBrush"] = CreateCheckerboardBrush("#24313F", "#24313F");
            }
            else
            {
                // The light branch uses the same cell sizes and inset flags as the dark branch;
                // only the colours differ.
                resources["CheckerboardBrush"] = CreateCheckerboardBrush("#E6EBF2", "#F8FAFC", 8, true);
                resources["CheckerboardTimelineBrush"] = CreateCheckerboardBrush("#E6EBF2", "#F8FAFC", 10, false);
                resources["CheckerboardPreviewBrush"] = CreateCheckerboardBrush("#F5F7FA", "#E8F0F8", 12, true);
                resources["CheckerboardMoodleBrush"] = CreateCheckerboardBrush("#F5F7FA", "#E8F0F8", 12, false);
                resources["PanelGridOverlayBrush"] = CreateCheckerboardBrush("#D0D7DE", "#D0D7DE");
            }

            // Handlers run synchronously on the calling thread after the whole palette has been
            // applied.
            ThemeChanged?.Invoke(theme);
        }

        /// <summary>
        /// Keys pair with LightModeTokens by name. Each value is a #RRGGBB or #AARRGGBB string that
        /// ColorConverter parses in ApplyTheme. A fresh dictionary is built on each call.
        /// </summary>
        private static Dictionary<string, string> DarkModeTokens() => new()
        {
            ["BackgroundBrush"] = "#0C1118",
            ["PanelBrush"] = "#161D27",
            ["SurfaceBrush"] = "#1A2430",
            ["Surface2Brush"] = "#212D3B",
            ["Surface3Brush"] = "#24313F",
            ["SelectedSurfaceBrush"] = "#2F2250",
            ["SelectedBorderBrush"] = "#9B8CFF",
            ["BorderBrush"] = "#2B394A",
            ["BorderMutedBrush"] = "#1D2630",
            ["TimeRulerBrush"] = "#101821",
            ["TextPrimaryBrush"] = "#EAF1F8",
            ["TextSecondaryBrush"] = "#B9C6D6",
            ["TextMutedBrush"] = "#8EA0B3",
            ["TextOutlineBrush"] = "#243141",
            ["InputPanelBrush"] = "#18222E",
            ["DisabledTextBrush"] = "#64748B",
            ["ButtonBackgroundBrush"] = "#283746",
            ["ButtonHoverBackgroundBrush"] = "#31455A",
            ["ButtonPressedBackgroundBrush"] = "#1A2633",
            ["ButtonBorderBrush"] = "#415569",
            ["ButtonHoverBorderBrush"] = "#6F8CAD",
            ["AccentBrush"] = "#244B7F",
            ["AccentHoverBrush"] = "#2C598F",
            ["AccentPressedBrush"] = "#1D3F6B",
            ["SelectionBrush"] = "#244B7F",
            ["HighlightBrush"] = "#3B70B2",
            ["DangerBrush"] = "#5A1F28",
            ["DangerHoverBrush"] = "#66262F",
            ["DangerPressedBrush"] = "#4E1A22",
            ["DangerBorderBrush"] = "#6F2A35",
            ["DangerTextBrush"] = "#FFC2CA",
            ["DisabledButtonBackgroundBrush"] = "#1A2430",
            ["DisabledButtonBorderBrush"] = "#263241",
            ["TransparentBackgroundBrush"] = "#00212D3B",
            ["SemiTransparentBackgroundBrush"] = "#CC212D3B",
            ["CanvasBackgroundBrush"] = "#101821",
            ["ControlDarkBackgroundBrush"] = "#1A2430",
            ["WindowControlBackgroundBrush"] = "#1A2430",
            ["SectionHeaderBrush"] = "#111821",
            ["ChildPanelBrush"] = "#151E2A",
            ["TrackHeaderBrush"] = "#141F2B",
            ["TrackHeightDividerBrush"] = "#17233000",
            ["TrackHeightDragAreaBrush"] = "#0C1118",
            ["ScrollBarThumbBrush"] = "#314152",
            ["ScrollBarThumbHoverBrush"] = "#47607A",
            ["ScrollBarThumbDragBrush"] = "#6F8CAD",
            ["PanelControlBackgroundBrush"] = "#212B38",
            ["PanelControlHoverBackgroundBrush"] = "#2A3746",
            ["ResizerActiveGripperBrush"] = "#6F8CAD",
            ["ResizerPreviewLineBrush"] = "#7598C5",
            ["ResizerActiveBorderBrush"] = "#52677E",
            ["ResizerTimelineLineBrush"] = "#6F8CAD",
            ["TooltipBackgroundBrush"] = "#212D3B",
            ["MoodleDarkPanelBrush"] = "#151E2A",
            ["MediaBrowserOverlayBrush"] = "#801A2430",
            ["ToggleButtonCheckedBrush"] = "#244B7F",
            ["ToggleButtonHoverBrush"] = "#36536F",
            ["ToggleButtonCheckedPressedBrush"] = "#1D3F6B",
            ["FocusBorderBrush"] = "#3B70B2",
            ["PlaceholderForegroundBrush"] = "#8EA0B3",
            ["TransitionRenderingText"] = "#FFC2CA",
            ["TransitionRenderedText"] = "#4ADE80",
            ["TransitionTransparentText"] = "#FFC2CA",
            ["TransitionCheckerboardText"] = "#B9C6D6",
            ["ToolbarSeparatorBrush"] = "#2B394A",
            ["ToolbarIconForegroundBrush"] = "#8C9DB5",
            ["SplitterHandleBrush"] = "#2B394A"
        };

        /// <summary>
        /// Several entries, such as the four Resizer tokens, hold the same hex values as the dark
        /// table, so those resources look the same in both themes.
        /// </summary>
        private static Dictionary<string, string> LightModeTokens() => new()
        {
            ["BackgroundBrush"] = "#F5F7FA",
            ["PanelBrush"] = "#FFFFFF",
            ["SurfaceBrush"] = "#F0F4F8",
            ["Surface2Brush"] = "#E8F0F8",
            ["Surface3Brush"] = "#E0E8F0",
            ["SelectedSurfaceBrush"] = "#D9D5FF",
            ["SelectedBorderBrush"] = "#7C66E0",
            ["BorderBrush"] = "#D0D7DE",
            ["BorderMutedBrush"] = "#E6EBF2",
            ["TimeRulerBrush"] = "#F8FAFC",
            ["TextPrimaryBrush"] = "#1F2937",
            ["TextSecondaryBrush"] = "#4B5563",
            ["TextMutedBrush"] = "#6B7280",
            ["TextOutlineBrush"] = "#D0D7DE",
            ["InputPanelBrush"] = "#F0F4F8",
            ["DisabledTextBrush"] = "#9CA3AF",
            ["ButtonBackgroundBrush"] = "#FFFFFF",
            ["ButtonHoverBackgroundBrush"] = "#F0F4F8",
            ["ButtonPressedBackgroundBrush"] = "#E0E8F0",
            ["ButtonBorderBrush"] = "#D0D7DE",
            ["ButtonHoverBorderBrush"] = "#9CA3AF",
            ["AccentBrush"] = "#2563EB",
            ["AccentHoverBrush"] = "#1D4ED8",
            ["AccentPressedBrush"] = "#1E40AF",
            ["SelectionBrush"] = "#2563EB",
            ["HighlightBrush"] = "#60A5FA",
            ["DangerBrush"] = "#FEF2F2",
            ["DangerHoverBrush"] = "#FEE2E2",
            ["DangerPressedBrush"] = "#FECACA",
            ["DangerBorderBrush"] = "#DC2626",
            ["DangerTextBrush"] = "#DC2626",
            ["DisabledButtonBackgroundBrush"] = "#F0F4F8",
            ["DisabledButtonBorderBrush"] = "#E6EBF2",
            ["TransparentBackgroundBrush"] = "#00F0F4F8",
            ["SemiTransparentBackgroundBrush"] = "#CCF0F4F8",
            ["CanvasBackgroundBrush"] = "#F8FAFC",
            ["ControlDarkBackgroundBrush"] = "#F0F4F8",
            ["WindowControlBackgroundBrush"] = "#F0F4F8",
            ["SectionHeaderBrush"] = "#F7F9FC",
            ["ChildPanelBrush"] = "#FCFDFE",
            ["TrackHeaderBrush"] = "#FAFBFC",
            ["TrackHeightDividerBrush"] = "#00E5E7EB",
            ["TrackHeightDragAreaBrush"] = "#F5F7FA",
            ["ScrollBarThumbBrush"] = "#D1D5DB",
            ["ScrollBarThumbHoverBrush"] = "#9CA3AF",
            ["ScrollBarThumbDragBrush"] = "#6B7280",
            ["PanelControlBackgroundBrush"] = "#F0F4F8",
            ["PanelControlHoverBackgroundBrush"] = "#E0E8F0",
            ["ResizerActiveGripperBrush"] = "#6F8CAD",
            ["ResizerPreviewLineBrush"] = "#7598C5",
            ["ResizerActiveBorderBrush"] = "#52677E",
            ["ResizerTimelineLineBrush"] = "#6F8CAD",
            ["TooltipBackgroundBrush"] = "#F7F9FC",
            ["MoodleDarkPanelBrush"] = "#F7F9FC",
            ["MediaBrowserOverlayBrush"] = "#80F0F4F8",
            ["ToggleButtonCheckedBrush"] = "#2563EB",
            ["ToggleButtonHoverBrush"] = "#E0E8F0",
            ["ToggleButtonCheckedPressedBrush"] = "#1E40AF",
            ["FocusBorderBrush"] = "#60A5FA",
            ["PlaceholderForegroundBrush"] = "#9CA3AF",
            ["TransitionRenderingText"] = "#DC2626",
            ["TransitionRenderedText"] = "#16A34A",
            ["TransitionTransparentText"] = "#DC2626",
            ["TransitionCheckerboardText"] = "#4B5563",
            ["ToolbarSeparatorBrush"] = "#D0D7DE",
            ["ToolbarIconForegroundBrush"] = "#6B7280",
            ["SplitterHandleBrush"] = "#D0D7DE"
        };

        /// <summary>
        /// Builds a 16 by 16 tile in which the first colour fills the whole tile and the second
        /// fills the top-left and bottom-right 8 by 8 squares. TileMode.Tile repeats the tile in
        /// absolute units.
        /// </summary>
        private static DrawingBrush CreateCheckerboardBrush(string color1, string color2)
        {
            var brush = new DrawingBrush
            {
                TileMode = TileMode.Tile,
                Viewport = new System.Windows.Rect(0, 0, 16, 16),
                ViewportUnits = BrushMappingMode.Absolute
            };

            var group = new DrawingGroup();

            var c1 = (Color)ColorConverter.ConvertFromString(color1);
            var c2 = (Color)ColorConverter.ConvertFromString(color2);

            // Background
            group.Children.Add(new GeometryDrawing(
                new SolidColorBrush(c1),
                null,
                new RectangleGeometry(new System.Windows.Rect(0, 0, 16, 16))));

            // Foreground checkers
            var foregroundGeom = new GeometryGroup();
            // The two squares sit diagonally, so repeating the tile gives alternating 8-unit
            // cells.
            foregroundGeom.Children.Add(new RectangleGeometry(new System.Windows.Rect(0, 0, 8, 8)));
            foregroundGeom.Children.Add(new RectangleGeometry(new System.Windows.Rect(8, 8, 8, 8)));
            // Freezing the geometry, the group and the brush makes the result immutable and usable
            // from any thread.
            foregroundGeom.Freeze();

            group.Children.Add(new GeometryDrawing(
                new SolidColorBrush(c2),
                null,
                foregroundGeom));

            group.Freeze();
            brush.Drawing = group;
            brush.Freeze();

            return brush;
        }

        /// <summary>
        /// The tile is 2*cellSize square. With cellSize 10 and inset false
        /// (CheckerboardTimelineBrush), that is a 20 by 20 tile with 10-wide squares at (0,0) and
        /// (10,10).
        /// </summary>
        private static DrawingBrush CreateCheckerboardBrush(string color1, string color2, double cellSize = 16, bool inset = false)
        {
            var brush = new DrawingBrush
            {
                TileMode = TileMode.Tile,
                Viewport = new System.Windows.Rect(0, 0, cellSize * 2, cellSize * 2),
                ViewportUnits = BrushMappingMode.Absolute
            };

            var group = new DrawingGroup();

            var c1 = (Color)ColorConverter.ConvertFromString(color1);
            var c2 = (Color)ColorConverter.ConvertFromString(color2);

            // Background (starts at left edge)
            group.Children.Add(new GeometryDrawing(
                new SolidColorBrush(c1),
                null,
                new RectangleGeometry(new System.Windows.Rect(0, 0, cellSize * 2, cellSize * 2))));

            // Foreground checkers
            var foregroundGeom = new GeometryGroup();
            // The inset layout draws four half-cell squares instead of two full ones. With
            // cellSize 8 (CheckerboardBrush), the tile is 16 by 16 and the squares are 4 wide at
            // (0,4), (4,0), (8,4) and (4,8). They lie within the top-left 12 by 12 area, and the
            // rest of the tile shows the first colour.
            if (inset)
            {
                // Inset by one half-cell so the left edge column is empty
                foregroundGeom.Children.Add(new RectangleGeometry(
                    new System.Windows.Rect(0, cellSize / 2, cellSize / 2, cellSize / 2)));
                foregroundGeom.Children.Add(new RectangleGeometry(
                    new System.Windows.Rect(cellSize / 2, 0, cellSize / 2, cellSize / 2)));
                foregroundGeom.Children.Add(new RectangleGeometry(
                    new System.Windows.Rect(cellSize, cellSize / 2, cellSize / 2, cellSize / 2)));
                foregroundGeom.Children.Add(new RectangleGeometry(
                    new System.Windows.Rect(cellSize / 2, cellSize, cellSize / 2, cellSize / 2)));
            }
            else
            {
                foregroundGeom.Children.Add(new RectangleGeometry(new System.Windows.Rect(0, 0, cellSize, cellSize)));
                foregroundGeom.Children.Add(new RectangleGeometry(new System.Windows.Rect(cellSize, cellSize, cellSize, cellSize)));
            }
            // Freezing the geometry group also freezes its children, so the rectangles added in
            // either branch become read-only here.
            foregroundGeom.Freeze();

            group.Children.Add(new GeometryDrawing(
                new SolidColorBrush(c2),
                null,
                foregroundGeom));

            group.Freeze();
            brush.Drawing = group;
            // The brush is frozen last, after Drawing is set, because a frozen DrawingBrush can no
            // longer take a new drawing.
            brush.Freeze();

            return brush;
        }

    }
}
