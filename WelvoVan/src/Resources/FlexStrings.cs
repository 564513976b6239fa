// Readable string table FlexStrings: the undo texts that its callers use.
namespace WelvoVan.Services;

/// <summary>
/// These are pieces of undo and action texts that are joined by concatenation: prefixes end with a
/// space and suffixes start with one, so "Lock " + "track " + "Audio 1" reads "Lock track Audio 1".
/// </summary>
public static class FlexStrings
{
    public const string Action_ClipsSuffix = " clips";
    public const string Action_GroupClipsPrefix = "Group ";
    public const string Action_LockTrackPrefix = "Lock ";
    public const string Action_TrackPrefix = "track ";
    public const string Action_UnlockTrackPrefix = "Unlock ";
    public const string Apply1MP4_Action_DeleteTrackPrefix = "Delete track ";
    public const string Apply1SP3_Action_DefaultExportPrefixSuffix = "";
    public const string Apply1SP3_Action_DeleteClipPrefix = "Delete clip ";
    public const string Apply1SP3_Action_ModifyClipSpeedSpeedPrefix = "Change speed of ";
    public const string Apply1SP3_Action_MoveClipPrefix = "Move clip ";
    public const string Apply1SP3_Action_MoveMarkerPrefix = "Move marker from ";
    /// <summary>
    /// Action_ToSegment1 has a space on each side so it can sit between two values, as in "Move
    /// marker from " + a + " to " + b.
    /// </summary>
    public const string Apply1SP3_Action_ToSegment1 = " to ";
    public const string MusicToolRow8DetachAudio = "Detach audio";
    public const string Time_ConstructorHmmssFFF = "hh\\\\:mm\\\\:ss\\\\.fff";
    public const string Undo_SplitModifier = "Split clip";
}
