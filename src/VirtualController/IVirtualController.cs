namespace ControllerMapper.VirtualController;

/// <summary>
/// The emulated pad the mapper drives: Configure chooses its type, Submit sends its state, and
/// rumble a game sends to it comes back through RumbleReceived.
/// </summary>
public interface IVirtualController : IDisposable
{
    event EventHandler? StatusChanged;

    /// <summary>Raised on the pad's own thread.</summary>
    event EventHandler<VirtualRumbleEventArgs>? RumbleReceived;

    VirtualControllerStatus Status { get; }

    void Configure(VirtualControllerType type);

    void Submit(in VirtualPadState state);
}
