// Readable string table BuiltInEffectOptions: the option names of built-in effect parameters that its callers compare against.
namespace WelvoVan.Models;

public static class BuiltInEffectOptions
{
    public const string Mode_Normal = "Normal";
    public const string Mode_AlongTrack = "Along Track";
}
