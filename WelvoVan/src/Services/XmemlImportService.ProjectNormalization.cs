/*
 * Final passes over the built project: still images take the duration of their longest clip,
 * layers and clips are sorted, and media items without clips are dropped. Import calls both
 * methods after every clip has been placed.
 */
using WelvoVan.Models;

namespace WelvoVan.Services;

public static partial class XmemlImportService
{
    private static void ApplyStillImageDurations(ProjectModel project, Dictionary<Guid, ProjectMediaItem> mediaItems, double frameRate)
    {
        // A still image takes the length of its longest clip on the timeline.
        foreach (var mediaItem in project.MediaItems)
        {
            if (mediaItem.Type != MediaType.Image)
            {
                continue;
            }

            double longestSeconds = 0.0;
            foreach (var layer in project.Layers)
            {
                foreach (var clip in layer.Clips)
                {
                    if (clip.MediaItemId != mediaItem.Id)
                    {
                        continue;
                    }
                    double seconds = clip.Duration.TotalSeconds;
                    if (seconds > longestSeconds) longestSeconds = seconds;
                }
            }

            // Images with no clip keep the default still duration set in ResolveMediaItem.
            if (longestSeconds > 0.0)
            {
                mediaItem.Duration = TimeSpan.FromSeconds(longestSeconds);
            }
        }
    }

    private static void NormalizeProject(ProjectModel project)
    {
        // Sort layers by TrackIndex and clips by start for the FLEX canvas invariants.
        project.Layers = project.Layers.OrderBy(l => l.TrackIndex).ToList();
        for (int i = 0; i < project.Layers.Count; i++)
        {
            // LayerIndex is renumbered in TrackIndex order, so tracks 0, 2 and 5 become layers 0,
            // 1 and 2. Clips with equal start times keep their ZIndex order.
            project.Layers[i].LayerIndex = i;
            project.Layers[i].Clips = project.Layers[i].Clips.OrderBy(c => c.StartTime).ThenBy(c => c.ZIndex).ToList();
        }
        // Only media items referenced by at least one clip are kept.
        project.MediaItems = project.MediaItems.Where(m => project.Layers.Any(l => l.Clips.Any(c => c.MediaItemId == m.Id))).ToList();
    }
}
