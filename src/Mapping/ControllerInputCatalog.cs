/*
 * Holds the fixed list of controller buttons that can be mapped, wraps each in a choice object,
 * checks whether a button is on the list, and builds the label shown for each button. Choices is
 * derived from Buttons, so both share one order.
 */
using System.Collections.Generic;
using System.Linq;
using ControllerMapper.Input;
using ControllerMapper.Localization;

namespace ControllerMapper.Mapping;

public static class ControllerInputCatalog
{
    /// <summary>
    /// The order here sets the order of Choices, and any button left out fails IsMappableButton.
    /// </summary>
    public static IReadOnlyList<ControllerButtons> Buttons { get; } =
    [
        ControllerButtons.A,
        ControllerButtons.B,
        ControllerButtons.X,
        ControllerButtons.Y,
        ControllerButtons.LeftBumper,
        ControllerButtons.RightBumper,
        ControllerButtons.LeftStick,
        ControllerButtons.RightStick,
        ControllerButtons.DPadUp,
        ControllerButtons.DPadDown,
        ControllerButtons.DPadLeft,
        ControllerButtons.DPadRight,
        ControllerButtons.Menu,
        ControllerButtons.View,
        ControllerButtons.Guide
    ];

    /// <summary>
    /// Static initializers run in source order, so Buttons must stay above this one or Select would
    /// receive null.
    /// </summary>
    public static IReadOnlyList<ControllerInputChoice> Choices { get; } = Buttons
        .Select(button => new ControllerInputChoice(button))
        .ToArray();

    /// <summary>
    /// A linear scan over the list.
    /// </summary>
    public static bool IsMappableButton(ControllerButtons button) => Buttons.Contains(button);

    /// <summary>
    /// A, B, X and Y fall to the default and show their enum name, e.g. "A". The bumpers get fixed
    /// abbreviations that are not localized.
    /// </summary>
    public static string DisplayName(ControllerButtons button) => button switch
    {
        ControllerButtons.LeftBumper => "LB",
        ControllerButtons.RightBumper => "RB",
        ControllerButtons.LeftStick => Localizer.T("Input.LeftStickClick"),
        ControllerButtons.RightStick => Localizer.T("Input.RightStickClick"),
        ControllerButtons.DPadUp => Localizer.T("Input.DPadUp"),
        ControllerButtons.DPadDown => Localizer.T("Input.DPadDown"),
        ControllerButtons.DPadLeft => Localizer.T("Input.DPadLeft"),
        ControllerButtons.DPadRight => Localizer.T("Input.DPadRight"),
        ControllerButtons.Menu => Localizer.T("Input.Menu"),
        ControllerButtons.View => Localizer.T("Input.View"),
        ControllerButtons.Guide => Localizer.T("Input.Guide"),
        _ => button.ToString()
    };
}
