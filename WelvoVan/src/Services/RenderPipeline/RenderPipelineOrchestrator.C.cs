namespace WelvoVan.Services.RenderPipeline;

public static partial class RenderPipelineOrchestrator
{
    /// <summary>
    /// The short names BuildCorrectionFilter and ClipEffectToFilter build filter strings from.
    /// The colorbalance options and the filter steps have their ffmpeg names; the effect and
    /// parameter names keep their short form, like the editor's other hidden names.
    /// </summary>
    private static class C
    {
        // colorbalance=: shadows, midtones and highlights of red, green and blue.
        public const string Cc = "colorbalance=";
        public const string ShadowsRed = "rs", ShadowsGreen = "gs", ShadowsBlue = "bs";
        public const string MidtonesRed = "rm", MidtonesGreen = "gm", MidtonesBlue = "bm";
        public const string HighlightsRed = "rh", HighlightsGreen = "gh", HighlightsBlue = "bh";
        public const string Rgbinv = "negate";
        public const string Fmt = "format=rgba";

        public const string Crr = "Crr", Crc = "Crc", Crp = "Crp", Crv = "Crv";
        public const string Ctr = "Ctr", Cts = "Cts", Ctt = "Ctt", Ctu = "Ctu";
        public const string Cil = "Cil", Dsc = "Dsc", Fri = "Fri", Frl = "Frl", Grm = "Grm", Igv = "Igv", Ini = "Ini";
        public const string Lor = "Lor", Mhr = "Mhr", Mix = "Mix", Mle = "Mle", Mpl = "Mpl", Rjv = "Rjv", Tai = "Tai";
        public const string Eal = "Eal", Eec = "Eec", Eed = "Eed", Egg = "Egg", Elo = "Elo", Erj = "Erj";
        public const string Hcp = "Hcp", Hde = "Hde", Hfr = "Hfr", Hin = "Hin", Hmh = "Hmh", Hml = "Hml", Hmp = "Hmp", Hmx = "Hmx", Hsd = "Hsd";
        public const string Inv = "Inv";
    }
}
