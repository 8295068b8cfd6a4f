namespace ControllerMapper.Input;

/// <summary>
/// Reports the state of the provider's input backends.
/// </summary>
public interface IControllerBackendStatusProvider
{
    event EventHandler? BackendStatusChanged;

    IReadOnlyList<ControllerBackendStatus> GetBackendStatuses();
}
