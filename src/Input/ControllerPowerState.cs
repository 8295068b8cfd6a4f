namespace ControllerMapper.Input;

/// <summary>
/// How a pad is powered; Unknown is the default of an unread battery.
/// </summary>
public enum ControllerPowerState
{
    Unknown,
    Wired,
    OnBattery,
    Charging,
    Charged,
}
