/*
 * Holds the view-facing state of one clip on the timeline and derives display flags from its media
 * item, its own mute and lock settings, and those of its enclosing track. Many getters are
 * computed on each read, so any setter that changes an input raises change events by name for the
 * properties that depend on it. NotifyTrackStateChanged is the entry point to call when a track's
 * mute or lock changes. Duration changes go through SetDurationWithMotionKeyRescale, which moves
 * motion, crop, camera and Space3D keyframe times in proportion before it assigns the new length.
 * Fade lengths can be stashed in shadow fields and put back later, and modifier and adjustment
 * clips build their labels from enabled effects, preset names and child layer counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Services;
using WelvoVan.ViewModels;

namespace WelvoVan.Models;

public partial class TimelineClip : ObservableObject, IDisposable
{
    public const string NormalGroupColor = "#888888";

    private const string NoTransitionName = "transition-none";
    private const string AlphaVideoExtension = ".alpha-video";
    private const string AlphaImageExtension = ".alpha-image";
    private const string AlphaNameMarker = "alpha-marker";

    private bool _isFittedToProject;
    /// <summary>
    /// Track assigned directly to this clip. While it is null, ParentTrack looks the track up by
    /// TrackIndex in the main window's view model instead.
    /// </summary>
    private TimelineLayer? _parentTrack;
    private bool _isMotionKeysFrozen;
    private string? _motionPresetName;
    /// <summary>
    /// Stashed fade lengths, where null means nothing is stashed. ShadowFadeIn/Out and
    /// RestoreShadowedFadeIn/Out fill them, and RestoreShadowedFades empties them after copying the
    /// values back.
    /// </summary>
    private TimeSpan? _shadowedFadeInDuration;
    private TimeSpan? _shadowedFadeOutDuration;

    public bool IsFittedToProject
    {
        get => _isFittedToProject;
        set => SetProperty(ref _isFittedToProject, value);
    }

    public Guid Id
    {
        get => _clipId;
        set => _clipId = value;
    }

    public static bool EnableFilmstripGeneration
    {
        get => _enableFilmstripGeneration;
        set => _enableFilmstripGeneration = value;
    }

    /// <summary>
    /// Alias for TrackIndex, so reading or writing either name touches the same value.
    /// </summary>
    public int LayerIndex
    {
        get => TrackIndex;
        set => TrackIndex = value;
    }

    /// <summary>
    /// Uses the media item's thumbnail whenever the clip's own thumbnail path is null or empty.
    /// </summary>
    public string? StartFrameThumbnailPath =>
        string.IsNullOrEmpty(ClipThumbnailPath) ? MediaItem?.EffectiveThumbnailPath : ClipThumbnailPath;

    /// <summary>
    /// Checks the disk on every read, so a filmstrip path that is set but no longer exists falls
    /// back to StartFrameThumbnailPath.
    /// </summary>
    public string? EffectiveFilmstripThumbnailPath =>
        string.IsNullOrEmpty(ClipFilmstripPath) || !File.Exists(ClipFilmstripPath)
            ? StartFrameThumbnailPath
            : ClipFilmstripPath;

    public bool HasAlphaSource
    {
        get
        {
            // Runs the checks from cheapest to most costly: the media item's own flag, then the
            // path suffix or name marker, then AlphaThumbnailService inspecting the file. A null
            // media item or an empty path gives false.
            if (MediaItem?.HasAlpha ?? false)
                return true;
            var path = MediaItem?.EffectiveVideoSourcePath;
            if (!string.IsNullOrEmpty(path))
            {
                if (path.EndsWith(AlphaVideoExtension, StringComparison.OrdinalIgnoreCase)
                    || path.EndsWith(AlphaImageExtension, StringComparison.OrdinalIgnoreCase)
                    || path.Contains(AlphaNameMarker, StringComparison.OrdinalIgnoreCase))
                    return true;
                if (AlphaThumbnailService.HasAlphaChannel(path))
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// OverlapEdge is used as bit flags here: a split marker is hidden on any edge that a crossfade
    /// visual already occupies.
    /// </summary>
    public bool ShowSplitHead => IsSplitHead && (CrossfadeEdgeVisual & OverlapEdge.Start) == 0;
    public bool ShowSplitTail => IsSplitTail && (CrossfadeEdgeVisual & OverlapEdge.End) == 0;

    public bool IsGrouped => GroupId.HasValue;
    public bool IsGroupHighlight => GroupId.HasValue;

    public double AspectRatio
    {
        get
        {
            if (MediaItem != null && MediaItem.Width > 0 && MediaItem.Height > 0)
            {
                // A rotation within 1 degree of an odd multiple of 90 swaps width and height.
                // Example: 1920x1080 at 270 degrees gives 270 % 180 = 90, so the ratio becomes
                // 1080/1920 = 0.5625. A rotation of -90 also matches, because Math.Abs is applied
                // to the remainder.
                var isRotatedSideways = Math.Abs(Math.Abs(Rotation % 180.0) - 90.0) < 1.0;
                double width = isRotatedSideways ? MediaItem.Height : MediaItem.Width;
                double height = isRotatedSideways ? MediaItem.Width : MediaItem.Height;
                if (width > 0 && height > 0)
                    return width / height;
            }
            // Falls back to 16:9 when the media item is missing or reports a size that is not
            // positive.
            return 16.0 / 9.0;
        }
    }

    /// <summary>
    /// A fade counts only when its length is positive and its transition name is not the
    /// no-transition name, compared case-insensitively.
    /// </summary>
    public bool HasFadeIn =>
        FadeInDuration > TimeSpan.Zero && !string.Equals(FadeInTransition, NoTransitionName, StringComparison.OrdinalIgnoreCase);

    public bool HasFadeOut =>
        FadeOutDuration > TimeSpan.Zero && !string.Equals(FadeOutTransition, NoTransitionName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Stashes the fade-in length only once. A zero length, or a stash that is already filled,
    /// leaves the stash as it is, so repeated calls keep the first saved length.
    /// </summary>
    public void ShadowFadeIn()
    {
        if (!_shadowedFadeInDuration.HasValue && FadeInDuration > TimeSpan.Zero)
            _shadowedFadeInDuration = FadeInDuration;
    }

    public void ShadowFadeOut()
    {
        if (!_shadowedFadeOutDuration.HasValue && FadeOutDuration > TimeSpan.Zero)
            _shadowedFadeOutDuration = FadeOutDuration;
    }

    /// <summary>
    /// Writes the stashed lengths back through the public setters, which raise their usual change
    /// handling, and then clears the stash, so a second call does nothing.
    /// </summary>
    public void RestoreShadowedFades()
    {
        if (_shadowedFadeInDuration.HasValue)
        {
            FadeInDuration = _shadowedFadeInDuration.Value;
            _shadowedFadeInDuration = null;
        }
        if (_shadowedFadeOutDuration.HasValue)
        {
            FadeOutDuration = _shadowedFadeOutDuration.Value;
            _shadowedFadeOutDuration = null;
        }
    }

    public TimeSpan? ShadowedFadeInDuration => _shadowedFadeInDuration;
    public TimeSpan? ShadowedFadeOutDuration => _shadowedFadeOutDuration;

    /// <summary>
    /// Fills the stash from a value given by the caller. Null, zero or negative values are ignored,
    /// and so is any call when a value is already stashed.
    /// </summary>
    public void RestoreShadowedFadeIn(TimeSpan? duration)
    {
        if (duration.HasValue && duration.Value > TimeSpan.Zero && !_shadowedFadeInDuration.HasValue)
            _shadowedFadeInDuration = duration;
    }

    public void RestoreShadowedFadeOut(TimeSpan? duration)
    {
        if (duration.HasValue && duration.Value > TimeSpan.Zero && !_shadowedFadeOutDuration.HasValue)
            _shadowedFadeOutDuration = duration;
    }

    public string CrossfadeTransition
    {
        // Reads the head value unless the End bit of CrossfadeEdge is set. A write sets both head
        // and tail, so reading right after a write returns the written value whichever edge is
        // active.
        get => (CrossfadeEdge & OverlapEdge.End) == 0 ? HeadCrossfadeTransition : TailCrossfadeTransition;
        set
        {
            HeadCrossfadeTransition = value;
            TailCrossfadeTransition = value;
        }
    }

    public string CrossfadeEasing
    {
        get => (CrossfadeEdge & OverlapEdge.End) == 0 ? HeadCrossfadeEasing : TailCrossfadeEasing;
        set
        {
            HeadCrossfadeEasing = value;
            TailCrossfadeEasing = value;
        }
    }

    /// <summary>
    /// Both mirror only the clip's own flags; track mute is left out here, unlike the Effective*
    /// properties.
    /// </summary>
    public bool IsVideoHidden => IsVideoMuted;
    public bool IsAudioPlayable => !IsAudioMuted;

    public double ClipContentHeightRatio
    {
        get
        {
            var ratio = ThumbnailHeightRatio;
            // Uses 1 when no frames are drawn, so the content area never collapses to zero height.
            return ratio > 0 ? ratio : 1;
        }
    }

    /// <summary>
    /// An adjustment clip never counts as visual; otherwise any non-audio media item, or a graphic,
    /// counts.
    /// </summary>
    public bool HasVisualPresence =>
        !IsAdjustmentClip && ((MediaItem != null && MediaItem.Type != MediaType.Audio) || IsGraphic);

    /// <summary>
    /// Adjustment clips may still toggle video mute, even though HasVisualPresence is always false
    /// for them.
    /// </summary>
    public bool CanToggleVideoMute => HasVisualPresence || IsAdjustmentClip;

    public bool HasAudioPresence =>
        !IsAdjustmentClip && MediaItem != null && (MediaItem.Type == MediaType.Audio || MediaItem.HasAudioStream);

    /// <summary>
    /// True for a video item that has sound and is flagged neither as an audio clip nor as a
    /// graphic.
    /// </summary>
    public bool IsVAClip =>
        !IsAudioClip && !IsGraphic && MediaItem != null && MediaItem.Type == MediaType.Video && HasAudioPresence;

    public TimelineLayer? ParentTrack
    {
        // While no track is assigned, every read repeats the main window lookup; the result is not
        // cached.
        get => _parentTrack ?? FindParentTrackFromMainWindow();
        set
        {
            // Assigning the same instance again returns early, so no change events fire.
            if (ReferenceEquals(_parentTrack, value))
                return;
            _parentTrack = value;
            NotifyTrackStateChanged();
        }
    }

    private TimelineLayer? FindParentTrackFromMainWindow()
    {
        // Any exception gives null, and so do a missing application or window, a DataContext of
        // another type, or a TrackIndex outside Tracks.
        try
        {
            var main = System.Windows.Application.Current?.MainWindow?.DataContext as MainViewModel;
            return main?.Timeline?.Tracks?.ElementAtOrDefault(TrackIndex);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>When true, duration changes leave keyframe positions untouched.
    /// When false (default), keyframes are rescaled along with the clip's duration.</summary>
    public bool IsMotionKeysFrozen
    {
        get => _isMotionKeysFrozen;
        set
        {
            // An unchanged value returns early; otherwise the event for ShowsMotionFreezeButton is
            // raised together with this flag's own.
            if (_isMotionKeysFrozen == value)
                return;
            _isMotionKeysFrozen = value;
            OnPropertyChanged(nameof(IsMotionKeysFrozen));
            OnPropertyChanged(nameof(ShowsMotionFreezeButton));
        }
    }

    /// <summary>Only modifier clips may show a freeze control on clip faces; the property
    /// itself still exists for every clip so JSON stays consistent.</summary>
    public bool ShowsMotionFreezeButton => IsAdjustmentClip;

    /// <summary>When the clip's own mute/lock is off, apply enclosing track state (shared hatch pattern).</summary>
    public bool EffectiveIsLocked => IsLocked || (ParentTrack?.IsLocked ?? false);

    /// <summary>
    /// Builds on ShowMuteCross rather than the raw mute flags. The clip therefore counts as muted
    /// when neither its picture nor its sound is live, or when its track is muted.
    /// </summary>
    public bool EffectiveIsMuted => ShowMuteCross || (ParentTrack?.IsMuted ?? false);

    public bool EffectiveIsAudioMuted => IsAudioMuted || (ParentTrack?.IsMuted ?? false);

    public bool EffectiveIsVideoMuted => IsVideoMuted || (ParentTrack?.IsMuted ?? false);

    public bool ShowMuteCross
    {
        get
        {
            // Adjustment clips never show the cross. Example: a video with audio that has its
            // video muted but its audio live has audioAudible true, so no cross shows; mute both
            // and the cross appears.
            if (IsAdjustmentClip)
                return false;
            var videoVisible = HasVisualPresence && !IsVideoMuted;
            var audioAudible = HasAudioPresence && !IsAudioMuted;
            return !videoVisible && !audioAudible;
        }
    }

    public bool ShowHatchStripes => EffectiveIsLocked || EffectiveIsMuted;

    /// <summary>
    /// Lock takes precedence: a clip that is both locked and muted reports IsLockedHatch and not
    /// IsMutedHatch.
    /// </summary>
    public bool IsMutedHatch => EffectiveIsMuted && !EffectiveIsLocked;

    public bool IsLockedHatch => EffectiveIsLocked;

    /// <summary>
    /// These getters read ParentTrack on each access but are never told when the track changes.
    /// Call this after a track's lock or mute changes so that bindings read them again; the mute
    /// palette and the badge properties are announced as well.
    /// </summary>
    public void NotifyTrackStateChanged()
    {
        OnPropertyChanged(nameof(EffectiveIsLocked));
        OnPropertyChanged(nameof(EffectiveIsMuted));
        OnPropertyChanged(nameof(EffectiveIsAudioMuted));
        OnPropertyChanged(nameof(EffectiveIsVideoMuted));
        OnPropertyChanged(nameof(ShowHatchStripes));
        OnPropertyChanged(nameof(ShowMutePalette));
        OnPropertyChanged(nameof(ShowAudioBadge));
        OnPropertyChanged(nameof(ShowVideoBadge));
        OnPropertyChanged(nameof(IsMutedHatch));
        OnPropertyChanged(nameof(IsLockedHatch));
        OnPropertyChanged(nameof(ClipContentHeightRatio));
        OnPropertyChanged(nameof(WaveformHeightRatio));
        OnPropertyChanged(nameof(ShowMuteCross));
    }

    /// <summary>Audio + image: video muted — waveform shows at full height (image hidden).</summary>
    public bool IsAudioOnlyVisual =>
        HasAudioPresence && (!HasVisualPresence || IsVideoMuted || EffectiveIsVideoMuted) && !IsAudioMuted;

    /// <summary>
    /// A video-muted clip whose audio still plays is treated as audio-only, not as visually muted.
    /// </summary>
    public bool IsVisualMuted => IsVideoMuted && !IsAudioOnlyVisual;

    public bool IsProxyGenerating => MediaItem?.IsProxyGenerating ?? false;
    public bool IsProxyActive => MediaItem?.IsProxyActive ?? false;

    /// <summary>
    /// Every condition must hold; in particular, frames stay hidden while a proxy is being
    /// generated.
    /// </summary>
    public bool ShowThumbnail => HasThumbnail && HasVisualPresence && !IsVideoMuted && !IsAudioClip && !IsAdjustmentClip && !IsProxyGenerating;

    public bool IsMediaLoading => MediaItem?.IsMediaLoading ?? false;

    /// <summary>User slider value (0.2–1.0) = fraction of clip height. Thumbnail floor is 70% of height at 100%.</summary>
    public double ThumbnailHeightScale
    {
        get => _thumbnailHeightScale;
        set
        {
            // Values outside 0.2–1.0 are clamped, and changes smaller than 0.001 raise no events.
            // The two ratio properties are announced here because both read the slider or depend
            // on it.
            var clamped = Math.Clamp(value, 0.2, 1.0);
            if (Math.Abs(_thumbnailHeightScale - clamped) < 0.001)
                return;
            _thumbnailHeightScale = clamped;
            OnPropertyChanged(nameof(ThumbnailHeightScale));
            OnPropertyChanged(nameof(ClipContentHeightRatio));
            OnPropertyChanged(nameof(WaveformHeightRatio));
        }
    }

    /// <summary>Fraction of clip lane height for MediaFrame frames (0 = none, 1 = full height).</summary>
    public double ThumbnailHeightRatio
    {
        get
        {
            // Gives zero when nothing visual should draw, and the full lane when there is no live
            // audio to share it with. Otherwise it gives 70% scaled by the slider; for example, a
            // slider value of 0.5 gives 0.7 × 0.5 = 0.35 of the lane.
            if (IsAudioClip || !HasVisualPresence || IsAdjustmentClip || IsVideoMuted || EffectiveIsVideoMuted)
                return 0;
            if (!HasAudioPresence || IsAudioMuted)
                return 1;
            return 0.7 * _thumbnailHeightScale;
        }
    }

    public double WaveformHeightRatio
    {
        get
        {
            if (!HasAudioPresence || IsAdjustmentClip)
                return 0;
            // Takes the full lane whenever no frames are drawn; otherwise the strip is a fixed 0.3
            // that ignores the slider, so the two ratios add up to 1 only when the slider is at
            // 1.0.
            if (IsAudioClip || !HasVisualPresence || IsVideoMuted || EffectiveIsVideoMuted || IsAudioOnlyVisual)
                return 1;
            return 0.3;
        }
    }

    public float[]? WaveformData => MediaItem?.WaveformData;

    /// <summary>
    /// Gives 250 when the media item is missing or reports a rate that is not positive, because a
    /// null rate compares as not greater than 0.
    /// </summary>
    public int WaveformSampleRate => MediaItem?.WaveformSampleRate > 0 ? MediaItem.WaveformSampleRate : 250;

    /// <summary>Waveform/stripe height relative to clip lane height (clip scale, title area, min play card).</summary>
    public double AudioWaveformScale
    {
        get
        {
            if (!HasAudioPresence)
                return 0;
            // When audio is muted, force full height regardless of Volume.
            var volumeFactor = IsAudioMuted ? 1.0 : Math.Clamp(Volume, 0, 1);
            // Example: a waveform ratio of 0.3 with Volume 0.5 gives 0.15. Volumes above 1 are
            // clamped to 1, so the waveform never grows past WaveformHeightRatio.
            return WaveformHeightRatio * volumeFactor;
        }
    }

    /// <summary>
    /// Speeds within 0.01 of 1.0 count as unchanged. The text rounds to a whole percent, so a speed
    /// of 0.333 shows as 33%.
    /// </summary>
    public bool HasSpeedEffect => Math.Abs(Speed - 1.0) >= 0.01;
    public string SpeedPercentageText => $"{Math.Round(Speed * 100)}%";

    public bool HasDeformKeyframes
    {
        get
        {
            var track = DeformTrack;
            // Keyframes count only while the track is also enabled.
            return track is { HasKeyframes: true, Enabled: true };
        }
    }

    public bool HasCropKeyframes
    {
        get
        {
            var track = CropTrack;
            return track is { HasKeyframes: true, Enabled: true };
        }
    }

    public bool HasCrop
    {
        get
        {
            // A crop edge or corner radius above 0.01, a rotation beyond ±0.01, or enabled crop
            // keyframes all mark the clip as cropped.
            return CropLeft > 0.01 || CropTop > 0.01 || CropRight > 0.01 || CropBottom > 0.01 || CropCornerRadius > 0.01 || Math.Abs(CropRotation) > 0.01
                   || HasCropKeyframes;
        }
    }

    public bool HasMotionKeyframes
    {
        get
        {
            var track = MotionTrack;
            if (track is { HasKeyframes: true })
            {
                // Unlike the deform and crop checks, a disabled track still counts when it holds
                // more than one keyframe. The same rule applies to the track of each
                // transformation effect.
                if (track.Enabled || track.Keyframes.Count > 1)
                    return true;
            }

            if (Effects != null)
            {
                foreach (var effect in Effects)
                {
                    if (!effect.IsTransformation && !IsTransformationEffect(effect))
                        continue;
                    var effectTrack = effect.KeyframeTrack;
                    if (effectTrack is { HasKeyframes: true })
                    {
                        if (effect.KeyframeTrack.Enabled || effect.KeyframeTrack.Keyframes.Count > 1)
                            return true;
                    }
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Any transformation effect, whether enabled or not, makes this true; otherwise the result
    /// comes from HasMotionKeyframes.
    /// </summary>
    public bool IsTransformationClip => Effects != null && Effects.Any(e => e.IsTransformation) ? true : HasMotionKeyframes;

    /// <summary>Zoom modifier: when set, the modifier only affects this specific clip.</summary>
    [JsonIgnore]
    public Guid? ModifiesClipId { get; set; }

    /// <summary>True when this is a modifier clip that only affects a single target clip.</summary>
    [JsonIgnore]
    public bool HasModifierTarget => ModifiesClipId.HasValue;

    /// <summary>True when this modifier clip is linked to <paramref name="target"/>.</summary>
    public bool ModifiesClip(TimelineClip? target)
    {
        // A null target or an unset ModifiesClipId gives false; otherwise the match is by Id
        // alone.
        if (target == null)
            return false;
        if (ModifiesClipId.HasValue)
            return ModifiesClipId.Value == target.Id;
        return false;
    }

    /// <summary>
    /// Changes clip length while rescaling transformation keyframes (respects <see cref="IsMotionKeysFrozen"/>).
    /// Use this for trim, overlap, and any path that changes duration.
    /// </summary>
    public void SetDurationWithMotionKeyRescale(TimeSpan newDuration)
    {
        // The old length is read once, before anything changes, so all four rescales use the same
        // ratio; all of them run before Duration is assigned.
        var previous = Duration.TotalSeconds;
        RescaleMotionKeyframes(previous, newDuration.TotalSeconds);
        RescaleCropKeyframes(previous, newDuration.TotalSeconds);
        RescaleCameraKeyframes(previous, newDuration.TotalSeconds);
        RescaleSpace3DKeyframes(previous, newDuration.TotalSeconds);
        // The flag is set only around the assignment and is reset in finally, so a setter that
        // throws cannot leave it set.
        _suppressDurationRescale = true;
        try { Duration = newDuration; }
        finally { _suppressDurationRescale = false; }
    }

    private bool _suppressDurationRescale;

    public void RescaleCropKeyframes(double previousSeconds, double newSeconds)
    {
        // Returns early when keys are frozen, when there are no keyframes, when either length is
        // near zero, or when the ratio is effectively 1. Example: going from 4 s to 2 s gives a
        // ratio of 0.5, so a key at 3 s moves to 1.5 s; clamping keeps every time within
        // 0..newSeconds.
        if (IsMotionKeysFrozen) return;
        var track = CropTrack;
        if (track == null || !track.HasKeyframes) return;
        if (previousSeconds <= 0.0001 || newSeconds <= 0.0001) return;
        var ratio = newSeconds / previousSeconds;
        if (Math.Abs(ratio - 1.0) < 1e-9) return;

        foreach (var kf in track.Keyframes)
        {
            kf.Time = Math.Clamp(kf.Time * ratio, 0, newSeconds);
        }
        NotifyCropTrackChanged();
    }

    public void RescaleMotionKeyframes(double previousSeconds, double newSeconds)
    {
        // Uses the same guards and proportional scaling as the crop rescale; only the track and
        // the change notification differ.
        if (IsMotionKeysFrozen)
            return;

        var track = MotionTrack;
        if (track == null || !track.HasKeyframes)
            return;
        if (previousSeconds <= 0.0001 || newSeconds <= 0.0001)
            return;

        var ratio = newSeconds / previousSeconds;
        if (Math.Abs(ratio - 1.0) < 1e-9)
            return;

        foreach (var kf in track.Keyframes)
            kf.Time = Math.Clamp(kf.Time * ratio, 0, newSeconds);

        NotifyMotionTrackChanged();
    }

    public void RescaleCameraKeyframes(double previousSeconds, double newSeconds)
    {
        // Same guards and scaling as the motion rescale, applied to CameraTrack.
        if (IsMotionKeysFrozen) return;
        var track = CameraTrack;
        if (track == null || !track.HasKeyframes) return;
        if (previousSeconds <= 0.0001 || newSeconds <= 0.0001) return;
        var ratio = newSeconds / previousSeconds;
        if (Math.Abs(ratio - 1.0) < 1e-9) return;

        foreach (var kf in track.Keyframes)
            kf.Time = Math.Clamp(kf.Time * ratio, 0, newSeconds);
        NotifyCameraTrackChanged();
    }

    /// <summary>Rescales the Space3DTrack keyframes after a duration change.</summary>
    public void RescaleSpace3DKeyframes(double previousSeconds, double newSeconds)
    {
        // Same guards and scaling as the motion rescale, applied to Space3DTrack.
        if (IsMotionKeysFrozen) return;
        var track = Space3DTrack;
        if (track == null || !track.HasKeyframes) return;
        if (previousSeconds <= 0.0001 || newSeconds <= 0.0001) return;
        var ratio = newSeconds / previousSeconds;
        if (Math.Abs(ratio - 1.0) < 1e-9) return;
        foreach (var kf in track.Keyframes)
            kf.Time = Math.Clamp(kf.Time * ratio, 0, newSeconds);
        NotifySpace3DTrackChanged();
    }

    /// <summary>Adjustment clips are named after their enabled effects; other clips only drop the preset label.</summary>
    public void RefreshMotionClipName(bool clearPresetLabel = true)
    {
        // Non-adjustment clips keep their Name and only lose the preset label.
        if (!IsAdjustmentClip)
        {
            _motionPresetName = null;
            OnPropertyChanged(nameof(MotionPresetName));
            OnPropertyChanged(nameof(ModifierEffectLabel));
            return;
        }

        // When clearPresetLabel is false, an existing preset name is kept, but Name is still
        // rebuilt below.
        if (clearPresetLabel && !string.IsNullOrEmpty(_motionPresetName))
        {
            _motionPresetName = null;
            OnPropertyChanged(nameof(MotionPresetName));
        }

        // Example: enabled effects Blur and Glow give the name "Blur + Glow". Disabled effects and
        // effects with blank names are dropped, and if none remain the name is "Modifier".
        var enabledEffects = Effects?
            .Where(e => e.IsEnabled)
            .Select(e => e.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .ToList();
        Name = enabledEffects != null && enabledEffects.Count > 0
            ? string.Join(" + ", enabledEffects)
            : "Modifier";
        OnPropertyChanged(nameof(ModifierEffectLabel));
    }

    /// <summary>Preset name used as the modifier clip label when set.</summary>
    [JsonIgnore]
    public string? MotionPresetName
    {
        get => _motionPresetName;
        set
        {
            // Blank input is stored as null, so it compares equal to having no preset and raises
            // no event.
            var v = string.IsNullOrWhiteSpace(value) ? null : value;
            if (_motionPresetName == v)
                return;
            _motionPresetName = v;
            OnPropertyChanged(nameof(MotionPresetName));
            OnPropertyChanged(nameof(ModifierEffectLabel));
        }
    }

    /// <summary>Sets the motion preset name only (prefer over raw assignment for clarity).</summary>
    public void SetMotionPresetName(string? presetName) => MotionPresetName = presetName;

    /// <summary>Number of child layers attached to this adjustment clip.</summary>
    public int ChildLayerCount => ChildLayerIds?.Count ?? 0;

    /// <summary>Short display: "2 layers" or "No child layers".</summary>
    public string ChildLayersSummary =>
        ChildLayerCount switch
        {
            0 => "No child layers",
            1 => "1 layer",
            _ => $"{ChildLayerCount} layers",
        };

    /// <summary>Tooltip explaining why this adjustment clip exists (or why it does nothing).</summary>
    public string ChildLayersToolTip
    {
        get
        {
            var count = ChildLayerCount;
            // A count of zero or below returns the hint for an empty clip.
            if (count <= 0)
                return "No child layers assigned. Drag clips onto this row to assign them to this FLEX effect.";

            return $"{count} child {(count == 1 ? "layer" : "layers")} assigned.\n" +
                   "Drag clips onto this row to add more.";
        }
    }

    /// <summary>Main label for adjustment clips: Space 3D, Transform and/or effect names, else "Modifier".</summary>
    public string AdjustmentClipMainText
    {
        get
        {
            if (!IsAdjustmentClip)
                return DisplayClipName;
            if (IsSpace3D)
                return "Space 3D";

            // Transform is reported when the transform has changed, motion keys exist, or any
            // enabled effect is a transformation. Visual effects are the enabled effects that are
            // not transformations. Example: a transform effect plus Blur and Glow gives "Transform
            // + 2 effects".
            var anyTransform = HasTransformChanged || HasMotionKeyframes
                || (Effects != null && Effects.Any(e => e.IsEnabled && IsTransformationEffect(e)));
            var enabledEffects = Effects?
                .Where(e => e.IsEnabled && !IsTransformationEffect(e))
                .ToList();
            var visualEffectCount = enabledEffects?.Count ?? 0;
            if (anyTransform && visualEffectCount > 0)
                return $"Transform + {visualEffectCount} {(visualEffectCount == 1 ? "effect" : "effects")}";
            if (anyTransform)
                return "Transform";
            if (visualEffectCount > 0)
            {
                // For 1 effect, use the effect name for a cleaner clip label
                return visualEffectCount == 1 ? enabledEffects![0].Name : $"{visualEffectCount} effects";
            }
            return "Modifier";
        }
    }

    public string AdjustmentClipSubText
    {
        get
        {
            if (!IsAdjustmentClip)
                return string.Empty;

            // The child layer count takes priority. Effect names are listed only when there are no
            // layers, the clip is not Space 3D, and more than one effect is enabled; unlike the
            // main text, this count includes transformation effects.
            var layerCount = ChildLayerCount;
            var enabledEffects = Effects?.Where(e => e.IsEnabled).ToList();
            var effectCount = enabledEffects?.Count ?? 0;
            if (layerCount > 0)
                return layerCount == 1 ? "1 layer" : $"{layerCount} layers";
            if (!IsSpace3D && effectCount > 1)
                return string.Join(" · ", enabledEffects!.Select(e => e.Name));
            return "No child layers";
        }
    }

    public bool HasAdjustmentClipSubText => !string.IsNullOrEmpty(AdjustmentClipSubText);

    /// <summary>Label for modifier clip body: adjustment text, motion preset name, or Transform • Effect list.</summary>
    public string ModifierEffectLabel
    {
        get
        {
            // Clips that are not modifiers just show their display name.
            if (!IsModifierClip)
                return DisplayClipName;

            if (IsAdjustmentClip)
            {
                var main = AdjustmentClipMainText;
                var sub = AdjustmentClipSubText;
                // The "No child layers" placeholder is never appended to the main text.
                if (!string.IsNullOrEmpty(sub) && sub != "No child layers")
                    return main + " — " + sub;
                return main;
            }

            // For modifiers that are not adjustment clips, a preset name takes priority over the
            // built list.
            if (!string.IsNullOrWhiteSpace(_motionPresetName))
                return _motionPresetName!;

            var parts = new List<string>();
            var anyTransform = HasTransformChanged || HasMotionKeyframes
                || (Effects != null && Effects.Any(e => e.IsEnabled && IsTransformationEffect(e)));
            if (anyTransform)
                parts.Add("Transform");
            // Non-transformation effects only; transformation effects are already reflected by the "Transform" part.
            if (Effects != null)
            {
                foreach (var effect in Effects)
                {
                    if (!effect.IsEnabled || string.IsNullOrWhiteSpace(effect.Name) || IsTransformationEffect(effect))
                        continue;
                    parts.Add(effect.Name);
                }
            }

            // Example: a changed transform plus an enabled Blur gives "Transform • Blur"; an empty
            // list falls back to the display name.
            return parts.Count == 0 ? (IsAdjustmentClip ? "Modifier" : DisplayClipName) : string.Join(" • ", parts);
        }
    }
}
