namespace ControllerMapper.Input.Sdl3;

/// <summary>
/// Result of <see cref="Sdl3RuntimeProbe.Probe"/>.
/// </summary>
public enum Sdl3RuntimeState
{
    Available,
    NotFound,
    Incompatible,
}
