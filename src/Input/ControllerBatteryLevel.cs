namespace ControllerMapper.Input;

/// <summary>
/// Coarse charge level; see <see cref="ControllerBattery.LevelFromPercent"/> for the bounds.
/// </summary>
public enum ControllerBatteryLevel
{
    Unknown,
    Empty,
    Low,
    Medium,
    High,
}
