/*
 * Shows content when a value is zero, null or empty, and Invert swaps the result.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WelvoVan.Converters;

public class ZeroToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only int, long, double, string and null are tested; any other type, such as a float 0 or
        // a decimal 0, counts as non-zero.
        bool isZero = false;
        if (value == null)
            isZero = true;
        else if (value is int i)
            isZero = i == 0;
        else if (value is long l)
            isZero = l == 0;
        else if (value is double d)
            isZero = d == 0;
        else if (value is string s)
            isZero = string.IsNullOrEmpty(s); // for strings, treat empty as "zero"

        // Without Invert, zero is Visible and any other value is Collapsed; for example, a count
        // of 3 gives Collapsed.
        bool bValue = Invert ? !isZero : isZero;
            
        return bValue ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
