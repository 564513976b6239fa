// Readable tables of the namespace Lang (beside the hidden Lang.ahb, which is a stand-in in stubs/).
namespace Lang
{
    // The camera keyframe easings; the same names as Space3DKeyframeTrack uses.
    public static class Default
    {
        public const string Easing_Liner = "linear";
        public const string Easing_Objed = "easeOut";
    }

    // The timeline view's undo texts, looked up by key; a key without an entry comes back as it is.
    public static class _TimelineView
    {
        private static readonly Dictionary<string, string> Table = new(StringComparer.Ordinal)
        {
            ["RippleTrim"] = "Ripple trim",
            ["FadeIn"] = "Fade in",
            ["FadeOut"] = "Fade out",
            ["ClipVolume"] = "Clip volume",
            ["ResetClipVolume"] = "Reset clip volume",
            ["ResetClipOpacity"] = "Reset clip opacity",
        };

        public static string Get(string key) => Table.TryGetValue(key, out var text) ? text : key;
    }
}
