/*
 * Shows content when the value is non-null and non-empty, and Invert swaps the result.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WelvoVan.Converters;

public class NullToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Empty strings count as null but whitespace-only strings do not, so " " is Visible
        // without Invert.
        bool isNull = value == null || (value is string s && string.IsNullOrEmpty(s));
        
        bool bValue = !isNull;
        if (Invert)
            bValue = isNull;

        return bValue ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
