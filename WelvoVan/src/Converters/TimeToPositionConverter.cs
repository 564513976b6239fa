using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WelvoVan.Converters
{
    public class TimeToPositionConverter : IMultiValueConverter
    {
        /// <summary>
        /// Gives a pixel position as seconds times scale, such as 2.5 s at 40 px/s giving 100 px.
        /// Returns 0.0 when the inputs are missing or of the wrong type.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // values[0] = Time (TimeSpan)
            // values[1] = RenderScale (double)

            if (values.Length >= 2 &&
                values[0] is TimeSpan time &&
                values[1] is double renderScale)
            {
                // Convertir tiempo a píxeles: posición = segundos × renderScale
                return time.TotalSeconds * renderScale;
            }

            // Fallback: si es double (segundos), multiplicar por la escala
            if (values.Length >= 2 &&
                values[0] is double timeSeconds &&
                values[1] is double scale)
            {
                // Takes a plain double as seconds, so a value already in pixels would be scaled
                // twice.
                return timeSeconds * scale;
            }

            return 0.0;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Calcula el Margin para un clip basándose en su Offset en el timeline.
    /// </summary>
    public class TimelineOffsetToMarginConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // values[0] = Offset (TimeSpan)
            // values[1] = RenderScale (double)
            // values[2] = PreviousClipEnd (TimeSpan, opcional)

            if (values.Length >= 2 &&
                values[0] is TimeSpan offset &&
                values[1] is double renderScale)
            {
                // A zero, negative or NaN scale fails this test and returns the default margin;
                // the negated form catches NaN, which "renderScale <= 0" would let through.
                if (!(renderScale > 0))
                    return new Thickness(0, 1, 0, 0);

                // Convertir offset a píxeles
                double offsetInPixels = Math.Max(0, offset.TotalSeconds * renderScale);

                // Si tenemos información del clip anterior, limitar el offset
                if (values.Length >= 3 && values[2] is TimeSpan previousEnd && previousEnd > TimeSpan.Zero)
                {
                    // Límite en píxeles: final del clip anterior menos 10px
                    double minOffsetInPixels = Math.Max(0, previousEnd.TotalSeconds * renderScale - 10.0);

                    // El offset no supera ese límite
                    offsetInPixels = Math.Min(offsetInPixels, minOffsetInPixels);
                }

                // The parameter selects which side gets the offset; any other string or a null
                // puts it on the left.
                string? layerType = parameter as string;

                // For this layer type the offset becomes the right margin, though the variable is
                // named topMargin.
                if (layerType != null && layerType.Equals(q.ahb.uoc(), StringComparison.OrdinalIgnoreCase))
                {
                    // Offsets of 2 px or less collapse to 0, so the margin is never negative. For
                    // example, 150 px gives 148.
                    double topMargin = offsetInPixels > 2 ? offsetInPixels - 2 : 0; // -2px para corrección visual
                    return new Thickness(0, 1, topMargin, 0);
                }
                else
                {
                    return new Thickness(offsetInPixels > 2 ? offsetInPixels - 2 : 0, 1, 0, 0); // -2px para corrección visual
                }
            }

            // Default margin keeps the 1 px top gap used by every branch.
            return new Thickness(0, 1, 0, 0);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Converter para determinar el texto mostrado en headers según el crossfade Fade-in del clip
    /// </summary>
    public class CrossfadeTextConverter : IValueConverter, IMultiValueConverter
    {
        /// <summary>
        /// This constant is not used by the checks below, which use an 18 px threshold.
        /// </summary>
        private const double BASE_HEIGHT_FADE = 36.0;
        private const double AUDIO_HEIGHT_FADE = 60.0;

        /// <summary>
        /// A height of 60 px or more picks the AUDIO text, 18 px up to 60 picks BASE, and anything
        /// lower or a non-double picks the default.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Para altura del track: >= 60px = AUDIO, >= 18px = BASE, otro = valor por defecto
            if (value is double trackHeight)
            {
                if (trackHeight >= AUDIO_HEIGHT_FADE) // 60px
                {
                    return q.ahb.acjr(); // Texto específico para altura AUDIO
                }
                else if (trackHeight >= 18.0) // Cualquier altura >= 18 se considera BASE (18px o 36px)
                {
                    return q.ahb.acjs(); // Texto específico para altura BASE
                }
            }
            
            return q.ahb.ujg(); // Valor por defecto cuando no se puede determinar la altura
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        // IMultiValueConverter: values[0] = Duration (TimeSpan) o altura (double), values[1] = RenderScale (double)
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // It stays 0 when no input matches, which falls to the default text.
            double trackHeight = 0;

            // The fade duration becomes a pixel width that is compared against the height
            // thresholds. For example, 0.5 s at 100 px/s gives 50 px, which picks BASE.
            if (values != null && values.Length >= 2 && values[0] is TimeSpan timeSpan && values[1] is double renderScale)
            {
                // Calcular el ancho en píxeles del fade
                trackHeight = timeSpan.TotalSeconds * renderScale;
            }
            else if (values != null && values.Length >= 1 && values[0] is double dblHeight)
            {
                // Si ya está en píxeles, usar directamente
                trackHeight = dblHeight;
            }

            // Determinar el texto según la altura
            if (trackHeight >= 60.0) // AUDIO_HEIGHT_FADE
            {
                return q.ahb.acjr(); // Texto específico para altura AUDIO
            }
            else if (trackHeight >= 18.0) // Cualquier altura >= 18 se considera BASE
            {
                return q.ahb.acjs(); // Texto específico para altura BASE
            }
            
            return q.ahb.ujg();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
