using System.Globalization;
using System.Windows.Data;
using ControllerMapper.Localization;
using ControllerMapper.Mapping;
using ControllerMapper.Mouse;
using ControllerMapper.UI.ViewModels;

namespace ControllerMapper.UI.Controls;

/// <summary>
/// Localizes a label bound to a stored key in the first bound value.
/// Unmatched values fall back to plain text, which keeps sample or hand-typed data displayable.
/// </summary>
public sealed class LocalizedTextConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // With no bound values the result is an empty string.
        var key = values.Length > 0 ? values[0] : null;
        // The parameter "Category" only applies to string values; other strings fall through to
        // plain text.
        return key switch
        {
            string raw when parameter as string == "Category" => RecipeCategoryText.Display(raw),
            MappingOutputKind kind => OutputKindDisplayConverter.Text(kind),
            MacroStepKind kind => Localizer.T($"Macro.Kind.{kind}"),
            MouseButton button => MacroStep.MouseText(button),
            ILocalizedItem item => item.DisplayText,
            null => string.Empty,
            _ => key.ToString() ?? string.Empty,
        };
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
