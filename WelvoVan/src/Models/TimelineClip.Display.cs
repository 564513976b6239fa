/*
 * Gathers the read-only values that the clip face, the inspector and the render pipeline read off
 * a clip, along with the names of effect parameters and the timeline look defaults. Most getters
 * compute on each read from MediaItem (null-tolerant through ?.), GraphicData, the keyframe
 * tracks, the effects list and the presence flags HasVisualPresence and HasAudioPresence. Nothing
 * is cached: the keyframe JSON is serialised and the effect list rebuilt on each call, so a hot
 * loop pays for it each time. Only a few members write state: TrimVolume, PrimaryTint, HueShift,
 * EndTransitionPreviousTransformation and SetSelectiveColorAdjust. RefreshWaveform and
 * SetSelectiveColorAdjust are the only members that raise notifications for derived values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Services;

namespace WelvoVan.Models;

/// <summary>
/// What the clip face, the inspector and the render pipeline read off a clip: values computed
/// from the media item, the graphic data, the keyframe tracks and the effects, and the names of
/// effect parameters and defaults.
/// </summary>
public partial class TimelineClip
{
    // Names of the effects and parameters that the inspector matches.
    public static string CropEffectName => HistoryEffectNames.Crop();
    /// <summary>
    /// The En constants hold fixed English names, while the properties beside them fetch their
    /// names from HistoryEffectNames on each read.
    /// </summary>
    public const string CropEffectNameEn = "Crop";
    public static string Motion3DEffectName => HistoryEffectNames.Transform3D();
    public const string Motion3DEffectNameEn = "Transformation 3D";
    public const string TransformationEffectNameEn = "Transform";
    /// <summary>
    /// A const, so it must be a compile-time constant of the localization strings.
    /// </summary>
    public const string DefaultEasing = WelvoVan.Localization.Strings.EasingSmooth;
    /// <summary>
    /// Parameter keys that the inspector matches as exact strings.
    /// </summary>
    public const string TransformParamRotationX = "rotx", TransformParamRotationY = "roty", TransformParamRotationZ = "rotz";
    public const string TransformParamScaleZ = "zscale", TransformParamPositionZ = "z";
    public const string DeformParamSkewX = "Skew X", DeformParamSkewY = "Skew Y", DeformParamPinch = "Pinch", DeformParamPinchRadius = "Pinch Radius";
    public const string DeformParamScaleWidth = "Scale Width", DeformParamScaleHeight = "Scale Height";
    public const string DeformParamEdgeLeft = "Edge L", DeformParamEdgeRight = "Edge R", DeformParamEdgeTop = "Edge T", DeformParamEdgeBottom = "Edge B";
    public const string DeformParamCurveTop = "Curve T", DeformParamCurveBottom = "Curve B", DeformParamCurveLeft = "Curve L", DeformParamCurveRight = "Curve R";
    public const string DeformParamRadiusTopLeft = "Radius TL", DeformParamRadiusTopRight = "Radius TR", DeformParamRadiusBottomRight = "Radius BR", DeformParamRadiusBottomLeft = "Radius BL";

    // Timeline look defaults; the same values as the AppSettings defaults.
    public const string DefaultCrossfadeBoxColor = AppSettings.DefaultCrossfadeBoxColorBlack;
    public const double DefaultCrossfadeBoxOpacity = 0.35;
    public const double DefaultCrossfadeBoxBorderThickness = 1.0;
    public const string DefaultEnvelopeLineColor = AppSettings.DefaultEnvelopeLineColorBlack;
    public const string DefaultSpeedIndicatorColor = AppSettings.DefaultSpeedIndicatorColorBlack;
    public const double DefaultSpeedIndicatorThickness = 1.5;
    public const double DefaultSpeedIndicatorWavelength = 1.0;
    /// <summary>
    /// The thumbnail height as a fraction of the clip height.
    /// </summary>
    public const double DefaultThumbnailHeightRatio = 0.7;

    private int _ensureThumbnailToken;
    private int _filmstripGenerationId;

    // Set by the timeline view while an edge of the clip is dragged.
    [ObservableProperty] private bool _isStartEdgeTrimming;
    [ObservableProperty] private bool _isEndEdgeTrimming;

    /// <summary>Loads the start-frame thumbnail again (see <see cref="EnsureThumbnailAsync"/>).</summary>
    public Task UpdateStartThumbnailAsync() => EnsureThumbnailAsync();

    /// <summary>
    /// Tells a GIF from other images by extension alone, ignoring case: "logo.GIF" gives
    /// ClipType.GIF, "logo.png" gives Image. A missing media item, or any other media type, gives
    /// Video.
    /// </summary>
    public ClipType Type => MediaItem?.Type switch
    {
        MediaType.Audio => ClipType.Audio,
        MediaType.Image when string.Equals(System.IO.Path.GetExtension(MediaItem.FilePath), ".gif", StringComparison.OrdinalIgnoreCase) => ClipType.GIF,
        MediaType.Image => ClipType.Image,
        _ => ClipType.Video
    };

    /// <summary>
    /// Reads the media type directly, so unlike Type it is false when MediaItem is null.
    /// </summary>
    public bool IsVideo => MediaItem?.Type == MediaType.Video;
    public bool IsAudio => IsAudioClip;
    public bool IsImage => MediaItem?.Type == MediaType.Image;
    public bool HasAudio => HasAudioPresence;
    public bool HasVideo => HasVisualPresence;
    public bool HasAudioStream => MediaItem?.HasAudioStream == true;
    /// <summary>
    /// An image that is not fitted to the project size.
    /// </summary>
    public bool IsLetterboxStock => IsImage && !IsFittedToProject;
    public Guid? OwnerTrackId => ParentTrack?.Id;
    /// <summary>
    /// The clip Id as text for graphic clips, or null. AdjustmentId returns Guid.Empty for a clip
    /// that is not an adjustment clip.
    /// </summary>
    public string? GraphicId => IsGraphic ? Id.ToString() : null;
    public Guid AdjustmentId => IsAdjustmentClip ? Id : Guid.Empty;

    /// <summary>
    /// Treats spans as half-open, so clips that only touch do not intersect. A clip from 0 to 5 s
    /// tested against 5 to 10 s: 0 &lt; 10 is true, but 5 &gt; 5 is false, so the result is false.
    /// </summary>
    public bool IntersectsWith(TimeSpan start, TimeSpan end) => StartTime < end && EndTime > start;
    /// <summary>
    /// Excludes only the same instance; a copy with identical times counts as overlapping.
    /// </summary>
    public bool DoesOverlap(TimelineClip other) => !ReferenceEquals(this, other) && IntersectsWith(other.StartTime, other.EndTime);

    // Badges and visibilities of the clip face.
    public bool ShowVideoBadge => HasVisualPresence && HasAudioPresence;
    public bool ShowAudioBadge => HasAudioPresence && !IsAudioClip;
    public bool ShowMutePalette => EffectiveIsMuted;
    public bool IsProxyChipVisible => IsProxyActive || IsProxyGenerating;
    public bool ShowThumbnailArea => ShowThumbnail && _thumbnailStripMode != TimelineThumbnailMode.None;
    /// <summary>
    /// Visible only when the thumbnail area shows and the strip mode is Filmstrip.
    /// </summary>
    public Visibility FilmstripVisibility => ShowThumbnailArea && _thumbnailStripMode == TimelineThumbnailMode.Filmstrip ? Visibility.Visible : Visibility.Collapsed;
    public bool HideFilmstrip => FilmstripVisibility != Visibility.Visible;
    public Visibility WaveformVisibility => HasAudioPresence ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AudioFadeVisibility => HasAudioPresence ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// In HeadFrame mode the content starts to the right of the head frame, offset by
    /// ThumbnailHeightRatio; in every other mode it starts at 0.
    /// </summary>
    public double ClipDisplayLeft => ShowThumbnailArea && _thumbnailStripMode == TimelineThumbnailMode.HeadFrame ? ThumbnailHeightRatio : 0;
    /// <summary>
    /// With no thumbnail area the content drops to the waveform band: a WaveformHeightRatio of 0.3
    /// gives a top of 0.7.
    /// </summary>
    public double ClipDisplayTop => ShowThumbnailArea ? 0 : 1 - WaveformHeightRatio;
    /// <summary>
    /// Adjustment clips ignore ColorHex, and the alpha is forced to 0xFF.
    /// </summary>
    public Brush Surface => ColorBrushCache.FromHex(IsAdjustmentClip ? AdjustmentLayerBaseColorHex : ColorHex, 0xFF);
    /// <summary>
    /// Picks black text above a weighted luma of 150. The adjustment base 6A5ACD gives 0.299·106 +
    /// 0.587·90 + 0.114·205 ≈ 107.9, so its text is white; pure white gives 255, so its text is
    /// black.
    /// </summary>
    public Brush TextToneBrush => Surface is SolidColorBrush b && (0.299 * b.Color.R + 0.587 * b.Color.G + 0.114 * b.Color.B) > 150 ? Brushes.Black : Brushes.White;

    // What the clip shows of its media.
    public string? DisplaySource => HasVisualPresence ? MediaItem?.EffectiveVideoSourcePath : null;
    public double DisplayRotation => IsAudioClip ? 0 : SourceRotation;
    public bool HasChromaKey => MediaItem?.HasChromaKey == true;
    public Color ChromaKeyColor => MediaItem?.ChromaKeyColor ?? Colors.Transparent;
    public bool HasTransparency => HasAlphaSource;
    /// <summary>
    /// The alpha checker and the chroma-key checker never show together, and both hide while a
    /// proxy is being generated.
    /// </summary>
    public bool ShowAlphaChecker => HasTransparency && !HasChromaKey && !IsProxyGenerating;
    public bool ShowChromaKeyChecker => HasChromaKey && !IsProxyGenerating;
    public string? WaveformPath => MediaItem?.WaveformPath;
    /// <summary>
    /// Falls back to the raw waveform path when no PNG has been set.
    /// </summary>
    public string? WaveformImagePath => MediaItem?.WaveformImagePath ?? MediaItem?.WaveformPath;
    /// <summary>
    /// Seconds times frame rate, with Math.Round's default round-half-to-even: 1.5 s at 25 fps is
    /// 37.5, which rounds to 38, and 2.5 frames would round to 2.
    /// </summary>
    public long SourceStartFrame => (long)Math.Round(SourceStartTime.TotalSeconds * (MediaItem?.FrameRate ?? 0));

    /// <summary>
    /// The waveform values come from MediaItem, so after new waveform data arrives the clip
    /// re-raises these three names and its bindings read them again.
    /// </summary>
    public void RefreshWaveform()
    {
        OnPropertyChanged(nameof(WaveformData));
        OnPropertyChanged(nameof(WaveformPath));
        OnPropertyChanged(nameof(WaveformImagePath));
    }

    // Fades by kind: a fade of the clip fades its picture and its sound.
    public TimeSpan? VideoFadeIn => HasVisualPresence ? FadeInDuration : null;
    public TimeSpan? VideoFadeOut => HasVisualPresence ? FadeOutDuration : null;
    public TimeSpan? AudioFadeIn => HasAudioPresence ? FadeInDuration : null;
    public TimeSpan? VolumeFadeInDuration => HasAudioPresence ? FadeInDuration : null;
    public TimeSpan? VolumeFadeOutDuration => HasAudioPresence ? FadeOutDuration : null;
    /// <summary>
    /// Null when the head has no overlap with a neighbour.
    /// </summary>
    public TimeSpan? CrossfadeDurationIn => HeadOverlapSpan > TimeSpan.Zero ? HeadOverlapSpan : null;

    // Audio and colour values that the effects list re-raises.
    public double TrimVolume { get => _audioTrim; set => SetProperty(ref _audioTrim, value); }
    /// <summary>
    /// The product of the three gains: 0.5 × 1.0 × 0.8 gives 0.4.
    /// </summary>
    public double MasterVolume => Volume * TimelineVolume * TrimVolume;
    public string PrimaryTint { get => _colorTint; set => SetProperty(ref _colorTint, value); }
    public double HueShift { get => _colorHueShift; set => SetProperty(ref _colorHueShift, value); }
    public bool EndTransitionPreviousTransformation { get => _endTransitionPreviousTransformation; set => SetProperty(ref _endTransitionPreviousTransformation, value); }
    /// <summary>
    /// Builds a new list on each read of the enabled effects that are not transform effects; a null
    /// effect list gives an empty list.
    /// </summary>
    public IReadOnlyList<ClipEffect> FlattenedVideoEffects => Effects?.Where(e => e.IsEnabled && IsNonTransformEffect(e)).ToList() ?? new List<ClipEffect>();
    public bool HasVisualEffect => FlattenedVideoEffects.Count > 0;
    /// <summary>
    /// True when the start is trimmed or the used source ends before the media does. Start 0,
    /// Duration 10 s and Speed 2 use 20 s, so 30 s media gives true. With unknown media length (0)
    /// only the start trim counts.
    /// </summary>
    public bool HasSourceTrim => SourceStartTime > TimeSpan.Zero
        || (MediaItem != null && MediaItem.Duration > TimeSpan.Zero && SourceStartTime + Duration * Math.Max(Speed, 0.01) < MediaItem.Duration);
    /// <summary>
    /// HashCode.Combine takes at most eight values, so three groups are combined. The hash seed is
    /// random per process, so the value only works for comparison within one run. Reading it
    /// serialises MotionTrackJson.
    /// </summary>
    public int PlaybackTransformSignature => HashCode.Combine(
        HashCode.Combine(PositionX, PositionY, PositionZ, Scale, ScaleX, ScaleY),
        HashCode.Combine(Rotation, RotationX, RotationY, RotationZ, ScaleZ, Opacity),
        HashCode.Combine(CenterPointX, CenterPointY, IsFlipH, IsFlipV, BlendMode, MotionTrackJson));
    /// <summary>
    /// True when colour adjustment, any selective-colour band, or a LUT path is set.
    /// </summary>
    public bool AffectsRendering => HasColorAdjust || HasAnySelectiveColor || !string.IsNullOrEmpty(LutPath);

    // Child layers of an adjustment clip.
    public bool HasChildLayerSelection => HasChildLayers;
    public string ChildLayerSelectionSummary => ChildLayersSummary;
    public IReadOnlyList<Guid> DisplayedChildLayerIds => ChildLayerIds?.ToList() ?? new List<Guid>();
    /// <summary>
    /// Shown only while the child layers exist and the effects are bypassed.
    /// </summary>
    public string ChildLayerVisibilityHint => HasChildLayers && AreEffectsBypassed ? ChildLayersToolTip : string.Empty;
    public bool HasChildLayerVisibilityHint => !string.IsNullOrEmpty(ChildLayerVisibilityHint);

    // Motion and 3D.
    public bool HasMotion => !IsAdjustmentClip && (HasMotionKeyframes || IsSpace3D || HasSpace3DKeyframes);
    public bool Is3DSwitchOn => IsSpace3D;
    public bool C3dOn => HasTransformCropOr3D;
    /// <summary>
    /// On only when crop and 3D are on, crop comes after the transform, and the 3D transform is not
    /// placed before the mask.
    /// </summary>
    public bool C3dAfter => C3dOn && IsCropAfterTransform && !Is3DTransformBeforeMask;
    public bool MotionTrackHasKeyframes => HasMotionKeyframes;
    /// <summary>
    /// The centre point is an offset from the position, so the total adds the two.
    /// </summary>
    public double TotalCenterPointX => CenterPointX + PositionX;
    public double TotalCenterPointY => CenterPointY + PositionY;
    /// <summary>
    /// Resolved at 0 rather than the playhead, and each property resolves the transform again.
    /// </summary>
    public double EffectivePanX => ResolveTransform(0).PositionX;
    public double EffectivePanY => ResolveTransform(0).PositionY;
    public double EffectiveScale => ResolveTransform(0).Scale;
    /// <summary>
    /// Needs at least two keyframes and compares each one with the first by exact double
    /// inequality, so any difference, however small, counts as animation.
    /// </summary>
    public bool HasXYAnimation => MotionTrack is { } t && t.Keyframes.Count > 1
        && t.Keyframes.Any(k => k.PositionX != t.Keyframes[0].PositionX || k.PositionY != t.Keyframes[0].PositionY);
    public bool HasZAnimation => MotionTrack is { } t && t.Keyframes.Count > 1
        && t.Keyframes.Any(k => k.PositionZ != t.Keyframes[0].PositionZ || k.ScaleZ != t.Keyframes[0].ScaleZ);
    public bool IsInspectorKeyframeAnimationDirty => HasMotionKeyframes || (Effects?.Any(e => e.KeyframeTrack?.HasKeyframes == true) ?? false);
    public bool IsInspectorPositionKeyframeAnimationDirty => HasXYAnimation || HasZAnimation;

    // Keyframe tracks as the JSON that the keyframe bar and step timeline watch.
    public string? MotionTrackJson => MotionTrack is { HasKeyframes: true } t ? JsonSerializer.Serialize(t.ToProjectList()) : null;
    public Visibility MotionTrackVisibility => HasMotionKeyframes ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The null-forgiving operator relies on HasDeformKeyframes being true only when DeformTrack is
    /// set; the crop and camera getters rely on their flags the same way.
    /// </summary>
    public string? DeformKeyframeTrackJson => HasDeformKeyframes ? JsonSerializer.Serialize(DeformTrack!.ToProjectList()) : null;
    public Visibility DeformKeyframeTrackVisibility => HasDeformKeyframes ? Visibility.Visible : Visibility.Collapsed;
    public string? CropKeyframeTrackJson => HasCropKeyframes ? JsonSerializer.Serialize(CropTrack!.ToProjectList()) : null;
    public Visibility CropKeyframeTrackVisibility => HasCropKeyframes ? Visibility.Visible : Visibility.Collapsed;
    public bool CropKeyframeTrackHasAny => HasCropKeyframes;
    /// <summary>
    /// Serialises the camera track's ToList, not a project list as the other tracks do.
    /// </summary>
    public string? CameraKeyframeTrackJson => HasCameraKeyframes ? JsonSerializer.Serialize(CameraTrack!.ToList()) : null;
    public Visibility CameraKeyframeTrackVisibility => HasCameraKeyframes ? Visibility.Visible : Visibility.Collapsed;

    // Graphic clips.
    public string GraphicTitle => GraphicData?.GetDisplayText() ?? string.Empty;
    public bool IsGraphicContentLeft => string.Equals(GraphicData?.TextAlignment, "Left", StringComparison.OrdinalIgnoreCase);
    public bool IsGraphicContentRight => string.Equals(GraphicData?.TextAlignment, "Right", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Centre is the fallback for any alignment other than Left or Right, null included, as long as
    /// graphic data exists.
    /// </summary>
    public bool IsGraphicContentCenter => GraphicData != null && !IsGraphicContentLeft && !IsGraphicContentRight;
    public bool HasBorder => GraphicData?.HasOutline == true;
    /// <summary>
    /// 0 when there is no outline, whatever thickness is stored.
    /// </summary>
    public double BorderThickness => HasBorder ? GraphicData!.OutlineThickness : 0;
    public Color BorderColor => HexColor(GraphicData?.OutlineColorHex);
    /// <summary>
    /// A null GraphicData makes the lifted comparison false.
    /// </summary>
    public bool HasShadow => GraphicData?.ShadowOpacity > 0;
    public Color BackgroundColor => GraphicData?.HasBackground == true ? HexColor(GraphicData.BackgroundColorHex) : Colors.Transparent;

    /// <summary>
    /// Null or blank text gives Transparent. ConvertFromString also accepts named colours; only a
    /// FormatException is caught and turned into Transparent.
    /// </summary>
    private static Color HexColor(string? hex)
    {
        try { return !string.IsNullOrWhiteSpace(hex) && ColorConverter.ConvertFromString(hex) is Color c ? c : Colors.Transparent; }
        catch (FormatException) { return Colors.Transparent; }
    }

    // Selective colour: the eight bands of TimelineClip.ColorGrading under the names the other pieces use.
    public double[] SelectiveHueCenters => _selectiveCenterHues;
    public double[] SelectiveHueWidths => _selectiveRanges;
    public double[] SelectiveHueSoftness => _selectiveSmooths;
    public double[] SelectiveSaturations => _selectiveSats;
    public double[] SelectiveLuminances => _selectiveLums;
    public double[] SelectiveOpacities => _selectiveShades;
    public bool SelectiveHslActive => HasAnySelectiveColor;

    /// <summary>
    /// Sets every value of the band whose default centre hue is nearest to <paramref name="centerHue"/>.
    /// </summary>
    public void SetSelectiveColorAdjust(double centerHue, double hue, double sat, double lum, double range, double shade, double smooth)
    {
        // A local copy of the starting centres, so band choice stays fixed even after earlier
        // calls have moved the stored centre hues.
        double[] centres = { 0, 30, 60, 120, 180, 240, 280, 320 };
        // MinBy returns the first nearest centre and IndexOf finds its band. 45 is 15 from both 30
        // and 60, so 30 wins (band 1). Hue does not wrap: 355 lies 35 from 320 and 355 from 0,
        // giving band 7.
        int band = Array.IndexOf(centres, centres.MinBy(c => Math.Abs(c - centerHue)));
        // The band's stored centre moves to the requested hue, not to the default centre that
        // matched.
        SetSelectiveCenterHue(band, centerHue);
        SetSelectiveHue(band, hue);
        SetSelectiveSat(band, sat);
        SetSelectiveLum(band, lum);
        SetSelectiveRange(band, range);
        SetSelectiveShade(band, shade);
        SetSelectiveSmooth(band, smooth);
        // The band's new values may switch HasAnySelectiveColor on or off, so its alias is raised.
        OnPropertyChanged(nameof(SelectiveHslActive));
    }
}

/// <summary>The kind of source a clip plays, as the render pipeline tells them apart.</summary>
public enum ClipType
{
    Video,
    Audio,
    Image,
    /// <summary>
    /// Chosen by the .gif extension in Type.
    /// </summary>
    GIF
}

/// <summary>Colours of the timeline's clip groups.</summary>
public static class FlexColors
{
    /// <summary>
    /// The 3D group default reuses the adjustment clip's base colour.
    /// </summary>
    public const string ThreeDGroupDefaultHex = TimelineClip.AdjustmentLayerBaseColorHex;
}
