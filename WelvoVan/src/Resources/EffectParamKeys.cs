/*
 * Names the audio effect parameters by string. The echo, three-band equaliser and two of the
 * reverb entries get their text from HistoryEffectNames calls during type initialisation. The
 * distortion, LFO, tremolo and remaining reverb entries are fixed literals.
 */
using WelvoVan.Models;

// Readable string table EffectParamKeys: the audio parameter names that ClipDspProcessor reads,
// each the catalog's own parameter name (HistoryEffectNames) where the catalog has one.
namespace WelvoVan.Services.AudioEngine;

public static class EffectParamKeys
{
    /// <summary>
    /// The literal entries have to keep their exact spelling, spaces and capitals included,
    /// wherever they are compared as text.
    /// </summary>
    public const string DistBass = "Dist Bass";
    public const string DistDrive = "Dist Drive";
    /// <summary>
    /// Because they are static readonly rather than const, these get their value at run time, so
    /// unlike the const entries they cannot be used as switch case labels or attribute arguments.
    /// </summary>
    public static readonly string EchoFeedbackL = HistoryEffectNames.EchoDecay();
    public static readonly string EchoMixL = HistoryEffectNames.EchoMix();
    public static readonly string EchoTime = HistoryEffectNames.EchoDelay();
    public static readonly string Gg3High = HistoryEffectNames.HighGain();
    public static readonly string Gg3HighFreq = HistoryEffectNames.HighFrequency();
    public static readonly string Gg3Low = HistoryEffectNames.LowGain();
    public static readonly string Gg3LowFreq = HistoryEffectNames.LowFrequency();
    public static readonly string Gg3Mid = HistoryEffectNames.MidGain();
    public const string LfoDepth = "Lfo Depth";
    public const string RvbRoomDamping = "Rvb Room Damping";
    public static readonly string RvbRoomDry = HistoryEffectNames.ReverbMix();
    public const string RvbRoomMaster = "Rvb Room Master";
    public static readonly string RvbRoomMix = HistoryEffectNames.RoomSize();
    public const string TremSharpness = "Trem Sharpness";
}
