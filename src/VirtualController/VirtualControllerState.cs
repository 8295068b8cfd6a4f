namespace ControllerMapper.VirtualController;

/// <summary>Where the virtual pad stands; Ready means the bus is there and no pad is plugged in.</summary>
public enum VirtualControllerState
{
    Ready,
    Connecting,
    Connected,
    Error,
}
