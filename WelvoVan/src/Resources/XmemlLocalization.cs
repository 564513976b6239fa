// Readable string table Localization.S(key): the xmeml words that XmemlModels compares with and
// its defaults. Lives in WelvoVan.Models, where its callers' name Localization is looked up first.
namespace WelvoVan.Models;

public static class Localization
{
    public static string S(string key) => key switch
    {
        "common.audio" => "audio",
        "common.video" => "video",
        "common.center" => "center",
        "common.start" => "start",
        "common.end" => "end",
        "common.sequence" => "Sequence",
        "common.standard" => "Standard",
        "editor.xmeml_marker" => "Marker",
        _ => key
    };
}
