/*
 * Turns a MappingOutputKind into localized display text for WPF bindings. Convert delegates to the
 * public static Text method, so code can get the same label without a binding. ConvertBack is
 * unsupported, so the converter only works for one-way display.
 */
using System.Globalization;
using System;
using ControllerMapper.Localization;
using ControllerMapper.Mapping;
using System.Windows.Data;


namespace ControllerMapper.UI.Controls;

public sealed class OutputKindDisplayConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Text(value);
    }

    public static string Text(object value)
    {
        // Each listed kind maps to its own localization key. An enum value without an arm falls
        // back to its enum name, a non-enum value to its own ToString, and null to an empty
        // string.
        return value is MappingOutputKind outputKind
            ? outputKind switch
            {
                MappingOutputKind.Disabled => Localizer.T("OutputKind.None"),
                MappingOutputKind.Keyboard => Localizer.T("OutputKind.Keyboard"),
                MappingOutputKind.LeftMouseButton => Localizer.T("OutputKind.MouseLeft"),
                MappingOutputKind.RightMouseButton => Localizer.T("OutputKind.MouseRight"),
                MappingOutputKind.MiddleMouseButton => Localizer.T("OutputKind.MouseMiddle"),
                MappingOutputKind.XButton1 => Localizer.T("OutputKind.MouseX1"),
                MappingOutputKind.XButton2 => Localizer.T("OutputKind.MouseX2"),
                MappingOutputKind.ControllerButton => Localizer.T("OutputKind.PadButton"),
                MappingOutputKind.ControllerAxis => Localizer.T("OutputKind.PadAxis"),
                MappingOutputKind.NextProfile => Localizer.T("OutputKind.NextProfile"),
                MappingOutputKind.PreviousProfile => Localizer.T("OutputKind.PreviousProfile"),
                MappingOutputKind.ToggleCrosshair => Localizer.T("OutputKind.ToggleCrosshair"),
                MappingOutputKind.RadialMenu => Localizer.T("OutputKind.RadialMenu"),
                MappingOutputKind.Inherit => Localizer.T("OutputKind.Inherit"),
                MappingOutputKind.WheelUp => Localizer.T("OutputKind.WheelUp"),
                MappingOutputKind.WheelDown => Localizer.T("OutputKind.WheelDown"),
                MappingOutputKind.Macro => Localizer.T("OutputKind.Macro"),
                _ => outputKind.ToString()
            }
            : value?.ToString() ?? string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Runs only when a binding pushes a value back to its source, so any such binding fails
        // here.
        throw new NotSupportedException();
    }
}
