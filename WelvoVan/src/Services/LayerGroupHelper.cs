using System;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services
{
    /// <summary>
    /// Helper functions for looking up layers and clips on the timeline.
    /// </summary>
    internal static class LayerGroupHelper
    {
        /// <summary>
        /// Gets the ID of the layer at the given index in the Tracks collection.
        /// </summary>
        public static Guid GetLayerId(TimelineViewModel viewModel, int trackIndex)
        {
            // Guid.Empty is the "not found" result for a missing view model, missing tracks or an
            // index out of range.
            if (viewModel?.Tracks == null) return Guid.Empty;
            if (trackIndex < 0 || trackIndex >= viewModel.Tracks.Count) return Guid.Empty;
            return viewModel.Tracks[trackIndex].Id;
        }

        /// <summary>
        /// Gets the index of a clip within its layer.
        /// </summary>
        public static int GetClipIndex(TimelineViewModel viewModel, int trackIndex, TimelineClip clip)
        {
            // Every failure case returns 0, which cannot be told apart from a clip that really
            // sits at index 0.
            if (viewModel?.Tracks == null || clip == null) return 0;
            if (trackIndex < 0 || trackIndex >= viewModel.Tracks.Count) return 0;
            var idx = viewModel.Tracks[trackIndex].Clips.IndexOf(clip);
            return idx >= 0 ? idx : 0;
        }

        /// <summary>
        /// Gets a layer by its ID or track index. Falls back to track index if the ID is empty or not found.
        /// </summary>
        public static TimelineLayer? GetLayer(TimelineViewModel viewModel, Guid layerId, int trackIndex)
        {
            if (viewModel?.Tracks == null) return null;

            // An empty ID skips the search and goes straight to the index fallback.
            if (layerId != Guid.Empty)
            {
                foreach (var layer in viewModel.Tracks)
                {
                    if (layer.Id == layerId) return layer;
                }
            }

            // A non-empty ID that matches no layer also falls back to the track at this index,
            // which may be a different layer.
            if (trackIndex >= 0 && trackIndex < viewModel.Tracks.Count)
                return viewModel.Tracks[trackIndex];

            return null;
        }
    }
}
