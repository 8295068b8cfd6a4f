namespace ControllerMapper.Mapping;

/// <summary>
/// When the gyro moves the mouse, relative to its activation button.
/// </summary>
public enum GyroActivation
{
    Always,
    WhileHeld,
    OffWhileHeld,
}
