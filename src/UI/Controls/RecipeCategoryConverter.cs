/*
 * Shows recipe category strings as display text through RecipeCategoryText.Display. A non-string
 * value reaches Display as null, and writing back is unsupported.
 */
using System.Globalization;
using System;
using ControllerMapper.UI.ViewModels;
using System.Windows.Data;


namespace ControllerMapper.UI.Controls;

public sealed class RecipeCategoryConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter,
        CultureInfo culture)
    {
        return RecipeCategoryText.Display(value as string);
    }

    public object ConvertBack(object value, Type targetType,
        object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
