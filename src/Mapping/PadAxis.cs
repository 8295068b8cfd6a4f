namespace ControllerMapper.Mapping;

/// <summary>
/// A virtual pad stick direction or trigger, one bit each, so held axes combine into a mask.
/// None is the zero value.
/// </summary>
[Flags]
public enum PadAxis
{
    None = 0,
    LeftStickUp = 1 << 0,
    LeftStickDown = 1 << 1,
    LeftStickLeft = 1 << 2,
    LeftStickRight = 1 << 3,
    RightStickUp = 1 << 4,
    RightStickDown = 1 << 5,
    RightStickLeft = 1 << 6,
    RightStickRight = 1 << 7,
    LeftTrigger = 1 << 8,
    RightTrigger = 1 << 9,
}
