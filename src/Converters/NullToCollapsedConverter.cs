/*
 * Hides an element by collapsing it when the bound value is null and shows it otherwise;
 * ConvertBack throws, so it suits one-way bindings only.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DorbeDor.Converters;

public sealed class NullToCollapsedConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is null ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
