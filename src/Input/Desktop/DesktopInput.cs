using System.Text.Json.Serialization;
using System.Windows.Input;
using ControllerMapper.Localization;
using ControllerMapper.Mapping;
using MouseButton = ControllerMapper.Mouse.MouseButton;

namespace ControllerMapper.Input.Desktop;

/// <summary>
/// One keyboard or mouse input seen on the desktop. Only the fields its <see cref="Kind"/> uses
/// matter; <see cref="Canonical"/> clears the others so that two captures of the same input
/// compare equal. The default value (a key input without a key) is not valid.
/// </summary>
/// <param name="Kind">Whether this is a key, a mouse button or a wheel notch.</param>
/// <param name="Key">The key of a <see cref="DesktopInputKind.Key"/> input.</param>
/// <param name="Button">The button of a <see cref="DesktopInputKind.MouseButton"/> input.</param>
public readonly record struct DesktopInput(DesktopInputKind Kind, Key Key, MouseButton Button)
{
    /// <summary>A keyboard key.</summary>
    public static DesktopInput ForKey(Key key) => new(DesktopInputKind.Key, key, MouseButton.Left);

    /// <summary>A mouse button.</summary>
    public static DesktopInput ForMouse(MouseButton button) => new(DesktopInputKind.MouseButton, Key.None, button);

    /// <summary>The same input with the fields its kind does not use reset.</summary>
    [JsonIgnore]
    public DesktopInput Canonical => Kind switch
    {
        DesktopInputKind.Key => this with { Button = MouseButton.Left },
        DesktopInputKind.MouseButton => this with { Key = Key.None },
        _ => this with { Key = Key.None, Button = MouseButton.Left },
    };

    /// <summary>A key input needs a defined key other than None, a mouse input a defined button.</summary>
    [JsonIgnore]
    public bool IsValid => Kind switch
    {
        DesktopInputKind.Key => Key != Key.None && Enum.IsDefined(Key),
        DesktopInputKind.MouseButton => Enum.IsDefined(Button),
        _ => Enum.IsDefined(Kind),
    };

    /// <summary>True for a wheel notch, which has no release of its own.</summary>
    [JsonIgnore]
    public bool IsWheel => Kind is DesktopInputKind.MouseWheelUp or DesktopInputKind.MouseWheelDown;

    /// <summary>True for mouse buttons and the wheel, which the mouse hook reports.</summary>
    [JsonIgnore]
    public bool IsMouse => Kind != DesktopInputKind.Key;

    /// <summary>The input as the lists show it, in the current language.</summary>
    [JsonIgnore]
    public string DisplayName => Kind switch
    {
        DesktopInputKind.Key => MappingOutput.KeyDisplayName(Key),
        DesktopInputKind.MouseButton => MacroStep.MouseText(Button),
        DesktopInputKind.MouseWheelUp => Localizer.T("Macro.Step.WheelUp"),
        _ => Localizer.T("Macro.Step.WheelDown"),
    };
}
