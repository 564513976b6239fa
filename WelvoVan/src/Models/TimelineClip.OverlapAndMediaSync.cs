using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Services;

namespace WelvoVan.Models
{
    public partial class TimelineClip : ObservableObject, IDisposable
    {
        [ObservableProperty]
        private bool _hasOverlap;

        [ObservableProperty]
        private TimeSpan _overlapStart;

        [ObservableProperty]
        private TimeSpan _overlapEnd;

        /// <summary>
        /// FLEX-style head-overlap zone on this clip when it is the current clip and
        /// the PREVIOUS clip overlaps into our StartTime. Zero duration when absent.
        /// </summary>
        [ObservableProperty]
        private TimeSpan _headOverlapStart;

        [ObservableProperty]
        private TimeSpan _headOverlapEnd;

        /// <summary>
        /// FLEX-style tail-overlap zone on this clip when it is the current clip and
        /// the NEXT clip overlaps into our EndTime. Zero duration when absent.
        /// </summary>
        [ObservableProperty]
        private TimeSpan _tailOverlapStart;

        [ObservableProperty]
        private TimeSpan _tailOverlapEnd;

        /// <summary>Which active overlap edge(s) render crossfade UI for this (lower / current) clip.</summary>
        [ObservableProperty]
        private OverlapEdge _crossfadeEdge;

        /// <summary>FLEX-authored pin: UI-only overrides until drag / clear.</summary>
        [ObservableProperty]
        private OverlapEdge _crossfadeEdgePinned;

        /// <summary>UI opacity for the partner head overlay strip (this clip alpha only).</summary>
        [ObservableProperty]
        private double _crossfadeHeadPartnerOpacity = 1;

        /// <summary>UI opacity for the partner tail overlay strip (this clip alpha only).</summary>
        [ObservableProperty]
        private double _crossfadeTailPartnerOpacity = 1;

        [ObservableProperty]
        private bool _isTransformBypassed;

        /// <summary>
        /// Fires when the backing <see cref="MediaItem"/> finishes probing and reports a
        /// different duration than the placement was dropped with.
        /// </summary>
        public event Action? MediaItemDurationSynced;

        public void ResetSelectiveColors()
        {
            // The arrays are changed in place and the property references stay the same. The
            // changing and changed events therefore bracket the whole write, so bindings re-read
            // every slot.
            OnPropertyChanging(nameof(SelectiveHueCenters));
            OnPropertyChanging(nameof(SelectiveHueWidths));
            OnPropertyChanging(nameof(SelectiveHueSoftness));
            OnPropertyChanging(nameof(SelectiveSaturations));
            OnPropertyChanging(nameof(SelectiveLuminances));
            OnPropertyChanging(nameof(SelectiveOpacities));

            // There are eight hue bands. The loop indexes all backing arrays up to 8, so each
            // array must hold at least eight slots.
            double[] defaultCenters = { 0, 30, 60, 120, 180, 240, 280, 320 };
            for (int i = 0; i < 8; i++)
            {
                _selectiveCenterHues[i] = defaultCenters[i];
                _selectiveHues[i] = 0.0;
                _selectiveSats[i] = 0.0;
                _selectiveLums[i] = 0.0;
                _selectiveRanges[i] = 50.0;
                _selectiveShades[i] = 100.0;
                _selectiveSmooths[i] = 50.0;
            }

            OnPropertyChanged(nameof(SelectiveHueCenters));
            OnPropertyChanged(nameof(SelectiveHueWidths));
            OnPropertyChanged(nameof(SelectiveHueSoftness));
            OnPropertyChanged(nameof(SelectiveSaturations));
            OnPropertyChanged(nameof(SelectiveLuminances));
            OnPropertyChanged(nameof(SelectiveOpacities));
            // SelectiveHslActive depends on the arrays, so it is raised after they are rewritten.
            OnPropertyChanged(nameof(SelectiveHslActive));
        }

        public void Dispose()
        {
            // Dispose is idempotent, and a second call does nothing.
            if (_disposed) return;
            _disposed = true;

            if (MediaItem != null)
            {
                // Unsubscribing stops MediaItem, which can outlive the clip, from calling back
                // into a disposed clip.
                MediaItem.PropertyChanged -= OnMediaItemPropertyChanged;
            }

            Effects?.Clear();
        }

        /// <summary>
        /// Drop cached filmstrip / header thumbnail paths (per-pixel alpha) and reload them.
        /// </summary>
        public void InvalidateAlphaThumbnails()
        {
            // Thumbnail failures are logged rather than thrown, because this method also runs from
            // a property-change handler.
            try
            {
                // Each file is deleted before its path is nulled, so the regeneration that follows
                // cannot reuse the cached opaque image.
                TryDeleteThumbnail(ClipFilmstripPath);
                ClipFilmstripPath = null;
                // The media item's own thumbnail is shared with the pool, and an image clip's
                // thumbnail is the image (or its proxy) itself: neither is the clip's to delete.
                if (MediaItem?.Type != MediaType.Image && ClipThumbnailPath != MediaItem?.ThumbnailPath) TryDeleteThumbnail(ClipThumbnailPath);
                ClipThumbnailPath = null;
                UpdateStartThumbnailAsync();
                UpdateFilmstripAsync(0, 0);
            }
            catch (Exception ex)
            {
                AppLogger.LogWarning("[TimelineClip.InvalidateAlphaThumbnails] " + ex.Message);
            }
        }

        private static void TryDeleteThumbnail(string? path)
        {
            if (string.IsNullOrEmpty(path)) return;
            // Delete errors are ignored. A locked or missing file only leaves an orphan on disk.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        private void OnMediaItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only events from a MediaItem sender are handled. The mi variable provides current
            // state for the checks below.
            if (sender is not MediaItem mi)
                return;

            switch (e.PropertyName)
            {
                case nameof(MediaItem.ProxyProgress):
                case nameof(MediaItem.IsProxyActive):
                case nameof(MediaItem.IsProxyGenerating):
                    OnPropertyChanged(nameof(IsProxyGenerating));
                    OnPropertyChanged(nameof(IsProxyActive));
                    OnPropertyChanged(nameof(IsProxyChipVisible));
                    OnPropertyChanged(nameof(DisplaySource));
                    OnPropertyChanged(nameof(ShowAlphaChecker));
                    OnPropertyChanged(nameof(ShowChromaKeyChecker));
                    // Thumbnails are rebuilt only once a proxy is active and finished, not on
                    // every progress tick.
                    if (mi.IsProxyActive && !mi.IsProxyGenerating)
                    {
                        UpdateStartThumbnailAsync();
                        UpdateFilmstripAsync(0, 0);
                    }
                    break;
                case nameof(MediaItem.HasChromaKey):
                case nameof(MediaItem.ChromaKeyColor):
                case nameof(MediaItem.ChromaKeySpillSuppression):
                case nameof(MediaItem.ChromaKeyEdgeSoftness):
                    OnPropertyChanged(nameof(ShowAlphaChecker));
                    OnPropertyChanged(nameof(ShowChromaKeyChecker));
                    OnPropertyChanged(nameof(HasChromaKey));
                    OnPropertyChanged(nameof(DisplaySource));
                    OnPropertyChanged(nameof(ChromaKeyColor));
                    break;
                case nameof(MediaItem.HasAlpha):
                case nameof(MediaItem.PixelFormat):
                    OnPropertyChanged(nameof(HasTransparency));
                    OnPropertyChanged(nameof(ShowAlphaChecker));
                    OnPropertyChanged(nameof(ShowChromaKeyChecker));
                    // HasAlpha may be set by a background probe after the initial thumbnail
                    // was already generated — without this invalidation the old opaque
                    // thumbnail stays cached.
                    if (mi.HasAlpha)
                    {
                        InvalidateAlphaThumbnails();
                    }
                    break;
                case nameof(MediaItem.FilePath):
                case nameof(MediaItem.FileName):
                    OnPropertyChanged(nameof(FileDisplayName));
                    OnPropertyChanged(nameof(DisplayClipName));
                    break;
                case nameof(MediaItem.Duration):
                    // A duration change may resize the clip. See
                    // SyncTimelineDurationFromMediaItem.
                    SyncTimelineDurationFromMediaItem(mi);
                    break;
                case nameof(MediaItem.Type):
                case nameof(MediaItem.HasAudioStream):
                case nameof(MediaItem.HasVideoStream):
                    // A change of media kind changes which visuals and fades apply.
                    // NotifyMediaKindChanged raises all of them together.
                    NotifyMediaKindChanged();
                    break;
                case nameof(MediaItem.WaveformPath):
                    OnPropertyChanged(nameof(WaveformPath));
                    OnPropertyChanged(nameof(WaveformImagePath));
                    break;
                case nameof(MediaItem.WaveformImagePath):
                    OnPropertyChanged(nameof(WaveformImagePath));
                    break;
                case nameof(MediaItem.WaveformData):
                    OnPropertyChanged(nameof(WaveformData));
                    break;
                case nameof(MediaItem.Rotation):
                    // A new source rotation can swap width and height, so AspectRatio is raised
                    // too.
                    SourceRotation = mi.Rotation;
                    OnPropertyChanged(nameof(AspectRatio));
                    break;
                case nameof(MediaItem.Width):
                case nameof(MediaItem.Height):
                case nameof(MediaItem.AspectRatio):
                    OnPropertyChanged(nameof(AspectRatio));
                    break;
            }
        }

        private void NotifyMediaKindChanged()
        {
            OnPropertyChanged(nameof(IsVideo));
            OnPropertyChanged(nameof(IsAudio));
            OnPropertyChanged(nameof(IsImage));
            OnPropertyChanged(nameof(HasAudio));
            OnPropertyChanged(nameof(HasVideo));
            OnPropertyChanged(nameof(FilmstripVisibility));
            OnPropertyChanged(nameof(HideFilmstrip));
            OnPropertyChanged(nameof(IsLetterboxStock));
            OnPropertyChanged(nameof(WaveformVisibility));
            OnPropertyChanged(nameof(AudioFadeVisibility));
            OnPropertyChanged(nameof(DisplaySource));
            OnPropertyChanged(nameof(DisplayRotation));
            OnPropertyChanged(nameof(VideoFadeIn));
            OnPropertyChanged(nameof(VideoFadeOut));
            OnPropertyChanged(nameof(AudioFadeIn));
        }

        /// <summary>
        /// A probed duration only overwrites Duration when the user has not trimmed the clip. That
        /// means Duration is zero or less, still equals ProbingPlaceholderDuration, still equals
        /// the last probed value, or no probe has been recorded yet. Images and non-positive probes
        /// never change Duration, but they are still recorded.
        /// </summary>
        private void SyncTimelineDurationFromMediaItem(MediaItem mi)
        {
            var probed = mi.Duration;
            if (mi.Type == MediaType.Image || probed <= TimeSpan.Zero)
            {
                _lastSyncedProbedDuration = probed;
                return;
            }

            // A Duration of zero, a negative Duration, or the probing placeholder means the clip
            // was dropped before its length was known, so the probe may replace it.
            bool userPlaceholder = Duration <= TimeSpan.Zero || Duration == ProbingPlaceholderDuration;
            // If Duration still matches the previous probe, the user has not trimmed since then. A
            // re-probe with a new length can then follow it, for example from 10s to 12s.
            bool mirrorsProbe = _lastSyncedProbedDuration.HasValue && Duration == _lastSyncedProbedDuration.Value;
            // When there is no previous probe, the clip is synced unconditionally. This means the
            // first probe always wins, even over a custom Duration.
            if (userPlaceholder || mirrorsProbe || !_lastSyncedProbedDuration.HasValue)
            {
                // Duration is assigned and the event raised only when the length actually differs,
                // so listeners never see a no-op sync.
                if (Duration != probed)
                {
                    Duration = probed;
                    MediaItemDurationSynced?.Invoke();
                }
            }

            // The probe is recorded on every path, even when Duration was kept, so a later probe
            // is compared against the latest source length.
            _lastSyncedProbedDuration = probed;
        }

        /// <summary>
        /// Per-edge crossfade transition name (FLEX-style). Returns the head-edge transition
        /// when <paramref name="isHead"/> is true, otherwise the tail-edge transition.
        /// </summary>
        public string CrossfadeTransitionForEdge(bool isHead)
        {
            return isHead ? HeadCrossfadeTransition : TailCrossfadeTransition;
        }

        /// <summary>Per-edge crossfade easing (FLEX-style).</summary>
        public string CrossfadeEasingForEdge(bool isHead)
        {
            return isHead ? HeadCrossfadeEasing : TailCrossfadeEasing;
        }

        /// <summary>Set transitions for one or more edges (uses <see cref="OverlapEdge.Start"/>/<see cref="OverlapEdge.End"/>).</summary>
        public void SetCrossfadeTransition(OverlapEdge edge, string value)
        {
            // The edge is treated as flags. Passing a value that has both Start and End set writes
            // both edges in one call.
            if ((edge & OverlapEdge.Start) != 0)
                HeadCrossfadeTransition = value;
            if ((edge & OverlapEdge.End) != 0)
                TailCrossfadeTransition = value;
        }

        public void SetCrossfadeEasing(OverlapEdge edge, string value)
        {
            if ((edge & OverlapEdge.Start) != 0)
                HeadCrossfadeEasing = value;
            if ((edge & OverlapEdge.End) != 0)
                TailCrossfadeEasing = value;
        }

        /// <summary>
        /// Clears all overlap/crossfade state on this clip.
        /// </summary>
        public void ClearCrossfadeState()
        {
            // The pin is cleared too, and both partner opacities go back to fully opaque.
            HasOverlap = false;
            OverlapStart = TimeSpan.Zero;
            OverlapEnd = TimeSpan.Zero;
            HeadOverlapStart = TimeSpan.Zero;
            HeadOverlapEnd = TimeSpan.Zero;
            TailOverlapStart = TimeSpan.Zero;
            TailOverlapEnd = TimeSpan.Zero;
            CrossfadeEdge = OverlapEdge.None;
            CrossfadeEdgePinned = OverlapEdge.None;
            CrossfadeHeadPartnerOpacity = 1.0;
            CrossfadeTailPartnerOpacity = 1.0;
        }

        /// <summary>
        /// A pinned edge counts even when no overlap is currently active.
        /// </summary>
        public bool HasAnyCrossfadeEdge => CrossfadeEdge != OverlapEdge.None || CrossfadeEdgePinned != OverlapEdge.None;

        /// <summary>
        /// True when <paramref name="e"/> is one of the built-in transformation
        /// effects (Transform / 3D Transform).
        /// </summary>
        public static bool IsTransformationEffect(ClipEffect? e)
        {
            // Names are compared ignoring case, so this also matches effects that lack the
            // IsTransformation flag.
            return e != null && (string.Equals(e.Name, "Transform", StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(e.Name, "3D Transform", StringComparison.OrdinalIgnoreCase));
        }

        #region Resolve transform (FLEX-style)
        /// <summary>
        /// Notifies the UI that the clip's deform keyframe track mutated. The deform
        /// track uses a persisted JSON string backing property; this bumps that string
        /// and visibility for the keyframe bar / step timeline.
        /// </summary>
        public void NotifyDeformTrackChanged()
        {
            OnPropertyChanged(nameof(DeformKeyframeTrackJson));
            OnPropertyChanged(nameof(DeformKeyframeTrackVisibility));
        }

        /// <summary>
        /// Notifies the UI that the clip's crop keyframe track mutated. The crop track uses a
        /// persisted JSON string backing property; this bumps that string and visibility for
        /// the keyframe bar / step timeline.
        /// </summary>
        public void NotifyCropTrackChanged()
        {
            OnPropertyChanged(nameof(CropKeyframeTrackJson));
            OnPropertyChanged(nameof(CropKeyframeTrackVisibility));
            OnPropertyChanged(nameof(CropKeyframeTrackHasAny));
            OnPropertyChanged(nameof(IsCropBeforeTransform));
        }

        public void NotifyCameraTrackChanged()
        {
            OnPropertyChanged(nameof(CameraKeyframeTrackJson));
            OnPropertyChanged(nameof(CameraKeyframeTrackVisibility));
        }

        public void NotifyMotionTrackChanged()
        {
            OnPropertyChanged(nameof(MotionTrackJson));
            OnPropertyChanged(nameof(MotionTrackVisibility));
            OnPropertyChanged(nameof(MotionTrackHasKeyframes));
            OnPropertyChanged(nameof(TotalCenterPointX));
            OnPropertyChanged(nameof(TotalCenterPointY));
        }

        /// <summary>Raise WPF binding updates for a single publicly observable property.</summary>
        public void RaisePropertyChanged(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Notifies the UI that one or more of the underlying transform fields
        /// (PositionX/PositionY/Scale/ScaleX/ScaleY/Rotation/RotationX/Y/Z/
        /// PositionZ/ScaleZ/CenterPointX/Y) mutated.
        /// </summary>
        public void NotifyTransformChanged()
        {
            OnPropertyChanged(nameof(IsTransformBypassed)); // re-evaluate Transform badge states
            OnPropertyChanged(nameof(MotionTrackHasKeyframes));
            OnPropertyChanged(nameof(TotalCenterPointY));
            OnPropertyChanged(nameof(EffectivePanX));
            OnPropertyChanged(nameof(EffectivePanY));
            OnPropertyChanged(nameof(EffectiveScale));
        }

        /// <summary>
        /// Resolves the per-frame transform values for the clip at the given
        /// clip-local time. When the clip's motion track or a transformation effect has
        /// authored keyframes the <see cref="MotionTransformSample"/> is produced by sampling
        /// each bound parameter; otherwise the static values on the
        /// <see cref="TimelineClip"/> are returned.
        /// </summary>
        public MotionTransformSample ResolveTransform(double clipLocalSeconds)
        {
            var clipTrack = MotionTrack;
            // A clip-level motion track takes priority over any transformation effect. A disabled
            // track still applies if it has two or more keyframes. A disabled track with a single
            // keyframe falls through to the effects.
            if (clipTrack != null && clipTrack.HasKeyframes && (clipTrack.Enabled || clipTrack.Keyframes.Count > 1))
                return clipTrack.Sample(clipLocalSeconds);

            if (Effects != null)
            {
                foreach (var fx in Effects)
                {
                    // Only the first transformation effect with usable keyframes is sampled. Later
                    // ones are ignored, and so is the effect's enabled state.
                    if (!fx.IsTransformation && !IsTransformationEffect(fx)) continue;
                    var track = fx.KeyframeTrack;
                    if (track == null || !track.HasKeyframes) continue;
                    // The same rule as the motion track applies: a disabled track with at most one
                    // keyframe is skipped.
                    if (!fx.KeyframeTrack.Enabled && fx.KeyframeTrack.Keyframes.Count <= 1) continue;
                    double posX = fx.KeyframeTrack.Sample(clipLocalSeconds, "PositionX", PositionX);
                    double posY = fx.KeyframeTrack.Sample(clipLocalSeconds, "PositionY", PositionY);
                    // Keyframes store scale in percent while the clip stores it as a factor. A
                    // Scale of 1.5 becomes a default of 150, and the sampled value is divided by
                    // 100 again. A Scale of zero or less defaults to 100%.
                    double scale = fx.KeyframeTrack.Sample(clipLocalSeconds, "Scale", (Scale <= 0 ? 1.0 : Scale) * 100.0) / 100.0;
                    double rot = fx.KeyframeTrack.Sample(clipLocalSeconds, "Rotation", Rotation);
                    // The per-axis scale falls back to uniform Scale, then to 1.0, when it is zero
                    // or less. For example, ScaleX 0 with Scale 2 gives a default of 200.
                    double sx = fx.KeyframeTrack.Sample(clipLocalSeconds, "ScaleX", (ScaleX <= 0 ? (Scale <= 0 ? 1.0 : Scale) : ScaleX) * 100.0) / 100.0;
                    double sy = fx.KeyframeTrack.Sample(clipLocalSeconds, "ScaleY", (ScaleY <= 0 ? (Scale <= 0 ? 1.0 : Scale) : ScaleY) * 100.0) / 100.0;
                    double cx = fx.KeyframeTrack.Sample(clipLocalSeconds, "CenterPointX", CenterPointX);
                    double cy = fx.KeyframeTrack.Sample(clipLocalSeconds, "CenterPointY", CenterPointY);
                    // The 3D rotation, ScaleZ and PositionZ are not keyframed here. They always
                    // come from the clip's static values.
                    return new MotionTransformSample(posX, posY, scale, rot, RotationX, RotationY, RotationZ, ScaleZ, PositionZ, cx, cy, sx, sy);
                }
            }

            // Default: read the static values directly off the clip (including X/Y splits).
            return new MotionTransformSample(PositionX, PositionY, Scale, Rotation,
                RotationX, RotationY, RotationZ, ScaleZ, PositionZ, CenterPointX, CenterPointY, ScaleX, ScaleY);
        }

        #endregion

        public void ResetColorAdjust()
        {
            Exposure = 0; Brightness = 0; Contrast = 0; Saturation = 0; Gamma = 0;
            Highlights = 0; Midtones = 0; Shadows = 0; Whites = 0; Blacks = 0;
            Temperature = 0; Tint = 0; Hue = 0; Vibrance = 0;
            InvertColors = false; IsColorAdjustBypassed = false;

            LiftHue = 0; LiftSaturation = 0; LiftLuminance = 0;
            GammaHue = 0; GammaSaturation = 0; GammaLuminance = 0;
            GainHue = 0; GainSaturation = 0; GainLuminance = 0;
            OffsetHue = 0; OffsetSaturation = 0; OffsetLuminance = 0;

            LevelsBlackPoint = 0;
            // A midpoint of 1.0 with points 0 and 255 makes the levels mapping a pass-through.
            LevelsMidpoint = 1.0;
            LevelsWhitePoint = 255;
            LevelsOutputBlack = 0;
            LevelsOutputWhite = 255;

            ColorBalanceRed = 0;
            ColorBalanceGreen = 0;
            ColorBalanceBlue = 0;

            // Curve points of 25, 50 and 75 lie on the diagonal.
            CurvesShadows = 25;
            CurvesMidtones = 50;
            CurvesHighlights = 75;

            ColorizeHue = 180;
            ColorizeSaturation = 50;
            ColorizeAmount = 0;

            Grayscale = 0;
            Sepia = 0;

            CreativeLook = "None";
            CreativeLookIntensity = 100;
            LutPath = null;

            // Selective colour is part of the colour reset. It raises its own notifications.
            ResetSelectiveColors();

            OnPropertyChanged(nameof(SelectiveHslActive));
        }

        public void ResetTransforms()
        {
            PositionX = 0;
            PositionY = 0;
            Scale = 1;
            ScaleX = 1;
            ScaleY = 1;
            IsUniformScale = true;
            IsCropBeforeTransform = false;
            Rotation = 0;
            RotationX = 0;
            RotationY = 0;
            RotationZ = 0;
            PositionZ = 0;
            ScaleZ = 1;
            Opacity = 1;
            BlendMode = "Normal";
            IsTransformBypassed = false;
            IsFlippedHorizontally = false;
            IsFlippedVertically = false;
            IsFittedToProject = false;
            // Per-clip keyframes — wiping back to defaults drops the curve entirely
            // so inspector cells don't show stale values for parameters that now hold their
            // static defaults.
            if (MotionTrack != null) { MotionTrack = null; NotifyMotionTrackChanged(); }
            // The fit and fill filters rescale the frame, so they are cleared together with the
            // transforms.
            if (string.Equals(Filter, "Fit to Fill", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(Filter, "Fill", StringComparison.OrdinalIgnoreCase))
            {
                Filter = "None";
            }
            // These are raised explicitly even though their setters above also run.
            OnPropertyChanged(nameof(IsTransformBypassed));
            OnPropertyChanged(nameof(IsCropBeforeTransform));
        }

        /// <summary>
        /// Recomputes <see cref="IsCropBeforeTransform"/> and <see cref="Is3DTransformBeforeMask"/>
        /// from the live effects list. Cheap (linear scan over <see cref="Effects"/>) and idempotent,
        /// so callers can invoke it liberally.
        /// </summary>
        public void UpdatePipelineFlags()
        {
            // With no effects, the flags keep whatever values they had before. They are not reset.
            if (Effects == null || Effects.Count == 0) return;

            int transformIdx = -1, cropIdx = -1, t3dIdx = -1, maskIdx = -1;
            for (int i = 0; i < Effects.Count; i++)
            {
                var e = Effects[i];
                // Null and disabled effects take no part in ordering.
                if (e == null || !e.IsEnabled) continue;

                // Only the first enabled match of each kind is used for ordering.
                if (transformIdx < 0
                    && (e.IsTransformation || IsTransformationEffect(e)))
                    transformIdx = i;

                if (cropIdx < 0
                    && (e.IsCropEffect
                        || string.Equals(e.Name, "Crop", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(e.Name, "Fill", StringComparison.OrdinalIgnoreCase)))
                    cropIdx = i;

                if (t3dIdx < 0
                    && (e.Is3DTransform
                        || string.Equals(e.Name, "3D Transform", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(e.Name, "Transformation 3D", StringComparison.OrdinalIgnoreCase)))
                    t3dIdx = i;

                if (maskIdx < 0 && e.IsMask)
                    maskIdx = i;
            }

            // Each flag is written only when both effects in its pair are present. If one is
            // absent, the previous value stays.
            if (cropIdx >= 0 && transformIdx >= 0)
                IsCropBeforeTransform = cropIdx < transformIdx;

            if (t3dIdx >= 0 && maskIdx >= 0)
                Is3DTransformBeforeMask = t3dIdx < maskIdx;
        }

        public bool ContainsTime(TimeSpan time)
        {
            // The main range is half-open, so a time equal to EndTime belongs to the next clip.
            if (time >= StartTime && time < EndTime) return true;

            // A 2 ms tolerance on both edges catches rounding at clip boundaries. It applies only
            // when Duration is positive, so a zero-length clip matches nothing outside the main
            // range. For example, with StartTime 5.000s, a time of 4.999s still matches.
            var epsilon = TimeSpan.FromMilliseconds(2);
            return Duration > TimeSpan.Zero && time >= StartTime - epsilon && time <= EndTime + epsilon;
        }

        /// <summary>
        /// Gets the offset into the media file to play at the given timeline time.
        /// Accounts for speed and reverse.
        /// </summary>
        public TimeSpan GetSourceOffset(TimeSpan timelineTime)
        {
            // Speed is clamped to at least 0.01 so that a zero or negative speed cannot collapse
            // or invert the source span. For example, a Duration of 10s at speed 2 covers 20s of
            // source.
            double sp = Math.Max(Speed, 0.01);
            double totalSeconds = Duration.TotalSeconds * sp;

            // Before the clip starts, playback pins to the first source frame of the play
            // direction. In reverse, that is the far end of the span.
            if (timelineTime <= StartTime)
            {
                return IsReversed
                    ? SourceStartTime + TimeSpan.FromSeconds(totalSeconds)
                    : SourceStartTime;
            }

            // At or after EndTime, playback pins to the last source frame of the play direction.
            // In reverse, that is SourceStartTime.
            if (timelineTime >= EndTime)
            {
                return IsReversed
                    ? SourceStartTime
                    : SourceStartTime + TimeSpan.FromSeconds(totalSeconds);
            }

            // Timeline time is scaled into source seconds. For example, 3s into the clip at speed
            // 2 gives 6s of source.
            double elapsed = (timelineTime - StartTime).TotalSeconds * sp;

            if (IsReversed)
            {
                // Reverse counts down from the end of the span. For example, with a total of 20s
                // and 6s elapsed, this gives SourceStartTime + 14s. The value is clamped at 0 so
                // it never goes before SourceStartTime.
                double reversedPos = Math.Max(0, totalSeconds - elapsed);
                return SourceStartTime + TimeSpan.FromSeconds(reversedPos);
            }

            return SourceStartTime + TimeSpan.FromSeconds(elapsed);
        }
    }
}
