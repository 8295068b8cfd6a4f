namespace ControllerMapper.Input;

/// <summary>
/// Lists the connected pads and reads their state by id.
/// </summary>
public interface IControllerProvider
{
    /// <summary>May be raised off the UI thread.</summary>
    event EventHandler<ControllerDevicesChangedEventArgs>? DevicesChanged;

    IReadOnlyList<ControllerDevice> GetConnectedControllers();

    /// <summary>
    /// Returns false, with an empty snapshot, when the id is not a connected pad of this provider.
    /// </summary>
    bool TryGetState(Guid controllerId, out ControllerSnapshot snapshot);
}
