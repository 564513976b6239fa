// Readable string tables i18n and FontConfig: the defaults of new text, shape and adjustment clips.
// The values equal what MainViewModel uses for a new text clip ("Text", white, Segoe UI, centred).
namespace WelvoVan.Utils;

public sealed class i18n
{
    public static object CurrentLanguage { get; } = new i18n();

    public string Text_1() => "Text";
    public string Text_2() => "Text";
    public string Text_3() => "#FFFFFF";
    public string Center() => "Center";
    public string Adjustment() => "Adjustment";
    public string MainViewModel() => "MainViewModel";
}

public static class FontConfig
{
    public const string Default = "Segoe UI";
}
