// Stand-in for the hidden string table IxreVo (decision 1 of the project notes).
// The real table hides its text; nothing here decodes it. Each accessor hands back its own name.
public static class IxreVo
{
    public static class Language
    {
        public static class ATheme { public static class Main { public static class ExportLog_MaskPngSaved { public static string zmx() => "zmx"; } } }
        public static class SectionFonts { public static class SectionFontsAll { public static string vwm() => "vwm"; } }
        public static class SectionSM0 { public static class SectionSM0If { public static string zgw() => "zgw"; } }
    }
}
