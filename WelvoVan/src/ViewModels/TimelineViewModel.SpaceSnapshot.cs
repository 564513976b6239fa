#pragma warning disable CS0168, CS8602, CS8603, CS8604, CS0414
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Media;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Views;

#nullable disable

namespace WelvoVan.ViewModels
{
    /// <summary>
    /// Main ViewModel for the timeline panel; handles tracks, clips, playhead, snapping, and editing operations.
    /// </summary>
    public partial class TimelineViewModel : ObservableObject
    {
        /// <summary>
        /// A lightweight representation of a clip's spatial placement, used for collision detection
        /// and for writing a TimelineTrackSpace to the database after a drag completes.
        /// </summary>
        public partial class TrackSpaceEvent
        {
            /// <summary>ID of the clip immediately to the right (for clip_spaces). Null = no adjacent clip.</summary>
            public Guid? NextClipId { get => nextClipId; set => nextClipId = value; }

            // Space transition/easing are owned by TimelineTransition, not TimelineTrackSpace.
            // TrackSpaceEvent is kept as a lightweight collision-detection helper only.
            public bool HasCrossfade { get => hasCrossfade; set => hasCrossfade = value; }
            /// <summary>Duration of the crossfade. Only meaningful when HasCrossfade is true.</summary>
            public TimeSpan CrossfadeDuration { get => crossfadeDuration; set => crossfadeDuration = value; }
            /// <summary>Transition type for the overlap (Fade, Wipe, etc.). Only meaningful when HasCrossfade is true.</summary>
            public string CrossfadeTransition { get => crossfadeTransition; set => crossfadeTransition = value; }
            public string CrossfadeEasing { get => crossfadeEasing; set => crossfadeEasing = value; }
        }

        /// <summary>
        /// Snapshot of track transition-point state for before/after undo diffing after a ripple.
        /// </summary>
        public class TimelineSpaceSnapshot
        {
            /// <summary>
            /// Get-only and created with the snapshot, so it is never null. It is filled in place
            /// and stays empty when no spaces were captured.
            /// </summary>
            public List<TrackSpaceEvent> Spaces { get; } = new();
            /// <summary>
            /// Defaults to empty rather than null, so comparisons need no null check.
            /// </summary>
            public string Reason { get; set; } = string.Empty;
            /// <summary>
            /// Milliseconds since system start, taken when the snapshot is constructed, not
            /// wall-clock time. Differences between two snapshots give the elapsed time, e.g. 1500
            /// means 1.5 s. Values are only comparable within one boot of one machine. The 64-bit
            /// counter avoids the wrap that the 32-bit TickCount hits after about 24.9 days.
            /// </summary>
            public long Timestamp { get; set; } = Environment.TickCount64;
        }
    }
}
#pragma warning restore CS0168, CS0219, CS0414
