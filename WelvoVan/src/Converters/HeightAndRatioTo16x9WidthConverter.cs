/*
 * Turns a height and an active fraction into a 16:9 width, with 50 as the fallback.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace WelvoVan.Converters
{
    /// <summary>16:9 width from a height and an 'active' fraction (0..1).
    /// MultiBinding: [Height, ActiveRatio]</summary>
    public class HeightAndRatioTo16x9WidthConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values != null && values.Length >= 2 && values[0] is double h && values[1] is double r)
            {
                // The ratio is clamped to 0..1 first; for example, height 90 at ratio 0.5 gives 45
                // × 16/9 = 80. A zero result falls back to 50.
                double width = h * System.Math.Clamp(r, 0d, 1d);
                return width > 0d ? width * (16.0 / 9.0) : 50d;
            }
            // Without a usable ratio, a positive height alone gives the full 16:9 width; any other
            // input gives 50.
            if (values != null && values.Length >= 1 && values[0] is double hOnly && hOnly > 0)
                return hOnly * (16.0 / 9.0);
            return 50d;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
