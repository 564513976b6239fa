// Readable string table EffectParamKeys: the audio parameter names that its callers use.
namespace WelvoVan.Services.AudioEngine;

public static class EffectParamKeys
{
    public const string DistBass = "Dist Bass";
    public const string DistDrive = "Dist Drive";
    public const string EchoFeedbackL = "Echo Feedback L";
    public const string EchoMixL = "Echo Mix L";
    public const string EchoTime = "Echo Time";
    public const string Gg3High = "Gg 3H igh";
    public const string Gg3HighFreq = "Gg 3H igh Freq";
    public const string Gg3Low = "Gg 3L ow";
    public const string Gg3LowFreq = "Gg 3L ow Freq";
    public const string Gg3Mid = "Gg 3M id";
    public const string LfoDepth = "Lfo Depth";
    public const string RvbRoomDamping = "Rvb Room Damping";
    public const string RvbRoomDry = "Rvb Room Dry";
    public const string RvbRoomMaster = "Rvb Room Master";
    public const string RvbRoomMix = "Rvb Room Mix";
    public const string TremSharpness = "Trem Sharpness";
}
