/*
 * Builds a layered preview frame from several timeline tracks, each with its own decode lane. The
 * constructor groups segments by track index into Track objects ordered by their lowest
 * VisualRank. Seek, Process and GetFrame all begin with BuildCandidates, which walks the segments
 * active at a time from rank 0 downward, keeping Transparent layers and stopping at the first
 * Occluder. Process also pre-runs any lane whose next segment starts inside the lookahead window
 * and will not be covered, and GetFrame turns the candidates into a paint stack of LayerVideoEntry
 * records with opacity, transitions and crop applied. Apart from HasCanvas, all public work runs
 * under one lock, and Dispose tears down every lane's scheduler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FFmpeg.AutoGen;

namespace WelvoVan.Media;

/// <summary>
/// Coordinates multiple decode lanes for layered (≥2 track) preview. One <see cref="TimelineClipScheduler"/>
/// per timeline track. Tracks are stored sorted by <see cref="LayerVideoEntry.VisualRank"/> ascending
/// (0 = top layer / VA1). Tracks covering the playhead are scanned from the top down until an opaque
/// cover. A segment that starts within the lookahead window is processed ahead of time on its lane,
/// but only when it will be visible.
/// </summary>
public sealed class LayerVideoCompositor : IDisposable
{
    /// <summary>
    /// Guards _tracks, each Track's segments and schedulers, and _disposed; every public entry
    /// point except HasCanvas locks it.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Clamped to at least 0.05 s and used only for the entrant window in Process; each lane's
    /// scheduler receives the constructor argument as given.
    /// </summary>
    private readonly double _lookaheadSeconds;
    private readonly double _canvasW;
    private readonly double _canvasH;
    /// <summary>
    /// Kept sorted ascending by Track.VisualRank, so index 0 is the top layer; re-sorted after
    /// every successful update.
    /// </summary>
    private Track[] _tracks;
    private bool _disposed;

    public LayerVideoCompositor(
        IEnumerable<TimelineSegment> allSegments,
        double lookaheadSeconds = 0.5,
        int prerollFrameCount = 10,
        double canvasWidth = 0,
        double canvasHeight = 0)
    {
        _tracks = Array.Empty<Track>();
        _canvasW = Math.Max(0, canvasWidth);
        _canvasH = Math.Max(0, canvasHeight);
        // Example: a lookahead of 0 becomes 0.05 here, so Process still looks 50 ms ahead for
        // entrants.
        _lookaheadSeconds = Math.Max(0.05, lookaheadSeconds);
        // One Track per distinct TrackIndex; a track's rank is the smallest VisualRank among its
        // segments, so a track holding ranks 3 and 1 sorts as rank 1.
        _tracks = allSegments
            .GroupBy(s => s.TrackIndex)
            .Select(g => new Track(
                g.Key,
                g.Min(s => s.VisualRank),
                g,
                lookaheadSeconds,
                prerollFrameCount))
            .OrderBy(t => t.VisualRank)
            .ToArray();
    }

    /// <summary>Latest segment end across all tracks.</summary>
    public double MaxSegmentEnd
    {
        get
        {
            // Returns 0 with no tracks, which is also the state after Dispose.
            lock (_sync)
                return _tracks.Length == 0 ? 0 : _tracks.Max(t => t.Scheduler.SegmentsMaxEnd);
        }
    }

    /// <summary>
    /// False when either dimension was passed as zero or negative; GetFrame then measures
    /// transition offsets against a 1920x1080 canvas.
    /// </summary>
    public bool HasCanvas => _canvasW > 0 && _canvasH > 0;

    /// <summary>
    /// Applies an updated segment snapshot to the already-built compositor. Returns false when
    /// track membership or the mask, source-alpha or transparent-filter state changed and a
    /// full compositor rebuild is required.
    /// </summary>
    public bool TryUpdateVisualProperties(IReadOnlyList<TimelineSegment> updatedSegments)
        => TryUpdateVisualProperties(updatedSegments, out _);

    /// <summary>
    /// Applies visual-only edits in place, or timing edits by updating each lane's segments
    /// without rebuilding decoder lanes. <paramref name="timingChanged"/> reports which path was taken.
    /// </summary>
    public bool TryUpdateVisualProperties(IReadOnlyList<TimelineSegment> updatedSegments, out bool timingChanged)
    {
        timingChanged = false;
        lock (_sync)
        {
            // An empty or null snapshot, no tracks, or a disposed compositor all report that a
            // rebuild is needed.
            if (_disposed || _tracks.Length == 0 || updatedSegments == null || updatedSegments.Count == 0)
                return false;

            // Keyed by segment Id; if the snapshot repeats an Id, the last occurrence wins.
            var map = new Dictionary<long, TimelineSegment>(updatedSegments.Count);
            foreach (var s in updatedSegments)
                map[s.Id] = s;

            // Counts existing segments, not matches; it is compared with the snapshot size to
            // detect added segments.
            int matched = 0;
            bool visualOnly = true;
            foreach (var track in _tracks)
            {
                matched += track.Segments.Length;
                foreach (var old in track.Segments)
                {
                    // Any missing Id, changed file path (case-insensitive), or timeline or source
                    // edge moved by more than 0.1 ms, or a flipped IsReversed, switches to the
                    // timing path below.
                    if (!map.TryGetValue(old.Id, out var updated) ||
                        !string.Equals(old.FilePath, updated.FilePath, StringComparison.OrdinalIgnoreCase) ||
                        Math.Abs(old.TimelineInSeconds - updated.TimelineInSeconds) > 0.0001 ||
                        Math.Abs(old.TimelineOutSeconds - updated.TimelineOutSeconds) > 0.0001 ||
                        Math.Abs(old.SourceInSeconds - updated.SourceInSeconds) > 0.0001 ||
                        Math.Abs(old.SourceOutSeconds - updated.SourceOutSeconds) > 0.0001 ||
                        old.IsReversed != updated.IsReversed)
                    {
                        visualOnly = false;
                        break;
                    }
                    // Reached only when the timing fields match, so a segment moved to another
                    // track with unchanged timing forces a rebuild here.
                    if (old.TrackIndex != updated.TrackIndex)
                        return false;
                }
                if (!visualOnly) break;
            }

            // Example: 4 existing segments, all unchanged in timing, but the snapshot holds 5;
            // matched is 4, so the in-place path is skipped and the per-track path decides.
            if (visualOnly && matched == updatedSegments.Count)
            {
                foreach (var track in _tracks)
                {
                    foreach (var segment in track.Segments)
                    {
                        // Always present: visualOnly being true means every existing Id was found
                        // in the map.
                        var updated = map[segment.Id];
                        segment.PositionX = updated.PositionX;
                        segment.PositionY = updated.PositionY;
                        segment.ScaleX = updated.ScaleX;
                        segment.ScaleY = updated.ScaleY;
                        segment.RotationDegrees = updated.RotationDegrees;
                        segment.FlipH = updated.FlipH;
                        segment.FlipV = updated.FlipV;
                        segment.Opacity = updated.Opacity;
                        segment.BlendMode = updated.BlendMode;
                        segment.VisualRank = updated.VisualRank;
                        segment.FadeInDuration = updated.FadeInDuration;
                        segment.FadeOutDuration = updated.FadeOutDuration;
                        segment.FadeInEasing = updated.FadeInEasing;
                        segment.FadeOutEasing = updated.FadeOutEasing;
                        segment.HeadOverlapDuration = updated.HeadOverlapDuration;
                        segment.TailOverlapDuration = updated.TailOverlapDuration;
                        segment.HeadCrossfadeEasing = updated.HeadCrossfadeEasing;
                        segment.TailCrossfadeEasing = updated.TailCrossfadeEasing;
                        segment.CropLeft = updated.CropLeft;
                        segment.CropTop = updated.CropTop;
                        segment.CropRight = updated.CropRight;
                        segment.CropBottom = updated.CropBottom;
                        segment.Brightness = updated.Brightness;
                        segment.Contrast = updated.Contrast;
                        segment.Saturation = updated.Saturation;
                        segment.Temperature = updated.Temperature;
                        segment.Tint = updated.Tint;
                        segment.Exposure = updated.Exposure;
                        segment.Gamma = updated.Gamma;
                        segment.Hue = updated.Hue;
                        segment.Grayscale = updated.Grayscale;
                        segment.Sepia = updated.Sepia;
                        segment.InvertColors = updated.InvertColors;
                        segment.CropCornerRadius = updated.CropCornerRadius;
                        segment.CropFeather = updated.CropFeather;
                        segment.SharpenAmount = updated.SharpenAmount;
                        segment.PixelateSize = updated.PixelateSize;
                        segment.FilmGrainAmount = updated.FilmGrainAmount;
                        segment.FilmGrainSize = updated.FilmGrainSize;
                        segment.FilmGrainColor = updated.FilmGrainColor;
                        segment.FilmGrainSeed = updated.FilmGrainSeed;
                        segment.VignetteAmount = updated.VignetteAmount;
                        segment.VignetteMidpoint = updated.VignetteMidpoint;
                        segment.VignetteRoundness = updated.VignetteRoundness;
                        segment.VignetteFeather = updated.VignetteFeather;
                        segment.ChromakeyEnabled = updated.ChromakeyEnabled;
                        segment.ChromakeyR = updated.ChromakeyR;
                        segment.ChromakeyG = updated.ChromakeyG;
                        segment.ChromakeyB = updated.ChromakeyB;
                        segment.ChromakeySimilarity = updated.ChromakeySimilarity;
                        segment.ChromakeySmoothness = updated.ChromakeySmoothness;
                        segment.MotionSampler = updated.MotionSampler;
                        segment.TransitionKind = updated.TransitionKind;
                        segment.HeadTransitionKind = updated.HeadTransitionKind;
                        segment.TailTransitionKind = updated.TailTransitionKind;
                        // By this point this segment and every one visited before it have already
                        // received the copied values; a false result still means the caller must
                        // rebuild.
                        if (segment.HasMaskEffect != updated.HasMaskEffect
                            || segment.HasSourceAlpha != updated.HasSourceAlpha
                            || segment.HasTransparentFilter != updated.HasTransparentFilter)
                        {
                            return false;
                        }
                    }
                    // Re-derives the track rank from the freshly copied VisualRank values before
                    // re-sorting.
                    track.VisualRank = track.Segments.Min(s => s.VisualRank);
                }
                // Restores the top-first order that BuildCandidates and IsTrackNeededAt iterate
                // in.
                Array.Sort(_tracks, (a, b) => a.VisualRank.CompareTo(b.VisualRank));
                timingChanged = false;
                return true;
            }

            // Timing path: the snapshot must map onto exactly the existing set of track indices.
            var updatedByTrack = updatedSegments
                .GroupBy(s => s.TrackIndex)
                .ToDictionary(g => g.Key, g => g.ToList());
            // A new or vanished track index changes the count and requires a rebuild.
            if (updatedByTrack.Count != _tracks.Length)
                return false;
            foreach (var track in _tracks)
            {
                // Checked for every track before any is changed, so a rejected snapshot leaves all
                // lanes untouched.
                if (!updatedByTrack.TryGetValue(track.TrackIndex, out var list) || list.Count == 0)
                    return false;
            }
            // Each lane keeps its decoder and receives the new segment list in place.
            foreach (var track in _tracks)
            {
                var list = updatedByTrack[track.TrackIndex];
                track.UpdateSegments(list);
                track.VisualRank = list.Min(s => s.VisualRank);
            }
            Array.Sort(_tracks, (a, b) => a.VisualRank.CompareTo(b.VisualRank));
            timingChanged = true;
            return true;
        }
    }

    /// <summary>Seeks the lanes visible at the playhead, or every lane to its next segment when none is.</summary>
    public void Seek(double timelineSeconds)
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            // Only Transparent layers above the first Occluder, plus that Occluder, are seeked;
            // lanes below the cover are left alone.
            var candidates = BuildCandidates(timelineSeconds, collectDiag: false, out _);
            if (candidates.Count > 0)
            {
                foreach (var c in candidates)
                {
                    if (c.Occlusion == LayerOcclusion.Kind.Hidden)
                        continue;
                    double margin = c.Track.MinStart - 1.0;
                    double marginEnd = c.Track.MaxEnd + 1.0;
                    if (timelineSeconds < margin || timelineSeconds > marginEnd)
                        continue;
                    // A failing lane is ignored so the other lanes still seek.
                    try { c.Track.Scheduler.Seek(timelineSeconds); }
                    catch { /* best-effort */ }
                }
                return;
            }

            // Fallback when no candidate (e.g. before first segment): seek every lane
            // to its next upcoming segment.
            foreach (var track in _tracks)
            {
                if (track.Segments.Length == 0)
                    continue;
                // Segments are sorted by start time, so this finds the earliest segment not yet
                // ended on this lane.
                TimelineSegment? next = null;
                for (int si = 0; si < track.Segments.Length; si++)
                {
                    if (track.Segments[si].TimelineOutSeconds > timelineSeconds)
                    {
                        next = track.Segments[si];
                        break;
                    }
                }
                if (next == null)
                    continue;
                // Example: at t = 0 with a segment spanning 2 to 5, the lane seeks to 2; at t = 3
                // it seeks to 3.
                double seekTime = Math.Max(timelineSeconds, next.TimelineInSeconds);
                try { track.Scheduler.Seek(seekTime); }
                catch { /* best-effort */ }
            }
        }
    }

    public void Process(double timelineSeconds)
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            // First step serves the lanes visible right now; the second loop prepares lanes about
            // to enter.
            var candidates = BuildCandidates(timelineSeconds, collectDiag: false, out _);
            for (int ci = 0; ci < candidates.Count; ci++)
            {
                var c = candidates[ci];
                if (c.Occlusion == LayerOcclusion.Kind.Hidden)
                    continue;
                double margin = c.Track.MinStart - 1.0;
                double marginEnd = c.Track.MaxEnd + 1.0;
                if (timelineSeconds < margin || timelineSeconds > marginEnd)
                    continue;
                try { c.Track.Scheduler.Process(timelineSeconds); }
                catch { /* best-effort */ }
            }

            // Window end for entrants, using the clamped lookahead; e.g. t = 3.0 with 0.5 gives
            // 3.5.
            double nextBoundary = timelineSeconds + _lookaheadSeconds;
            for (int ti = 0; ti < _tracks.Length; ti++)
            {
                var track = _tracks[ti];
                // Checked for every track, including ones currently hidden or outside their active
                // range.
                var entrant = GetUpcomingEntrant(track, timelineSeconds, nextBoundary);
                if (entrant == null)
                    continue;
                if (entrant.TimelineInSeconds - timelineSeconds <= 0.0001)
                    continue;
                // Skips an entrant that would start beneath an opaque higher layer or be Hidden
                // itself, so no decoding is spent on it.
                if (!IsTrackNeededAt(entrant.TimelineInSeconds, track))
                    continue;
                // Runs the lane one millisecond before the entrant's start; e.g. a segment
                // starting at 3.3 is processed at 3.299.
                try { track.Scheduler.Process(entrant.TimelineInSeconds - 0.001); }
                catch { /* best-effort */ }
            }
        }
    }

    /// <summary>
    /// Returns the earliest-starting segment on the track that starts strictly after
    /// timelineSeconds (by more than 0.1 ms) and no later than lookaheadEnd, or null.
    /// </summary>
    private TimelineSegment? GetUpcomingEntrant(Track track, double timelineSeconds, double lookaheadEnd)
    {
        TimelineSegment? upcoming = null;
        for (int i = 0; i < track.Segments.Length; i++)
        {
            var s = track.Segments[i];
            // Segments already started, or starting within 0.1 ms of now, are served by the
            // regular candidate pass instead.
            if (s.TimelineInSeconds <= timelineSeconds + 0.0001)
                continue;
            if (s.TimelineInSeconds > lookaheadEnd)
                continue;
            if (upcoming == null || s.TimelineInSeconds < upcoming.TimelineInSeconds)
                upcoming = s;
        }
        return upcoming;
    }

    /// <summary>
    /// Decides visibility at a future instant independently of BuildCandidates: the track's own
    /// active segment must not classify as Hidden, and no other track may have an active Occluder
    /// segment with a strictly lower VisualRank.
    /// </summary>
    private bool IsTrackNeededAt(double timelineSeconds, Track track)
    {
        // With no segment active at that instant there is nothing to prepare.
        var segment = track.GetActiveSegment(timelineSeconds);
        if (segment is null)
            return false;

        if (LayerOcclusion.Classify(segment, _canvasW, _canvasH, out _) == LayerOcclusion.Kind.Hidden)
            return false;

        for (int i = 0; i < _tracks.Length; i++)
        {
            var other = _tracks[i];
            if (ReferenceEquals(other, track))
                continue;
            var otherSegment = other.GetActiveSegment(timelineSeconds);
            if (otherSegment is null)
                continue;
            // Equal ranks do not block each other; only a strictly higher layer that classifies as
            // Occluder hides this one.
            if (otherSegment.VisualRank < segment.VisualRank &&
                LayerOcclusion.Classify(otherSegment, _canvasW, _canvasH, out _) == LayerOcclusion.Kind.Occluder)
            {
                return false;
            }
        }
        return true;
    }

    public LayerCompositeResult GetFrame(double timelineSeconds)
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            // Candidates are ordered top layer first and end at the first Occluder, if any.
            var candidates = BuildCandidates(timelineSeconds, collectDiag: false, out var diagBuilder);
            // No active layer: an empty result with no occluder and zero decodes.
            if (candidates.Count == 0)
                return new LayerCompositeResult(new List<LayerVideoEntry>(), false, 0, diagBuilder, timelineSeconds);

            // Candidates arrive sorted ascending by VisualRank; the first appended entry is the
            // bottom of the paint stack and later entries paint over it. Iterate in reverse so the
            // lowest-rank (visually topmost) track is appended last.
            var stack = new List<LayerVideoEntry>(candidates.Count);
            bool hasOccluder = false;
            int trackDecodeCount = 0;

            // Walking from the last candidate (the lowest layer, often the Occluder) to index 0
            // puts the top layer at the end of the stack.
            for (int i = candidates.Count - 1; i >= 0; i--)
            {
                var c = candidates[i];
                if (c.Occlusion == LayerOcclusion.Kind.Hidden)
                    continue;
                // Counts lanes asked for a frame, including those that return none.
                trackDecodeCount++;

                var frame = c.Track.Scheduler.GetFrame(timelineSeconds);
                if (frame is null) continue;

                // Opacity at this instant from the segment's own fade logic, before any transition
                // below adjusts it.
                float op = c.Segment.ComputeOpacity(timelineSeconds);
                if (op <= 0.001f)
                {
                    // A zero-opacity layer is dropped only when some other layer is visible;
                    // otherwise it is kept so the stage does not go black.
                    bool hasOtherLayers = stack.Count > 0 && stack.Any(e => e.Opacity > 0.001f);
                    // Other candidates count even if their frame is missing; only when nothing
                    // else has visible opacity is this invisible frame kept.
                    bool anyNonZeroCandidate = hasOtherLayers
                        || candidates.Any(other =>
                            !ReferenceEquals(other.Segment, c.Segment)
                            && other.Segment.ComputeOpacity(timelineSeconds) > 0.001f);
                    if (anyNonZeroCandidate)
                    {
                        // Frames that are dropped are disposed here; kept frames go to the result
                        // entries.
                        frame.Dispose();
                        continue;
                    }
                }

                // Classified as covering the canvas and fully opaque; the transition opacity
                // changes below do not alter this flag.
                bool isOccluder = c.Occlusion == LayerOcclusion.Kind.Occluder && op >= 0.999f;
                hasOccluder |= isOccluder;

                // Defaults mean no transition: full progress, no kind, incoming.
                float scale = 1f;
                string? trans = null;
                bool isOut = false;

                // Precedence is head overlap, then fade in, then tail overlap, then fade out.
                // Example: start 10 s, head overlap 0.5 s, t = 10.2 gives progress 0.4.
                if (c.Segment.HeadOverlapDuration > 0.0001 &&
                    timelineSeconds < c.Segment.TimelineInSeconds + c.Segment.HeadOverlapDuration)
                {
                    scale = (float)Math.Clamp(
                        (timelineSeconds - c.Segment.TimelineInSeconds) / c.Segment.HeadOverlapDuration,
                        0.0, 1.0);
                    trans = c.Segment.HeadTransitionKind ?? c.Segment.TransitionKind;
                    isOut = false;
                }
                else if (c.Segment.FadeInDuration > 0.0001 &&
                         timelineSeconds < c.Segment.TimelineInSeconds + c.Segment.FadeInDuration)
                {
                    // Same progress ramp measured over the fade-in length.
                    scale = (float)Math.Clamp(
                        (timelineSeconds - c.Segment.TimelineInSeconds) / c.Segment.FadeInDuration,
                        0.0, 1.0);
                    trans = c.Segment.HeadTransitionKind ?? c.Segment.TransitionKind;
                    isOut = false;
                }
                else if (c.Segment.TailOverlapDuration > 0.0001 &&
                         timelineSeconds >= c.Segment.TimelineOutSeconds - c.Segment.TailOverlapDuration)
                {
                    // Progress rises from 0 at the start of the tail overlap to 1 at the segment's
                    // end.
                    scale = (float)Math.Clamp(
                        (timelineSeconds - (c.Segment.TimelineOutSeconds - c.Segment.TailOverlapDuration)) / c.Segment.TailOverlapDuration,
                        0.0, 1.0);
                    // Only spaces are converted to hyphens here, so dip_black and dip_white keep
                    // their underscores.
                    var tailTrans = (c.Segment.TailTransitionKind ?? c.Segment.TransitionKind)?.Replace(' ', '-');
                    isOut = true;

                    // Case-insensitive: only wipe-* kinds and the two dip kinds survive on a tail
                    // overlap.
                    if (tailTrans != null && (
                        tailTrans.StartsWith("wipe-", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(tailTrans, "dip_black", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(tailTrans, "dip_white", StringComparison.OrdinalIgnoreCase)))
                    {
                        trans = tailTrans;
                    }
                    else
                    {
                        // Any other tail kind, including push, slide, swipe and zoom, is
                        // cancelled: no offset is applied and the entry reports no transition.
                        scale = 1f;
                        trans = null;
                    }
                }
                else if (c.Segment.FadeOutDuration > 0.0001 &&
                         timelineSeconds >= c.Segment.TimelineOutSeconds - c.Segment.FadeOutDuration)
                {
                    scale = (float)Math.Clamp(
                        (timelineSeconds - (c.Segment.TimelineOutSeconds - c.Segment.FadeOutDuration)) / c.Segment.FadeOutDuration,
                        0.0, 1.0);
                    trans = c.Segment.TailTransitionKind ?? c.Segment.TransitionKind;
                    isOut = true;
                }

                // Starts from the destination rectangle computed by LayerOcclusion.Classify in
                // BuildCandidates.
                var stage = c.Dest;
                if (c.Segment.CropLeft > 0.01 || c.Segment.CropTop > 0.01 ||
                    c.Segment.CropRight > 0.01 || c.Segment.CropBottom > 0.01)
                {
                    float sw = stage.X1 - stage.X0;
                    float sh = stage.Y1 - stage.Y0;
                    // Crop values are percentages; each side is clamped to at most 99%.
                    float ltXf = (float)Math.Clamp(c.Segment.CropLeft / 100.0, 0.0, 0.99);
                    float ttXf = (float)Math.Clamp(c.Segment.CropTop / 100.0, 0.0, 0.99);
                    float rtXf = (float)Math.Clamp(c.Segment.CropRight / 100.0, 0.0, 0.99);
                    float btXf = (float)Math.Clamp(c.Segment.CropBottom / 100.0, 0.0, 0.99);

                    float cx0 = stage.X0 + sw * ltXf;
                    float cy0 = stage.Y0 + sh * ttXf;
                    // Example: a stage from 0 to 1000 with CropLeft 10 and CropRight 20 becomes
                    // 100 to 800; the 0.001 floor keeps the width positive when crops overlap.
                    float cx1 = Math.Max(cx0 + 0.001f, stage.X1 - sw * rtXf);
                    float cy1 = Math.Max(cy0 + 0.001f, stage.Y1 - sh * btXf);
                    stage = new RectF(cx0, cy0, cx1, cy1);
                }

                double posX = c.Segment.PositionX;
                double posY = c.Segment.PositionY;
                double sX = c.Segment.ScaleX;
                double sY = c.Segment.ScaleY;
                double rotDeg = c.Segment.RotationDegrees;
                double crL = c.Segment.CropLeft;
                double crT = c.Segment.CropTop;
                double crR = c.Segment.CropRight;
                double crB = c.Segment.CropBottom;

                // A sampler overrides position, scale, rotation and the entry's crop fields, but
                // Dest and Src above and below still use the segment's stored crop.
                if (c.Segment.MotionSampler != null)
                {
                    var sample = c.Segment.MotionSampler(timelineSeconds);
                    posX = sample.PosX;
                    posY = sample.PosY;
                    sX = sample.ScaleX;
                    sY = sample.ScaleY;
                    rotDeg = sample.RotationDegrees;
                    crL = sample.CropLeft;
                    crT = sample.CropTop;
                    crR = sample.CropRight;
                    crB = sample.CropBottom;
                }

                // Applied only mid-transition; at progress 0.999 or more the layer is drawn at
                // rest.
                if (!string.IsNullOrEmpty(trans) && scale < 0.999f)
                {
                    // Normalised so "Wipe Left" and "wipe-left" match the cases below.
                    string t = trans.Trim().ToLowerInvariant().Replace(' ', '-');
                    // Offsets are a full canvas width or height, falling back to 1920x1080 when no
                    // canvas size was given.
                    float wCanvas = _canvasW > 0 ? (float)_canvasW : 1920f;
                    float hCanvas = _canvasH > 0 ? (float)_canvasH : 1080f;

                    // Incoming offset shrinks to zero as progress reaches 1 (progress 0.25 on 1920
                    // gives +1440); outgoing offset grows from zero to a full width.
                    if (t == "wipe-left" || t == "swipe-left")
                    {
                        if (isOut) posX -= wCanvas * scale;
                        else posX += wCanvas * (1f - scale);
                    }
                    else if (t == "wipe-right" || t == "swipe-right")
                    {
                        if (isOut) posX += wCanvas * scale;
                        else posX -= wCanvas * (1f - scale);
                    }
                    else if (t == "wipe-up" || t == "swipe-up")
                    {
                        if (isOut) posY -= hCanvas * scale;
                        else posY += hCanvas * (1f - scale);
                    }
                    else if (t == "wipe-down" || t == "swipe-down")
                    {
                        if (isOut) posY += hCanvas * scale;
                        else posY -= hCanvas * (1f - scale);
                    }
                    else if (t == "push-left" || t == "slide-left")
                    {
                        // Push and slide produce the same offsets as the matching wipe and swipe
                        // direction.
                        if (isOut) posX -= wCanvas * scale;
                        else posX += wCanvas * (1f - scale);
                    }
                    else if (t == "push-right" || t == "slide-right")
                    {
                        if (isOut) posX += wCanvas * scale;
                        else posX -= wCanvas * (1f - scale);
                    }
                    else if (t == "push-up" || t == "slide-up")
                    {
                        if (isOut) posY -= hCanvas * scale;
                        else posY += hCanvas * (1f - scale);
                    }
                    else if (t == "push-down" || t == "slide-down")
                    {
                        if (isOut) posY += hCanvas * scale;
                        else posY -= hCanvas * (1f - scale);
                    }
                    else if (t == "zoom-in" || t == "zoom_in")
                    {
                        // Outgoing zoom-in grows to 2.5x while opacity falls to zero; incoming
                        // zoom-in grows from zero size to full size.
                        if (isOut)
                        {
                            sX *= 1f + (1.5f * scale);
                            sY *= 1f + (1.5f * scale);
                            op *= 1f - scale;
                        }
                        else
                        {
                            sX *= scale;
                            sY *= scale;
                        }
                    }
                    else if (t == "zoom-out" || t == "zoom_out")
                    {
                        // Incoming zoom-out has no effect; only the outgoing side shrinks.
                        if (isOut)
                        {
                            sX *= 1f - scale;
                            sY *= 1f - scale;
                            // Opacity stays full until progress 0.6, then falls linearly; progress
                            // 0.8 gives 0.5.
                            op *= Math.Clamp((1f - scale) / 0.4f, 0f, 1f);
                        }
                    }
                }

                // Dest is the cropped stage rectangle; Src is the matching normalised rectangle
                // inside the decoded frame.
                stack.Add(new LayerVideoEntry
                {
                    Frame = frame,
                    Opacity = op,
                    BlendMode = c.Segment.BlendMode,
                    HasAlpha = PixelFormats.HasAlpha((AVPixelFormat)frame.PixelFormat),
                    IsOccluder = isOccluder,
                    Dest = stage,
                    Src = ComputeSourceRect(c.Segment, frame.Width, frame.Height),
                    FlipH = c.Segment.FlipH,
                    FlipV = c.Segment.FlipV,
                    TrackIndex = c.Segment.TrackIndex,
                    SegmentId = c.Segment.Id,
                    RotationDegrees = rotDeg,
                    PositionX = posX,
                    PositionY = posY,
                    ScaleX = sX,
                    ScaleY = sY,
                    CenterPointX = c.Segment.CenterPointX,
                    CenterPointY = c.Segment.CenterPointY,
                    CropLeft = crL,
                    CropTop = crT,
                    CropRight = crR,
                    CropBottom = crB,
                    Brightness = c.Segment.Brightness,
                    Contrast = c.Segment.Contrast,
                    Saturation = c.Segment.Saturation,
                    Temperature = c.Segment.Temperature,
                    Tint = c.Segment.Tint,
                    Exposure = c.Segment.Exposure,
                    Gamma = c.Segment.Gamma,
                    Hue = c.Segment.Hue,
                    Grayscale = c.Segment.Grayscale,
                    Sepia = c.Segment.Sepia,
                    InvertColors = c.Segment.InvertColors,
                    CropCornerRadius = c.Segment.CropCornerRadius,
                    CropFeather = c.Segment.CropFeather,
                    SharpenAmount = c.Segment.SharpenAmount,
                    PixelateSize = c.Segment.PixelateSize,
                    FilmGrainAmount = c.Segment.FilmGrainAmount,
                    FilmGrainSize = c.Segment.FilmGrainSize,
                    FilmGrainColor = c.Segment.FilmGrainColor,
                    FilmGrainSeed = c.Segment.FilmGrainSeed,
                    VignetteAmount = c.Segment.VignetteAmount,
                    VignetteMidpoint = c.Segment.VignetteMidpoint,
                    VignetteRoundness = c.Segment.VignetteRoundness,
                    VignetteFeather = c.Segment.VignetteFeather,
                    ChromakeyEnabled = c.Segment.ChromakeyEnabled,
                    ChromakeyR = c.Segment.ChromakeyR,
                    ChromakeyG = c.Segment.ChromakeyG,
                    ChromakeyB = c.Segment.ChromakeyB,
                    ChromakeySimilarity = c.Segment.ChromakeySimilarity,
                    ChromakeySmoothness = c.Segment.ChromakeySmoothness,
                    TransitionKind = trans,
                    TransitionProgress = scale,
                    IsTransitionOutgoing = isOut
                });
            }

            // When every entry is at zero opacity, lift the topmost entry just above the
            // visibility threshold so the stage does not go black.
            if (stack.Count > 0)
            {
                // Zero-opacity entries survive only when no other candidate had visible opacity,
                // so this is the fallback for a fully faded stack.
                bool allZero = true;
                for (int i = 0; i < stack.Count; i++)
                {
                    if (stack[i].Opacity > 0.001f) { allZero = false; break; }
                }
                if (allZero)
                    stack[stack.Count - 1].Opacity = 0.004f;
            }

            // Empty when every lane returned no frame or every frame was dropped.
            if (stack.Count == 0)
                return new LayerCompositeResult(stack, false, trackDecodeCount, diagBuilder, timelineSeconds);

            return new LayerCompositeResult(stack, hasOccluder, trackDecodeCount, diagBuilder, timelineSeconds);
        }
    }

    /// <summary>True if any lane is within the tolerance of a segment boundary.</summary>
    public bool IsNearSegmentBoundary(double timelineSeconds, double toleranceSec)
    {
        // Each lane's scheduler decides using its own segment list; the first hit ends the scan.
        lock (_sync)
        {
            for (int i = 0; i < _tracks.Length; i++)
            {
                if (_tracks[i].Scheduler.IsNearSegmentBoundary(timelineSeconds, toleranceSec))
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// One layer chosen for a given instant: its lane, the segment active there, its occlusion
    /// class and its destination rectangle.
    /// </summary>
    private readonly struct TrackCandidate
    {
        public readonly Track Track;
        public readonly TimelineSegment Segment;
        public readonly LayerOcclusion.Kind Occlusion;
        public readonly RectF Dest;

        public TrackCandidate(Track track, TimelineSegment segment, LayerOcclusion.Kind occlusion, RectF dest)
        {
            Track = track;
            Segment = segment;
            Occlusion = occlusion;
            Dest = dest;
        }
    }

    /// <summary>
    /// Returns only segments classified Transparent, and at most one Occluder, which ends the list;
    /// segments of any other class are left out but do not stop the scan.
    /// </summary>
    private List<TrackCandidate> BuildCandidates(double timelineSeconds, bool collectDiag, out string diag)
    {
        var list = new List<TrackCandidate>(_tracks.Length);
        // Diagnostic text is built only on request; otherwise diag is the empty string.
        var sb = collectDiag ? new System.Text.StringBuilder() : null;

        // Process tracks in ascending visual rank (0 = top). An opaque cover ends the
        // scan so lanes hidden beneath it are not decoded.
        var active = new List<(Track Track, TimelineSegment Segment)>(_tracks.Length);
        // Tracks whose span, widened by one second on each side, does not contain the time are
        // skipped without searching their segments.
        for (int ti = 0; ti < _tracks.Length; ti++)
        {
            var track = _tracks[ti];
            if (timelineSeconds < track.MinStart - 1.0 || timelineSeconds > track.MaxEnd + 1.0)
                continue;
            var segment = track.GetActiveSegment(timelineSeconds);
            if (segment is not null)
                active.Add((track, segment));
        }

        // Sorts by the active segment's rank, which can differ from the track's rank (the minimum
        // over all its segments).
        active.Sort((a, b) => a.Segment.VisualRank.CompareTo(b.Segment.VisualRank));

        for (int i = 0; i < active.Count; i++)
        {
            var (track, segment) = active[i];
            var kind = LayerOcclusion.Classify(segment, _canvasW, _canvasH, out var dest);
            // An opaque cover is kept and ends the scan, so no lower layer becomes a candidate.
            if (kind == LayerOcclusion.Kind.Occluder)
            {
                list.Add(new TrackCandidate(track, segment, kind, dest));
                sb?.Append($"T{segment.TrackIndex}:occluderCut;");
                break;
            }
            // Transparent layers are kept and the scan continues to the layers beneath.
            if (kind == LayerOcclusion.Kind.Transparent)
            {
                list.Add(new TrackCandidate(track, segment, kind, dest));
                sb?.Append($"T{segment.TrackIndex}:transparentCoveredScan;");
                continue;
            }
            // Logged only; such a segment is not added and gets no frame.
            sb?.Append($"T{segment.TrackIndex}:stacked;");
        }

        // Trim removes the trailing separator whitespace only if present; with collection off this
        // is empty.
        diag = sb?.ToString().Trim() ?? string.Empty;
        return list;
    }

    /// <summary>
    /// Returns the visible part of the frame in normalised 0..1 coordinates; the frame size
    /// arguments do not affect the result.
    /// </summary>
    private static RectF ComputeSourceRect(TimelineSegment segment, int frameWidth, int frameHeight)
    {
        if (segment.CropLeft <= 0.01 && segment.CropTop <= 0.01 &&
            segment.CropRight <= 0.01 && segment.CropBottom <= 0.01)
        {
            return new RectF(0, 0, 1, 1);
        }

        // Left and top are clamped to at most 0.99.
        float cl = (float)Math.Clamp(segment.CropLeft / 100.0, 0.0, 0.99);
        float ct = (float)Math.Clamp(segment.CropTop / 100.0, 0.0, 0.99);
        // Right and bottom are at least 0.01 past left and top. Example: CropLeft 10, CropRight 20
        // gives 0.1 to 0.8.
        float cr = (float)Math.Clamp(1.0 - (segment.CropRight / 100.0), cl + 0.01, 1.0);
        float cb = (float)Math.Clamp(1.0 - (segment.CropBottom / 100.0), ct + 0.01, 1.0);

        return new RectF(cl, ct, cr, cb);
    }

    /// <summary>
    /// Safe to call more than once; the second call returns at the guard.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            for (int i = 0; i < _tracks.Length; ++i)
                _tracks[i].Dispose();
            // Emptying the array makes MaxSegmentEnd return 0, IsNearSegmentBoundary return false
            // and updates report a needed rebuild, while Seek, Process and GetFrame throw.
            _tracks = Array.Empty<Track>();
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// One decode lane: the segments of a single track index, their time span, and the scheduler
    /// that owns the decoder.
    /// </summary>
    private sealed class Track : IDisposable
    {
        public int TrackIndex { get; set; }
        /// <summary>
        /// Kept equal to the smallest VisualRank among Segments by the constructor and both update
        /// paths.
        /// </summary>
        public int VisualRank { get; set; }
        public TimelineClipScheduler Scheduler { get; }
        /// <summary>
        /// Sorted by TimelineInSeconds; GetActiveSegment and the fallback seek rely on that order.
        /// </summary>
        public TimelineSegment[] Segments { get; private set; }
        /// <summary>
        /// MinStart and MaxEnd bound every segment on the lane, or are both 0 when it has none.
        /// </summary>
        public double MinStart { get; private set; }
        public double MaxEnd { get; private set; }

        public Track(int trackIndex, int visualRank, IEnumerable<TimelineSegment> segs, double lookaheadSeconds, int prerollFrames)
        {
            TrackIndex = trackIndex;
            VisualRank = visualRank;
            // The scheduler is given the same sorted array stored in Segments.
            var sorted = segs.OrderBy(s => s.TimelineInSeconds).ToArray();
            Segments = sorted;
            MinStart = sorted.Length > 0 ? sorted.Min(s => s.TimelineInSeconds) : 0;
            MaxEnd = sorted.Length > 0 ? sorted.Max(s => s.TimelineOutSeconds) : 0;
            Scheduler = new TimelineClipScheduler(sorted, lookaheadSeconds, prerollFrames);
        }

        /// <summary>
        /// Recomputes the span and hands the sorted list to the existing scheduler, so the decoder
        /// lane is kept.
        /// </summary>
        public void UpdateSegments(IEnumerable<TimelineSegment> segs)
        {
            var sorted = segs.OrderBy(s => s.TimelineInSeconds).ToArray();
            Segments = sorted;
            MinStart = sorted.Length > 0 ? sorted.Min(s => s.TimelineInSeconds) : 0;
            MaxEnd = sorted.Length > 0 ? sorted.Max(s => s.TimelineOutSeconds) : 0;
            Scheduler.UpdateSegments(sorted);
        }

        /// <summary>The segment covering the given timeline position, or null.</summary>
        public TimelineSegment? GetActiveSegment(double timelineSeconds)
        {
            // Linear scan in start order, so where two segments overlap the earlier-starting one
            // is returned.
            for (int i = 0; i < Segments.Length; ++i)
            {
                // Start has a 0.1 ms early tolerance and end is exclusive; a segment spanning 5 to
                // 8 is active at 4.99995 but not at 8.
                if (timelineSeconds >= Segments[i].TimelineInSeconds - 0.0001 &&
                    timelineSeconds < Segments[i].TimelineOutSeconds)
                {
                    return Segments[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Disposing a lane disposes its scheduler; the segments themselves are not touched.
        /// </summary>
        public void Dispose() => Scheduler.Dispose();
    }
}
