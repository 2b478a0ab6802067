/*
 * Formats decimal or double values as whole-number money text with a leading "$", always using
 * Argentine Spanish grouping (12500 becomes "$12.500"); any other value shows "$0", and converting
 * back is unsupported.
 */
using System.Globalization;
using System.Windows.Data;

namespace CalveLia.Converters;

public class MoneyConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is decimal d) return "$" + d.ToString("N0", new CultureInfo("es-AR"));
        if (value is double dbl) return "$" + dbl.ToString("N0", new CultureInfo("es-AR"));
        return "$0";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
