/*
 * Shows an indicator when opacity is below 0.995, either from a single binding or from a
 * multi-binding that also checks a visibility flag.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WelvoVan.Converters
{
    public class OpacityNotFullVisibilityConverter : IValueConverter, IMultiValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Input that is not a double gives Collapsed, and the 0.995 cutoff treats near-full
            // values such as 0.999 as full.
            if (value is double opacity)
                return opacity < 0.995 ? Visibility.Visible : Visibility.Collapsed;
            return Visibility.Collapsed;
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The defaults are visible and full opacity, so a missing opacity value yields
            // Collapsed.
            bool isVisible = true;
            double opacity = 1.0;

            // values[0] = IsVisible (bool)
            // values[1] = Opacity (double)
            // parameter = optional threshold (ignored; uses 0.995 internally)
            if (values.Length > 0 && values[0] is bool visible)
                isVisible = visible;
            // A one-element binding may pass the opacity alone at index 0; with two or more
            // values, index 1 must be a double, or the opacity stays 1.
            if (values.Length > 1 && values[1] is double gOp)
                opacity = gOp;
            else if (values.Length == 1 && values[0] is double singleOp)
                opacity = singleOp;

            // A false flag hides the indicator whatever the opacity is.
            if (!isVisible) return Visibility.Collapsed;

            return opacity < 0.995 ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
