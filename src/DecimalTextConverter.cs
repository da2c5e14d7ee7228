/*
 * WPF binding converter between numbers and text. Decimals and doubles display with at most four
 * decimals in the invariant culture, and typed text parses back to a decimal, with blank input
 * becoming 0.
 */
using System.Globalization;
using System.Windows.Data;

namespace Smart.Production.Wpf;

public sealed class DecimalTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value switch
        {
            decimal decimalValue => decimalValue.ToString("0.####", CultureInfo.InvariantCulture),
            double doubleValue => doubleValue.ToString("0.####", CultureInfo.InvariantCulture),
            null => string.Empty,
            _ => value.ToString() ?? string.Empty
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var text = (value as string)?.Trim() ?? string.Empty;
        if (text.Length == 0)
        {
            return 0m;
        }

        // A comma becomes a dot, so both "1,5" and "1.5" parse as 1.5 under the invariant culture.
        text = text.Replace(',', '.');
        // Unparsable text returns Binding.DoNothing, so the bound source keeps its previous value.
        return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var decimalValue)
            ? decimalValue
            : Binding.DoNothing;
    }
}
