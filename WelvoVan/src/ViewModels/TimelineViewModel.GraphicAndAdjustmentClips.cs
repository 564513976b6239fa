/*
 * Adds text and shape graphic clips and adjustment clips to the timeline, and chooses the tracks
 * that modifiers are placed on. Text and shape insertion pick tracks the same way. A given track
 * is used as is, with the duration shrunk to fit before the next clip. Without one, every
 * highlighted or selected unlocked track is used; failing that, the first unlocked track free over
 * the span; failing that, a new track added to the top. Each new clip is added to its track and
 * recorded for undo, then selection, playhead, timeline length and change notification are
 * updated. Adjustment clips get their track from GetModifierPlacementTrack, which may insert a
 * track and reports it so the undo record can carry it. Bound modifiers link to their target
 * through ModifiesClipId and are kept on the target's exact span.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Utils;

namespace WelvoVan.ViewModels;

public partial class TimelineViewModel : ObservableObject
{
    /// <summary>
    /// Inserts a text graphic clip at specificTime, or at the playhead, on one or more tracks
    /// chosen as described above, then selects what was inserted.
    /// </summary>
    public void AddTextClip(TimelineLayer? specificTrack, TimeSpan? specificTime = null, TimeSpan? specificDuration = null)
    {
        // The default length is 5 seconds. A duration passed by the caller is kept exactly and
        // skips the gap fitting below.
        TimeSpan duration = specificDuration ?? TimeSpan.FromSeconds(5);
        TimeSpan insertTime = specificTime ?? PlayheadPosition;

        List<TimelineLayer> tracksToPlaceOn;

        if (specificTrack != null)
        {
            tracksToPlaceOn = new List<TimelineLayer> { specificTrack };

            // The default duration is shrunk to fit the space before the next clip. Example:
            // insert at 10 s with the next clip at 12 s gives a 2 s gap, which is under 5 s and at
            // least 0.5 s, so the clip lasts 2 s. If the next clip is at 10.3 s, the 0.3 s gap is
            // too small and the clip keeps 5 s.
            if (specificDuration == null)
            {
                var nextClip = specificTrack.Clips
                    .Where(c => c.StartTime > insertTime)
                    .OrderBy(c => c.StartTime)
                    .FirstOrDefault();

                if (nextClip != null && nextClip.StartTime > insertTime)
                {
                    var gap = nextClip.StartTime - insertTime;
                    if (gap < duration && gap >= TimeSpan.FromSeconds(0.5))
                    {
                        duration = gap;
                    }
                }
            }
        }
        else
        {
            // Each highlighted or selected unlocked track gets its own clip, so one call can
            // insert several clips at the same time.
            var selectedTracks = Tracks.Where(t => (t.IsHighlighted || t.IsSelected) && !t.IsLocked).ToList();
            if (selectedTracks.Count > 0)
            {
                tracksToPlaceOn = selectedTracks;
            }
            else
            {
                TimelineLayer? targetTrack = null;
                var endTime = insertTime + duration;

                // The overlap test is half-open. With an insert over 10–15 s, a clip spanning 5–10
                // s does not count because its end 10 is not greater than 10. Tracks are scanned
                // in collection order, and the first free one wins.
                foreach (var track in Tracks.Where(t => !t.IsLocked))
                {
                    bool overlaps = track.Clips.Any(c =>
                        c.StartTime < endTime &&
                        (c.StartTime + c.Duration) > insertTime);

                    if (!overlaps)
                    {
                        targetTrack = track;
                        break;
                    }
                }

                if (targetTrack == null)
                {
                    // When every unlocked track is busy over the span, the clip goes on
                    // Tracks.First() after AddTrackToTop has run.
                    AddTrackToTop();
                    targetTrack = Tracks.First();
                }

                tracksToPlaceOn = new List<TimelineLayer> { targetTrack };
            }
        }

        var insertedClips = new List<TimelineClip>();

        foreach (var track in tracksToPlaceOn)
        {
            // A fresh GraphicClipData is built per track, so editing one inserted clip leaves the
            // others alone. Outline and background are off by default but already carry colours
            // and sizes.
            var graphicData = new GraphicClipData
            {
                Kind = GraphicKind.Text,
                TextContent = ((i18n)i18n.CurrentLanguage).Text_1(),
                FontFamily = FontConfig.Default,
                FontSize = 64,
                FontColorHex = "#FFFFFF",
                IsBold = false,
                IsItalic = false,
                TextAlignment = ((i18n)i18n.CurrentLanguage).Center(),
                HasOutline = false,
                OutlineColorHex = "#000000",
                OutlineThickness = 4,
                HasBackground = false,
                BackgroundColorHex = "#000000",
                BackgroundOpacity = 0.75,
                CornerRadius = 12,
                Padding = 24,
                UseRichText = true
            };
            // With UseRichText set, the text is also stored as a single run that mirrors the
            // clip-level font settings.
            graphicData.TextRuns.Add(new TextRun
            {
                Text = ((i18n)i18n.CurrentLanguage).Text_1(),
                FontFamily = FontConfig.Default,
                FontSize = 64,
                FontColorHex = "#FFFFFF",
                IsBold = false,
                IsItalic = false,
                IsUnderline = false
            });
			// The sizes set above are passed through ScaleToResolution with the project's scale
			// factors, so they must be filled in before this call.
			var (fScaleX, fScaleY) = GetProjectResolutionScale();
			graphicData.ScaleToResolution(fScaleX, fScaleY);

            var (projWidth, projHeight) = GetProjectResolution();
            // The synthetic media item has an empty file path and zero size, and takes the
            // project's pixel dimensions truncated to int.
            var newClip = new TimelineClip
            {
                MediaItem = new MediaItem
                {
                    Id = Guid.NewGuid(),
                    FileName = ((i18n)i18n.CurrentLanguage).Text_2(),
                    FilePath = string.Empty,
                    Type = MediaType.Image,
                    Duration = duration,
                    Width = (int)projWidth,
					Height = (int)projHeight,
                    IsOnTimeline = false,
                    FileSizeBytes = 0,
                    ThumbnailPath = null
                },
                TrackIndex = track.TrackIndex,
                StartTime = insertTime,
                Duration = duration,
                Name = ((i18n)i18n.CurrentLanguage).Text_1(),
                ColorHex = ((i18n)i18n.CurrentLanguage).Text_3(),
                GraphicData = graphicData,
                Scale = 1.0,
                PositionX = 0.0,
                PositionY = 0.0
            };

            track.Clips.Add(newClip);
            // The undo record is made after the clip is already in the track, and it uses that
            // track's index.
            UndoRedoService?.Record(new AddClipAction(this, newClip, track.TrackIndex));
            AppLogger.LogInfo($"Text clip added at {insertTime} on track '{track.Name}", ((i18n)i18n.CurrentLanguage).MainViewModel());
            insertedClips.Add(newClip);
        }

        // A single insert goes through the normal selection path, moves the playhead to the clip
        // start and raises clipEditRequested for it.
        if (insertedClips.Count == 1)
        {
            if (tracksToPlaceOn.Count == 1) SelectTrack(tracksToPlaceOn[0], makePrimary: false);
            SetPlayhead(insertedClips[0].StartTime);
            SelectClip(insertedClips[0]);
            clipEditRequested?.Invoke(insertedClips[0]);
        }
        else if (insertedClips.Count > 1)
        {
            // With several clips, the flags are set directly on every clip of every track: the
            // inserted clips are selected and the first of them is primary. isUpdatingSelection
            // stays raised only inside this block and is reset in finally even if a setter throws.
            // SelectionChanged fires once at the end.
            isUpdatingSelection = true;
            try
            {
                foreach (var track in Tracks)
                    foreach (var clip in track.Clips)
                    {
                        clip.IsSelected = insertedClips.Contains(clip);
                        clip.IsPrimarySelected = (clip == insertedClips[0]);
                    }
                SelectedClip = insertedClips[0];
                SelectionChanged?.Invoke();
            }
            finally { isUpdatingSelection = false; }
        }

        // This runs after all inserts so the timeline length covers any new clip that ends past
        // the old end.
        UpdateTimelineDuration();
        NotifyClipModified();
    }
    
    /// <summary>
    /// Command form: a box shape on automatically chosen tracks at the playhead, lasting 5 seconds.
    /// </summary>
    [RelayCommand]
    public void AddShapeClip()
    {
        AddShapeClip(null, null, GraphicShapeType.Box, null);
    }

    [RelayCommand]
    public void AddRectangleClip()
    {
        // Rectangle = Box at the project resolution — same defaults as AddShapeClip().
        AddShapeClip();
    }

    [RelayCommand]
    public void AddCircleShapeClip()
    {
        // Circle counterpart of AddShapeClip. AddCircleClip below just forwards here.
        AddShapeClip(null, null, GraphicShapeType.Circle);
    }

    [RelayCommand]
    public void AddCircleClip()
    {
        AddCircleShapeClip();
    }

    /// <summary>
    /// Uses the same track choice and gap fitting as AddTextClip, including the 0.5 s minimum gap.
    /// Only the graphic data and the naming differ.
    /// </summary>
    public void AddShapeClip(TimelineLayer? specificTrack, TimeSpan? specificTime = null, GraphicShapeType shapeType = GraphicShapeType.Box, TimeSpan? specificDuration = null)
    {
        TimeSpan duration = specificDuration ?? TimeSpan.FromSeconds(5);
        TimeSpan insertTime = specificTime ?? PlayheadPosition;

        List<TimelineLayer> tracksToPlaceOn;

        if (specificTrack != null)
        {
            tracksToPlaceOn = new List<TimelineLayer> { specificTrack };

            if (specificDuration == null)
            {
                var nextClip = specificTrack.Clips
                    .Where(c => c.StartTime > insertTime)
                    .OrderBy(c => c.StartTime)
                    .FirstOrDefault();

                if (nextClip != null && nextClip.StartTime > insertTime)
                {
                    var gap = nextClip.StartTime - insertTime;
                    if (gap < duration && gap >= TimeSpan.FromSeconds(0.5))
                    {
                        duration = gap;
                    }
                }
            }
        }
        else
        {
            var selectedTracks = Tracks.Where(t => (t.IsHighlighted || t.IsSelected) && !t.IsLocked).ToList();
            if (selectedTracks.Count > 0)
            {
                tracksToPlaceOn = selectedTracks;
            }
            else
            {
                TimelineLayer? targetTrack = null;
                var endTime = insertTime + duration;

                foreach (var track in Tracks.Where(t => !t.IsLocked))
                {
                    bool overlaps = track.Clips.Any(c =>
                        c.StartTime < endTime &&
                        (c.StartTime + c.Duration) > insertTime);

                    if (!overlaps)
                    {
                        targetTrack = track;
                        break;
                    }
                }

                if (targetTrack == null)
                {
                    AddTrackToTop();
                    targetTrack = Tracks.First();
                }

                tracksToPlaceOn = new List<TimelineLayer> { targetTrack };
            }
        }

        var insertedClips = new List<TimelineClip>();

        foreach (var track in tracksToPlaceOn)
        {
            var (projWidth, projHeight) = GetProjectResolution();
            // Boxes fill the project frame; circles use the shorter side for both dimensions.
            // Example: at 1920×1080 a box is 1920×1080 and a circle is 1080×1080.
            double shapeWidth = shapeType == GraphicShapeType.Circle
                ? Math.Min(projWidth, projHeight)
                : projWidth;
            double shapeHeight = shapeType == GraphicShapeType.Circle
                ? Math.Min(projWidth, projHeight)
                : projHeight;

            // The display number is one more than the count of clips flagged IsShapeGraphic across
            // all tracks. Example: two such clips already present gives "Shape 3".
            var count = Tracks.SelectMany(t => t.Clips).Count(c => c.IsShapeGraphic) + 1;
            var graphicName = $"Shape {count}";
            var graphicData = new GraphicClipData
            {
                Kind = GraphicKind.Shape,
                ShapeType = shapeType,
                ShapeWidth = shapeWidth,
                ShapeHeight = shapeHeight,
                FillColorHex = "#FFFFFF",
                StrokeColorHex = "#FFFFFF",
                StrokeThickness = 0,
                ShapeCornerRadius = 0
            };

            // The clip's timeline colour is taken from the shape's fill colour, and the same
            // generated name is used for both the clip and its media item.
            var newClip = new TimelineClip
            {
                MediaItem = new MediaItem
                {
                    Id = Guid.NewGuid(),
                    FileName = graphicName,
                    FilePath = string.Empty,
                    Type = MediaType.Image,
                    Duration = duration,
                    Width = (int)projWidth,
                    Height = (int)projHeight,
                    IsOnTimeline = false,
                    FileSizeBytes = 0,
                    ThumbnailPath = null
                },
                TrackIndex = track.TrackIndex,
                StartTime = insertTime,
                Duration = duration,
                Name = graphicName,
                ColorHex = graphicData.FillColorHex,
                GraphicData = graphicData,
                Scale = 1.0,
                PositionX = 0.0,
                PositionY = 0.0
            };

            track.Clips.Add(newClip);
            UndoRedoService?.Record(new AddClipAction(this, newClip, track.TrackIndex));
            AppLogger.LogInfo($"Shape clip added at {insertTime} on track '{track.Name}", ((i18n)i18n.CurrentLanguage).MainViewModel());
            insertedClips.Add(newClip);
        }

        if (insertedClips.Count == 1)
        {
            if (tracksToPlaceOn.Count == 1) SelectTrack(tracksToPlaceOn[0], makePrimary: false);
            SetPlayhead(insertedClips[0].StartTime);
            SelectClip(insertedClips[0]);
            clipEditRequested?.Invoke(insertedClips[0]);
        }
        else if (insertedClips.Count > 1)
        {
            isUpdatingSelection = true;
            try
            {
                foreach (var track in Tracks)
                    foreach (var clip in track.Clips)
                    {
                        clip.IsSelected = insertedClips.Contains(clip);
                        clip.IsPrimarySelected = (clip == insertedClips[0]);
                    }
                SelectedClip = insertedClips[0];
                SelectionChanged?.Invoke();
            }
            finally { isUpdatingSelection = false; }
        }

        UpdateTimelineDuration();
        NotifyClipModified();
    }


    #region Layer/Track Management

    /// <summary>
    /// Builds a track that is not yet attached; the caller must insert it into Tracks and reindex.
    /// TrackStateChanged is wired to NotifyClipModified so state changes on the track mark the
    /// timeline modified.
    /// </summary>
    private TimelineLayer CreateTrack()
    {
        var track = new TimelineLayer
        {
            Name = GetNextLayerName(),
            Height = DefaultLayerHeight
        };
        track.TrackStateChanged += NotifyClipModified;
        return track;
    }

    private void InsertTrack(TimelineLayer track, int index, bool recordUndo = true)
    {
        // The index is clamped to 0..Count. Example: with 4 tracks, -3 becomes 0 and 99 becomes 4,
        // which appends. The undo record stores the clamped index, and passing false for
        // recordUndo skips recording.
        var safeIndex = Math.Clamp(index, 0, Tracks.Count);
        Tracks.Insert(safeIndex, track);
        ReindexAndRenameTracks();
        if (recordUndo) UndoRedoService?.Record(new AddTrackAction(this, track, safeIndex));
    }

    /// <summary>
    /// Find the target track for placing a correction/modifier over the given time span.
    /// Without a target clip: the selected unlocked track, else the top track, if free over the span.
    /// With a target clip: the track directly above the clip's track, if unlocked and free over the span.
    /// Otherwise a new track is created (at the top, or above the target clip's track).
    /// createdTrack is set only when a brand-new track was added for the modifier.
    /// </summary>
    public TimelineLayer GetModifierPlacementTrack(TimelineClip? targetClip, TimeSpan startTime, TimeSpan duration, out TimelineLayer? createdTrack)
    {
        // Overlap here uses the same half-open test as clip insertion. Tracks created in this
        // method are inserted directly rather than through InsertTrack, so no AddTrackAction is
        // recorded; createdTrack lets the caller include the new track in its own undo record.
        var endTime = startTime + duration;
        createdTrack = null; // default: no new track created

        // Global insertion (no target clip)
        if (targetClip == null)
        {
            // 1) Prefer the selected, unlocked track if nothing overlaps there
            var selectedTrack = Tracks.FirstOrDefault(t => (t.IsHighlighted || t.IsSelected) && !t.IsLocked);
            // Only the first highlighted or selected unlocked track is tried. If it is busy, the
            // search falls through to the top track rather than trying other selected tracks.
            if (selectedTrack != null && !selectedTrack.Clips.Any(c => c.StartTime < endTime && c.StartTime + c.Duration > startTime))
            {
                return selectedTrack;
            }

            // 2) Fallback: the top track (if unlocked and free over the span)
            if (Tracks.Count > 0 && !Tracks[0].IsLocked && !Tracks[0].Clips.Any(c => c.StartTime < endTime && c.StartTime + c.Duration > startTime))
            {
                return Tracks[0];
            }

            // 3) Otherwise create a new track at the top
            createdTrack = CreateTrack();
            Tracks.Insert(0, createdTrack);
            ReindexAndRenameTracks();
            return createdTrack;
        }

        // Bound to a specific clip → use the free track directly above it, or create one
        var clipTrack = Tracks.FirstOrDefault(t => t.Clips.Contains(targetClip));
        if (clipTrack != null)
        {
            // This is -1 when the clip is on the top track, and that case skips straight to
            // creating a track.
            int aboveIndex = Tracks.IndexOf(clipTrack) - 1;
            if (aboveIndex >= 0 && !Tracks[aboveIndex].IsLocked && !Tracks[aboveIndex].Clips.Any(c => c.StartTime < endTime && c.StartTime + c.Duration > startTime))
            {
                return Tracks[aboveIndex];
            }
        }

        // Create a new track above the target clip's track (or at the top)
        createdTrack = CreateTrack();
        // Inserting at the clip track's own index pushes that track down one place, so the new
        // track sits directly above it. Example: a clip on track 2 gets a new track at 2, and its
        // own track moves to 3. A target clip found on no track puts the new track at the top.
        int insertIndex = clipTrack != null ? Math.Max(0, Tracks.IndexOf(clipTrack)) : 0;
        Tracks.Insert(insertIndex, createdTrack);
        ReindexAndRenameTracks();

        return createdTrack;
    }

    /// <summary>
    /// Overload for callers that don't need to know whether a new track was created.
    /// </summary>
    public TimelineLayer GetModifierPlacementTrack(TimelineClip? targetClip, TimeSpan startTime, TimeSpan duration)
    {
        return GetModifierPlacementTrack(targetClip, startTime, duration, out _);
    }

    #endregion

    #region Adjustment Clip Methods

    /// <summary>
    /// Create an Adjustment Clip over the target clip's span (or at the playhead) and select it.
    /// Track is chosen by GetModifierPlacementTrack.
    /// </summary>
    public TimelineClip CreateAdjustmentClip(
        TimelineClip? targetClip,
        ClipEffect effect)
    {
        return CreateAdjustmentClipRaw(targetClip, effect, select: true);
    }

    /// <summary>
    /// Implementation behind CreateAdjustmentClip; select controls whether the new clip
    /// and its track get selected. The effect is added with its keyframes collapsed.
    /// </summary>
    public TimelineClip CreateAdjustmentClipRaw(
        TimelineClip? targetClip,
        ClipEffect effect,
        bool select)
    {
        // With a target clip, the adjustment copies its start and length exactly. Without one, it
        // covers 5 seconds from the playhead.
        var startTime = targetClip?.StartTime ?? PlayheadPosition;
        var duration = targetClip?.Duration ?? TimeSpan.FromSeconds(5);

        TimelineLayer? createdExtraTrack;
        var targetTrack = GetModifierPlacementTrack(targetClip, startTime, duration, out createdExtraTrack);

        // The clip covers the target's span but leaves ModifiesClipId null, so it is unbound and
        // FindModifierTarget returns null for it.
        var adjustmentClip = new TimelineClip
        {
            IsAdjustmentClip = true,
            Name = string.IsNullOrEmpty(effect.Name) ? ((i18n)i18n.CurrentLanguage).Adjustment() : effect.Name,
            ColorHex = ((i18n)i18n.CurrentLanguage).Text_3(),
            StartTime = startTime,
            Duration = duration,
            SourceStartTime = TimeSpan.Zero,
            TrackIndex = targetTrack.TrackIndex,
            ModifiesClipId = null, // Not bound to a clip
                                   // Modifiers carry no Space3D state.
            IsSpace3D = false,
            Space3DParentId = null,
            GroupId = null,// New independent modifier
            ChildLayerIds = new ObservableCollection<Guid>(),
            MediaItem = new MediaItem
            {
                Id = Guid.NewGuid(),
                FileName = effect.Name,
                Type = MediaType.Image,
                Duration = duration
            }
        };

        // Clone to decouple from the palette instance
        var modifierClip = effect.Clone();
        // The copy is forced on whatever the enabled state of the palette instance.
        modifierClip.IsEnabled = true;
        // Adjustment modifier: keyframes collapsed by default to avoid clutter
        modifierClip.IsExpanded = false;
        adjustmentClip.Effects.Add(modifierClip);

        targetTrack.Clips.Add(adjustmentClip);
        // The playhead moves to the new clip even when select is false.
        SetPlayhead(adjustmentClip.StartTime);
        if (select)
        {
            SelectTrack(targetTrack, makePrimary: false);
            SelectClip(adjustmentClip);
        }
        
        // Update timeline duration (adjustment clip may extend beyond existing clips)
        UpdateTimelineDuration();
        NotifyClipModified();
        // Undo is recorded after the clip is added and the timeline updated. createdExtraTrack is
        // null when an existing track was reused.
        UndoRedoService?.Record(new BatchCreateModifierAction(this, adjustmentClip, createdExtraTrack));

        AppLogger.LogInfo($"Adjustment Clip created at {startTime} on track '{targetTrack.Name}' with effect '{modifierClip.Name}'", ((i18n)i18n.CurrentLanguage).MainViewModel());

        return adjustmentClip;
    }

    /// <summary>
    /// Returns the first modifier whose ModifiesClipId points at the given clip, or null.
    /// </summary>
    public TimelineClip? FindBoundModifier(TimelineClip clip)
    {
        // A null clip or an empty Id returns null without scanning. Otherwise the first match in
        // track order, then clip order, is returned.
        if (clip?.Id is not { } id || id == Guid.Empty) return null;
        return Tracks.SelectMany(t => t.Clips).FirstOrDefault(c => c.ModifiesClipId == id);
    }

    /// <summary>
    /// Inverse lookup: given an adjustment-layer modifier, return the clip it modifies,
    /// or null for a standalone modifier (ModifiesClipId == null).
    /// </summary>
    public TimelineClip? FindModifierTarget(TimelineClip modifier)
    {
        // Returns null for a null modifier or a null ModifiesClipId. If no clip on any track has
        // the stored Id, the result is also null.
        if (modifier?.ModifiesClipId is not { } targetId) return null;
        return Tracks.SelectMany(t => t.Clips).FirstOrDefault(c => c.Id == targetId);
    }

    /// <summary>
    /// Ties an adjustment-layer modifier to the exact span of the clip it modifies.
    /// Durations below 33 ms are raised to 33 ms; differences up to 1 ms are ignored.
    /// </summary>
    public static void SyncModifierSpanToTarget(TimelineClip modifier, TimelineClip target)
    {
        // Nothing changes unless modifier.ModifiesClip(target) holds. Example: a 20 ms target
        // gives the modifier 33 ms, while a modifier at 5.0008 s against a 5 s target stays as it
        // is. The 1 ms tolerance applies to both start and duration. Duration goes through
        // SetDurationWithMotionKeyRescale, while start is assigned directly.
        if (!modifier.ModifiesClip(target)) return;
        var start = target.StartTime;
        var dur = target.Duration;
        if (dur < TimeSpan.FromMilliseconds(33)) dur = TimeSpan.FromMilliseconds(33);
        const double epsMs = 1.0;
        var durEps = TimeSpan.FromMilliseconds(epsMs);
        if ((modifier.Duration - dur).Duration() > durEps) modifier.SetDurationWithMotionKeyRescale(dur);
        if ((modifier.StartTime - start).Duration() > durEps) modifier.StartTime = start;
    }

    #endregion
}
