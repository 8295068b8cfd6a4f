using System.Windows.Input;

namespace ControllerMapper.Mapping;

/// <summary>
/// A stick driving four keys: a direction is pressed while its axis reaches
/// <paramref name="Deadzone"/>, so a diagonal presses two keys.
/// </summary>
public readonly record struct StickKeyboardMapping(
    bool IsEnabled,
    float Deadzone,
    Key UpKey,
    Key DownKey,
    Key LeftKey,
    Key RightKey)
{
    /// <summary>The left stick's start: WASD, on.</summary>
    public static StickKeyboardMapping Default { get; } =
        new(true, 0.35f, Key.W, Key.S, Key.A, Key.D);

    /// <summary>The right stick's start: the arrow keys, off, because the right stick starts on the mouse.</summary>
    public static StickKeyboardMapping RightStickDefault { get; } =
        new(false, 0.35f, Key.Up, Key.Down, Key.Left, Key.Right);

    /// <summary>
    /// Clamps the dead zone to 0.05..0.95 (a non-finite one takes the default), so a direction can
    /// always be reached and a resting stick presses nothing; undefined keys become None.
    /// </summary>
    public StickKeyboardMapping Normalized() => this with
    {
        Deadzone = float.IsFinite(Deadzone) ? Math.Clamp(Deadzone, 0.05f, 0.95f) : Default.Deadzone,
        UpKey = Enum.IsDefined(UpKey) ? UpKey : Key.None,
        DownKey = Enum.IsDefined(DownKey) ? DownKey : Key.None,
        LeftKey = Enum.IsDefined(LeftKey) ? LeftKey : Key.None,
        RightKey = Enum.IsDefined(RightKey) ? RightKey : Key.None,
    };
}
