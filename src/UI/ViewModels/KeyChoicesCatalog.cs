/*
 * Holds a fixed list of keyboard keys offered as choices, each pairing a WPF Key value with the
 * label shown to the user. The list is built once and shared by every reader, and its entry order
 * is the order any consumer enumerating it sees.
 */
using System.Windows.Input;

namespace ControllerMapper.UI.ViewModels;

public static class KeyChoicesCatalog
{
    /// <summary>
    /// Key.D0 to Key.D9 are the top-row digit keys, labelled with their digit; 0 follows 9 as it
    /// does on the keyboard.
    /// </summary>
    public static IReadOnlyList<KeyChoice> All { get; } =
    [
        new(Key.E, "E"),
        new(Key.R, "R"),
        new(Key.F, "F"),
        new(Key.Q, "Q"),
        new(Key.G, "G"),
        new(Key.W, "W"),
        new(Key.A, "A"),
        new(Key.S, "S"),
        new(Key.D, "D"),
        new(Key.D1, "1"),
        new(Key.D2, "2"),
        new(Key.D3, "3"),
        new(Key.D4, "4"),
        new(Key.D5, "5"),
        new(Key.D6, "6"),
        new(Key.D7, "7"),
        new(Key.D8, "8"),
        new(Key.D9, "9"),
        new(Key.D0, "0"),
        new(Key.Escape, "Esc"),
        new(Key.Space, "Space"),
        new(Key.Enter, "Enter"),
        new(Key.Tab, "Tab"),
        new(Key.LeftShift, "Left Shift"),
        new(Key.LeftCtrl, "Left Ctrl"),
        new(Key.LeftAlt, "Left Alt"),
        new(Key.Up, "Up Arrow"),
        new(Key.Down, "Down Arrow"),
        new(Key.Left, "Left Arrow"),
        new(Key.Right, "Right Arrow"),
        new(Key.F1, "F1"),
        new(Key.F2, "F2"),
        new(Key.F3, "F3"),
        new(Key.F4, "F4"),
        new(Key.F5, "F5")
    ];
}
