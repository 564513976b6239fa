/*
 * Declares the fields that the preview code-behind shares across its pieces: mask drag, extra
 * layer slots, viewport gestures, inline text editing, eyedropper, playback and diagnostics. The
 * alias properties elsewhere in the class read and write these fields. Several start at a value
 * that no real event produces.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Views;

// The code-behind's own state that the other pieces read and write.
public partial class PreviewView
{
    // Mask drag
    private Rect _maskDrawRect;
    /// <summary>
    /// Rect.Empty contains no point, so before a hit rect is stored, no click counts as hitting the
    /// invert button.
    /// </summary>
    private Rect _invertButtonHitRect = Rect.Empty;
    private Point maskDragCenterCanvas;
    private double maskDragInitialAngle;
    private double maskDragInitialFeather;
    private double maskDragLocalXStart;
    private double maskDragLocalYStart;
    /// <summary>
    /// -1 lies outside every list index, so no point or segment counts as picked until a drag
    /// stores one.
    /// </summary>
    private int maskDragPointIndex = -1;
    private int maskDragSegmentIndex = -1;
    private bool maskDragHadControlPoint;
    private Point maskDragInitialControlActual;
    private List<MaskPoint>? maskDragInitialPoints;
    private bool isMaskPendingDuplicate;
    private bool isMaskPendingDuplicateCreated;
    private bool maskHasMovedDrawRect;
    /// <summary>
    /// Null unless a point drag has stored whether it holds a vertex or a tangent.
    /// </summary>
    private WelvoVan.Media.Services.PointKind? _pointDragKind;

    // Layer slots beyond the ten in PreviewView.xaml
    private readonly Dictionary<int, Grid> _dynamicSourceHosts = new();
    private readonly Dictionary<int, ContentPresenter> _dynamicGraphicHosts = new();
    private readonly Dictionary<int, Grid> _dynamicMediaHosts = new();
    /// <summary>
    /// A set, so a graphic queued more than once is still rebuilt only once.
    /// </summary>
    private readonly HashSet<GraphicClipData> _graphicsPendingRebuild = new();
    private bool _updatingSlots;
    private bool _isDraggingUniqueOverlayUI;
    private bool _isResizingUniqueOverlayUI;
    private FrameworkElement? _geoDraggingHandle;

    // Viewport gestures: pan, anchor point, transform drag, text transform box
    private bool _isPanning;
    private Point _panMouseDownPos;
    private double _panInitialHorizontalOffset;
    private double _panInitialVerticalOffset;
    private bool _isAnchorDragging;
    private Point _anchorDownPos;
    private double _initialCenterX;
    private double _initialCenterY;
    private double _initialPosAnchorX;
    private double _initialPosAnchorY;
    private bool _isMouseDown;
    private Point _mouseDownPos;
    private double _initialPosX;
    private double _initialPosY;
    /// <summary>
    /// MinValue puts the previous press far in the past, so the first press is never measured
    /// against a real earlier one.
    /// </summary>
    private DateTime _lastMouseDownTime = DateTime.MinValue;
    private Point _lastMouseDownPos;
    /// <summary>
    /// Holds the rotate or scale drag tag; null means no box gesture, which _isTransformRotating
    /// reads as false.
    /// </summary>
    private string? _transformDragMode;
    private Point _textBoundingBoxCenterInRoot;
    private double _transformInitialMouseAngle;
    private double _transformInitialHandleRotation;
    private double _transformInitialMouseDist;
    private double _transformInitialHandleScale;

    // Inline text editor
    private bool _isInlineTextEditing;
    private Guid? _inlineEditingComponentId;
    private FrameworkElement? _inlineEditingVisual;
    private DateTime _inlineEditorBeginTime;

    // Eyedropper
    private System.Windows.Media.Imaging.WriteableBitmap? _eyedropMagnifierBitmap;
    private Action<string>? _genericEyedropRichTextCallback;

    // Playback and native frames
    private bool _scrubActive;
    private DateTime _playStartUtc = DateTime.MinValue;
    /// <summary>
    /// MinValue and -1.0 lie below any real playback time, so nothing reads as already sent or
    /// already rendered at start.
    /// </summary>
    private TimeSpan _lastSentTime = TimeSpan.MinValue;
    private double _lastGoodNativeSeconds = -1.0;
    private bool _nativeFrameHeld;
    private int _nativeFrameHoldToken;
    private CancellationTokenSource? _nativeRenderCts;
    private TimelineViewModel? _subscribedTimeline;
    private bool _demandQueued;
    private int _activeVisualGeneration;
    private bool _isCacheQualityHigh;
    private bool _isVideoSlipping;
    private bool _isDisposed;
    private bool _isSpace3DInitializing;
    private readonly DispatcherTimer _playbackSyncTimer = new();
    private DispatcherTimer _filmGrainTimer;

    // Diagnostics
    private DispatcherTimer? _debugTimer;
    private double _debugLastVmTime;
    private double _debugLastFrameTime;
    private bool _debugLastFrameNull;
    private string _playbackProofLabel = "";
    private long _nativePreviewFrameCount;

    /// <summary>
    /// _currentCanvasTool picks Mask while the mask editor is active and Selection otherwise.
    /// </summary>
    private enum CanvasTool
    {
        Selection,
        Mask
    }
}
