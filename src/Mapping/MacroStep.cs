using System.Windows.Input;
using ControllerMapper.Input;
using ControllerMapper.Localization;
using MouseButton = ControllerMapper.Mouse.MouseButton;

namespace ControllerMapper.Mapping;

/// <summary>
/// Um passo de uma macro: uma tecla, uma ação do mouse, um giro da roda ou uma espera.
/// A espera tem limite, para que uma macro sempre termine.
/// </summary>
public readonly record struct MacroStep(
    MacroStepKind Kind,
    Key Key = Key.None,
    MouseButton Mouse = MouseButton.Left,
    int Milliseconds = 0)
{
    /// <summary>Espera máxima de um passo; uma macro precisa terminar.</summary>
    public const int MaxWaitMilliseconds = 10_000;

    /// <summary>
    /// A key step needs a defined key other than None, and a mouse step needs a defined button. A
    /// wait must be 1 to MaxWaitMilliseconds, so 0 or 10,001 fails. Wheel steps ignore the other
    /// fields and pass whenever Kind itself is defined.
    /// </summary>
    public bool IsValid => Kind switch
    {
        MacroStepKind.KeyTap or MacroStepKind.KeyDown or MacroStepKind.KeyUp =>
            Key != Key.None && Enum.IsDefined(Key),
        MacroStepKind.MouseClick or MacroStepKind.MouseDown or MacroStepKind.MouseUp =>
            Enum.IsDefined(Mouse),
        MacroStepKind.Wait => Milliseconds > 0 && Milliseconds <= MaxWaitMilliseconds,
        _ => Enum.IsDefined(Kind),
    };

    /// <summary>O passo como a lista de macros o mostra.</summary>
    public string DisplayName => Kind switch
    {
        MacroStepKind.KeyTap => Localizer.F("Macro.Step.KeyTap", KeyText(Key)),
        MacroStepKind.KeyDown => Localizer.F("Macro.Step.KeyDown", KeyText(Key)),
        MacroStepKind.KeyUp => Localizer.F("Macro.Step.KeyUp", KeyText(Key)),
        MacroStepKind.MouseClick => Localizer.F("Macro.Step.MouseClick", MouseText(Mouse)),
        MacroStepKind.MouseDown => Localizer.F("Macro.Step.MouseDown", MouseText(Mouse)),
        MacroStepKind.MouseUp => Localizer.F("Macro.Step.MouseUp", MouseText(Mouse)),
        MacroStepKind.WheelUp => Localizer.T("Macro.Step.WheelUp"),
        MacroStepKind.WheelDown => Localizer.T("Macro.Step.WheelDown"),
        MacroStepKind.Wait => Localizer.F("Macro.Step.Wait", Milliseconds),
        _ => Kind.ToString(),
    };

    /// <summary>Tecla como a saída de mapeamento a chamaria, para não duplicar o mapa de teclas.</summary>
    private static string KeyText(Key key) => new MappingOutput(
        MappingOutputKind.Keyboard, key, ControllerButtons.None, ModifierKeys.None).KeyLabel;

    /// <summary>
    /// Any button not listed falls back to the left-button label, including Left and undefined
    /// values, so every value maps to some localization key.
    /// </summary>
    public static string MouseText(MouseButton button) => Localizer.T(button switch
    {
        MouseButton.Right => "Macro.Mouse.Right",
        MouseButton.Middle => "Macro.Mouse.Middle",
        MouseButton.XButton1 => "Macro.Mouse.X1",
        MouseButton.XButton2 => "Macro.Mouse.X2",
        _ => "Macro.Mouse.Left",
    });
}
