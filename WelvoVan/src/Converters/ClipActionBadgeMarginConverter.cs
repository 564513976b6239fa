/*
 * Computes a right margin for the action badge from an overlap edge flag, a clip duration and a
 * pixel scale, all supplied by a multi-binding.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using WelvoVan.Models;

namespace WelvoVan.Converters;

/// <summary>
/// Shifts the effect-action badge so its anchored right edge sits at the visually inset duration end.
/// </summary>
public sealed class ClipActionBadgeMarginConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length < 3)
            return new Thickness(0);

        if (values[0] is not OverlapEdge edge)
            return new Thickness(0);

        if (values[1] is not TimeSpan duration)
            return new Thickness(0);

        if (values[2] is not double pixelsPerSecond)
            return new Thickness(0);

        // Only edges that carry the End flag get a margin; missing, wrongly typed or non-positive
        // inputs give a zero thickness.
        if ((edge & OverlapEdge.End) == 0 || duration <= TimeSpan.Zero || pixelsPerSecond <= 0)
            return new Thickness(0);

        var durationWidth = duration.TotalSeconds * pixelsPerSecond;
        // The right margin equals the duration in pixels; for example, 1.5s at 100 px/s gives 150.
        return new Thickness(0, 0, Math.Max(0, durationWidth), 0);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
