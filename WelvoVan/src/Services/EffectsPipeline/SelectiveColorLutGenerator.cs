using System.Globalization;
using System.IO;
using System.Text;
using WelvoVan.Services.RenderPipeline;

namespace WelvoVan.Services.EffectsPipeline;

/// <summary>
/// Writes a clip's selective colour as a 3D LUT (.cube) for ffmpeg's lut3d, with the same eight
/// hue bands the preview's SelectiveColorEffect shader applies.
/// </summary>
public static class SelectiveColorLutGenerator
{
    /// <summary>
    /// 33 points per axis gives 33³ = 35,937 rows after the header, one grid step every 1/32.
    /// </summary>
    private const int Size = 33;
    /// <summary>
    /// Default centre hue in degrees for each of the eight bands, used where SelectiveCenterHues
    /// has no entry.
    /// </summary>
    private static readonly double[] DefaultCenters = [0, 30, 60, 120, 180, 240, 280, 320];

    public static string GenerateCubeFile(ClipRenderContext ctx, string directory, int clipIndex)
    {
        // Null arrays act as empty, and indexes past an array's end take At's fallback.
        double[] hues = ctx.SelectiveHues ?? [], sats = ctx.SelectiveSats ?? [], lums = ctx.SelectiveLums ?? [];
        double[] centers = ctx.SelectiveCenterHues ?? [], ranges = ctx.SelectiveRanges ?? [];
        static double At(double[] a, int i, double fallback) => i < a.Length ? a[i] : fallback;
        // As in the preview: one shade range and one smoothness, from the first adjusted band.
        int first = Enumerable.Range(0, 8).FirstOrDefault(i => Math.Abs(At(hues, i, 0)) > 0.001 || Math.Abs(At(sats, i, 0)) > 0.001 || Math.Abs(At(lums, i, 0)) > 0.001, -1);
        // With no adjusted band (first is -1), the shade range is 100 and the smoothness 50.
        double shadeRange = first >= 0 ? At(ctx.SelectiveShades ?? [], first, 100) : 100;
        double soft = Math.Clamp((first >= 0 ? At(ctx.SelectiveSmooths ?? [], first, 50) : 50) / 100.0, 0, 1);

        var sb = new StringBuilder($"LUT_3D_SIZE {Size}\n");
        var inv = CultureInfo.InvariantCulture;
        // The .cube order: red changes fastest, then green, then blue.
        for (int b = 0; b < Size; b++)
        for (int g = 0; g < Size; g++)
        for (int r = 0; r < Size; r++)
        {
            double[] rgb = [r / (Size - 1.0), g / (Size - 1.0), b / (Size - 1.0)];
            var (h, s, l) = RgbToHsl(rgb);
            double chroma = rgb.Max() - rgb.Min();
            // Lightness window around 0.5 with a 0.05-wide ramp. Range 100 with l = 1 gives (0.55
            // − 0.5)·20 = 1, full weight. Range 0 only passes l near 0.5.
            double shade = Sat((Sat(shadeRange / 100) * 0.5 + 0.05 - Math.Abs(l - 0.5)) * 20);
            // Greys (chroma 0) are never changed; weight is full from chroma 0.1.
            double common = Sat(chroma * 10) * shade;
            double dh = 0, ds = 0, dl = 0;
            for (int i = 0; i < 8; i++)
            {
                // A range of 0 or a missing range becomes 50, and it is never below 1.
                double range = Math.Max(At(ranges, i, 50) > 0.001 ? At(ranges, i, 50) : 50, 1);
                double centre = At(centers, i, DefaultCenters[i]);
                double x = (h - centre) / 360 + 0.5;
                // Wrapped hue distance, 0 to 180: a centre of 350 and a hue of 10 give 20.
                double distance = Math.Abs(x - Math.Floor(x) - 0.5) * 360;
                // The inner edge is capped at range − 0.5 so it always stays below range, even
                // with soft 0. Range 50 with soft 0.5: full weight within 25°, none beyond 50°.
                double weight = (1 - SmoothStep(Math.Min(range * (1 - soft), range - 0.5), range, distance)) * common;
                dh += weight * At(hues, i, 0);
                ds += weight * At(sats, i, 0) / 100;
                dl += weight * At(lums, i, 0) / 100;
            }
            // The summed shift is not wrapped here; HslToRgb wraps the hue through Floor.
            h += dh;
            s = Sat(s * (1 + ds));
            dl = Math.Clamp(dl, -1, 1);
            // A positive dl moves lightness toward 1 by a share of the room left, a negative one
            // toward 0: l 0.4 with dl 0.5 gives 0.7.
            l = Sat(l + dl * (dl > 0 ? 1 - l : l));
            var o = HslToRgb(h, s, l);
            // Invariant culture keeps '.' as the decimal mark in the .cube whatever the locale.
            sb.Append(string.Format(inv, "{0:0.000000} {1:0.000000} {2:0.000000}\n", Sat(o[0]), Sat(o[1]), Sat(o[2])));
        }
        // Named only by clipIndex, so a second call with the same index overwrites the file.
        string path = Path.Combine(directory, $"selective_{clipIndex}.cube");
        File.WriteAllText(path, sb.ToString());
        return path;
    }

    private static double Sat(double v) => Math.Clamp(v, 0, 1);

    private static double SmoothStep(double e0, double e1, double x)
    {
        // Needs e0 < e1; equal edges would divide by zero.
        double t = Sat((x - e0) / (e1 - e0));
        return t * t * (3 - 2 * t);
    }

    private static (double h, double s, double l) RgbToHsl(double[] c)
    {
        double mx = c.Max(), mn = c.Min(), d = mx - mn, l = (mx + mn) * 0.5;
        // The floor keeps pure black and white from dividing by zero; their d is 0, so s is 0.
        double s = Sat(d / Math.Max(1 - Math.Abs(2 * l - 1), 0.0001));
        double hr = (mx - c[0]) / Math.Max(d, 0.00001), hg = (mx - c[1]) / Math.Max(d, 0.00001), hb = (mx - c[2]) / Math.Max(d, 0.00001);
        double h = c[0] >= mx ? hb - hg : (c[1] >= mx ? 2 + hr - hb : 4 + hg - hr);
        double f = h / 6;
        return ((f - Math.Floor(f)) * 360, s, l);
    }

    private static double[] HslToRgb(double h, double s, double l)
    {
        double[] o = new double[3];
        double[] phase = [1, 2.0 / 3, 1.0 / 3];
        for (int i = 0; i < 3; i++)
        {
            double x = h / 360 + phase[i];
            double k = Sat(Math.Abs((x - Math.Floor(x)) * 6 - 3) - 1);
            o[i] = l + (k - 0.5) * (1 - Math.Abs(2 * l - 1)) * s;
        }
        return o;
    }
}
