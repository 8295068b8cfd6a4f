using System.Text.Json.Serialization;
using ControllerMapper.Input;

namespace ControllerMapper.Mapping;

/// <summary>
/// The pad's gyro moving the cursor. A plain (mutable) record struct: the settings page copies it,
/// changes one property and hands the copy back.
/// </summary>
/// <param name="Mode">What the gyro drives; Off disables it.</param>
/// <param name="SensitivityX">Mouse counts per degree of turn.</param>
/// <param name="SensitivityY">Mouse counts per degree of pitch.</param>
/// <param name="Deadzone">Rates below this many degrees per second are ignored.</param>
/// <param name="InvertY">Reverses the vertical direction.</param>
/// <param name="TurnAxis">Which axis turns the cursor horizontally.</param>
/// <param name="Activation">When the gyro is active, relative to <paramref name="Button"/>.</param>
/// <param name="Button">The activation button for WhileHeld and OffWhileHeld.</param>
public record struct GyroMapping(
    GyroMode Mode,
    float SensitivityX,
    float SensitivityY,
    float Deadzone,
    bool InvertY,
    GyroTurnAxis TurnAxis,
    GyroActivation Activation,
    ControllerButtons Button)
{
    /// <summary>Off; a 90° turn moves the cursor about 135 counts once it is switched on.</summary>
    public static GyroMapping Default { get; } = new(GyroMode.Off, 1.5f, 1.5f, 1f, false,
        GyroTurnAxis.Yaw, GyroActivation.Always, ControllerButtons.LeftBumper);

    /// <summary>Whether the gyro drives anything; follows <see cref="Mode"/>.</summary>
    [JsonIgnore]
    public readonly bool IsEnabled => Mode != GyroMode.Off;

    /// <summary>
    /// Clamps sensitivity to 0.1..10 and the dead zone to 0..20 °/s (non-finite values take the
    /// default), and replaces undefined enum values and a button outside the catalogue with the
    /// default's.
    /// </summary>
    public readonly GyroMapping Normalized() => this with
    {
        Mode = Enum.IsDefined(Mode) ? Mode : GyroMode.Off,
        SensitivityX = float.IsFinite(SensitivityX) ? Math.Clamp(SensitivityX, 0.1f, 10f) : Default.SensitivityX,
        SensitivityY = float.IsFinite(SensitivityY) ? Math.Clamp(SensitivityY, 0.1f, 10f) : Default.SensitivityY,
        Deadzone = float.IsFinite(Deadzone) ? Math.Clamp(Deadzone, 0f, 20f) : Default.Deadzone,
        TurnAxis = Enum.IsDefined(TurnAxis) ? TurnAxis : Default.TurnAxis,
        Activation = Enum.IsDefined(Activation) ? Activation : Default.Activation,
        Button = ControllerInputCatalog.IsMappableButton(Button) ? Button : Default.Button,
    };
}
