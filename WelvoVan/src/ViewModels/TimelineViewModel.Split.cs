using System;
using System.Collections.Generic;
using WelvoVan.Models;
using WelvoVan.Services;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Controls;

namespace WelvoVan.ViewModels
{
    public partial class TimelineViewModel : ObservableObject
    {
        [RelayCommand]
        public void SplitClipAtPlayhead(TimelineClip? target = null)
        {
            // Auto-deactivate Play Mode so the user can edit the split immediately
            // without first hunting for the pause button.
            if (IsPlaying) IsPlaying = false;

            // Resolve the set of clips to split. Priority order:
            // 1. Explicitly passed `target` (context menu right-click on a specific clip).
            // 2. Any clips the user has multi-selected under the playhead.
            // 3. Every unlocked clip crossing the playhead (legacy behaviour, only used
            //    if the above fail — e.g. F-key split from the keyboard).
            List<TimelineClip> clipsToSplit;
            if (target != null)
            {
                // An explicit target that is locked or does not cross the playhead cancels the
                // whole split. There is no fallback to other clips.
                if (!target.IsLocked && target.ContainsTime(PlayheadPosition))
                {
                    clipsToSplit = new List<TimelineClip> { target };
                }
                else return;
            }
            else
            {
                var allIntersectingClips = Tracks
                    .Where(t => !t.IsLocked)
                    .SelectMany(t => t.Clips)
                    .Where(c => !c.IsLocked && c.ContainsTime(PlayheadPosition))
                    .ToList();

                // If exactly one clip crosses the playhead, use it — selection state is
                // irrelevant (F-key / toolbar button path).
                if (allIntersectingClips.Count == 1)
                {
                    clipsToSplit = allIntersectingClips;
                }
                else if (allIntersectingClips.Count > 1)
                {
                    // Multiple overlapping clips: prefer ones the user has selected.
                    clipsToSplit = allIntersectingClips.Where(c => c.IsSelected).ToList();

                    // Still nothing selected? Try to infer from selected tracks —
                    // useful when the user picked a track in the timeline but the
                    // overlapping clips belong to different tracks.
                    if (clipsToSplit.Count == 0)
                    {
                        // Only the first selected track is consulted, even when several tracks are
                        // selected.
                        var selectedTrack = Tracks.FirstOrDefault(t => t.IsSelected);
                        if (selectedTrack != null)
                        {
                            clipsToSplit = selectedTrack.Clips
                                .Where(c => !c.IsLocked && c.ContainsTime(PlayheadPosition))
                                .ToList();
                        }
                        // No selection at all — split every overlapping clip so the
                        // legacy behaviour is preserved as the fallback.
                        if (clipsToSplit.Count == 0)
                            clipsToSplit = allIntersectingClips;
                    }
                }
                else
                {
                    clipsToSplit = new List<TimelineClip>();
                }
            }

            // Adjustment-group closure: a selected Adjuster splits its full member set;
            // a selected member splits its Adjuster (+siblings). Idempotent for already-
            // co-selected sets.
            if (clipsToSplit.Count > 0) clipsToSplit = ExpandToGroupMembers(clipsToSplit);

            // This is reached when nothing crosses the playhead, or when group expansion yields
            // nothing. The split only logs a warning and returns before any state changes or undo
            // records.
            if (clipsToSplit.Count == 0)
            {
                AppLogger.LogWarning($"{"分"}{"割"}{"対"}象{"の"}{"ク"}{"リ"}{"ッ"}{"プ"}{"が"}{"見"}{"つ"}{"か"}{"り"}{"ま"}{"せ"}{"ん"}{"。"} {PlayheadPosition}", Constants.TimelineSource);
                return;
            }

            // When multiple clips are split together, the head halves share one fresh
            // group id and the tail halves share another.
            var splitGroupOriginId = (clipsToSplit.Count > 1) ? (Guid?)Guid.NewGuid() : null;
            // Two separate ids are made, so the head halves and the tail halves of a multi-clip
            // split form two distinct groups. With a single clip both ids stay null and GroupId is
            // left untouched.
            var splitGroupId = (clipsToSplit.Count > 1) ? (Guid?)Guid.NewGuid() : null;

            // Adjustment clips host groups of timeline clips via GroupId, so the split must
            // propagate a GroupId per sub-clip and reparent any Space3D children that point
            // at the pre-split ID to the appropriate new half. Without these operations the
            // split would leave Space 3D children pointing at a stale UUID.
            bool hasAdjustmentOrSpace3D = clipsToSplit.Any(c =>
                (c.IsAdjustmentClip && (c.HasChildLayers || c.IsSpace3D)) ||
                c.Space3DParentId.HasValue);
            string? adjGroupColor = null;
            // A group colour is only drawn when a multi-clip split involves adjustment or 3D
            // clips. Otherwise tail groups get the fixed cyan accent, or no colour when nothing is
            // grouped.
            if (hasAdjustmentOrSpace3D && splitGroupId != null)
            {
                adjGroupColor = GetNextAdjustmentGroupColor(Tracks.SelectMany(t => t.Clips));
            }

            var splitMapping = new List<(TimelineClip oldClip, TimelineClip newClip)>();
            TimelineClip? lastSplitNewClip = null;
            var splitActions = new List<IUndoableAction>();

            // The main window's DataContext is the fallback when MainViewModel is not set. Track
            // caches are invalidated before any clip changes.
            var mainVm = MainViewModel ?? Application.Current?.MainWindow?.DataContext as MainViewModel;
            mainVm?.InvalidateTrackCaches();

            IsBatchModifying = true;
            try
            {
                foreach (var clipToSplit in clipsToSplit)
                {
                TimeSpan offset = PlayheadPosition - clipToSplit.StartTime;
                // Splits closer than 0.033 s to either end are skipped, so neither half is shorter
                // than about one frame at 30 fps. A skipped clip adds no mapping and no undo
                // action.
                if (offset.TotalSeconds < 0.033) continue;
                // Tail-length guard: a 10 s clip split at 9.98 s is skipped here, because the 0.02
                // s tail falls under the 0.033 s minimum.
                if ((clipToSplit.Duration - offset).TotalSeconds < 0.033) continue;

                int trackIndex = clipToSplit.TrackIndex;
                // TrackIndex is checked against Tracks again, because a stale index would throw in
                // the indexer below. Such a clip is skipped rather than splitting the wrong layer.
                if (trackIndex < 0 || trackIndex >= Tracks.Count) continue;
                var layer = Tracks[trackIndex];
                if (layer.IsLocked) continue;

                // The pre-split duration, split-tail flag and fade-out are captured before any
                // mutation. SplitClipAction needs them to restore the head on undo, and the tail
                // inherits them.
                TimeSpan originalDuration = clipToSplit.Duration;
                bool oldIsSplitTail = clipToSplit.IsSplitTail;
                TimeSpan originalFadeOutDuration = clipToSplit.FadeOutDuration;
                string originalFadeOutTransition = clipToSplit.FadeOutTransition;
                var headBeforeSplit = ClipSnapshot.Capture(clipToSplit);

                // Preserve the original clip-to-clip crossfade for the transition into the split.
                // Audio and transition state move to the new Tail clip; the old Head only fades into black.
                clipToSplit.FadeOutDuration = TimeSpan.Zero;
                // These values are read after FadeOutDuration is zeroed but before the crossfade
                // fields are reset. Moving these reads below the resets would hand the tail the
                // reset values.
                string originalFadeOutEasing = clipToSplit.FadeOutEasing;
                string originalTailCrossfadeTransition = clipToSplit.TailCrossfadeTransition;
                string originalTailCrossfadeEasing = clipToSplit.TailCrossfadeEasing;
                clipToSplit.TailCrossfadeTransition = Constants.IntraClipCrossfadeNone;
                clipToSplit.TailCrossfadeEasing = Constants.EasingLinear;

                // Effective speed factor: source-time = local-time × speed, so the tail's
                // source start is advanced by the speed-corrected offset.
                double effSpeed = clipToSplit.Speed > 0 ? clipToSplit.Speed : 1.0;
                // Worked example: a split 4 s into a clip playing at 2x advances the tail's
                // SourceStartTime by 8 s of source media. A Speed of zero or below is treated as
                // 1.0, so the tail starts exactly at the split point in the source.
                TimeSpan headToTailDelta = TimeSpan.FromSeconds(offset.TotalSeconds * effSpeed);
                // A reversed clip plays its source window backwards, so the head plays the window's
                // end: the head's start moves forward by the tail's source length and the tail
                // keeps the original start.
                if (clipToSplit.IsReversed)
                {
                    headToTailDelta = -TimeSpan.FromSeconds((originalDuration - offset).TotalSeconds * effSpeed);
                    clipToSplit.SourceStartTime -= headToTailDelta;
                }
                clipToSplit.ClearCrossfadeState();

                // Trim the original clip down to the head.
                clipToSplit.Duration = offset;
                // The head now ends at a cut, so it is marked as a split tail. The new clip takes
                // the head role and inherits the original's old tail flag.
                clipToSplit.IsSplitTail = true;
                if (splitGroupOriginId != null)
                {
                    clipToSplit.GroupId = splitGroupOriginId;
                    if (!hasAdjustmentOrSpace3D)
                        clipToSplit.Space3DGroupColor = Constants.AccentCyan;
                }

                // Create the new Tail clip: a full copy of the head (crop, blend, grading, LUT and
                // the rest), with its own span, source start, fades and group.
                var newClip = clipToSplit.Clone();
                newClip.StartTime = PlayheadPosition;
                newClip.Duration = originalDuration - offset;
                newClip.SourceStartTime = clipToSplit.SourceStartTime + headToTailDelta;
                newClip.IsSplitHead = true;
                newClip.IsSplitTail = oldIsSplitTail;
                newClip.FadeInDuration = TimeSpan.Zero;
                newClip.HeadCrossfadeTransition = null;
                newClip.HeadCrossfadeEasing = null;
                newClip.FadeOutDuration = originalFadeOutDuration;
                newClip.FadeOutTransition = originalFadeOutTransition;
                newClip.FadeOutEasing = originalFadeOutEasing;
                newClip.TailCrossfadeTransition = originalTailCrossfadeTransition;
                newClip.TailCrossfadeEasing = originalTailCrossfadeEasing;
                newClip.ModifiesClipId = null;
                newClip.ChildLayerIds.Clear();
                newClip.GroupId = splitGroupId;
                newClip.Space3DGroupColor = splitGroupId != null
                    ? (hasAdjustmentOrSpace3D ? adjGroupColor : Constants.AccentCyan)
                    : null;
                // Cached thumbnail and filmstrip paths would show the head's frames. They are
                // cleared so the tail gets its own.
                newClip.ClipThumbnailPath = null;
                newClip.ClipFilmstripPath = null;
                newClip.MidFrameThumbnailPath = null;
                newClip.TailFrameThumbnailPath = null;
                newClip.ClearCrossfadeState();

                // Preserve filter/transform keyframes across the split. Head keeps intro keyframes,
                // tail (new clip) keeps the rest with times rebased so the tail's own intro works too.
                double splitClipTime = offset.TotalSeconds;
                // The tail copies every keyed track, shifted; a disabled motion track with two or more
                // keys still plays (ResolveTransform), so it is shifted too.
                {
                    var motion = clipToSplit.MotionTrack;
                    if (motion != null && motion.HasKeyframes && (motion.Enabled || motion.Keyframes.Count > 1))
                    {
                        var tailMotion = new MotionKeyframeTrack { Enabled = motion.Enabled };
                        // Prepend a synthetic keyframe at the tail's local zero holding the
                        // transform sampled at the split point.
                        var atSplit = clipToSplit.ResolveTransform(splitClipTime);
                        // The synthetic keyframe at 0 s holds the value sampled at the split.
                        // Without it the tail would start from its first later keyframe and
                        // visibly jump.
                        tailMotion.Keyframes.Add(new MotionKeyframe
                        {
                            Time = 0.0,
                            PositionX = atSplit.PositionX,
                            PositionY = atSplit.PositionY,
                            Scale     = atSplit.Scale,
                            Rotation  = atSplit.Rotation,
                            RotationX = atSplit.RotationX,
                            RotationY = atSplit.RotationY,
                            RotationZ = atSplit.RotationZ,
                            ScaleZ = atSplit.ScaleZ,
                            PositionZ = atSplit.PositionZ
                        });
                        foreach (var kfm in motion.Keyframes)
                        {
                            // The 0.001 s tolerance drops a keyframe sitting right at the split,
                            // because the synthetic 0 s keyframe already stands in for it.
                            // Example: with a split at 3.0 s, keys at 1.0 s and 3.0005 s are
                            // dropped, and a key at 5.0 s becomes 2.0 s on the tail.
                            if (kfm.Time > splitClipTime + 0.001)
                            {
                                var k = kfm.Clone();
                                // Math.Max clamps the rebased time to zero, so no tail keyframe
                                // gets a negative time.
                                k.Time = Math.Max(0, kfm.Time - splitClipTime);
                                tailMotion.Keyframes.Add(k);
                            }
                        }
                        newClip.MotionTrack = tailMotion;
                    }

                    var crop = clipToSplit.CropTrack;
                    if (crop != null && crop.HasKeyframes)
                    {
                        var tailCrop = new CropKeyframeTrack { Enabled = crop.Enabled };
                        var atSplit = crop.Sample(splitClipTime);
                        tailCrop.Keyframes.Add(new CropKeyframe
                        {
                            Time = 0.0,
                            Left = atSplit.Left, Top = atSplit.Top, Right = atSplit.Right,
                            Bottom = atSplit.Bottom, CornerRadius = atSplit.CornerRadius,
                            Rotation = atSplit.Rotation
                        });
                        foreach (var kfm in crop.Keyframes)
                        {
                            if (kfm.Time > splitClipTime + 0.001)
                            {
                                var k = kfm.Clone();
                                k.Time = Math.Max(0, kfm.Time - splitClipTime);
                                tailCrop.Keyframes.Add(k);
                            }
                        }
                        newClip.CropTrack = tailCrop;
                    }

                    var deform = clipToSplit.DeformTrack;
                    if (deform != null && deform.HasKeyframes)
                    {
                        var tailDeform = new DeformKeyframeTrack { Enabled = deform.Enabled };
                        var atSplit = deform.Sample(splitClipTime);
                        tailDeform.Keyframes.Add(new DeformKeyframe
                        {
                            Time = 0.0,
                            SkewX = atSplit.SkewX, SkewY = atSplit.SkewY,
                            Pinch = atSplit.Pinch, PinchRadius = atSplit.PinchRadius,
                            ScaleWidth = atSplit.ScaleWidth, ScaleHeight = atSplit.ScaleHeight,
                            EdgeLeft = atSplit.EdgeLeft, EdgeRight = atSplit.EdgeRight,
                            EdgeTop = atSplit.EdgeTop, EdgeBottom = atSplit.EdgeBottom,
                            CurveTop = atSplit.CurveTop, CurveBottom = atSplit.CurveBottom,
                            CurveLeft = atSplit.CurveLeft, CurveRight = atSplit.CurveRight,
                            RadiusTopLeft = atSplit.RadiusTopLeft, RadiusTopRight = atSplit.RadiusTopRight,
                            RadiusBottomRight = atSplit.RadiusBottomRight, RadiusBottomLeft = atSplit.RadiusBottomLeft
                        });
                        foreach (var kfm in deform.Keyframes)
                        {
                            if (kfm.Time > splitClipTime + 0.001)
                            {
                                var k = kfm.Clone();
                                k.Time = Math.Max(0, kfm.Time - splitClipTime);
                                tailDeform.Keyframes.Add(k);
                            }
                        }
                        newClip.DeformTrack = tailDeform;
                    }

                    var camera = clipToSplit.CameraTrack;
                    if (camera != null && camera.HasKeyframes)
                    {
                        var tailCamera = new CameraKeyframeTrack { Enabled = camera.Enabled };
                        var atSplit = camera.Sample(splitClipTime);
                        tailCamera.Keyframes.Add(new CameraKeyframe
                        {
                            Time = 0.0,
                            PosX = atSplit.PosX, PosY = atSplit.PosY, PosZ = atSplit.PosZ,
                            Pitch = atSplit.Pitch, Yaw = atSplit.Yaw, Roll = atSplit.Roll, Fov = atSplit.Fov,
                            AnchorPoint = atSplit.AnchorPoint, AutoCenter = atSplit.AutoCenter,
                            DofEnabled = atSplit.DofEnabled, FocusDistance = atSplit.FocusDistance,
                            BlurAmount = atSplit.BlurAmount, FocalLength = atSplit.FocalLength,
                            ChangeBlur = atSplit.ChangeBlur, ChangeLight = atSplit.ChangeLight,
                            ScenePitch = atSplit.ScenePitch, SceneYaw = atSplit.SceneYaw, SceneRoll = atSplit.SceneRoll
                        });
                        foreach (var kfm in camera.Keyframes)
                        {
                            if (kfm.Time > splitClipTime + 0.001)
                            {
                                var k = kfm.Clone();
                                k.Time = Math.Max(0, kfm.Time - splitClipTime);
                                tailCamera.Keyframes.Add(k);
                            }
                        }
                        newClip.CameraTrack = tailCamera;
                    }

                    var space3d = clipToSplit.Space3DTrack;
                    if (space3d != null && space3d.HasKeyframes)
                    {
                        var tailS3 = new Space3DKeyframeTrack { Enabled = space3d.Enabled };
                        var atSplit = clipToSplit.ResolveSpace3D(splitClipTime);
                        // Space 3D uses AddOrUpdate for its 0 s key and raw Add for later ones.
                        // The later times are all above 0.001, so they cannot collide with the 0 s
                        // key.
                        tailS3.AddOrUpdate(0.0, atSplit.PosX, atSplit.PosY, atSplit.PosZ, atSplit.Scale,
                            atSplit.RotX, atSplit.RotY, atSplit.RotZ, null);
                        foreach (var kfm in space3d.Keyframes)
                        {
                            if (kfm.Time > splitClipTime + 0.001)
                            {
                                var k = kfm.Clone();
                                k.Time = Math.Max(0, kfm.Time - splitClipTime);
                                tailS3.Keyframes.Add(k);
                            }
                        }
                        newClip.Space3DTrack = tailS3;
                    }

                    // Effect keyframes: per effect, sample at split time to give the tail a synthetic zero
                    // keyframe, then copy any keyframes after split (rebased). The tail's cloned effects
                    // carry the original keyframes, so they are cleared first.
                    if (newClip.Effects != null)
                    {
                        foreach (var effect in newClip.Effects)
                        {
                            var track = effect.KeyframeTrack;
                            if (track == null || !track.HasKeyframes) continue;

                            // Sample each numeric parameter at the split point to seed the tail's 0s keyframe.
                            var atSplit = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                            var colorAtSplit = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            
                            foreach (var p in effect.Parameters)
                            {
                                if (p.IsNumeric)
                                {
                                    atSplit[p.Name] = track.Sample(splitClipTime, p.Name, p.Value);
                                }
                                else if (p.IsColorParameter)
                                {
                                    // A colour parameter that cannot be sampled falls back to the
                                    // magenta constant, so the 0 s keyframe always has an entry
                                    // for it.
                                    colorAtSplit[p.Name] = track.SampleColor(splitClipTime, p.Name, p.ColorHex) ?? Constants.EffectColorMagenta;
                                }
                            }

                            // The future keyframes must be materialised with ToList before Clear.
                            // A deferred query would otherwise see an empty list.
                            var futureKeyframes = track.Keyframes.Where(k => k.Time > splitClipTime + 0.001).ToList();

                            track.Keyframes.Clear();
                            track.AddOrUpdate(0.0, atSplit, colorAtSplit, Constants.EasingLinear);
                            foreach (var kf in futureKeyframes)
                            {
                                var k = kf.Clone();
                                k.Time = Math.Max(0, kf.Time - splitClipTime);
                                track.Keyframes.Add(k);
                            }
                            // This runs after the keyframe list is rebuilt, so the effect's cached
                            // keyframe times match the new track.
                            effect.RefreshKeyframeTimes();
                        }
                    }
                }

                // The tail is added before the head's keyframes are trimmed. The tail's keyframes
                // were already built from the untrimmed head tracks above.
                layer.Clips.Add(newClip);
                lastSplitNewClip = newClip;

                // Track the split relationship so parent/child links can be remapped
                // once every split half exists.
                splitMapping.Add((clipToSplit, newClip));

                // Thumbnails are optionally regenerated when Refresh Head Frame is active.
                if (RefreshHeadFrameOnTrim)
                {
                    RegenerateStillsAsync(clipToSplit, false);
                    RegenerateStillsAsync(newClip, true);
                }
                RefreshFilmstrip(clipToSplit);
                RefreshFilmstrip(newClip);

                AppLogger.LogInfo($"{"\"{"}{clipToSplit.Name}{"\""}{"を"}{"分"}{"割"}{"し"}{"ま"}{"し"}{"た"}{"。"} {PlayheadPosition}", Constants.TimelineSource);
                // The undo action receives the values captured before mutation, not the current
                // head state.
                splitActions.Add(new SplitClipAction(
                    this,
                    clipToSplit,
                    newClip,
                    trackIndex,
                    originalDuration,
                    offset,
                    oldIsSplitTail,
                    originalFadeOutDuration,
                    originalFadeOutTransition,
                    headBeforeSplit));

                // Prevent the Head clip from carrying over the Tail's boundary movements.
                // NOTE: The Head clip holds the FIRST half of the split. Its Motion keyframes
                // should only reach up to the split playhead position (offset). Holding
                // keyframes beyond that point mis-applies the second-half motion onto the
                // Head clip.
                {
                    var motion = clipToSplit.MotionTrack;
                    if (motion != null && motion.HasKeyframes && motion.Enabled)
                    {
                        // The head state is sampled before trimming. After later keyframes are
                        // removed, sampling at the split would no longer interpolate toward them.
                        var headState = clipToSplit.ResolveTransform(offset.TotalSeconds);

                        // Keyframes are removed by walking backwards, so RemoveAt does not shift
                        // the items still to be checked.
                        for (int i = motion.Keyframes.Count - 1; i >= 0; i--)
                        {
                            if (motion.Keyframes[i].Time > offset.TotalSeconds + 0.001)
                            {
                                motion.Keyframes.RemoveAt(i);
                            }
                        }

                        // Add the forcing keyframe exactly at the split point on the Head clip.
                        motion.AddOrUpdate(offset.TotalSeconds, headState.PositionX, headState.PositionY,
                            headState.Scale, headState.Rotation,
                            headState.RotationX, headState.RotationY, headState.RotationZ,
                            headState.ScaleZ, headState.PositionZ, Constants.EasingLinear);
                    }

                    var crop = clipToSplit.CropTrack;
                    if (crop != null && crop.HasKeyframes && crop.Enabled)
                    {
                        var headState = crop.Sample(offset.TotalSeconds);

                        for (int i = crop.Keyframes.Count - 1; i >= 0; i--)
                        {
                            if (crop.Keyframes[i].Time > offset.TotalSeconds + 0.001)
                            {
                                crop.Keyframes.RemoveAt(i);
                            }
                        }

                        crop.AddOrUpdate(offset.TotalSeconds, headState.Left, headState.Top,
                            headState.Right, headState.Bottom, headState.CornerRadius, headState.Rotation,
                            Constants.EasingLinear);
                    }

                    var deform = clipToSplit.DeformTrack;
                    if (deform != null && deform.HasKeyframes && deform.Enabled)
                    {
                        var headState = deform.Sample(offset.TotalSeconds);
                        for (int i = deform.Keyframes.Count - 1; i >= 0; i--)
                        {
                            if (deform.Keyframes[i].Time > offset.TotalSeconds + 0.001)
                            {
                                deform.Keyframes.RemoveAt(i);
                            }
                        }

                        deform.AddOrUpdate(offset.TotalSeconds,
                            headState.SkewX, headState.SkewY,
                            headState.Pinch, headState.PinchRadius,
                            headState.ScaleWidth, headState.ScaleHeight,
                            headState.EdgeLeft, headState.EdgeRight, headState.EdgeTop, headState.EdgeBottom,
                            headState.CurveTop, headState.CurveBottom, headState.CurveLeft, headState.CurveRight,
                            headState.RadiusTopLeft, headState.RadiusTopRight,
                            headState.RadiusBottomRight, headState.RadiusBottomLeft,
                            Constants.EasingLinear);
                    }

                    var camera = clipToSplit.CameraTrack;
                    if (camera != null && camera.HasKeyframes && camera.Enabled)
                    {
                        var headState = camera.Sample(offset.TotalSeconds);
                        for (int i = camera.Keyframes.Count - 1; i >= 0; i--)
                        {
                            if (camera.Keyframes[i].Time > offset.TotalSeconds + 0.001)
                            {
                                camera.Keyframes.RemoveAt(i);
                            }
                        }

                        camera.AddOrUpdate(offset.TotalSeconds,
                            headState.PosX, headState.PosY, headState.PosZ,
                            headState.Pitch, headState.Yaw, headState.Roll, headState.Fov,
                            headState.AnchorPoint, headState.AutoCenter,
                            headState.DofEnabled, headState.FocusDistance, headState.BlurAmount, headState.FocalLength,
                            headState.ChangeBlur, headState.ChangeLight,
                            headState.ScenePitch, headState.SceneYaw, headState.SceneRoll,
                            Constants.EasingLinear);
                    }

                    var space3d = clipToSplit.Space3DTrack;
                    if (space3d != null && space3d.HasKeyframes && space3d.Enabled)
                    {
                        var headState = clipToSplit.ResolveSpace3D(offset.TotalSeconds);
                        for (int i = space3d.Keyframes.Count - 1; i >= 0; i--)
                        {
                            if (space3d.Keyframes[i].Time > offset.TotalSeconds + 0.001)
                            {
                                space3d.Keyframes.RemoveAt(i);
                            }
                        }
                        space3d.AddOrUpdate(offset.TotalSeconds,
                            headState.PosX, headState.PosY, headState.PosZ,
                            headState.Scale, headState.RotX, headState.RotY, headState.RotZ, null);
                    }

                    if (clipToSplit.Effects != null)
                    {
                        foreach (var effect in clipToSplit.Effects)
                        {
                            var track = effect.KeyframeTrack;
                            if (track == null || !track.HasKeyframes) continue;

                            var atSplit = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                            var colorAtSplit = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            foreach (var p in effect.Parameters)
                            {
                                if (p.IsNumeric)
                                {
                                    atSplit[p.Name] = track.Sample(offset.TotalSeconds, p.Name, p.Value);
                                }
                                else if (p.IsColorParameter)
                                {
                                    colorAtSplit[p.Name] = track.SampleColor(offset.TotalSeconds, p.Name, p.ColorHex) ?? Constants.EffectColorMagenta;
                                }
                            }
                            for (int i = track.Keyframes.Count - 1; i >= 0; i--)
                            {
                                if (track.Keyframes[i].Time > offset.TotalSeconds + 0.001)
                                {
                                    track.Keyframes.RemoveAt(i);
                                }
                            }
                            track.AddOrUpdate(offset.TotalSeconds, atSplit, colorAtSplit, Constants.EasingLinear);
                            effect.RefreshKeyframeTimes();
                        }
                    }
                }

                // Propagate this split onto any Adjustment/Space 3D clips that touched the original clip.
                // Sub-clips are duplicated into the full set of resulting halves, and if the original
                // clip was the Adjustment trigger, Space 3D children are reparented to the new trigger.
                RecordIfAnyInto(splitActions, BuildModifierSplitAction(clipToSplit, newClip));
            }

            // ── Cross-component 3D parent/child reparenting ────────────────
            // Two cases are handled after the loop:
            //   (1) A Space 3D child that was split — its tail must point at the parent's
            //       new tail when the parent was split too, or keep the parent link otherwise.
            //   (2) A split adjustment — its tail must list the children, remapped to
            //       their new tails where those children were split as well.
            // Each old id is resolved to its new sibling via splitMapping.
            if (splitMapping.Count > 0)
            {
            // ToDictionary throws on a duplicate key, so each clip may appear only once in
            // clipsToSplit. A clip skipped by the guards never enters the mapping.
            var oldToNew = splitMapping
                .ToDictionary(pair => pair.oldClip.Id, pair => pair.newClip);

            // Reparenting waits until every half exists, because a child's parent may be split
            // later in the loop than the child itself.
            foreach (var (oldClip, newClip) in splitMapping)
            {
                // Case 1: oldClip is a Space 3D child whose parent was split too.
                // newClip is the new tail, parented to the parent's tail.
                if (oldClip.Space3DParentId.HasValue &&
                    oldToNew.TryGetValue(oldClip.Space3DParentId.Value, out var parentNew))
                {
                    newClip.Space3DParentId = parentNew.Id;
                    // The Contains checks keep ChildLayerIds free of duplicates when the same id
                    // is reached twice.
                    if (!parentNew.ChildLayerIds.Contains(newClip.Id))
                        parentNew.ChildLayerIds.Add(newClip.Id);
                }
                else if (oldClip.Space3DParentId.HasValue)
                {
                    // Parent wasn't split (or lives elsewhere). Still mirror the
                    // parent link onto the tail so the tail doesn't stick around un-
                    // reparented with a dangling Id.
                    newClip.Space3DParentId = oldClip.Space3DParentId;
                }

                // Case 2: oldClip is an adjustment whose ChildLayerIds still reference
                // the pre-split child ids. Remap each old id to the child's new tail —
                // if the child wasn't split, its original id is kept.
                if (oldClip.IsAdjustmentClip && oldClip.ChildLayerIds.Count > 0)
                {
                    foreach (var oldChildId in oldClip.ChildLayerIds)
                    {
                        var resolvedId = oldToNew.TryGetValue(oldChildId, out var childNew)
                            ? childNew.Id
                            : oldChildId;
                        if (!newClip.ChildLayerIds.Contains(resolvedId))
                            newClip.ChildLayerIds.Add(resolvedId);
                    }
                    // Child ids are appended to the existing list in place, so the change is
                    // signalled explicitly.
                    newClip.NotifyChildLayersChanged();
                }
            }
            }

            // All per-clip actions and modifier actions go into one compound entry, so a single
            // undo reverts the whole split.
            RecordCompound(splitActions, $"Split Clip ({splitActions.Count} items)");

                if (lastSplitNewClip != null)
                {
                    // Only the last tail created is selected. With several clips split, the
                    // earlier tails stay unselected.
                    SelectClip(lastSplitNewClip);
                }

                UpdateTimelineDuration();
            }
            finally
            {
                // The batch flag is reset in finally, so an exception partway through cannot leave
                // the timeline stuck in batch mode.
                IsBatchModifying = false;
            }
            // NotifyClipModified runs after the batch flag is cleared and after an early return is
            // no longer possible.
            NotifyClipModified();
        }

        /// <summary>
        /// Resolves the working clip selection set for Style Panel / Audio Setting / Align
        /// Grid / etc. Uses every clip flagged IsSelected across the timeline; falls back to
        /// the optional `fallback` or the anchor SelectedClip if nothing is flagged. Never
        /// returns an empty list when `SelectedClip` is set.
        /// </summary>
        private List<TimelineClip> GetSelectedClips(TimelineClip? fallback = null)
        {
            // A fallback is used only when no clip is flagged. Otherwise the flagged set wins,
            // even if it excludes the fallback.
            var selected = Tracks.SelectMany(t => t.Clips).Where(c => c.IsSelected).ToList();
            if (selected.Count == 0)
            {
                if (fallback != null) selected.Add(fallback);
                else if (SelectedClip != null) selected.Add(SelectedClip);
            }
            return selected;
        }

    }
}
