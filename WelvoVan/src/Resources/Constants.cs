// Readable string table Constants: the names, file filters and defaults that its callers use.
namespace WelvoVan;

public static class Constants
{
    /// <summary>
    /// The accent colours are #RRGGBB hex with no alpha, unlike the #AARRGGBB form of
    /// ComponentDefaults.FontColorArgb.
    /// </summary>
    public const string AccentCyan = "#00FFFF";
    /// <summary>
    /// File filters use the dialog form "label|pattern". Several can be joined with "|" into one
    /// Filter string, for example FILE_FILTER_MP4 + "|" + AllMediaFilter.
    /// </summary>
    public const string AllMediaFilter = "All media|*.*";
    public const string DEFAULT_FILE_NAMING = "Export";
    /// <summary>
    /// EASING_PRESET_LINEAR, EasingLinear and LinkEasing.Default all hold "Linear", so any of them
    /// matches the same stored easing.
    /// </summary>
    public const string EASING_PRESET_LINEAR = "Linear";
    public const string EFFECT_PARAM_CENTER_X = "Center X";
    public const string EFFECT_PARAM_CENTER_Y = "Center Y";
    public const string EFFECT_PARAM_EFFECTIVE_AREA = "Effective Area";
    public const string EFFECT_PARAM_ZOOM = "Zoom";
    /// <summary>
    /// A complete sentence, shown as written and not formatted.
    /// </summary>
    public const string ERROR_RENDER_NO_CLIPS = "There are no clips to render.";
    public const string EasingLinear = "Linear";
    public const string EffectColorMagenta = "#FF00FF";
    public const string EmbeddedMediaStubMarker = "embedded";
    /// <summary>
    /// APNG output uses the *.png pattern, the same extension as PngExtension.
    /// </summary>
    public const string FILE_FILTER_APNG = "APNG (*.png)|*.png";
    public const string FILE_FILTER_FLAC = "FLAC (*.flac)|*.flac";
    public const string FILE_FILTER_GIF = "GIF (*.gif)|*.gif";
    public const string FILE_FILTER_MOV = "MOV (*.mov)|*.mov";
    public const string FILE_FILTER_MOV_PRORES = "ProRes MOV (*.mov)|*.mov";
    public const string FILE_FILTER_MP3 = "MP3 (*.mp3)|*.mp3";
    public const string FILE_FILTER_MP4 = "MP4 (*.mp4)|*.mp4";
    public const string FILE_FILTER_MXF = "MXF (*.mxf)|*.mxf";
    public const string FILE_FILTER_VOB = "VOB (*.vob)|*.vob";
    public const string FILE_FILTER_WAV = "WAV (*.wav)|*.wav";
    public const string FILE_FILTER_WEBM = "WebM (*.webm)|*.webm";
    public const string HoverCacheFolderName = "WelvoVan";
    /// <summary>
    /// Joining "clip", an infix and PngExtension gives "clip_alpha.png" or "clip_opaque.png".
    /// </summary>
    public const string HoverSliceAlphaInfix = "_alpha";
    public const string HoverSliceOpaqueInfix = "_opaque";
    /// <summary>
    /// IntraClipCrossfadeNone, Filters.None and CreativeLooks.None all hold "None".
    /// </summary>
    public const string IntraClipCrossfadeNone = "None";
    /// <summary>
    /// The extensions include their leading dot, as Path.GetExtension returns them.
    /// </summary>
    public const string JpgExtension = ".jpg";
    /// <summary>
    /// The output format values are display labels compared as exact strings. Several put the codec
    /// in parentheses: "MP4 (H.264)" and "MOV (H.264)" differ only by container.
    /// </summary>
    public const string OUTPUT_FORMAT_APNG = "APNG";
    public const string OUTPUT_FORMAT_AV1 = "MP4 (AV1)";
    public const string OUTPUT_FORMAT_DNXHD = "DNxHD";
    public const string OUTPUT_FORMAT_FLAC = "FLAC";
    public const string OUTPUT_FORMAT_GIF = "GIF";
    public const string OUTPUT_FORMAT_H264 = "MP4 (H.264)";
    public const string OUTPUT_FORMAT_H265 = "MP4 (H.265)";
    public const string OUTPUT_FORMAT_MOV_H264 = "MOV (H.264)";
    public const string OUTPUT_FORMAT_MP3 = "MP3";
    public const string OUTPUT_FORMAT_PNG_SEQUENCE = "PNG Sequence";
    public const string OUTPUT_FORMAT_PRORES = "ProRes 422";
    public const string OUTPUT_FORMAT_VOB = "VOB (MPEG-2)";
    public const string OUTPUT_FORMAT_WAV = "WAV";
    public const string OUTPUT_FORMAT_WEBM_AV1 = "WebM (AV1)";
    public const string OUTPUT_FORMAT_WEBM_VP9 = "WebM (VP9)";
    public const string PngExtension = ".png";
    public const string ThumbCacheDirName = "HoverCache";
    public const string TimelineSource = "Timeline";
    /// <summary>
    /// Transformation.Default equals ClipEffectCatalog.Transformation's value "Transformation".
    /// </summary>
    public static class Transformation { public const string Default = "Transformation"; }
    // The audio effects (ClipDspProcessor in preview) that export renders, by effect type, with their FFmpeg filter.
    public static readonly IReadOnlyDictionary<string, string> EffectToAudioFilter = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Graphic EQ"] = "superequalizer", ["Distortion"] = "acrusher", ["Echo"] = "aecho", ["Reverb"] = "aecho", ["Tremolo"] = "tremolo",
    };
    /// <summary>
    /// The nested tables group defaults by area and are reached by names such as
    /// Constants.BlendModes.Normal.
    /// </summary>
    public static class BlendModes { public const string Normal = "Normal"; }
    public static class CreativeLooks { public const string None = "None"; public const string BlackAndWhite = "Black and White"; public const string Sepia = "Sepia"; }
    public static class CrossfadeTransitions { public const string Default = "Crossfade"; }
    public static class Filters { public const string None = "None"; public const string FlipH = "FlipH"; public const string FlipV = "FlipV"; }
    public static class LinkEasing { public const string Default = "Linear"; }
    /// <summary>
    /// BuiltInEffectNames.Mask takes its value from this constant, so changing this value renames
    /// that effect too.
    /// </summary>
    public static class Masks { public const string Shape = "Mask"; }
}
