namespace ControllerMapper.Mapping;

/// <summary>
/// The virtual stick that mouse motion drives. Off is the zero value and disables it.
/// </summary>
public enum MouseStickTarget
{
    Off,
    LeftStick,
    RightStick,
}
