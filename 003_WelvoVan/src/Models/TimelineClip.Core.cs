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
    [ObservableProperty]
    private MediaItem? _mediaItem;

    public const string AdjustmentLayerBaseColorHex = "#FF6A5ACD";
    public const string AdjustmentLayerGradeHex = "#FF9370DB";
    public const string AdjustmentLayerGradeHighAlphaHex = "#CC9370DB";
    public const string DeformEffectName = "Deform";
    public const string HeroStabilizeEffectName = "Stabilizer";
    public const string TransformationEffectName = ClipEffectCatalog.TransformationEffectName;

    /// <summary>
    /// Names of the kinds and easings that the clip's defaults use.
    /// </summary>
    public static class TimelineFlatAssetKind
    {
        public const string VideoClip = "VideoClip";
        public const string None = "None";
        public const string HexWhite = "#FFFFFFFF";
    }

    /// <summary>
    /// Where the clip starts on the timeline.
    /// </summary>
    public TimeSpan StartTime
    {
        get => _offset;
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
        set => SetProperty(ref _sourceIn, value);
    }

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
    [ObservableProperty] private double _volume = 1.0;

    // Transform.
    [ObservableProperty] private double _positionX;
    [ObservableProperty] private double _positionY;
    [ObservableProperty] private double _rotation;
    [ObservableProperty] private double _rotationX;
    [ObservableProperty] private double _rotationY;
    [ObservableProperty] private double _rotationZ;
    [ObservableProperty] private double _scaleZ = 1.0;
    [ObservableProperty] private double _sourceRotation;
    [ObservableProperty] private double _opacity = 1.0;
    [ObservableProperty] private string _blendMode = "Normal";
    [ObservableProperty] private bool _isFlippedHorizontally;
    [ObservableProperty] private bool _isFlippedVertically;

    // Fades and crossfades; durations and easings are in the fields of TimelineClip.7.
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
    private Guid siv = Guid.NewGuid();
    private static bool siw = true;
    private double sdd;
    private bool sde, sdf, sds, sdt, sfq, sfr, sfw, sgq, sgr;
    private int sdg;
    private double sdh = 1.0;
    private MotionKeyframeTrack? sdi;
    private DeformKeyframeTrack? sdj;
    private CropKeyframeTrack? sdk;
    private CameraKeyframeTrack? sgb;
    private Space3DKeyframeTrack? sgc;
    private GraphicClipData? sdr;
    private double sdl, sdm, sdn, sdo, sdp, sdq, sji;
    private double sdu, sdv = 1.0, sdw, sdx, sep, sdy, sdz, sea;
    // Range limits; each getter falls back to its default while the field is 0.
    private double seb, sec, sed, see, sef, seg, seh, sei, sej, sek, sel, sem, sen, seo, ser, ses, seu, sev, sew, sex, sey, sez, sfa, sfc, sfe, sfg;
    private double sfb, sfd = 800.0, sff, sfh, sfi, sfj, sfk, sfl, sfm, sfn, sfo = 68.0, sfp = 50.0, sfs = 800.0, sft = 2.8;
    private bool sfu = true, sfv = true;
    private Guid? sfx, sga;
    private string? sfz;
    private string sgd = "None";
    private double sge, sgf, sgg, sgh, sgi, sgj, sgk, sgl, sgm, sgn, sgo, sgp, sgs, sgt, sgu, sgv, sgw, sgx, sgy, sgz;
    private double sha, shb, shc, shd, she, shf, shg, shh = 1.0, shi = 255.0, shj, shk = 255.0, shl, shm, shn;
    private double sho = 25.0, shp = 50.0, shq = 75.0, shr = 180.0, shs = 50.0, sht, shu, shv;
    private string shw = "None";
    private double shx = 100.0;
    private string? sjj;
    // The eight selective-colour bands.
    private readonly double[] shy = { 0, 30, 60, 120, 180, 240, 280, 320 };
    private readonly double[] shz = new double[8], sia = new double[8], sib = new double[8], sic = new double[8], sid = new double[8], sie = new double[8];
    // The names ResetSelectiveColors writes through, in the order of SetSelectiveColorAdjust's arguments.
    private double[] _selectiveHueCenters => shy;
    private double[] _selectiveHueWidths => shz;
    private double[] _selectiveHueSoftness => sia;
    private double[] _selectiveSaturations => sib;
    private double[] _selectiveOpacities => sic;
    private double[] _selectiveBlendModes => sid;
    private double[] _selectiveInverts => sie;
    private double _scale = 1.0, _scaleX = 1.0, _scaleY = 1.0, _positionZ, _centerPointX, _centerPointY;
    private bool _isUniformScale = true, _isCropBeforeTransform, _is3DTransformBeforeMask;
    private bool _disposed;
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
