/*
 * Immutable record of the SDL3 runtime's load state, load path and status message.
 */
namespace ControllerMapper.Input.Sdl3;

public sealed record Sdl3RuntimeInfo(Sdl3RuntimeState State, string? LoadPath, string Message)
{
    /// <summary>
    /// True only for Available; every other state counts as unavailable.
    /// </summary>
    public bool IsAvailable => State == Sdl3RuntimeState.Available;
}
