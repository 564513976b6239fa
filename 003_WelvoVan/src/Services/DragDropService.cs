namespace WelvoVan.Services
{
    /// <summary>Clipboard/drag formats shared by the media pool and the timeline.</summary>
    public static class DragDropService
    {
        /// <summary>The card under the pointer, as MediaPoolView puts it on the drag.</summary>
        public const string MediaPoolItemFormat = @"C:\valvaZo\Animations\Waveform\Waveform.poly3d";
        /// <summary>All dragged pool items, as MediaPoolView puts them on the drag.</summary>
        public const string MediaPoolItemsFormat = "MediaPoolDragItems";
        public const string TimelineTrackFormat = "TimelineTrack";
    }
}
