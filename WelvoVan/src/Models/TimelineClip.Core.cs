/*
 * Holds the clip's base state: the linked media item, its place on the timeline, identity and
 * selection flags, playback, the 2D transform, fade and crossfade transition names and thumbnail
 * paths, plus the backing fields that the hand-written properties read. StartTime wraps _offset
 * and raises EndTime and FormattedStartTime with its own change. The generated Duration hook
 * raises EndTime and FormattedDuration, so bindings on the end refresh when either the start or
 * the length moves. SourceStartTime wraps _sourceIn and raises only its own change, because moving
 * the source in-point leaves the clip's timeline span as it is.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelvoVan.Models;

/// <summary>
/// The core of a timeline clip: its place on the timeline, its source, playback, transform,
/// audio and fades. The other pieces build on these.
/// </summary>
public partial class TimelineClip
{
    /// <summary>
    /// May be null; Type then falls through to ClipType.Video, while IsVideo, IsImage and
    /// HasAudioStream read false, and SourceStartFrame works with a frame rate of 0.
    /// </summary>
    [ObservableProperty]
    private MediaItem? _mediaItem;

    /// <summary>
    /// ARGB hex strings. Surface paints every adjustment clip with the base colour, and FlexColors
    /// reuses it as the 3D group default.
    /// </summary>
    public const string AdjustmentLayerBaseColorHex = "#FF6A5ACD";
    public const string AdjustmentLayerGradeHex = "#FF9370DB";
    /// <summary>
    /// The same colour as the grade hex, but with alpha byte CC (204 of 255) in place of FF.
    /// </summary>
    public const string AdjustmentLayerGradeHighAlphaHex = "#CC9370DB";
    public const string DeformEffectName = "Deform";
    public const string HeroStabilizeEffectName = "Stabilizer";
    /// <summary>
    /// Aliases the catalog constant, so both names always hold the same string.
    /// </summary>
    public const string TransformationEffectName = ClipEffectCatalog.TransformationEffectName;

    /// <summary>
    /// Names of the kinds and easings that the clip's defaults use.
    /// </summary>
    public static class TimelineFlatAssetKind
    {
        public const string VideoClip = "VideoClip";
        public const string None = "None";
        /// <summary>
        /// Eight-digit ARGB: fully opaque white.
        /// </summary>
        public const string HexWhite = "#FFFFFFFF";
    }

    /// <summary>
    /// Where the clip starts on the timeline.
    /// </summary>
    public TimeSpan StartTime
    {
        get => _offset;
        // SetProperty returns false when the value is unchanged, so the dependent notifications
        // fire only on a real move.
        set
        {
            if (SetProperty(ref _offset, value))
            {
                OnPropertyChanged(nameof(EndTime));
                OnPropertyChanged(nameof(FormattedStartTime));
            }
        }
    }

    /// <summary>
    /// Where the clip starts in its source media.
    /// </summary>
    public TimeSpan SourceStartTime
    {
        get => _sourceIn;
        // Raises no EndTime change: the in-point says where in the source playback begins, not
        // where the clip sits on the timeline.
        set => SetProperty(ref _sourceIn, value);
    }

    /// <summary>
    /// Runs after the generated Duration setter has stored the new value.
    /// </summary>
    partial void OnDurationChanged(TimeSpan value)
    {
        OnPropertyChanged(nameof(EndTime));
        OnPropertyChanged(nameof(FormattedDuration));
    }

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private int _trackIndex;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isPrimarySelected;
    [ObservableProperty] private bool _isLocked;
    [ObservableProperty] private Guid? _groupId;
    [ObservableProperty] private bool _isSplitHead;
    [ObservableProperty] private bool _isSplitTail;

    // Playback.
    [ObservableProperty] private double _speed = 1.0;
    [ObservableProperty] private bool _isReversed;
    /// <summary>
    /// One of the three factors of MasterVolume.
    /// </summary>
    [ObservableProperty] private double _volume = 1.0;

    // Transform.
    [ObservableProperty] private double _positionX;
    [ObservableProperty] private double _positionY;
    [ObservableProperty] private double _rotation;
    [ObservableProperty] private double _rotationX;
    [ObservableProperty] private double _rotationY;
    [ObservableProperty] private double _rotationZ;
    /// <summary>
    /// 1.0 is the identity scale; position and rotation start at 0.
    /// </summary>
    [ObservableProperty] private double _scaleZ = 1.0;
    /// <summary>
    /// DisplayRotation reports this value for every clip that is not an audio clip.
    /// </summary>
    [ObservableProperty] private double _sourceRotation;
    [ObservableProperty] private double _opacity = 1.0;
    /// <summary>
    /// Part of PlaybackTransformSignature, so a blend change alters the signature.
    /// </summary>
    [ObservableProperty] private string _blendMode = "Normal";
    [ObservableProperty] private bool _isFlippedHorizontally;
    [ObservableProperty] private bool _isFlippedVertically;

    // Fades and crossfades; durations and easings are in the fields of TimelineClip.Lifecycle.
    [ObservableProperty] private string _fadeInTransition = TimelineTransition.Crossfade;
    [ObservableProperty] private string _fadeOutTransition = TimelineTransition.Crossfade;
    [ObservableProperty] private string? _headCrossfadeTransition;
    [ObservableProperty] private string? _tailCrossfadeTransition;
    [ObservableProperty] private string? _headCrossfadeEasing;
    [ObservableProperty] private string? _tailCrossfadeEasing;

    // Thumbnails.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EffectiveFilmstripThumbnailPath))] private string? _clipThumbnailPath;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EffectiveFilmstripThumbnailPath))] private string? _clipFilmstripPath;
    [ObservableProperty] private string? _midFrameThumbnailPath;
    [ObservableProperty] private string? _tailFrameThumbnailPath;

    // Backing fields of the properties written out by hand in the other pieces.
    private Guid _clipId = Guid.NewGuid();
    /// <summary>
    /// Static, so one switch is shared by every clip in the process.
    /// </summary>
    private static bool _enableFilmstripGeneration = true;
    private double _pan;
    private bool _isVideoMuted, _isAudioMuted, _isAdjustmentClip, _isSpace3D, _cameraAutoCenter, _cameraDofEnabled, _isFocusOnTargetObject, _invertColors, _isColorAdjustBypassed;
    private int _zIndex;
    private double _thumbnailHeightScale = 1.0;
    private MotionKeyframeTrack? _motionTrack;
    private DeformKeyframeTrack? _deformTrack;
    private CropKeyframeTrack? _cropTrack;
    private CameraKeyframeTrack? _cameraTrack;
    private Space3DKeyframeTrack? _space3DTrack;
    private GraphicClipData? _graphicData;
    private double _cropLeft, _cropTop, _cropRight, _cropBottom, _cropCornerRadius, _cropRotation, _cropFeather;
    private double _space3DDepth, _space3DScale = 1.0, _space3DPosX, _space3DPosY, _space3DPosZ, _space3DRotationX, _space3DRotationY, _space3DRotationZ;
    // Range limits; each getter falls back to its default while the field is 0.
    private double _positionXRangeLimit, _positionYRangeLimit, _scaleRangeLimit, _scaleXRangeLimit, _scaleYRangeLimit, _rotationRangeLimit, _scaleZRangeLimit, _rotationXRangeLimit, _rotationYRangeLimit, _rotationZRangeLimit, _space3DScaleRangeLimit, _space3DPosXRangeLimit, _space3DPosYRangeLimit, _space3DPosZRangeLimit, _space3DRotationXRangeLimit, _space3DRotationYRangeLimit, _space3DRotationZRangeLimit, _scenePitchRangeLimit, _sceneYawRangeLimit, _sceneRollRangeLimit, _cameraPitchRangeLimit, _cameraYawRangeLimit, _cameraRollRangeLimit, _cameraPosXRangeLimit, _cameraPosYRangeLimit, _cameraPosZRangeLimit;
    /// <summary>
    /// Camera defaults: Y position 800, field of view 68 and focal length 50, with focus distance
    /// and aperture taken from CameraKeyframe.
    /// </summary>
    private double _cameraPosX, _cameraPosY = 800.0, _cameraPosZ, _cameraPitch, _cameraYaw, _cameraRoll, _scenePitch, _sceneYaw, _sceneRoll, _cameraAnchorPoint, _cameraFov = 68.0, _cameraFocalLength = 50.0, _cameraFocusDistance = CameraKeyframe.DefaultFocusDistance, _cameraBlurAmount = CameraKeyframe.DefaultAperture;
    private bool _cameraApertureChangeBlur = true, _cameraApertureChangeLight = true;
    private Guid? _cameraFocusTargetId, _space3DParentId;
    private string? _space3DGroupColor;
    private string _filter = "None";
    private double _exposure, _brightness, _contrast, _saturation, _gamma, _highlights, _midtones, _shadows, _temperature, _tint, _hue, _vibrance, _whites, _blacks, _liftHue, _liftSaturation, _liftLuminance, _gammaHue, _gammaSaturation, _gammaLuminance;
    /// <summary>
    /// Levels start at black point 0, midpoint 1.0, white point 255 and output 0 to 255.
    /// </summary>
    private double _gainHue, _gainSaturation, _gainLuminance, _offsetHue, _offsetSaturation, _offsetLuminance, _levelsBlackPoint, _levelsMidpoint = 1.0, _levelsWhitePoint = 255.0, _levelsOutputBlack, _levelsOutputWhite = 255.0, _colorBalanceRed, _colorBalanceGreen, _colorBalanceBlue;
    /// <summary>
    /// Curve points start at 25, 50 and 75; colorize starts at hue 180 and saturation 50, with
    /// amount 0.
    /// </summary>
    private double _curvesShadows = 25.0, _curvesMidtones = 50.0, _curvesHighlights = 75.0, _colorizeHue = 180.0, _colorizeSaturation = 50.0, _colorizeAmount, _grayscale, _sepia;
    private string _creativeLook = "None";
    private double _creativeLookIntensity = 100.0;
    private string? _lutPath;
    // The eight selective-colour bands.
    private readonly double[] _selectiveCenterHues = { 0, 30, 60, 120, 180, 240, 280, 320 };
    /// <summary>
    /// Six parallel arrays indexed by band number 0 to 7, alongside the centre hues.
    /// </summary>
    private readonly double[] _selectiveHues = new double[8], _selectiveSats = new double[8], _selectiveLums = new double[8], _selectiveRanges = new double[8], _selectiveShades = new double[8], _selectiveSmooths = new double[8];
    /// <summary>
    /// Scale factors start at 1.0 with uniform scaling on.
    /// </summary>
    private double _scale = 1.0, _scaleX = 1.0, _scaleY = 1.0, _positionZ, _centerPointX, _centerPointY;
    private bool _isUniformScale = true, _isCropBeforeTransform, _is3DTransformBeforeMask;
    private bool _disposed;
    /// <summary>
    /// Null until a probed duration has been synced.
    /// </summary>
    private TimeSpan? _lastSyncedProbedDuration;
    private TimeSpan mediaItemDurationSnapshot;
}

/// <summary>
/// The transition names that a clip's fades fall back to.
/// </summary>
public static class TimelineTransition
{
    public const string None = "None";
    public const string Crossfade = "Crossfade";
}
