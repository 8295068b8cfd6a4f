/*
 * Sorts MappingOutputKind values into predicates and fixed, ordered option lists for buttons and
 * overlay-layer buttons. The layer list is built from the button list once, when the class is
 * first initialized.
 */
using System.Collections.Generic;
using System.Linq;

namespace ControllerMapper.Mapping;

public static class MappingOutputKinds
{
    public static bool IsShortcut(this MappingOutputKind kind)
        => kind is MappingOutputKind.NextProfile or MappingOutputKind.PreviousProfile
            or MappingOutputKind.ToggleCrosshair;

    /// <summary>
    /// Returns false for Disabled, Inherit, RadialMenu and the three shortcut kinds; Keyboard or
    /// Macro, for example, return true.
    /// </summary>
    public static bool SupportsBehavior(this MappingOutputKind kind)
        => kind is not (MappingOutputKind.Disabled or MappingOutputKind.Inherit
            or MappingOutputKind.RadialMenu)
           && !IsShortcut(kind);

    /// <summary>
    /// Static initializers run in textual order, so this must stay above ForLayerButtons, which
    /// reads it; moved below, Concat would receive null.
    /// </summary>
    public static IReadOnlyList<MappingOutputKind> ForButtons { get; } = new[]
    {
        MappingOutputKind.Disabled,
        MappingOutputKind.Keyboard,
        MappingOutputKind.LeftMouseButton,
        MappingOutputKind.RightMouseButton,
        MappingOutputKind.MiddleMouseButton,
        MappingOutputKind.XButton1,
        MappingOutputKind.XButton2,
        MappingOutputKind.WheelUp,
        MappingOutputKind.WheelDown,
        MappingOutputKind.Macro,
        MappingOutputKind.RadialMenu,
        MappingOutputKind.ControllerButton,
        MappingOutputKind.ControllerAxis,
        MappingOutputKind.NextProfile,
        MappingOutputKind.PreviousProfile,
        MappingOutputKind.ToggleCrosshair,
    };

    /// <summary>Outputs a button can attach to an overlay layer.</summary>
    public static IReadOnlyList<MappingOutputKind> ForLayerButtons { get; } =
        new[] { MappingOutputKind.Inherit }
            .Concat(ForButtons)
            .ToArray();

    /// <summary>
    /// True only for the two kinds that emulate controller input.
    /// </summary>
    public static bool IsPadOutput(this MappingOutputKind kind)
        => kind is MappingOutputKind.ControllerButton or MappingOutputKind.ControllerAxis;
}
