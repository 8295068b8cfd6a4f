namespace ControllerMapper.VirtualController;

/// <summary>
/// Keeps the app from reading its own virtual pad back as a controller. While an Xbox 360 pad is
/// connected, XInput ignores its slot; while a DualShock 4 pad is being plugged in or is connected,
/// SDL skips a new device with the ids ViGEmBus gives it. Otherwise neither is hidden.
/// </summary>
public sealed class VirtualPadReadbackFilter : IDisposable
{
    /// <summary>ViGEmBus's default ids for a virtual DualShock 4 (Sony, 054C:05C4).</summary>
    private const ushort DualShock4VendorId = 0x054C;
    private const ushort DualShock4ProductId = 0x05C4;

    private readonly object _syncRoot = new();
    private readonly IVirtualController _virtualController;
    private readonly Action<int?> _setIgnoredXInputSlot;
    private readonly Action<ushort?, ushort?> _setSdlVirtualDevice;

    /// <summary>
    /// Takes XInputControllerProvider.SetIgnoredSlot and Sdl3ControllerProvider.SetVirtualDeviceFilter,
    /// and applies the current status at once.
    /// </summary>
    public VirtualPadReadbackFilter(
        IVirtualController virtualController,
        Action<int?> setIgnoredXInputSlot,
        Action<ushort?, ushort?> setSdlVirtualDevice)
    {
        _virtualController = virtualController;
        _setIgnoredXInputSlot = setIgnoredXInputSlot;
        _setSdlVirtualDevice = setSdlVirtualDevice;
        _virtualController.StatusChanged += OnStatusChanged;
        Apply();
    }

    public void Dispose() => _virtualController.StatusChanged -= OnStatusChanged;

    private void OnStatusChanged(object? sender, EventArgs e) => Apply();

    private void Apply()
    {
        // The status is raised from the pad's worker and from Submit callers; the lock keeps the
        // last status read the last one applied.
        lock (_syncRoot)
        {
            VirtualControllerStatus status = _virtualController.Status;
            bool xbox = status is { State: VirtualControllerState.Connected, Type: VirtualControllerType.Xbox360 };
            // Set from Connecting on: SDL skips only a device that appears after the filter, and
            // Connecting is raised before the pad is plugged in.
            bool dualShock = status is { State: VirtualControllerState.Connecting or VirtualControllerState.Connected, Type: VirtualControllerType.DualShock4 };
            _setIgnoredXInputSlot(xbox ? status.XInputSlot : null);
            _setSdlVirtualDevice(dualShock ? DualShock4VendorId : null, dualShock ? DualShock4ProductId : null);
        }
    }
}
