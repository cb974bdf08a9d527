/*
 * Works in both directions as a logical NOT, and anything that is not exactly true, including null
 * or a non-bool, becomes true.
 */
using System.Globalization;
using System.Windows.Data;

namespace DorbeDor.Converters;

public sealed class InverseBooleanConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        !(value is bool b && b);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        !(value is bool b && b);
}
