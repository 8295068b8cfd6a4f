namespace ControllerMapper.Input;

/// <summary>
/// The one provider the app hands around: it holds the XInput reader and the SDL3 reader, lists
/// the pads of both, passes each per-pad call to the reader that owns the id, and reports both
/// backends. A backend that is missing reports itself unavailable and the other carries on.
/// </summary>
public sealed class CompositeControllerProvider : IControllerProvider, IControllerBackendStatusProvider, IControllerBatteryProvider, IControllerRumbleProvider, IDisposable
{
    private readonly IReadOnlyList<IControllerReader> _readers;
    private bool _disposed;

    internal CompositeControllerProvider(params IControllerReader[] readers)
    {
        _readers = readers;
        foreach (var reader in _readers)
        {
            reader.DevicesChanged += OnReaderDevicesChanged;
            reader.BackendStatusChanged += OnReaderBackendStatusChanged;
        }
    }

    public event EventHandler<ControllerDevicesChangedEventArgs>? DevicesChanged;
    public event EventHandler? BackendStatusChanged;

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        foreach (var reader in _readers)
        {
            reader.Start();
        }
    }

    public IReadOnlyList<ControllerDevice> GetConnectedControllers() =>
        _readers.SelectMany(reader => reader.GetConnectedControllers()).ToArray();

    public IReadOnlyList<ControllerBackendStatus> GetBackendStatuses() =>
        _readers.SelectMany(reader => reader.GetBackendStatuses()).ToArray();

    // Each reader returns false for an id it does not own, so the first reader that answers owns
    // the pad.
    public bool TryGetState(Guid controllerId, out ControllerSnapshot snapshot)
    {
        foreach (var reader in _readers)
        {
            if (reader.TryGetState(controllerId, out snapshot))
            {
                return true;
            }
        }

        snapshot = ControllerSnapshot.Empty;
        return false;
    }

    public bool TryGetBattery(Guid controllerId, out ControllerBattery battery)
    {
        foreach (var reader in _readers)
        {
            if (reader.TryGetBattery(controllerId, out battery))
            {
                return true;
            }
        }

        battery = default;
        return false;
    }

    public bool TrySetRumble(Guid controllerId, float lowFrequency, float highFrequency) =>
        _readers.Any(reader => reader.TrySetRumble(controllerId, lowFrequency, highFrequency));

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        foreach (var reader in _readers)
        {
            reader.DevicesChanged -= OnReaderDevicesChanged;
            reader.BackendStatusChanged -= OnReaderBackendStatusChanged;
            reader.Dispose();
        }
    }

    private void OnReaderDevicesChanged(object? sender, ControllerDevicesChangedEventArgs e)
    {
        IReadOnlyList<ControllerDevice> devices;
        try
        {
            devices = GetConnectedControllers();
        }
        catch (ObjectDisposedException)
        {
            // A reader's scan finished while the app was closing; nobody is listening any more.
            return;
        }

        DevicesChanged?.Invoke(this, new ControllerDevicesChangedEventArgs(devices));
    }

    private void OnReaderBackendStatusChanged(object? sender, EventArgs e) =>
        BackendStatusChanged?.Invoke(this, EventArgs.Empty);
}
