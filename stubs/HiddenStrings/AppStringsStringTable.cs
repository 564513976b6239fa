// Stand-in for the hidden string table App.Strings.StringTable (decision 1 of the project notes).
// The real table hides its text; nothing here decodes it. Each accessor hands back its own name.
namespace App.Strings;

internal static class StringTable
{
    public static string StringAt16() => "StringAt16";
    public static string StringAt19() => "StringAt19";
    public static string StringAt20() => "StringAt20";
    public static string StringAt21() => "StringAt21";
    public static string StringAt22() => "StringAt22";
    public static string StringAt23() => "StringAt23";
    public static string StringAt25() => "StringAt25";
    public static string StringAt28() => "StringAt28";
    public static string StringAt29() => "StringAt29";
    public static string StringAt30() => "StringAt30";
    public static string StringAt31() => "StringAt31";
    public static string StringAt33() => "StringAt33";
    public static string StringAt34() => "StringAt34";
    public static string StringAt35() => "StringAt35";
    public static string StringAt36() => "StringAt36";
    public static string StringAt37() => "StringAt37";
    public static string StringAt38() => "StringAt38";
}
