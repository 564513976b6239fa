/*
 * Negates a bool in both directions; values that are not bools, including null, give false either
 * way.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace WelvoVan.Converters;

public class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is bool b ? !b : false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is bool b ? !b : false;
    }
}
