namespace ControllerMapper.Mapping;

/// <summary>
/// What picks a slice of an open radial menu. RightStick is the zero value and the fallback.
/// </summary>
public enum RadialSelector
{
    RightStick,
    LeftStick,
    Mouse,
}
