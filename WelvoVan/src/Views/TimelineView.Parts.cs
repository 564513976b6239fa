using System.Windows.Controls;

namespace WelvoVan.Views;

// The code-behind reaches several named parts of TimelineView.xaml under two names; these are the
// second names of the same elements.
public partial class TimelineView
{
    private ScrollViewer TracksScrollViewer => ebv;
    // The track-header list, which follows the tracks' vertical offset.
    private ScrollViewer RulerScrollViewer => ebr;
    private ScrollViewer ScrollViewer => ebv;
    private Grid TimelineCanvas => ebz;
    private Grid TimelineRootGrid => ebz;
    private Grid DragCanvas => ebz;
    private Grid ClipsCanvas => ebz;
    private Grid NormalTrackSegmentsCanvas => ebz;
    private Grid SurfaceCanvas => ebz;
    private Canvas ClipDragCanvas => eco;
    private Canvas Canvas => eci;
    private Canvas SlipOverlayCanvas => eco;

    /// <summary>The Tag values of the clip trim handles in TimelineView.xaml.</summary>
    private static class TrimEdgeTag
    {
        public const string Start = "StartEdge";
        public const string End = "EndEdge";
    }
}
