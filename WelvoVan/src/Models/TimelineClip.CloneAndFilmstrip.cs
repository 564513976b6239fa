/*
 * Duplicates a timeline clip, builds its still images (start frame, filmstrip, mid and tail
 * frames), and keeps derived properties in step when related values change. Clone copies the
 * clip's settings into a new clip with its own Id and copies nested graphic data, keyframe tracks,
 * child ids and effects. The start frame is built first, then either a filmstrip or mid and tail
 * frames, depending on the clip's strip mode. Filmstrip builds run one at a time across every
 * clip, and a generation counter plus Duration and SourceStartTime snapshots drop results that are
 * out of date. The change hooks manage the media item subscription and raise notifications for
 * computed properties.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Converters;
using System.Threading;
using System.Threading.Tasks;
using WelvoVan.Services;

namespace WelvoVan.Models
{
    public partial class TimelineClip : ObservableObject, IDisposable
    {
        /// <summary>
        /// Static with a count of one, so at most one filmstrip build runs at a time across all
        /// clips. Calls that are waiting queue here.
        /// </summary>
        private static readonly SemaphoreSlim _filmstripGenerationSemaphore = new(1, 1);
        public static readonly TimeSpan ProbingPlaceholderDuration = TimeSpan.FromSeconds(5);
        private static bool _filmstripDiggedOut = true;
        // Zoom and picture height of the last strip the timeline asked for; calls without them reuse these.
        private double _filmstripPixelsPerSecond = 50, _filmstripClipHeight = 35;

        /// <summary>
        /// Returns a new clip with a fresh Id that shares this clip's MediaItem reference.
        /// GraphicData, the keyframe tracks, ChildLayerIds and Effects are copied through their own
        /// Clone or a new collection, so edits to the copy do not reach back into this clip.
        /// </summary>
        public TimelineClip Clone()
        {
            // Setting properties in the initializer runs their change hooks. This is why the order
            // matters. FadeInDuration is set before FadeInTransition, so if the hook switches a
            // None transition to Crossfade, the copied transition replaces it right after.
            // Likewise, OnMediaItemChanged may set SourceRotation from the media, and the
            // SourceRotation line further down puts back this clip's value.
            var clone = new TimelineClip
            {
                Id = Guid.NewGuid(),
                MediaItem = this.MediaItem,
                TrackIndex = this.TrackIndex,
                StartTime = this.StartTime,
                Duration = this.Duration,
                SourceStartTime = this.SourceStartTime,
                Name = this.Name,
                ColorHex = this.ColorHex,
                IsSplitHead = this.IsSplitHead,
                IsSplitTail = this.IsSplitTail,
                PositionX = this.PositionX,
                PositionY = this.PositionY,
                CenterPointX = this.CenterPointX,
                CenterPointY = this.CenterPointY,
                IsUniformScale = this.IsUniformScale,
                Scale = this.Scale,
                ScaleX = this.ScaleX,
                ScaleY = this.ScaleY,
                IsCropBeforeTransform = this.IsCropBeforeTransform,
                Rotation = this.Rotation,
                RotationX = this.RotationX,
                RotationY = this.RotationY,
                RotationZ = this.RotationZ,
                PositionZ = this.PositionZ,
                ScaleZ = this.ScaleZ,
                SourceRotation = this.SourceRotation,
                Opacity = this.Opacity,
                BlendMode = this.BlendMode,
                IsFlippedHorizontally = this.IsFlippedHorizontally,
                IsFlippedVertically = this.IsFlippedVertically,
                IsFittedToProject = this.IsFittedToProject,
                IsLocked = this.IsLocked,
                Speed = this.Speed,
                IsReversed = this.IsReversed,
                FadeInDuration = this.FadeInDuration,
                FadeOutDuration = this.FadeOutDuration,
                FadeInTransition = this.FadeInTransition,
                FadeOutTransition = this.FadeOutTransition,
                HeadCrossfadeTransition = this.HeadCrossfadeTransition,
                TailCrossfadeTransition = this.TailCrossfadeTransition,
                FadeInEasing = this.FadeInEasing,
                FadeOutEasing = this.FadeOutEasing,
                HeadCrossfadeEasing = this.HeadCrossfadeEasing,
                TailCrossfadeEasing = this.TailCrossfadeEasing,
                Volume = this.Volume,
                Pan = this.Pan,
                IsVideoMuted = this.IsVideoMuted,
                IsAudioMuted = this.IsAudioMuted,
                ZIndex = this.ZIndex,
                GraphicData = this.GraphicData?.Clone(),
                Filter = this.Filter,
                Exposure = this.Exposure,
                Brightness = this.Brightness,
                Contrast = this.Contrast,
                Saturation = this.Saturation,
                Gamma = this.Gamma,
                Highlights = this.Highlights,
                Midtones = this.Midtones,
                Shadows = this.Shadows,
                Hue = this.Hue,
                Temperature = this.Temperature,
                Tint = this.Tint,
                Vibrance = this.Vibrance,
                InvertColors = this.InvertColors,
                Whites = this.Whites,
                Blacks = this.Blacks,
                LiftHue = this.LiftHue,
                LiftSaturation = this.LiftSaturation,
                LiftLuminance = this.LiftLuminance,
                GammaHue = this.GammaHue,
                GammaSaturation = this.GammaSaturation,
                GammaLuminance = this.GammaLuminance,
                GainHue = this.GainHue,
                GainSaturation = this.GainSaturation,
                GainLuminance = this.GainLuminance,
                OffsetHue = this.OffsetHue,
                OffsetSaturation = this.OffsetSaturation,
                OffsetLuminance = this.OffsetLuminance,
                LevelsBlackPoint = this.LevelsBlackPoint,
                LevelsMidpoint = this.LevelsMidpoint,
                LevelsWhitePoint = this.LevelsWhitePoint,
                LevelsOutputBlack = this.LevelsOutputBlack,
                LevelsOutputWhite = this.LevelsOutputWhite,
                ColorBalanceRed = this.ColorBalanceRed,
                ColorBalanceGreen = this.ColorBalanceGreen,
                ColorBalanceBlue = this.ColorBalanceBlue,
                CurvesShadows = this.CurvesShadows,
                CurvesMidtones = this.CurvesMidtones,
                CurvesHighlights = this.CurvesHighlights,
                ColorizeHue = this.ColorizeHue,
                ColorizeSaturation = this.ColorizeSaturation,
                ColorizeAmount = this.ColorizeAmount,
                Grayscale = this.Grayscale,
                Sepia = this.Sepia,
                CreativeLook = this.CreativeLook,
                CreativeLookIntensity = this.CreativeLookIntensity,
                IsColorAdjustBypassed = this.IsColorAdjustBypassed,
                IsTransformBypassed = this.IsTransformBypassed,
                GroupId = this.GroupId,
                ClipThumbnailPath = this.ClipThumbnailPath,
                ClipFilmstripPath = this.ClipFilmstripPath,
                MidFrameThumbnailPath = this.MidFrameThumbnailPath,
                TailFrameThumbnailPath = this.TailFrameThumbnailPath,
                LutPath = this.LutPath,
                Is3DTransformBeforeMask = this.Is3DTransformBeforeMask,
                IsAdjustmentClip = this.IsAdjustmentClip,
                IsMotionKeysFrozen = this.IsMotionKeysFrozen,
                ModifiesClipId = this.ModifiesClipId,
                MotionTrack = this.MotionTrack?.Clone(),
                DeformTrack = this.DeformTrack?.Clone(),
                CropTrack = this.CropTrack?.Clone(),
                CameraTrack = this.CameraTrack?.Clone(),
                Space3DTrack = this.Space3DTrack?.Clone(),
                CropLeft = this.CropLeft,
                CropTop = this.CropTop,
                CropRight = this.CropRight,
                CropBottom = this.CropBottom,
                CropCornerRadius = this.CropCornerRadius,
                CropRotation = this.CropRotation,
                CropFeather = this.CropFeather,
                IsSpace3D = this.IsSpace3D,
                Space3DDepth = this.Space3DDepth,
                Space3DDepthRangeLimit = this.Space3DDepthRangeLimit,
                PositionXRangeLimit = this.PositionXRangeLimit,
                PositionYRangeLimit = this.PositionYRangeLimit,
                ScaleRangeLimit = this.ScaleRangeLimit,
                ScaleXRangeLimit = this.ScaleXRangeLimit,
                ScaleYRangeLimit = this.ScaleYRangeLimit,
                RotationRangeLimit = this.RotationRangeLimit,
                ScaleZRangeLimit = this.ScaleZRangeLimit,
                RotationXRangeLimit = this.RotationXRangeLimit,
                RotationYRangeLimit = this.RotationYRangeLimit,
                RotationZRangeLimit = this.RotationZRangeLimit,
                Space3DScale = this.Space3DScale,
                Space3DScaleRangeLimit = this.Space3DScaleRangeLimit,
                Space3DPosX = this.Space3DPosX,
                Space3DPosXRangeLimit = this.Space3DPosXRangeLimit,
                Space3DPosY = this.Space3DPosY,
                Space3DPosYRangeLimit = this.Space3DPosYRangeLimit,
                Space3DPosZ = this.Space3DPosZ,
                Space3DPosZRangeLimit = this.Space3DPosZRangeLimit,
                Space3DRotationX = this.Space3DRotationX,
                Space3DRotationXRangeLimit = this.Space3DRotationXRangeLimit,
                Space3DRotationY = this.Space3DRotationY,
                Space3DRotationYRangeLimit = this.Space3DRotationYRangeLimit,
                Space3DRotationZ = this.Space3DRotationZ,
                Space3DRotationZRangeLimit = this.Space3DRotationZRangeLimit,
                CameraPosX = this.CameraPosX,
                CameraPosXRangeLimit = this.CameraPosXRangeLimit,
                CameraPosY = this.CameraPosY,
                CameraPosYRangeLimit = this.CameraPosYRangeLimit,
                CameraPosZ = this.CameraPosZ,
                CameraPosZRangeLimit = this.CameraPosZRangeLimit,
                CameraPitch = this.CameraPitch,
                CameraPitchRangeLimit = this.CameraPitchRangeLimit,
                CameraYaw = this.CameraYaw,
                CameraYawRangeLimit = this.CameraYawRangeLimit,
                CameraRoll = this.CameraRoll,
                CameraRollRangeLimit = this.CameraRollRangeLimit,
                ScenePitch = this.ScenePitch,
                ScenePitchRangeLimit = this.ScenePitchRangeLimit,
                SceneYaw = this.SceneYaw,
                SceneYawRangeLimit = this.SceneYawRangeLimit,
                SceneRoll = this.SceneRoll,
                SceneRollRangeLimit = this.SceneRollRangeLimit,
                CameraAnchorPoint = this.CameraAnchorPoint,
                CameraFov = this.CameraFov,
                CameraFocalLength = this.CameraFocalLength,
                CameraAutoCenter = this.CameraAutoCenter,
                CameraDofEnabled = this.CameraDofEnabled,
                CameraFocusDistance = this.CameraFocusDistance,
                CameraBlurAmount = this.CameraBlurAmount,
                CameraApertureChangeBlur = this.CameraApertureChangeBlur,
                CameraApertureChangeLight = this.CameraApertureChangeLight,
                IsFocusOnTargetObject = this.IsFocusOnTargetObject,
                CameraFocusTargetId = this.CameraFocusTargetId,
                Space3DGroupColor = this.Space3DGroupColor,
                MotionPresetName = this.MotionPresetName,
                Space3DParentId = this.Space3DParentId
            };

            // The copy gets its own collection of ids. If this clip's list is null, the copy keeps
            // whatever list it was built with.
            if (this.ChildLayerIds != null)
            {
                clone.ChildLayerIds = new ObservableCollection<Guid>(this.ChildLayerIds);
            }

            // Selective color settings are stored per band through getter and setter pairs, with
            // eight bands indexed 0 to 7.
            for (int i = 0; i < 8; i++)
            {
                clone.SetSelectiveHue(i, this.GetSelectiveHue(i));
                clone.SetSelectiveSat(i, this.GetSelectiveSat(i));
                clone.SetSelectiveLum(i, this.GetSelectiveLum(i));
                clone.SetSelectiveRange(i, this.GetSelectiveRange(i));
                clone.SetSelectiveShade(i, this.GetSelectiveShade(i));
                clone.SetSelectiveSmooth(i, this.GetSelectiveSmooth(i));
            }

            // The new clip's Effects collection is used directly, so it must already exist after
            // construction. It is cleared before each effect is added, so only this clip's effects
            // end up in it.
            if (this.Effects != null)
            {
                clone.Effects.Clear();
                foreach (var effect in this.Effects)
                {
                    var clonedEffect = effect.Clone();
                    // Each copied effect gets a new string Id, so effects on the copy can be told
                    // apart from the originals.
                    clonedEffect.Id = Guid.NewGuid().ToString();
                    clone.Effects.Add(clonedEffect);
                }
            }

            // This pass also copies each band's center hue along with the other six values.
            for (int i = 0; i < 8; i++)
            {
                clone.SetSelectiveCenterHue(i, this.GetSelectiveCenterHue(i));
                clone.SetSelectiveHue(i, this.GetSelectiveHue(i));
                clone.SetSelectiveSat(i, this.GetSelectiveSat(i));
                clone.SetSelectiveLum(i, this.GetSelectiveLum(i));
                clone.SetSelectiveRange(i, this.GetSelectiveRange(i));
                clone.SetSelectiveShade(i, this.GetSelectiveShade(i));
                clone.SetSelectiveSmooth(i, this.GetSelectiveSmooth(i));
            }

            return clone;
        }

        /// <summary>
        /// Fills in only the mid and tail frame paths that are still empty, so paths already built
        /// are kept. If a result comes back empty, the next call tries again.
        /// </summary>
        public async Task EnsureMidAndTailThumbnailsAsync()
        {
            // Clips that cannot produce a start frame get no mid or tail frames either.
            if (!CanGenerateStartThumbnail)
            {
                return;
            }

            // A null MediaItem yields a null path and returns here, which makes MediaItem non-null
            // for the extraction calls below.
            string? sourcePath = MediaItem?.EffectiveVideoSourcePath;
            if (string.IsNullOrEmpty(sourcePath))
            {
                return;
            }

            try
            {
                if (string.IsNullOrEmpty(MidFrameThumbnailPath))
                {
                    // The midpoint of the source window the clip plays. Speed is treated as at
                    // least 0.01. Example: SourceStartTime 10 s, Duration 4 s, Speed 2 gives 10 +
                    // 4·2/2 = 14 s.
                    TimeSpan midTime = SourceStartTime + TimeSpan.FromSeconds(Duration.TotalSeconds * Math.Max(Speed, 0.01) / 2);
                    MidFrameThumbnailPath = await FFmpegService.ExtractFrameThumbnailForClipAsync(sourcePath, midTime, MediaItem!.Type);
                }

                if (string.IsNullOrEmpty(TailFrameThumbnailPath))
                {
                    // Steps back 0.1 s from the end of the window so the frame falls inside it,
                    // with 0 as the lowest offset. Using the same example: 4·2 − 0.1 = 7.9, so the
                    // tail frame is taken at 17.9 s.
                    double tailOffset = Math.Max(0, Duration.TotalSeconds * Math.Max(Speed, 0.01) - 0.1);
                    TimeSpan tailTime = SourceStartTime + TimeSpan.FromSeconds(tailOffset);
                    TailFrameThumbnailPath = await FFmpegService.ExtractFrameThumbnailForClipAsync(sourcePath, tailTime, MediaItem!.Type);
                }
            }
            catch
            {
            }
        }

        /// <summary>Rebuilds the clip's stills after its source window moved: start frame, then the strip
        /// or the mid/tail frames of the current mode. No transition video cache is kept on the clip, so
        /// there is nothing outbound to invalidate.</summary>
        public Task RegenerateStillsAsync(bool invalidateOutboundTransitionVideoCaches = false, bool emitDiagnostics = false) =>
            UpdateThumbnailTrackAsync(this, requestStart: true, requestMidTail: true);

        /// <summary>
        /// Refreshes the stills one after another. The start frame comes first if asked for, then
        /// the filmstrip when filmstrips are enabled and the mode is Filmstrip, then the mid and
        /// tail frames when the mode is HeadMidTail. Nothing runs for a clip that cannot produce a
        /// start frame.
        /// </summary>
        private static async Task UpdateThumbnailTrackAsync(TimelineClip clip, bool requestStart, bool requestMidTail)
        {
            if (clip.CanGenerateStartThumbnail)
            {
                if (requestStart)
                {
                    await clip.UpdateStartThumbnailAsync();
                }

                if (EnableFilmstripGeneration && clip._thumbnailStripMode == TimelineThumbnailMode.Filmstrip)
                {
                    await clip.UpdateFilmstripAsync();
                }

                if (requestMidTail && clip._thumbnailStripMode == TimelineThumbnailMode.HeadMidTail)
                {
                    await clip.EnsureMidAndTailThumbnailsAsync();
                }
            }
        }

        internal async Task UpdateFilmstripAsync(double pixelsPerSecondOverride = 0, double clipHeightOverride = 0)
        {
            if (CanGenerateStartThumbnail)
            {
                // With filmstrips turned off, any existing strip path is cleared so the view stops
                // showing it.
                if (!EnableFilmstripGeneration)
                {
                    if (!string.IsNullOrEmpty(ClipFilmstripPath))
                    {
                        ClipFilmstripPath = null;
                    }
                    return;
                }

                // Each call takes a new generation number. A later call makes this one stale, and
                // the checks after the wait and after the build look for that.
                int generationId = ++_filmstripGenerationId;
                // Snapshots of the source window. The result is applied only if the clip still has
                // this window when the build finishes.
                TimeSpan sourceStartTime = SourceStartTime;
                TimeSpan durationSnapshot = Duration;
                double ar = AspectRatio;
                // The strip spans the source the clip plays: 4 s at speed 2 cover 8 s of source.
                TimeSpan sourceSpan = durationSnapshot * Math.Max(Speed, 0.01);
                string? sourcePath = MediaItem?.EffectiveVideoSourcePath;

                if (string.IsNullOrEmpty(sourcePath))
                {
                    return;
                }

                // A positive override is stored and used for later calls that pass 0. Zero or a
                // negative value reuses the stored zoom.
                double pps = pixelsPerSecondOverride > 0 ? _filmstripPixelsPerSecond = pixelsPerSecondOverride : _filmstripPixelsPerSecond;
                // The on-screen width of the clip in pixels. For example, 4 s at 50 px/s gives 200
                // px.
                double tileWidth = durationSnapshot.TotalSeconds * pps;
                double clipHeight = clipHeightOverride > 0 ? _filmstripClipHeight = clipHeightOverride : _filmstripClipHeight;
                // Each tile is as wide as the picture height times the aspect ratio, and never
                // less than 10 px. For example, 35 px at 16:9 is about 62.2 px.
                double thumbWidth = Math.Max(10, clipHeight * ar);
                // Enough tiles to cover the width, limited to between 1 and 140. Using the example
                // values: ceil(200 / 62.2) = 4 columns.
                int columns = (int)Math.Ceiling(tileWidth / thumbWidth);
                columns = Math.Clamp(columns, 1, 140);

                // Clips narrower than 50 px, such as 0.8 s at 50 px/s (40 px), drop the strip and
                // rely on the start frame, but only when a start frame already exists.
                if (tileWidth < 50 && !string.IsNullOrEmpty(StartFrameThumbnailPath))
                {
                    ClipFilmstripPath = null;
                    return;
                }

                // The cache name is built from the quantized column count. If the clip already
                // points at that file and it exists on disk, no new build is needed.
                string potentialCacheName = FFmpegService.GetFilmstripCachePath(sourcePath, sourceStartTime, sourceSpan, FFmpegService.QuantizeFilmstripColumns(columns), ar);
                if (potentialCacheName != null && ClipFilmstripPath == potentialCacheName && System.IO.File.Exists(potentialCacheName))
                {
                    // Already assigned and exists on disk, nothing to do
                    return;
                }

                string? generatedPath = null;
                // Waiting here queues this call behind builds for any clip.
                await _filmstripGenerationSemaphore.WaitAsync();
                try
                {
                    // A newer call was made while this one waited, so it leaves without building.
                    // The finally block still releases the semaphore.
                    if (generationId != _filmstripGenerationId) return;

                    try
                    {
                        // A thrown exception leaves generatedPath null, and then the current strip
                        // path is kept.
                        generatedPath = await FFmpegService.GenerateFilmstripForClipAsync(sourcePath, sourceStartTime, sourceSpan, columns, ar);
                    }
                    catch { }
                }
                finally
                {
                    // Released on every path out of the try, including the early return, so later
                    // builds are not blocked.
                    _filmstripGenerationSemaphore.Release();
                }

                // The new strip is applied only if no newer call was made and the clip was not
                // trimmed or moved in its source while the build ran.
                if (generationId == _filmstripGenerationId && SourceStartTime == sourceStartTime && Duration == durationSnapshot)
                {
                    if (generatedPath != null)
                    {
                        ClipFilmstripPath = generatedPath;
                    }
                }
            }
        }

        /// <summary>
        /// Unsubscribes from the outgoing media item before it is replaced. Otherwise its events
        /// would keep reaching this clip, and the subscription would keep the clip referenced.
        /// </summary>
        partial void OnMediaItemChanging(MediaItem? value)
        {
            if (MediaItem != null) MediaItem.PropertyChanged -= OnMediaItemPropertyChanged;
        }

        /// <summary>
        /// For a non-null item, this saves its duration, subscribes to its changes, and raises
        /// notifications for properties computed from the media. A null item raises nothing.
        /// </summary>
        partial void OnMediaItemChanged(MediaItem? value)
        {
            if (value != null)
            {
                mediaItemDurationSnapshot = value.Duration;
                value.PropertyChanged += OnMediaItemPropertyChanged;

                // Media with zero rotation leaves the clip's current SourceRotation as it is.
                if (value.Rotation != 0)
                {
                    SourceRotation = value.Rotation;
                }
                OnPropertyChanged(nameof(SourceStartFrame));
                OnPropertyChanged(nameof(BackgroundColor));
                OnPropertyChanged(nameof(AspectRatio));
                OnPropertyChanged(nameof(HasBorder));
                OnPropertyChanged(nameof(HasShadow));
                OnPropertyChanged(nameof(BorderThickness));
                OnPropertyChanged(nameof(EffectiveFilmstripThumbnailPath));
                // The waveform is rebuilt for the new media item.
                RefreshWaveform();
            }
        }

        /// <summary>
        /// A positive fade-in paired with the None transition switches to Crossfade, so the fade
        /// has an effect. The name is compared without regard to case. A zero duration leaves the
        /// transition unchanged.
        /// </summary>
        partial void OnFadeInDurationChanged(TimeSpan value)
        {
            if (value > TimeSpan.Zero && string.Equals(FadeInTransition, TimelineTransition.None, StringComparison.OrdinalIgnoreCase))
            {
                FadeInTransition = TimelineTransition.Crossfade;
            }
        }

        /// <summary>
        /// Same rule as the fade-in: a positive fade-out paired with None switches to Crossfade.
        /// </summary>
        partial void OnFadeOutDurationChanged(TimeSpan value)
        {
            if (value > TimeSpan.Zero && string.Equals(FadeOutTransition, TimelineTransition.None, StringComparison.OrdinalIgnoreCase))
            {
                FadeOutTransition = TimelineTransition.Crossfade;
            }
        }

        /// <summary>
        /// Raises change notifications for SourceRotation and AspectRatio when a motion track is
        /// attached.
        /// </summary>
        private void OnMotionTrackAttached(MotionKeyframeTrack? value)
        {
            OnPropertyChanged(nameof(SourceRotation));
            OnPropertyChanged(nameof(AspectRatio));
        }

        /// <summary>
        /// Raises every graphic-derived property at once, because a new GraphicClipData object may
        /// differ in all of them.
        /// </summary>
        private void OnGraphicDataAttached(GraphicClipData? value)
        {
            OnPropertyChanged(nameof(GraphicTitle));
            OnPropertyChanged(nameof(IsGraphicContentLeft));
            OnPropertyChanged(nameof(IsGraphicContentRight));
            OnPropertyChanged(nameof(IsGraphicContentCenter));
            OnPropertyChanged(nameof(HasBorder));
            OnPropertyChanged(nameof(BorderThickness));
            OnPropertyChanged(nameof(BorderColor));
            OnPropertyChanged(nameof(HasShadow));
        }

        /// <summary>
        /// Maps a GraphicClipData change to the clip properties that depend on it. Each match
        /// returns after raising its notifications, and property names not listed here raise
        /// nothing.
        /// </summary>
        private void GraphicData_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(GraphicClipData.TextContent) || e.PropertyName == nameof(GraphicClipData.Kind))
            {
                OnPropertyChanged(nameof(GraphicTitle));
                return;
            }

            // A change of text alignment can flip all three alignment flags, so all three are
            // raised.
            if (e.PropertyName == nameof(GraphicClipData.TextAlignment))
            {
                OnPropertyChanged(nameof(IsGraphicContentLeft));
                OnPropertyChanged(nameof(IsGraphicContentRight));
                OnPropertyChanged(nameof(IsGraphicContentCenter));
                return;
            }

            // A change of fill color raises BorderColor and HasShadow.
            if (e.PropertyName == nameof(GraphicClipData.FillColorHex))
            {
                OnPropertyChanged(nameof(BorderColor));
                OnPropertyChanged(nameof(HasShadow));
            }
        }
    }
}
