/*
 * Gives second names to objects that the preview code-behind already holds. Each alias reads the
 * same single backing field or named XAML element, so writing through any name writes the one
 * object. The mask-drag aliases are read-write properties over fields kept elsewhere in the class.
 * The transform aliases translate between gesture flags and the single _transformDragMode tag.
 * Adding state therefore means adding a field, not another alias.
 */
using System.Windows;
using System.Windows.Controls;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Views;

// The code-behind reaches several parts of PreviewView.xaml, and its view model and presenter,
// under more than one name; these are the other names of the same objects.
public partial class PreviewView
{
    /// <summary>
    /// The one stored view-model reference; the five names below all read it, so a null here makes
    /// every one of them null.
    /// </summary>
    private PreviewViewModel? viewModel;
    private PreviewViewModel? _viewModel => viewModel;
    private PreviewViewModel? _vm => viewModel;
    private PreviewViewModel? mainViewModel => viewModel;
    private PreviewViewModel? Preview => viewModel;
    /// <summary>
    /// Null whenever no view model is set, so callers must null-check it too.
    /// </summary>
    private InspectorViewModel? _inspector => viewModel?.Inspector;
    /// <summary>
    /// Six presenter names all return the same _nativePresenter instance.
    /// </summary>
    private NativeFramePresenter _framePresenter => _nativePresenter;
    private NativeFramePresenter _cachedPreview => _nativePresenter;
    private NativeFramePresenter _renderer => _nativePresenter;
    private NativePipeline _nativeBridge => _nativePipeline;
    private Grid PreviewViewport => _previewViewport;
    private Image CanvasImage => _previewImage;
    internal FrameworkElement ViewerBorder => _previewViewport;
    private Canvas _overlayCursorCanvas => MaskCanvas;
    private TextBox _inlineTextEditor => PART_InlineTextEditorBox;
    private NativeFramePresenter NativePresenter => _nativePresenter;
    private NativeFramePresenter _nativeHost => _nativePresenter;
    private ScrollViewer previewScrollViewer => _previewScrollViewer;
    private Viewbox PreviewViewbox => _previewViewbox;
    private Grid previewSurfaceHost => _previewSurface;
    /// <summary>
    /// The slot numbers are zero-based and the XAML hosts are one-based: slot 0 is layer host 1,
    /// slot 9 is layer host 10.
    /// </summary>
    private ContentPresenter PART_GraphicSlot0 => VisualLayer1GraphicHost;
    private ContentPresenter PART_GraphicSlot1 => VisualLayer2GraphicHost;
    private ContentPresenter PART_GraphicSlot2 => VisualLayer3GraphicHost;
    private ContentPresenter PART_GraphicSlot3 => VisualLayer4GraphicHost;
    private ContentPresenter PART_GraphicSlot4 => VisualLayer5GraphicHost;
    private ContentPresenter PART_GraphicSlot5 => VisualLayer6GraphicHost;
    private ContentPresenter PART_GraphicSlot6 => VisualLayer7GraphicHost;
    private ContentPresenter PART_GraphicSlot7 => VisualLayer8GraphicHost;
    private ContentPresenter PART_GraphicSlot8 => VisualLayer9GraphicHost;
    private ContentPresenter PART_GraphicSlot9 => VisualLayer10GraphicHost;

    // Layer slots and their dynamic hosts.
    private List<DualBufferSlot> _slots => _dualBufferLayers;
    /// <summary>
    /// Both list names return the same list, so adding through one shows through the other.
    /// </summary>
    private List<DualBufferSlot> _dualBufferSlots => _dualBufferLayers;

    // Mask drag state (PreviewView.xaml.cs holds the fields).
    private MaskDragMode maskDragMode { get => _maskDragMode; set => _maskDragMode = value; }
    private MaskInteractionCorner maskDragCorner { get => _maskDragCorner; set => _maskDragCorner = value; }
    private MaskInteractionSide maskDragSide { get => _maskDragSide; set => _maskDragSide = value; }
    private Point maskDragStart { get => _maskDragStart; set => _maskDragStart = value; }
    private double maskDragInitialX { get => _maskInitX; set => _maskInitX = value; }
    private double maskDragInitialY { get => _maskInitY; set => _maskInitY = value; }
    private double maskDragInitialWidth { get => _maskInitW; set => _maskInitW = value; }
    private double maskDragInitialHeight { get => _maskInitH; set => _maskInitH = value; }
    private double maskDragInitialRotation { get => _maskInitRotation; set => _maskInitRotation = value; }
    private Rect maskDrawRect { get => _maskDrawRect; set => _maskDrawRect = value; }
    /// <summary>
    /// Read-only; it stays Rect.Empty until a hit rect is stored, and Rect.Empty contains no point.
    /// </summary>
    private Rect cachedInvertRect => _invertButtonHitRect;

    // Inline text editing and the transform gestures (pressed in PreviewView.TextEditing, moved in .EyedropAndPointer, released in .WheelAndKeys).
    private bool _isEditingInline => _isInlineTextEditing;
    /// <summary>
    /// The getter is true if either a plain drag or an anchor drag is active; the setter writes
    /// both flags to the same value, so setting false ends both.
    /// </summary>
    private bool _isTransformDragging { get => _isMouseDown || _isAnchorDragging; set => _isMouseDown = _isAnchorDragging = value; }
    // The box handles capture PreviewRoot (PreviewView.TextEditing); ending the gesture releases it too.
    private bool _isTransformRotating
    {
        get => _transformDragMode != null;
        // Only false has an effect: it clears the drag mode and releases the mouse capture.
        // Setting true does nothing, since the mode comes from _boundingBoxEditMode.
        set { if (!value) { _transformDragMode = null; PreviewRoot.ReleaseMouseCapture(); } }
    }
    private string? _boundingBoxEditMode
    {
        // Maps the rotate and scale drag tags to the inspector property names; any other tag, or
        // none, reads as null.
        get => _transformDragMode == AppMessages.DragTagTransformRotate ? nameof(InspectorViewModel.ActiveTransformRotation)
            : _transformDragMode == AppMessages.DragTagTransformScale ? nameof(InspectorViewModel.ActiveTransformScale) : null;
        // The reverse mapping: an unknown name clears _transformDragMode, which also makes
        // _isTransformRotating false.
        set => _transformDragMode = value == nameof(InspectorViewModel.ActiveTransformRotation) ? AppMessages.DragTagTransformRotate
            : value == nameof(InspectorViewModel.ActiveTransformScale) ? AppMessages.DragTagTransformScale : null;
    }
    /// <summary>
    /// Read-only views of the values stored when a transform gesture starts.
    /// </summary>
    private Point _boundingBoxPivotWorld => _textBoundingBoxCenterInRoot;
    private double _bbStartScale => _transformInitialHandleScale;
    private double _bbStartDistance => _transformInitialMouseDist;
    private double _bbStartAngle => _transformInitialMouseAngle;
    private double _bbStartValue => _transformInitialHandleRotation;
    /// <summary>
    /// Recomputed on each read from whether the mask editor is active; there is no stored tool.
    /// </summary>
    private CanvasTool _currentCanvasTool => IsMaskEditorActive() ? CanvasTool.Mask : CanvasTool.Selection;

    /// <summary>
    /// A second name that only refreshes the text transform box.
    /// </summary>
    private void UpdateGraphicInteractionsVisibility() => UpdateTextTransformBoundingBox();

    // The 3D view mode that the 3D button starts in: the camera orbit over the XZ ground plane.
    private static class KnownViewModes
    {
        /// <summary>
        /// Returns the Space3D mode string, the same value ViewportModes holds.
        /// </summary>
        public static string XZViewModeGuid => ViewportModes.Space3D;
    }
}
