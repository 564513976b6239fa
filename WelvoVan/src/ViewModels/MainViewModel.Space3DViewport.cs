/*
 * Builds the per-frame input for the 3D space viewport from timeline and inspector state, and
 * maintains the caches and signatures used by the native preview path. Evaluate3DSpaceViewport
 * first chooses between 2D and 3D viewport modes. It then either drives the scene from a Space3D
 * adjustment clip's camera and the tracks after it, or, with no such clip, sends every visible
 * clip with a default camera flagged off; both paths end in a single
 * Space3DService.Instance.Update3DFrame call. The invalidation methods blank cached native
 * signatures and caches, and NotifyPreviewSourcePolicyChanged does this before re-rendering at the
 * playhead. NativeStructureSignature hashes timing, source and transition fields of eligible
 * clips, while ShouldRefreshNativeSignature limits how often a refresh is allowed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;
using System.Runtime.InteropServices;

namespace WelvoVan.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Re-runs the preview update at the timeline's current playhead without moving it, so a
        /// changed clip or setting is shown at the same time point.
        /// </summary>
        public void RequestPreviewUpdate()
        {
            UpdatePreviewForPlayhead(Timeline.PlayheadPosition);
        }

        /// <summary>
        /// Builds and sends one 3D viewport frame for the given playhead. canvasW and canvasH size
        /// the layers and are truncated to int for the service call. All work sits inside one try
        /// block, so a failure is logged and that frame is skipped instead of throwing to the
        /// caller.
        /// </summary>
        private void Evaluate3DSpaceViewport(TimeSpan playhead, double canvasW, double canvasH)
        {            
            try
            {
                // 3D is offered when any clip on any track, muted or not, is Space3D, or when the
                // selected or inspected clip is; otherwise the viewport is forced back to 2D and
                // nothing is sent to the 3D service.
                bool anyHasSpace3D = Timeline.Tracks.Any(t => t.Clips.Any(c => c.IsSpace3D));
                if (!anyHasSpace3D && !(Timeline.SelectedClip?.IsSpace3D ?? false) && !(Inspector.TargetClip?.IsSpace3D ?? false))
                {
                    Preview.Is3DAvailable = false;
                    // SetViewportMode is called only when the mode or the 3D flag is out of step,
                    // so repeated evaluations while already in 2D do not reapply the mode every
                    // frame.
                    if (Preview.ActiveViewportMode != EngineConstants.ViewportMode2D || Preview.IsSpace3DActive)
                    {
                        Preview.SetViewportMode(EngineConstants.ViewportMode2D);
                    }
                    return;
                }

                Preview.Is3DAvailable = true;
                // Mirrors the 2D check: the mode is reapplied only when it is not already 3D or
                // the flag is off, while the flag, visibility and opacity below are set every time
                // so the viewport ends up shown and fully opaque.
                if (Preview.ActiveViewportMode != EngineConstants.ViewportMode3D || !Preview.IsSpace3DActive)
                {
                    Preview.SetViewportMode(EngineConstants.ViewportMode3D);
                }
                Preview.IsSpace3DActive = true;
                Preview.Space3DViewportVisibility = Visibility.Visible;
                Preview.Space3DViewportOpacity = 1.0;

                if (!string.IsNullOrEmpty(Preview.Space3DViewMode))
                {
                    _ = Preview.Space3DViewMode;
                }                

                // adjTrackIdx marks the track holding the driving adjustment clip; only tracks
                // after it are scanned for children, and it stays -1 only when no driving clip is
                // found, in which case the else path is taken.
                TimelineClip? adjustmentClip = null;
                int adjTrackIdx = -1;

                // Scan upper tracks for an enabled, non-muted adjustment clip that covers the playhead
                for (int t = 0; t < Timeline.Tracks.Count; t++)
                {
                    var trackLayer = Timeline.Tracks[t];
                    if (trackLayer.IsMuted) continue;

                    // Tracks are scanned from index 0 upward and clips in list order; the first
                    // qualifying clip wins and the outer break stops at that track. The clip must
                    // be an adjustment clip, video-enabled, Space3D and span the playhead
                    // inclusively at both ends, so a playhead exactly at EndTime still counts.
                    for (int c = 0; c < trackLayer.Clips.Count; c++)
                    {
                        var clip = trackLayer.Clips[c];
                        if (clip.IsAdjustmentClip && !clip.IsVideoMuted && clip.IsSpace3D &&
                            clip.StartTime <= playhead && playhead <= clip.EndTime)
                        {
                            adjustmentClip = clip;
                            adjTrackIdx = t;
                            break; // Highest track found
                        }
                    }
                    if (adjustmentClip != null) break;
                }

                // Fallback: active adjustment layer selected for editing even outside its temporal bounds
                TimelineClip? selectedAdj = Inspector.TargetClip ?? Timeline.SelectedClip;
                // When nothing covers the playhead, the inspected clip, or the selected clip if
                // none is inspected, drives the scene provided it is itself an enabled Space3D
                // adjustment clip. Its TrackIndex then decides where the child-track scan begins.
                if (adjustmentClip == null && selectedAdj != null && selectedAdj.IsAdjustmentClip && !selectedAdj.IsVideoMuted && selectedAdj.IsSpace3D)
                {
                    adjustmentClip = selectedAdj;
                    adjTrackIdx = adjustmentClip.TrackIndex;
                }

                if (adjustmentClip != null)
                {
                    // Parametrize scene time universally to decouple viewport from transport engine
                    TimeSpan currentT = playhead;

                    // Decouple adjustment controls from track playhead completely.
                    // If paused, compute normalized Stage UI time mapped to this clip.
                    if (!Preview.IsPlaying && adjustmentClip == Inspector.TargetClip && !Inspector.IsCameraSyncPlayhead)
                    {
                        // Paused edits of this clip's camera without playhead sync use the
                        // inspector's CameraEditTime, in seconds from the clip start; e.g.
                        // StartTime 10 s and CameraEditTime 2.5 give a scene time of 12.5 s even
                        // when the playhead is at 30 s.
                        currentT = adjustmentClip.StartTime + TimeSpan.FromSeconds(Inspector.CameraEditTime);
                    }
                    else if (currentT < adjustmentClip.StartTime || currentT > adjustmentClip.EndTime)
                    {
                        // Otherwise a playhead outside the clip, reachable through the selection
                        // fallback, is clamped into it. Example: StartTime 10 s, Duration 4 s,
                        // playhead 5 s gives −5 clamped to 0, so 10 s; playhead 20 s gives 10
                        // clamped to 4, so 14 s.
                        currentT = adjustmentClip.StartTime + TimeSpan.FromSeconds(Math.Clamp((currentT - adjustmentClip.StartTime).TotalSeconds, 0.0, adjustmentClip.Duration.TotalSeconds));
                    }

                    // Compile physical spatial mapping for all lower video/image layers
                    var visibleSpatialLayers = new List<TimelineLayer>();
                    // Parenting mode is on when the adjustment clip lists child layer ids or when
                    // any clip on any track names it as Space3DParentId; in that mode only
                    // declared children are used, otherwise every Space3D track after it is.
                    bool useAntigravityParenting = adjustmentClip.ChildLayerIds != null && adjustmentClip.ChildLayerIds.Count > 0 || Timeline.Tracks.Any(lx => lx.Clips.Any(cx => cx.Space3DParentId == adjustmentClip.Id));

                    // Only tracks after the adjustment clip's track are scanned, so clips on its
                    // own track or on earlier tracks never appear in this frame.
                    for (int trackIdx = adjTrackIdx + 1; trackIdx < Timeline.Tracks.Count; trackIdx++)
                    {
                        var lx = Timeline.Tracks[trackIdx];
                        if (lx.IsMuted) continue;

                        // A track qualifies as a child when its id is in ChildLayerIds, or when it
                        // holds any non-audio clip that is Space3D or parented to this adjustment
                        // clip. Qualifying a track does not admit all of its clips; they are
                        // filtered again below.
                        if (useAntigravityParenting)
                        {
                            // Child Layers must be declared
                            bool isChildLayer = (adjustmentClip.ChildLayerIds != null && adjustmentClip.ChildLayerIds.Contains(lx.Id)) || lx.Clips.Any(cx => !cx.IsAudioClip && (cx.IsSpace3D || cx.Space3DParentId == adjustmentClip.Id));
                            if (isChildLayer)
                            {
                                visibleSpatialLayers.Add(lx);
                            }
                        }
                        else
                        {
                            // Backward compatibility: all upper Space3D layers are controlled globally
                            if (lx.Clips.Any(c => c.IsSpace3D))
                            {
                                visibleSpatialLayers.Add(lx);
                            }
                        }
                    }

                    // From the chosen tracks, keeps the non-audio, video-enabled clips that span
                    // the scene time currentT, which can differ from the playhead after the
                    // clamping or edit-time mapping above.
                    var activeVisibleClips = new List<TimelineClip>();
                    foreach (var l in visibleSpatialLayers)
                    {
                        for (int c = 0; c < l.Clips.Count; c++)
                        {
                            var cl = l.Clips[c];
                            if (!cl.IsVideoMuted && !cl.IsAudioClip && cl.StartTime <= currentT && currentT <= cl.EndTime)
                            {
                                // In parenting mode a clip survives if its track id or its own id
                                // is in ChildLayerIds, if its Space3DParentId is this clip, or if
                                // both share a non-null GroupId. A Space3D clip on a qualifying
                                // track that meets none of these is dropped; in the other mode
                                // only the IsSpace3D flag decides.
                                if (useAntigravityParenting)
                                {
                                    // Antigravity group filtering: respect ChildLayerIds
                                    bool isTargetLayerChild = adjustmentClip.ChildLayerIds != null && (adjustmentClip.ChildLayerIds.Contains(l.Id) || adjustmentClip.ChildLayerIds.Contains(cl.Id));
                                    bool isClipParentedViaGroup = cl.Space3DParentId == adjustmentClip.Id || (adjustmentClip.GroupId.HasValue && cl.GroupId == adjustmentClip.GroupId);

                                    if (isTargetLayerChild || isClipParentedViaGroup)
                                    {
                                        activeVisibleClips.Add(cl);
                                    }
                                }
                                else
                                {
                                    if (cl.IsSpace3D) activeVisibleClips.Add(cl);
                                }
                            }
                        }
                    }

                    var layersData3d = new List<Layer3DData>();
                    foreach (var cl in activeVisibleClips)
                    {
                        // Speed at or below zero is treated as 1. The source offset is time into
                        // the clip plus SourceStartTime, scaled by speed as a whole; e.g.
                        // StartTime 10 s, SourceStartTime 2 s, currentT 13 s, Speed 2 gives (3 +
                        // 2) × 2 = 10 s, later floored at 0 for VideoOffset.
                        double speed = cl.Speed > 0 ? cl.Speed : 1.0;
                        double trimOffset = (currentT - cl.StartTime + cl.SourceStartTime).TotalSeconds * speed;

                        bool isShapeClip = cl.IsGraphic;
                        // Graphic clips get the graphic type; otherwise an image media item maps
                        // to the image type and anything else, including a clip with no media
                        // item, to the video type.
                        string safeType = isShapeClip ? EngineConstants.GraphicType : cl.MediaItem?.Type == MediaType.Image ? EngineConstants.ImageType : EngineConstants.VideoType;
                        // A missing media item or file path passes an empty path to the URI
                        // conversion, so graphic clips go through the same call as media clips.
                        string fileUri = Space3DService.ConvertFilePathToVirtualUri(cl.MediaItem?.FilePath ?? string.Empty);

                        // Resolve keyframe-bearing layer values first so the 3D viewport tracks keyframed transforms.
                        double childPosX = cl.PositionX;
                        double childPosY = cl.PositionY;
                        double childScale = cl.Scale > 0 ? cl.Scale : 1.0;
                        double childRot = cl.Rotation + cl.SourceRotation;

                        // Time into the clip in seconds, clamped to [0, Duration]; a negative
                        // Duration is treated as 0 so the clamp range never inverts.
                        double relativeClipTime = Math.Clamp((currentT - cl.StartTime).TotalSeconds, 0, Math.Max(0, cl.Duration.TotalSeconds));
                        // Motion keyframes replace the static transform when HasMotionKeyframes is
                        // set, or when the clip is a transformation clip whose MotionTrack is
                        // enabled and has keyframes; scale at or below zero again falls back to 1,
                        // and SourceRotation is still added.
                        if (cl.HasMotionKeyframes || (cl.IsTransformationClip || cl.HasMotionKeyframes) && cl.MotionTrack is MotionKeyframeTrack mkt && mkt.HasKeyframes && mkt.Enabled)
                        {
                            MotionTransformSample mt = cl.ResolveTransform(relativeClipTime);
                            childPosX = mt.PositionX;
                            childPosY = mt.PositionY;
                            childScale = mt.Scale > 0 ? mt.Scale : 1.0;
                            childRot = mt.Rotation + cl.SourceRotation;
                        }

                        // Prefer clip-level 3D space binding when present (nested clip inspector edit), else linked layer controls
                        bool isEditingThisSpaceClip = Inspector != null && Inspector.TargetClip == cl && Inspector.IsSliderDragging;
                        bool isActiveSelected = (!Preview.IsPlaying && Inspector?.TargetClip == cl);
                        double childSpaceScale;
                        double childSpacePosX;
                        double childSpacePosY;
                        double childSpacePosZ;
                        double childSpaceRotX;
                        double childSpaceRotY;
                        double childSpaceRotZ;

                        if (isEditingThisSpaceClip)
                        {
                            childSpaceScale = Inspector!.Space3DScale;
                            childSpacePosX = Inspector.Space3DPosX;
                            childSpacePosY = Inspector.Space3DPosY;
                            childSpacePosZ = Inspector.Space3DPosZ;
                            childSpaceRotX = Inspector.Space3DRotationX;
                            childSpaceRotY = Inspector.Space3DRotationY;
                            childSpaceRotZ = Inspector.Space3DRotationZ;
                        }
                        else
                        {
                            Space3DKeyframeTrack? spaceTrack = cl.Space3DTrack;
                            // ResolveSpace3D is called only when the track exists, is enabled and
                            // has keyframes; in every other case spaceResolved is never read.
                            bool hasSpace3DKeyframes = spaceTrack != null && spaceTrack.HasKeyframes && spaceTrack.Enabled;
                            Space3DSample spaceResolved = hasSpace3DKeyframes ? cl.ResolveSpace3D(relativeClipTime) : default!;
                            if (hasSpace3DKeyframes)
                            {
                                childSpaceScale = spaceResolved.Scale > 0 ? spaceResolved.Scale : 1.0;
                                childSpacePosX = spaceResolved.PosX;
                                childSpacePosY = spaceResolved.PosY;
                                childSpacePosZ = spaceResolved.PosZ;
                                childSpaceRotX = spaceResolved.RotX;
                                childSpaceRotY = spaceResolved.RotY;
                                childSpaceRotZ = spaceResolved.RotZ;
                            }
                            else if (Preview.IsPlaying)
                            {
                                childSpaceScale = cl.Space3DScale > 0 ? cl.Space3DScale : 1.0;
                                childSpacePosX = cl.Space3DPosX;
                                childSpacePosY = cl.Space3DPosY;
                                childSpacePosZ = cl.Space3DPosZ;
                                childSpaceRotX = cl.Space3DRotationX;
                                childSpaceRotY = cl.Space3DRotationY;
                                childSpaceRotZ = cl.Space3DRotationZ;
                            }
                            else if (isActiveSelected)
                            {
                                childSpaceScale = Inspector!.Space3DScale;
                                childSpacePosX = Inspector.Space3DPosX;
                                childSpacePosY = Inspector.Space3DPosY;
                                childSpacePosZ = Inspector.Space3DPosZ;
                                childSpaceRotX = Inspector.Space3DRotationX;
                                childSpaceRotY = Inspector.Space3DRotationY;
                                childSpaceRotZ = Inspector.Space3DRotationZ;
                            }
                            else
                            {
                                childSpaceScale = cl.Space3DScale > 0 ? cl.Space3DScale : 1.0;
                                childSpacePosX = cl.Space3DPosX;
                                childSpacePosY = cl.Space3DPosY;
                                childSpacePosZ = cl.Space3DPosZ;
                                childSpaceRotX = cl.Space3DRotationX;
                                childSpaceRotY = cl.Space3DRotationY;
                                childSpaceRotZ = cl.Space3DRotationZ;
                            }
                        }

                        // The 2D and 3D transforms are composed: scales multiply, X positions add,
                        // and space rotation Z adds to the 2D rotation. The scale guard matters
                        // for the inspector branches, whose scale is not checked above. 2D Y is
                        // negated and space Z is added to it, while space Y becomes DepthZ; e.g.
                        // PositionY 100 with Space3DPosZ 20 gives PosY −80.
                        double finalScale = childScale * (childSpaceScale > 0 ? childSpaceScale : 1.0);
                        double globalChildPosX = childPosX + childSpacePosX;
                        double globalChildPosY = -childPosY + childSpacePosZ;
                        double globalChildRot = childRot + childSpaceRotZ;

                        // Non-graphic media with known dimensions are fitted inside the canvas
                        // keeping their aspect ratio; graphics and media without sizes take the
                        // full canvas. Example: 1920×1080 on a 1000×1000 canvas has ratio 1.78 >
                        // 1, giving 1000×562.5; 1080×1920 on 1920×1080 has 0.5625 < 1.78, giving
                        // 607.5 wide by 1080 tall.
                        double childW = canvasW;
                        double childH = canvasH;
                        if (!isShapeClip && cl.MediaItem != null && cl.MediaItem.Width > 0 && cl.MediaItem.Height > 0)
                        {
                            double ar = (double)cl.MediaItem.Width / cl.MediaItem.Height;
                            // A zero canvas side falls back to a 16:9 ratio for the comparison
                            // only; the fitted size is still computed from the zero-sized canvas.
                            double canvasAr = canvasW > 0 && canvasH > 0 ? canvasW / canvasH : 16.0 / 9.0;
                            if (ar > canvasAr)
                            {
                                childW = canvasW;
                                childH = canvasW / ar;
                            }
                            else
                            {
                                childH = canvasH;
                                childW = canvasH * ar;
                            }
                        }

                        // The Base fields carry the clip's own 2D transform, with Y already
                        // negated, next to the composed values, so the receiver gets both the
                        // clip's transform and the combined one.
                        var layerData = new Layer3DData
                        {
                            Id = cl.Id.ToString(),
                            Name = cl.Name,
                            TrackIndex = cl.TrackIndex,
                            PosX = globalChildPosX,
                            PosY = globalChildPosY,
                            DepthZ = childSpacePosY,
                            Scale = finalScale,
                            RotX = childSpaceRotX,
                            RotY = childSpaceRotY,
                            RotZ = globalChildRot,
                            Opacity = cl.Opacity,
                            Width = childW,
                            Height = childH,
                            SourceUri = fileUri,
                            Type = safeType!,
                            VideoOffset = Math.Max(0, trimOffset),
                            IsSelected = cl.IsSelected,
                            IsPlaying = Preview.IsPlaying,
                            IsGraphic = isShapeClip,
                            BasePosX = childPosX,
                            BasePosY = -childPosY,
                            BaseScale = childScale
                        };
                        // Text and shape properties are filled only for graphic clips that have
                        // GraphicData, with enum kinds sent as their names; for other clips these
                        // fields are not set here.
                        if (isShapeClip && cl.GraphicData != null)
                        {
                            var graphicData = cl.GraphicData;
                            layerData.GraphicKind = graphicData.Kind.ToString();
                            layerData.TextContent = graphicData.TextContent;
                            layerData.FontFamily = graphicData.FontFamily;
                            layerData.FontSize = graphicData.FontSize;
                            layerData.FontColor = graphicData.FontColorHex;
                            layerData.IsBold = graphicData.IsBold;
                            layerData.IsItalic = graphicData.IsItalic;
                            layerData.TextAlignment = graphicData.TextAlignment;
                            layerData.ShapeType = graphicData.ShapeType.ToString();
                            layerData.ShapeFillColor = graphicData.FillColorHex;
                            layerData.ShapeStrokeColor = graphicData.StrokeColorHex;
                            layerData.ShapeStrokeThickness = graphicData.StrokeThickness;
                            layerData.ShapeCornerRadius = graphicData.ShapeCornerRadius;
                        }

                        layersData3d.Add(layerData);
                    }

                    // Camera sample time, relative to the adjustment clip
                    double modelCamTime = (currentT - adjustmentClip.StartTime).TotalSeconds;
                    if (!Preview.IsPlaying && adjustmentClip == Inspector.TargetClip && !Inspector.IsCameraSyncPlayhead)
                    {
                        modelCamTime = Inspector.CameraEditTime;
                    }

                    // SampleCamera gives the camera for that time, and its fields are copied into
                    // Camera3DData; AnchorPoint and AutoCenter are fixed at 0 and false regardless
                    // of the sample.
                    var cSample = adjustmentClip.SampleCamera(modelCamTime);

                    // IsAdjustmentSelected is true when either the inspected or the selected clip
                    // is any adjustment clip, not only the one driving this frame.
                    var cameraData = new Camera3DData
                    {
                        HasCamera3D = true,
                        IsAdjustmentSelected = Inspector?.TargetClip?.IsAdjustmentClip == true || Timeline?.SelectedClip?.IsAdjustmentClip == true,
                        PosX = cSample.PosX,
                        PosY = cSample.PosY,
                        PosZ = cSample.PosZ,
                        Pitch = cSample.Pitch,
                        Yaw = cSample.Yaw,
                        Roll = cSample.Roll,
                        ScenePitch = cSample.ScenePitch,
                        SceneYaw = cSample.SceneYaw,
                        SceneRoll = cSample.SceneRoll,
                        Fov = cSample.Fov,
                        FocalLength = cSample.FocalLength,
                        AnchorPoint = 0.0,
                        AutoCenter = false,
                        DofEnabled = cSample.DofEnabled,
                        FocusDistance = cSample.FocusDistance,
                        BlurAmount = cSample.BlurAmount,
                        ChangeBlur = cSample.ChangeBlur,
                        ChangeLight = cSample.ChangeLight
                    };

                    // What: overlay live (slider-dragged) camera values over
                    //   the keyframed sample at the camera's edit time.
                    // Why: on a clip with camera keyframes, a mid-clip edit move
                    //   the camera on screen without ever persisting the value,
                    //   so the scene snapped back when the preview refreshed at a
                    //   changed playhead (e.g. on clip selection). Persisting it
                    //   per-edit would insert a keyframe on every property change
                    //   and only delay the snapback until the clip has them all.
                    if (!Preview.IsPlaying && adjustmentClip == Inspector.TargetClip)
                    {
                        // Unlike the edit-time check above, this override applies whenever
                        // playback is paused and this clip is inspected, even with playhead sync
                        // on, so every camera field then carries the inspector's live value.
                        cameraData.PosX = Inspector.CameraPosX;
                        cameraData.PosY = Inspector.CameraPosY;
                        cameraData.PosZ = Inspector.CameraPosZ;
                        cameraData.Pitch = Inspector.CameraPitch;
                        cameraData.Yaw = Inspector.CameraYaw;
                        cameraData.Roll = Inspector.CameraRoll;
                        cameraData.ScenePitch = Inspector.ScenePitch;
                        cameraData.SceneYaw = Inspector.SceneYaw;
                        cameraData.SceneRoll = Inspector.SceneRoll;
                        cameraData.Fov = Inspector.CameraFov;
                        cameraData.FocalLength = Inspector.CameraFocalLength;
                        cameraData.DofEnabled = Inspector.CameraDofEnabled;
                        cameraData.FocusDistance = Inspector.CameraFocusDistance;
                        cameraData.BlurAmount = Inspector.CameraBlurAmount;
                        cameraData.ChangeBlur = Inspector.CameraApertureChangeBlur;
                        cameraData.ChangeLight = Inspector.CameraApertureChangeLight;
                    }

                    // The frame is stamped with the scene time currentT rather than the raw
                    // playhead, and the canvas size is truncated to whole pixels.
                    Space3DService.Instance.Update3DFrame(currentT, cameraData, layersData3d, (int)canvasW, (int)canvasH, false);
                }
                else
                {
                    // With no driving adjustment clip, every non-adjustment, video-enabled,
                    // non-audio clip spanning the playhead on any unmuted track is sent, whether
                    // or not it is Space3D, and the playhead itself serves as scene time.
                    var activeVisibleClips = new List<TimelineClip>();
                    for (int t = 0; t < Timeline.Tracks.Count; t++)
                    {
                        var trackLayer = Timeline.Tracks[t];
                        if (trackLayer.IsMuted) continue;
                        for (int c = 0; c < trackLayer.Clips.Count; c++)
                        {
                            var clip = trackLayer.Clips[c];
                            if (!clip.IsAdjustmentClip && !clip.IsVideoMuted && !clip.IsAudioClip && clip.StartTime <= playhead && playhead <= clip.EndTime)
                            {
                                activeVisibleClips.Add(clip);
                            }
                        }
                    }

                    var layersData3d = new List<Layer3DData>();
                    foreach (var cl in activeVisibleClips)
                    {
                        // Preserve adjustment transformation vectors even in 2D canvas mode
                        double speed = cl.Speed > 0 ? cl.Speed : 1.0;
                        // Same offset formula as the adjustment path, taken at the playhead; the
                        // type, transform, space-value priority, composition and aspect fitting
                        // that follow match that path step for step.
                        double trimOffset = (playhead - cl.StartTime + cl.SourceStartTime).TotalSeconds * speed;

                        bool isShapeClip = cl.IsGraphic;
                        string safeType = isShapeClip ? EngineConstants.GraphicType : cl.MediaItem?.Type == MediaType.Image ? EngineConstants.ImageType : EngineConstants.VideoType;
                        string fileUri = Space3DService.ConvertFilePathToVirtualUri(cl.MediaItem?.FilePath ?? string.Empty);

                        // Resolve keyframe-bearing layer values first so the 3D viewport tracks keyframed transforms.
                        double childPosX = cl.PositionX;
                        double childPosY = cl.PositionY;
                        double childScale = cl.Scale > 0 ? cl.Scale : 1.0;
                        double childRot = cl.Rotation + cl.SourceRotation;

                        double relativeClipTime = Math.Clamp((playhead - cl.StartTime).TotalSeconds, 0, Math.Max(0, cl.Duration.TotalSeconds));
                        if (cl.HasMotionKeyframes || (cl.IsTransformationClip || cl.HasMotionKeyframes) && cl.MotionTrack is MotionKeyframeTrack mkt && mkt.HasKeyframes && mkt.Enabled)
                        {
                            MotionTransformSample mt = cl.ResolveTransform(relativeClipTime);
                            childPosX = mt.PositionX;
                            childPosY = mt.PositionY;
                            childScale = mt.Scale > 0 ? mt.Scale : 1.0;
                            childRot = mt.Rotation + cl.SourceRotation;
                        }

                        // Prefer clip-level 3D space binding when present (nested clip inspector edit), else linked layer controls
                        bool isEditingThisSpaceClip = Inspector != null && Inspector.TargetClip == cl && Inspector.IsSliderDragging;
                        bool isActiveSelected = (!Preview.IsPlaying && Inspector?.TargetClip == cl);
                        double childSpaceScale;
                        double childSpacePosX;
                        double childSpacePosY;
                        double childSpacePosZ;
                        double childSpaceRotX;
                        double childSpaceRotY;
                        double childSpaceRotZ;

                        if (isEditingThisSpaceClip)
                        {
                            childSpaceScale = Inspector!.Space3DScale;
                            childSpacePosX = Inspector.Space3DPosX;
                            childSpacePosY = Inspector.Space3DPosY;
                            childSpacePosZ = Inspector.Space3DPosZ;
                            childSpaceRotX = Inspector.Space3DRotationX;
                            childSpaceRotY = Inspector.Space3DRotationY;
                            childSpaceRotZ = Inspector.Space3DRotationZ;
                        }
                        else
                        {
                            Space3DKeyframeTrack? spaceTrack = cl.Space3DTrack;
                            bool hasSpace3DKeyframes = spaceTrack != null && spaceTrack.HasKeyframes && spaceTrack.Enabled;
                            Space3DSample spaceResolved = hasSpace3DKeyframes ? cl.ResolveSpace3D(relativeClipTime) : default!;
                            if (hasSpace3DKeyframes)
                            {
                                childSpaceScale = spaceResolved.Scale > 0 ? spaceResolved.Scale : 1.0;
                                childSpacePosX = spaceResolved.PosX;
                                childSpacePosY = spaceResolved.PosY;
                                childSpacePosZ = spaceResolved.PosZ;
                                childSpaceRotX = spaceResolved.RotX;
                                childSpaceRotY = spaceResolved.RotY;
                                childSpaceRotZ = spaceResolved.RotZ;
                            }
                            else if (Preview.IsPlaying)
                            {
                                childSpaceScale = cl.Space3DScale > 0 ? cl.Space3DScale : 1.0;
                                childSpacePosX = cl.Space3DPosX;
                                childSpacePosY = cl.Space3DPosY;
                                childSpacePosZ = cl.Space3DPosZ;
                                childSpaceRotX = cl.Space3DRotationX;
                                childSpaceRotY = cl.Space3DRotationY;
                                childSpaceRotZ = cl.Space3DRotationZ;
                            }
                            else if (isActiveSelected)
                            {
                                childSpaceScale = Inspector!.Space3DScale;
                                childSpacePosX = Inspector.Space3DPosX;
                                childSpacePosY = Inspector.Space3DPosY;
                                childSpacePosZ = Inspector.Space3DPosZ;
                                childSpaceRotX = Inspector.Space3DRotationX;
                                childSpaceRotY = Inspector.Space3DRotationY;
                                childSpaceRotZ = Inspector.Space3DRotationZ;
                            }
                            else
                            {
                                childSpaceScale = cl.Space3DScale > 0 ? cl.Space3DScale : 1.0;
                                childSpacePosX = cl.Space3DPosX;
                                childSpacePosY = cl.Space3DPosY;
                                childSpacePosZ = cl.Space3DPosZ;
                                childSpaceRotX = cl.Space3DRotationX;
                                childSpaceRotY = cl.Space3DRotationY;
                                childSpaceRotZ = cl.Space3DRotationZ;
                            }
                        }

                        // Composition as before; e.g. PositionX 50 with Space3DPosX −30 gives PosX
                        // 20, and a zero or negative inspector scale is replaced by 1 here.
                        double finalScale = childScale * (childSpaceScale > 0 ? childSpaceScale : 1.0);
                        double globalChildPosX = childPosX + childSpacePosX;
                        double globalChildPosY = -childPosY + childSpacePosZ;
                        double globalChildRot = childRot + childSpaceRotZ;

                        double childW = canvasW;
                        double childH = canvasH;
                        if (!isShapeClip && cl.MediaItem != null && cl.MediaItem.Width > 0 && cl.MediaItem.Height > 0)
                        {
                            double ar = (double)cl.MediaItem.Width / cl.MediaItem.Height;
                            double canvasAr = canvasW > 0 && canvasH > 0 ? canvasW / canvasH : 16.0 / 9.0;
                            if (ar > canvasAr)
                            {
                                childW = canvasW;
                                childH = canvasW / ar;
                            }
                            else
                            {
                                childH = canvasH;
                                childW = canvasH * ar;
                            }
                        }

                        var layerData = new Layer3DData
                        {
                            Id = cl.Id.ToString(),
                            Name = cl.Name,
                            TrackIndex = cl.TrackIndex,
                            PosX = globalChildPosX,
                            PosY = globalChildPosY,
                            DepthZ = childSpacePosY,
                            Scale = finalScale,
                            RotX = childSpaceRotX,
                            RotY = childSpaceRotY,
                            RotZ = globalChildRot,
                            Opacity = cl.Opacity,
                            Width = childW,
                            Height = childH,
                            SourceUri = fileUri,
                            Type = safeType!,
                            VideoOffset = Math.Max(0, trimOffset),
                            IsSelected = cl.IsSelected,
                            IsPlaying = Preview.IsPlaying,
                            IsGraphic = isShapeClip,
                            BasePosX = childPosX,
                            BasePosY = -childPosY,
                            BaseScale = childScale
                        };
                        if (isShapeClip && cl.GraphicData != null)
                        {
                            var graphicData = cl.GraphicData;
                            layerData.GraphicKind = graphicData.Kind.ToString();
                            layerData.TextContent = graphicData.TextContent;
                            layerData.FontFamily = graphicData.FontFamily;
                            layerData.FontSize = graphicData.FontSize;
                            layerData.FontColor = graphicData.FontColorHex;
                            layerData.IsBold = graphicData.IsBold;
                            layerData.IsItalic = graphicData.IsItalic;
                            layerData.TextAlignment = graphicData.TextAlignment;
                            layerData.ShapeType = graphicData.ShapeType.ToString();
                            layerData.ShapeFillColor = graphicData.FillColorHex;
                            layerData.ShapeStrokeColor = graphicData.StrokeColorHex;
                            layerData.ShapeStrokeThickness = graphicData.StrokeThickness;
                            layerData.ShapeCornerRadius = graphicData.ShapeCornerRadius;
                        }

                        layersData3d.Add(layerData);
                    }

                    // Pass default camera values with HasCamera3D off so the viewport falls back to its own default camera
                    var cameraData = new Camera3DData
                    {
                        HasCamera3D = false,
                        IsAdjustmentSelected = Inspector?.TargetClip?.IsAdjustmentClip == true || Timeline?.SelectedClip?.IsAdjustmentClip == true,
                        PosX = 0.0,
                        PosY = 800.0,
                        PosZ = 0.0,
                        Pitch = 0.0,
                        Yaw = 0.0,
                        Roll = 0.0,
                        ScenePitch = 0.0,
                        SceneYaw = 0.0,
                        SceneRoll = 0.0,
                        Fov = 68.0,
                        FocalLength = 50.0,
                        AnchorPoint = 0.0,
                        AutoCenter = false,
                        DofEnabled = false,
                        FocusDistance = CameraKeyframe.DefaultFocusDistance,
                        BlurAmount = CameraKeyframe.DefaultAperture,
                        ChangeBlur = true,
                        ChangeLight = true
                    };

                    // Sent at the playhead with HasCamera3D off, so the 3D service still receives
                    // every visible clip each frame while no adjustment camera exists.
                    Space3DService.Instance.Update3DFrame(playhead, cameraData, layersData3d, (int)canvasW, (int)canvasH, false);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged with their message and not rethrown; state already set
                // before the failure, such as the viewport mode, is kept.
                AppLogger.LogError("VIDEO SPACE 3D: Viewport evaluation failed: " + ex.Message, nameof(MainViewModel), ex);
            }
        }

        /// <summary>
        /// Blanks the combined, full and visual native signatures; the pre-decode signature is
        /// blanked only when forcePredecode is true, so routine invalidations leave it as it was.
        /// </summary>
        private void InvalidateNativeSignature(bool forcePredecode = false)
        {
            _lastNativeCombinedSignature = string.Empty;
            _lastNativeSignature = string.Empty;
            _lastNativeVisualSignature = string.Empty;
            if (forcePredecode)
            {
                _lastNativePreDecodeSignature = string.Empty;
            }
        }

        /// <summary>
        /// Drops the nested-clip expansion cache and the nest hover-scrub cache together; it
        /// touches neither the native signatures nor the preview.
        /// </summary>
        public void InvalidateTrackCaches()
        {
            _nestedExpander.Invalidate();
            NestHoverScrubService.Invalidate();
        }

        /// <summary>
        /// Order matters: all signatures including pre-decode are blanked and the effective video
        /// source map is emptied before the preview is rebuilt at the playhead, so the rebuild
        /// starts without the sources chosen under the old policy.
        /// </summary>
        public void NotifyPreviewSourcePolicyChanged()
        {
            InvalidateNativeSignature(forcePredecode: true);
            _effectiveVideoSources.Clear();
            UpdatePreviewForPlayhead(Timeline.PlayheadPosition);
        }

        /// <summary>
        /// Throttles using the millisecond tick count since system start: returns true and records
        /// the time only when at least 16 ms have passed since the last true result. E.g. last
        /// refresh at 1000 ms, calls at 1010 and 1016 ms return false then true.
        /// </summary>
        private bool ShouldRefreshNativeSignature()
        {
            long now = Environment.TickCount64;
            if (now - _lastNativeSignatureRefreshTick < 16)
            {
                return false;
            }

            _lastNativeSignatureRefreshTick = now;
            return true;
        }

        /// <summary>
        /// Produces a compact string that changes when the eligible clip set or any hashed field
        /// changes: the clip count, a separator and the 64-bit hash in the configured format.
        /// </summary>
        private string NativeStructureSignature()
        {
            // An empty track list returns just the prefix, with no count or hash.
            if (Timeline.Tracks.Count == 0)
            {
                return EngineConstants.WasmSignaturePrefix;
            }

            // Solo state is computed once and passed to NativeEligibleClips; its second output is
            // not needed here and is discarded.
            bool anySolo = Timeline.Tracks.Any(t => t.IsSolo);

            var eligibleVisibleClips = NativeEligibleClips(anySolo, out _);

            // Starts from the standard 64-bit FNV offset basis; FnvMix folds each value into the
            // running hash in turn.
            ulong hash = 14695981039346656037UL;

            // Include canvas bounds so scene switches invalidate the signature.
            hash = FnvMix(hash, Preview?.CanvasWidth ?? ProjectWidth);
            hash = FnvMix(hash, Preview?.CanvasHeight ?? ProjectHeight);

            // Only the fields mixed below feed the hash; changes to other clip properties, such as
            // position, scale or rotation, leave the signature unchanged.
            int count = 0;
            // Clips are hashed in the order NativeEligibleClips yields them, and count records how
            // many there were so it can prefix the result.
            foreach (var c in eligibleVisibleClips)
            {
                count++;
                // Identity
                hash = FnvMix(hash, c.Id);
                // Track index and opacity are hashed with the id, so moving a clip to another
                // track or changing its opacity alters the signature.
                hash = FnvMix(hash, c.TrackIndex);
                hash = FnvMix(hash, c.Opacity);

                // Timing
                hash = FnvMix(hash, c.StartTime.Ticks);
                hash = FnvMix(hash, c.Duration.Ticks);
                hash = FnvMix(hash, c.SourceStartTime.Ticks);
                hash = FnvMix(hash, c.Speed);
                // Reversal and ZIndex are hashed with the timing fields, so reversing or
                // restacking a clip also yields a new signature.
                hash = FnvMix(hash, c.IsReversed);
                hash = FnvMix(hash, c.ZIndex);
                // Source
                hash = FnvMix(hash, GetNativeSource(c));
                hash = FnvMix(hash, c.MediaItem?.Width ?? 0);
                hash = FnvMix(hash, c.MediaItem?.Height ?? 0);

                // Transitions: native resolves overlap decisions from these
                // footprints and easings, so every editable transition dimension
                // must change the signature.
                hash = FnvMix(hash, c.FadeInDuration.Ticks);
                hash = FnvMix(hash, c.FadeOutDuration.Ticks);
                hash = FnvMix(hash, c.FadeInEasing);
                hash = FnvMix(hash, c.FadeOutEasing);

                // Head and tail overlap spans and their crossfade easings are mixed separately
                // from the fade-in and fade-out values above, so editing either kind of transition
                // changes the signature.
                hash = FnvMix(hash, c.HeadOverlapSpan.Ticks);
                hash = FnvMix(hash, c.TailOverlapSpan.Ticks);
                hash = FnvMix(hash, c.HeadCrossfadeEasing);
                hash = FnvMix(hash, c.TailCrossfadeEasing);


            }

            // The clip count comes first, so lists of different lengths give different strings
            // even when their hashes match.
            return count + EngineConstants.SignatureSeparator + hash.ToString(EngineConstants.SignatureHashFormat);
        }
    }
}
