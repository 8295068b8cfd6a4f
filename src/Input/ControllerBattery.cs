/*
 * Holds a controller's power state, coarse battery level and optional exact percent, and can
 * derive the level from a percent.
 */
namespace ControllerMapper.Input;

public readonly record struct ControllerBattery(
    ControllerPowerState State,
    ControllerBatteryLevel Level,
    int? Percent = null)
{
    /// <summary>
    /// Each threshold is an inclusive upper bound: 10 gives Empty, 11 gives Low, 71 and above give
    /// High, and negatives give Empty.
    /// </summary>
    public static ControllerBatteryLevel LevelFromPercent(int percent) => percent switch
    {
        <= 10 => ControllerBatteryLevel.Empty,
        <= 40 => ControllerBatteryLevel.Low,
        <= 70 => ControllerBatteryLevel.Medium,
        _ => ControllerBatteryLevel.High,
    };
}
