/*
 * Chooses a blur effect for a filter name by comparing the name with strings returned from q.ahb.
 */
using System;
using System.Windows.Data;

namespace WelvoVan.Converters;

public class LayerFilterToEffectConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        string? name = value as string;
        if (name != null)
        {
            // One name gets a radius-16 blur and two others get a radius-1 blur, both biased
            // toward performance; non-strings and any other name return null, so no effect
            // applies.
            if (name == q.ahb.xiq())
                return new System.Windows.Media.Effects.BlurEffect { Radius = 16, RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance };
            if (name == q.ahb.xil() || name == q.ahb.xin())
                return new System.Windows.Media.Effects.BlurEffect { Radius = 1, RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance };
        }

        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
