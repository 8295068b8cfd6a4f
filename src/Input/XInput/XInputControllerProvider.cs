/*
 * Exposes the four XInput gamepad slots as controller devices, mapping each slot number to a fixed
 * Guid and back. A timer, armed only by Start, rescans connections every 750 ms with notification.
 * Input, battery and rumble requests go straight to the native XInput calls for the slot behind a
 * Guid. Connection flags, the ignored slot and the slots being released share one lock, and a
 * hidden slot yields no input state. Missing native libraries or entry points become false or zero
 * results instead of exceptions.
 */
using ControllerMapper.Services.Logging;

namespace ControllerMapper.Input.XInput;

public sealed partial class XInputControllerProvider : IControllerProvider, IDisposable, IControllerBackendStatusProvider, IControllerBatteryProvider, IControllerRumbleProvider
{
    private const int ControllerCount = 4;

    /// <summary>
    /// Guards _connected, _ignoredSlot and _releasingSlots; native calls are made outside it.
    /// </summary>
    private readonly object _syncRoot = new();
    private readonly IAppLogger _logger;
    private readonly System.Threading.Timer _connectionTimer;
    /// <summary>
    /// Indexed by slot number 0 to 3 and read only under _syncRoot.
    /// </summary>
    private readonly bool[] _connected = new bool[ControllerCount];
    /// <summary>
    /// Slots that were ignored before and stay hidden like the ignored one; this class removes an
    /// entry only when that slot becomes the ignored slot again.
    /// </summary>
    private readonly HashSet<int> _releasingSlots = [];
    private bool _disposed;
    private bool _started;
    /// <summary>
    /// One-way switch: once set, every read skips the extended call and uses plain GetState.
    /// </summary>
    private bool _stateExUnavailable;
    private int? _ignoredSlot;
    private ControllerBackendState _backendState;
    private string _backendMessage = "Waiting for XInput initialization.";

    public XInputControllerProvider(IAppLogger logger)
    {
        _logger = logger;
        // Created with infinite due time and period, so it never fires until Start arms it.
        _connectionTimer = new System.Threading.Timer(_ =>
        {
            ScanConnections(notify: true);
        }, null, System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
    }

    public event EventHandler<ControllerDevicesChangedEventArgs>? DevicesChanged;
    public event EventHandler? BackendStatusChanged;

    public void Start()
    {
        ThrowIfDisposed();

        // Start is idempotent; a second call neither rescans nor resets the timer period.
        if (_started)
        {
            return;
        }

        _started = true;
        // The first scan raises no DevicesChanged, so the initial device list comes from
        // GetConnectedControllers.
        ScanConnections(notify: false);
        _connectionTimer.Change(TimeSpan.FromMilliseconds(750), TimeSpan.FromMilliseconds(750));
        _logger.Information("XInput controller provider started.");
    }

    public void SetIgnoredSlot(int? slot)
    {
        lock (_syncRoot)
        {
            if (_ignoredSlot == slot)
            {
                return;
            }

            // The outgoing ignored slot is kept hidden by moving it to the releasing set rather
            // than exposing it at once.
            if (_ignoredSlot is { } previousSlot)
            {
                _releasingSlots.Add(previousSlot);
            }

            // Any value outside 0 to 3 clears the ignored slot, so SetIgnoredSlot(7) behaves like
            // SetIgnoredSlot(null).
            _ignoredSlot = slot is >= 0 and < ControllerCount ? slot : null;

            if (_ignoredSlot is { } currentSlot)
            {
                _releasingSlots.Remove(currentSlot);
            }
        }

        if (_started && !_disposed)
        {
            // The rescan runs on the thread pool after the lock is released, so the caller does
            // not wait on native calls or event handlers.
            ThreadPool.QueueUserWorkItem(_ => ScanConnections(notify: true));
        }
    }

    private bool IsHiddenLocked(int slot)
        => slot == _ignoredSlot || _releasingSlots.Contains(slot);

    public bool TrySetRumble(Guid controllerId, float lowFrequency, float highFrequency)
    {
        // An unknown Guid or a disposed provider returns false without touching the native API.
        if (_disposed || GetSlot(controllerId) is not { } slot)
        {
            return false;
        }

        // Each intensity is clamped to 0 to 1 and scaled to 0 to 65535; for example 0.5 gives
        // 32767.5, which Math.Round's default midpoint-to-even rounding turns into 32768.
        var vibration = new XInputNative.XInputVibration
        {
            LeftMotorSpeed = (ushort)Math.Round(Math.Clamp(lowFrequency, 0f, 1f) * ushort.MaxValue),
            RightMotorSpeed = (ushort)Math.Round(Math.Clamp(highFrequency, 0f, 1f) * ushort.MaxValue)
        };

        try
        {
            return XInputNative.SetState((uint)slot, ref vibration) == XInputNative.Success;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    public IReadOnlyList<ControllerDevice> GetConnectedControllers()
    {
        ThrowIfDisposed();

        lock (_syncRoot)
        {
            // Returns a snapshot array built under the lock, so later connection changes do not
            // alter a list already handed out.
            return Enumerable.Range(0, ControllerCount)
                .Where(slot => _connected[slot])
                .Select(CreateDevice)
                .ToArray();
        }
    }

    public bool TryGetState(Guid controllerId, out ControllerSnapshot snapshot)
    {
        ThrowIfDisposed();

        snapshot = ControllerSnapshot.Empty;

        if (GetSlot(controllerId) is not { } slot)
        {
            return false;
        }

        lock (_syncRoot)
        {
            // Ignored and releasing slots report no state even if a controller is physically
            // present.
            if (IsHiddenLocked(slot))
            {
                return false;
            }
        }

        // Reading outside the lock keeps slow native calls from blocking the scanner and other
        // callers.
        var result = ReadState((uint)slot, out var state);

        if (result != XInputNative.Success)
        {
            return false;
        }

        snapshot = ToSnapshot(state);
        return true;
    }

    public bool TryGetBattery(Guid controllerId, out ControllerBattery battery)
    {
        ThrowIfDisposed();

        battery = default;

        if (GetSlot(controllerId) is not { } slot)
        {
            return false;
        }

        try
        {
            // Battery queries do not consult the hidden-slot set, so an ignored slot can still
            // report its battery.
            if (XInputNative.GetBatteryInformation((uint)slot, (byte)XInputNative.BatteryDeviceType.Gamepad, out var information) != XInputNative.Success)
            {
                return false;
            }

            // The level is worked out up front but only used for Alkaline and NiMH; Full maps to
            // High.
            var level = (XInputNative.BatteryLevel)information.BatteryLevel switch
            {
                XInputNative.BatteryLevel.Empty => ControllerBatteryLevel.Empty,
                XInputNative.BatteryLevel.Low => ControllerBatteryLevel.Low,
                XInputNative.BatteryLevel.Medium => ControllerBatteryLevel.Medium,
                XInputNative.BatteryLevel.Full => ControllerBatteryLevel.High,
                _ => ControllerBatteryLevel.Unknown
            };

            switch ((XInputNative.BatteryType)information.BatteryType)
            {
                case XInputNative.BatteryType.Disconnected:
                    // A disconnected battery type counts as failure, while wired and unrecognised
                    // types still return true with an Unknown level.
                    return false;
                case XInputNative.BatteryType.Wired:
                    battery = new ControllerBattery(ControllerPowerState.Wired, ControllerBatteryLevel.Unknown);
                    return true;
                case XInputNative.BatteryType.Alkaline:
                case XInputNative.BatteryType.NiMH:
                    battery = new ControllerBattery(ControllerPowerState.OnBattery, level);
                    return true;
                default:
                    battery = new ControllerBattery(ControllerPowerState.Unknown, ControllerBatteryLevel.Unknown);
                    return true;
            }
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    private uint ReadState(uint slot, out XInputNative.XInputState state)
    {
        if (!_stateExUnavailable)
        {
            try
            {
                // The extended call is tried first because, as the log text below states, only it
                // lets the guide button be read.
                return XInputNative.GetStateEx(slot, out state);
            }
            catch (EntryPointNotFoundException)
            {
                // Only a missing entry point sets the flag; a missing library is not caught here
                // and propagates to the caller.
                _stateExUnavailable = true;
                _logger.Information("XInputGetStateEx is unavailable; the guide button cannot be read through XInput.");
            }
        }

        return XInputNative.GetState(slot, out state);
    }

    public IReadOnlyList<ControllerBackendStatus> GetBackendStatuses()
    {
        ThrowIfDisposed();

        // State and message are read without the lock; the count comes from the locked
        // connected-slot query.
        return [new ControllerBackendStatus("XInput", _backendState, _backendMessage, GetConnectedControllers().Count)];
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Stopping the timer ends periodic scans; a scan already running on a timer thread is not
        // awaited.
        _connectionTimer.Dispose();
    }

    private void SetBackendStatus(ControllerBackendState state, string message)
    {
        // Ordinal comparison with the current values suppresses duplicate BackendStatusChanged
        // events when a scan repeats the same status.
        if (_backendState == state && string.Equals(_backendMessage, message, StringComparison.Ordinal))
        {
            return;
        }

        _backendState = state;
        _backendMessage = message;
        BackendStatusChanged?.Invoke(this, EventArgs.Empty);
    }

    private static ControllerDevice CreateDevice(int slot)
    {
        var (vendorId, productId) = ReadUsbIds(slot);

        return new ControllerDevice(
            XInputControllerId(slot),
            $"XInput Controller {slot + 1}",
            ControllerKind.XInput,
            ControllerConnectionState.Connected,
            slot,
            false,
            vendorId,
            productId);
    }

    private static (ushort VendorId, ushort ProductId) ReadUsbIds(int slot)
    {
        try
        {
            var buffer = new byte[32];
            // The buffer is filled by the extended capabilities call; on any failure both IDs are
            // reported as zero.
            var result = XInputNative.GetCapabilitiesEx(1, (uint)slot, 0, buffer);

            return result == XInputNative.Success
                ? (BitConverter.ToUInt16(buffer, 20), BitConverter.ToUInt16(buffer, 22))
                : ((ushort)0, (ushort)0);
        }
        catch (EntryPointNotFoundException)
        {
            return ((ushort)0, (ushort)0);
        }
    }

    private static ControllerSnapshot ToSnapshot(XInputNative.XInputState state)
    {
        var gamepad = state.Gamepad;
        var flags = (XInputNative.XInputButtons)gamepad.Buttons;

        var buttons = ControllerButtons.None
            | (flags.HasFlag(XInputNative.XInputButtons.DPadUp) ? ControllerButtons.DPadUp : ControllerButtons.None)
            | (flags.HasFlag(XInputNative.XInputButtons.DPadDown) ? ControllerButtons.DPadDown : ControllerButtons.None)
            | (flags.HasFlag(XInputNative.XInputButtons.DPadLeft) ? ControllerButtons.DPadLeft : ControllerButtons.None)
            | (flags.HasFlag(XInputNative.XInputButtons.DPadRight) ? ControllerButtons.DPadRight : ControllerButtons.None)
            | (flags.HasFlag(XInputNative.XInputButtons.Start) ? ControllerButtons.Menu : ControllerButtons.None)
            | (flags.HasFlag(XInputNative.XInputButtons.Back) ? ControllerButtons.View : ControllerButtons.None)
            | (flags.HasFlag(XInputNative.XInputButtons.Guide) ? ControllerButtons.Guide : ControllerButtons.None)
            | (flags.HasFlag(XInputNative.XInputButtons.LeftThumb) ? ControllerButtons.LeftStick : ControllerButtons.None)
            | (flags.HasFlag(XInputNative.XInputButtons.RightThumb) ? ControllerButtons.RightStick : ControllerButtons.None)
            | (flags.HasFlag(XInputNative.XInputButtons.LeftShoulder) ? ControllerButtons.LeftBumper : ControllerButtons.None)
            | (flags.HasFlag(XInputNative.XInputButtons.RightShoulder) ? ControllerButtons.RightBumper : ControllerButtons.None)
            | (flags.HasFlag(XInputNative.XInputButtons.A) ? ControllerButtons.A : ControllerButtons.None)
            | (flags.HasFlag(XInputNative.XInputButtons.B) ? ControllerButtons.B : ControllerButtons.None)
            | (flags.HasFlag(XInputNative.XInputButtons.X) ? ControllerButtons.X : ControllerButtons.None)
            | (flags.HasFlag(XInputNative.XInputButtons.Y) ? ControllerButtons.Y : ControllerButtons.None);

        return new ControllerSnapshot(
            buttons,
            NormalizeAxis(gamepad.ThumbLX),
            NormalizeAxis(gamepad.ThumbLY),
            NormalizeAxis(gamepad.ThumbRX),
            NormalizeAxis(gamepad.ThumbRY),
            gamepad.LeftTrigger / 255f,
            gamepad.RightTrigger / 255f,
            state.PacketNumber,
            gamepad.Buttons);
    }

    private static float NormalizeAxis(short value)
        => Math.Max(-1f, value / 32767f);

    private static Guid XInputControllerId(int slot)
        => new($"7EA74B70-0100-4000-A000-{slot + 1:D12}");

    private static int? GetSlot(Guid id)
    {
        // A linear search over the four generated IDs; any other Guid yields null.
        for (var slot = 0; slot < ControllerCount; slot++)
        {
            if (XInputControllerId(slot) == id)
            {
                return slot;
            }
        }

        return null;
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
