using System;
using System.Globalization;
using System.Windows.Data;

namespace QuabeTo.UI.Converters;

/// <summary>
/// Converts int ↔ bool for radio-button-style bindings.
/// The converter parameter is the int value to match (as string).
/// </summary>
public sealed class IntToBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is int i && parameter is string s && int.TryParse(s, out var p))
            return i == p;
        return false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool b && b && parameter is string s && int.TryParse(s, out var p))
            return p;
        return Binding.DoNothing;
    }
}
