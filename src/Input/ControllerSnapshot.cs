namespace ControllerMapper.Input;

public readonly record struct ControllerSnapshot(
    ControllerButtons Buttons,
    float LeftStickX,
    float LeftStickY,
    float RightStickX,
    float RightStickY,
    float LeftTrigger,
    float RightTrigger,
    uint PacketNumber,
    ushort SourceButtonMask,
    // Gyro-данные из SDL3 SDL_GetGamepadSensorData.
    // Только DualShock 4 и DualSense в SDL3 (Xbox 360 / XInput-устройства
    // лишены gyro, поэтому HasGyro остаётся false и поля равны нулю).
    bool HasGyro = false,
    float GyroPitch = 0f,
    float GyroYaw = 0f,
    float GyroRoll = 0f)
{
    /// <summary>
    /// A mask of several flags counts as pressed only when all of them are set. None always returns
    /// true.
    /// </summary>
    public bool IsPressed(ControllerButtons button) => (Buttons & button) == button;

    /// <summary>
    /// Every input is zero and HasGyro keeps its false default.
    /// </summary>
    public static ControllerSnapshot Empty { get; } = new(
        ControllerButtons.None,
        0f,
        0f,
        0f,
        0f,
        0f,
        0f,
        0,
        0);
}
