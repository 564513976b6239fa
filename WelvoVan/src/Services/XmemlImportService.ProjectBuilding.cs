/*
 * Turns one clip group into project objects. EnsureLayer creates the layer for a track index the
 * first time it is needed, and ToProjectClip builds the ProjectClip from the anchor's resolved
 * frame range and the shared media item. Both run after track placement and transition mapping
 * have set ResolvedStart and ResolvedEnd, which ToProjectClip reads.
 */
using WelvoVan.Models;

namespace WelvoVan.Services;

public static partial class XmemlImportService
{
    private static void EnsureLayer(ProjectModel project, int trackIndex, int videoTrackCount)
    {
        if (project.Layers.Any(l => l.LayerIndex == trackIndex))
        {
            return;
        }

        bool isVideoTrack = trackIndex < videoTrackCount;
        var layer = new ProjectLayer
        {
            Id = Guid.NewGuid(),
            TrackIndex = trackIndex,
        };
        // Indexes below videoTrackCount are video tracks, named from V1 upward; the rest count
        // from A1, so with 3 video tracks index 4 is named A2.
        layer.Name = isVideoTrack ? $"V{trackIndex + 1}" : $"A{trackIndex - videoTrackCount + 1}";
        layer.Height = 0.0;
        layer.IsMuted = false;
        layer.IsLocked = false;
        project.Layers.Add(layer);
    }

    private static ProjectClip ToProjectClip(ClipMediaGroup group, ProjectMediaItem asset, int layerIndex, double frameRate)
    {
        var clipItem = group.Anchor;
        // Place start/end using the geometry resolved by the track placement and transition mapping.
        double startFrame = clipItem.ResolvedStart >= 0 ? clipItem.ResolvedStart : 0;
        // An end at or before the start is replaced by the start plus the source length, with a
        // minimum of one frame. Example: ResolvedStart 100 and ResolvedEnd 250 at 25 fps give a
        // start of 4 s and a duration of 6 s.
        double endFrame = clipItem.ResolvedEnd > clipItem.ResolvedStart ? clipItem.ResolvedEnd : startFrame + Math.Max(1.0, clipItem.SourceFrames);
        double durationFrames = Math.Max(1.0, endFrame - startFrame);

        var clip = new ProjectClip
        {
            Id = Guid.NewGuid(),
            MediaItemId = asset.Id,
            Name = string.IsNullOrEmpty(asset.FileName) ? clipItem.Name : asset.FileName,
            TrackIndex = layerIndex,
            StartTime = FramesToTimeSpan(startFrame, frameRate),
            Duration = FramesToTimeSpan(durationFrames, frameRate),
            SourceStartTime = FramesToTimeSpan(Math.Max(0.0, clipItem.In), frameRate),
            Opacity = 1.0,
            Scale = 1.0,
            Rotation = 0.0,
            Volume = 1.0,
            Pan = 0.0,
            Speed = 1.0,
            FadeInTransition = "Fade",
            FadeOutTransition = "Fade",
            CrossfadeTransition = "Fade",
            FadeInEasing = "EaseInOut",
            FadeOutEasing = "EaseInOut",
            CrossfadeEasing = "EaseInOut",
        };

        // Audio is muted when another file in the link group carries the audio or when the media
        // has no audio stream. Video is muted for audio-only media and for groups without a video
        // part.
        if (group.HasSeparateAudioFile || !asset.HasAudioStream)
        {
            clip.IsAudioMuted = true;
        }
        if (!asset.HasVideoStream || asset.Type == MediaType.Audio || group.VideoItem is null)
        {
            clip.IsVideoMuted = true;
        }

        // Let the audio-part clipitem refine gain/pan from its filters.
        if (group.MergedAudioItem != null)
        {
            // For audio-only groups, this audio part is the anchor itself.
            ApplyAudioFiltersToProjectClip(clip, group.MergedAudioItem);
        }

        return clip;
    }
}
