/*
 * Builds seven per-clip transform expression strings (scale, X and Y position, rotation, X and Y
 * rotation, Z scale) for rendering a timeline clip. First it gathers effect entries from three
 * sources: motion clips on lower source tracks, the clip's own enabled non-transformation effects,
 * and enabled effects of overlapping unmuted clips on lower tracks. Each entry becomes windowed
 * expression fragments, which are then joined per channel. Keyframed motion and 3D-camera tracks
 * of overlapping lower-track clips are wrapped around those, and the clip's own keyframed motion
 * track is wrapped last. Every string is assembled from Lang.ahb fragments around numeric text
 * produced by the orp overloads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using WelvoVan.Models;
using WelvoVan.ViewModels;
using Microsoft.Win32;

namespace WelvoVan.Services.RenderPipeline;

public static partial class RenderPipelineOrchestrator
{
    /// <summary>
    /// Returns null for every channel when nothing applies; otherwise a channel stays null if no
    /// source touched it. The width and height only turn percentage centers into pixel offsets from
    /// the frame center, so they must match the output frame size. The method can mutate the clip,
    /// because it may sync its motion track from an effect before reading it.
    /// </summary>
    private static System.ValueTuple<string, string, string, string, string, string, string> orp(TimelineClip clip, RenderJob job, int width, int height, IReadOnlyList<TimelineClip> clips)
    {
        double clipStart = clip.StartTime.TotalSeconds;
        double clipEnd = clip.EndTime.TotalSeconds;
        int trackIndex = clip.TrackIndex;
        // Offset of the clip from the render range start, used only in the log line. Example: a
        // clip starting at 12 s in a range starting at 10 s gives 2.
        double rangeOffset = clipStart - job.RangeStart.TotalSeconds;
        // ClipStart and ClipEnd are seconds relative to this clip's start. TrackStart and TrackEnd
        // are seconds relative to the job's range start. Duration is the active part of the
        // source's length after the area factor is applied.
        List<(string Name, double ClipStart, double ClipEnd, double TrackStart, double TrackEnd, double Duration, double Intensity, double CenterX, double CenterY, string Easing, ClipEffect Effect)> entries = [];
        if (job.MotionClips.Count > 0)
            foreach (var motionClip in job.MotionClips)
            {
                // Only motion clips whose source track index is below this clip's track are
                // layered onto it.
                if (motionClip.SourceMotionTrackIndex >= trackIndex) continue;
                var motionStart = motionClip.StartTime.TotalSeconds;
                var motionEnd = motionClip.StartTime.TotalSeconds + motionClip.Duration.TotalSeconds;
                // Half-open overlap test, so a source that merely touches the clip is skipped.
                // Example: a motion clip spanning 5–8 s and a clip spanning 8–12 s do not overlap.
                if (motionEnd <= clipStart || motionStart >= clipEnd)
                    continue;
                var motionDuration = motionClip.Duration.TotalSeconds;
                // A zero or negative duration is replaced by 1 s, so the area-scaled active
                // duration is never zero.
                if (motionDuration <= 0.0) motionDuration = 1.0;
                // Area is a percentage clamped to 1–100 %. Example: an EffectiveArea of 50 on a 4
                // s motion clip gives 2 s of active duration.
                double area = Math.Clamp(motionClip.EffectiveArea / 100.0, 0.01, 1.0);
                double activeDuration = motionDuration * area;
                // Intensity is floored at 0.1 percent before scaling. Example: 30 becomes 0.3, and
                // 0.05 becomes 0.001.
                double intensity = Math.Max(0.1, motionClip.ZoomIntensity) / 100.0;
                // Center percentages map onto half the frame. Example: a CenterX of 50 at a width
                // of 1920 gives 50/100 × 960 = 480.
                double centerX = motionClip.CenterX / 100.0 * (width / 2.0);
                double centerY = motionClip.CenterY / 100.0 * (height / 2.0);
                // A missing curve name falls back to the Lang.ahb.uov() value.
                entries.Add((motionClip.EffectName, motionStart - clipStart, motionEnd - clipStart, motionStart - job.RangeStart.TotalSeconds, motionEnd - job.RangeStart.TotalSeconds, activeDuration, intensity, centerX, centerY, motionClip.Curve ?? Lang.ahb.uov(), motionClip.Effect));
            }

        if (clip.Effects != null)
        {
            double clipDuration = clip.Duration.TotalSeconds;
            // Same 1 s fallback as for motion clips, so an empty clip still yields a nonzero
            // active duration.
            if (clipDuration <= 0.0) clipDuration = 1.0;
            foreach (var effect in clip.Effects.Where(fx => fx.IsEnabled))
            {
                // Transformation effects are excluded here and contribute nothing as entries.
                if (TimelineClip.IsTransformationEffect(effect)) continue;
                // The effect parameters default to 100 for area, 30 for intensity and 0 for the
                // centers when the effect lacks them.
                double area = Math.Clamp(effect.GetParamValue(Lang.ahb.wji(), 100.0) / 100.0, 0.01, 1.0);
                double activeDuration = clipDuration * area;
                double intensity = Math.Max(0.1, effect.GetParamValue(Lang.ahb.wuj(), 30.0)) / 100.0;
                double centerX = effect.GetParamValue(Lang.ahb.wuk(), 0.0) / 100.0 * (width / 2.0);
                double centerY = effect.GetParamValue(Lang.ahb.wul(), 0.0) / 100.0 * (height / 2.0);
                double trackStart = clipStart - job.RangeStart.TotalSeconds;
                double trackEnd = clipEnd - job.RangeStart.TotalSeconds;
                // The clip's own effects span the whole clip, so the clip-relative window runs
                // from 0 to the clip's duration.
                entries.Add((effect.Name, 0.0, clipDuration, trackStart, trackEnd, activeDuration, intensity, centerX, centerY, MainViewModel.GetEasingCurveName(effect), effect));
            }
        }

        if (clips != null && clips.Count > 0)
            foreach (var other in clips)
            {
                // Effects are borrowed only from clips that are not video-muted, sit on a lower
                // track index and have an effects list.
                if (!other.IsVideoMuted && other.TrackIndex < trackIndex && other.Effects != null)
                {
                    double otherStart = other.StartTime.TotalSeconds;
                    double otherEnd = otherStart + other.Duration.TotalSeconds;
                    if (otherEnd <= clipStart || otherStart >= clipEnd)
                        continue;
                    foreach (var effect in other.Effects.Where(fx => fx.IsEnabled))
                    {
                        // An effect is skipped when an entry with the same name and the same
                        // clip-relative start already exists. This keeps it from being added twice
                        // for one window.
                        if (TimelineClip.IsTransformationEffect(effect) || entries.Any(existing => existing.Name == effect.Name && existing.ClipStart == otherStart - clipStart))
                            continue;
                        double otherDuration = other.Duration.TotalSeconds;
                        if (otherDuration <= 0.0) otherDuration = 1.0;
                        double area = Math.Clamp(effect.GetParamValue(Lang.ahb.wji(), 100.0) / 100.0, 0.01, 1.0);
                        double activeDuration = otherDuration * area;
                        double intensity = Math.Max(0.1, effect.GetParamValue(Lang.ahb.wuj(), 30.0)) / 100.0;
                        double centerX = effect.GetParamValue(Lang.ahb.wuk(), 0.0) / 100.0 * (width / 2.0);
                        double centerY = effect.GetParamValue(Lang.ahb.wul(), 0.0) / 100.0 * (height / 2.0);
                        // Unlike the clip's own effects, a borrowed effect's window starts and
                        // ends where the other clip does. It can therefore begin before this clip
                        // (negative) or end after it.
                        double relativeStart = otherStart - clipStart;
                        double relativeEnd = otherEnd - clipStart;
                        double trackStart = otherStart - job.RangeStart.TotalSeconds;
                        double trackEnd = otherEnd - job.RangeStart.TotalSeconds;
                        entries.Add((effect.Name, relativeStart, relativeEnd, trackStart, trackEnd, activeDuration, intensity, centerX, centerY, MainViewModel.GetEasingCurveName(effect), effect));
                    }
                }
            }

        // Scans every clip in the list, including this one, for an effect whose name equals
        // Lang.ahb.ugr().
        bool hasOtherMotion = clips != null && clips.Any(candidate => candidate.Effects != null && candidate.Effects.Any(candidateEffect => candidateEffect.Name == Lang.ahb.ugr()));
        ClipEffect? motionEffect;
        // The motion track is synced from that effect only when the clip has no track or its track
        // has no keyframes. This runs before hasOwnMotion is computed, so a freshly synced track
        // is counted.
        if (clip.Effects != null && (motionEffect = clip.Effects.FirstOrDefault(candidateEffect => candidateEffect.Name == Lang.ahb.ugr())) != null && (clip.MotionTrack == null || !clip.MotionTrack.HasKeyframes))
            clip.SyncMotionTrackFromEffect(motionEffect);
        MotionKeyframeTrack? ownTrack;
        // Own motion counts only for transformation or keyframed clips whose track exists, has
        // keyframes and is enabled.
        bool hasOwnMotion = (clip.IsTransformationClip || clip.HasMotionKeyframes) && (ownTrack = clip.MotionTrack) != null && ownTrack.HasKeyframes && ownTrack.Enabled;
        // Early exit when there are no entries, no own motion and no matching effect on any clip.
        // All seven channels are then null.
        if (entries.Count == 0 && !hasOwnMotion && !hasOtherMotion)
            return (null, null, null, null, null, null, null);
        List<string> scaleParts = [];
        List<string> positionXParts = [];
        List<string> positionYParts = [];
        List<string> shakeRotationParts = [];
        string? rotation = null;
        string? rotationX = null;
        string? rotationY = null;
        string? scaleZ = null;
        foreach (var entry in entries)
        {
            string name = entry.Name;
            // Two time terms: clipStartTerm is built from the clip-relative start and
            // trackStartTerm from the range-relative start. They are passed to SubstituteTime so
            // each channel's parameter expressions match that channel's time base.
            string clipStartTerm = Lang.ahb.aapo() + orp(entry.ClipStart) + Lang.ahb.ugr();
            string trackStartTerm = Lang.ahb.aapo() + orp(entry.TrackStart) + Lang.ahb.ugr();
            // These arguments mirror the numeric computation done when the entry was built:
            // intensity defaults to 30, is scaled by 0.01 and floored at 0.1, while the centers
            // default to 0 and are scaled by half the frame size per percent.
            string intensityExpr = orp(entry.Effect, Lang.ahb.wuj(), 30.0, 0.01, 0.1);
            string centerXExpr = orp(entry.Effect, Lang.ahb.wuk(), 0.0, width / 2.0 / 100.0, null);
            string centerYExpr = orp(entry.Effect, Lang.ahb.wul(), 0.0, height / 2.0 / 100.0, null);
            string durationText = orp(entry.Duration);
            string startText = orp(entry.ClipStart);
            string endText = orp(entry.ClipEnd);
            // Progress is assembled from the start text and the active duration, once for clip
            // time and once for range time. Each is then passed with the entry's easing name to
            // orp to get the eased term.
            string clipProgress = Lang.ahb.aapo() + startText + Lang.ahb.zhh() + durationText;
            string clipEased = orp(Lang.ahb.aapp() + clipProgress + Lang.ahb.zqk(), entry.Easing);
            string trackStartText = orp(entry.TrackStart);
            string trackEndText = orp(entry.TrackEnd);
            string trackProgress = Lang.ahb.aapo() + trackStartText + Lang.ahb.zhh() + durationText;
            string trackEased = orp(Lang.ahb.aapp() + trackProgress + Lang.ahb.zqk(), entry.Easing);
            string? scaleExpr = null;
            string? positionXExpr = null;
            string? positionYExpr = null;
            string? rotationExpr = null;
            // Names are compared case-insensitively against three Lang.ahb values. An entry
            // matching none of them leaves all four expressions null and adds no parts, though it
            // still counts in the logged entry total.
            if (String.Equals(name, Lang.ahb.uhr(), StringComparison.OrdinalIgnoreCase))
            {
                // In the first two branches, scale uses clip-relative time while both positions
                // use range-relative time and the entry's centers.
                scaleExpr = $"{Lang.ahb.aapq()}{SubstituteTime(intensityExpr, clipStartTerm)}{Lang.ahb.veg()}{clipEased}{Lang.ahb.wxi()}{SubstituteTime(intensityExpr, clipStartTerm)}{Lang.ahb.ugr()}";
                positionXExpr = $"{Lang.ahb.zqe()}{SubstituteTime(centerXExpr, trackStartTerm)}{Lang.ahb.wxi()}{SubstituteTime(intensityExpr, trackStartTerm)}{Lang.ahb.zqr()}{trackEased}{Lang.ahb.zfo()}";
                positionYExpr = $"{Lang.ahb.zqe()}{SubstituteTime(centerYExpr, trackStartTerm)}{Lang.ahb.wxi()}{SubstituteTime(intensityExpr, trackStartTerm)}{Lang.ahb.zqr()}{trackEased}{Lang.ahb.zfo()}";
            }
            else if (String.Equals(name, Lang.ahb.uhq(), StringComparison.OrdinalIgnoreCase))
            {
                scaleExpr = $"{Lang.ahb.aapq()}{clipEased}{Lang.ahb.wxi()}{SubstituteTime(intensityExpr, clipStartTerm)}{Lang.ahb.ugr()}";
                positionXExpr = $"{Lang.ahb.zqe()}{SubstituteTime(centerXExpr, trackStartTerm)}{Lang.ahb.wxi()}{trackEased}{Lang.ahb.wxi()}{SubstituteTime(intensityExpr, trackStartTerm)}{Lang.ahb.ugr()}";
                positionYExpr = $"{Lang.ahb.zqe()}{SubstituteTime(centerYExpr, trackStartTerm)}{Lang.ahb.wxi()}{trackEased}{Lang.ahb.wxi()}{SubstituteTime(intensityExpr, trackStartTerm)}{Lang.ahb.ugr()}";
            }
            else if (String.Equals(name, Lang.ahb.vyq(), StringComparison.OrdinalIgnoreCase))
            {
                // The shake parameters have defaults 8, 15, 8 and 1.5, with scale factors 1, 1,
                // 0.01 and 1 and no floor. This branch alone produces a rotation expression.
                var frequency = orp(entry.Effect, Lang.ahb.wum(), 8.0, 1.0, null);
                var amplitude = orp(entry.Effect, Lang.ahb.wun(), 15.0, 1.0, null);
                var zoom = orp(entry.Effect, Lang.ahb.wuo(), 8.0, 0.01, null);
                var angle = orp(entry.Effect, Lang.ahb.wup(), 1.5, 1.0, null);
                scaleExpr = Lang.ahb.aapq() + SubstituteTime(zoom, clipStartTerm) + Lang.ahb.ugr();
                positionXExpr = $"{Lang.ahb.uic()}{SubstituteTime(amplitude, trackStartTerm)}{Lang.ahb.aapr()}{SubstituteTime(frequency, trackStartTerm)}{Lang.ahb.aaps()}{trackStartText}{Lang.ahb.aapt()}{SubstituteTime(frequency, trackStartTerm)}{Lang.ahb.aapu()}{trackStartText}{Lang.ahb.aapv()}";
                positionYExpr = $"{Lang.ahb.uic()}{SubstituteTime(amplitude, trackStartTerm)}{Lang.ahb.aapw()}{SubstituteTime(frequency, trackStartTerm)}{Lang.ahb.aapx()}{trackStartText}{Lang.ahb.aapy()}{SubstituteTime(frequency, trackStartTerm)}{Lang.ahb.aapz()}{trackStartText}{Lang.ahb.aapv()}";
                rotationExpr = $"{Lang.ahb.uic()}{SubstituteTime(angle, clipStartTerm)}{Lang.ahb.aaqa()}{SubstituteTime(frequency, clipStartTerm)}{Lang.ahb.aaqb()}{startText}{Lang.ahb.aaqc()}{SubstituteTime(frequency, clipStartTerm)}{Lang.ahb.aaqd()}{startText}{Lang.ahb.aapv()}";
            }

            // Scale and rotation parts are windowed by the clip-relative start and end. Position
            // parts are windowed by the range-relative start and end, matching the time base each
            // expression was built with.
            if (scaleExpr != null)
                scaleParts.Add($"{Lang.ahb.aaqe()}{startText}{Lang.ahb.zek()}{endText}{Lang.ahb.zhv()}{scaleExpr}{Lang.ahb.aaqf()}");
            if (positionXExpr != null)
                positionXParts.Add($"{Lang.ahb.aaqe()}{trackStartText}{Lang.ahb.zek()}{trackEndText}{Lang.ahb.zhv()}{positionXExpr}{Lang.ahb.zhr()}");
            if (positionYExpr != null)
                positionYParts.Add($"{Lang.ahb.aaqe()}{trackStartText}{Lang.ahb.zek()}{trackEndText}{Lang.ahb.zhv()}{positionYExpr}{Lang.ahb.zhr()}");
            if (rotationExpr != null)
                shakeRotationParts.Add($"{Lang.ahb.aaqe()}{startText}{Lang.ahb.zek()}{endText}{Lang.ahb.zhv()}{rotationExpr}{Lang.ahb.zhr()}");
        }

        // Rotation is still null at this point, so the joined shake rotation is taken as is.
        if (shakeRotationParts.Count > 0)
        {
            // A single part is used unwrapped. Several parts are joined with Lang.ahb.veh() and
            // wrapped in the uic/ugr fragments.
            var shakeRotation = shakeRotationParts.Count == 1
                ? shakeRotationParts[0]
                : Lang.ahb.uic() + string.Join(Lang.ahb.veh(), shakeRotationParts) + Lang.ahb.ugr();
            rotation = rotation != null ? $"{Lang.ahb.uic()}{rotation}{Lang.ahb.zhc()}{shakeRotation}{Lang.ahb.ugr()}" : shakeRotation;
        }

        // Scale parts are joined with Lang.ahb.wxi() and not wrapped, unlike the position parts
        // below.
        var scale = scaleParts.Count == 0 ? null :
            scaleParts.Count == 1 ? scaleParts[0] :
            string.Join(Lang.ahb.wxi(), scaleParts);
        var positionX = positionXParts.Count == 0 ? null :
            positionXParts.Count == 1 ? positionXParts[0] : Lang.ahb.uic() + string.Join(Lang.ahb.veh(), positionXParts) + Lang.ahb.ugr();
        var positionY = positionYParts.Count == 0 ? null :
            positionYParts.Count == 1 ? positionYParts[0] : Lang.ahb.uic() + string.Join(Lang.ahb.veh(), positionYParts) + Lang.ahb.ugr();
        // Second pass over overlapping, unmuted, lower-track clips. It wraps keyframed motion and
        // 3D-camera expressions around what has been built so far. Scale-like channels are
        // combined through Lang.ahb.zlt() and the others through Lang.ahb.zhc().
        foreach (var other in clips ?? Array.Empty<TimelineClip>())
        {
            if (other.TrackIndex >= trackIndex || other.IsVideoMuted)
                continue;
            var otherStart = other.StartTime.TotalSeconds;
            var otherEnd = otherStart + other.Duration.TotalSeconds;
            if (otherEnd <= clipStart || otherStart >= clipEnd)
                continue;
            var trackStart = otherStart - job.RangeStart.TotalSeconds;
            var relativeStart = otherStart - clipStart;
            var relativeEnd = otherEnd - clipStart;
            // The motion block and the camera block below are independent. A clip can contribute
            // to both, either one, or neither.
            if (other.IsTransformationClip || other.HasMotionKeyframes)
            {
                MotionKeyframeTrack? track = other.MotionTrack;
                if (track != null && track.HasKeyframes && track.Enabled)
                {
                    // A channel gets an expression only if some keyframe flags a change for it or
                    // its values differ from the first keyframe. Constant channels leave the
                    // accumulated string untouched.
                    if (track.Keyframes.Any(k => k.ScaleChange) || !track.Keyframes.All(k => k.Scale == track.Keyframes[0].Scale))
                    {
                        // Scale and the rotations are sampled from the clip-relative start, while
                        // positions are sampled from the range-relative start. The first
                        // keyframe's value is passed as the starting value.
                        var scaleValue = orp(track, k => k.Scale, relativeStart, track.Keyframes[0].Scale);
                        var scaleWindow = orp(relativeStart, relativeEnd, scaleValue, Lang.ahb.zrj());
                        scale = scale != null ? $"{Lang.ahb.uic()}{scale}{Lang.ahb.zlt()}{scaleWindow}{Lang.ahb.ugr()}" : scaleWindow;
                    }

                    if (track.Keyframes.Any(k => k.PositionXChange) || !track.Keyframes.All(k => k.PositionX == track.Keyframes[0].PositionX))
                    {
                        var positionXValue = orp(track, k => k.PositionX, trackStart, track.Keyframes[0].PositionX);
                        var positionXWindow = orp(trackStart, otherEnd - job.RangeStart.TotalSeconds, positionXValue, Lang.ahb.xuq());
                        positionX = positionX != null ? $"{Lang.ahb.uic()}{positionX}{Lang.ahb.zhc()}{positionXWindow}{Lang.ahb.ugr()}" : positionXWindow;
                    }

                    if (track.Keyframes.Any(k => k.PositionYChange) || !track.Keyframes.All(k => k.PositionY == track.Keyframes[0].PositionY))
                    {
                        var positionYValue = orp(track, k => k.PositionY, trackStart, track.Keyframes[0].PositionY);
                        var positionYWindow = orp(trackStart, otherEnd - job.RangeStart.TotalSeconds, positionYValue, Lang.ahb.xuq());
                        positionY = positionY != null ? $"{Lang.ahb.uic()}{positionY}{Lang.ahb.zhc()}{positionYWindow}{Lang.ahb.ugr()}" : positionYWindow;
                    }

                    if (track.Keyframes.Any(k => k.RotationChange) || !track.Keyframes.All(k => k.Rotation == track.Keyframes[0].Rotation))
                    {
                        var rotationValue = orp(track, k => k.Rotation, relativeStart,
                            track.Keyframes[0].Rotation + track.Keyframes[0].RotationZ);
                        var rotationWindow = orp(relativeStart, relativeEnd, rotationValue, Lang.ahb.xuq());
                        rotation = rotation != null ? $"{Lang.ahb.uic()}{rotation}{Lang.ahb.zhc()}{rotationWindow}{Lang.ahb.ugr()}" : rotationWindow;
                    }

                    if (track.Keyframes.Any(k => k.RotationXChange) || !track.Keyframes.All(k => k.RotationX == track.Keyframes[0].RotationX))
                    {
                        var rotationXValue = orp(track, k => k.RotationX, relativeStart, track.Keyframes[0].RotationX);
                        var rotationXWindow = orp(relativeStart, relativeEnd, rotationXValue, Lang.ahb.xuq());
                        rotationX = rotationX != null ? $"{Lang.ahb.uic()}{rotationX}{Lang.ahb.zhc()}{rotationXWindow}{Lang.ahb.ugr()}" : rotationXWindow;
                    }

                    if (track.Keyframes.Any(k => k.RotationYChange) || !track.Keyframes.All(k => k.RotationY == track.Keyframes[0].RotationY))
                    {
                        var rotationYValue = orp(track, k => k.RotationY, relativeStart, track.Keyframes[0].RotationY);
                        var rotationYWindow = orp(relativeStart, relativeEnd, rotationYValue, Lang.ahb.xuq());
                        rotationY = rotationY != null ? $"{Lang.ahb.uic()}{rotationY}{Lang.ahb.zhc()}{rotationYWindow}{Lang.ahb.ugr()}" : rotationYWindow;
                    }

                    if (track.Keyframes.Any(k => k.ScaleChange) || !track.Keyframes.All(k => k.ScaleZ == track.Keyframes[0].ScaleZ))
                    {
                        // A first-keyframe ScaleZ of 0.001 or less is replaced by 1.0 as the
                        // starting value.
                        var scaleZValue = orp(track, k => k.ScaleZ, relativeStart, track.Keyframes[0].ScaleZ > 0.001 ? track.Keyframes[0].ScaleZ : 1.0);
                        var scaleZWindow = orp(relativeStart, relativeEnd, scaleZValue, Lang.ahb.zrj());
                        scaleZ = scaleZ != null ? $"{Lang.ahb.uic()}{scaleZ}{Lang.ahb.zlt()}{scaleZWindow}{Lang.ahb.ugr()}" : scaleZWindow;
                    }
                }
            }

            // Camera expressions require a 3D-space clip with a camera track that has keyframes
            // and is enabled. Failing any check skips only the camera part, since the motion block
            // has already run.
            if (!other.IsSpace3D) continue;
            CameraKeyframeTrack? camera = other.CameraTrack;
            if (camera == null) continue;
            if (!camera.HasKeyframes || !camera.Enabled) continue;
            var posZ = camera.Keyframes[0].PosZ;
            // The starting zoom is 800 divided by the absolute first PosZ, with 1.0 used when PosZ
            // is zero to avoid dividing by zero. Example: a PosZ of -400 gives 2.0.
            var zoomStart = (posZ != 0.0) ? (800.0 / Math.Abs(posZ)) : 1.0;
            var zoomValue = orp(camera, k => k.PosZ, relativeStart, zoomStart);
            // The starting values for PosX, Roll, Pitch and Yaw are negated from the first
            // keyframe, while PosY is used unchanged.
            var panXValue = orp(camera, k => k.PosX, trackStart, -camera.Keyframes[0].PosX);
            var panYValue = orp(camera, k => k.PosY, trackStart, camera.Keyframes[0].PosY);
            var rollValue = orp(camera, k => k.Roll, relativeStart, -camera.Keyframes[0].Roll);
            var pitchValue = orp(camera, k => k.Pitch, relativeStart, -camera.Keyframes[0].Pitch);
            var yawValue = orp(camera, k => k.Yaw, relativeStart, -camera.Keyframes[0].Yaw);
            var zoomWindow = orp(relativeStart, relativeEnd, zoomValue, Lang.ahb.zrj());
            var panXWindow = orp(trackStart, otherEnd - job.RangeStart.TotalSeconds, panXValue, Lang.ahb.xuq());
            var panYWindow = orp(trackStart, otherEnd - job.RangeStart.TotalSeconds, panYValue, Lang.ahb.xuq());
            var rollWindow = orp(relativeStart, relativeEnd, rollValue, Lang.ahb.xuq());
            var pitchWindow = orp(relativeStart, relativeEnd, pitchValue, Lang.ahb.xuq());
            var yawWindow = orp(relativeStart, relativeEnd, yawValue, Lang.ahb.xuq());
            // The zoom window is chained onto scale. When a position already exists, it is also
            // combined with the zoom window before the pan window is added. With no prior
            // position, only the pan window is used.
            scale = scale != null ? $"{Lang.ahb.uic()}{scale}{Lang.ahb.zlt()}{zoomWindow}{Lang.ahb.ugr()}" : zoomWindow;
            positionX = positionX != null ? $"{Lang.ahb.uic()}{positionX}{Lang.ahb.zlt()}{zoomWindow}{Lang.ahb.zhc()}{panXWindow}{Lang.ahb.ugr()}" : panXWindow;
            positionY = positionY != null ? $"{Lang.ahb.uic()}{positionY}{Lang.ahb.zlt()}{zoomWindow}{Lang.ahb.zhc()}{panYWindow}{Lang.ahb.ugr()}" : panYWindow;
            rotation = rotation != null ? $"{Lang.ahb.uic()}{rotation}{Lang.ahb.zhc()}{rollWindow}{Lang.ahb.ugr()}" : rollWindow;
            rotationX = rotationX != null ? $"{Lang.ahb.uic()}{rotationX}{Lang.ahb.zhc()}{pitchWindow}{Lang.ahb.ugr()}" : pitchWindow;
            rotationY = rotationY != null ? $"{Lang.ahb.uic()}{rotationY}{Lang.ahb.zhc()}{yawWindow}{Lang.ahb.ugr()}" : yawWindow;
        }

        // The clip's own motion is applied last, so it wraps every expression gathered from
        // entries and lower-track clips.
        if (hasOwnMotion)
        {
            var motionTrack = clip.MotionTrack;
            if (motionTrack != null)
            {
                var keyframes = motionTrack.Keyframes;
                // Guards against an empty keyframe list even though hasOwnMotion already required
                // keyframes.
                if (keyframes != null && keyframes.Count > 0)
                {
                    // Own positions are sampled from the clip's offset in the render range, while
                    // own scale and rotations are sampled from 0, meaning clip-local time.
                    var trackOffset = clipStart - job.RangeStart.TotalSeconds;
                    if (motionTrack.Keyframes.Any(k => k.ScaleChange) || !motionTrack.Keyframes.All(k => k.Scale == motionTrack.Keyframes[0].Scale))
                    {
                        var ownScale = orp(motionTrack, k => k.Scale, 0.0, motionTrack.Keyframes[0].Scale);
                        scale = scale != null ? $"{Lang.ahb.uic()}{scale}{Lang.ahb.zlt()}{ownScale}{Lang.ahb.ugr()}" : ownScale;
                    }

                    if (motionTrack.Keyframes.Any(k => k.PositionXChange) || !motionTrack.Keyframes.All(k => k.PositionX == motionTrack.Keyframes[0].PositionX))
                    {
                        var ownPositionX = orp(motionTrack, k => k.PositionX, trackOffset, motionTrack.Keyframes[0].PositionX);
                        positionX = positionX != null ? $"{Lang.ahb.uic()}{positionX}{Lang.ahb.zhc()}{ownPositionX}{Lang.ahb.ugr()}" : ownPositionX;
                    }

                    if (motionTrack.Keyframes.Any(k => k.PositionYChange) || !motionTrack.Keyframes.All(k => k.PositionY == motionTrack.Keyframes[0].PositionY))
                    {
                        var ownPositionY = orp(motionTrack, k => k.PositionY, trackOffset, motionTrack.Keyframes[0].PositionY);
                        positionY = positionY != null ? $"{Lang.ahb.uic()}{positionY}{Lang.ahb.zhc()}{ownPositionY}{Lang.ahb.ugr()}" : ownPositionY;
                    }

                    if (motionTrack.Keyframes.Any(k => k.RotationChange) || !motionTrack.Keyframes.All(k => k.Rotation == motionTrack.Keyframes[0].Rotation))
                    {
                        var ownRotation = orp(motionTrack, k => k.Rotation, 0.0,
                            motionTrack.Keyframes[0].Rotation + motionTrack.Keyframes[0].RotationZ);
                        rotation = rotation != null ? $"{Lang.ahb.uic()}{rotation}{Lang.ahb.zhc()}{ownRotation}{Lang.ahb.ugr()}" : ownRotation;
                    }

                    if (motionTrack.Keyframes.Any(k => k.RotationXChange) || !motionTrack.Keyframes.All(k => k.RotationX == motionTrack.Keyframes[0].RotationX))
                    {
                        var ownRotationX = orp(motionTrack, k => k.RotationX, 0.0,
                            motionTrack.Keyframes[0].RotationX);
                        rotationX = rotationX != null ? $"{Lang.ahb.uic()}{rotationX}{Lang.ahb.zhc()}{ownRotationX}{Lang.ahb.ugr()}" : ownRotationX;
                    }

                    if (motionTrack.Keyframes.Any(k => k.RotationYChange) || !motionTrack.Keyframes.All(k => k.RotationY == motionTrack.Keyframes[0].RotationY))
                    {
                        var ownRotationY = orp(motionTrack, k => k.RotationY, 0.0,
                            motionTrack.Keyframes[0].RotationY);
                        rotationY = rotationY != null ? $"{Lang.ahb.uic()}{rotationY}{Lang.ahb.zhc()}{ownRotationY}{Lang.ahb.ugr()}" : ownRotationY;
                    }

                    if (motionTrack.Keyframes.Any(k => k.ScaleChange) || !motionTrack.Keyframes.All(k => k.ScaleZ == motionTrack.Keyframes[0].ScaleZ))
                    {
                        var ownScaleZ = orp(motionTrack, k => k.ScaleZ, 0.0,
                            motionTrack.Keyframes[0].ScaleZ > 0.001 ? motionTrack.Keyframes[0].ScaleZ : 1.0);
                        scaleZ = scaleZ != null ? $"{Lang.ahb.uic()}{scaleZ}{Lang.ahb.zlt()}{ownScaleZ}{Lang.ahb.ugr()}" : ownScaleZ;
                    }
                }
            }
        }

        // Logs the clip name, the entry count, the range offset and five of the channels, with
        // Lang.ahb.wtc() substituted for null. Position Y and Z scale are not logged.
        AppLogger.LogInfo($"{Lang.ahb.aaqg()}{clip.Name}{Lang.ahb.vmn()}{Lang.ahb.aaqh()}{entries.Count}{Lang.ahb.aaqi()}{rangeOffset.ToString(Lang.ahb.ugo())}{Lang.ahb.aaqj()}{Lang.ahb.aaqk()}{scale ?? Lang.ahb.wtc()}{Lang.ahb.aaql()}{positionX ?? Lang.ahb.wtc()}{Lang.ahb.aaqm()}{rotation ?? Lang.ahb.wtc()}{Lang.ahb.aaqn()}{rotationX ?? Lang.ahb.wtc()}{Lang.ahb.aaqo()}{rotationY ?? Lang.ahb.wtc()}", Lang.ahb.zmx());
        // Tuple order is scale, position X, position Y, rotation, rotation X, rotation Y and Z
        // scale. Callers must read the items by position.
        return new System.ValueTuple<string, string, string, string, string, string, string>(scale, positionX, positionY, rotation, rotationX, rotationY, scaleZ);
    }
}
