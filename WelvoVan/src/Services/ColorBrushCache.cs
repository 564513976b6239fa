/*
 * Turns hex colour strings or Color values into frozen SolidColorBrush objects and keeps them in
 * one shared, case-insensitive dictionary. FromHex and FromColor both check the dictionary first,
 * then build, freeze and store a brush on a miss. ParseColor does the hex decoding for FromHex.
 * Frozen brushes can be handed to many callers and threads without being changed.
 */
using System.Collections.Concurrent;
using System.Windows.Media;

namespace WelvoVan.Services
{
    /// <summary>
    /// Creates frozen SolidColorBrush instances from #RGB / #RRGGBB / #AARRGGBB strings,
    /// caching results so repeated calls (e.g., for each timeline clip) return
    /// the same instance without re-parsing the hex string.
    /// </summary>
    public static class ColorBrushCache
    {
        /// <summary>
        /// When the count reaches this limit, the whole dictionary is emptied before the next
        /// insert. Brushes handed out earlier stay usable, but later calls build new instances.
        /// </summary>
        private const int MaxEntries = 64;
        private static readonly ConcurrentDictionary<string, SolidColorBrush> _cache
            = new(StringComparer.OrdinalIgnoreCase);

        public static SolidColorBrush FromHex(string hex, byte alpha = 255)
        {
            // Alpha is part of the key, so "#336699" at 255 and at 128 are separate entries. An
            // eight-digit hex ignores alpha in the colour but still gets one entry per alpha
            // value.
            string key = (hex ?? string.Empty) + '|' + alpha.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (_cache.TryGetValue(key, out var cached))
                return cached;

            var color = ParseColor(hex ?? string.Empty, alpha);
            var brush = new SolidColorBrush(color);
            brush.Freeze();

            // On a miss, two concurrent callers can each build a brush; the indexer below keeps
            // the last one written.
            if (_cache.Count >= MaxEntries) _cache.Clear();
            _cache[key] = brush;
            return brush;
        }

        public static SolidColorBrush FromColor(System.Windows.Media.Color color)
        {
            // The "|colobj" suffix keeps these keys apart from FromHex keys, which end in '|'
            // followed by digits.
            string key = color.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|colobj";
            if (_cache.TryGetValue(key, out var cached))
                return cached;

            var brush = new SolidColorBrush(color);
            brush.Freeze();

            if (_cache.Count >= MaxEntries) _cache.Clear();
            _cache[key] = brush;
            return brush;
        }

        public static System.Windows.Media.Color ParseColor(string hex, byte fallbackAlpha = 255)
        {
            if (string.IsNullOrWhiteSpace(hex))
                return System.Windows.Media.Color.FromArgb(fallbackAlpha, 255, 255, 255);

            string h = hex.Trim();
            if (h.StartsWith('#'))
                h = h.Substring(1);

            try
            {
                if (h.Length == 3)
                {
                    int r = int.Parse(h.Substring(0, 1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
                    int g = int.Parse(h.Substring(1, 1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
                    int b = int.Parse(h.Substring(2, 1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
                    // Each single digit is widened by multiplying by 17, so "F" gives 15*17=255
                    // and "8" gives 136.
                    return System.Windows.Media.Color.FromArgb(fallbackAlpha, (byte)(r * 17), (byte)(g * 17), (byte)(b * 17));
                }
                if (h.Length == 6)
                {
                    int value = int.Parse(h, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
                    return System.Windows.Media.Color.FromArgb(
                        fallbackAlpha,
                        (byte)((value >> 16) & 0xFF),
                        (byte)((value >> 8) & 0xFF),
                        (byte)(value & 0xFF));
                }
                if (h.Length == 8)
                {
                    // This is parsed as uint because eight hex digits such as "FF000000" exceed
                    // int.MaxValue. The first byte becomes alpha, and fallbackAlpha is unused.
                    uint value = uint.Parse(h, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
                    return System.Windows.Media.Color.FromArgb(
                        (byte)((value >> 24) & 0xFF),
                        (byte)((value >> 16) & 0xFF),
                        (byte)((value >> 8) & 0xFF),
                        (byte)(value & 0xFF));
                }
            }
            catch { }

            // Reached for lengths other than 3, 6 or 8, and for non-hex characters, whose parse
            // exception is swallowed above.
            return System.Windows.Media.Color.FromArgb(fallbackAlpha, 255, 255, 255);
        }
    }
}
