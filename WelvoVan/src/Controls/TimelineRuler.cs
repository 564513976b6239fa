/*
 * Declares the pointer states a timeline ruler can be in: which drag is underway and which part
 * lies under the cursor.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelvoVan.Controls;

public enum RulerDragMode
{
    None,
    ScrubPlayhead,
    AdjustInHandle,
    AdjustOutHandle,
    SlideLoopRegion,
    DragMarker,
    PanTimeline
}

public enum RulerHoverTarget
{
    None,
    InHandle,
    OutHandle,
    LoopBody
}
