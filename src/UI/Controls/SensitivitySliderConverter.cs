using System.Globalization;
using System;
using System.Windows.Data;


namespace ControllerMapper.UI.Controls;

// Maps the profile's raw mouse rate to a square-root slider position (0–100) and back,
// rounding the converted value to a tidy step: 5 below 1000, 50 at 1000 and above.

public sealed class SensitivitySliderConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Rates at or above 20000 pin the slider at 100; a rate of 5000 gives sqrt(0.25)*100 = 50.
        var ratio = System.Math.Clamp(System.Convert.ToDouble(value, CultureInfo.InvariantCulture) / 20000d, 0, 1);
        return System.Math.Sqrt(ratio) * 100d;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var slider = System.Math.Clamp(
            System.Convert.ToDouble(value, CultureInfo.InvariantCulture) / 100d,
            0,
            1);
        // The square gives finer control at low rates, e.g. slider 50 gives 0.25*20000 = 5000.
        var rate = slider * slider * 20000d;
        // Rounds to a step of 5 below 1000 and 50 from 1000 up, so rate 987.3 becomes 985 and 1234
        // becomes 1250.
        var step = rate < 1000 ? 5d : 50d;
        return System.Math.Round(rate / step) * step;
    }
}
