namespace ControllerMapper.Mapping;

/// <summary>
/// What the gyro drives. Off is the zero value and disables it.
/// </summary>
public enum GyroMode
{
    Off,
    Mouse,
}
