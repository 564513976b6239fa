/*
 * Undoable timeline edit commands. Each class implements IUndoableAction, captures what it needs
 * when it is built, applies the edit in Execute, reverses it in Undo and exposes a Description.
 * Some keep before and after values themselves, such as track heights, fade durations and media
 * fields. Others hold the TimelineViewModel and call it to move tracks, recompute the timeline
 * duration or raise clip change notifications. The marker actions also carry state from one call
 * to the next by remembering the marker instance they last removed or inserted. All of them change
 * the shared TimelineLayer, TimelineClip and marker collection objects in place.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services;

/// <summary>
/// Undoable action for setting multiple track heights at once (batch resize).
/// </summary>
public class SetTrackHeightsAction : IUndoableAction
{
    /// <summary>
    /// Tracks in input order, each with its height before the change. Undo walks this list, so each
    /// track gets back exactly the height it had.
    /// </summary>
    private readonly List<(TimelineLayer Track, double OldHeight)> _entries;
    /// <summary>
    /// Target heights keyed by track. Because the map is built with ToDictionary, passing the same
    /// track twice throws ArgumentException in the constructor.
    /// </summary>
    private readonly Dictionary<TimelineLayer, double> _newHeights;

    public string Description { get; }

    public SetTrackHeightsAction(IEnumerable<(TimelineLayer Track, double OldHeight, double NewHeight)> changes)
    {
        // Materialise the sequence once, so both projections below see the same items even when
        // the caller passed a lazy query.
        var list = changes.ToList();
        _entries = list.Select(c => (c.Track, c.OldHeight)).ToList();
        _newHeights = list.ToDictionary(c => c.Track, c => c.NewHeight);
        // Only a single change gets the singular label. Zero changes read as "Set 0 Track
        // Heights".
        Description = list.Count == 1 ? $"Set Track Height" : $"Set {list.Count} Track Heights";
    }

    public void Execute()
    {
        foreach (var entry in _entries)
        {
            var track = entry.Track;
            // If the constructor succeeded, every entry's track is also a key, so this lookup
            // finds a height for each entry.
            if (_newHeights.TryGetValue(track, out var newH))
                track.Height = newH;
        }
    }

    /// <summary>
    /// Writes back the captured heights in list order. It works from stored values alone and does
    /// not depend on Execute having run.
    /// </summary>
    public void Undo()
    {
        foreach (var entry in _entries)
        {
            var track = entry.Track;
            track.Height = entry.OldHeight;
        }
    }
}

/// <summary>
/// Undoable action for moving a track to a new index.
/// </summary>
public class MoveTrackAction : IUndoableAction
{
    /// <summary>
    /// The move is delegated to the view model, which holds the track collection.
    /// </summary>
    private readonly TimelineViewModel _timeline;
    private readonly int _fromIndex;
    private readonly int _toIndex;

    /// <summary>
    /// Indices are stored zero-based and shown one-based, so a move from 0 to 2 reads "Move Track
    /// from 1 to 3".
    /// </summary>
    public string Description => $"Move Track from {_fromIndex + 1} to {_toIndex + 1}";

    public MoveTrackAction(TimelineViewModel timeline, int fromIndex, int toIndex)
    {
        _timeline = timeline;
        _fromIndex = fromIndex;
        _toIndex = toIndex;
    }

    public void Execute() => _timeline.MoveTrackInternal(_fromIndex, _toIndex);
    /// <summary>
    /// Reverses the move by passing the indices the other way round: a track taken from 0 to 2 is
    /// taken from 2 back to 0.
    /// </summary>
    public void Undo() => _timeline.MoveTrackInternal(_toIndex, _fromIndex);
}

/// <summary>
/// Undoable action for muting/unmuting a track.
/// </summary>
public class MuteTrackAction : IUndoableAction
{
    private readonly TimelineLayer _track;
    private readonly bool _isMuted;
    /// <summary>
    /// This is not read from the track. It is the opposite of the requested state, so Undo sets
    /// IsMuted to !isMuted whatever the track held before Execute.
    /// </summary>
    private readonly bool _previousMuted;

    /// <summary>
    /// Uses the track's current name, so a later rename changes this text.
    /// </summary>
    public string Description => (_isMuted ? "Mute" : "Unmute") + " " + _track.Name;

    public MuteTrackAction(TimelineLayer track, bool isMuted)
    {
        _track = track;
        _isMuted = isMuted;
        _previousMuted = !isMuted;
    }

    public void Execute() => _track.IsMuted = _isMuted;
    public void Undo() => _track.IsMuted = _previousMuted;
}

/// <summary>
/// Undoable action for paste attributes on one or more clips.
/// Stores before-state snapshots for each clip and the source snapshot.
/// </summary>
public class PasteAttributesAction : IUndoableAction
{
    private readonly TimelineViewModel _timeline;
    /// <summary>
    /// The clips that receive the paste. This is the same list instance the caller passed, not a
    /// copy.
    /// </summary>
    private readonly List<TimelineClip> _clips;
    /// <summary>
    /// Per-clip state from before the paste. Undo indexes it directly, so every clip in _clips
    /// needs an entry or Undo throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<TimelineClip, ClipSnapshot> _beforeSnapshots;
    /// <summary>
    /// Attributes taken from the source clip. Execute applies this one snapshot to every target
    /// clip.
    /// </summary>
    private readonly ClipSnapshot _sourceSnapshot;
    /// <summary>
    /// Each flag turns on one attribute group in ApplySnapshot, for Execute and Undo alike. Undo
    /// therefore restores only the groups that were pasted.
    /// </summary>
    private readonly bool _pasteEffects;
    private readonly bool _pasteTransform;
    private readonly bool _pasteColorAdjustments;
    private readonly bool _pasteSpeed;
    private readonly bool _pasteOpacity;
    private readonly bool _pasteTransitions;
    private readonly bool _pasteAudio;
    private readonly bool _pasteBlendMode;
    private readonly bool _pasteCrop;

    /// <summary>
    /// Two clips give "Paste Attributes (2 clips)"; one clip gives "Paste Attributes (1 clip)".
    /// </summary>
    public string Description => $"Paste Attributes ({_clips.Count} clip{(_clips.Count == 1 ? "" : "s")})";

    public PasteAttributesAction(
        TimelineViewModel timeline,
        List<TimelineClip> clips,
        Dictionary<TimelineClip, ClipSnapshot> beforeSnapshots,
        ClipSnapshot sourceSnapshot,
        bool pasteEffects,
        bool pasteTransform,
        bool pasteColorAdjustments,
        bool pasteSpeed,
        bool pasteOpacity,
        bool pasteTransitions,
        bool pasteAudio,
        bool pasteBlendMode,
        bool pasteCrop = true)
    {
        _timeline = timeline;
        _clips = clips;
        _beforeSnapshots = beforeSnapshots;
        _sourceSnapshot = sourceSnapshot;
        _pasteEffects = pasteEffects;
        _pasteTransform = pasteTransform;
        _pasteColorAdjustments = pasteColorAdjustments;
        _pasteSpeed = pasteSpeed;
        _pasteOpacity = pasteOpacity;
        _pasteTransitions = pasteTransitions;
        _pasteAudio = pasteAudio;
        _pasteBlendMode = pasteBlendMode;
        // pasteCrop is the only flag with a default value, so callers that leave it out also paste
        // crop settings.
        _pasteCrop = pasteCrop;
    }

    public void Execute()
    {
        foreach (var clip in _clips)
        {
            ApplySnapshot(clip, _sourceSnapshot);
        }
        // Duration is recomputed and the change notification raised once per call, after every
        // clip has been changed, rather than once per clip.
        _timeline.UpdateTimelineDuration();
        _timeline.NotifyClipModified();
    }

    public void Undo()
    {
        foreach (var clip in _clips)
        {
            ApplySnapshot(clip, _beforeSnapshots[clip]);
        }
        _timeline.UpdateTimelineDuration();
        _timeline.NotifyClipModified();
    }

    /// <summary>
    /// Copies each enabled group from snap onto clip. The same routine serves the paste (source
    /// snapshot) and the undo (before snapshot).
    /// </summary>
    private void ApplySnapshot(TimelineClip clip, ClipSnapshot snap)
    {
        // A null Effects list leaves the clip's effects untouched. The motion and crop tracks
        // below behave differently: they are cleared when the snapshot has none.
        if (_pasteEffects && snap.Effects != null)
        {
            // Each effect is cloned, so clips never share effect instances with the snapshot or
            // with each other, and the same snapshot can be applied again later.
            clip.Effects = new System.Collections.ObjectModel.ObservableCollection<ClipEffect>(
                snap.Effects.Select(e => e.Clone()));
            clip.NotifyEffectsChanged();
        }

        if (_pasteTransform)
        {
            clip.PositionX = snap.PositionX;
            clip.PositionY = snap.PositionY;
            // IsUniformScale is set before the scale values. ScaleX and ScaleY are copied only for
            // non-uniform scale; otherwise Scale alone is applied.
            clip.IsUniformScale = snap.IsUniformScale;
            clip.Scale = snap.Scale;
            if (!snap.IsUniformScale) { clip.ScaleX = snap.ScaleX; clip.ScaleY = snap.ScaleY; }
            clip.Rotation = snap.Rotation;
            clip.RotationX = snap.RotationX;
            clip.RotationY = snap.RotationY;
            clip.RotationZ = snap.RotationZ;
            clip.PositionZ = snap.PositionZ;
            clip.ScaleZ = snap.ScaleZ;
            clip.IsFlippedHorizontally = snap.IsFlippedHorizontally;
            clip.IsFlippedVertically = snap.IsFlippedVertically;
            clip.IsTransformBypassed = snap.IsTransformBypassed;

            // Restore motion keyframes
            if (snap.MotionKeyframes != null)
            {
                // Keyframes are cloned into a new track, so later edits to one clip's motion do
                // not reach the snapshot or the other pasted clips.
                var track = new MotionKeyframeTrack();
                track.LoadFrom(snap.MotionKeyframes.Select(kf => kf.Clone()), snap.MotionTrackEnabled);
                clip.MotionTrack = track;
            }
            else
            {
                clip.MotionTrack = null;
            }
            // The frozen flag and preset name follow the track; transform and motion notifications
            // are raised only after every field in the group is set.
            clip.IsMotionKeysFrozen = snap.MotionKeysFrozen;
            clip.SetMotionPresetName(snap.MotionPresetName);
            clip.NotifyTransformChanged();
            clip.NotifyMotionTrackChanged();
        }

        if (_pasteColorAdjustments)
        {
            clip.Filter = snap.Filter;
            clip.Exposure = snap.Exposure;
            clip.Brightness = snap.Brightness;
            clip.Contrast = snap.Contrast;
            clip.Saturation = snap.Saturation;
            clip.Gamma = snap.Gamma;
            clip.Highlights = snap.Highlights;
            clip.Midtones = snap.Midtones;
            clip.Shadows = snap.Shadows;
            clip.Temperature = snap.Temperature;
            clip.Tint = snap.Tint;
            clip.Hue = snap.Hue;
            clip.Vibrance = snap.Vibrance;
            clip.InvertColors = snap.InvertColors;
            clip.Whites = snap.Whites;
            clip.Blacks = snap.Blacks;
            clip.LiftHue = snap.LiftHue;
            clip.LiftSaturation = snap.LiftSaturation;
            clip.LiftLuminance = snap.LiftLuminance;
            clip.GammaHue = snap.GammaHue;
            clip.GammaSaturation = snap.GammaSaturation;
            clip.GammaLuminance = snap.GammaLuminance;
            clip.GainHue = snap.GainHue;
            clip.GainSaturation = snap.GainSaturation;
            clip.GainLuminance = snap.GainLuminance;
            clip.OffsetHue = snap.OffsetHue;
            clip.OffsetSaturation = snap.OffsetSaturation;
            clip.OffsetLuminance = snap.OffsetLuminance;
            clip.LevelsBlackPoint = snap.LevelsBlackPoint;
            clip.LevelsMidpoint = snap.LevelsMidpoint;
            clip.LevelsWhitePoint = snap.LevelsWhitePoint;
            clip.LevelsOutputBlack = snap.LevelsOutputBlack;
            clip.LevelsOutputWhite = snap.LevelsOutputWhite;
            clip.ColorBalanceRed = snap.ColorBalanceRed;
            clip.ColorBalanceGreen = snap.ColorBalanceGreen;
            clip.ColorBalanceBlue = snap.ColorBalanceBlue;
            clip.CurvesShadows = snap.CurvesShadows;
            clip.CurvesMidtones = snap.CurvesMidtones;
            clip.CurvesHighlights = snap.CurvesHighlights;
            clip.ColorizeHue = snap.ColorizeHue;
            clip.ColorizeSaturation = snap.ColorizeSaturation;
            clip.ColorizeAmount = snap.ColorizeAmount;
            clip.Grayscale = snap.Grayscale;
            clip.Sepia = snap.Sepia;
            // A null look is stored as "None" rather than null.
            clip.CreativeLook = snap.CreativeLook ?? "None";
            clip.CreativeLookIntensity = snap.CreativeLookIntensity;
            clip.LutPath = snap.LutPath;
            // Hue, saturation and luminance are applied only when all three arrays exist, and
            // saturation and luminance are bounded by their own lengths. For example, six hues and
            // four saturations set hues 0 to 5 and saturations 0 to 3.
            if (snap.SelectiveHues != null && snap.SelectiveSats != null && snap.SelectiveLums != null)
            {
                // At most eight entries are copied, even when the array is longer.
                for (int i = 0; i < Math.Min(8, snap.SelectiveHues.Length); i++)
                {
                    clip.SetSelectiveHue(i, snap.SelectiveHues[i]);
                    if (i < snap.SelectiveSats.Length) clip.SetSelectiveSat(i, snap.SelectiveSats[i]);
                    if (i < snap.SelectiveLums.Length) clip.SetSelectiveLum(i, snap.SelectiveLums[i]);
                }
            }
            // The ranges array drives this loop. Shades and smooths are optional and are skipped
            // per index when absent or too short.
            if (snap.SelectiveRanges != null)
                for (int i = 0; i < Math.Min(8, snap.SelectiveRanges.Length); i++)
                {
                    clip.SetSelectiveRange(i, snap.SelectiveRanges[i]);
                    if (snap.SelectiveShades != null && i < snap.SelectiveShades.Length) clip.SetSelectiveShade(i, snap.SelectiveShades[i]);
                    if (snap.SelectiveSmooths != null && i < snap.SelectiveSmooths.Length) clip.SetSelectiveSmooth(i, snap.SelectiveSmooths[i]);
                }
            clip.IsColorAdjustBypassed = snap.IsColorAdjustBypassed;
        }

        if (_pasteSpeed)
        {
            clip.Speed = snap.Speed;
            clip.IsReversed = snap.IsReversed;
        }

        if (_pasteOpacity)
        {
            clip.Opacity = snap.Opacity;
        }

        if (_pasteTransitions)
        {
            clip.FadeInDuration = snap.FadeInDuration;
            clip.FadeOutDuration = snap.FadeOutDuration;
            clip.FadeInTransition = snap.FadeInTransition;
            clip.FadeOutTransition = snap.FadeOutTransition;
            clip.CrossfadeTransition = snap.CrossfadeTransition;
            clip.HeadCrossfadeTransition = snap.HeadCrossfadeTransition;
            clip.TailCrossfadeTransition = snap.TailCrossfadeTransition;
            clip.HeadCrossfadeEasing = snap.HeadCrossfadeEasing;
            clip.TailCrossfadeEasing = snap.TailCrossfadeEasing;
            clip.FadeInEasing = snap.FadeInEasing;
            clip.FadeOutEasing = snap.FadeOutEasing;
            clip.CrossfadeEasing = snap.CrossfadeEasing;
        }

        if (_pasteAudio)
        {
            clip.Volume = snap.Volume;
            clip.Pan = snap.Pan;
            clip.IsAudioMuted = snap.IsAudioMuted;
        }

        if (_pasteBlendMode)
        {
            clip.BlendMode = snap.BlendMode;
        }

        // Crop follows the same pattern as transform: plain values first, then a cloned keyframe
        // track or null, then one change notification.
        if (_pasteCrop)
        {
            clip.CropLeft = snap.CropLeft;
            clip.CropTop = snap.CropTop;
            clip.CropRight = snap.CropRight;
            clip.CropBottom = snap.CropBottom;
            clip.CropCornerRadius = snap.CropCornerRadius;
            clip.CropRotation = snap.CropRotation;
            clip.CropFeather = snap.CropFeather;
            if (snap.CropKeyframes != null)
            {
                var track = new CropKeyframeTrack();
                track.LoadFrom(snap.CropKeyframes.Select(kf => kf.Clone()), snap.CropTrackEnabled);
                clip.CropTrack = track;
            }
            else
            {
                clip.CropTrack = null;
            }
            clip.NotifyCropTrackChanged();
        }
    }
}

/// <summary>
/// Undoable action for replacing one clip's media item with another.
/// </summary>
public class SwapMediaAction : IUndoableAction
{
    private readonly TimelineViewModel _timeline;
    private readonly TimelineClip _clip;
    private readonly MediaItem _oldMedia;
    private readonly TimeSpan _oldSourceStart;
    private readonly MediaItem _newMedia;
    private readonly TimeSpan _newSourceStart;
    private readonly bool _oldIsReversed;
    private readonly bool _newIsReversed;
    private readonly string _description;
    public string Description => _description;

    public SwapMediaAction(TimelineViewModel timeline, TimelineClip clip, MediaItem oldMedia, TimeSpan oldSourceStart, MediaItem newMedia, TimeSpan newSourceStart, bool? oldIsReversed = null)
    {
        _timeline = timeline;
        _clip = clip;
        _oldMedia = oldMedia;
        _oldSourceStart = oldSourceStart;
        _newMedia = newMedia;
        _newSourceStart = newSourceStart;
        // The clip's reversed flag is the swap's own; a swap that clears it passes the old one.
        _newIsReversed = clip.IsReversed;
        // When oldIsReversed is not given, both directions write the same flag, so reversal takes
        // no part in the undo.
        _oldIsReversed = oldIsReversed ?? clip.IsReversed;
        _description = "Replace Media";
    }

    public void Execute()
    {
        // Media, start time and the reversed flag are all set before invalidation, so the
        // recomputed source sees the finished state.
        _clip.MediaItem = _newMedia;
        _clip.SourceStartTime = _newSourceStart;
        _clip.IsReversed = _newIsReversed;
        _timeline.MainViewModel?.InvalidateEffectiveVideoSource(_clip.Id);
        // The main view model is also looked up through the WPF application's main window, when
        // one exists, and told to invalidate. This happens even when the timeline's own reference
        // was already used above.
        var mainVm = System.Windows.Application.Current?.MainWindow?.DataContext as ViewModels.MainViewModel;
        mainVm?.InvalidateEffectiveVideoSource(_clip.Id);
        _timeline.NotifyClipModified();
    }

    public void Undo()
    {
        // Undo mirrors Execute field by field, using the old values.
        _clip.MediaItem = _oldMedia;
        _clip.SourceStartTime = _oldSourceStart;
        _clip.IsReversed = _oldIsReversed;
        _timeline.MainViewModel?.InvalidateEffectiveVideoSource(_clip.Id);
        var mainVm = System.Windows.Application.Current?.MainWindow?.DataContext as ViewModels.MainViewModel;
        mainVm?.InvalidateEffectiveVideoSource(_clip.Id);
        _timeline.NotifyClipModified();
    }
}

/// <summary>
/// Undoable action for replacing a clip's media via the Media Panel (with durations, thumbnails, etc.)
/// </summary>
public class ReplaceClipMediaAction : IUndoableAction
{
    private readonly TimelineViewModel _timeline;
    private readonly TimelineClip _clip;
    
    // Old state
    private readonly MediaItem _oldMedia;
    private readonly TimeSpan _oldSourceStart;
    /// <summary>
    /// The captured duration is written back directly; ApplyState does not derive it from the
    /// media.
    /// </summary>
    private readonly TimeSpan _oldDuration;
    private readonly string _oldName;
    /// <summary>
    /// Thumbnail and filmstrip paths are kept only for the old state. Execute clears them on the
    /// clip, and Undo restores them.
    /// </summary>
    private readonly string _oldThumb;
    private readonly string _oldMidThumb;
    private readonly string _oldTailThumb;
    private readonly string _oldFilmstrip;
    private readonly GraphicClipData? _oldGraphicData;
    private readonly string? _oldColorHex;
    private readonly bool _oldIsReversed;
    
    // New state
    private readonly MediaItem _newMedia;
    private readonly TimeSpan _newSourceStart;
    private readonly TimeSpan _newDuration;
    private readonly string _newName;
    private readonly GraphicClipData? _newGraphicData;
    private readonly string? _newColorHex;
    
    /// <summary>
    /// Uses the new name even when the action is being undone.
    /// </summary>
    public string Description => "Replace with " + _newName;

    public ReplaceClipMediaAction(
        TimelineViewModel timeline, TimelineClip clip,
        MediaItem oldMedia, TimeSpan oldSourceStart, TimeSpan oldDuration, string oldName,
        string oldThumb, string oldMidThumb, string oldTailThumb, string oldFilmstrip,
        MediaItem newMedia, TimeSpan newSourceStart, TimeSpan newDuration, string newName,
        GraphicClipData? oldGraphicData = null, GraphicClipData? newGraphicData = null,
        string? oldColorHex = null, string? newColorHex = null, bool oldIsReversed = false)
    {
        _timeline = timeline;
        _clip = clip;
        
        _oldMedia = oldMedia;
        _oldSourceStart = oldSourceStart;
        _oldDuration = oldDuration;
        _oldName = oldName;
        _oldThumb = oldThumb;
        _oldMidThumb = oldMidThumb;
        _oldTailThumb = oldTailThumb;
        _oldFilmstrip = oldFilmstrip;
        _oldGraphicData = oldGraphicData;
        _oldColorHex = oldColorHex;
        _oldIsReversed = oldIsReversed;
        
        _newMedia = newMedia;
        _newSourceStart = newSourceStart;
        _newDuration = newDuration;
        _newName = newName;
        _newGraphicData = newGraphicData;
        _newColorHex = newColorHex;
    }

    public void Execute()
    {
        // The null thumbnail paths clear the old media's images from the clip, and reversal is
        // forced off for the new media.
        ApplyState(_newMedia, _newSourceStart, _newDuration, _newName, null, null, null, null, _newGraphicData, _newColorHex, false);
    }

    public void Undo()
    {
        // Undo restores the stored paths. A null stored start thumbnail still triggers
        // regeneration in ApplyState.
        ApplyState(_oldMedia, _oldSourceStart, _oldDuration, _oldName, _oldThumb, _oldMidThumb, _oldTailThumb, _oldFilmstrip, _oldGraphicData, _oldColorHex, _oldIsReversed);
    }

    private void ApplyState(MediaItem media, TimeSpan sourceStart, TimeSpan duration, string name, 
        string? thumb, string? midThumb, string? tailThumb, string? filmstrip, GraphicClipData? graphicData, string? colorHex, bool isReversed)
    {
        // Every field is overwritten here except ColorHex: media and graphic data first, then
        // timing, name, images and reversal.
        _clip.MediaItem = media;
        _clip.GraphicData = graphicData;
        // A null or empty colour leaves the clip's current ColorHex in place. Undoing to a state
        // with no colour therefore keeps the colour that Execute set.
        if (!string.IsNullOrEmpty(colorHex))
            _clip.ColorHex = colorHex;
        _clip.SourceStartTime = sourceStart;
        _clip.Duration = duration;
        _clip.Name = name;
        _clip.ClipThumbnailPath = thumb;
        _clip.MidFrameThumbnailPath = midThumb;
        _clip.TailFrameThumbnailPath = tailThumb;
        _clip.ClipFilmstripPath = filmstrip;
        _clip.IsReversed = isReversed;

        // Invalidation and notifications run after all fields are written, so listeners and the
        // inspector see one consistent state.
        _timeline.MainViewModel?.InvalidateEffectiveVideoSource(_clip.Id);
        _timeline.NotifyClipModified();
        _timeline.MainViewModel?.Inspector?.UpdateSelectionState();

        // Trigger potential async thumbnail gen if missing
        if (thumb == null && _clip.CanGenerateStartThumbnail)
        {
            // Started without awaiting, so ApplyState returns while the thumbnail is still being
            // produced.
            _clip.UpdateStartThumbnailAsync();
        }
    }
}

/// <summary>
/// Undoable action for removing fade-in or fade-out from clips.
/// </summary>
public class RemoveFadeAction : IUndoableAction
{
    private readonly List<TimelineClip> _clips;
    private readonly bool _isFadeIn;
    /// <summary>
    /// Durations are captured at construction, not in Execute, so the action must be built before
    /// the fades are cleared. Duplicate clips in the input make ToDictionary throw.
    /// </summary>
    private readonly Dictionary<TimelineClip, TimeSpan> _oldDurations;

    /// <summary>
    /// Three clips with isFadeIn false read "Remove Fade Out on 3 Clips".
    /// </summary>
    public string Description => $"Remove {(_isFadeIn ? "Fade In" : "Fade Out")} on {_clips.Count} Clip{(_clips.Count == 1 ? "" : "s")}";

    public RemoveFadeAction(IEnumerable<TimelineClip> clips, bool isFadeIn)
    {
        // Copied into a list so the set of clips stays fixed even if the caller's sequence changes
        // later.
        _clips = clips.ToList();
        _isFadeIn = isFadeIn;
        _oldDurations = _clips.ToDictionary(c => c, c => _isFadeIn ? c.FadeInDuration : c.FadeOutDuration);
    }

    public void Execute()
    {
        foreach (var clip in _clips)
        {
            // Only the chosen side's duration is set to zero. The other fade and all transition
            // settings are left alone.
            if (_isFadeIn) clip.FadeInDuration = TimeSpan.Zero;
            else clip.FadeOutDuration = TimeSpan.Zero;
        }
    }

    public void Undo()
    {
        foreach (var clip in _clips)
        {
            if (_oldDurations.TryGetValue(clip, out var dur))
            {
                if (_isFadeIn) clip.FadeInDuration = dur;
                else clip.FadeOutDuration = dur;
            }
        }
    }
}

/// <summary>
/// Undoable action for removing a timeline marker.
/// </summary>
public class RemoveMarkerAction : IUndoableAction
{
    private readonly System.Collections.ObjectModel.ObservableCollection<TimelineMarker> _markers;
    private readonly TimeSpan _position;
    private readonly string _name;
    /// <summary>
    /// Set by Execute to the instance it actually removed, or null when nothing matched, and read
    /// by Undo.
    /// </summary>
    private TimelineMarker? _removedMarker;

    public string Description => $"Remove Marker at {_position}";

    public RemoveMarkerAction(System.Collections.ObjectModel.ObservableCollection<TimelineMarker> markers, TimeSpan position, string? name = "")
    {
        _markers = markers;
        _position = position;
        // A null name becomes empty, so Execute compares marker names against "".
        _name = name ?? "";
    }

    public void Execute()
    {
        // Prefers a marker that matches both time and name. If there is none, the first marker at
        // that time is removed, whatever its name.
        _removedMarker = _markers.FirstOrDefault(m => m.Time == _position && m.Name == _name)
                      ?? _markers.FirstOrDefault(m => m.Time == _position);
        if (_removedMarker != null)
        {
            _markers.Remove(_removedMarker);
        }
    }

    public void Undo()
    {
        if (_removedMarker != null)
        {
            // Add appends, so the restored marker goes to the end of the collection rather than
            // back to its old index. The Contains check stops a second Undo from adding it twice.
            if (!_markers.Contains(_removedMarker))
                _markers.Add(_removedMarker);
        }
        else
        {
            // When Execute removed nothing, Undo still adds a new marker built from the stored
            // time and name.
            _markers.Add(new TimelineMarker { Time = _position, Name = _name });
        }
    }
}

/// <summary>
/// Undoable action for renaming an existing timeline marker.
/// </summary>
public class RenameMarkerAction : IUndoableAction
{
    private readonly System.Collections.ObjectModel.ObservableCollection<TimelineMarker> _markers;
    private readonly TimeSpan _position;
    private readonly string _oldName;
    private readonly string _newName;
    /// <summary>
    /// The marker instance this action last inserted. It stays null until the first ApplyName finds
    /// a marker.
    /// </summary>
    private TimelineMarker? _target;

    public string Description => $"Rename Marker at {_position}";

    public RenameMarkerAction(System.Collections.ObjectModel.ObservableCollection<TimelineMarker> markers, TimeSpan position, string oldName, string newName)
    {
        _markers = markers;
        _position = position;
        // Null names become empty strings, so the name comparison in ApplyName never sees null.
        _oldName = oldName ?? "";
        _newName = newName ?? "";
    }

    public void Execute() => ApplyName(_newName);
    public void Undo() => ApplyName(_oldName);

    private void ApplyName(string name)
    {
        var target = _target;
        // The instance put in place by the last rename is reused while it is still in the
        // collection, so Undo renames the same marker even though its name has changed.
        if (target == null || !_markers.Contains(target))
        {
            // Falls back to the old name at this time, then to any marker at this time. For
            // example, Execute finds "A" at 5s and inserts "B"; Undo reuses that "B" instance and
            // replaces it with "A".
            target = _markers.FirstOrDefault(m => m.Time == _position && m.Name == _oldName)
                  ?? _markers.FirstOrDefault(m => m.Time == _position);
        }
        // With no marker at the position, the call does nothing and _target keeps its previous
        // value.
        if (target == null) return;
        // A new instance replaces the marker, as the name editor does, so the collection's
        // replace notification makes the ruler redraw the name.
        _target = new TimelineMarker { Time = target.Time, Name = name };
        // IndexOf locates target using the collection's equality, and replacing through the
        // indexer keeps the marker at the same position.
        _markers[_markers.IndexOf(target)] = _target;
    }
}

/// <summary>
/// Undoable action for renaming a timeline track.
/// </summary>
public class RenameTrackAction : IUndoableAction
{
    private readonly TimelineLayer _track;
    private readonly string _oldName;
    private readonly string _newName;

    /// <summary>
    /// Reads the track's current name, so after Execute it shows the new name and after Undo the
    /// old one.
    /// </summary>
    public string Description => "Rename Track " + _track.Name;

    public RenameTrackAction(TimelineLayer track, string oldName, string newName)
    {
        _track = track;
        _oldName = oldName;
        _newName = newName;
    }

    public void Execute() => _track.Name = _newName;
    public void Undo() => _track.Name = _oldName;
}
