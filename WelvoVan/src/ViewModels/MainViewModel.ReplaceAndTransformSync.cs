/*
 * Handles media and timeline events that touch both the media pool and the timeline, along with
 * clip media replacement and transform refreshes. Proxy completions are passed to the UI thread.
 * Removing media also deletes the clips that use it, and both go into one compound undo step. Each
 * of the three replacement paths captures the clip's previous state, sets the new state and
 * records a matching ReplaceClipMediaAction before refreshing the timeline, inspector and media
 * pool usage. Transform edits set the _transformRefreshPending and _transformRefreshQueued flags,
 * which coalesce many edits into one Render-priority refresh, with a 250 ms fallback timer behind
 * it. That refresh tries a native placement-only update before a full preview update.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;
using MediaType = WelvoVan.Models.MediaType;

namespace WelvoVan.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Runs the proxy-completed work on the application dispatcher. It runs inline when already on
    /// that thread or when no dispatcher exists; otherwise it is posted at Background priority, so
    /// it waits behind input and rendering work.
    /// </summary>
    private void OnProxyCompleted(MediaItem item)
    {
        // A null item is dropped before any dispatch, so the local function can use item without
        // checking it.
        if (item is null) return;

        Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            ApplyProxyCompleted();
            return;
        }

        dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ApplyProxyCompleted));

        void ApplyProxyCompleted()
        {
            // The "media" fallback only affects the status text; the handlers below receive the
            // item itself.
            string mediaName = item.FileName ?? "media";

            Preview?.HandleProxyCompleted(item);
            Timeline?.HandleProxyCompleted(item);

            if (MediaPool is not null)
            {
                // The returned task is discarded, so the status message is set without waiting for
                // the media pool to finish.
                _ = MediaPool.HandleProxyCompletedAsync(item);
            }

            StatusMessage = $"Proxy ready for {mediaName}";
        }
    }

    /// <summary>
    /// Removes every clip, in every sequence, whose media path matches a removed media item. It
    /// then records one compound undo step that also carries the media pool's pending removal, so
    /// a single undo restores both the media and the clips.
    /// </summary>
    private void OnMediaItemsRemovalRequested(IReadOnlyList<MediaItem> removedMedia)
    {
        // Paths are compared case-insensitively, so a clip whose path differs only in letter case
        // is also removed. Null items and items with an empty path are skipped, so clips with an
        // empty path never match.
        var removedPaths = removedMedia
            .Where(m => m is not null && !string.IsNullOrEmpty(m.FilePath))
            .Select(m => m.FilePath)
            .ToHashSet(System.StringComparer.OrdinalIgnoreCase);

        // Matches are collected first and removed in a second loop, because removing from
        // track.Clips while enumerating it would break the foreach.
        var clipsToRemove = new List<(TimelineLayer layer, TimelineClip clip)>();

        // Every sequence, nests included, as the pool's usage check counts them.
        foreach (var track in Timeline.TracksOfAllSequences)
        {
            foreach (var clip in track.Clips)
            {
                // Clips without a MediaItem are always kept, and a null clip path is never in the
                // set.
                if (clip.MediaItem != null && removedPaths.Contains(clip.MediaItem.FilePath))
                {
                    clipsToRemove.Add((track, clip));
                }
            }
        }

        // The pool's pending removal goes first, so when no clips matched it is the only entry and
        // its description becomes the compound description.
        var allActions = new List<IUndoableAction>();
        if (MediaPool.PendingRemovalAction != null)
        {
            allActions.Add(MediaPool.PendingRemovalAction);
        }

        foreach (var item in clipsToRemove)
        {
            var track = item.layer;
            var clip = item.clip;

            // The delete action is built before the clip is removed, so it keeps the clip's slot;
            // its undo puts the clip back on the same track, in whichever sequence it stands.
            allActions.Add(new DeleteClipAction(Timeline, clip, track));
            track.Clips.Remove(clip);
        }

        if (allActions.Count > 0)
        {
            // Example: removing 2 media items that match 5 clips records "Delete 2 items". If no
            // clips matched and there is no pending removal, nothing is recorded.
            string description = allActions[0].Description;
            if (clipsToRemove.Count > 0)
            {
                description = $"Delete {removedMedia.Count} items";
            }
            // Without an undo service the clips are still removed; only the undo record is
            // skipped.
            Timeline.UndoRedoService?.Record(new CompoundAction(allActions, description));
        }

        if (clipsToRemove.Count > 0)
        {
            AppLogger.LogInfo(
                $"Clips on timeline deleted because source missing. Removed {clipsToRemove.Count} clips.",
                "MainViewModel");

            // The duration update, clip notification and preview redraw run only when a clip was
            // removed, but MarkModified below always runs.
            Timeline.UpdateTimelineDuration();
            Timeline.NotifyClipModified();
            UpdatePreviewForPlayhead(Timeline.PlayheadPosition);
        }
        MarkModified();
    }

    /// <summary>
    /// Swaps the clip's media for an existing media item while keeping its position and source
    /// start. Adjustment clips are left untouched. Records one undoable ReplaceClipMediaAction.
    /// A given new length plays the new source from its start for that long instead.
    /// </summary>
    public void ReplaceClipWithMediaItem(TimelineClip clip, MediaItem newMedia, TimeSpan? newLength = null)
    {
        // Null arguments and adjustment clips return with no change and no undo record.
        if (clip == null || newMedia == null || clip.IsAdjustmentClip) return;

        // Every value the undo action restores is read before any assignment below changes the
        // clip.
        var oldMedia = clip.MediaItem;
        var oldGraphicData = clip.GraphicData;
        var oldColorHex = clip.ColorHex;

        var oldSourceStart = clip.SourceStartTime;
        var oldDuration = clip.Duration;
        var oldName = clip.Name;
        var oldThumbnail = clip.ClipThumbnailPath;
        var oldMidThumbnail = clip.MidFrameThumbnailPath;
        var oldTailThumbnail = clip.TailFrameThumbnailPath;
        var oldFilmstrip = clip.ClipFilmstripPath;
        var oldIsReversed = clip.IsReversed;
        // A speed of zero or below is treated as 1.0, so the division below never divides by zero
        // or flips sign.
        double currentSpeed = clip.Speed > 0 ? clip.Speed : 1.0;

        var newDuration = oldDuration;
        // Images and media with no positive duration keep the old length. Otherwise the length is
        // capped at what remains of the new source after the old source start, at the current
        // speed. Example: a 10 s source, 4 s start and speed 2.0 give (10−4)/2 = 3 s, so a 5 s
        // clip becomes 3 s. A start past the new source's end gives zero.
        if (newMedia.Type != MediaType.Image && newMedia.Duration > TimeSpan.Zero)
        {
            var newMaxDuration = TimeSpan.FromSeconds(Math.Max(0d, newMedia.Duration.TotalSeconds - oldSourceStart.TotalSeconds) / currentSpeed);
            if (newDuration > newMaxDuration)
            {
                newDuration = newMaxDuration;
            }
        }

        // Only the Blue theme changes the video and default colours here.
        bool isBlue = ThemeManager.CurrentTheme == AppTheme.Blue;
        string newColorHex = newMedia.Type switch
        {
            MediaType.Video => isBlue ? "#64748B" : "#4A5568",
            MediaType.Image => "#2B6CB0",   
            MediaType.Audio => "#22543D",
            _               => isBlue ? "#64748B" : "#4A5568"
        };

        clip.MediaItem = newMedia;
        clip.GraphicData = null;
        clip.ColorHex = newColorHex;
        // The clip keeps its old source start unless a new length is given; the recorded action
        // gets the same values, so redo matches.
        var newSourceStart = newLength.HasValue ? TimeSpan.Zero : oldSourceStart;
        // A given newLength replaces the capped length as it is and is not checked against the new
        // media's duration.
        newDuration = newLength ?? newDuration;
        clip.SourceStartTime = newSourceStart;
        clip.Duration = newDuration;
        clip.Name = newMedia.FileName;

        // Сбрасываем derived-thumbnails клипа: новый источник
        // должен получить свежий thumbnail, а не thumbnail
        // старого клипа.
        clip.ClipThumbnailPath = null;
        clip.MidFrameThumbnailPath = null;
        clip.TailFrameThumbnailPath = null;
        clip.ClipFilmstripPath = null;

        // Как в ReplaceWholeMediaAsync — обнуляем реверс.
        clip.IsReversed = false;

        // The old graphic data goes in as the undo value and null as the redo value, so undoing a
        // replacement of a graphic clip brings its graphic back.
        Timeline.UndoRedoService?.Record(new ReplaceClipMediaAction(
            Timeline,
            clip,
            oldMedia,
            oldSourceStart,
            oldDuration,
            oldName,
            oldThumbnail,
            oldMidThumbnail,
            oldTailThumbnail,
            oldFilmstrip,
            newMedia,
            newSourceStart,
            newDuration,
            newMedia.FileName,
            oldGraphicData,
            null,
            oldColorHex,
            newColorHex,
            oldIsReversed));

        // The start thumbnail is regenerated without being awaited. The mid, tail and filmstrip
        // paths stay null here.
        if (clip.CanGenerateStartThumbnail)
        {
            _ = clip.UpdateStartThumbnailAsync();
        }
        // Drops the cached effective video source for this clip id. The media pool usage update
        // reflects that the old media may no longer be on the timeline.
        InvalidateEffectiveVideoSource(clip.Id);
        Timeline.UpdateTimelineDuration();
        Timeline.NotifyClipModified();
        Inspector?.UpdateSelectionState();
        UpdateMediaPoolTimelineUsage();
        MarkModified();
        StatusMessage = $"Replaced clip with {newMedia.FileName}";
    }

    /// <summary>
    /// Turns the clip into a text or shape graphic. The graphic is backed by a new image-type
    /// MediaItem with a fresh Guid and an empty path, and the clip keeps its current duration. It
    /// records the same undo action type as a media replacement.
    /// </summary>
    public void ReplaceClipWithGraphic(TimelineClip clip, GraphicKind kind, GraphicShapeType shapeType = GraphicShapeType.Box)
    {
        if (clip == null || clip.IsAdjustmentClip) return;

        var oldMedia = clip.MediaItem;
        var oldGraphicData = clip.GraphicData;
        var oldColorHex = clip.ColorHex;

        var oldSourceStart = clip.SourceStartTime;
        var oldDuration = clip.Duration;
        var oldName = clip.Name;
        var oldThumbnail = clip.ClipThumbnailPath;
        var oldMidThumbnail = clip.MidFrameThumbnailPath;
        var oldTailThumbnail = clip.TailFrameThumbnailPath;
        var oldFilmstrip = clip.ClipFilmstripPath;
        var oldIsReversed = clip.IsReversed;

        // The project resolution sizes the shapes and the new media item's Width and Height.
        var (projectWidth, projectHeight) = TimelineViewModel.GetProjectResolution();
        GraphicClipData data;
        string newName;
        string newColorHex;

        // Text defaults are set at base size and then scaled once by the project resolution scale.
        if (kind == GraphicKind.Text)
        {
            data = new GraphicClipData
            {
                Kind = GraphicKind.Text,
                TextContent = "Text",
                FontFamily = "Segoe UI",
                FontSize = 64,
                FontColorHex = "#FFFFFF",
                IsBold = false,
                IsItalic = false,
                TextAlignment = "Center",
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
            data.TextRuns.Add(new TextRun
            {
                Text = "Text",
                FontFamily = "Segoe UI",
                FontSize = 64,
                FontColorHex = "#FFFFFF",
                IsBold = false,
                IsItalic = false,
                IsUnderline = false
            });
            
            // Scale to project resolution
            var (scaleX, scaleY) = TimelineViewModel.GetProjectResolutionScale();
            data.ScaleToResolution(scaleX, scaleY);
            
            newName = "Text";
            newColorHex = "#FFFFFF";
        }
        else
        {
            // A circle uses the shorter project side for both dimensions; a box fills the frame.
            // Example: 1920×1080 gives a 1080×1080 circle or a 1920×1080 box.
            double shapeW = System.Math.Min(projectWidth, projectHeight);
            double initW = shapeType == GraphicShapeType.Circle ? shapeW : projectWidth;
            double initH = shapeType == GraphicShapeType.Circle ? shapeW : projectHeight;

            // Counts shape graphics on Timeline.Tracks only, not on every sequence, and adds one.
            // Example: two existing shapes give "Shape_3". A clip that is already a shape is
            // included in that count.
            int shapesCount = Timeline.Tracks
                .SelectMany(t => t.Clips)
                .Count(c => c.IsShapeGraphic) + 1;
            newName = shapeType == GraphicShapeType.Circle ? $"Circle_{shapesCount}" : $"Shape_{shapesCount}";
            newColorHex = "#FFFFFF";

            data = new GraphicClipData
            {
                Kind = GraphicKind.Shape,
                ShapeType = shapeType,
                ShapeWidth = initW,
                ShapeHeight = initH,
                FillColorHex = newColorHex,
                StrokeColorHex = "#FFFFFF",
                StrokeThickness = 0,
                ShapeCornerRadius = 0
            };
        }

        // The empty FilePath means OnMediaItemsRemovalRequested never matches this item, since it
        // skips empty paths.
        var newMedia = new MediaItem
        {
            Id = System.Guid.NewGuid(),
            FileName = newName,
            FilePath = string.Empty,
            Type = MediaType.Image,
            Duration = oldDuration,
            Width = (int)projectWidth,
            Height = (int)projectHeight,
            IsOnTimeline = false,
            FileSizeBytes = 0,
            ThumbnailPath = null
        };

        clip.MediaItem = newMedia;
        clip.GraphicData = data;
        clip.ColorHex = newColorHex;
        // The source start always resets to zero and the duration stays the same. No start
        // thumbnail is requested here, unlike in the media replacement paths.
        clip.SourceStartTime = TimeSpan.Zero;
        clip.Duration = oldDuration;
        clip.Name = newName;

        clip.ClipThumbnailPath = null;
        clip.MidFrameThumbnailPath = null;
        clip.TailFrameThumbnailPath = null;
        clip.ClipFilmstripPath = null;

        // Как в ReplaceWholeMediaAsync — обнуляем реверс.
        clip.IsReversed = false;

        Timeline.UndoRedoService?.Record(new ReplaceClipMediaAction(
            Timeline,
            clip,
            oldMedia,
            oldSourceStart,
            oldDuration,
            oldName,
            oldThumbnail,
            oldMidThumbnail,
            oldTailThumbnail,
            oldFilmstrip,
            newMedia,
            TimeSpan.Zero,
            oldDuration,
            newName,
            oldGraphicData,
            data,
            oldColorHex,
            newColorHex,
            oldIsReversed));

        InvalidateEffectiveVideoSource(clip.Id);
        Timeline.UpdateTimelineDuration();
        Timeline.NotifyClipModified();
        Inspector?.UpdateSelectionState();
        UpdateMediaPoolTimelineUsage();
        MarkModified();
        StatusMessage = $"Replaced clip with {newName}";
    }

    /// <summary>
    /// Resolves or imports the file and then defers to ReplaceClipWithMediaItem, which keeps the
    /// old source start. The adjustment-clip check happens there, after the import has already run.
    /// </summary>
    public async Task ReplaceClipOnlyAsync(TimelineClip clip, string filePath)
    {
        if (clip == null || string.IsNullOrEmpty(filePath)) return;

        var media = await ResolveOrImportMediaAsync(filePath);
        ReplaceClipWithMediaItem(clip, media);
    }

    /// <summary>
    /// Unlike ReplaceClipWithMediaItem, this plays the new source from zero and caps the length
    /// against the new media's full duration.
    /// </summary>
    public async Task ReplaceWholeMediaAsync(TimelineClip clip, string filePath)
    {
        if (clip == null || string.IsNullOrEmpty(filePath) || clip.IsAdjustmentClip) return;

        // The previous state is captured before the await, so the undo record holds the clip as it
        // was when the call began.
        var oldMedia = clip.MediaItem;
        var oldGraphicData = clip.GraphicData;
        var oldColorHex = clip.ColorHex;

        var oldSourceStart = clip.SourceStartTime;
        var oldDuration = clip.Duration;
        var oldName = clip.Name;
        var oldThumbnail = clip.ClipThumbnailPath;
        var oldMidThumbnail = clip.MidFrameThumbnailPath;
        var oldTailThumbnail = clip.TailFrameThumbnailPath;
        var oldFilmstrip = clip.ClipFilmstripPath;
        var oldIsReversed = clip.IsReversed;
        double currentSpeed = clip.Speed > 0 ? clip.Speed : 1.0;

        var media = await ResolveOrImportMediaAsync(filePath);

        var newDuration = oldDuration;
        if (media.Type != MediaType.Image && media.Duration > TimeSpan.Zero)
        {
            // Example: a 6 s source at speed 1.5 caps the clip at 4 s, so an 8 s clip becomes 4 s
            // and a 3 s clip stays 3 s.
            var newMaxDuration = TimeSpan.FromSeconds(media.Duration.TotalSeconds / currentSpeed);
            if (newDuration > newMaxDuration)
            {
                newDuration = newMaxDuration;
            }
        }

        // Here both the Light and Blue themes pick the first colour for video and the default.
        bool isLight = ThemeManager.CurrentTheme == AppTheme.Light ||
                       ThemeManager.CurrentTheme == AppTheme.Blue;
        string newColorHex = media.Type switch
        {
            MediaType.Video => isLight ? "#64748B" : "#4A5568",
            MediaType.Image => "#2B6CB0",
            MediaType.Audio => "#22543D",
            _               => isLight ? "#64748B" : "#4A5568"
        };

        clip.MediaItem = media;
        clip.GraphicData = null;
        clip.ColorHex = newColorHex;
        clip.SourceStartTime = TimeSpan.Zero;
        clip.Duration = newDuration;
        clip.Name = media.FileName;
        clip.ClipThumbnailPath = null;
        clip.MidFrameThumbnailPath = null;
        clip.TailFrameThumbnailPath = null;
        clip.ClipFilmstripPath = null;
        // Новый медиа — сбрасываем реверс.
        clip.IsReversed = false;

        Timeline.UndoRedoService?.Record(new ReplaceClipMediaAction(
            Timeline,
            clip,
            oldMedia,
            oldSourceStart,
            oldDuration,
            oldName,
            oldThumbnail,
            oldMidThumbnail,
            oldTailThumbnail,
            oldFilmstrip,
            media,
            TimeSpan.Zero,
            newDuration,
            media.FileName,
            oldGraphicData,
            null,
            oldColorHex,
            newColorHex,
            oldIsReversed));

        if (clip.CanGenerateStartThumbnail)
        {
            _ = clip.UpdateStartThumbnailAsync();
        }
        InvalidateEffectiveVideoSource(clip.Id);
        Timeline.UpdateTimelineDuration();
        Timeline.NotifyClipModified();
        Inspector?.UpdateSelectionState();
        UpdateMediaPoolTimelineUsage();
        MarkModified();
        StatusMessage = $"Replaced clip with {media.FileName}";
    }

    /// <summary>
    /// Ending any inspector slider drag flushes at once, so the final value shows without waiting
    /// for the fallback timer.
    /// </summary>
    private void OnInspectorSliderDragEnded(System.Windows.Controls.Slider slider)
    {
        FlushPendingTransformRefresh();
    }

    /// <summary>
    /// While the timeline restores a selection, LastActiveSelectionPanel is left alone; the
    /// inspector is updated either way.
    /// </summary>
    private void OnTimelineSelectionChanged()
    {
        if (!Timeline.IsRestoringSelection)
        {
            // A selection exists if there is a SelectedClip or any clip on the current tracks has
            // IsSelected set.
            bool hasAnySelection = Timeline.SelectedClip != null || Timeline.Tracks.Any(t => t.Clips.Any(c => c.IsSelected));
            if (hasAnySelection)
            {
                LastActiveSelectionPanel = ActiveSelectionPanel.Timeline;
            }
        }
        Inspector.UpdateSelectionState();
    }

    public void OnClipTransformChanged()
    {
        MarkModified();
        // Размещение клипа меняет только ключи Space3D/маски — drift
        // структуры ловит NativeStructureSignature.
        InvalidateNativeSignature();
        // Nested expansion and hover scrub caches are dropped because a placement change can alter
        // what they hold.
        _nestedExpander.Invalidate();
        NestHoverScrubService.Invalidate();
        // Clearing every flag forces each layer signature to be recomputed on the next refresh.
        Array.Clear(_lastLayerSignatureValid, 0, _lastLayerSignatureValid.Length);

        // A null Timeline leaves selectedClips null, and control falls to the inspector-target
        // branch.
        var selectedClips = Timeline?.Tracks
            .SelectMany(t => t.Clips)
            .Where(c => c.IsSelected)
            .ToList();

        if (selectedClips != null && selectedClips.Count > 0)
        {
            foreach (var clip in selectedClips)
            {
                clip.NotifyTransformChanged();
                SyncColorAdjustmentsToPreview(clip);
            }
        }
        else
        {
            // With nothing selected, the inspector's target clip is preferred over the timeline's
            // SelectedClip.
            var clip = Inspector?.TargetClip ?? Timeline?.SelectedClip;
            if (clip != null)
            {
                clip.NotifyTransformChanged();
                SyncColorAdjustmentsToPreview(clip);
            }
        }

        // The refresh is deferred, so many calls during a drag collapse into one preview update.
        ScheduleTransformRefresh();
    }

    /// <summary>
    /// Copies the clip's colour settings onto each preview layer that shows the clip or hosts it as
    /// a nest. When the clip is bypassed, fixed defaults are written instead of the clip's values.
    /// </summary>
    public void SyncColorAdjustmentsToPreview(TimelineClip clip)
    {
        if (Preview?.VisualLayers == null) return;
        for (int i = 0; i < Preview.VisualLayers.Count; i++)
        {
            PreviewVisualLayer layer = Preview.VisualLayers[i];
            // Reference comparison: the layer either shows this clip directly or is the nest
            // hosted by it.
            if (layer.BoundClip != clip && layer.NestHost != clip) continue;
            
            bool bypassed = clip.IsColorAdjustBypassed;
            layer.Exposure = bypassed ? 0 : clip.Exposure;
            layer.Brightness = bypassed ? 0 : clip.Brightness;
            layer.Contrast = bypassed ? 0 : clip.Contrast;
            layer.Saturation = bypassed ? 0 : clip.Saturation;
            layer.Gamma = bypassed ? 0 : clip.Gamma;
            layer.Highlights = bypassed ? 0 : clip.Highlights;
            layer.Midtones = bypassed ? 0 : clip.Midtones;
            layer.Shadows = bypassed ? 0 : clip.Shadows;
            layer.Temperature = bypassed ? 0 : clip.Temperature;
            layer.Tint = bypassed ? 0 : clip.Tint;
            layer.Hue = bypassed ? 0 : clip.Hue;
            layer.Vibrance = bypassed ? 0 : clip.Vibrance;
            layer.InvertColors = !bypassed && clip.InvertColors;
            layer.Whites = bypassed ? 0 : clip.Whites;
            layer.Blacks = bypassed ? 0 : clip.Blacks;
            layer.LiftHue = bypassed ? 0 : clip.LiftHue;
            layer.LiftSat = bypassed ? 0 : clip.LiftSaturation;
            layer.LiftLum = bypassed ? 0 : clip.LiftLuminance;
            layer.GammaHue = bypassed ? 0 : clip.GammaHue;
            layer.GammaSat = bypassed ? 0 : clip.GammaSaturation;
            layer.GammaLum = bypassed ? 0 : clip.GammaLuminance;
            layer.GainHue = bypassed ? 0 : clip.GainHue;
            layer.GainSat = bypassed ? 0 : clip.GainSaturation;
            layer.GainLum = bypassed ? 0 : clip.GainLuminance;
            layer.OffsetHue = bypassed ? 0 : clip.OffsetHue;
            layer.OffsetSat = bypassed ? 0 : clip.OffsetSaturation;
            layer.OffsetLum = bypassed ? 0 : clip.OffsetLuminance;
            layer.LevelsBlackPoint = bypassed ? 0 : clip.LevelsBlackPoint;
            // Under bypass, levels take 0/1/255 and curves take 25/50/75 rather than zero.
            layer.LevelsMidpoint = bypassed ? 1 : clip.LevelsMidpoint;
            layer.LevelsWhitePoint = bypassed ? 255 : clip.LevelsWhitePoint;
            layer.LevelsOutputBlack = bypassed ? 0 : clip.LevelsOutputBlack;
            layer.LevelsOutputWhite = bypassed ? 255 : clip.LevelsOutputWhite;
            layer.ColorBalanceRed = bypassed ? 0 : clip.ColorBalanceRed;
            layer.ColorBalanceGreen = bypassed ? 0 : clip.ColorBalanceGreen;
            layer.ColorBalanceBlue = bypassed ? 0 : clip.ColorBalanceBlue;
            layer.CurvesShadows = bypassed ? 25.0 : clip.CurvesShadows;
            layer.CurvesMidtones = bypassed ? 50.0 : clip.CurvesMidtones;
            layer.CurvesHighlights = bypassed ? 75.0 : clip.CurvesHighlights;
            layer.ColorizeHue = bypassed ? 0 : clip.ColorizeHue;
            layer.ColorizeSat = bypassed ? 0 : clip.ColorizeSaturation;
            layer.ColorizeAmount = bypassed ? 0 : clip.ColorizeAmount;
            layer.Grayscale = bypassed ? 0 : clip.Grayscale;
            layer.Sepia = bypassed ? 0 : clip.Sepia;
            layer.CreativeLook = bypassed ? CreativeLookCatalog.None : clip.CreativeLook;
            layer.CreativeLookIntensity = bypassed ? 100.0 : clip.CreativeLookIntensity;
            layer.LutPath = bypassed ? null : clip.LutPath;
            // There are eight selective-colour bands, indexes 0 to 7, and a new array is built for
            // each matching layer.
            layer.SelectiveCenterHues = bypassed ? null : Enumerable.Range(0, 8).Select(k => clip.GetSelectiveCenterHue(k)).ToArray();
            layer.SelectiveHues = bypassed ? null : Enumerable.Range(0, 8).Select(k => clip.GetSelectiveHue(k)).ToArray();
            layer.SelectiveSats = bypassed ? null : Enumerable.Range(0, 8).Select(k => clip.GetSelectiveSat(k)).ToArray();
            layer.SelectiveLums = bypassed ? null : Enumerable.Range(0, 8).Select(k => clip.GetSelectiveLum(k)).ToArray();
            layer.SelectiveRanges = bypassed ? null : Enumerable.Range(0, 8).Select(k => clip.GetSelectiveRange(k)).ToArray();
            layer.SelectiveShades = bypassed ? null : Enumerable.Range(0, 8).Select(k => clip.GetSelectiveShade(k)).ToArray();
            layer.SelectiveSmooths = bypassed ? null : Enumerable.Range(0, 8).Select(k => clip.GetSelectiveSmooth(k)).ToArray();
        }
    }

    /// <summary>
    /// The pending flag says a refresh is needed. The queued flag keeps at most one Render-priority
    /// post outstanding. Example: twenty mouse moves before the next render cause one post and one
    /// flush.
    /// </summary>
    private void ScheduleTransformRefresh()
    {
        _transformRefreshPending = true;

        if (!_transformRefreshQueued)
        {
            _transformRefreshQueued = true;
            // With no application dispatcher nothing is posted, and the queued flag stays set
            // until the fallback timer or an explicit flush clears it.
            System.Windows.Application.Current?.Dispatcher?.BeginInvoke(
                DispatcherPriority.Render,
                new Action(FlushTransformRefresh));
        }

        // Schedule a low-priority fallback so a preview update happens once
        // transform interactions settle (e.g. user releases the mouse button)
        // and no further PreviewMouseMove / SliderDragDelta events arrive.
        EnsureTransformRefreshFallbackTimer();
        // The timer is started only when it is stopped, so repeated calls do not restart it. It
        // fires 250 ms after it first started, not after the latest call.
        if (_transformRefreshFallbackTimer is { IsEnabled: false })
        {
            _transformRefreshFallbackTimer.Start();
        }
    }

    /// <summary>
    /// Clears the queued flag and stops the timer first. Whichever of the post or the timer fires
    /// first does the work, and the other finds nothing pending.
    /// </summary>
    private void FlushTransformRefresh()
    {
        _transformRefreshQueued = false;
        _transformRefreshFallbackTimer?.Stop();

        if (_transformRefreshPending)
        {
            _transformRefreshPending = false;

            // Путь нативного движка: обновить размещение сегментов прямо
            // в нативном дереве при той же структуре без пересборки дерева
            // и лишнего рендера. Во всех остальных случаях — обычный путь обновления превью.
            if (!TryApplyNativePlacementOnly())
            {
                UpdatePreviewForPlayhead(Timeline.PlayheadPosition);
            }
        }
    }

    /// <summary>
    /// The timer is created lazily and only once, so the Tick handler is attached exactly once.
    /// </summary>
    private void EnsureTransformRefreshFallbackTimer()
    {
        // Background priority: the timer must not run while the user is still
        // dragging the mouse, otherwise it would coalesce with the per-move
        // Render-priority dispatcher work and defeat the throttling.
        if (_transformRefreshFallbackTimer == null)
        {
            _transformRefreshFallbackTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };

            _transformRefreshFallbackTimer.Tick += (_, _) => FlushTransformRefresh();
        }
    }

    /// <summary>
    /// Flush any pending Space3D / placement refresh synchronously, e.g. on mouse-up.
    /// Guarantees the last drag state is reflected in the preview before editing mode ends.
    /// </summary>
    public void FlushPendingTransformRefresh()
    {
        _nestedExpander.Invalidate();
        NestHoverScrubService.Invalidate();
        // Setting the pending flag forces the refresh to run even when nothing was scheduled.
        _transformRefreshPending = true;
        FlushTransformRefresh();
    }

    // ---------------------------------------------------------------------
    //  NATIVE PLACEMENT-ONLY UPDATE (REAL-TIME INSPECTOR PROPERTIES)
    // ---------------------------------------------------------------------

    /// <summary>
    /// Применяет в нативном движке лишь обновление сегментов без пересборки
    /// дерева, когда структура дерева не меняется. Во всех остальных случаях
    /// возвращает false, чтобы вызывающий код выполнил обычное обновление превью.
    /// </summary>
    private bool TryApplyNativePlacementOnly()
    {
        // The checks run in order, and any failure returns false so the caller falls back to a
        // full preview update.
        if (Preview.IsSpace3DActive)
        {
            return false;
        }
        var selected = Timeline.SelectedClip;
        if (selected is { IsSpace3D: true } or { IsAdjustmentClip: true })
        {
            return false;
        }
        if (!Preview.UseNativeEngine || !Preview.NativeEngineAvailable)
        {
            return false;
        }
        bool nativeEngineEngagedState = Preview.NativeEngineEngaged;
        if (!nativeEngineEngagedState)
        {
            return false;
        }
        if (!NativeEngageableAt(Timeline.PlayheadPosition))
        {
            return false;
        }
        // Compared with the last stored structure signature; this method never updates
        // _lastNativeSignature itself.
        string structureSignatureState = NativeStructureSignature();
        if (structureSignatureState != _lastNativeSignature)
        {
            return false; // активные клипы/параметры дрифтнули — нужен полный пересбор
        }
        string visualSignatureState = NativeVisualSignature();
        // Unchanged visuals return true without rebuilding segments, so the caller also skips
        // UpdatePreviewForPlayhead.
        if (visualSignatureState == _lastNativeVisualSignature)
        {
            return true;
        }
        _lastNativeVisualSignature = visualSignatureState;
        _lastNativeCombinedSignature = $"{structureSignatureState}|{visualSignatureState}";
        // Both signatures are stored before the segments are rebuilt and handed to the preview.
        Preview.NativeSegments = BuildNativeSegments();
        return true;
    }

    /// <summary>
    /// Raises change notifications for both undo properties so their bindings query them again.
    /// </summary>
    private void OnUndoRedoStateChanged()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
    }

    private void OnMediaDoubleClicked(MediaItem item)
    {
        AppLogger.LogInfo($"Double-clicked media '{item.FileName}'. Tracks before: {Timeline.Tracks.Count}, Playhead: {Timeline.PlayheadPosition}", "MainViewModel");
        var playhead = Timeline.PlayheadPosition;
        
        // Adds the clip at the playhead, passing -1 as the track index. On success the playhead
        // jumps to the clip's end, so the next double-click places a clip right after it.
        var addedClip = Timeline.AddClip(item, -1, playhead, true);

        if (addedClip != null)
        {
            Timeline.SetPlayhead(addedClip.EndTime);
            StatusMessage = $"Added {item.FileName} to Timeline";
            UpdatePreviewForPlayhead(Timeline.PlayheadPosition);
            AppLogger.LogInfo($"Added clip '{addedClip.Name}' to new track {addedClip.TrackIndex}", "MainViewModel");
        }
        else
        {
            AppLogger.LogInfo($"Double-click on '{item.FileName}' did not create a timeline clip", "MainViewModel");
        }
    }

    /// <summary>
    /// All items are added from the playhead in one call. The playhead then moves to the end of the
    /// last clip returned.
    /// </summary>
    private void OnMediaSelectionAddRequested(IReadOnlyList<MediaItem> items)
    {
        if (items == null || items.Count == 0) return;

        AppLogger.LogInfo($"Adding {items.Count} items to timeline sequentially.", "MainViewModel");

        var addedClips = Timeline.AddClips(items, -1, Timeline.PlayheadPosition);

        if (addedClips.Count > 0)
        {
            Timeline.SetPlayhead(addedClips.Last().EndTime);
            // Example: three items with two clips added give "Added 2 items to Timeline"; exactly
            // one clip uses the first item's name.
            StatusMessage = addedClips.Count == 1
                ? $"Added {items[0].FileName} to Timeline"
                : $"Added {addedClips.Count} items to Timeline";
            UpdatePreviewForPlayhead(Timeline.PlayheadPosition);
        }
        else
        {
            StatusMessage = "Failed to add selected items to timeline.";
        }
    }
}
