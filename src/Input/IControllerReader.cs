namespace ControllerMapper.Input;

/// <summary>
/// One input backend (XInput, SDL3) as <see cref="CompositeControllerProvider"/> holds it. A reader
/// answers only for the ids of its own pads and returns false for any other id.
/// </summary>
internal interface IControllerReader : IControllerProvider, IControllerBackendStatusProvider, IControllerBatteryProvider, IControllerRumbleProvider, IDisposable
{
    void Start();
}
