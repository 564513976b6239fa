/*
 * Turns the job's Space3D clips into PNG image sequences by driving the shared Space3DService one
 * frame at a time. RasterizeAllAsync finds three kinds of camera: in-range Space3D adjustment
 * clips, video clips named as a parent by Space3D visuals, and synthetic cameras. A synthetic
 * camera is built for each time-overlapping group of Space3D visuals that no other camera covers.
 * Cameras are processed one after another through RasterizeCameraAsync. Each frame, it samples the
 * camera with SampleCamera3D, builds the visible layers with BuildCameraLayers, pushes both to the
 * service, waits for a draw and writes the captured PNG. The result maps each camera id to a
 * GroupCapture holding its sequence pattern, timeline window and the ids of the clips it rendered.
 */
using System.IO;
using WelvoVan.Models;

namespace WelvoVan.Services.RenderPipeline;

public static class Space3DRasterizer
{
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Describes one rendered sequence: the camera id, a printf-style frame path pattern, the
    /// timeline window [Start, End) the frames cover, and the ids of the child clips drawn into it.
    /// </summary>
    public sealed record GroupCapture(
        Guid CameraClipId,
        string SequencePattern,
        TimeSpan Start,
        TimeSpan End,
        HashSet<Guid> ChildClipIds)
    {
        /// <summary>The camera clip the sequence was captured for.</summary>
        public TimelineClip? SourceClip { get; init; }
    }

    /// <summary>
    /// True when any adjustment or video clip in the job is flagged IsSpace3D, regardless of the
    /// render range.
    /// </summary>
    public static bool HasSpace3DClips(RenderJob job) =>
        job.AdjustmentClips.Any(c => c.IsSpace3D) || job.VideoClips.Any(c => c.IsSpace3D);

    /// <summary>
    /// Returns an empty dictionary when the 3D service cannot be made ready or nothing needs
    /// capturing. A camera whose rendering fails or yields no frames is simply absent from the
    /// result.
    /// </summary>
    public static async Task<Dictionary<Guid, GroupCapture>> RasterizeAllAsync(
        RenderJob job, string tempDir, IProgress<double>? progress, CancellationToken ct)
    {
        var captures = new Dictionary<Guid, GroupCapture>();
        var space3D  = Space3DService.Instance;

        if (!space3D.IsReady)
        {
            // Waits up to 15 seconds for the service; on failure no captures are produced at all.
            var ready = await space3D.EnsureReadyAsync(timeoutMs: 15000);
            if (!ready)
            {
                AppLogger.LogWarning("[Space3D] BabylonJS WebView2 tidak tersedia — screenshot 3D dilewati", LogCategory.Render);
                return captures;
            }
        }

        // Video and adjustment clips together form the pool that camera children are chosen from.
        var allCandidates = job.VideoClips.ToList();
        allCandidates.AddRange(job.AdjustmentClips);

        // Blok yang perlu di-screenshot:
        //   1) Kamera adjustment layer di dalam RangeStart/RangeEnd
        //   2) Video clip yang dipakai sebagai parent (kamera) oleh visual 3D lain
        //   3) Visual 3D di luar kamera mana pun, dikelompokkan per rentang waktu yang overlap
        var adjCameras = job.AdjustmentClips.Where(a =>
            a.IsSpace3D && a.EndTime > job.RangeStart && a.StartTime < job.RangeEnd).ToList();
        // Collects the ids of parent clips named by Space3D videos, excluding parents already
        // handled as in-range adjustment cameras, and keeping only ids that exist among the job's
        // video clips.
        var claimedVideos = job.VideoClips
            .Where(v => v.IsSpace3D && v.Space3DParentId.HasValue &&
                        !adjCameras.Any(a => a.Id == v.Space3DParentId.Value))
            .Select(v => v.Space3DParentId!.Value)
            .Distinct()
            .Where(cid => job.VideoClips.Any(c => c.Id == cid))
            .ToList();

        // Every camera and every clip it covers is recorded here so the orphan query below leaves
        // them out and no visual is captured twice.
        var rasterizedIds = new HashSet<Guid>();
        foreach (var cam in adjCameras)
        {
            rasterizedIds.Add(cam.Id);
            foreach (var c in allCandidates.Where(v => IsChildOf(v, cam, job))) rasterizedIds.Add(c.Id);
        }
        foreach (var cid in claimedVideos)
        {
            rasterizedIds.Add(cid);
            // Claimed video cameras take their children only by Space3DParentId, not by the wider
            // IsChildOf rules.
            foreach (var v in allCandidates.Where(v => v.Space3DParentId == cid)) rasterizedIds.Add(v.Id);
        }

        // Orphans are visible, non-audio Space3D video clips overlapping the render range, sorted
        // by start so the grouping pass can sweep once.
        var allVisual3D = job.VideoClips.Where(c =>
            c.IsSpace3D && !c.IsAdjustmentClip && !c.IsAudioClip && !c.IsVideoMuted &&
            c.EndTime > job.RangeStart && c.StartTime < job.RangeEnd &&
            !rasterizedIds.Contains(c.Id))
            .OrderBy(c => c.StartTime)
            .ToList();

        // ── Kelompokkan visual 3D di luar kamera per rentang waktu yang overlap ──
        var orphanGroups = new List<List<TimelineClip>>();
        // Interval merge: a clip joins the current group when it starts at or before the group's
        // furthest end. For example A 0–4 s, B 4–6 s, C 7–9 s gives {A, B} and {C}, because
        // touching clips merge.
        if (allVisual3D.Count > 0)
        {
            var currentGroup = new List<TimelineClip> { allVisual3D[0] };
            var groupEnd = allVisual3D[0].EndTime;
            for (int i = 1; i < allVisual3D.Count; i++)
            {
                var c = allVisual3D[i];
                if (c.StartTime <= groupEnd)
                {
                    currentGroup.Add(c);
                    // Extends the group end only forward, so a short clip nested inside a longer
                    // one does not shrink it.
                    if (c.EndTime > groupEnd) groupEnd = c.EndTime;
                }
                else
                {
                    orphanGroups.Add(currentGroup);
                    currentGroup = new List<TimelineClip> { c };
                    groupEnd = c.EndTime;
                }
            }
            // Flushes the last open group, which the loop never adds itself.
            orphanGroups.Add(currentGroup);
        }

        if (adjCameras.Count == 0 && claimedVideos.Count == 0 && orphanGroups.Count == 0)
            return captures;

        // A frame rate of zero or less falls back to 25 fps.
        double fps = job.FrameRate > 0 ? job.FrameRate : 25.0;
        // Progress denominator counts every camera of all three kinds; Math.Max keeps it at least
        // 1.
        var total = Math.Max(1, adjCameras.Count + claimedVideos.Count + orphanGroups.Count);
        var done  = 0;

        // ── 1. Kamera adjustment layer ───────────────────────────────────────
        foreach (var cam in adjCameras)
        {
            ct.ThrowIfCancellationRequested();
            var capture = await RasterizeCameraAsync(
                job, cam, allCandidates, job.AdjustmentClips,
                tempDir, done, total, fps, progress, ct);
            // A null capture leaves no entry, but the camera still advances done so the next
            // sequence directory index stays distinct.
            if (capture != null)
                captures[cam.Id] = capture;
            done++;
        }

        // ── 2. Video clip sebagai kamera ─────────────────────────────────────
        foreach (var cid in claimedVideos)
        {
            ct.ThrowIfCancellationRequested();
            // First cannot throw here because claimedVideos was filtered to ids present in
            // VideoClips.
            var cam = job.VideoClips.First(c => c.Id == cid);
            var capture = await RasterizeCameraAsync(
                job, cam, allCandidates, Array.Empty<TimelineClip>(),
                tempDir, done, total, fps, progress, ct);
            if (capture != null)
                captures[cam.Id] = capture;
            done++;
        }

        // ── 3. Kamera sintetik untuk visual di luar kamera ───────────────────
        foreach (var group in orphanGroups)
        {
            ct.ThrowIfCancellationRequested();
            // A fresh Guid each time, so the synthetic camera's key never collides with a real
            // clip id.
            var syntheticCam = new TimelineClip { Id = Guid.NewGuid(), Name = "Space3D Synthetic Camera" };
            syntheticCam.StartTime = group.Min(c => c.StartTime);
            // The synthetic camera spans exactly from the group's earliest start to its latest
            // end.
            syntheticCam.Duration  = group.Max(c => c.EndTime) - group.Min(c => c.StartTime);
            syntheticCam.IsSpace3D = true;
            syntheticCam.IsAdjustmentClip = true;
            syntheticCam.CameraPosX = 0;
            syntheticCam.CameraPosY = 800;
            syntheticCam.CameraPosZ = 0;
            syntheticCam.CameraFov = 68;
            syntheticCam.CameraFocalLength = 50;
            syntheticCam.CameraDofEnabled = false;

            var capture = await RasterizeCameraAsync(
                job, syntheticCam, allCandidates, Array.Empty<TimelineClip>(),
                tempDir, done, total, fps, progress, ct, group);
            if (capture != null)
                captures[syntheticCam.Id] = capture;
            done++;
        }

        return captures;
    }

    /// <summary>
    /// Screenshot satu kamera frame demi frame di dalam jendela kamera yang dipotong ke
    /// RangeStart/RangeEnd. Child diambil dari <paramref name="explicitChildren"/> atau,
    /// bila kosong, dari kandidat yang menjadi child kamera. Satu image sequence per kamera.
    /// </summary>
    private static async Task<GroupCapture?> RasterizeCameraAsync(
        RenderJob job, TimelineClip cam, List<TimelineClip> candidates,
        IReadOnlyList<TimelineClip> adjustmentClips, string tempDir,
        int done, int total, double fps,
        IProgress<double>? progress, CancellationToken ct,
        List<TimelineClip>? explicitChildren = null)
    {
        // Frames already on disk with non-zero length are skipped, so rerunning with the same
        // tempDir resumes a sequence rather than redrawing it.
        var space3D = Space3DService.Instance;

        // Because ?? binds looser than the method chain, candidates are filtered only when
        // explicitChildren is null.
        var containedVisuals = explicitChildren ?? candidates
            .Where(v => IsChildOf(v, cam, job)).ToList();

        if (containedVisuals.Count == 0)
        {
            AppLogger.LogInfo($"[Space3D] Kamera '{cam.Name}' tidak melingkupi visual 3D apa pun — dilewati.", LogCategory.Render);
            return null;
        }

        // Tentukan jendela kamera dalam timeline.
        var windowStart = cam.StartTime > job.RangeStart ? cam.StartTime : job.RangeStart;
        // The window is the overlap of the camera's span and the job range, e.g. camera 2–10 s
        // with range 5–20 s gives 5–10 s.
        var windowEnd   = cam.EndTime   < job.RangeEnd   ? cam.EndTime   : job.RangeEnd;
        if (windowEnd <= windowStart) return null;

        var windowDur = windowEnd - windowStart;
        // Frame count is rounded, e.g. a 2.5 s window at 25 fps is 62.5, which Math.Round's
        // default to-even rule makes 62.
        int totalFrames = (int)Math.Round(windowDur.TotalSeconds * fps);
        if (totalFrames <= 0) return null;

        // The directory name uses the running camera index, so each camera in one
        // RasterizeAllAsync call writes to its own folder.
        string seqDir = Path.Combine(tempDir, $"space3d_{done}");
        Directory.CreateDirectory(seqDir);
        // The %06d pattern matches the D6 names written per frame, so consumers of the pattern
        // find every file.
        string seqPattern = Path.Combine(seqDir, "frame_%06d.png");

        AppLogger.LogInfo($"[Space3D] Render {totalFrames} frame untuk kamera '{cam.Name}' dengan {containedVisuals.Count} visual child", LogCategory.Render);

        space3D.SetViewMode("PREVIEW");
        // The capture scope is disposed on every exit from this method, including the early
        // returns and cancellation.
        using var capScope = space3D.BeginCaptureScope();

        for (int frameIdx = 0; frameIdx < totalFrames; frameIdx++)
        {
            ct.ThrowIfCancellationRequested();

            // clipT is measured from the window start; the camera keyframes are sampled on the
            // camera's own time, as the preview samples them.
            double clipT = frameIdx / fps;
            // Frame n lands at windowStart + n/fps on the timeline.
            TimeSpan playheadTime = windowStart + TimeSpan.FromSeconds(clipT);

            string framePath = Path.Combine(seqDir, $"frame_{frameIdx:D6}.png");
            if (File.Exists(framePath) && new FileInfo(framePath).Length > 0)
                continue;

            // The camera is sampled on its own clock, so if it began before RangeStart the sample
            // is offset: camera start 2 s, window start 5 s, frame 0 samples camera time 3 s.
            var cameraData = SampleCamera3D(cam, (playheadTime - cam.StartTime).TotalSeconds, DetectRatio(job.CanvasWidth, job.ResolvedProjectCanvasWidth));
            var layers = BuildCameraLayers(cam, containedVisuals, playheadTime,
                job.CanvasWidth, job.CanvasHeight,
                job.ResolvedProjectCanvasWidth, job.ResolvedProjectCanvasHeight);

            // The returned frame counter lets the wait below detect that a newer frame was drawn
            // after this update.
            long frameBefore = space3D.Update3DFrame(playheadTime, cameraData, layers,
                job.CanvasWidth, job.CanvasHeight, isAdjustmentClip: true);

            // A timeout here is only logged; the frame is still captured, possibly showing an
            // earlier state.
            bool drawn = await space3D.WaitForNextFrameAsync(frameBefore, timeoutMs: 4000);
            if (!drawn)
                AppLogger.LogWarning($"[Space3D] Frame {frameIdx} untuk kamera '{cam.Name}' belum terkonfirmasi tergambar — tetap di-capture", LogCategory.Render);

            string shotB64 = await space3D.CaptureFrameAsync(frameIdx, job.CanvasWidth, job.CanvasHeight, timeoutMs: 20000);
            // One failed or undecodable capture abandons the whole camera; frames already written
            // remain on disk.
            if (string.IsNullOrEmpty(shotB64) || !TryDecodeBase64(shotB64, out var rawBytes))
            {
                AppLogger.LogWarning($"[Space3D] Gagal capture frame {frameIdx} untuk kamera '{cam.Name}' — render kamera dihentikan", LogCategory.Render);
                return null;
            }

            await File.WriteAllBytesAsync(framePath, rawBytes, ct);

            double innerProgress = (frameIdx + 1) / (double)totalFrames;
            progress?.Report(3 + (7.0 * innerProgress * (done + 1) / total));
        }

        return new GroupCapture(
            cam.Id,
            seqPattern,
            windowStart,
            windowEnd,
            containedVisuals.Select(v => v.Id).ToHashSet()) { SourceClip = cam };
    }

    // ── Utility: Camera frame capture ────────────────────────────────────────

    /// <summary>Build Camera3DData untuk durasi time clip menggunakan interpolasi keyframe.</summary>
    private static Camera3DData SampleCamera3D(TimelineClip cam, double clipT, double projectRatio = 1.0)
    {
        // Keyframe-interpolated camera state at clip-relative seconds.
        var sample = cam.SampleCamera(clipT);

        // Posisi: keyframe saat tersedia, else clip base (default 800/0).
        double posY = sample.PosY != 0 ? sample.PosY : (cam.CameraPosY != 0 ? cam.CameraPosY : 800.0);
        double posZ = sample.PosY != 0 ? sample.PosZ : (cam.CameraPosZ != 800.0 ? cam.CameraPosZ : 0.0);

        // Positions and focus distance are multiplied by projectRatio while angles, FOV and blur
        // stay unscaled; anchor and auto-centre are fixed off for capture.
        return new Camera3DData
        {
            PosX         = sample.PosX * projectRatio,
            PosY         = posY * projectRatio,
            PosZ         = posZ * projectRatio,
            Pitch        = sample.Pitch,
            Yaw          = sample.Yaw,
            Roll         = sample.Roll,
            ScenePitch   = sample.ScenePitch,
            SceneYaw     = sample.SceneYaw,
            SceneRoll    = sample.SceneRoll,
            Fov          = sample.Fov,
            FocalLength  = sample.FocalLength,
            AnchorPoint  = 0.0,
            AutoCenter   = false,
            DofEnabled   = sample.DofEnabled,
            FocusDistance = sample.FocusDistance * projectRatio,
            BlurAmount    = sample.BlurAmount,
            ChangeBlur    = sample.ChangeBlur,
            ChangeLight   = sample.ChangeLight,
        };
    }

    /// <summary>
    /// Build layer data for Babylon.js untuk setiap visual clip yang aktif pada playhead.
    /// Transform diambil dari keyframe motion/Space3D bila ada, selain itu dari nilai dasar clip.
    /// </summary>
    private static List<Layer3DData> BuildCameraLayers(
        TimelineClip cam, List<TimelineClip> visualClips, TimeSpan playheadTime,
        int canvasWidth, int canvasHeight,
        int projectWidth = -1, int projectHeight = -1)
    {
        var list = new List<Layer3DData>();
        // The ratio scales project-space positions and sizes to the render canvas, e.g. canvas
        // 1920 over project 1280 gives 1.5.
        double ratio = DetectRatio(canvasWidth, projectWidth);

        foreach (var clip in visualClips)
        {
            // Active interval is half-open: a clip is drawn from its start up to but not including
            // its end.
            if (clip.StartTime > playheadTime || playheadTime >= clip.EndTime) continue;

            double speed = clip.Speed > 0 ? clip.Speed : 1.0;
            // Media time in seconds, e.g. playhead 12 s, start 10 s, source start 1 s, speed 2
            // gives (2 + 1) × 2 = 6 s; negatives clamp to 0.
            double offset = Math.Max(0, (playheadTime - clip.StartTime + clip.SourceStartTime).TotalSeconds * speed);

            bool isGraphic = clip.IsGraphic;
            string type = isGraphic ? "graphic"
                        : clip.MediaItem?.Type == MediaType.Image ? "image"
                        : "video";
            string sourceUri = Space3DService.ConvertFilePathToVirtualUri(clip.MediaItem?.FilePath ?? "");

            // Fit media ke canvas dengan mempertahankan aspect ratio media.
            double width  = canvasWidth;
            double height = canvasHeight;
            // Contain-fit: media 4000×2000 (aspect 2.0) on a 1920×1080 canvas (1.78) becomes
            // 1920×960. Graphics and media without dimensions keep the full canvas size.
            if (!isGraphic && clip.MediaItem != null && clip.MediaItem.Width > 0 && clip.MediaItem.Height > 0)
            {
                double mediaAspect  = (double)clip.MediaItem.Width / clip.MediaItem.Height;
                double canvasAspect = canvasWidth > 0 && canvasHeight > 0 ? (double)canvasWidth / canvasHeight : 16.0 / 9.0;
                if (mediaAspect > canvasAspect)
                {
                    width  = canvasWidth;
                    height = canvasWidth / mediaAspect;
                }
                else
                {
                    height = canvasHeight;
                    width  = canvasHeight * mediaAspect;
                }
            }

            // Clip-local time for keyframe lookups, clamped into [0, duration].
            double clipT = Math.Clamp((playheadTime - clip.StartTime).TotalSeconds, 0.0, Math.Max(0.0, clip.Duration.TotalSeconds));

            // 2D motion keyframes are used only when the track exists, has keyframes and is
            // enabled; otherwise the clip's static values apply.
            bool hasKf = (clip.IsTransformationClip || clip.HasMotionKeyframes) &&
                         clip.MotionTrack != null && clip.MotionTrack.HasKeyframes && clip.MotionTrack.Enabled;
            var sample = hasKf ? clip.ResolveTransform(clipT) : default;

            var vLayerZ = clip.Space3DTrack;
            bool hasLayerZKf = vLayerZ != null && vLayerZ.HasKeyframes && vLayerZ.Enabled;
            var vLayer = hasLayerZKf ? clip.ResolveSpace3D(clipT) : default;

            double posX  = hasKf ? sample.PositionX : clip.PositionX;
            double posY  = hasKf ? sample.PositionY : clip.PositionY;
            // A scale of zero or less is treated as 1 so the layer never collapses.
            double sm    = hasKf ? (sample.Scale > 0 ? sample.Scale : 1.0) : (clip.Scale > 0 ? clip.Scale : 1.0);
            double rot   = (hasKf ? sample.Rotation : clip.Rotation) + clip.SourceRotation;

            // Space3D transforms follow the same rule: the enabled keyframed Space3D track wins,
            // else the clip's Space3D base values.
            double layerScale = hasLayerZKf ? (vLayer.Scale > 0 ? vLayer.Scale : 1.0) : (clip.Space3DScale > 0 ? clip.Space3DScale : 1.0);
            double layerPosX  = hasLayerZKf ? vLayer.PosX : clip.Space3DPosX;
            double layerPosY  = hasLayerZKf ? vLayer.PosY : clip.Space3DPosY;
            double layerPosZ  = hasLayerZKf ? vLayer.PosZ : clip.Space3DPosZ;
            double layerRotX  = hasLayerZKf ? vLayer.RotX : clip.Space3DRotationX;
            double layerRotY  = hasLayerZKf ? vLayer.RotY : clip.Space3DRotationY;
            double layerRotZ  = hasLayerZKf ? vLayer.RotZ : clip.Space3DRotationZ;

            double totalScale = sm * (layerScale > 0 ? layerScale : 1.0);

            // The 2D Y is negated and the Space3D Z offset is added to vertical position, while
            // Space3D Y becomes depth. The Base* fields keep the 2D-only transform.
            var layer = new Layer3DData
            {
                Id             = clip.Id.ToString(),
                Name           = clip.Name,
                TrackIndex     = clip.TrackIndex,
                Type           = type,
                IsGraphic      = isGraphic,
                SourceUri      = sourceUri,
                VideoOffset    = offset,
                IsPlaying      = false,
                IsSelected     = false,
                Opacity        = clip.Opacity,
                DepthZ         = layerPosY * ratio,
                Scale          = totalScale,
                PosX           = (posX + layerPosX) * ratio,
                PosY           = (-posY + layerPosZ) * ratio,
                RotX           = layerRotX,
                RotY           = layerRotY,
                RotZ           = rot + layerRotZ,
                Width          = width,
                Height         = height,
                BasePosX       = posX * ratio,
                BasePosY       = -posY * ratio,
                BaseScale      = sm,
            };

            var graphicData = clip.GraphicData;
            // Text and shape properties are copied only for real graphics; lengths are scaled by
            // the ratio, colours are not.
            if (graphicData is { Kind: not GraphicKind.None })
            {
                layer.GraphicKind      = graphicData.Kind.ToString();
                layer.TextContent      = graphicData.TextContent;
                layer.FontFamily       = graphicData.FontFamily;
                layer.FontSize         = graphicData.FontSize * ratio;
                layer.FontColor        = graphicData.FontColorHex;
                layer.IsBold           = graphicData.IsBold;
                layer.IsItalic         = graphicData.IsItalic;
                layer.TextAlignment    = graphicData.TextAlignment;
                layer.ShapeType        = graphicData.ShapeType.ToString();
                layer.ShapeFillColor   = graphicData.FillColorHex;
                layer.ShapeStrokeColor = graphicData.StrokeColorHex;
                layer.ShapeStrokeThickness = graphicData.StrokeThickness * ratio;
                layer.ShapeCornerRadius    = graphicData.ShapeCornerRadius * ratio;
            }

            list.Add(layer);
        }
        return list;
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Menentukan apakah visual <paramref name="v"/> di-render oleh kamera <paramref name="cam"/>.
    /// ChildLayerIds kamera (per clip atau per track) diutamakan; selain itu parent eksplisit
    /// via Space3DParentId, lalu fallback visual 3D di track atas adjustment layer yang overlap.
    /// </summary>
    private static bool IsChildOf(TimelineClip v, TimelineClip cam, RenderJob job)
    {
        // Self, audio, muted video and other adjustment clips are never children.
        if (v.Id == cam.Id || v.IsAudioClip || v.IsVideoMuted || v.IsAdjustmentClip) return false;
        // A non-empty ChildLayerIds list is authoritative: a clip not listed by id or by its
        // track's id is rejected even if its Space3DParentId names this camera.
        if (cam.ChildLayerIds != null && cam.ChildLayerIds.Count > 0)
        {
            if (cam.ChildLayerIds.Contains(v.Id)) return true;
            // Maps the clip's track index to its track id through the job's TrackStates, for
            // track-level membership.
            var childTrack = job.TrackStates.FirstOrDefault(ts => ts.TrackIndex == v.TrackIndex)?.TrackId;
            if (childTrack.HasValue && cam.ChildLayerIds.Contains(childTrack.Value)) return true;
            return false;
        }
        if (v.Space3DParentId.HasValue && v.Space3DParentId.Value == cam.Id) return true;
        // Fallback for adjustment cameras: Space3D clips on higher track indices whose span
        // strictly overlaps the camera; merely touching spans do not count.
        return cam.IsAdjustmentClip && v.TrackIndex > cam.TrackIndex
               && v.StartTime < cam.EndTime && v.EndTime > cam.StartTime
               && v.IsSpace3D;
    }

    private static double DetectRatio(int w, int h)
    {
        // Equal or non-positive inputs give 1.0, meaning no rescaling.
        if (h <= 0 || w <= 0 || w == h) return 1.0;
        return (double)w / h;
    }

    /// <summary>
    /// Expects a data URI and decodes everything after the first comma.
    /// </summary>
    private static bool TryDecodeBase64(string dataUri, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        try
        {
            int comma = dataUri.IndexOf(',');
            if (comma < 0) return false;
            // Malformed base64 throws inside the try and yields false with an empty buffer.
            bytes = Convert.FromBase64String(dataUri[(comma + 1)..]);
            // A payload of 8 bytes or fewer, no more than a PNG signature, counts as failure.
            return bytes.Length > 8;
        }
        catch { return false; }
    }
}
