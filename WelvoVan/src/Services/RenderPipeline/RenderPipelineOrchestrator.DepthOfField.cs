using System;
using System.Collections.Generic;
using System.Linq;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services.RenderPipeline;

public static partial class RenderPipelineOrchestrator
{
    private static (double blur, double light) ComputeDofValues(double vtxA, double vtxB, double vtxC,
        CameraSample sample)
    {
        // DOF off returns no blur and neutral light.
        if (!sample.DofEnabled) return (0, 1);
        // An unset aperture defaults to 2.8.
        double aperture = sample.BlurAmount > 0 ? sample.BlurAmount : CameraKeyframe.DefaultAperture;
        // Maps aperture to a factor from 0 to 1: f/1 gives 1, f/22 gives 0, and the default 2.8
        // gives about 0.914.
        double blurFactor = Math.Clamp((22 - aperture) / 21.0, 0, 1);
        // Light rises up to 35% with the blur factor, but only when ChangeLight is set.
        double lightVal = sample.ChangeLight ? 1.0 + blurFactor * 0.35 : 1.0;
        double pitchR = sample.Pitch * Math.PI / 180.0;
        double yawR = sample.Yaw * Math.PI / 180.0;
        double dx = vtxA - sample.PosX;
        double dy = vtxB - sample.PosY;
        double dz = vtxC - sample.PosZ;
        double cam = Math.Cos(yawR) * Math.Cos(pitchR);
        // Absolute distance of the point along the camera's viewing direction, built from yaw and
        // pitch.
        double depthAway = Math.Abs(dx * Math.Sin(yawR) * Math.Cos(pitchR) + dy * Math.Sin(pitchR) + dz * cam);
        double focusDistance = sample.FocusDistance > 0.1 ? sample.FocusDistance : CameraKeyframe.DefaultFocusDistance;
        const double depthNearFar = 800;
        double depthDelta = Math.Abs(depthAway - focusDistance);
        // Blur grows linearly with distance from the focus plane. Example: 400 units off focus at
        // factor 0.914 gives 0.5 × 0.914 × 35 ≈ 16.
        double relDepth = depthDelta / depthNearFar;
        double blurFromDepth = relDepth * blurFactor * 35.0;
        // Blur is capped at 40, and is 0 unless ChangeBlur is set.
        double blurVal = sample.ChangeBlur ? Math.Min(blurFromDepth, 40.0) : 0;
        return (blurVal, lightVal);
    }

    /// <summary>
    /// Samples the clip's camera, motion and 3D transform at its key times to build animated
    /// corner expressions. When DOF is enabled, also samples blur/light once per frame and
    /// fills the Space3D DOF values and event list for consumption by Space3DDofEffect.
    /// </summary>
    private static void PopulateSpace3DDofEvents(ClipRenderContext ctx, TimelineClip cameraClip, List<TimelineClip> bindings, RenderJob job, int srcW, int srcH,
        double toneInShift = 0, double toneSegmentDuration = 0)
    {
        var boundCam = bindings.FirstOrDefault(b => b.CameraTrack is { HasKeyframes: true, Enabled: true });
        var camTrack = boundCam?.CameraTrack ?? cameraClip.CameraTrack;
        bool cameraIsAnimated = camTrack is { HasKeyframes: true, Enabled: true } && camTrack.Keyframes.Count > 1;
        bool motionIsAnimated = cameraClip.HasMotionKeyframes ||
                                (cameraClip.IsTransformationClip &&
                                 cameraClip.MotionTrack is { HasKeyframes: true, Enabled: true } &&
                                 cameraClip.MotionTrack.Keyframes.Count > 1);

        // 3D Space keyframes (position/rotation/scale over time) must also
        // partition the DOF timeline — the camera + AA motion can be constant while the
        // Space3D transform animates, and that transform moves the volume relative to the
        // camera, so the blur/light value grid must re-sample at those key times too.
        bool space3dIsAnimated = cameraClip.Space3DTrack is { HasKeyframes: true, Enabled: true } &&
                                 cameraClip.Space3DTrack.Keyframes.Count > 1;

        var motionBindingForDof = bindings.FirstOrDefault(b => b.MotionTrack is { HasKeyframes: true, Enabled: true });
        bool anyAnimation = cameraIsAnimated || motionIsAnimated || space3dIsAnimated || motionBindingForDof != null;

        // Also trigger when DOF is enabled for this render or the camera track carries DOF
        // keyframes anywhere on it.
        bool hasDofKeyframes = ctx.CameraDofEnabled ||
                               camTrack?.Keyframes.Any(kf => kf.DofEnabled) == true;

        if (!anyAnimation && !hasDofKeyframes) return;

        // Values are SAMPLED (not piecewise-levelled) — the render pass builds a genuine
        // linear-interpolation expression from these events.
        double dur = Math.Max(0.001, cameraClip.Duration.TotalSeconds);
        // The DOF sub-step pass covers the tone segment when one is given; the corner samples
        // always cover the whole clip.
        double renderDur = toneSegmentDuration > 0.001 ? toneSegmentDuration : dur;

        // The clip start and end are always sample times, so the corner expressions span the full
        // clip even with no keyframes inside it.
        var times = new SortedSet<double> { 0.0, dur };
        if (cameraIsAnimated && camTrack != null)
        {
            // Bound camera keyframes are in that clip's time; adding the start difference moves
            // them into this clip's time.
            double aoCamShift = boundCam != null ? (boundCam.StartTime - cameraClip.StartTime).TotalSeconds : 0.0;
            foreach (var kf in camTrack.Keyframes)
            {
                double kfTime = aoCamShift + kf.Time;
                // Keyframes up to 50 ms outside the clip are kept and clamped onto its ends; ones
                // further out are ignored.
                if (kfTime >= -0.05 && kfTime <= dur + 0.05)
                    times.Add(Math.Clamp(kfTime, 0, dur));
            }
        }
        if (motionIsAnimated && cameraClip.MotionTrack != null)
        {
            foreach (var kf in cameraClip.MotionTrack.Keyframes)
                if (kf.Time >= -0.05 && kf.Time <= dur + 0.05)
                    times.Add(Math.Clamp(kf.Time, 0, dur));
        }
        // Space3D keyframes partition the timeline ONLY when the 3D transform is
        // actually animated. A static transform with animated camera/motion is NOT moving
        // the volume (position is constant), so we don't add new DOF events from it.
        if (space3dIsAnimated && cameraClip.Space3DTrack != null)
        {
            foreach (var kf in cameraClip.Space3DTrack.Keyframes)
                if (kf.Time >= -0.05 && kf.Time <= dur + 0.05)
                    times.Add(Math.Clamp(kf.Time, 0, dur));
        }
        // The bound motion clip's keyframes also move each 3D point; shift them into this
        // clip's time base.
        if (motionBindingForDof?.MotionTrack != null)
        {
            double aoCmShift = (motionBindingForDof.StartTime - cameraClip.StartTime).TotalSeconds;
            foreach (var kf in motionBindingForDof.MotionTrack.Keyframes)
            {
                double kfTime = aoCmShift + kf.Time;
                if (kfTime >= -0.05 && kfTime <= dur + 0.05)
                    times.Add(Math.Clamp(kfTime, 0, dur));
            }
        }

        // Collapse near-coincident sample times. A keyframe seated within ~20 ms of the
        // clip start/end used to survive the Clamp step at, e.g., t=-0.01 or t=dur+0.01 and then
        // add a degenerate event pair the renderer had to deduplicate downstream. Snap one-sided
        // near-boundary times to the exact endpoint before the dedupe filter below.
        const double aopBoundaryTol = 0.02;
        var newTimes = new List<double>();
        foreach (double tRaw in times)
        {
            double t = tRaw;
            // Snap times within 20 ms of either end onto the end itself. Example: with dur = 5.0,
            // a keyframe at 4.985 becomes 5.0 and then merges with the 5.0 already in the set.
            if (t <= aopBoundaryTol) t = 0;
            else if (Math.Abs(t - dur) <= aopBoundaryTol) t = dur;

            // Times within 10 ms of the last kept time are dropped. When a dropped time is the
            // clip end, it replaces the last kept time instead, so the final sample sits exactly
            // at dur. Example: kept 4.995, then dur = 5.0 overwrites it.
            if (newTimes.Count == 0 || Math.Abs(t - newTimes[newTimes.Count - 1]) > 0.010)
                newTimes.Add(t);
            else if (t == dur && newTimes.Count > 0)
                newTimes[newTimes.Count - 1] = dur; // Force final keyframe to perfectly match clip duration.
        }
        // Fewer than two distinct times cannot form a segment. This happens only for a near-zero
        // clip duration.
        if (newTimes.Count < 2) return;

        var p0xs = new List<double>();
        var p0ys = new List<double>();
        var p1xs = new List<double>();
        var p1ys = new List<double>();
        var p2xs = new List<double>();
        var p2ys = new List<double>();
        var p3xs = new List<double>();
        var p3ys = new List<double>();
        var times2 = new List<string>();

        for (int i = 0; i < newTimes.Count; i++)
        {
            double t = newTimes[i];
            CameraSample sample;
            if (boundCam != null)
            {
                double offset = (boundCam.StartTime - cameraClip.StartTime).TotalSeconds;
                double effectiveT = t - offset;
                sample = boundCam.SampleCamera(effectiveT);
            }
            else
            {
                sample = cameraClip.SampleCamera(t);
            }
            double originX = sample.PosX;
            double originY = sample.PosY;
            // PosZ is used as the perspective distance; a value near zero would blow up the
            // projection, so it falls back to 800.
            double focalLength = Math.Abs(sample.PosZ) > 0.001 ? sample.PosZ : 800;   // perspective distance
            // FOV outside (5, 160) degrees falls back to 60.
            double fovValue = sample.Fov > 5 && sample.Fov < 160 ? sample.Fov : 60;
            double pitchVal = sample.Pitch;
            double yawVal = sample.Yaw;
            double rollVal = sample.Roll;
            bool autoCenterVal = sample.AutoCenter;

            // 3D transform: keyframed values while the track is active, otherwise the clip's static values.
            var s3t = cameraClip.Space3DTrack;
            bool space3dActive = s3t != null && s3t.HasKeyframes && s3t.Enabled;
            var s3 = space3dActive ? cameraClip.ResolveSpace3D(t) : default;
            double spacePosX = space3dActive ? s3.PosX : cameraClip.Space3DPosX;
            double spacePosY = space3dActive ? s3.PosY : cameraClip.Space3DPosY;
            double spaceDepth = space3dActive ? s3.PosZ : cameraClip.Space3DDepth;
            // Zero or negative scale falls back to 1 so the quad never collapses.
            double spaceScale = space3dActive ? (s3.Scale > 0.0001 ? s3.Scale : 1) : (cameraClip.Space3DScale > 0.0001 ? cameraClip.Space3DScale : 1);
            double spaceRotX = space3dActive ? s3.RotX : cameraClip.Space3DRotationX;
            double spaceRotY = space3dActive ? s3.RotY : cameraClip.Space3DRotationY;
            double spaceRotZ = space3dActive ? s3.RotZ : cameraClip.Space3DRotationZ;

            double posX = spacePosX + (motionIsAnimated ? cameraClip.ResolveTransform(t).PositionX : cameraClip.PositionX);
            double posY = spacePosY + (motionIsAnimated ? cameraClip.ResolveTransform(t).PositionY : cameraClip.PositionY);
            double posZ = spaceDepth + (motionIsAnimated ? cameraClip.ResolveTransform(t).PositionZ : cameraClip.PositionZ);
            // Uniform scale and ScaleZ multiply together, and non-positive factors count as 1.
            double scaleFactor = spaceScale * (motionIsAnimated
                ? ((cameraClip.ResolveTransform(t).Scale > 0 ? cameraClip.ResolveTransform(t).Scale : 1) * (cameraClip.ResolveTransform(t).ScaleZ > 0 ? cameraClip.ResolveTransform(t).ScaleZ : 1))
                : ((cameraClip.Scale > 0 ? cameraClip.Scale : 1) * (cameraClip.ScaleZ > 0 ? cameraClip.ScaleZ : 1)));
            double rotX = spaceRotX + (motionIsAnimated ? cameraClip.ResolveTransform(t).RotationX : cameraClip.RotationX);
            double rotY = spaceRotY + (motionIsAnimated ? cameraClip.ResolveTransform(t).RotationY : cameraClip.RotationY);
            double currentRot = spaceRotZ + (motionIsAnimated 
                ? (cameraClip.ResolveTransform(t).Rotation + cameraClip.ResolveTransform(t).RotationZ + cameraClip.SourceRotation) 
                : (cameraClip.Rotation + cameraClip.RotationZ + cameraClip.SourceRotation));

            // APPLY the motion clip's own keyframes (a 3D motion clip over a Space3D shape) to each
            // sample — previously they were only MARKED for evaluation but never
            // baked in, leaving the horizon lock spin frozen at frame 1.
            if (motionBindingForDof != null)
            {
                // Convert this clip's local t into the bound motion clip's local time through
                // absolute timeline seconds.
                double motionT = cameraClip.StartTime.TotalSeconds + t - motionBindingForDof.StartTime.TotalSeconds;
                var mt = motionBindingForDof.ResolveTransform(motionT);
                posX += mt.PositionX;
                posY += mt.PositionY;
                posZ += mt.PositionZ;
                scaleFactor *= ((mt.Scale > 0 ? mt.Scale : 1) * (mt.ScaleZ > 0 ? mt.ScaleZ : 1));
                currentRot += mt.Rotation + mt.RotationZ;
                rotX += mt.RotationX;
                rotY += mt.RotationY;
            }

            var (_, _, corner0, corner1, corner2, corner3) = ProjectCorners(
                posX, posY, posZ, scaleFactor, rotX, rotY, currentRot, originX, originY,
                focalLength, fovValue, pitchVal, yawVal, rollVal, autoCenterVal,
                sample.ScenePitch, sample.SceneYaw, sample.SceneRoll, sample.FocalLength,
                ctx.ScenePivotX, ctx.ScenePivotY, ctx.ScenePivotZ, srcW, srcH);

            // Every projected corner is offset by 8 px. The same 8 is passed to
            // IsProjectionIdentity, and the two must stay in step.
            p0xs.Add(corner0.Item1 + 8);
            p0ys.Add(corner0.Item2 + 8);
            p1xs.Add(corner1.Item1 + 8);
            p1ys.Add(corner1.Item2 + 8);
            p2xs.Add(corner2.Item1 + 8);
            p2ys.Add(corner2.Item2 + 8);
            p3xs.Add(corner3.Item1 + 8);
            p3ys.Add(corner3.Item2 + 8);

            // Easing expression for segment [i → i+1], type from the keyframe at time t.
            if (i < newTimes.Count - 1)
            {
                string easeExpr = "0";
                if (cameraIsAnimated && camTrack != null)
                {
                    // Camera keyframe times live in the bound clip's time base, so the segment
                    // start is shifted before the last keyframe at or before it is looked up.
                    // Easing comes from the camera track first, then motion, then Space3D; only
                    // one source is ever used.
                    double cabShiftSec = boundCam != null ? (boundCam.StartTime - cameraClip.StartTime).TotalSeconds : 0.0;
                    double camT = t - cabShiftSec;
                    // Before the first keyframe, the first keyframe's easing is used.
                    var kf = camTrack.Keyframes.LastOrDefault(k => k.Time <= camT) ?? camTrack.Keyframes[0];
                    if (!string.IsNullOrEmpty(kf.Easing)) easeExpr = kf.Easing;
                }
                else if (motionIsAnimated && cameraClip.MotionTrack != null && cameraClip.MotionTrack.Keyframes.Count > 0)
                {
                    var kf = cameraClip.MotionTrack.Keyframes.LastOrDefault(k => k.Time <= t) ?? cameraClip.MotionTrack.Keyframes[0];
                    if (!string.IsNullOrEmpty(kf.Easing)) easeExpr = kf.Easing;
                }
                else if (space3dIsAnimated && cameraClip.Space3DTrack != null && cameraClip.Space3DTrack.Keyframes.Count > 0)
                {
                    // A 3D-shape-only transform animation still needs its easing to carry
                    // into the per-corner segment expressions — without it the whole 3D object
                    // would always interpolate linearly no matter what Space3D easing says.
                    var kf = cameraClip.Space3DTrack.Keyframes.LastOrDefault(k => k.Time <= t) ?? cameraClip.Space3DTrack.Keyframes[0];
                    if (!string.IsNullOrEmpty(kf.Easing)) easeExpr = kf.Easing;
                }
                times2.Add(easeExpr);
            }
        }

        // Independent sub-step sampling for the 3D DOF volume grid.
        // The grid display points (p0–p3) MUST use the segment times (newTimes) because the renderer
        // builds perfect cross-interpolated quad vertex normalizations relative to them.
        // However, the scanner's soft-clip score (lowestScore) is evaluated per vertex. If sampled
        // at coarse segment keyframes, it misses sharp sub-segment spikes, so we sample at every
        // frame of the render segment.
        if (hasDofKeyframes)
        {
            double dofFps = job.FrameRate > 0 ? job.FrameRate : 25.0;
            // At least one step. A missing or zero frame rate falls back to 25 fps.
            int numSteps = Math.Max(1, (int)Math.Round(renderDur * dofFps));
            double dofStepTime = 1.0 / dofFps;

            var dofBlurs = new List<double>(numSteps + 1);
            var raw2List = new List<double>(numSteps + 1);

            // Runs numSteps + 1 samples inclusive, so both segment ends are covered. Example: 2 s
            // at 25 fps gives 51 samples, with dt from 0 to 2.0.
            for (int sampleStep = 0; sampleStep <= numSteps; sampleStep++)
            {
                // Min stops rounding from pushing the last sample past the segment end.
                double dt = Math.Min(renderDur, sampleStep * dofStepTime);
                double evalTime = cameraClip.StartTime.TotalSeconds + toneInShift + dt;
                CameraSample sampleDof;
                if (boundCam != null)
                {
                    // evalTime is absolute timeline seconds, so subtracting the bound clip's start
                    // gives the bound camera's local time.
                    double effectiveT = evalTime - boundCam.StartTime.TotalSeconds;
                    sampleDof = boundCam.SampleCamera(effectiveT);
                }
                else
                {
                    double cameraT = toneInShift + dt;
                    sampleDof = cameraClip.SampleCamera(cameraT);
                }

                // Resolve 3D spatial transforms at this specific sub-step time
                var s3Dof = cameraClip.Space3DTrack?.HasKeyframes == true && cameraClip.Space3DTrack.Enabled
                    ? cameraClip.ResolveSpace3D(toneInShift + dt)
                    : default;
                double spacePosXDof = cameraClip.Space3DTrack?.HasKeyframes == true && cameraClip.Space3DTrack.Enabled ? s3Dof.PosX : cameraClip.Space3DPosX;
                double spacePosYDof = cameraClip.Space3DTrack?.HasKeyframes == true && cameraClip.Space3DTrack.Enabled ? s3Dof.PosY : cameraClip.Space3DPosY;
                double spaceDepthDof = cameraClip.Space3DTrack?.HasKeyframes == true && cameraClip.Space3DTrack.Enabled ? s3Dof.PosZ : cameraClip.Space3DDepth;

                double posXDof = spacePosXDof + (motionIsAnimated ? cameraClip.ResolveTransform(toneInShift + dt).PositionX : cameraClip.PositionX);
                double posYDof = spacePosYDof + (motionIsAnimated ? cameraClip.ResolveTransform(toneInShift + dt).PositionY : cameraClip.PositionY);
                double posZDof = spaceDepthDof + (motionIsAnimated ? cameraClip.ResolveTransform(toneInShift + dt).PositionZ : cameraClip.PositionZ);

                if (motionBindingForDof != null)
                {
                    double motionT = evalTime - motionBindingForDof.StartTime.TotalSeconds;
                    var mt = motionBindingForDof.ResolveTransform(motionT);
                    posXDof += mt.PositionX;
                    posYDof += mt.PositionY;
                    posZDof += mt.PositionZ;
                }

                var (blurVal, lightVal) = ComputeDofValues(posXDof, posYDof, posZDof, sampleDof);

                // Blur at or below 0.05 counts as in focus; larger values are halved.
                dofBlurs.Add(blurVal > 0.05 ? (blurVal / 2.0) : 0);
                raw2List.Add(lightVal);
            }

            // When any frame is blurred, enable the 3D Space DOF and seed it with the first frame's values.
            if (dofBlurs.Any(v => v > 0.05))
            {
                ctx.HasSpace3DDof = true;
                ctx.Space3DConstantBlur = Math.Round(dofBlurs[0], 2);
                ctx.Space3DConstantLight = Math.Round(raw2List[0], 2);

                // Step-function events (time + 2-decimal value) for the 3D DOF timeline.
                if (dofBlurs.Any(v => v > 0.05))
                {
                    var dofEvents = new List<(double timeSec, double blurVal)>();
                    double lastLogged = -1.0;
                    for (int sampleStep = 0; sampleStep <= numSteps; sampleStep++)
                    {
                        double currentDt = Math.Min(renderDur, sampleStep * dofStepTime);
                        double val = Math.Round(dofBlurs[sampleStep], 2);
                        // Log a keyframe event when the value changes significantly, or at the start/end
                        if (sampleStep == 0 || Math.Abs(val - lastLogged) >= 0.02 || sampleStep == numSteps)
                        {
                            dofEvents.Add((currentDt, val));
                            lastLogged = val;
                        }
                    }
                    ctx.Space3DDofEvents = dofEvents;
                    AppLogger.LogInfo($"[{cameraClip.Name}] dofEvents.Count={dofEvents.Count}, first={dofBlurs[0]:F2}, last={dofBlurs[dofBlurs.Count - 1]:F2}",
                        "RenderPipeline");
                }
            }
        }

        // Determines if all 4 corners actually move across the navigation
        bool isPiecewiseConstant = false;
        // The name reads backwards. The flag becomes true when any corner coordinate moves more
        // than 0.01 px from the first sample. If nothing moves, no expressions are written.
        for (int i = 1; i < newTimes.Count; i++)
        {
            if (Math.Abs(p0xs[i] - p0xs[0]) > 0.01 || Math.Abs(p0ys[i] - p0ys[0]) > 0.01 ||
                Math.Abs(p1xs[i] - p1xs[0]) > 0.01 || Math.Abs(p1ys[i] - p1ys[0]) > 0.01 ||
                Math.Abs(p2xs[i] - p2xs[0]) > 0.01 || Math.Abs(p2ys[i] - p2ys[0]) > 0.01 ||
                Math.Abs(p3xs[i] - p3xs[0]) > 0.01 || Math.Abs(p3ys[i] - p3ys[0]) > 0.01)
            {
                isPiecewiseConstant = true;
                break;
            }
        }
        // Computed before the early return, so the identity flag is set even when the corners are
        // static.
        ctx.Space3DProjectionIsIdentity = IsProjectionIdentity(
            p0xs, p0ys, p1xs, p1ys, p2xs, p2ys, p3xs, p3ys, srcW, srcH, 8);
        // A static projection leaves the Space3D corner expressions and Space3DVisible untouched.
        if (!isPiecewiseConstant) return;

        string frameRateStr = job.FrameRateStr;
        // Each corner coordinate gets its own expression over the same times and easings; times2
        // holds one easing per segment, so it is one shorter than newTimes.
        ctx.Space3DP0XExpr = BuildPiecewiseExpression(newTimes, p0xs, times2, frameRateStr);
        ctx.Space3DP0YExpr = BuildPiecewiseExpression(newTimes, p0ys, times2, frameRateStr);
        ctx.Space3DP1XExpr = BuildPiecewiseExpression(newTimes, p1xs, times2, frameRateStr);
        ctx.Space3DP1YExpr = BuildPiecewiseExpression(newTimes, p1ys, times2, frameRateStr);
        ctx.Space3DP2XExpr = BuildPiecewiseExpression(newTimes, p2xs, times2, frameRateStr);
        ctx.Space3DP2YExpr = BuildPiecewiseExpression(newTimes, p2ys, times2, frameRateStr);
        ctx.Space3DP3XExpr = BuildPiecewiseExpression(newTimes, p3xs, times2, frameRateStr);
        ctx.Space3DP3YExpr = BuildPiecewiseExpression(newTimes, p3ys, times2, frameRateStr);

        ctx.Space3DVisible = true;

        AppLogger.LogInfo($"[{cameraClip.Name}] Space3D piecewise expression populated: {newTimes.Count} keyframes. " +
            $"p0=({p0xs[0]:F1}→{p0xs[p0xs.Count-1]:F1},{p0ys[0]:F1}→{p0ys[p0ys.Count-1]:F1})", "RenderPipeline");
        Space3DLogger.Log("Headslide",
            $"[{cameraClip.Name}] ProjectionIsIdentity={ctx.Space3DProjectionIsIdentity} (isPiecewiseConstant={isPiecewiseConstant}) Space3DP0X='{ctx.Space3DP0XExpr}' Space3DP0Y='{ctx.Space3DP0YExpr}' Space3DP1X='{ctx.Space3DP1XExpr}' Space3DP1Y='{ctx.Space3DP1YExpr}' Space3DP2X='{ctx.Space3DP2XExpr}' Space3DP2Y='{ctx.Space3DP2YExpr}' Space3DP3X='{ctx.Space3DP3XExpr}' Space3DP3Y='{ctx.Space3DP3YExpr}");
    }

    private static string BuildPiecewiseExpression(IReadOnlyList<double> planes, IReadOnlyList<double> vals, IReadOnlyList<string> easings, string fps)
    {
        // Empty input gives the constant "0". A single time gives the constant value with no time
        // test.
        if (planes.Count == 0 || vals.Count == 0) return "0";
        if (planes.Count == 1) return FormatValue(vals[0]);
        // Times in the expression are frame counts. FormatTime is passed seconds, so the caller's
        // times and fps must match that convention.
        string t = $"t_exact*{fps}";  // time in frames for crisp expression parser
        double last = vals[vals.Count - 1];
        string expr = FormatValue(last);
        // The expression is built from the last segment backwards, so each if() wraps the
        // expression for later times. Evaluation then picks the first segment whose end time is
        // not yet passed. Example: times [0,2,4] give if(t<=0,v0, if(t<=2,seg0,
        // if(t<=4,seg1,v2))).
        for (int i = planes.Count - 2; i >= 0; i--)
        {
            double tIn = planes[i];
            double tOut = planes[i + 1];
            double vIn = vals[i];
            double vOut = vals[i + 1];
            double deltaV = vOut - vIn;
            double deltaT = tOut - tIn;
            string ease = i < easings.Count ? easings[i] : "0";

            // Flat or zero-length segments hold vIn instead of interpolating. This also avoids
            // dividing by a deltaT that rounds to zero.
            if (Math.Abs(deltaV) < 0.001 || Math.Round(deltaT, 6) <= 0)
                expr = $"if(lte({t},{FormatTime(tOut)}),{FormatValue(vIn)},{expr})";
            else
            {
                string phase = $"(({t})-{FormatTime(tIn)})/{FormatTime(deltaT)}";
                string easedPhase = ApplyEasing(phase, ease);
                string interp = $"({FormatValue(vIn)}+{FormatValue(deltaV)}*{easedPhase})";
                expr = $"if(lte({t},{FormatTime(tOut)}),{interp},{expr})";
            }
        }
        // Clamp before first keyframe
        double first = vals[0];
        // Added last, so it becomes the outermost test. Frames at or before the first time return
        // the first value.
        expr = $"if(lte({t},{FormatTime(planes[0])}),{FormatValue(first)},{expr})";
        return expr;
    }

    /// <summary>Checks whether the four corners span exactly the full frame.</summary>
    private static bool IsFullFrameQuad(
        (double, double) p0, (double, double) p1, (double, double) p2, (double, double) p3,
        int width, int height)
    {
        double minX = Math.Min(Math.Min(p0.Item1, p1.Item1), Math.Min(p2.Item1, p3.Item1));
        double maxX = Math.Max(Math.Max(p0.Item1, p1.Item1), Math.Max(p2.Item1, p3.Item1));
        double minY = Math.Min(Math.Min(p0.Item2, p1.Item2), Math.Min(p2.Item2, p3.Item2));
        double maxY = Math.Max(Math.Max(p0.Item2, p1.Item2), Math.Max(p2.Item2, p3.Item2));
        
        // A 0.5 px tolerance on each edge absorbs rounding in the projected corners.
        return Math.Abs(minX) <= 0.5 && Math.Abs(minY) <= 0.5 &&
               Math.Abs(maxX - width) <= 0.5 && Math.Abs(maxY - height) <= 0.5;
    }
}
