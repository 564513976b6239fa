/*
 * Keeps a timeline clip's editor state consistent as its effects, child layers, keyframe tracks
 * and thumbnail mode change. The constructor hooks the effects and child-layer collections, and
 * each effect added to the list is wired so that its property or enabled-state changes go through
 * NotifyEffectsChanged, which raises one fixed batch of dependent property notifications.
 * RippleKeyframesStartTrim rebases every keyframe track after the clip start moves forward: it
 * samples each track at the trim point, writes that sample as a keyframe at time zero and shifts
 * the later keyframes back by the trim amount. EnsureDefaultTransformationEffect and the two Sync
 * methods copy keyframes between MotionTrack and the transformation effect's generic track,
 * turning the motion scale factor into a percentage and back. A thumbnail mode change starts
 * background thumbnail work without waiting for it, then refreshes display properties.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using FFmpeg.AutoGen;
using System.Runtime.InteropServices;
using Media = WelvoVan.Media;

namespace WelvoVan.Models
{
    public partial class TimelineClip : ObservableObject, IDisposable
    {
        private TimeSpan _offset = TimeSpan.Zero;
        /// <summary>
        /// The CommunityToolkit source generator turns each field marked this way into a public
        /// property that raises change notifications; this one gives a new clip a default duration
        /// of five seconds.
        /// </summary>
        [ObservableProperty]
        private TimeSpan _duration = TimeSpan.FromSeconds(5);
        private TimeSpan _sourceIn = TimeSpan.Zero;
        [ObservableProperty]
        private string _sourcePath = string.Empty;
        private string _sourceKind = TimelineFlatAssetKind.VideoClip;
        [ObservableProperty]
        private double _timelineVolume = 1.0;
        private double _transformTranslateX = 1.0;
        private double _transformTranslateY = 1.0;
        private bool _statefulTransformationOperations = true;
        private double _colorBrightness = 1.0;
        private double _colorContrast = 1.0;
        private string _colorTint = "#FFFFFFFF";
        private double _colorHueShift = 1.0;
        [ObservableProperty]
        private TimeSpan _fadeInDuration = TimeSpan.Zero;
        [ObservableProperty]
        private TimeSpan _fadeOutDuration = TimeSpan.Zero;
        [ObservableProperty]
        private string _fadeInEasing = TimelineFlatAssetKind.None;
        [ObservableProperty]
        private string _fadeOutEasing = TimelineFlatAssetKind.None;
        private string _masterFadeInEasing = TimelineFlatAssetKind.None;
        private string _masterFadeOutEasing = TimelineFlatAssetKind.None;
        private string _audioGainEasing = TimelineFlatAssetKind.None;
        private string _audioSpreadEasing = TimelineFlatAssetKind.None;
        private string _audioTrimEasing = TimelineFlatAssetKind.None;
        private string _audioWidthEasing = TimelineFlatAssetKind.None;
        private double _audioTrim = 1.0;
        private double _audioWidth = 1.0;
        [ObservableProperty]
        private double _transitionVolume = 1.0;
        private double _velocityMaxScale = 2000.0;
        private double _velocityMinScale = 2000.0;
        private double _velocityCornerRadius = 10.0;
        private double _velocityRotation = 10.0;
        private double _velocityOpacity = 10.0;
        private double _velocityBlur = 1000.0;
        private double _velocityHue = 10.0;
        private double _velocitySaturation = 1000.0;
        private double _velocityLightness = 1000.0;
        private double _velocityAlpha = 1000.0;
        private double _velocityGainDb = 2.0;
        private double _velocityWidth = 1920.0;
        private double _distanceMaxScale = 5000.0;
        private double _distanceMinScale = 5000.0;
        private double _distanceCornerRadius = 360.0;
        private double _distanceX = 360.0;
        private double _distanceY = 360.0;
        private double _distanceRotation = 360.0;
        private double _distanceOpacity = 360.0;
        private double _distanceBlur = 360.0;
        private double _distanceHue = 360.0;
        private double _distanceSaturation = 360.0;
        private double _distanceLightness = 360.0;
        private double _distanceGainDb = 5000.0;
        private double _distanceCameraZ = 800.0;
        private double _distanceCameraFov = 5000.0;
        private double _distanceParticleSize = 5000.0;
        private double _distanceFovDownOffset = 68.0;
        private double _distanceFovUpOffset = 50.0;
        private double _distanceMaxBlurRadius = 800.0;
        private double _distanceMaxZoom = 2.8;
        private bool _endTransitionPreviousTransformation = true;
        private bool _endTransitionPreviousTrim = true;
        /// <summary>
        /// Created at field initialisation so the constructor can subscribe to it before any layer
        /// id is added.
        /// </summary>
        private ObservableCollection<Guid> _childLayerIds = new ObservableCollection<Guid>();
        [ObservableProperty]
        private string _colorHex = TimelineFlatAssetKind.HexWhite;
        private double _volumeMaxScale = 1.0;
        private double _volumeBlur = 255.0;
        private double _volumeBri = 255.0;
        private double _volumeCon = 25.0;
        private double _volumeDodge = 50.0;
        private double _volumeinvertDodge = 75.0;
        private double _volumeHue = 180.0;
        private double _volumeSaturation = 50.0;
        private string _chromaColor = TimelineFlatAssetKind.HexWhite;
        private double _chromaThreshold = 100.0;
        /// <summary>
        /// The secondary arrays below are all sized to eight, the same length as this list of hue
        /// values.
        /// </summary>
        private double[] _secondaryHues = { 0, 30, 60, 120, 180, 240, 280, 320 };
        private double[] _secondaryShiftH = new double[8];
        private double[] _secondaryShiftS = new double[8];
        private double[] _secondaryShiftL = new double[8];
        private double[] _secondarySatScale = { 50, 50, 50, 50, 50, 50, 50, 50 };
        private double[] _secondaryLightScale = { 100, 100, 100, 100, 100, 100, 100, 100 };
        private double[] _secondarySatThreshold = { 50, 50, 50, 50, 50, 50, 50, 50 };
        private double _sourceWidth = 1.0;
        private double _sourceHeight = 1.0;
        /// <summary>
        /// Each instance gets a new identity when it is constructed, so two clips never share an id
        /// unless it is set later.
        /// </summary>
        private Guid _id = Guid.NewGuid();
        /// <summary>
        /// Starts on HeadFrame and changes only through NotifyThumbnailModeChanged in this code.
        /// </summary>
        private TimelineThumbnailMode _thumbnailStripMode = TimelineThumbnailMode.HeadFrame;
        private string _thumbnailCacheKey = string.Empty;
        /// <summary>
        /// Both subscriptions have to be in place before items are added, or additions made earlier
        /// would raise no notifications.
        /// </summary>
        public TimelineClip()
        {
            // Through this handler, adding, removing or replacing an effect wires its events and
            // refreshes every effect-derived property.
            _effects.CollectionChanged += VideoEffectsCollectionChanged;
            _childLayerIds.CollectionChanged += ChildLayerIdsCollectionChanged;
        }

        /// <summary>
        /// Called for any effect change, whether the list changed, an effect property changed, a
        /// keyframe ripple ran or an effect was enabled or disabled, so any new property computed
        /// from effects must be added to this list or bound views will go stale.
        /// </summary>
        public void NotifyEffectsChanged()
        {
            // The pipeline flags are refreshed before any notification is raised, so handlers that
            // read them during the notifications see the new state.
            UpdatePipelineFlags();
            OnPropertyChanged(nameof(Effects));
            OnPropertyChanged(nameof(TimelineVolume));
            OnPropertyChanged(nameof(TrimVolume));
            OnPropertyChanged(nameof(MasterVolume));
            OnPropertyChanged(nameof(TransitionVolume));
            OnPropertyChanged(nameof(VolumeFadeInDuration));
            OnPropertyChanged(nameof(VolumeFadeOutDuration));
            OnPropertyChanged(nameof(EndTransitionPreviousTransformation));
            OnPropertyChanged(nameof(Brightness));
            OnPropertyChanged(nameof(Contrast));
            OnPropertyChanged(nameof(PrimaryTint));
            OnPropertyChanged(nameof(FlattenedVideoEffects));
            OnPropertyChanged(nameof(HueShift));
            OnPropertyChanged(nameof(ChildLayersSummary));
            OnPropertyChanged(nameof(ChildLayerVisibilityHint));
            OnPropertyChanged(nameof(HasChildLayerVisibilityHint));
            OnPropertyChanged(nameof(HasVisualEffect));
            OnPropertyChanged(nameof(HasSourceTrim));
            OnPropertyChanged(nameof(PlaybackTransformSignature));
        }
        /// <summary>
        /// Raises every property that depends on the child-layer id list, including
        /// FlattenedVideoEffects, which NotifyEffectsChanged also raises.
        /// </summary>
        public void NotifyChildLayersChanged()
        {
            OnPropertyChanged(nameof(ChildLayerIds));
            OnPropertyChanged(nameof(HasChildLayers));
            OnPropertyChanged(nameof(HasChildLayerSelection));
            OnPropertyChanged(nameof(ChildLayerSelectionSummary));
            OnPropertyChanged(nameof(DisplayedChildLayerIds));
            OnPropertyChanged(nameof(ChildLayersSummary));
            OnPropertyChanged(nameof(ChildLayerVisibilityHint));
            OnPropertyChanged(nameof(HasChildLayerVisibilityHint));
            OnPropertyChanged(nameof(FlattenedVideoEffects));
        }
        /// <summary>
        /// Null-safe, so it returns false when the collection is missing or empty.
        /// </summary>
        public bool HasChildLayers => ChildLayerIds != null && ChildLayerIds.Count > 0;
        private void ChildLayerIdsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
        {
            NotifyChildLayersChanged();
        }
        /// <summary>
        /// Every item in the changed lists is cast to ClipEffect by the foreach, so adding any
        /// other type throws InvalidCastException.
        /// </summary>
        private void VideoEffectsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
        {
            // Old items are unhooked before new ones are hooked; on a Replace both lists are
            // present, and the removed effect stops forwarding its events to this clip.
            if (args.OldItems != null)
            {
                foreach (ClipEffect oldEffect in args.OldItems)
                {
                    oldEffect.PropertyChanged -= OnEffectPropertyChanged;
                    oldEffect.IsEnabledChanged -= OnEffectsStateChanged;
                }
            }
            if (args.NewItems != null)
            {
                foreach (ClipEffect newEffect in args.NewItems)
                {
                    newEffect.PropertyChanged += OnEffectPropertyChanged;
                    newEffect.IsEnabledChanged += OnEffectsStateChanged;
                }
            }
            // Runs once per collection change, not once per item.
            NotifyEffectsChanged();
        }
        /// <summary>
        /// Enabling or disabling an effect also refreshes the motion clip name, which a plain
        /// property change does not.
        /// </summary>
        private void OnEffectsStateChanged(object sender, EventArgs e) { NotifyEffectsChanged(); RefreshMotionClipName(false); }
        private void OnEffectPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) => NotifyEffectsChanged();
        /// <summary>
        /// Rebases all keyframes after the clip's start is trimmed forward by trimDeltaSec seconds.
        /// Example with trimDeltaSec 2 and keyframes at 1, 3 and 5 s: the value sampled at 2 s
        /// becomes a keyframe at 0, the keyframe at 1 s is dropped, and those at 3 and 5 s move to
        /// 1 and 3 s. The same steps run for motion, crop, deform, camera, 3D space and each
        /// animated effect.
        /// </summary>
        public void RippleKeyframesStartTrim(double trimDeltaSec)
        {
            // Zero, negative and tiny deltas leave every track as it is.
            if (trimDeltaSec <= 0.0001) return; // Only ripple if trimming start forward

            // Transformation Keyframe Tracks
            if (MotionTrack != null && MotionTrack.HasKeyframes)
            {
                // Sampling has to happen before Clear, because the sample is read from the
                // keyframes that Clear removes.
                var restSample = ResolveTransform(trimDeltaSec);
                // ToList materialises the query before Clear; a lazy Where would yield nothing
                // once the collection is empty. The 0.001 s tolerance keeps a keyframe just before
                // the trim point, and Math.Max below clamps its new time to 0.
                var shifted = MotionTrack.Keyframes.Where(kf => kf.Time >= trimDeltaSec - 0.001).ToList();
                // The snapshot at time 0 keeps the clip's first visible frame equal to the
                // transform it had reached at the trim point.
                MotionTrack.Keyframes.Clear();
                // Snapshot the transform value at trimDeltaSec into a hard keyframe at t=0.
                // This ensures the clip resumes from exactly where it had animated to mid-clip.
                MotionTrack.Keyframes.Add(new Models.MotionKeyframe
                {
                    Time      = 0,
                    PositionX = restSample.PositionX,
                    PositionY = restSample.PositionY,
                    Scale     = restSample.Scale,
                    Rotation  = restSample.Rotation,
                    RotationX = restSample.RotationX,
                    RotationY = restSample.RotationY,
                    RotationZ = restSample.RotationZ,
                    ScaleZ    = restSample.ScaleZ,
                    PositionZ = restSample.PositionZ
                });
                // Clones are shifted so the objects captured in shifted are not changed in place.
                foreach (var kf in shifted)
                {
                    var k = kf.Clone();
                    k.Time = Math.Max(0.0, kf.Time - trimDeltaSec);
                    MotionTrack.Keyframes.Add(k);
                }
                // Motion changes go through NotifyMotionTrackChanged, while the other tracks raise
                // a plain property change for the track name.
                NotifyMotionTrackChanged();
            }

            // Crop follows the same sample, clear, snapshot and shift sequence, copying all six
            // crop values into the time-0 keyframe.
            if (CropTrack != null && CropTrack.HasKeyframes)
            {
                var restSample = CropTrack.Sample(trimDeltaSec);
                var shifted = CropTrack.Keyframes.Where(kf => kf.Time >= trimDeltaSec - 0.001).ToList();
                CropTrack.Keyframes.Clear();
                CropTrack.Keyframes.Add(new Models.CropKeyframe
                {
                    Time = 0,
                    Left = restSample.Left,
                    Top = restSample.Top,
                    Right = restSample.Right,
                    Bottom = restSample.Bottom,
                    CornerRadius = restSample.CornerRadius,
                    Rotation = restSample.Rotation
                });
                foreach (var kf in shifted)
                {
                    var k = kf.Clone();
                    k.Time = Math.Max(0.0, kf.Time - trimDeltaSec);
                    CropTrack.Keyframes.Add(k);
                }
                OnPropertyChanged(nameof(CropTrack));
            }

            // Deform uses the same steps, and the snapshot copies every skew, pinch, scale, edge,
            // curve and corner-radius value so the warp at the trim point is kept.
            if (DeformTrack != null && DeformTrack.HasKeyframes)
            {
                var restSample = DeformTrack.Sample(trimDeltaSec);
                var shifted = DeformTrack.Keyframes.Where(kf => kf.Time >= trimDeltaSec - 0.001).ToList();
                DeformTrack.Keyframes.Clear();
                DeformTrack.Keyframes.Add(new Models.DeformKeyframe
                {
                    Time = 0,
                    SkewX = restSample.SkewX,
                    SkewY = restSample.SkewY,
                    Pinch = restSample.Pinch,
                    PinchRadius = restSample.PinchRadius,
                    ScaleWidth = restSample.ScaleWidth,
                    ScaleHeight = restSample.ScaleHeight,
                    EdgeLeft = restSample.EdgeLeft,
                    EdgeRight = restSample.EdgeRight,
                    EdgeTop = restSample.EdgeTop,
                    EdgeBottom = restSample.EdgeBottom,
                    CurveTop = restSample.CurveTop,
                    CurveBottom = restSample.CurveBottom,
                    CurveLeft = restSample.CurveLeft,
                    CurveRight = restSample.CurveRight,
                    RadiusTopLeft = restSample.RadiusTopLeft,
                    RadiusTopRight = restSample.RadiusTopRight,
                    RadiusBottomRight = restSample.RadiusBottomRight,
                    RadiusBottomLeft = restSample.RadiusBottomLeft
                });
                foreach (var kf in shifted)
                {
                    var k = kf.Clone();
                    k.Time = Math.Max(0.0, kf.Time - trimDeltaSec);
                    DeformTrack.Keyframes.Add(k);
                }
                OnPropertyChanged(nameof(DeformTrack));
            }

            // Camera uses the same steps; the snapshot copies both the numeric values and the
            // flags sampled at the trim point.
            if (CameraTrack != null && CameraTrack.HasKeyframes)
            {
                var restSample = CameraTrack.Sample(trimDeltaSec);
                var shifted = CameraTrack.Keyframes.Where(kf => kf.Time >= trimDeltaSec - 0.001).ToList();
                CameraTrack.Keyframes.Clear();
                CameraTrack.Keyframes.Add(new Models.CameraKeyframe
                {
                    Time = 0,
                    PosX = restSample.PosX,
                    PosY = restSample.PosY,
                    PosZ = restSample.PosZ,
                    Pitch = restSample.Pitch,
                    Yaw = restSample.Yaw,
                    Roll = restSample.Roll,
                    Fov = restSample.Fov,
                    AnchorPoint = restSample.AnchorPoint,
                    AutoCenter = restSample.AutoCenter,
                    DofEnabled = restSample.DofEnabled,
                    FocusDistance = restSample.FocusDistance,
                    BlurAmount = restSample.BlurAmount,
                    FocalLength = restSample.FocalLength,
                    ChangeBlur = restSample.ChangeBlur,
                    ChangeLight = restSample.ChangeLight,
                    ScenePitch = restSample.ScenePitch,
                    SceneYaw = restSample.SceneYaw,
                    SceneRoll = restSample.SceneRoll
                });
                foreach (var kf in shifted)
                {
                    var k = kf.Clone();
                    k.Time = Math.Max(0.0, kf.Time - trimDeltaSec);
                    CameraTrack.Keyframes.Add(k);
                }
                OnPropertyChanged(nameof(CameraTrack));
            }

            // Space3D is sampled through ResolveSpace3D rather than the track's own Sample, and
            // its time-0 keyframe is added with AddOrUpdate instead of a direct Add.
            if (Space3DTrack != null && Space3DTrack.HasKeyframes)
            {
                var restSample = ResolveSpace3D(trimDeltaSec);
                var shifted = Space3DTrack.Keyframes.Where(kf => kf.Time >= trimDeltaSec - 0.001).ToList();
                Space3DTrack.Keyframes.Clear();
                Space3DTrack.AddOrUpdate(0.0, restSample.PosX, restSample.PosY, restSample.PosZ,
                    restSample.Scale, restSample.RotX, restSample.RotY, restSample.RotZ, null);
                foreach (var kf in shifted)
                {
                    var k = kf.Clone();
                    k.Time = Math.Max(0.0, kf.Time - trimDeltaSec);
                    Space3DTrack.Keyframes.Add(k);
                }
                OnPropertyChanged(nameof(Space3DTrack));
            }

            // Effect Keyframes
            if (Effects != null)
            {
                // Effects without a keyframe track, or with an empty one, are skipped.
                foreach (var eff in Effects)
                {
                    if (eff.KeyframeTrack != null && eff.KeyframeTrack.HasKeyframes)
                    {
                        // Case-insensitive keys match the parameter-name lookups the keyframe
                        // track receives.
                        var restNumeric = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                        var restColors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                        // Each numeric parameter is sampled with its current value as fallback,
                        // and each color parameter falls back to its hex value and then to white
                        // when the sample is null; other parameter kinds get no time-0 value.
                        foreach (var p in eff.Parameters)
                        {
                            if (p.IsNumeric)
                                restNumeric[p.Name] = eff.KeyframeTrack.Sample(trimDeltaSec, p.Name, p.Value);
                            else if (p.IsColorParameter)
                                restColors[p.Name] = eff.KeyframeTrack.SampleColor(trimDeltaSec, p.Name, p.ColorHex) ?? TimelineFlatAssetKind.HexWhite;
                        }

                        // Materialised before Clear for the same reason as with the transform
                        // tracks.
                        var shifted = eff.KeyframeTrack.Keyframes.Where(kf => kf.Time >= trimDeltaSec - 0.001).ToList();
                        eff.KeyframeTrack.Keyframes.Clear();

                        // The snapshot keyframe carries no easing.
                        eff.KeyframeTrack.AddOrUpdate(0.0, restNumeric, restColors, TimelineFlatAssetKind.None);
                        foreach (var kf in shifted)
                        {
                            var k = kf.Clone();
                            k.Time = Math.Max(0.0, kf.Time - trimDeltaSec);
                            eff.KeyframeTrack.Keyframes.Add(k);
                        }
                        // Refreshes the effect's cached keyframe times after they have been
                        // rewritten.
                        eff.RefreshKeyframeTimes();
                    }
                }
                // Runs once after all effects are processed, and it runs whenever Effects is
                // non-null, even if no effect had keyframes.
                NotifyEffectsChanged();
            }
        }
    }

    public partial class TimelineClip
    {
        // Lifecycle and editor-facing display logic: sync transformation tracks, ripple keyframes when start is trimmed, and schedule thumbnail generation.
        public void EnsureDefaultTransformationEffect()
        {
            // A null collection is replaced with an empty one so the count and search below can
            // run.
            if (_effects == null) _effects = new ObservableCollection<ClipEffect>();
            // A transformation effect is created only when none exists, so repeated calls do not
            // add duplicates.
            if (_effects.Count(e => ClipEffectCatalog.IsTransformationEffect(e.Name)) == 0)
            {
                // The catalog may return null, in which case no default effect is added.
                var def = ClipEffectCatalog.CreateEffect(ClipEffectCatalog.Transformation);
                if (def != null)
                {
                    // The new effect starts enabled, selected and expanded and is inserted at
                    // index 0, putting it first in the effect list.
                    def.IsEnabled = true; def.IsSelected = true; def.IsExpanded = true;
                    _effects.Insert(0, def); IsTransformBypassed = false;
                }
            }
            // Only the first transformation effect is synced when there are several.
            var transformEffect = _effects.FirstOrDefault(e => ClipEffectCatalog.IsTransformationEffect(e.Name));
            if (transformEffect != null)
            {
                // Motion to effect runs only when MotionTrack has keyframes and the effect has
                // none; if both or neither have keyframes, nothing is copied in either direction.
                if (MotionTrack != null && MotionTrack.HasKeyframes && (transformEffect.KeyframeTrack == null || !transformEffect.KeyframeTrack.HasKeyframes))
                {
                    transformEffect.KeyframeTrack ??= new EffectKeyframeTrack();
                    transformEffect.KeyframeTrack.Enabled = MotionTrack.Enabled;
                    // The effect counts as animated only with at least two keyframes; a single
                    // keyframe is a fixed value.
                    transformEffect.IsAnimated = MotionTrack.Keyframes.Count > 1;
                    foreach (var kf in MotionTrack.Keyframes)
                    {
                        // Motion scale is a factor and the effect stores a percentage, so a scale
                        // of 1.5 becomes 150 and a scale of 0 or below is treated as 1 and becomes
                        // 100; xscale and yscale copy the uniform scale and opacity is always
                        // written as 1.0.
                        var d = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["x"] = kf.PositionX, ["y"] = kf.PositionY, ["scale"] = (kf.Scale <= 0 ? 1.0 : kf.Scale) * 100.0,
                            ["xscale"] = (kf.Scale <= 0 ? 1.0 : kf.Scale) * 100.0, ["yscale"] = (kf.Scale <= 0 ? 1.0 : kf.Scale) * 100.0, ["rot"] = kf.Rotation, ["opacity"] = 1.0
                        };
                        // Keyframes are written at the same times with the motion easing, or None
                        // when the easing is null.
                        transformEffect.KeyframeTrack.AddOrUpdate(kf.Time, d, new Dictionary<string, string>(), kf.Easing ?? TimelineFlatAssetKind.None);
                    }
                    // The early return stops the reverse copy from running on the keyframes just
                    // written.
                    transformEffect.RefreshKeyframeTimes(); transformEffect.IsEnabled = true; IsTransformBypassed = false; return;
                }
                // Effect to motion runs only when the effect has keyframes and MotionTrack has
                // none.
                if (transformEffect.KeyframeTrack != null && transformEffect.KeyframeTrack.HasKeyframes && (MotionTrack == null || !MotionTrack.HasKeyframes))
                {
                    MotionTrack ??= new MotionKeyframeTrack(); MotionTrack.Enabled = transformEffect.KeyframeTrack.Enabled;
                    foreach (var kf in transformEffect.KeyframeTrack.Keyframes)
                    {
                        // A key missing from an effect keyframe falls back to the clip's current
                        // property value.
                        double px = kf.Values.TryGetValue("x", out var x) ? x : PositionX, py = kf.Values.TryGetValue("y", out var y) ? y : PositionY;
                        // The percentage is turned back into a factor, so 150 becomes 1.5; a
                        // missing scale uses the clip's current Scale.
                        double sc = kf.Values.TryGetValue("scale", out var s) ? s / 100.0 : Scale, rf = kf.Values.TryGetValue("rot", out var r) ? r : Rotation;
                        // The 3D rotations, ScaleZ and PositionZ come from the clip's current
                        // values, not from the keyframe, and a non-positive scale or ScaleZ is
                        // stored as 1.0.
                        MotionTrack.AddOrUpdate(kf.Time, px, py, sc <= 0 ? 1.0 : sc, rf, RotationX, RotationY, RotationZ, ScaleZ <= 0 ? 1.0 : ScaleZ, PositionZ, kf.Easing ?? TimelineFlatAssetKind.None);
                    }
                    transformEffect.IsEnabled = true; IsTransformBypassed = false;
                }
            }
        }

        /// <summary>
        /// Rebuilds MotionTrack from a transformation effect's keyframes, replacing all existing
        /// motion keyframes.
        /// </summary>
        public void SyncMotionTrackFromEffect(ClipEffect? eff)
        {
            // The effect counts as a transformation when either its flag or the
            // IsTransformationEffect check says so.
            if (eff == null || (!eff.IsTransformation && !IsTransformationEffect(eff))) return;
            if (eff.KeyframeTrack == null) return;
            
            // A motion track is created if the clip has none, so this call can be the first one to
            // give the clip motion keyframes.
            MotionTrack ??= new MotionKeyframeTrack();
            MotionTrack.Enabled = eff.KeyframeTrack.Enabled;
            // The old keyframes are copied before Clear so their 3D values can be reused below.
            var oldKfs = MotionTrack.Keyframes.ToList();
            MotionTrack.Keyframes.Clear();
            
            foreach (var ekf in eff.KeyframeTrack.Keyframes)
            {
                // A previous motion keyframe within 0.001 s of the effect keyframe counts as the
                // same moment.
                var existing = oldKfs.FirstOrDefault(k => Math.Abs(k.Time - ekf.Time) < 0.001);
                double px = ekf.Values.TryGetValue("x", out var x) ? x : PositionX;
                double py = ekf.Values.TryGetValue("y", out var y) ? y : PositionY;
                // The effect stores scale as a percentage, so 250 becomes 2.5.
                double sc = ekf.Values.TryGetValue("scale", out var s) ? s / 100.0 : Scale;
                double rf = ekf.Values.TryGetValue("rot", out var r) ? r : Rotation;
                // The 3D values are resolved in three steps: the effect's value, then the old
                // keyframe at the same time, then the clip's current property.
                double rx = ekf.Values.TryGetValue("rotx", out var rx_val) ? rx_val : (existing?.RotationX ?? RotationX);
                double ry = ekf.Values.TryGetValue("roty", out var ry_val) ? ry_val : (existing?.RotationY ?? RotationY);
                double rz = ekf.Values.TryGetValue("rotz", out var rz_val) ? rz_val : (existing?.RotationZ ?? RotationZ);
                // Unlike scale, zscale is read as a raw factor with no division by 100, matching
                // how SyncEffectFromMotionTrack writes it.
                double sz = ekf.Values.TryGetValue("zscale", out var sz_val) ? sz_val : (existing?.ScaleZ ?? (ScaleZ <= 0 ? 1.0 : ScaleZ));
                double pz = ekf.Values.TryGetValue("z", out var pz_val) ? pz_val : (existing?.PositionZ ?? PositionZ);
                // Non-positive scale values are stored as 1.0, so a keyframe with scale 0 becomes
                // full size.
                MotionTrack.AddOrUpdate(ekf.Time, px, py, sc <= 0 ? 1.0 : sc, rf, rx, ry, rz, sz <= 0 ? 1.0 : sz, pz, ekf.Easing ?? TimelineFlatAssetKind.None);
            }
            
            // Unlike the reverse sync, this direction raises the motion-track notifications.
            NotifyMotionTrackChanged();
        }

        /// <summary>
        /// Rebuilds the effect's keyframe track from MotionTrack, the reverse of
        /// SyncMotionTrackFromEffect, replacing every existing effect keyframe.
        /// </summary>
        public void SyncEffectFromMotionTrack(ClipEffect? eff)
        {
            if (eff == null || (!eff.IsTransformation && !IsTransformationEffect(eff))) return;
            if (MotionTrack == null) return;
            
            // A missing effect track is created, and its enabled state follows the motion track.
            eff.KeyframeTrack ??= new EffectKeyframeTrack();
            eff.KeyframeTrack.Enabled = MotionTrack.Enabled;
            eff.KeyframeTrack.Keyframes.Clear();
            
            foreach (var mkf in MotionTrack.Keyframes)
            {
                // Scale becomes a percentage with non-positive values treated as 1, so 0 turns
                // into 100; xscale and yscale mirror it, opacity is always 1.0, and zscale is
                // written as a raw factor.
                var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                {
                    ["x"] = mkf.PositionX, ["y"] = mkf.PositionY,
                    ["scale"] = (mkf.Scale <= 0 ? 1.0 : mkf.Scale) * 100.0,
                    ["xscale"] = (mkf.Scale <= 0 ? 1.0 : mkf.Scale) * 100.0,
                    ["yscale"] = (mkf.Scale <= 0 ? 1.0 : mkf.Scale) * 100.0,
                    ["rot"] = mkf.Rotation, ["opacity"] = 1.0,
                    ["rotx"] = mkf.RotationX, ["roty"] = mkf.RotationY, ["rotz"] = mkf.RotationZ,
                    ["zscale"] = mkf.ScaleZ, ["z"] = mkf.PositionZ
                };
                // Color values are always empty for transformation keyframes.
                eff.KeyframeTrack.AddOrUpdate(mkf.Time, values, new Dictionary<string, string>(), mkf.Easing ?? TimelineFlatAssetKind.None);
            }
            // Refreshes the effect's cached keyframe times; no effect-change notification is
            // raised here.
            eff.RefreshKeyframeTimes();
        }

        /// <summary>
        /// Stores the mode and starts the matching thumbnail work; the tasks are discarded, so the
        /// method returns without waiting for them.
        /// </summary>
        public void NotifyThumbnailModeChanged(TimelineThumbnailMode mode)
        {
            _thumbnailStripMode = mode;
            // Only HeadMidTail and Filmstrip start extra work; every other mode just stores the
            // value and refreshes the display properties.
            if (mode == TimelineThumbnailMode.HeadMidTail)
                _ = EnsureMidAndTailThumbnailsAsync(); 
            else if (mode == TimelineThumbnailMode.Filmstrip) 
                _ = UpdateFilmstripAsync();
            // Raised right away, before the background thumbnail work finishes.
            NotifyVisualPreferencesChanged();
        }

        /// <summary>
        /// Raises change notifications for the layout, thumbnail-visibility, surface and text-brush
        /// properties, so bindings recompute them after a visual preference changes.
        /// </summary>
        public void NotifyVisualPreferencesChanged() { OnPropertyChanged(nameof(ClipDisplayLeft)); OnPropertyChanged(nameof(ClipDisplayTop)); OnPropertyChanged(nameof(ShowThumbnailArea)); OnPropertyChanged(nameof(ShowThumbnail)); OnPropertyChanged(nameof(Surface)); OnPropertyChanged(nameof(TextToneBrush)); }
    }
}
