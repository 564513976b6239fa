// Readable string table CoreMessages: the timeline log and dialog texts that its callers join around names and counts.
namespace WelvoVan;

/// <summary>
/// The fragments are joined around names and counts. TimelineDeleteTrackConfirm, a track name,
/// TimelineDeleteTrackConfirmEnd, a count and TimelineOrigclipsGroup give "Delete track 'Music'? It
/// holds 3 clip(s)."
/// </summary>
public static class CoreMessages
{
    public static class Base
    {
        /// <summary>
        /// TimelineTitle and TimelineOrigKeyTimeline both hold "Timeline".
        /// </summary>
        public const string TimelineTitle = "Timeline";
        public const string TimelineOrigKeyTimeline = "Timeline";
        public const string TimelineClipsMoved = "Clips moved: ";
        public const string TimelineHigherTracks = " to higher tracks";
        public const string TimelineLowerTracks = " to lower tracks";
        /// <summary>
        /// "Shuffled left: 'A' before 'B'" uses TimelineOrigAppAfter between the two names, and
        /// TimelineOrigEto supplies the final quote.
        /// </summary>
        public const string TimelineShuffleLeft = "Shuffled left: '";
        public const string TimelineShuffleRight = "Shuffled right: '";
        public const string TimelineOrigAppAfter = "' before '";
        public const string TimelineOrigAppBg = "' after '";
        public const string TimelineOrigEto = "'";
        public const string TimelineDeleteTrackTitle = "Delete track";
        public const string TimelineDeleteTrackConfirm = "Delete track '";
        public const string TimelineDeleteTrackConfirmEnd = "'? It holds ";
        public const string TimelineOrigclipsGroup = " clip(s).";
        public const string TimelineDeleteTrackCancelled = "Deleting track '";
        public const string TimelineDeleteTrackCancelEnd = "' cancelled";
        public const string TimelineTrackDeleted = "Track deleted: '";
        public const string TimelineOrigWasAt = "', was at index ";
        /// <summary>
        /// TimelineTrackMoved, a name, TimelineOrigApp, an index, TimelineOrigMto and a second
        /// index read "Track moved: 'V1' from index 2 to index 0".
        /// </summary>
        public const string TimelineTrackMoved = "Track moved: '";
        public const string TimelineOrigApp = "' from index ";
        public const string TimelineOrigMto = " to index ";
    }
}
