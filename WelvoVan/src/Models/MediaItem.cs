using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelvoVan.Models;

/// <summary>
/// Where an item's proxy stands, as read by proxy generation.
/// </summary>
public enum MediaItemState
{
    New,
    ProxyReady,
    Outdated,
    Corrupted
}

/// <summary>
/// One file (or nested timeline) in the media pool. ProjectMediaItem is its saved form.
/// </summary>
public partial class MediaItem : ObservableObject
{
    /// <summary>
    /// Lower-case extensions, with the dot, that import accepts.
    /// </summary>
    public static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".mkv", ".avi", ".webm", ".m4v", ".mxf", ".mts", ".m2ts", ".wmv", ".flv", ".mpg", ".mpeg", ".ts",
        ".mp3", ".wav", ".aac", ".m4a", ".flac", ".ogg", ".wma", ".opus", ".aiff",
        ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp"
    };

    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".wav", ".aac", ".m4a", ".flac", ".ogg", ".wma", ".opus", ".aiff"
    };

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp"
    };

    /// <summary>
    /// The source that preview reads from; set by the preview quality switch.
    /// </summary>
    public static RenderSourcePolicy PreviewSourcePolicy { get; set; } = RenderSourcePolicy.PreferProxy;

    public MediaItem()
    {
    }

    public MediaItem(string filePath)
    {
        FilePath = filePath;
        FileName = Path.GetFileName(filePath);
        Type = GetMediaType(filePath);
        HasVideoStream = Type != MediaType.Audio;
        HasAudioStream = Type == MediaType.Audio;
        if (Type == MediaType.Image) ThumbnailPath = filePath;
        try { FileSizeBytes = new FileInfo(filePath).Length; } catch { }
    }

    public static MediaType GetMediaType(string filePath)
    {
        var ext = Path.GetExtension(filePath);
        if (AudioExtensions.Contains(ext)) return MediaType.Audio;
        if (ImageExtensions.Contains(ext)) return MediaType.Image;
        return MediaType.Video;
    }

    public Guid Id { get; set; } = Guid.NewGuid();

    [ObservableProperty] private bool _isNest;
    [ObservableProperty] private Guid? _nestedTimelineId;
    [ObservableProperty] private Guid? _binId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormattedResolution))]
    private string _fileName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveVideoSourcePath))]
    [NotifyPropertyChangedFor(nameof(IsMissing))]
    private string _filePath = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveVideoSourcePath))]
    private string? _proxyFilePath;

    [ObservableProperty] private bool _proxySuppressed;
    [ObservableProperty] private bool _proxyDisabled;
    [ObservableProperty] private MediaType _type;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormattedDuration))]
    [NotifyPropertyChangedFor(nameof(DurationMs))]
    private TimeSpan _duration;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormattedResolution), nameof(EffectiveWidth), nameof(EffectiveHeight), nameof(AspectRatio))]
    private int _width;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormattedResolution), nameof(EffectiveWidth), nameof(EffectiveHeight), nameof(AspectRatio))]
    private int _height;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Fps))]
    private double _frameRate;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayCodec))]
    private string _videoCodec = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayCodec))]
    private string _audioCodec = string.Empty;

    [ObservableProperty] private long _fileSizeBytes;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveThumbnailPath))]
    private string? _thumbnailPath;

    [ObservableProperty] private bool _hasVideoStream;
    [ObservableProperty] private bool _hasAudioStream;

    /// <summary>
    /// Source rotation in degrees (0, 90, 180, 270); 90 and 270 swap the effective width and height.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveWidth), nameof(EffectiveHeight), nameof(AspectRatio))]
    private double _rotation;

    [ObservableProperty] private string _pixelFormat = string.Empty;
    [ObservableProperty] private int _bitDepth;
    [ObservableProperty] private bool _hasAlpha;

    // Chroma key applied to the source.
    [ObservableProperty] private bool _hasChromaKey;
    [ObservableProperty] private Color _chromaKeyColor = Colors.Lime;
    [ObservableProperty] private double _chromaKeySpillSuppression;
    [ObservableProperty] private double _chromaKeyEdgeSoftness;

    // Pool state.
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isOnTimeline;
    /// <summary>A file item whose file is not on disk (moved or deleted); a relink to a present file clears it.</summary>
    public bool IsMissing => !string.IsNullOrEmpty(FilePath) && !File.Exists(FilePath);
    [ObservableProperty] private bool _isMediaLoading;
    [ObservableProperty] private MediaItemState _state;

    // Thumbnails.
    [ObservableProperty] private bool _isThumbnailGenerating;
    [ObservableProperty] private int _thumbnailGenerationProgress;
    [ObservableProperty] private string? _thumbnailStatus;
    [ObservableProperty] private BitmapSource? _thumbnail;
    [ObservableProperty] private BitmapSource?[] _thumbnailStrip = Array.Empty<BitmapSource?>();
    [ObservableProperty] private BitmapSource? _motionGridBitmap;
    [ObservableProperty] private object? _motionMetadata;
    [ObservableProperty] private string? _filmstripPath;
    [ObservableProperty] private int _droppedFrames;

    // Hover scrub in the pool.
    [ObservableProperty] private bool _isHoverScrubbing;
    [ObservableProperty] private double _hoverScrubProgress;
    [ObservableProperty] private TimeSpan? _hoverScrubTime;
    [ObservableProperty] private string? _hoverScrubTimecode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveThumbnailPath))]
    private string? _hoverThumbnailPath;

    // Proxy.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveVideoSourcePath))]
    private bool _isProxyActive;

    [ObservableProperty] private bool _isProxyGenerating;
    [ObservableProperty] private double _proxyProgress;
    public CancellationTokenSource? ProxyCts { get; set; }

    // Audio waveform.
    [ObservableProperty] private float[]? _waveformData;
    [ObservableProperty] private int _waveformSampleRate = 250;
    [ObservableProperty] private string? _waveformPath;
    [ObservableProperty] private string? _waveformImagePath;

    /// <summary>The probe's pixel format tells whether the media carries alpha.</summary>
    partial void OnPixelFormatChanged(string value) => HasAlpha = WelvoVan.Media.PixelFormats.HasAlpha(value);

    /// <summary>
    /// The pool card shows <see cref="Thumbnail"/>; a thumbnail file set later (project load, the
    /// first-frame extraction, relink) becomes that bitmap, decoded small and frozen for any thread.
    /// </summary>
    partial void OnThumbnailPathChanged(string? value)
    {
        if (string.IsNullOrEmpty(value) || !File.Exists(value)) return;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = 320;
            bitmap.UriSource = new Uri(value);
            bitmap.EndInit();
            bitmap.Freeze();
            Thumbnail = bitmap;
        }
        catch { /* unreadable picture: the card keeps what it shows */ }
    }

    /// <summary>Takes the waveform picture computed for the item (a PNG path).</summary>
    public void SetWaveformImage(string? imagePath) => WaveformImagePath = imagePath;

    /// <summary>
    /// Re-extracts the pool thumbnail, e.g. after the item was relinked to another file.
    /// </summary>
    public async Task ExtractThumbnailsAsync()
    {
        ThumbnailPath = await WelvoVan.Services.FFmpegService.ExtractThumbnailAsync(FilePath, TimeSpan.FromSeconds(1.0 / 3.0));
        FilmstripPath = null;
    }

    public double? Fps => FrameRate > 0 ? FrameRate : null;
    public long DurationMs => (long)Duration.TotalMilliseconds;

    /// <summary>
    /// One strip frame per two seconds of video, between 1 and 30.
    /// </summary>
    public int ThumbnailCount => Math.Clamp((int)Math.Ceiling(Duration.TotalSeconds / 2.0), 1, 30);

    private bool IsQuarterTurn => Math.Abs(Math.Abs(Rotation) % 180 - 90) < 0.5;
    public int EffectiveWidth => IsQuarterTurn ? Height : Width;
    public int EffectiveHeight => IsQuarterTurn ? Width : Height;
    public double AspectRatio => EffectiveHeight > 0 ? (double)EffectiveWidth / EffectiveHeight : 16.0 / 9.0;

    /// <summary>
    /// The file preview reads under <see cref="PreviewSourcePolicy"/>: the active proxy when there
    /// is one on disk (unless preview asks for the original), otherwise the original file.
    /// </summary>
    public string EffectiveVideoSourcePath => MediaSourceResolver.Resolve(this, PreviewSourcePolicy) ?? FilePath;

    public string? EffectiveThumbnailPath =>
        !string.IsNullOrEmpty(HoverThumbnailPath) ? HoverThumbnailPath : ThumbnailPath;

    /// <summary>True when the file that playback would open (proxy or original) is on disk.</summary>
    public bool ResolvedSourceExists => File.Exists(EffectiveVideoSourcePath);

    /// <summary>True when a proxy file stands on disk for a video source, so it can replace the original.</summary>
    public bool IsProxySourceCompatible => Type == MediaType.Video && !string.IsNullOrEmpty(ProxyFilePath) && File.Exists(ProxyFilePath);

    public string FormattedDuration => Timecode.FromTimeSpan(Duration, -1);
    public string FormattedResolution => Width > 0 && Height > 0 ? $"{Width}x{Height}" : "---";

    public string DisplayCodec =>
        string.IsNullOrEmpty(VideoCodec) ? AudioCodec
        : string.IsNullOrEmpty(AudioCodec) ? VideoCodec
        : $"{VideoCodec} / {AudioCodec}";
}
