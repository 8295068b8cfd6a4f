/*
 * Immutable status record whose value equality SetStatusLocked relies on to skip repeats; Initial
 * is Ready with Off.
 */
namespace ControllerMapper.VirtualController;

public sealed record VirtualControllerStatus(
    VirtualControllerState State,
    VirtualControllerType Type,
    int? XInputSlot,
    string? ErrorMessage = null)
{
    public static VirtualControllerStatus Initial { get; } = new(VirtualControllerState.Ready, VirtualControllerType.Off, null);
}
