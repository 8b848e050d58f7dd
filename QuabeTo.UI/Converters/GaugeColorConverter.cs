/*
 * Maps a percentage to a gauge brush: 80 and above is red, 60 up to 80 is amber, and anything
 * lower is cool blue. Each brush comes from application resources, with a fixed RGB colour used
 * when no matching brush is found.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace QuabeTo.UI.Converters;

public sealed class GaugeColorConverter : IValueConverter
{
    private static SolidColorBrush Resolve(string key, byte r, byte g, byte b)
    {
        return Application.Current?.TryFindResource(key) as SolidColorBrush
            ?? new SolidColorBrush(Color.FromRgb(r, g, b));
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed double matches here, so null or any other type, including a boxed int,
        // becomes 0 and gets the cool brush.
        var pct = value as double? ?? 0;
        return pct switch
        {
            >= 80 => Resolve("BrushAccentRed", 190, 88, 94),
            >= 60 => Resolve("BrushAccentAmber", 214, 131, 115),
            _ => Resolve("BrushGaugeValueCool", 76, 174, 255)
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
