using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ControllerMapper.UI.Controls;

/// <summary>Hides an element while the bound value is null; parameter "Invert" flips it.</summary>
public sealed class NullToCollapsedConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var isNull = value is null;
        var invert = parameter as string == "Invert";
        // Collapsed when the value is null, or, with "Invert", when it is not null; any other
        // parameter means no inversion.
        return isNull != invert ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
