using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace WelvoVan.Converters;

/// <summary>
/// Slip-intro end-of-clip indicator: a wave whose frequency scales with speed — at 200% the
/// peaks sit twice as close together over the same clip length.
/// </summary>
public sealed class SpeedToSpringPathConverter : IMultiValueConverter
{
    // values: [0] intro duration, [1] pixelsPerSecond, [2] speed multiplier, [3] card height,
    //         optional [4] zoom fraction (0..1], [5] explicit spring period in pixels (when >0).
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Draws a wave across the intro width whose half-cycle shrinks as speed grows; any missing
        // input yields empty geometry.
        if (values.Length < 4)
            return System.Windows.Media.Geometry.Empty;

        if (values[0] is not TimeSpan intrTime || values[1] is not double pxPerSec
            || values[2] is not double speed || values[3] is not double cardHeight)
            return System.Windows.Media.Geometry.Empty;

        // Zoom outside (0, 1] is ignored here and treated as 1.
        double zoom = values.Length >= 5 && values[4] is double z && z > 0 && z <= 1.0 ? z : 1.0;
        double effectiveHeight = cardHeight * zoom;

        // Cards 8 px or shorter after zoom have no room for the wave.
        if (pxPerSec <= 0 || effectiveHeight <= 8 || intrTime.TotalSeconds <= 0)
            return System.Windows.Media.Geometry.Empty;

        // Reverse speeds use their magnitude, and speeds near zero are floored at 0.1 to keep the
        // period finite.
        double effSpeed = Math.Max(0.1, Math.Abs(speed));

        // A value above 1 in slot 4 is taken as the period when no explicit period is given.
        double period = values.Length >= 6 && values[5] is double per && per > 0
            ? per
            : (values.Length >= 5 && values[4] is double z2 && z2 > 1.0 ? z2 : 0d);

        double totalWidth = Math.Max(4.0, intrTime.TotalSeconds * pxPerSec);
        double centerY = effectiveHeight / 2.0; // vertical center of the card strip

        // normal speed: nothing to indicate
        if (Math.Abs(effSpeed - 1.0) < 0.01)
            return System.Windows.Media.Geometry.Empty;

        // the visible zigzag is denser at higher speed
        double halfCyc = Math.Clamp((period > 0 ? period : 24.0) / effSpeed, 4.0, 160.0) / 2.0;
        // Amplitude is 12% of the height, held between 3.5 and 6.5 px.
        double h = Math.Clamp(effectiveHeight * 0.12, 3.5, 6.5);

        var geo = new StreamGeometry();

        using (StreamGeometryContext ctx = geo.Open())
        {
            ctx.BeginFigure(new Point(0, centerY), false, false);
            double t = 0;
            bool topC = true;
            while (t < totalWidth)
            {
                // The last half-cycle is cut short so the path ends exactly at totalWidth.
                double nt = Math.Min(t + halfCyc, totalWidth);
                double len = nt - t;
                double y = topC ? centerY - h : centerY + h;
                var c1 = new Point(t + len * 0.28, y);
                var c2 = new Point(t + len * 0.72, y);
                var end = new Point(nt, centerY);
                ctx.BezierTo(c1, c2, end, isStroked: true, isSmoothJoin: true);
                t = nt;
                topC = !topC;
            }
        }

        geo.Freeze();
        return geo;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
