namespace ControllerMapper.Input;

public interface IControllerBatteryProvider
{
    /// <summary>
    /// May throw <see cref="ObjectDisposedException"/> once the provider is disposed.
    /// </summary>
    bool TryGetBattery(Guid controllerId, out ControllerBattery battery);
}
