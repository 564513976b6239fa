/*
 * Turns the current timeline into the inputs for the native preview pipeline. It produces a
 * change-detection signature over every visual clip setting, a list of audio-bearing clips, and a
 * time-ordered list of TimelineSegment records that carry source ranges, z-rank lanes, normalized
 * transforms, colour values and GPU effect settings. NativeVisualSignature reads the shared buffer
 * filled by NativeEligibleClips and folds it into a 64-bit FNV-1a digest through the FnvMix
 * overloads. BuildNativeSegments uses FlattenTrackClipsForNative and the ExtractGpu helpers to
 * build segments, and PreDecodeTimelineSegments passes the result to the pre-decode cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Media;
using WelvoVan.Models; // Required for MediaItem, ClipEffect, EffectParameter
using WelvoVan.Services;

namespace WelvoVan.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    // ---------- Native visual signature + stable FNV mixing ----------

    private string NativeVisualSignature()
    {
        // With no tracks at all, the signature is the localized no-media status text instead of a
        // digest, so removing the last track still changes the signature.
        if (Timeline.Tracks.Count == 0)
            return WelvoVan.Strings.Preview_NoMedia_Status;

        var hasSolo = Timeline.Tracks.Any(t => t.IsSolo);
        // The returned list is the shared _nativeEligibleClips buffer, so it is walked to the end
        // here before any other call can refill it; trackCount is not used further.
        var clips = NativeEligibleClips(hasSolo, out var trackCount);
        // Canvas size is mixed in before any clip, so resizing the preview changes the signature
        // even when no clip changed; when Preview is null, the project dimensions are used
        // instead.
        ulong digest = FnvOffsetBasis;
        digest = FnvMix(digest, Preview?.CanvasWidth ?? ProjectWidth);
        digest = FnvMix(digest, Preview?.CanvasHeight ?? ProjectHeight);

        var clipCount = 0;
        foreach (var clip in clips)
        {
            clipCount++;
            // Fields are mixed in a fixed order and the clip list is sorted into a total order, so
            // the same timeline state always yields the same digest, within a run and across runs.
            digest = FnvMix(digest, clip.Id);
            digest = FnvMix(digest, clip.PositionX);
            digest = FnvMix(digest, clip.PositionY);
            digest = FnvMix(digest, clip.Scale);
            digest = FnvMix(digest, clip.IsUniformScale);
            digest = FnvMix(digest, clip.ScaleX);
            digest = FnvMix(digest, clip.ScaleY);
            // Only the sum is mixed, so moving 90 degrees from SourceRotation into Rotation leaves
            // the signature unchanged; this matches BuildNativeSegments, which also renders the
            // sum.
            digest = FnvMix(digest, clip.Rotation + clip.SourceRotation);
            digest = FnvMix(digest, clip.IsFlipH);
            digest = FnvMix(digest, clip.IsFlipV);
            digest = FnvMix(digest, clip.BlendMode);
            digest = FnvMix(digest, clip.CropLeft);
            digest = FnvMix(digest, clip.CropTop);
            digest = FnvMix(digest, clip.CropRight);
            digest = FnvMix(digest, clip.CropBottom);
            digest = FnvMix(digest, clip.CropCornerRadius);
            digest = FnvMix(digest, clip.CropRotation);
            digest = FnvMix(digest, clip.CropFeather);
            digest = FnvMix(digest, clip.Brightness);
            digest = FnvMix(digest, clip.Contrast);
            digest = FnvMix(digest, clip.Saturation);
            digest = FnvMix(digest, clip.Temperature);
            digest = FnvMix(digest, clip.Tint);
            digest = FnvMix(digest, clip.Exposure);
            digest = FnvMix(digest, clip.Gamma);
            digest = FnvMix(digest, clip.Hue);
            digest = FnvMix(digest, clip.InvertColors);
            digest = FnvMix(digest, clip.Filter);
            digest = FnvMix(digest, clip.LutPath);
            digest = FnvMix(digest, clip.CreativeLook);
            digest = FnvMix(digest, clip.Grayscale);
            digest = FnvMix(digest, clip.Sepia);
            digest = FnvMix(digest, clip.Opacity);
            digest = FnvMix(digest, clip.IsTransformBypassed);
            digest = FnvMix(digest, clip.IsColorAdjustBypassed);
            digest = FnvMix(digest, clip.CenterPointX);
            digest = FnvMix(digest, clip.CenterPointY);
            
            // Motion keyframes for live scrub
            digest = FnvMix(digest, clip.HasMotionKeyframes);
            // Keyframe count/time/value must invalidate (sample array is in-place)
            digest = FnvMix(digest, clip.MotionTrack?.Keyframes.Count ?? 0);
            digest = FnvMix(digest, MotionKeyframeSignature(clip.MotionTrack));

            // Effects are mixed in list order, so reordering two effects changes the digest even
            // when their Order values are unchanged.
            if (clip.Effects != null)
            {
                for (var ei = 0; ei < clip.Effects.Count; ei++)
                {
                    var fx = clip.Effects[ei];
                    digest = FnvMix(digest, fx.Name);
                    digest = FnvMix(digest, fx.IsEnabled);
                    digest = FnvMix(digest, fx.Order);
                    digest = FnvMix(digest, fx.KeyColorHex);
                    if (fx.Parameters == null) continue;
                    for (var pi = 0; pi < fx.Parameters.Count; pi++)
                    {
                        var p = fx.Parameters[pi];
                        digest = FnvMix(digest, p.Name);
                        digest = FnvMix(digest, p.Value);
                        // A null and an empty ColorHex both add nothing here, so switching between
                        // them does not change the signature.
                        if (!string.IsNullOrEmpty(p.ColorHex)) digest = FnvMix(digest, p.ColorHex);
                        digest = FnvMix(digest, p.SelectedOptionIndex);
                    }
                }
            }
        }

        // The result has the form clip count, a bar, then 16 uppercase hex digits of the digest,
        // for example "3|" followed by the digits.
        return clipCount + "|" + digest.ToString("X16");
    }

    /// <summary>
    /// These helpers round to 1 to 4 decimal places using Math.Round's default to-even midpoint
    /// rule, so R1(0.25) gives 0.2 rather than 0.3.
    /// </summary>
    private static double R1(double v) => Math.Round(v, 1);
    private static double R2(double v) => Math.Round(v, 2);
    private static double R3(double v) => Math.Round(v, 3);
    private static double R4(double v) => Math.Round(v, 4);

    // Allocation-free FNV-1a over the *value bits* instead of
    // string.GetHashCode — .NET randomizes string hashing per process.
    // Double.DoubleToInt64Bits keeps -0.0/+0.0 and NaN payloads distinct.

    private static ulong FnvMix(ulong h, long v)
    {
        // Eight FNV-1a steps run, lowest byte first: each byte is XORed into the hash, which is
        // then multiplied by the prime.
        for (int i = 0; i < 8; i++)
        { h ^= (byte)(v >>> (i * 8)); h *= FnvPrime; }
        return h;
    }
    /// <summary>
    /// The int is widened to long first, so an int and a long with the same value hash identically.
    /// </summary>
    private static ulong FnvMix(ulong h, int v) => FnvMix(h, (long)v);
    private static ulong FnvMix(ulong h, Guid v)
    {
        // The stack buffer keeps this allocation-free; all 16 bytes of the Guid are mixed one at a
        // time.
        Span<byte> b = stackalloc byte[16];
        v.TryWriteBytes(b);
        foreach (var x in b) { h ^= x; h *= FnvPrime; }
        return h;
    }
    /// <summary>
    /// true maps to 1 and false to 2, so false never hashes like a numeric zero field.
    /// </summary>
    private static ulong FnvMix(ulong h, bool v) => FnvMix(h, v ? 1L : 2L);
    /// <summary>
    /// Hashing the raw bits makes any bit-level change count; for example, 0.1 + 0.2 and 0.3
    /// produce different digests.
    /// </summary>
    private static ulong FnvMix(ulong h, double v) => FnvMix(h, BitConverter.DoubleToInt64Bits(v));
    private static ulong FnvMix(ulong h, string? s)
    {
        // Null gets its own 0xFF marker, distinct from the empty string, which only receives the
        // 0xFE terminator below.
        if (s is null) return (h ^ 0xFF) * FnvPrime;
        // ASCII domain (paths, LUT names, param keys, color hex, enum tags):
        // FNV-1a over every UTF-16 byte of the original string.
        foreach (var ch in s)
        {
            // For each char, the low byte is mixed first and then the high byte.
            h ^= (byte)(ch & 0xFF); h *= FnvPrime;
            h ^= (byte)(ch >> 8);  h *= FnvPrime;
        }
        return (h ^ 0xFE) * FnvPrime; // terminator keeps "ab"+"c" ≠ "a"+"bc"
    }

    /// <summary>
    /// Returns a new list for one track, holding unmuted, eligible video clips ordered by start
    /// time; clips that start together are ordered with the higher ZIndex first.
    /// BuildNativeSegments relies on this order to detect head overlaps against the previous clip.
    /// </summary>
    private List<TimelineClip> FlattenTrackClipsForNative(TimelineLayer track, int trackVisualRank)
    {
        return track.Clips
            .Where(c => c.MediaItem != null && !c.IsVideoMuted && c.MediaItem.Type == MediaType.Video && IsNativeEligibleClip(c))
            .OrderBy(c => c.StartTime)
            .ThenByDescending(c => c.ZIndex)
            .ToList();
    }

    private List<TimelineClip> NativeEligibleClips(bool hasSolo, out int trackCount)
    {
        // The results land in the shared field _nativeEligibleClips, and the track scratch list _nativeEligibleTracks is reused. The
        // returned list is overwritten by the next call, so callers must finish with it before
        // calling again.
        _nativeEligibleClips.Clear();
        // trackCount counts every track that passes the mute and solo filters, including tracks
        // that contribute no clips.
        trackCount = 0;
        var tracks = _nativeEligibleTracks;
        tracks.Clear();
        foreach (var track in Timeline.Tracks)
        {
            if (track.IsMuted) continue;
            if (hasSolo && !track.IsSolo) continue;
            tracks.Add(track);
        }

        // Tracks are visited in TrackIndex order, but the final sort below decides the order of
        // the result.
        tracks.Sort((a, b) => a.TrackIndex.CompareTo(b.TrackIndex));
        foreach (var track in tracks)
        {
            var source = track.Clips;
            for (var i = 0; i < source.Count; i++)
            {
                var clip = source[i];
                // The property pattern requires a non-null MediaItem of type Video before the mute
                // and eligibility checks run.
                if (clip.MediaItem is { Type: MediaType.Video } && !clip.IsVideoMuted && IsNativeEligibleClip(clip))
                    _nativeEligibleClips.Add(clip);
            }
            trackCount++;
        }

        // This forms a total order: earlier start first, then higher ZIndex, then lower
        // TrackIndex, then Id. For example, two clips starting at 5 s with ZIndex 2 and 1 put the
        // ZIndex 2 clip first, so the digest does not depend on collection order.
        _nativeEligibleClips.Sort(static (a, b) =>
        {
            var start = a.StartTime.CompareTo(b.StartTime);
            if (start != 0) return start;
            var z = b.ZIndex.CompareTo(a.ZIndex);
            if (z != 0) return z;
            var track = a.TrackIndex.CompareTo(b.TrackIndex);
            return track != 0 ? track : a.Id.CompareTo(b.Id);
        });
        return _nativeEligibleClips;
    }

    // ---------- Live-audio clip source for the native (decode-less) playback mode ----------

    /// <summary>
    /// Flattened audio clips for the native preview's audio source: clips that own an audio stream —
    /// standalone audio clips and video clips with embedded audio. Muted tracks and audio-muted clips
    /// are skipped.
    /// </summary>
    public List<TimelineClip> GetFlattenedAudioClips()
    {
        // A new list is built on every call, so unlike the video buffer above, callers may keep
        // it.
        var result = new List<TimelineClip>();
        // Nested timelines are expanded first, so audio inside them is returned alongside clips on
        // the top-level tracks.
        var expanded = _nestedExpander.Expand(Timeline.Tracks, Timeline.Timelines);

        foreach (var track in expanded)
        {
            if (track.IsMuted) continue;

            foreach (var clip in track.Clips)
            {
                if (clip.IsAudioMuted) continue;
                if (clip.MediaItem == null) continue;
                // Standalone audio always qualifies; a video clip qualifies only when
                // HasAudioPresence is true.
                if (clip.MediaItem.Type == MediaType.Audio
                    || (clip.MediaItem.Type == MediaType.Video && clip.HasAudioPresence))
                    result.Add(clip);
            }
        }
        return result;
    }

    // ---------- Native timeline segments ----------

    private IReadOnlyList<TimelineSegment> BuildNativeSegments()
    {
        var segments = new List<TimelineSegment>();
        // An empty timeline yields an empty list, never null.
        if (Timeline.Tracks.Count == 0) return segments;

        var hasSolo = Timeline.Tracks.Any(t => t.IsSolo);
        // When any track is soloed, only unmuted soloed tracks remain; otherwise all unmuted
        // tracks remain, ordered by TrackIndex.
        var tracks = Timeline.Tracks
            .Where(t => !t.IsMuted && (!hasSolo || t.IsSolo))
            .OrderBy(t => t.TrackIndex)
            .ToList();

        var nextSegmentId = 0;
        foreach (var trackLayer in tracks)
        {
            var orderedClips = FlattenTrackClipsForNative(trackLayer, tracks.IndexOf(trackLayer));
            if (orderedClips.Count == 0) continue;

            // trackIndex is the track's position in the filtered list and feeds segmentRank, while
            // the rank lanes below use the TrackIndex property; these two differ when earlier
            // tracks are muted or not soloed.
            var trackIndex = tracks.IndexOf(trackLayer);
            // A zero canvas size falls back to 1.0 so the divisions below stay finite.
            var previewW = Preview.CanvasWidth > 0 ? Preview.CanvasWidth : 1.0;
            var previewH = Preview.CanvasHeight > 0 ? Preview.CanvasHeight : 1.0;

            // Native z-order: two rank lanes per track. A clip that starts with a
            // head overlap alternates lanes, while the next disjoint clip returns
            // to the base lane.
            int baseRank = trackLayer.TrackIndex * 2;
            // Example: TrackIndex 3 gives lanes 6 and 7. A clip from 0 to 5 s goes on lane 6. A
            // clip from 4 to 9 s overlaps it and moves to lane 7. A clip from 9 to 12 s without a
            // head overlap span returns to lane 6.
            int p1Rank = trackLayer.TrackIndex * 2 + 1;
            // Each lane keeps the timeline intervals already given to its earlier clips, so a
            // later clip only fills time not yet taken on that lane.
            var p0Claims = new List<(double InSeconds, double OutSeconds)>();
            var p1Claims = new List<(double InSeconds, double OutSeconds)>();
            int rankLane = baseRank;

            for (var clipIndex = 0; clipIndex < orderedClips.Count; clipIndex++)
            {
                var clip = orderedClips[clipIndex];
                if (clip.MediaItem is not { Type: MediaType.Video })
                    continue;

                var source = GetNativeSource(clip);
                if (source == null) continue;

                // A clip counts as starting with a head overlap when it begins before the previous
                // clip ends, or when it has a crossfade head span. The first clip on a track never
                // counts.
                var startsWithHeadOverlap = clipIndex > 0 &&
                    (clip.StartTime < orderedClips[clipIndex - 1].EndTime ||
                     clip.HeadOverlapSpan > TimeSpan.Zero);
                if (startsWithHeadOverlap)
                    rankLane = rankLane == baseRank ? p1Rank : baseRank;
                else
                    rankLane = baseRank;
                var claims = rankLane == baseRank ? p0Claims : p1Claims;
                int visualRank = rankLane;
                // Clips that start with an overlap get the lower rank, one below non-overlapping
                // clips of the same track, within that track's block of MaxPreviewLayers ranks.
                int segmentRank = clip.HeadOverlapSpan > TimeSpan.Zero || startsWithHeadOverlap
                    ? trackIndex * MaxPreviewLayers
                    : trackIndex * MaxPreviewLayers + 1;

                bool isStillImage = clip.MediaItem is { Type: MediaType.Image };
                double clipStart = clip.StartTime.TotalSeconds;
                double clipEnd = clip.EndTime.TotalSeconds;
                // Still images read from source time 0 at speed 1, and their span is at least 0.1
                // s.
                double sourceStart = isStillImage ? 0.0 : clip.SourceStartTime.TotalSeconds;
                double speed = isStillImage ? 1.0 : (clip.Speed > 0 ? clip.Speed : 1.0);
                bool isReversed = !isStillImage && clip.IsReversed;
                // Source span is the timeline duration times speed; for example, 4 s at speed 2
                // covers 8 s of media.
                double sourceSpan = isStillImage ? Math.Max(0.1, clipEnd - clipStart) : (clipEnd - clipStart) * speed;
                float opacity = (float)Math.Clamp(clip.Opacity, 0.0, 1.0);

                // Recompute content-aware fitted bounding box mapping
                double mediaW = clip.MediaItem?.Width ?? 0;
                double mediaH = clip.MediaItem?.Height ?? 0;
                // Alpha is assumed when the clip is flagged, when the media's pixel format has
                // alpha, or when the source path ends in .png in any letter case.
                bool hasAlpha = clip.HasAlphaSource || PixelFormats.HasAlpha(clip.MediaItem?.PixelFormat) ||
                                string.Equals(Path.GetExtension(source), ".png", StringComparison.OrdinalIgnoreCase);

                double fitScale = 1.0;
                if (mediaW > 0 && mediaH > 0 && previewW > 0 && previewH > 0)
                {
                    // This is a contain-fit. For example, 1080x1920 media on a 1280x720 canvas
                    // gives min(1.185, 0.375) = 0.375, so it is fitted to 405x720.
                    fitScale = Math.Min(previewW / mediaW, previewH / mediaH);
                }

                double intrinsicScale = clip.IsTransformBypassed ? 1.0 : (clip.Scale > 0 ? clip.Scale : 1.0);
                double intrinsicPosX = clip.IsTransformBypassed ? 0.0 : clip.PositionX;
                double intrinsicPosY = clip.IsTransformBypassed ? 0.0 : clip.PositionY;
                double totalRotation = clip.IsTransformBypassed ? 0.0 : clip.Rotation + clip.SourceRotation;
                // The result falls in [0, 180), so 270 and -90 both become 90. Anything within 1
                // degree of 90 is treated as a quarter-turn.
                double normRot = Math.Abs(totalRotation % 180.0);
                bool isSwapped = Math.Abs(normRot - 90.0) < 1.0;

                double fittedW = mediaW * fitScale;
                double fittedH = mediaH * fitScale;

                // Unrotated transform bounding-box relative to full preview dimensions (Full-frame conventions)
                double unrotatedNormBoxRelW = isSwapped
                    ? (previewW > 0 ? Math.Max(0.0001, fittedH / previewW) : 1.0)
                    : (previewW > 0 ? Math.Max(0.0001, fittedW / previewW) : 1.0);
                
                // Continuing the example, at 90 degrees the box becomes 720/1280 = 0.5625 wide and
                // 405/720 = 0.5625 high. Unrotated, it is 405/1280 = 0.316 wide and 720/720 = 1.0
                // high. Both sides are floored at 0.0001.
                double unrotatedNormBoxRelH = isSwapped
                    ? (previewH > 0 ? Math.Max(0.0001, fittedW / previewH) : 1.0)
                    : (previewH > 0 ? Math.Max(0.0001, fittedH / previewH) : 1.0);

                // Draw dimensions proportional to actor scale factors
                double drawScaleX = clip.IsUniformScale
                    ? intrinsicScale
                    : (isSwapped
                        ? (clip.ScaleY > 0.0 ? clip.ScaleY : intrinsicScale)
                        : (clip.ScaleX > 0.0 ? clip.ScaleX : intrinsicScale));
                // With non-uniform scale, the X and Y factors trade places for a quarter-turn; a
                // factor of zero or less falls back to the uniform Scale.
                double drawScaleY = clip.IsUniformScale
                    ? intrinsicScale
                    : (isSwapped
                        ? (clip.ScaleX > 0.0 ? clip.ScaleX : intrinsicScale)
                        : (clip.ScaleY > 0.0 ? clip.ScaleY : intrinsicScale));

                // The fitted source dims are taken in output orientation, so the axes
                // swap for a 90°-family rotation.
                double nativeScaleXNorm = unrotatedNormBoxRelW * drawScaleX;
                // For example, a box width of 0.5625 at a draw scale of 2 gives a normalized
                // ScaleX of 1.125 of the canvas width.
                double nativeScaleYNorm = unrotatedNormBoxRelH * drawScaleY;

                // Flips are dropped along with position, scale and rotation when the transform is
                // bypassed.
                bool nativeFlipH = !clip.IsTransformBypassed && clip.IsFlipH;
                bool nativeFlipV = !clip.IsTransformBypassed && clip.IsFlipV;

                // Transition timings passed to native pipeline
                double fadeIn = clip.FadeInDuration.TotalSeconds;
                double fadeOut = clip.FadeOutDuration.TotalSeconds;
                double headOver = clip.HeadOverlapSpan.TotalSeconds;
                double tailOver = clip.TailOverlapSpan.TotalSeconds;
                string fadeInEasing = clip.FadeInEasing;
                string fadeOutEasing = clip.FadeOutEasing;
                string headEase = clip.HeadCrossfadeEasing;
                string tailEase = clip.TailCrossfadeEasing;

                // Effect values are read once per clip and shared by every segment the clip
                // produces.
                ExtractGpuEffects(clip, out float sharpen, out float pixelate, 
                                  out bool ckEnabled, out float ckR, out float ckG, out float ckB, out float ckSim, out float ckSmooth);

                ExtractGpuGrainAndVignette(clip, out float gAmt, out float gSiz, out bool gCol,
                                           out float vAmt, out float vMid, out float vRnd, out float vFeat);

                // Per-frame motion track (position/rotation/pivot/size override of the
                // constants above); null when the clip has no motion or crop keyframes.
                var motion = CreateMotionSampler(clip, unrotatedNormBoxRelW, unrotatedNormBoxRelH);

                // Each piece returned for the clip's range, after subtracting this lane's earlier
                // claims, becomes its own segment with the source range that matches that piece.
                foreach (var claim in SubtractClaims(clipStart, clipEnd, claims))
                {
                    if (isReversed)
                    {
                        // Reversed clips map the timeline start to the source end. For example,
                        // with source start 10, clip start 2, speed 2 and span 8, the piece from 2
                        // to 3 s reads source 16 to 18 s.
                        double reversedSourceInSeconds = sourceStart + sourceSpan - (claim.OutSeconds - clipStart) * speed;
                        double reversedSourceOutSeconds = sourceStart + sourceSpan - (claim.InSeconds - clipStart) * speed;
                        // The Id combines the clip Guid's hash with a build-wide counter times
                        // 1,000,003, so pieces of the same clip get different Ids.
                        segments.Add(new TimelineSegment {
                            Id = clip.Id.GetHashCode() + nextSegmentId * 1_000_003L, FilePath = source, SourceInSeconds = reversedSourceInSeconds, SourceOutSeconds = reversedSourceOutSeconds, TimelineInSeconds = claim.InSeconds, TimelineOutSeconds = claim.OutSeconds,
                            IsReversed = true, TrackIndex = visualRank, VisualRank = segmentRank, Opacity = opacity,
                            ScaleX = nativeScaleXNorm, ScaleY = nativeScaleYNorm, PositionX = intrinsicPosX, PositionY = intrinsicPosY, RotationDegrees = totalRotation,
                            CenterPointX = clip.CenterPointX, CenterPointY = clip.CenterPointY, FlipH = nativeFlipH, FlipV = nativeFlipV, BlendMode = string.IsNullOrEmpty(clip.BlendMode) ? "Normal" : clip.BlendMode,
                            FadeInDuration = fadeIn, FadeOutDuration = fadeOut, FadeInEasing = fadeInEasing, FadeOutEasing = fadeOutEasing, HeadOverlapDuration = headOver, TailOverlapDuration = tailOver, HeadCrossfadeEasing = headEase, TailCrossfadeEasing = tailEase,
                            HasSourceAlpha = hasAlpha,
                            CropLeft = clip.CropLeft, CropTop = clip.CropTop, CropRight = clip.CropRight, CropBottom = clip.CropBottom,
                            Brightness = (float)(clip.IsColorAdjustBypassed ? 0.0 : clip.Brightness), Contrast = (float)(clip.IsColorAdjustBypassed ? 0.0 : clip.Contrast), Saturation = (float)(clip.IsColorAdjustBypassed ? 0.0 : clip.Saturation), Temperature = (float)(clip.IsColorAdjustBypassed ? 0.0 : clip.Temperature), Tint = (float)(clip.IsColorAdjustBypassed ? 0.0 : clip.Tint), Exposure = (float)(clip.IsColorAdjustBypassed ? 0.0 : clip.Exposure), Gamma = (float)(clip.IsColorAdjustBypassed ? 1.0 : (clip.Gamma > 0.01 ? clip.Gamma : 1.0)), Hue = (float)(clip.IsColorAdjustBypassed ? 0.0 : clip.Hue), Grayscale = (float)(clip.IsColorAdjustBypassed ? 0.0 : clip.Grayscale), Sepia = (float)(clip.IsColorAdjustBypassed ? 0.0 : clip.Sepia), InvertColors = !clip.IsColorAdjustBypassed && clip.InvertColors, CropCornerRadius = (float)(clip.CropCornerRadius / 100.0), CropFeather = (float)(clip.CropFeather / 100.0),
                            SharpenAmount = sharpen, PixelateSize = pixelate, FilmGrainAmount = gAmt, FilmGrainSize = gSiz, FilmGrainColor = gCol,
                            VignetteAmount = vAmt, VignetteMidpoint = vMid, VignetteRoundness = vRnd, VignetteFeather = vFeat,
                            ChromakeyEnabled = ckEnabled, ChromakeyR = ckR, ChromakeyG = ckG, ChromakeyB = ckB, ChromakeySimilarity = ckSim, ChromakeySmoothness = ckSmooth,
                            MotionSampler = motion,
                            HeadTransitionKind = clip.HeadOverlapSpan > TimeSpan.Zero ? clip.HeadCrossfadeTransition : clip.FadeInDuration > TimeSpan.Zero ? clip.FadeInTransition : string.Empty,
                            TailTransitionKind = clip.TailOverlapSpan > TimeSpan.Zero ? clip.TailCrossfadeTransition : clip.FadeOutDuration > TimeSpan.Zero ? clip.FadeOutTransition : string.Empty,
                            TransitionKind = clip.HeadOverlapSpan > TimeSpan.Zero ? clip.HeadCrossfadeTransition : clip.FadeInDuration > TimeSpan.Zero ? clip.FadeInTransition : clip.TailOverlapSpan > TimeSpan.Zero ? clip.TailCrossfadeTransition : clip.FadeOutTransition
                        });
                        nextSegmentId++;
                    }
                    else
                    {
                        // Forward mapping: with source start 10, clip start 2 and speed 2, the
                        // piece from 3 to 5 s reads source 12 to 16 s.
                        double mediaInSeconds = sourceStart + (claim.InSeconds - clipStart) * speed;
                        double mediaOutSeconds = sourceStart + (claim.OutSeconds - clipStart) * speed;

                        // Pieces that map to less than 1 ms of source are dropped, and the Id
                        // counter does not advance for them.
                        if (mediaOutSeconds - mediaInSeconds >= 0.001)
                        {
                            segments.Add(new TimelineSegment {
                                Id = clip.Id.GetHashCode() + nextSegmentId * 1_000_003L, FilePath = source, SourceInSeconds = mediaInSeconds, SourceOutSeconds = mediaOutSeconds, TimelineInSeconds = claim.InSeconds, TimelineOutSeconds = claim.OutSeconds,
                                IsReversed = false, TrackIndex = visualRank, VisualRank = segmentRank, Opacity = opacity,
                                ScaleX = nativeScaleXNorm, ScaleY = nativeScaleYNorm, PositionX = intrinsicPosX, PositionY = intrinsicPosY, RotationDegrees = totalRotation,
                                CenterPointX = clip.CenterPointX, CenterPointY = clip.CenterPointY, FlipH = nativeFlipH, FlipV = nativeFlipV, BlendMode = string.IsNullOrEmpty(clip.BlendMode) ? "Normal" : clip.BlendMode,
                                FadeInDuration = fadeIn, FadeOutDuration = fadeOut, FadeInEasing = fadeInEasing, FadeOutEasing = fadeOutEasing, HeadOverlapDuration = headOver, TailOverlapDuration = tailOver, HeadCrossfadeEasing = headEase, TailCrossfadeEasing = tailEase,
                                HasSourceAlpha = hasAlpha,
                                CropLeft = clip.CropLeft, CropTop = clip.CropTop, CropRight = clip.CropRight, CropBottom = clip.CropBottom,
                                Brightness = (float)(clip.IsColorAdjustBypassed ? 0.0 : clip.Brightness), Contrast = (float)(clip.IsColorAdjustBypassed ? 0.0 : clip.Contrast), Saturation = (float)(clip.IsColorAdjustBypassed ? 0.0 : clip.Saturation), Temperature = (float)(clip.IsColorAdjustBypassed ? 0.0 : clip.Temperature), Tint = (float)(clip.IsColorAdjustBypassed ? 0.0 : clip.Tint), Exposure = (float)(clip.IsColorAdjustBypassed ? 0.0 : clip.Exposure), Gamma = (float)(clip.IsColorAdjustBypassed ? 1.0 : (clip.Gamma > 0.01 ? clip.Gamma : 1.0)), Hue = (float)(clip.IsColorAdjustBypassed ? 0.0 : clip.Hue), Grayscale = (float)(clip.IsColorAdjustBypassed ? 0.0 : clip.Grayscale), Sepia = (float)(clip.IsColorAdjustBypassed ? 0.0 : clip.Sepia), InvertColors = !clip.IsColorAdjustBypassed && clip.InvertColors, CropCornerRadius = (float)(clip.CropCornerRadius / 100.0), CropFeather = (float)(clip.CropFeather / 100.0),
                                SharpenAmount = sharpen, PixelateSize = pixelate, FilmGrainAmount = gAmt, FilmGrainSize = gSiz, FilmGrainColor = gCol,
                                VignetteAmount = vAmt, VignetteMidpoint = vMid, VignetteRoundness = vRnd, VignetteFeather = vFeat,
                                ChromakeyEnabled = ckEnabled, ChromakeyR = ckR, ChromakeyG = ckG, ChromakeyB = ckB, ChromakeySimilarity = ckSim, ChromakeySmoothness = ckSmooth,
                                MotionSampler = motion,
                                HeadTransitionKind = clip.HeadOverlapSpan > TimeSpan.Zero ? clip.HeadCrossfadeTransition : clip.FadeInDuration > TimeSpan.Zero ? clip.FadeInTransition : string.Empty,
                                TailTransitionKind = clip.TailOverlapSpan > TimeSpan.Zero ? clip.TailCrossfadeTransition : clip.FadeOutDuration > TimeSpan.Zero ? clip.FadeOutTransition : string.Empty,
                                TransitionKind = clip.HeadOverlapSpan > TimeSpan.Zero ? clip.HeadCrossfadeTransition : clip.FadeInDuration > TimeSpan.Zero ? clip.FadeInTransition : clip.TailOverlapSpan > TimeSpan.Zero ? clip.TailCrossfadeTransition : clip.FadeOutTransition
                            });
                            nextSegmentId++;
                        }
                    }
                }

                // The clip's whole range is claimed after its pieces are emitted, so later clips
                // on this lane only receive the time it left free.
                claims.Add((clipStart, clipEnd));
            }
        }

        // OrderBy is stable, so segments that start at the same time keep their build order: by
        // track first, then by clip.
        return segments.OrderBy(s => s.TimelineInSeconds).ToList();
    }

    // Effect-parameter reader: Parameters is the source of truth; a missing param
    // falls back to the given default.
    private static double GetEffParam(WelvoVan.Models.ClipEffect eff, string name, double fallback)
    {
        // A missing parameter list returns the fallback; otherwise the first parameter whose name
        // matches, ignoring case, wins.
        if (eff.Parameters is null) return fallback;
        foreach (var p in eff.Parameters)
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                return p.Value;
        return fallback;
    }

    private static void ExtractGpuGrainAndVignette(WelvoVan.Models.TimelineClip clip,
                                               out float filmGrainAmount, out float filmGrainSize, out bool filmGrainColor,
                                               out float vignetteAmount, out float vignetteMidpoint, out float vignetteRoundness, out float vignetteFeather)
    {
        // These defaults are what the pipeline receives when no enabled grain or vignette effect
        // exists: zero grain amount and zero vignette amount.
        filmGrainAmount = 0f; filmGrainSize = 1f; filmGrainColor = false;
        vignetteAmount = 0f; vignetteMidpoint = 50f; vignetteRoundness = 0f; vignetteFeather = 50f;
        
        if (clip.Effects == null) return;
        
        foreach (var eff in clip.Effects)
        {
            if (!eff.IsEnabled) continue;
            var name = eff.Name ?? string.Empty;
            if (string.Equals(name, "FilmGrain", StringComparison.OrdinalIgnoreCase))
            {
                // With several enabled grain effects, the largest amount wins, but size and colour
                // come from the last one. Size is clamped to 1–10, and a ColoredGrain value of 0.5
                // or more turns colour grain on.
                filmGrainAmount = (float)Math.Max(filmGrainAmount, GetEffParam(eff, "Amount", 25d));
                filmGrainSize = (float)Math.Clamp(GetEffParam(eff, "Size", 1d), 1.0, 10.0);
                filmGrainColor = GetEffParam(eff, "ColoredGrain", 0d) >= 0.5;
            }
            else if (string.Equals(name, "Vignette", StringComparison.OrdinalIgnoreCase))
            {
                // With several enabled vignette effects, the last one overrides all four values.
                vignetteAmount = (float)GetEffParam(eff, "Amount", 50d);
                vignetteMidpoint = (float)GetEffParam(eff, "Midpoint", 50d);
                vignetteRoundness = (float)GetEffParam(eff, "Roundness", 0d);
                vignetteFeather = (float)GetEffParam(eff, "Feather", 50d);
            }
        }
    }

    private static void ExtractGpuEffects(WelvoVan.Models.TimelineClip clip, 
                                          out float sharpenAmount, out float pixelateSize, 
                                          out bool chromakeyEnabled, out float ckR, out float ckG, out float ckB, out float ckSim, out float ckSmooth)
    {
        sharpenAmount = 0f;
        pixelateSize = 0f;
        chromakeyEnabled = false;
        // The default key colour is pure green (R 0, G 1, B 0), kept when no key colour is set or
        // the text fails to parse.
        ckR = 0f; ckG = 1f; ckB = 0f; ckSim = 0.2f; ckSmooth = 0.08f;

        if (clip.Effects == null) return;

        foreach (var eff in clip.Effects)
        {
            if (!eff.IsEnabled) continue;
            var name = eff.Name ?? string.Empty;

            if (string.Equals(name, "Sharpen", StringComparison.OrdinalIgnoreCase))
            {
                var amt = GetEffParam(eff, "Amount", 0.5);
                // Values above 2 are treated as a 0–100 style scale and divided by 50. For
                // example, 75 becomes 1.5, while 1.2 stays 1.2. The result is then clamped to 0–4.
                sharpenAmount = (float)Math.Clamp(amt > 2.0 ? amt / 50.0 : amt, 0.0, 4.0);
            }
            else if (string.Equals(name, "Pixelate", StringComparison.OrdinalIgnoreCase))
            {
                // Size is read first, then Block, then a default of 10; negative values become 0.
                var size = GetEffParam(eff, "Size", GetEffParam(eff, "Block", 10.0));
                pixelateSize = (float)Math.Max(0.0, size);
            }
            else if (eff.IsChromakey || string.Equals(name, "ImageKey", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "Chromakey", StringComparison.OrdinalIgnoreCase))
            {
                // Any of the chromakey checks above turns keying on, even without a key colour.
                chromakeyEnabled = true;
                
                var hex = eff.KeyColorHex;
                if (!string.IsNullOrEmpty(hex))
                {
                    try
                    {
                        // The colour text goes through the WPF ColorConverter. A parse failure is
                        // swallowed, leaving the previous or default key colour in place.
                        var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                        ckR = color.R / 255f;
                        ckG = color.G / 255f;
                        ckB = color.B / 255f;
                    }
                    catch { }
                }

                var tol = GetEffParam(eff, "Tolerance", 0.25);
                var soft = GetEffParam(eff, "Softness", GetEffParam(eff, "Feather", 0.08));
                // Tolerance and softness accept either fractions or percentages. For example, a
                // tolerance of 25 becomes 0.25, while 0.3 stays 0.3; both are then clamped to 0–1.
                ckSim = (float)Math.Clamp(tol > 1.0 ? tol / 100.0 : tol, 0.0, 1.0);
                ckSmooth = (float)Math.Clamp(soft > 1.0 ? soft / 100.0 : soft, 0.0, 1.0);
            }
        }
    }

    /// <summary>
    /// Builds the segments from the current timeline and hands them to the shared pre-decode cache.
    /// Any exception is logged with its message only and not rethrown, so callers carry on.
    /// </summary>
    public void PreDecodeTimelineSegments()
    {
        try
        {
            var segments = BuildNativeSegments();
            // An empty segment list skips the cache call entirely.
            if (segments.Count > 0)
                TimelinePreDecodeCache.Instance.PreDecodeSegments(segments);
        }
        catch (Exception ex)
        {
            AppLogger.LogWarning("Timeline pre-decode failed: " + ex.Message, "MainViewModel", null);
        }
    }
}
