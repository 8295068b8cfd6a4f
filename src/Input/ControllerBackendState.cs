namespace ControllerMapper.Input;

/// <summary>
/// State of one input backend (XInput, SDL3). NotChecked is the zero value, so a backend that has
/// not been started yet reports it.
/// </summary>
public enum ControllerBackendState
{
    NotChecked,
    Ready,
    Unavailable,
    Error,
}
