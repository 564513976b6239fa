using System.Windows.Controls;

namespace WelvoVan.Views;

// The code-behind reaches several named parts of TimelineView.xaml under two names; these are the
// second names of the same elements.
public partial class TimelineView
{
    private ScrollViewer ScrollViewer => TracksScrollViewer;
    private Grid TimelineCanvas => TimelineRootGrid;
    private Grid DragCanvas => TimelineRootGrid;
    private Grid ClipsCanvas => TimelineRootGrid;
    private Grid NormalTrackSegmentsCanvas => TimelineRootGrid;
    private Grid SurfaceCanvas => TimelineRootGrid;
    private Canvas ClipDragCanvas => SlipOverlayCanvas;

    /// <summary>The Tag values of the clip trim handles in TimelineView.xaml.</summary>
    private static class TrimEdgeTag
    {
        public const string Start = "StartEdge";
        public const string End = "EndEdge";
    }
}
