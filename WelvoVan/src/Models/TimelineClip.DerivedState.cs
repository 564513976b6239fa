using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelvoVan.Models
{
    public partial class TimelineClip : ObservableObject, IDisposable
    {
        /// <summary>Clamp a timeline position to stay inside the clip.
        /// Operates in timeline time, not source time.</summary>
        public TimeSpan ClampInsideClip(TimeSpan time)
        {
            // MinInside shrinks proportionally on tiny clips (25% of Duration, capped at 15ms).
            if (Duration <= TimeSpan.Zero) return StartTime;
            // The inside margin is the smaller of 15 ms and a quarter of Duration, so it never
            // eats more than 25% of the clip. Example: a 40 ms clip gives min(15, 10) = 10 ms, so
            // the position can go no later than EndTime - 10 ms.
            double minInsideSec = Math.Min(0.015, Duration.TotalSeconds * 0.25);
            TimeSpan maxII = EndTime - TimeSpan.FromSeconds(minInsideSec);
            // Falls back to the clip's midpoint when the margin leaves no room after StartTime.
            // With a positive Duration the margin is at most a quarter of it, so this branch is a
            // guard rather than a normal path.
            if (maxII <= StartTime)
                maxII = StartTime + TimeSpan.FromSeconds(Duration.TotalSeconds * 0.5);
            // The lower bound is checked before the upper one, so StartTime wins if the two bounds
            // ever cross.
            if (time < StartTime) return StartTime;
            if (time > maxII) return maxII;
            return time;
        }

        /// <summary>Removes the keyframes on the motion, camera and 3D tracks that lie
        /// beyond the clip's duration.</summary>
        public void ClampMotionKeyframesToDuration()
        {
            // An empty or negative duration removes nothing, rather than dropping every keyframe
            // whose offset is above zero.
            if (Duration <= TimeSpan.Zero) return;
            double durationSec = Duration.TotalSeconds;

            var track = MotionTrack;
            if (track != null && track.Keyframes.Count > 0)
            {
                // Offsets are compared in seconds against Duration, so a keyframe exactly at the
                // end stays and only later ones go. The list is copied with ToList before any
                // removal, because removing from the collection while it is being enumerated would
                // throw.
                var expired = track.Keyframes.Where(k => k.Time > durationSec).ToList();
                if (expired.Count > 0)
                {
                    foreach (var k in expired) track.Keyframes.Remove(k);
                    // Change notification is raised only when something was actually removed,
                    // which spares the bindings needless refreshes.
                    NotifyMotionTrackChanged();
                }
            }

            var camTrack = CameraTrack;
            if (camTrack != null && camTrack.Keyframes.Count > 0)
            {
                var expired = camTrack.Keyframes.Where(k => k.Time > durationSec).ToList();
                if (expired.Count > 0)
                {
                    foreach (var k in expired) camTrack.Keyframes.Remove(k);
                    NotifyCameraTrackChanged();
                }
            }

            var spTrack = Space3DTrack;
            if (spTrack != null && spTrack.Keyframes.Count > 0)
            {
                var expired = spTrack.Keyframes.Where(k => k.Time > durationSec).ToList();
                if (expired.Count > 0)
                {
                    foreach (var k in expired) spTrack.Keyframes.Remove(k);
                    NotifySpace3DTrackChanged();
                }
            }
        }

        public void ClearTransformationState()
        {
            // Nothing happens when there is no track, so no notification is raised for a state
            // that did not change.
            if (MotionTrack == null) return;

            MotionTrack = null;
            NotifyMotionTrackChanged();
        }

        // ── Graphic clip safety: rich helpers for UI bindings/converters ──
        public bool IsGraphic => GraphicData != null && GraphicData.Kind != GraphicKind.None;
        public bool IsTextGraphic => IsGraphic && GraphicData?.Kind == GraphicKind.Text;
        public bool IsShapeGraphic => IsGraphic && GraphicData?.Kind == GraphicKind.Shape;
        public bool CanControlSpeed => !IsTextGraphic && !IsShapeGraphic && !IsAdjustmentClip;
        public bool IsCircleShape => IsShapeGraphic && GraphicData?.ShapeType == GraphicShapeType.Circle;
        public bool IsBoxShape => IsShapeGraphic && GraphicData?.ShapeType != GraphicShapeType.Circle;
        public bool HasThumbnail => !string.IsNullOrEmpty(StartFrameThumbnailPath);
        public bool IsAudioClip => MediaItem != null && MediaItem.Type == MediaType.Audio;

        /// <summary>True for clips that act as post-render modifiers (Adjustment Layers).</summary>
        public bool IsModifierClip => IsAdjustmentClip;

        /// <summary>Display name for the timeline clip — Adjustment Layers with an empty or
        /// default name show the standard layer label.</summary>
        public string DisplayClipName
        {
            get
            {
                if (IsAdjustmentClip)
                {
                    // Several stock names, compared without regard to case, are all shown under
                    // the single standard label. Any other name is kept as the user typed it.
                    if (string.IsNullOrWhiteSpace(Name) ||
                        Name.Equals("Adjustment", StringComparison.OrdinalIgnoreCase) ||
                        Name.Equals("Adjustment Layer", StringComparison.OrdinalIgnoreCase) ||
                        Name.Equals("Adjustment Calque", StringComparison.OrdinalIgnoreCase) ||
                        Name.Equals("AdjustmentlaagServer", StringComparison.OrdinalIgnoreCase) ||
                        Name.Equals("Calque d'ajustement", StringComparison.OrdinalIgnoreCase))
                    {
                        return "Calque d'ajustement";
                    }
                    return Name;
                }
                // Non-adjustment clips with no name fall back to the media file name, then to an
                // empty string, so the result is never null.
                return string.IsNullOrEmpty(Name) ? (MediaItem?.FileName ?? string.Empty) : Name;
            }
        }

        /// <summary>Display name for the diagnostic/info row that shows the source FILE.
        /// Must always reflect the real media file, never the clip's editable Name (which the
        /// user can rename — e.g. to "Titre" — and which must not leak into the Fichier row).
        /// Adjustment Layers have no backing file, so they fall back to the layer name.</summary>
        public string FileDisplayName
        {
            get
            {
                // FileName is preferred. FilePath is used only when FileName is blank, and then
                // only its last segment is shown.
                if (MediaItem != null)
                {
                    if (!string.IsNullOrWhiteSpace(MediaItem.FileName))
                        return MediaItem.FileName;
                    if (!string.IsNullOrWhiteSpace(MediaItem.FilePath))
                        return System.IO.Path.GetFileName(MediaItem.FilePath);
                }
                // With no usable media, the row falls back to the clip's display name, and to the
                // raw Name only if that is blank.
                return string.IsNullOrWhiteSpace(DisplayClipName) ? Name : DisplayClipName;
            }
        }

        /// <summary>True for clips where a transition (fade, wipe, etc.) makes sense on
        /// the ruler. Adjustment Layers are inert modifier bounds — no transition overlay.</summary>
        public bool CanHaveTransitions => !IsAdjustmentClip;

        // ── Motion Control effect helpers ──────────────────────────────────────

        /// <summary>True if a Motion Control effect exists on this clip.</summary>
        public bool HasMotionEffect =>
            Effects?.Any(e => e.EffectName == "Motion Control") == true;

        /// <summary>True for an Adjustment Layer whose effects are bypassed or whose video is muted.</summary>
        public bool IsMotionMuted => IsAdjustmentClip && (AreEffectsBypassed || IsVideoMuted);

        /// <summary>
        /// A clip counts as visible only if it has media, is not audio, is not an adjustment layer
        /// and has unmuted video.
        /// </summary>
        public bool IsVisibleVisual => !IsVideoMuted && !IsAudioClip && MediaItem != null && !IsAdjustmentClip;
        public bool HasFilter => Filter != "None";

        /// <summary>True when at least one of the 8 Selective Color sliders is non-zero.
        /// Used to light up the section header dot in the inspector.</summary>
        public bool HasAnySelectiveColor
        {
            get
            {
                // All three arrays must exist; a missing one reports no selective colour rather
                // than throwing. Each array is indexed 0 to 7, so each needs at least 8 entries.
                if (_selectiveHues == null || _selectiveSats == null || _selectiveLums == null) return false;
                for (int i = 0; i < 8; i++)
                {
                    // A tolerance of 0.001 treats slider rounding noise as zero.
                    if (Math.Abs(_selectiveHues[i]) > 0.001d) return true;
                    if (Math.Abs(_selectiveSats[i]) > 0.001d) return true;
                    if (Math.Abs(_selectiveLums[i]) > 0.001d) return true;
                }
                return false;
            }
        }

        /// <summary>True if any manual color-adjustment value is non-default.
        /// Used to light up the Color tab dot independently of the legacy Filter field.</summary>
        public bool HasColorAdjust
        {
            get
            {
                // Most values are neutral at 0, but some are compared against their own neutral
                // value. Levels midpoint is neutral at 1.0, white points at 255, and curves at 25,
                // 50 and 75. Changing a default elsewhere means changing it here too, or the dot
                // lights up for untouched clips.
                return Math.Abs(Exposure)           > 0.001d ||
                       Math.Abs(Brightness)         > 0.001d ||
                       Math.Abs(Contrast)           > 0.001d ||
                       Math.Abs(Saturation)         > 0.001d ||
                       Math.Abs(Gamma)              > 0.001d ||
                       Math.Abs(Highlights)         > 0.001d ||
                       Math.Abs(Midtones)           > 0.001d ||
                       Math.Abs(Shadows)            > 0.001d ||
                       Math.Abs(Temperature)        > 0.001d ||
                       Math.Abs(Tint)               > 0.001d ||
                       Math.Abs(Hue)                > 0.001d ||
                       Math.Abs(Vibrance)           > 0.001d ||
                       Math.Abs(Whites)             > 0.001d ||
                       Math.Abs(Blacks)             > 0.001d ||
                       InvertColors ||
                       Math.Abs(LiftSaturation)     > 0.001d ||
                       Math.Abs(LiftLuminance)      > 0.001d ||
                       Math.Abs(GammaSaturation)    > 0.001d ||
                       Math.Abs(GammaLuminance)     > 0.001d ||
                       Math.Abs(GainSaturation)     > 0.001d ||
                       Math.Abs(GainLuminance)      > 0.001d ||
                       Math.Abs(OffsetSaturation)   > 0.001d ||
                       Math.Abs(OffsetLuminance)    > 0.001d ||
                       Math.Abs(LevelsBlackPoint)         > 0.001d ||
                       Math.Abs(LevelsMidpoint - 1.0)     > 0.001d ||
                       Math.Abs(LevelsWhitePoint - 255)   > 0.001d ||
                       Math.Abs(LevelsOutputBlack)        > 0.001d ||
                       Math.Abs(LevelsOutputWhite - 255)  > 0.001d ||
                       Math.Abs(ColorBalanceRed)          > 0.001d ||
                       Math.Abs(ColorBalanceGreen)        > 0.001d ||
                       Math.Abs(ColorBalanceBlue)         > 0.001d ||
                       Math.Abs(CurvesShadows - 25)       > 0.001d ||
                       Math.Abs(CurvesMidtones - 50)      > 0.001d ||
                       Math.Abs(CurvesHighlights - 75)    > 0.001d ||
                       Math.Abs(ColorizeAmount)           > 0.001d ||
                       Math.Abs(Grayscale)                > 0.001d ||
                       Math.Abs(Sepia)                    > 0.001d ||
                       (!string.IsNullOrEmpty(CreativeLook) && CreativeLook != "None") ||
                       !string.IsNullOrEmpty(LutPath) ||
                       HasAnySelectiveColor;
            }
        }

        /// <summary>Color is bypassed AND at least one value isn't default — ideal
        /// place for a bypass indicator dot without flagging unused panels.</summary>
        public bool IsColorAdjustBypassedWithValues => IsColorAdjustBypassed && HasColorAdjust;
        public TimeSpan OverlapSpan => OverlapEnd - OverlapStart;
        public TimeSpan HeadOverlapSpan => HeadOverlapEnd - HeadOverlapStart;
        public TimeSpan TailOverlapSpan => TailOverlapEnd - TailOverlapStart;
        /// <summary>The span outside the crossfades: from the end of the head overlap to the start of the tail overlap.</summary>
        public TimeSpan EffectiveStart => StartTime + HeadOverlapSpan;
        public TimeSpan EffectiveEnd => EndTime - TailOverlapSpan;

        /// <summary>Seconds of the transition span: the Tail span when the end edge is
        /// in play, else the Head span. Never negative.</summary>
        public double CrossfadeDurationSeconds
        {
            get
            {
                // When both edges are set, the End edge takes priority and the Tail span is used.
                var span = (CrossfadeEdge & OverlapEdge.End) != 0 ? TailOverlapSpan : HeadOverlapSpan;
                // Clamped to zero, so an overlap whose end is before its start reports 0 s rather
                // than a negative duration.
                return Math.Max(0.0, span.TotalSeconds);
            }
        }

        // ── Per-edge transitions: preview-panel button visibility helpers ────
        /// <summary>Active and pinned overlap edges combined.</summary>
        public OverlapEdge CrossfadeEdgeVisual => CrossfadeEdge | CrossfadeEdgePinned;
        /// <summary>Horizontal placement of the transition button cluster: left for a
        /// start-edge or both-edge transition, right for an end edge, stretched otherwise.</summary>
        public HorizontalAlignment CrossfadeBoxAlignment
        {
            get
            {
                bool start = (CrossfadeEdge & OverlapEdge.Start) != 0;
                bool end = (CrossfadeEdge & OverlapEdge.End) != 0;
                if (start && !end) return HorizontalAlignment.Left;
                if (!start && end) return HorizontalAlignment.Right;
                // A both-edge transition anchors left, together with the earlier of the two
                // overlap starts used in CrossfadeBoxLeftOffset.
                if (start && end) return HorizontalAlignment.Left;
                return HorizontalAlignment.Stretch;
            }
        }

        /// <summary>How far the cluster is indented from the clip's left edge: the Head
        /// overlap start for a start edge, the Tail overlap start for an end edge, and
        /// whichever comes first for a both-edge transition.</summary>
        public TimeSpan CrossfadeBoxLeftOffset
        {
            get
            {
                bool start = (CrossfadeEdge & OverlapEdge.Start) != 0;
                bool end = (CrossfadeEdge & OverlapEdge.End) != 0;
                // For both edges, the earlier overlap start is the left edge of the combined seam.
                if (start && end)
                    return HeadOverlapStart < TailOverlapStart ? HeadOverlapStart : TailOverlapStart;
                if (start) return HeadOverlapStart;
                if (end) return TailOverlapStart;
                return TimeSpan.Zero;
            }
        }

        /// <summary>The cluster's own width: the visible overlap span, or the full extent
        /// of both overlaps for a both-edge transition.</summary>
        public TimeSpan CrossfadeBoxSpan
        {
            get
            {
                bool start = (CrossfadeEdge & OverlapEdge.Start) != 0;
                bool end = (CrossfadeEdge & OverlapEdge.End) != 0;
                if (start && end)
                {
                    // The combined box runs from the earliest overlap start to the latest overlap
                    // end. Example: Head 0 to 1 s and Tail 4 to 5 s give a 5 s box that includes
                    // the gap between them.
                    var seamStart = HeadOverlapStart < TailOverlapStart ? HeadOverlapStart : TailOverlapStart;
                    var seamEnd = HeadOverlapEnd > TailOverlapEnd ? HeadOverlapEnd : TailOverlapEnd;
                    return seamEnd - seamStart;
                }
                if (start) return HeadOverlapSpan;
                if (end) return TailOverlapSpan;
                return TimeSpan.Zero;
            }
        }

        public TimeSpan EndTime => StartTime + Duration;

        /// <summary>
        /// Both timecodes use -1 as the second argument to Timecode.FromTimeSpan.
        /// </summary>
        public string FormattedDuration => Timecode.FromTimeSpan(Duration, -1);
        public string FormattedStartTime => Timecode.FromTimeSpan(StartTime, -1);

        /// <summary>
        /// TrackIndex is zero-based, while the label counts from 1.
        /// </summary>
        public string DisplayLayerName => $"Couche {TrackIndex + 1}";

        /// <summary>Graphic clip text/name for the canvas overlay.</summary>
        public string GraphicDisplayText
        {
            get
            {
                if (GraphicData != null)
                {
                    // Text from the graphic itself takes precedence over the clip's Name.
                    var text = GraphicData.GetDisplayText();
                    if (!string.IsNullOrWhiteSpace(text)) return text;
                }
                if (!string.IsNullOrWhiteSpace(Name)) return Name;
                return "Texte";
            }
        }

        /// <summary>Shape name for the clip bar label.</summary>
        public string GraphicShapeName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Name)) return Name;
                if (IsCircleShape) return "Cercle";
                // Catches a circle ShapeType even when the graphic's Kind is not Shape, a case
                // IsCircleShape alone rejects.
                if (GraphicData?.ShapeType == GraphicShapeType.Circle) return "Cercle";
                return "Forme";
            }
        }

        /// <summary>The shape's fill color for the timeline bar tint and swatch. Falls back to
        /// the theme's shape-default hex if the clip doesn't carry its own FillColorHex yet.</summary>
        public string GraphicFillColor
        {
            get
            {
                // Fill colour falls back in order: the graphic's own fill, then the clip's
                // ColorHex, then a colour that depends on the theme.
                if (GraphicData != null && !string.IsNullOrWhiteSpace(GraphicData.FillColorHex)) return GraphicData.FillColorHex;
                if (string.IsNullOrWhiteSpace(ColorHex))
                    return WelvoVan.Services.ThemeManager.CurrentTheme != WelvoVan.Services.AppTheme.Blue ? "#FFB200" : "#2B82F6";
                return ColorHex;
            }
        }

        /// <summary>Optional display name override for the graphic; falls back to
        /// GraphicShapeName when not set.</summary>
        private string _graphicDisplayIndexName;
        public string GraphicDisplayIndexName
        {
            // An empty override counts as unset, so the value falls back to GraphicShapeName.
            get => string.IsNullOrEmpty(_graphicDisplayIndexName) ? GraphicShapeName : _graphicDisplayIndexName;
            // Only this property is notified. The fallback reads GraphicShapeName on each get and
            // raises no notification when that name changes.
            set => SetProperty(ref _graphicDisplayIndexName, value, nameof(GraphicDisplayIndexName));
        }

        /// <summary>True when any transformation parameter differs from its neutral default —
        /// drives the green dot on the Transformation expander header (same pattern as Volume/Color).</summary>
        public bool HasTransformChanged =>
            Math.Abs(PositionX) > 0.01 ||
            Math.Abs(PositionY) > 0.01 ||
            Math.Abs(PositionZ) > 0.01 ||
            Math.Abs(Scale - 1.0) > 0.001 ||
            Math.Abs(ScaleX - 1.0) > 0.001 ||
            Math.Abs(ScaleY - 1.0) > 0.001 ||
            Math.Abs(Rotation) > 0.01 ||
            Math.Abs(RotationX) > 0.01 ||
            Math.Abs(RotationY) > 0.01 ||
            Math.Abs(RotationZ) > 0.01 ||
            Math.Abs(ScaleZ - 1.0) > 0.001 ||
            !string.Equals(BlendMode, "Normal", StringComparison.OrdinalIgnoreCase) ||
            IsFlipH ||
            IsFlipV;

        private ObservableCollection<ClipEffect> _effects = new();
        /// <summary>The clip's effect stack. Replacing it moves the change handlers
        /// from the old collection and its effects to the new ones.</summary>
        public ObservableCollection<ClipEffect> Effects
        {
            get => _effects;
            set
            {
                // Assigning the same collection returns early, which avoids unhooking and
                // rehooking the same handlers.
                if (_effects == value) return;
                if (_effects != null)
                {
                    // Handlers are detached from the old collection and from each of its effects,
                    // so the effects do not keep this clip alive or raise events on it after
                    // replacement.
                    _effects.CollectionChanged -= VideoEffectsCollectionChanged;
                    foreach (var effect in _effects)
                    {
                        effect.PropertyChanged -= OnEffectPropertyChanged;
                        effect.IsEnabledChanged -= OnEffectsStateChanged;
                    }
                }

                // A null value is replaced with an empty collection, so Effects is never null
                // after a set.
                _effects = value ?? new ObservableCollection<ClipEffect>();

                _effects.CollectionChanged += VideoEffectsCollectionChanged;
                foreach (var effect in _effects)
                {
                    effect.PropertyChanged += OnEffectPropertyChanged;
                    effect.IsEnabledChanged += OnEffectsStateChanged;
                }

                // HasEffects depends on the collection, so it is raised together with Effects.
                OnPropertyChanged(nameof(Effects));
                OnPropertyChanged(nameof(HasEffects));
            }
        }

        // ── Effect-type helpers ────────────────────────────────────────────────
        public static bool IsRealEffect(ClipEffect e) =>
            e != null;

        /// <summary>True when at least one effect has IsEnabled == true.</summary>
        public bool HasEffects => Effects != null && Effects.Count > 0
            && Effects.Any(e => e.IsEnabled);

        /// <summary>True when the Effects list contains at least one entry (enabled or not).</summary>
        public bool HasAnyEffects => Effects != null && Effects.Any(IsRealEffect);

        /// <summary>True when effects exist and at least one of them is enabled.</summary>
        public bool AreEffectsActive => HasAnyEffects && Effects.Any(e => e.IsEnabled);

        /// <summary>True when effects exist but NONE are active - i.e. the stack is bypassed.</summary>
        public bool AreEffectsBypassed => HasAnyEffects && !Effects.Any(e => e.IsEnabled);

        /// <summary>True when this effect is a transformation-type effect (transformation, crop or 3D).</summary>
        public static bool IsTransformCropOr3DEffect(ClipEffect e) =>
            e != null && (e.IsTransformation || e.IsCropEffect || e.Is3DTransform);

        // ── Non-Transform effect helpers ──
        /// <summary>
        /// True when this effect is NOT a transform-type effect (crop/3D/transformation).
        /// These are the "color/filter/speed/image/smart" effects.
        /// </summary>
        public static bool IsNonTransformEffect(ClipEffect e)
        {
            if (e == null)
                return false;
            // Transform, crop and 3D effects are excluded first; whatever remains counts if it is
            // not null.
            if (IsTransformCropOr3DEffect(e))
                return false;
            return IsRealEffect(e);
        }

        /// <summary>True when the effect is a transformation type AND is enabled or has non-default params.</summary>
        public static bool IsTransformEffectModified(ClipEffect e)
        {
            if (e == null)
                return false;

            if (e.IsTransformation)
            {
                // An enabled transformation counts as modified whatever its parameters. A disabled
                // one counts only when position, scale or rotation is off its default.
                if (e.IsEnabled)
                    return true;
                if (Math.Abs(e.GetParamValue("Position X (%)", 0)) > 0.01) return true;
                if (Math.Abs(e.GetParamValue("Position Y (%)", 0)) > 0.01) return true;
                // Scale is neutral at 100 %, not 0, and its default argument is 100 so that a
                // missing parameter reads as unchanged.
                if (Math.Abs(e.GetParamValue("Scale (%)", 100) - 100.0) > 0.01) return true;
                if (Math.Abs(e.GetParamValue("Rotation (°)", 0)) > 0.01) return true;
            }

            return false;
        }

        /// <summary>True when at least one non-transform effect exists (enabled or not).</summary>
        public bool HasNonTransformEffects =>
            Effects != null && Effects.Any(IsNonTransformEffect);

        /// <summary>True when at least one non-transform effect is currently enabled.</summary>
        public bool AreNonTransformEffectsActive =>
            HasNonTransformEffects && Effects.Any(e => IsNonTransformEffect(e) && e.IsEnabled);

        /// <summary>True when non-transform effects exist but ALL are disabled (bypassed).</summary>
        public bool AreNonTransformEffectsBypassed =>
            HasNonTransformEffects && !Effects.Any(e => IsNonTransformEffect(e) && e.IsEnabled);

        /// <summary>True if any transform, 3D, or crop property has non-default values.</summary>
        public bool HasTransformCropOr3D =>
            HasTransformChanged ||
            HasMotionKeyframes ||
            HasCrop ||
            HasCropKeyframes ||
            IsSpace3D ||
            HasCameraKeyframes ||
            HasSpace3DKeyframes ||
            Math.Abs(Space3DDepth) > 0.01 ||
            Math.Abs(Space3DPosX) > 0.01 ||
            Math.Abs(Space3DPosZ) > 0.01 ||
            Math.Abs(RotationX) > 0.01 ||
            Math.Abs(RotationY) > 0.01 ||
            Math.Abs(RotationZ) > 0.01 ||
            (Effects != null && Effects.Any(e => IsTransformCropOr3DEffect(e) &&
                (e.IsEnabled
                 || (e.IsCropEffect && (Math.Abs(e.GetParamValue("Rogner Haut (%)", 0)) > 0.01
                                       || Math.Abs(e.GetParamValue("Rogner Bas (%)", 0)) > 0.01
                                       || Math.Abs(e.GetParamValue("Rogner Gauche (%)", 0)) > 0.01
                                       || Math.Abs(e.GetParamValue("Rogner Droite (%)", 0)) > 0.01))
                 || (e.Is3DTransform && (Math.Abs(e.GetParamValue("Rotation X (°)", 0)) > 0.01
                                         || Math.Abs(e.GetParamValue("Rotation Y (°)", 0)) > 0.01
                                         || Math.Abs(e.GetParamValue("Rotation Z (°)", 0)) > 0.01
                                         || Math.Abs(e.GetParamValue("Profondeur (px)", 0)) > 0.01))
                 || (e.IsTransformation && (Math.Abs(e.GetParamValue("Position X (%)", 0)) > 0.01
                                            || Math.Abs(e.GetParamValue("Position Y (%)", 0)) > 0.01
                                            || Math.Abs(e.GetParamValue("Scale (%)", 100) - 100.0) > 0.01
                                            || Math.Abs(e.GetParamValue("Rotation (°)", 0)) > 0.01)))));

        /// <summary>True when thumbnails can be generated — used by Generate Thumbnail buttons.</summary>
        public bool CanGenerateStartThumbnail
        {
            get
            {
                // Thumbnails are offered only for video with a file path, and not while a proxy is
                // being generated for that media.
                return MediaItem != null && !string.IsNullOrEmpty(MediaItem.FilePath)
                    && MediaItem.Type == MediaType.Video && !MediaItem.IsProxyGenerating;
            }
        }

    }
}
