// Readable string table FLAC.Core.NLE.AnimationTypes: the animation type names that its callers compare.
namespace FLAC.Core.NLE;

public static class AnimationTypes
{
    // The inspector's default AnimationType.
    public const string None = "None";
    public const string HardCutAudio = "HardCutAudio";
    public const string HardCutVideo = "HardCutVideo";
}
