namespace ControllerMapper.Input;

/// <summary>
/// The pad's buttons, one bit each. The names are stored in profiles and recipes, so a button has
/// exactly one name; the values fit an int because the mapper publishes them through Volatile.
/// </summary>
[Flags]
public enum ControllerButtons
{
    None = 0,
    A = 1 << 0,
    B = 1 << 1,
    X = 1 << 2,
    Y = 1 << 3,
    LeftBumper = 1 << 4,
    RightBumper = 1 << 5,
    LeftStick = 1 << 6,
    RightStick = 1 << 7,
    DPadUp = 1 << 8,
    DPadDown = 1 << 9,
    DPadLeft = 1 << 10,
    DPadRight = 1 << 11,
    Menu = 1 << 12,
    View = 1 << 13,
    Guide = 1 << 14,
}
