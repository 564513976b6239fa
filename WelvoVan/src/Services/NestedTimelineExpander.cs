using System.Collections.ObjectModel;
using System.Reflection;
using WelvoVan.Models;

namespace WelvoVan.Services;

/// <summary>
/// Flattens nested timelines into extra rows of copied clips whose look, position, audio and fades
/// combine the inner clip with its nest clip.
/// </summary>
public sealed class NestedTimelineExpander
{
    private IReadOnlyList<ExpandedTimelineTrack>? _cachedTracks;
    private IReadOnlyList<TimelineSequence> _sequences = Array.Empty<TimelineSequence>();
    private IReadOnlyList<TimelineLayer> _parentTracks = Array.Empty<TimelineLayer>();

    /// <summary>
    /// Copied by reflection; Id, StartTime, Effects and ChildLayerIds are set separately in
    /// ExpandClip so copies get a new id, shifted time and their own collections.
    /// </summary>
    private static readonly PropertyInfo[] ClipProps =
        typeof(TimelineClip).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
            .Where(p => p.Name != nameof(TimelineClip.Id)
                && p.Name != nameof(TimelineClip.StartTime)
                && p.Name != nameof(TimelineClip.Effects)
                && p.Name != nameof(TimelineClip.ChildLayerIds))
            .ToArray();

    /// <summary>
    /// Must be called after edits that keep the same list instances, because the cache is keyed
    /// only on reference identity of the two lists.
    /// </summary>
    public void Invalidate()
    {
        _cachedTracks = null;
    }

    /// <summary>
    /// Each parent track yields one row of its non-nest clips, followed by one row per track of
    /// each nest on it, recursively.
    /// </summary>
    public IReadOnlyList<ExpandedTimelineTrack> Expand(
        IReadOnlyList<TimelineLayer> parentTracks,
        IReadOnlyList<TimelineSequence> sequences)
    {
        if (_cachedTracks != null && ReferenceEquals(_parentTracks, parentTracks) &&
            ReferenceEquals(_sequences, sequences))
        {
            return _cachedTracks;
        }

        var result = new List<ExpandedTimelineTrack>();
        var anyParentSolo = parentTracks.Any(t => t.IsSolo);

        foreach (var layer in parentTracks)
        {
            var rowMuted = layer.IsMuted || (anyParentSolo && !layer.IsSolo);
            var parentClips = layer.Clips.Where(c => c.MediaItem?.IsNest != true).ToList();
            result.Add(new ExpandedTimelineTrack(layer, null, parentClips, rowMuted));

            foreach (var nestClip in layer.Clips.Where(c => c.MediaItem?.IsNest == true))
            {
                var nest = NestedTimelineResolver.Resolve(sequences, nestClip.MediaItem!);
                if (nest == null)
                    continue;

                // Host time is inner time over the nest's speed plus this offset. Example: nest at
                // 10s with source start 2s gives offset 8s, so an inner clip at 3s lands at 11s;
                // at speed 2 the offset is 9s and the clip lands at 10.5s.
                var speed = nestClip.Speed > 0 ? nestClip.Speed : 1.0;
                var offset = nestClip.StartTime - nestClip.SourceStartTime / speed;
                var nestStart = nestClip.StartTime;
                var nestEnd = nestClip.StartTime + nestClip.Duration;
                // A reversed nest mirrors its content in its window: host time t becomes start + end - t.
                TimeSpan? mirror = nestClip.IsReversed ? nestStart + nestEnd : null;
                ExpandNest(result, sequences, nest, offset, speed, nestStart, nestEnd, nestClip, depth: 0, nestClip.TrackIndex, rowMuted, mirror);
            }
        }

        _cachedTracks = result;
        _parentTracks = parentTracks;
        _sequences = sequences;
        return result;
    }

    private void ExpandNest(
        List<ExpandedTimelineTrack> output,
        IReadOnlyList<TimelineSequence> sequences,
        TimelineSequence nest,
        TimeSpan hostOffset,
        double speed,
        TimeSpan nestStart,
        TimeSpan nestEnd,
        TimelineClip nestClip,
        int depth,
        int hostTrackIndex,
        bool hostMuted,
        TimeSpan? mirror)
    {
        // Depth counts from 0 at the first nest, so nests beyond MaxDepth are dropped silently.
        if (depth > NestedTimelineResolver.MaxDepth)
            return;

        bool anyNestSolo = nest.Tracks.Any(t => t.IsSolo);
        int nestTrackCount = nest.Tracks.Count;
        var nestClipsPerTrack = new List<List<TimelineClip>>(nestTrackCount);

        for (int i = 0; i < nest.Tracks.Count; i++)
        {
            var layer = nest.Tracks[i];
            var clips = new List<TimelineClip>();
            foreach (var clip in layer.Clips)
            {
                if (clip.MediaItem?.IsNest == true || clip.IsAdjustmentClip)
                    continue;

                // Adjustment clips live on layer.Clips but don't produce pixels
                var expanded = ExpandClip(clip, hostOffset, speed, nestClip, nestStart, nestEnd, nestTrackCount - 1 - i, mirror);
                // A deeper nest's clips keep the top-level track they play on, whose mute, solo and
                // paint order the export reads by index.
                expanded.TrackIndex = hostTrackIndex;
                // Trims the head to the nest window and advances the source start by the same
                // amount of source time. Example: clip from 9s to 15s in a window starting 10s
                // becomes 10s to 15s with source start +1s (+2s at speed 2). A reversed clip plays
                // its source backwards, so its head trim cuts the source end and its tail trim the
                // source start, as the export reads it.
                if (expanded.StartTime < nestStart)
                {
                    var delta = nestStart - expanded.StartTime;
                    if (expanded.Duration <= delta)
                        continue;
                    expanded.StartTime = nestStart;
                    if (!expanded.IsReversed)
                        expanded.SourceStartTime += delta * expanded.Speed;
                    expanded.Duration -= delta;
                }

                if (expanded.StartTime >= nestEnd)
                    continue;
                var expEnd = expanded.StartTime + expanded.Duration;
                if (expEnd > nestEnd)
                {
                    if (expanded.IsReversed)
                        expanded.SourceStartTime += (expEnd - nestEnd) * expanded.Speed;
                    expanded.Duration = nestEnd - expanded.StartTime;
                }
                if (expanded.Duration <= TimeSpan.Zero)
                    continue;

                clips.Add(expanded);
            }
            nestClipsPerTrack.Add(clips);
        }

        // Runs after all tracks are trimmed because adjustments reach every track below their own,
        // not only earlier ones.
        ApplyAdjustmentClips(nest, hostOffset, speed, nestClipsPerTrack, mirror);

        for (int i = 0; i < nest.Tracks.Count; i++)
        {
            var track = nest.Tracks[i];
            // A muted (or soloed-out) row holding the nest mutes all of its rows, as a video-muted
            // nest clip does, even tracks that are soloed inside the nest.
            var rowMuted = hostMuted || track.IsMuted || (anyNestSolo && !track.IsSolo);
            if (nestClip.IsVideoMuted)
                rowMuted = true;

            output.Add(new ExpandedTimelineTrack(
                track, nestClip, nestClipsPerTrack[i], rowMuted));

            // Recurse into nests on this nest's tracks
            foreach (var deeper in track.Clips.Where(c => c.MediaItem?.IsNest == true))
            {
                var deeperNest = NestedTimelineResolver.Resolve(sequences, deeper.MediaItem!);
                if (deeperNest == null)
                    continue;

                // Relative to the whole root timeline, not only the current nest.
                var deeperStart = hostOffset + deeper.StartTime / speed;
                var deeperEnd = deeperStart + deeper.Duration / speed;
                // In a reversed nest the deeper nest's window is mirrored and its direction flips.
                if (mirror is TimeSpan m)
                    (deeperStart, deeperEnd) = (m - deeperEnd, m - deeperStart);
                var deeperSpeed = speed * (deeper.Speed > 0 ? deeper.Speed : 1.0);
                var innerOffset = deeperStart - deeper.SourceStartTime / deeperSpeed;
                // The window is intersected with the current one so a deeper nest never shows
                // outside any enclosing nest.
                ExpandNest(output, sequences, deeperNest,
                    innerOffset,
                    deeperSpeed,
                    TimeSpan.FromTicks(Math.Max(deeperStart.Ticks, nestStart.Ticks)),
                    TimeSpan.FromTicks(Math.Min(deeperEnd.Ticks, nestEnd.Ticks)),
                    deeper,
                    depth + 1,
                    hostTrackIndex,
                    rowMuted,
                    (mirror != null) != deeper.IsReversed ? deeperStart + deeperEnd : null);
            }
        }
    }

    private static void ApplyAdjustmentClips(
        TimelineSequence nest,
        TimeSpan hostOffset,
        double speed,
        List<List<TimelineClip>> nestClipsPerTrack,
        TimeSpan? mirror)
    {
        for (int trackIndex = 0; trackIndex < nest.Tracks.Count; trackIndex++)
        {
            foreach (var adj in nest.Tracks[trackIndex].Clips)
            {
                if (!adj.IsAdjustmentClip || adj.IsVideoMuted)
                    continue;

                // Adjustment times are shifted into host time to match the already expanded clips.
                var adjStart = adj.StartTime / speed + hostOffset;
                var adjEnd = adj.EndTime / speed + hostOffset;
                if (mirror is TimeSpan m)
                    (adjStart, adjEnd) = (m - adjEnd, m - adjStart);

                // Tracks below the adjustment only (After Effects-style)
                for (int below = trackIndex + 1; below < nestClipsPerTrack.Count; below++)
                {
                    foreach (var clip in nestClipsPerTrack[below])
                    {
                        if (clip.EndTime <= adjStart || clip.StartTime >= adjEnd)
                            continue;
                        ApplyAdjustmentTransform(clip, adj, nest.Name);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Modifies target in place; a zero or negative adjustment scale counts as 1, and opacity stays
    /// within 0 to 1.
    /// </summary>
    private static void ApplyAdjustmentTransform(
        TimelineClip target,
        TimelineClip adj,
        string nestName)
    {
        if (adj.IsTransformBypassed)
            return;

        var adjScale = adj.Scale > 0 ? adj.Scale : 1.0;
        target.Scale *= adjScale;
        target.ScaleX *= adj.ScaleX > 0 ? adj.ScaleX : 1.0;
        target.ScaleY *= adj.ScaleY > 0 ? adj.ScaleY : 1.0;
        target.Rotation += adj.Rotation;
        target.PositionX += adj.PositionX;
        target.PositionY += adj.PositionY;
        target.Opacity = Math.Clamp(target.Opacity * Math.Clamp(adj.Opacity, 0.0, 1.0), 0.0, 1.0);

        if (adj.Effects == null)
            return;

        foreach (var effect in adj.Effects)
        {
            if (!effect.IsEnabled)
                continue;
            // Motion effects are skipped, and a warning is logged instead of copying them.
            if (effect.IsMotionEffect)
            {
                AppLogger.LogWarning(
                    $"[NestedExpander] Skipping motion adjustment effect '{effect.Name}' in nested timeline '{nestName}'");
                continue;
            }
            target.Effects.Add(effect.Clone());
        }
    }

    /// <summary>
    /// Builds a new clip with a fresh Id. Values that throw on read or write, or read as null, are
    /// left at the new clip's defaults.
    /// </summary>
    private static TimelineClip ExpandClip(
        TimelineClip src,
        TimeSpan hostOffset,
        double speed,
        TimelineClip nestClip,
        TimeSpan nestStart,
        TimeSpan nestEnd,
        int depth,
        TimeSpan? mirror)
    {
        var dst = new TimelineClip();
        foreach (var prop in ClipProps)
        {
            object? value;
            try
            {
                value = prop.GetValue(src);
            }
            catch
            {
                continue;
            }

            if (value == null)
                continue;

            try
            {
                prop.SetValue(dst, value);
            }
            catch { }
        }

        dst.Effects = new ObservableCollection<ClipEffect>(src.Effects.Select(e => e.Clone()));
        dst.ChildLayerIds = new ObservableCollection<Guid>(src.ChildLayerIds);
        dst.Id = Guid.NewGuid();
        // The nest's speed shortens its clips, their fades and crossfade windows, and speeds them
        // up by the same factor.
        dst.StartTime = src.StartTime / speed + hostOffset;
        dst.Duration = src.Duration / speed;
        dst.Speed = src.Speed * speed;
        dst.FadeInDuration = src.FadeInDuration / speed;
        dst.FadeOutDuration = src.FadeOutDuration / speed;
        dst.HeadOverlapStart = src.HeadOverlapStart / speed;
        dst.HeadOverlapEnd = src.HeadOverlapEnd / speed;
        dst.TailOverlapStart = src.TailOverlapStart / speed;
        dst.TailOverlapEnd = src.TailOverlapEnd / speed;
        // A reversed nest mirrors the clip in its window and plays the same source span backwards,
        // so its fade in becomes its fade out. Example: a 0s to 4s clip in a reversed nest at 10s
        // to 20s with source start 0s would sit at 10s to 14s and lands at 30s - 14s = 16s to 20s.
        if (mirror is TimeSpan axis)
        {
            dst.StartTime = axis - dst.StartTime - dst.Duration;
            dst.IsReversed = !src.IsReversed;
            (dst.FadeInDuration, dst.FadeOutDuration) = (dst.FadeOutDuration, dst.FadeInDuration);
            (dst.FadeInTransition, dst.FadeOutTransition) = (dst.FadeOutTransition, dst.FadeInTransition);
            (dst.FadeInEasing, dst.FadeOutEasing) = (dst.FadeOutEasing, dst.FadeInEasing);
        }
        dst.Name = src.Name;
        // Example: a ZIndex 2 clip on the row one step from the bottom becomes 1002.
        dst.ZIndex = src.ZIndex + depth * 1000;
        dst.Opacity = Math.Clamp(src.Opacity * (nestClip.IsTransformBypassed ? 1.0 : nestClip.Opacity), 0.0, 1.0);
        dst.Volume = src.Volume * nestClip.Volume;
        // Pans add and are clamped: 0.7 plus 0.6 gives 1.0.
        dst.Pan = Math.Clamp(src.Pan + nestClip.Pan, -1.0, 1.0);
        dst.IsAudioMuted = src.IsAudioMuted || nestClip.IsAudioMuted;
        // The nest's blend mode replaces the child's only when it is not the default.
        if (!string.IsNullOrEmpty(nestClip.BlendMode)
            && !string.Equals(nestClip.BlendMode, ClipTransformProperties.DefaultBlendMode,
                StringComparison.OrdinalIgnoreCase))
        {
            dst.BlendMode = nestClip.BlendMode;
        }

        if (!nestClip.IsTransformBypassed)
        {
            // Zero or negative scales count as 1 so an unset value does not collapse the clip.
            var hostUniform = nestClip.Scale > 0 ? nestClip.Scale : 1.0;
            var hostSx = nestClip.IsUniformScale ? hostUniform : (nestClip.ScaleX > 0 ? nestClip.ScaleX : 1.0);
            var hostSy = nestClip.IsUniformScale ? hostUniform : (nestClip.ScaleY > 0 ? nestClip.ScaleY : 1.0);

            var childUniform = src.Scale > 0 ? src.Scale : 1.0;
            var childSx = src.IsUniformScale ? childUniform : (src.ScaleX > 0 ? src.ScaleX : 1.0);
            var childSy = src.IsUniformScale ? childUniform : (src.ScaleY > 0 ? src.ScaleY : 1.0);

            dst.Scale = childUniform * hostUniform;
            dst.ScaleX = childSx * hostSx;
            dst.ScaleY = childSy * hostSy;
            dst.IsUniformScale = src.IsUniformScale && nestClip.IsUniformScale;

            dst.Rotation = src.Rotation + nestClip.Rotation;
            dst.RotationX = src.RotationX + nestClip.RotationX;
            dst.RotationY = src.RotationY + nestClip.RotationY;
            dst.RotationZ = src.RotationZ + nestClip.RotationZ;
            dst.PositionZ = src.PositionZ + nestClip.PositionZ;
            dst.ScaleZ = (src.ScaleZ > 0 ? src.ScaleZ : 1.0) * (nestClip.ScaleZ > 0 ? nestClip.ScaleZ : 1.0);

            // The child's position is rotated by the nest's angle, mirrored by the nest's flips,
            // scaled by the nest's scale and then offset by the nest's position. Example: child at
            // (100, 0) in a nest rotated 90° with scale 2 at (10, 10) lands at (10, 210).
            var nestTheta = nestClip.Rotation * (Math.PI / 180.0);
            var cosT = Math.Cos(nestTheta);
            var sinT = Math.Sin(nestTheta);

            var srcX = src.PositionX;
            var srcY = src.PositionY;

            var rotatedX = srcX * cosT - srcY * sinT;
            var rotatedY = srcX * sinT + srcY * cosT;
            if (nestClip.IsFlipH) rotatedX = -rotatedX;
            if (nestClip.IsFlipV) rotatedY = -rotatedY;
            dst.PositionX = rotatedX * hostSx + nestClip.PositionX;
            dst.PositionY = rotatedY * hostSy + nestClip.PositionY;

            dst.IsFlippedHorizontally = src.IsFlipH ^ nestClip.IsFlipH;
            dst.IsFlippedVertically = src.IsFlipV ^ nestClip.IsFlipV;

            if (nestClip.IsSpace3D)
            {
                dst.IsSpace3D = true;
                dst.Space3DPosX = src.Space3DPosX + nestClip.Space3DPosX;
                dst.Space3DPosY = src.Space3DPosY + nestClip.Space3DPosY;
                dst.Space3DPosZ = src.Space3DPosZ + nestClip.Space3DPosZ;
                dst.Space3DScale = (src.Space3DScale > 0 ? src.Space3DScale : 1.0) *
                                   (nestClip.Space3DScale > 0 ? nestClip.Space3DScale : 1.0);
                dst.Space3DRotationX = src.Space3DRotationX + nestClip.Space3DRotationX;
                dst.Space3DRotationY = src.Space3DRotationY + nestClip.Space3DRotationY;
                dst.Space3DRotationZ = src.Space3DRotationZ + nestClip.Space3DRotationZ;
            }
        }

        // Crops add as percentages capped at 100; corner radius takes the larger value.
        dst.CropLeft = Math.Clamp(src.CropLeft + nestClip.CropLeft, 0, 100);
        dst.CropTop = Math.Clamp(src.CropTop + nestClip.CropTop, 0, 100);
        dst.CropRight = Math.Clamp(src.CropRight + nestClip.CropRight, 0, 100);
        dst.CropBottom = Math.Clamp(src.CropBottom + nestClip.CropBottom, 0, 100);
        dst.CropCornerRadius = Math.Max(src.CropCornerRadius, nestClip.CropCornerRadius);
        dst.CropRotation = src.CropRotation + nestClip.CropRotation;

        if (!nestClip.IsColorAdjustBypassed)
        {
            dst.Exposure += nestClip.Exposure;
            dst.Brightness += nestClip.Brightness;
            dst.Contrast += nestClip.Contrast;
            // Saturation multiplies while most other grades add; a nest saturation of 0 or less
            // leaves the child's unchanged.
            dst.Saturation *= nestClip.Saturation > 0 ? nestClip.Saturation : 1.0;
            dst.Gamma += nestClip.Gamma;
            dst.Highlights += nestClip.Highlights;
            dst.Midtones += nestClip.Midtones;
            dst.Shadows += nestClip.Shadows;
            dst.Temperature += nestClip.Temperature;
            dst.Tint += nestClip.Tint;
            dst.Hue += nestClip.Hue;
            dst.Vibrance += nestClip.Vibrance;
            dst.InvertColors = dst.InvertColors ^ nestClip.InvertColors;
            dst.Whites += nestClip.Whites;
            dst.Blacks += nestClip.Blacks;
            dst.ColorizeAmount = Math.Max(src.ColorizeAmount, nestClip.ColorizeAmount);
            if (nestClip.ColorizeAmount > 0)
            {
                dst.ColorizeHue = nestClip.ColorizeHue;
                dst.ColorizeSaturation = nestClip.ColorizeSaturation;
            }
            if (!string.IsNullOrEmpty(nestClip.LutPath))
                dst.LutPath = nestClip.LutPath;
        }

        if (nestClip.Effects != null)
        {
            foreach (var effect in nestClip.Effects)
            {
                if (!effect.IsEnabled)
                    continue;
                dst.Effects.Add(effect.Clone());
            }
        }

        // The nest's fade only applies to clips starting within 50 ms of the nest start; the fade
        // out likewise applies only to clips ending within 50 ms of its end. The edges are those of
        // the window in host time, since a nest inside a nest keeps its own times in its parent,
        // and its fade lengths shrink by its parent's speed (speed over its own). A nest inside a
        // reversed nest runs backwards in host time, so its fade in and fade out swap ends.
        var flip = (mirror != null) != nestClip.IsReversed;
        var (inLen, outLen) = flip ? (nestClip.FadeOutDuration, nestClip.FadeInDuration) : (nestClip.FadeInDuration, nestClip.FadeOutDuration);
        var (inName, outName) = flip ? (nestClip.FadeOutTransition, nestClip.FadeInTransition) : (nestClip.FadeInTransition, nestClip.FadeOutTransition);
        var (inEase, outEase) = flip ? (nestClip.FadeOutEasing, nestClip.FadeInEasing) : (nestClip.FadeInEasing, nestClip.FadeOutEasing);
        if (inLen > TimeSpan.Zero
            && dst.StartTime <= nestStart + TimeSpan.FromMilliseconds(50))
        {
            dst.FadeInDuration = inLen * (nestClip.Speed > 0 ? nestClip.Speed : 1.0) / speed;
            dst.FadeInTransition = inName;
            dst.FadeInEasing = inEase;
        }

        if (outLen > TimeSpan.Zero
            && dst.EndTime >= nestEnd - TimeSpan.FromMilliseconds(50))
        {
            dst.FadeOutDuration = outLen * (nestClip.Speed > 0 ? nestClip.Speed : 1.0) / speed;
            dst.FadeOutTransition = outName;
            dst.FadeOutEasing = outEase;
        }

        // The nest's keyframe tracks are copied only onto children that have no keyframes of their
        // own.
        if (nestClip.MotionTrack != null && nestClip.MotionTrack.HasKeyframes
            && (dst.MotionTrack == null || !dst.MotionTrack.HasKeyframes))
        {
            dst.MotionTrack = nestClip.MotionTrack.Clone();
        }
        if (nestClip.CropTrack != null && nestClip.CropTrack.HasKeyframes
            && (dst.CropTrack == null || !dst.CropTrack.HasKeyframes))
        {
            dst.CropTrack = nestClip.CropTrack.Clone();
        }
        if (nestClip.Space3DTrack != null && nestClip.Space3DTrack.HasKeyframes
            && (dst.Space3DTrack == null || !dst.Space3DTrack.HasKeyframes))
        {
            dst.Space3DTrack = nestClip.Space3DTrack.Clone();
        }

        return dst;
    }
}
