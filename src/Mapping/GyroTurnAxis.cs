namespace ControllerMapper.Mapping;

/// <summary>
/// Which gyro axis turns the cursor left and right: yaw (turning the pad flat) or roll (tilting it).
/// </summary>
public enum GyroTurnAxis
{
    Yaw,
    Roll,
}
