using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.Views;

// The gesture state of the code-behind. Several pieces reach the same state under a second
// (often obfuscated) name; those names are ref aliases of the one field, so a value set in one
// piece is the value read in another.
public partial class TimelineView
{
    // ── Clip move drag: armed on press (OnClipMouseDown), moved in OnClipMouseMove, dropped in FinishClipDrag ──
    private bool _isClipPressed;
    private ref bool _isDraggingClip => ref _isClipPressed;
    private bool _isDragging;
    private ref bool _isMovingClip => ref _isDragging;
    private TimelineClip? _draggedClip;
    private Point _dragStartPoint;
    private TimeSpan _dragStartTime;
    private int _dragStartTrackIndex;
    private TimeSpan _lastCalculatedSnappedTime;
    private int _lastCalculatedTrackIndex;
    private bool _isCopyDrag;
    // The strip above the first track drops onto a new top track; below the last, onto a new bottom track.
    private bool _isDraggingClipOverLockTrack;
    private bool _isDraggingClipOverNewTimeline;
    private readonly List<(TimelineClip Clip, TimeSpan StartTimeOffset, int TrackIndex)> _multiClipMoveTargets = new();
    private List<(TimelineClip Clip, TimeSpan StartTimeOffset, int TrackIndex)> _moveStartTimes => _multiClipMoveTargets;
    private (TimelineClip Clip, TimeSpan StartTimeOffset, int TrackIndex) _leadMovedClipInfo;
    private readonly HashSet<TimelineClip> _movingClipsSet = new();
    private readonly List<PreDragFollowingClipRelationship> _preDragFollowingClipRelationships = new();
    private readonly List<TimelineClip> _pendingAdjacentClipMoves = new();
    // Ctrl+press on a selected clip: removed from the selection on a release without movement.
    private TimelineClip? _deferredLassoToggleClip;
    // Plain press inside a multi-selection: selected alone on a release without movement.
    private TimelineClip? _dragCandidateClip;
    private ref TimelineClip? _clickedClip => ref _dragCandidateClip;
    private Point _potentialDragScreenPoint;
    private DateTime _potentialDragStartTime;
    private bool _isDragCandidateLockedOrLockedTrack;
    private bool dww;
    private bool _onlyDraggedClipChangesTrack;
    private bool _hasJumpedPlayheadThisDrag;
    private bool _wasPlayingBeforePlayheadDrag;
    private bool _wasDraggedClipUnderPlayhead;
    private bool _isRippleDrag;
    private double _leftSylenceMergedSeconds;
    private ref EdgeDragMode _cachedDragEdgeMode => ref _edgeDragMode;
    private ref TimelineClip? _cachedDragEdgeClip => ref _edgeDragClip;

    // ── Media drag from the pool: snapped drop time and the pooled multi-item ghosts ──
    private TimeSpan? _mediaDropSnappedTime;
    private readonly List<Border> _multiClipGhosts = new();
    private int _fileDropTrackIndex;

    // ── Canvas press, click and selection box ──
    private bool _isCanvasDown;
    private bool _isSelectingDragBox;
    private Point _mouseDownPos;
    private DateTime _mouseDownTime;
    private bool _isResizingClip;
    private HashSet<TimelineClip> _initialSelectedClips = new();
    private bool _isPanning;
    private Point _panStartPoint;
    private double _panStartHorizontalOffset;
    private double _panStartVerticalOffset;

    // ── Slip drag (Alt+drag) ──
    private bool _isSlipDragging;
    private ref bool _isSlipping => ref _isSlipDragging;
    private TimelineClip? _slipDragClip;
    private Point _slipDragStart;
    private bool _slipDragMoved;
    private bool _slipDragPreviewVisible;
    private readonly List<(TimelineClip Clip, TimeSpan SourceStart)> _slipDragAffected = new();
    private LiveFrameSession? _slipPreview;
    private int _slipPreviewGeneration;
    private bool _slipPreviewBusy;
    private int _slipPreviewDirtyGeneration;
    private Size _slipPreviewDesiredSize;
    private TimeSpan _slipPreviewStartTime;
    private TimeSpan _slipPreviewEndTime;

    // ── Edge drag: trim, speed stretch and crossfade-edge trim (OnClipTrimMouseDown/OnCrossfadeEdgeMouseDown → Move → Up) ──
    private EdgeDragMode _edgeDragMode;
    private ref EdgeDragMode _edgeMode => ref _edgeDragMode;
    private TrimEdge _edgeDragEdge;
    private ref TrimEdge _selectedEdge => ref _edgeDragEdge;
    private TimelineClip? _edgeDragClip;
    private ref TimelineClip? _dragClip => ref _edgeDragClip;
    private FrameworkElement? _edgeDragElement;
    private ref FrameworkElement? _trimCaptureTarget => ref _edgeDragElement;
    private Point _edgeDragStart;
    // X of the last handled move; NaN turns the jitter filter off.
    private double _edgeDragLastPixels = double.NaN;
    private ref double _dragToleranceOffset => ref _edgeDragLastPixels;
    private TimeSpan _edgeDragOriginalStart;
    private TimeSpan _edgeDragOriginalDuration;
    private TimeSpan _edgeDragOriginalSourceStartTime;
    private readonly List<(TimelineClip Clip, TimeSpan OriginalStart, TimeSpan OriginalDuration, TimeSpan OriginalSourceStart)> _edgeDragAffected = new();
    private List<(TimelineClip Clip, TimeSpan OriginalStart, TimeSpan OriginalDuration, TimeSpan OriginalSourceStart)> _trimClips => _edgeDragAffected;
    private readonly List<(TimelineClip Clip, TimeSpan OriginalStart)> _edgeDragRippled = new();
    private List<(TimelineClip Clip, TimeSpan OriginalStart)> _leadingCloseStartTimes => _edgeDragRippled;
    // Each trimmed clip's whole state at press time; the keys a trim rescales come back from it on undo.
    private readonly Dictionary<TimelineClip, ClipSnapshot> _edgeDragBefore = new();
    private readonly List<(TimelineClip Clip, TimeSpan OriginalStart, TimeSpan OriginalDuration, double OriginalSpeed)> _speedDragOriginal = new();
    private List<(TimelineClip Clip, TimeSpan OriginalStart, TimeSpan OriginalDuration, double OriginalSpeed)> _stretchClips => _speedDragOriginal;
    private readonly List<(TimelineClip Clip, OverlapEdge Edge)> _edgeDragCrossfadePins = new();
    private readonly List<TimelineClip> _edgeDragCrossfadePinSnapshot = new();
    // Clips whose end was trimmed; their thumbnails are rebuilt once on release.
    private readonly HashSet<TimelineClip> _endTrimmedClips = new();
    // Clips left out of trim snapping.
    private readonly List<TimelineClip> _trimSnapExcludedClips = new();
    // The pressed clip of a crossfade-edge drag (its neighbour is the one trimmed).
    private TimelineClip? _crossfadeEdgePressedClip;
    // Environment.TickCount64 of the last timeline extension during an end trim.
    private long _lastEndTrimExtendTick;
    private object? _resizeGhostState;

    // ── Fade handles ──
    private FadeEdge _fadeEdgeMode;
    private TimelineClip? _fadeDragClip;
    private Point _fadeDragStart;
    private TimeSpan _fadeDragOriginalDuration;
    private ClipSnapshot? _fadeDragOldState;
    private readonly List<TimelineClip> _fadeAffectedClips = new();
    private readonly Dictionary<TimelineClip, ClipSnapshot> _fadeAffectedSnapshots = new();
    private readonly Dictionary<TimelineClip, TimeSpan> _fadeAffectedOriginalDurations = new();

    // ── Volume rubber band ──
    private bool _volumeDragMode;
    private TimelineClip? _volumeDragClip;
    private ClipSnapshot? _volumeDragOldState;
    private double _volumeDragOriginalValue;
    private Point _volumeDragStart;
    private FrameworkElement? _volumeHandleElement;

    // ── Opacity rubber band (pressed in OnClipOpacityHandleMouseDown, dragged in TimelineView.ClipOpacity.cs) ──
    private bool _isOpacityHandleDragging;
    private ref bool _opacityDragMode => ref _isOpacityHandleDragging;
    private TimelineClip? _opacityEditingClip;
    private ref TimelineClip? _opacityDragClip => ref _opacityEditingClip;
    private ClipSnapshot? _opacityDragSnapshot;
    private ref ClipSnapshot? _opacityDragOldState => ref _opacityDragSnapshot;
    private double _opacityDragStartOpacity;
    private ref double _opacityDragOriginalValue => ref _opacityDragStartOpacity;
    private Point _opacityDragStartPoint;
    private ref Point _opacityDragStart => ref _opacityDragStartPoint;
    private FrameworkElement? _opacityDragSourceHandle;
    private ref FrameworkElement? _opacityHandleElement => ref _opacityDragSourceHandle;

    // ── Transition / easing menus ──
    private TimelineClip? _transitionMenuTargetClip;
    private string? _transitionMenuMode;
    private string? _transitionMenuEdge;
    // The easing last chosen from a transition menu.
    private string? _transEase;
    private static string[] s_easingPresets => TransitionKind.Easings;
    private DateTime _clipMenuLastClosedUtc;

    // ── Track heights: header resize drag and height slider ──
    private bool _suppressSliderCallbacks;
    private Dictionary<TimelineLayer, double>? _headerResizeOldHeights;
    private Dictionary<TimelineLayer, double>? _pendingUndoOldHeights;
    private readonly DispatcherTimer _pendingUndoTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };

    // ── Ruler loop region drag ──
    private TimeSpan _loopRegionDragStartIn;
    private TimeSpan _loopRegionDragStartOut;
    private bool _loopRegionDragStartHasRegion;
}
