using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WelvoVan.Converters;

/// <summary>
/// Shows the lock button only when locking is enabled, the thumbnail is not hidden,
/// and the clip is at least 8px wide.
/// Multi-bind order: (lockEnabled, thumbHidden, clipWidth)
/// parameter may override min width.
/// </summary>
public sealed class LockAndPpsVisibilityConverter : IMultiValueConverter
{
    /// <summary>
    /// Reads values in order, advancing only when a bool or int flag matches; missing flags default
    /// to enabled and not hidden.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        bool lockEnabled = true;
        bool thumbHidden = false;
        double clipWidth = 0d;
        int r = 0;

        if (values.Length > 0 && values[0] is bool le)
        {
            lockEnabled = le;
            r++;
        }
        else if (values.Length > 0 && values[0] is int il)
        {
            lockEnabled = il != 0;
            r++;
        }

        if (values.Length > r && values[r] is bool tb)
        {
            thumbHidden = tb;
            r++;
        }
        else if (values.Length > r && values[r] is int it)
        {
            thumbHidden = it != 0;
            r++;
        }

        if (values.Length > r && values[r] is double cw)
        {
            clipWidth = cw;
        }
        else if (values.Length == 1 && values[0] is double cw1)
        {
            clipWidth = cw1;
        }

        // A parameter that does not parse, or is not a string, leaves the 8 px minimum.
        double minPx = parameter is string ps && double.TryParse(ps, out var v) ? v : 8d;

        return (lockEnabled && !thumbHidden && clipWidth >= minPx)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
