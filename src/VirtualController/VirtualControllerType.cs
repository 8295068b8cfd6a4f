namespace ControllerMapper.VirtualController;

/// <summary>
/// Which emulated pad is plugged in. Off is the zero value, so an unset type plugs in nothing.
/// </summary>
public enum VirtualControllerType
{
    Off,
    Xbox360,
    DualShock4,
}
