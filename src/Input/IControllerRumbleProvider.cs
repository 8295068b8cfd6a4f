namespace ControllerMapper.Input;

public interface IControllerRumbleProvider
{
    /// <summary>
    /// Intensities are 0..1; (0, 0) stops the motors.
    /// </summary>
    bool TrySetRumble(Guid controllerId, float lowFrequency, float highFrequency);
}
