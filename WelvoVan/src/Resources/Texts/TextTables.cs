// Readable tables of TextBreakJoinService (reached there as TNS and TB).
namespace WelvoVan.Resources.Texts.Shared
{
    // The TextAlignment values of a text clip, as the inspector and the XMEML files write them.
    public static class TextAlignment
    {
        public const string Left = "Left";
        public const string Right = "Right";
    }
}

namespace WelvoVan.Resources.Texts.Services
{
    public static class TextBreakJoinService
    {
        public static string LF() => "\n";
        public static string CR() => "\r";
        public static string ParagraphSeparator() => "\u2029";
        public static string DefaultText() => string.Empty;
    }
}
