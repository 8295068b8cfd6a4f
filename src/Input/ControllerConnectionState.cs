namespace ControllerMapper.Input;

/// <summary>
/// Disconnected is the zero value, the state of any unset field.
/// </summary>
public enum ControllerConnectionState
{
    Disconnected,
    Connected,
}
