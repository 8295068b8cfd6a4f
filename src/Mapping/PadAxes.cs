using System.Collections.Generic;
using System.Linq;
using ControllerMapper.Localization;

namespace ControllerMapper.Mapping;

/// <summary>
/// Classifies the pad axes a gesture/shift layer can "hold": the stick directions and
/// the triggers.
/// </summary>
public static class PadAxes
{
    /// <summary>
    /// Union of the four left-stick direction flags, usable as a mask to test or clear any held
    /// left-stick direction at once.
    /// </summary>
    public const PadAxis LeftStick = PadAxis.LeftStickUp | PadAxis.LeftStickDown
                                    | PadAxis.LeftStickLeft | PadAxis.LeftStickRight;
    public const PadAxis RightStick = PadAxis.RightStickUp | PadAxis.RightStickDown
                                     | PadAxis.RightStickLeft | PadAxis.RightStickRight;

    /// <summary>True for exactly one built-in single-value hold target (one stick direction
    /// or one trigger).</summary>
    public static bool IsSingle(PadAxis axis) =>
        axis != PadAxis.None && (axis & (axis - 1)) == 0 && Choices.Any(c => c.Axis == axis);

    /// <summary>Localised display name of one built-in single-value hold target.</summary>
    public static string DisplayName(PadAxis axis)
    {
        // Falls back to the enum name when the axis is not a built-in choice, so composite or
        // unknown values still display.
        PadAxisChoice? choice = Choices.FirstOrDefault(c => c.Axis == axis);
        return choice is null ? axis.ToString() : Localizer.T(choice.Key);
    }

    /// <summary>Every built-in single-value hold target: the four directions of both
    /// sticks and the two triggers.</summary>
    public static IReadOnlyList<PadAxisChoice> Choices { get; } =
    [
        new(PadAxis.LeftStickUp, "PadAxis.LeftStickUp"),
        new(PadAxis.LeftStickDown, "PadAxis.LeftStickDown"),
        new(PadAxis.LeftStickLeft, "PadAxis.LeftStickLeft"),
        new(PadAxis.LeftStickRight, "PadAxis.LeftStickRight"),
        new(PadAxis.RightStickUp, "PadAxis.RightStickUp"),
        new(PadAxis.RightStickDown, "PadAxis.RightStickDown"),
        new(PadAxis.RightStickLeft, "PadAxis.RightStickLeft"),
        new(PadAxis.RightStickRight, "PadAxis.RightStickRight"),
        new(PadAxis.LeftTrigger, "PadAxis.LeftTrigger"),
        new(PadAxis.RightTrigger, "PadAxis.RightTrigger"),
    ];

    /// <summary>
    /// The (x, y) a stick's four held direction axes produce (±1 per held direction,
    /// normalized to the unit-length vector on a diagonal).
    /// </summary>
    public static (float X, float Y) Stick(PadAxis held, PadAxis up, PadAxis down,
        PadAxis left, PadAxis right)
    {
        // Holding both opposite directions cancels to 0 on that axis rather than favouring either.
        float x = ((held & right) != 0 ? 1f : 0f) - ((held & left) != 0 ? 1f : 0f);
        float y = ((held & up) != 0 ? 1f : 0f) - ((held & down) != 0 ? 1f : 0f);
        // A single held direction or opposing pairs stay at ±1 or 0; only a true diagonal is
        // scaled, e.g. up+right gives (0.707, 0.707).
        if (x != 0f && y != 0f)
        {
            // Two diagonal directions each contribute 1 → magnitude √2; normalize back to 1
            // so any consumer can rely on the unit-length full-range vector.
            x *= 0.70710677f;
            y *= 0.70710677f;
        }
        return (x, y);
    }
}
