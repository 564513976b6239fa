/*
 * Picks black or white as a foreground for a colour string, based on how light that colour is.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace WelvoVan.Converters
{
    public class ColorHexToContrastBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string hex && !string.IsNullOrWhiteSpace(hex))
            {
                try
                {
                    // The weighted channel sum is scaled to 0..1; for example, pure yellow
                    // (255,255,0) gives 0.886, so black, and pure blue gives 0.114, so white.
                    var color = (Color)ColorConverter.ConvertFromString(hex);
                    // Perceived luminance formula
                    var luminance = (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255.0;
                    return luminance > 0.55 ? Brushes.Black : Brushes.White;
                }
                catch { }
            }

            // Strings that fail to parse land in the empty catch and, like empty or non-string
            // input, get white.
            return Brushes.White;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
