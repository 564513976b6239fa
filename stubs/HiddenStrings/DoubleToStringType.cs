// Stand-in for the hidden string helpers double.ToStringType() / double.doubleToStringType() of
// the converters (decision 1 of the project notes). The real helpers hide their text behind a
// number; nothing here decodes it. Each hands back its hidden form (the number) unchanged.
using System.Globalization;

namespace WelvoVan.Converters;

internal static class DoubleToStringTypeExtensions
{
    public static string ToStringType(this double key) => key.ToString(CultureInfo.InvariantCulture);
    public static string doubleToStringType(this double key) => key.ToString(CultureInfo.InvariantCulture);
}
