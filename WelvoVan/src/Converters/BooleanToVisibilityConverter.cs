/*
 * Maps a bool to Visible or Collapsed and back, with Invert flipping both directions.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WelvoVan.Converters;

public class BooleanToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Anything that is not a bool, including null, counts as false, so it yields Collapsed
        // unless Invert is set.
        bool bValue = value is bool b && b;
        if (Invert)
            bValue = !bValue;
            
        return bValue ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is Visibility v)
        {
            bool bValue = v == Visibility.Visible;
            return Invert ? !bValue : bValue;
        }
        // Input that is not a Visibility converts back to false, whatever Invert is.
        return false;
    }
}
