/*
 * Loads the SDL3 runtime at run time through NativeLibrary, binds its exports to delegates, and
 * exposes SDL gamepads as controller devices with polled buttons, sticks, triggers, gyro, battery
 * and rumble. Start probes and initializes the runtime once, runs a first ScanDevices pass, and
 * then a timer repeats the scan every 750 ms. The device table, keyed by a Guid built from the SDL
 * instance id, is shared between the timer thread and callers, so every method here that reads it
 * or uses a device handle takes _syncRoot. When the runtime is missing or fails, the table stays
 * empty, reads return false, and the reason is published through GetBackendStatuses and
 * BackendStatusChanged.
 */
using System.Runtime.InteropServices;
using ControllerMapper.Services.Logging;

namespace ControllerMapper.Input.Sdl3;

/// <summary>
/// Optional SDL3 reader for non-Xbox devices. Xbox-compatible pads stay on XInput,
/// which also provides reliable identity and input suppression.
/// </summary>
public sealed partial class Sdl3ControllerProvider : IControllerProvider, IDisposable, IControllerBackendStatusProvider, IControllerBatteryProvider, IControllerRumbleProvider
{
    // SDL3 constants are fixed by the public SDL3 C ABI.
    private const uint SdlInitGamepad = 0x00002000;
    private const int AxisLeftX = 0;
    private const int AxisLeftY = 1;
    private const int AxisRightX = 2;
    private const int AxisRightY = 3;
    private const int AxisLeftTrigger = 4;
    private const int AxisRightTrigger = 5;
    private const int ButtonSouth = 0;
    private const int ButtonEast = 1;
    private const int ButtonWest = 2;
    private const int ButtonNorth = 3;
    private const int ButtonBack = 4;
    private const int ButtonGuide = 5;
    private const int ButtonStart = 6;
    private const int ButtonLeftStick = 7;
    private const int ButtonRightStick = 8;
    private const int ButtonLeftShoulder = 9;
    private const int ButtonRightShoulder = 10;
    private const int ButtonDPadUp = 11;
    private const int ButtonDPadDown = 12;
    private const int ButtonDPadLeft = 13;
    private const int ButtonDPadRight = 14;
    private const int GamepadTypeXbox360 = 2;
    private const int GamepadTypeXboxOne = 3;
    private const int SensorGyro = 2;
    private const int SensorGyroLeft = 4;
    private const int SensorGyroRight = 6;
    private const int PowerStateError = -1;
    private const int PowerStateOnBattery = 1;
    private const int PowerStateNoBattery = 2;
    private const int PowerStateCharging = 3;
    private const int PowerStateCharged = 4;

    private readonly IAppLogger _logger;
    /// <summary>
    /// Created stopped; Start arms it only after SDL initializes, and Dispose stops it before
    /// native teardown.
    /// </summary>
    private readonly Timer _scanTimer;
    private readonly object _syncRoot = new();
    /// <summary>
    /// Open gamepads keyed by SdlControllerId; read and changed only under _syncRoot.
    /// </summary>
    private readonly Dictionary<Guid, SdlDevice> _devices = new();
    /// <summary>
    /// Instance ids that ShouldSkip rejected; SetVirtualDeviceFilter copies them into the filter's
    /// PresentBefore set.
    /// </summary>
    private readonly HashSet<uint> _skippedIds = new();

    private VirtualDeviceFilter? _virtualFilter;
    private SdlNative? _native;
    private bool _started;
    private bool _disposed;
    private ControllerBackendState _backendState = ControllerBackendState.NotChecked;
    private string _backendMessage = "Waiting for SDL3 runtime.";

    public Sdl3ControllerProvider(IAppLogger logger)
    {
        _logger = logger;
        // Timer scans pass notify: true, unlike the first scan in Start.
        _scanTimer = new Timer(_ => ScanDevices(notify: true), null, Timeout.Infinite, Timeout.Infinite);
    }

    public event EventHandler<ControllerDevicesChangedEventArgs>? DevicesChanged;
    public event EventHandler? BackendStatusChanged;

    public void Start()
    {
        ThrowIfDisposed();
        // _started is set before initialization, so a Start after a failed init returns here and
        // does not retry loading SDL.
        if (_started)
        {
            return;
        }

        _started = true;
        if (!TryInitializeNative())
        {
            return;
        }

        // The first scan runs synchronously before the timer is armed, so the device list is
        // populated when Start returns.
        ScanDevices(notify: false);
        _scanTimer.Change(TimeSpan.FromMilliseconds(750), TimeSpan.FromMilliseconds(750));
        _logger.Information("SDL3 controller provider started.");
    }

    public IReadOnlyList<ControllerDevice> GetConnectedControllers()
    {
        ThrowIfDisposed();
        lock (_syncRoot)
        {
            // Copies the devices into an array while locked, so callers can enumerate it without
            // holding the lock; the array is empty before SDL loads.
            return _devices.Values.Select(device => device.ToControllerDevice()).ToArray();
        }
    }

    public void SetVirtualDeviceFilter(ushort? vendorId, ushort? productId)
    {
        lock (_syncRoot)
        {
            // Remember every device SDL already knows, so only a device with this
            // vendor/product that appears later is treated as the virtual controller.
            if (vendorId is not ushort vendor || productId is not ushort product)
            {
                _virtualFilter = null;
                return;
            }

            // Re-sending the same pair keeps the old PresentBefore set; rebuilding it here would
            // add the virtual controller's own instance id and stop it being skipped.
            if (_virtualFilter is { } current && current.VendorId == vendor && current.ProductId == product)
            {
                return;
            }

            // Example: pads 3 and 4 are open and 7 was skipped, so PresentBefore is {3, 4, 7}; a
            // matching pad that appears later as id 9 is skipped, but pad 3 stays visible even if
            // its vendor and product match.
            var presentBefore = new HashSet<uint>(_skippedIds);
            presentBefore.UnionWith(_devices.Values.Select(device => device.InstanceId));
            _virtualFilter = new VirtualDeviceFilter(vendor, product, presentBefore);
        }
    }

    public bool TryGetState(Guid controllerId, out ControllerSnapshot snapshot)
    {
        ThrowIfDisposed();
        // Every false return leaves the snapshot as Empty, except the exception path below, where
        // the stick values may already be filled in.
        snapshot = ControllerSnapshot.Empty;
        var native = _native;
        if (native is null)
        {
            return false;
        }

        lock (_syncRoot)
        {
            if (!_devices.TryGetValue(controllerId, out var device))
            {
                return false;
            }

            try
            {
                // Pumping events makes SDL update its gamepad state before the button and axis
                // reads below.
                native.PumpEvents();
                var buttons = ControllerButtons.None;
                // The SDL face buttons map by position: South to A, East to B, West to X, North to
                // Y. Back maps to View and Start maps to Menu.
                buttons |= native.GetButton(device.Handle, ButtonDPadUp) ? ControllerButtons.DPadUp : ControllerButtons.None;
                buttons |= native.GetButton(device.Handle, ButtonDPadDown) ? ControllerButtons.DPadDown : ControllerButtons.None;
                buttons |= native.GetButton(device.Handle, ButtonDPadLeft) ? ControllerButtons.DPadLeft : ControllerButtons.None;
                buttons |= native.GetButton(device.Handle, ButtonDPadRight) ? ControllerButtons.DPadRight : ControllerButtons.None;
                buttons |= native.GetButton(device.Handle, ButtonStart) ? ControllerButtons.Menu : ControllerButtons.None;
                buttons |= native.GetButton(device.Handle, ButtonBack) ? ControllerButtons.View : ControllerButtons.None;
                buttons |= native.GetButton(device.Handle, ButtonGuide) ? ControllerButtons.Guide : ControllerButtons.None;
                buttons |= native.GetButton(device.Handle, ButtonLeftStick) ? ControllerButtons.LeftStick : ControllerButtons.None;
                buttons |= native.GetButton(device.Handle, ButtonRightStick) ? ControllerButtons.RightStick : ControllerButtons.None;
                buttons |= native.GetButton(device.Handle, ButtonLeftShoulder) ? ControllerButtons.LeftBumper : ControllerButtons.None;
                buttons |= native.GetButton(device.Handle, ButtonRightShoulder) ? ControllerButtons.RightBumper : ControllerButtons.None;
                buttons |= native.GetButton(device.Handle, ButtonSouth) ? ControllerButtons.A : ControllerButtons.None;
                buttons |= native.GetButton(device.Handle, ButtonEast) ? ControllerButtons.B : ControllerButtons.None;
                buttons |= native.GetButton(device.Handle, ButtonWest) ? ControllerButtons.X : ControllerButtons.None;
                buttons |= native.GetButton(device.Handle, ButtonNorth) ? ControllerButtons.Y : ControllerButtons.None;

                // SDL reports stick Y as positive downward, so the Y values are negated to make up
                // positive; the trailing zero and false values leave the gyro fields empty until
                // the read below succeeds.
                snapshot = new ControllerSnapshot(
                    buttons,
                    NormalizeAxis(native.GetAxis(device.Handle, AxisLeftX)),
                    -NormalizeAxis(native.GetAxis(device.Handle, AxisLeftY)),
                    NormalizeAxis(native.GetAxis(device.Handle, AxisRightX)),
                    -NormalizeAxis(native.GetAxis(device.Handle, AxisRightY)),
                    NormalizeTrigger(native.GetAxis(device.Handle, AxisLeftTrigger)),
                    NormalizeTrigger(native.GetAxis(device.Handle, AxisRightTrigger)),
                    0,
                    0,
                    false,
                    0,
                    0,
                    0);

                // Gyro is read only when a sensor was enabled for the device and the optional
                // export exists. The per-device buffer is safe to reuse because every read happens
                // under the lock.
                if (device.GyroSensor is { } sensorType && native.GetSensorData is not null
                    && native.GetSensorData(device.Handle, sensorType, device.GyroBuffer, device.GyroBuffer.Length))
                {
                    // Gyro data order: pitch, yaw, roll.
                    snapshot = snapshot with
                    {
                        HasGyro = true,
                        GyroPitch = device.GyroBuffer[0],
                        GyroYaw = device.GyroBuffer[1],
                        GyroRoll = device.GyroBuffer[2]
                    };
                }

                return true;
            }
            catch (Exception ex) when (ex is SEHException or EntryPointNotFoundException)
            {
                // If the gyro read throws, the snapshot already holds the button and stick values,
                // so callers must go by the false return.
                _logger.Error("SDL3 controller state read failed.", ex);
                return false;
            }
        }
    }

    public bool TrySetRumble(Guid controllerId, float lowFrequency, float highFrequency)
    {
        // Unlike the other public members, this returns false after disposal instead of throwing,
        // and also when the runtime lacks SDL_RumbleGamepad.
        if (_disposed || _native?.Rumble is not { } rumble)
        {
            return false;
        }

        lock (_syncRoot)
        {
            if (!_devices.TryGetValue(controllerId, out var device))
            {
                return false;
            }

            try
            {
                // Each strength is clamped to 0..1 and scaled to 0..65535 with banker's rounding,
                // so 0.5 gives 32767.5, which rounds to 32768. The effect lasts up to 5000 ms, so
                // a caller holding rumble must call again before then, and 0, 0 sets both motors
                // to zero.
                return rumble(
                    device.Handle,
                    (ushort)Math.Round(Math.Clamp(lowFrequency, 0f, 1f) * ushort.MaxValue),
                    (ushort)Math.Round(Math.Clamp(highFrequency, 0f, 1f) * ushort.MaxValue),
                    durationMilliseconds: 5000);
            }
            catch (Exception ex) when (ex is SEHException or EntryPointNotFoundException)
            {
                // Native failures are swallowed here without logging, unlike the state and battery
                // reads.
                return false;
            }
        }
    }

    public bool TryGetBattery(Guid controllerId, out ControllerBattery battery)
    {
        ThrowIfDisposed();
        battery = default;
        if (_native?.GetPowerInfo is not { } getPowerInfo)
        {
            return false;
        }

        lock (_syncRoot)
        {
            if (!_devices.TryGetValue(controllerId, out var device))
            {
                return false;
            }

            try
            {
                var state = getPowerInfo(device.Handle, out var rawPercent);
                // SDL reports -1 when the percentage is unknown, so any value outside 0..100
                // becomes null and the level becomes Unknown.
                int? percent = rawPercent is >= 0 and <= 100 ? rawPercent : null;
                var level = percent is { } value
                    ? ControllerBattery.LevelFromPercent(value)
                    : ControllerBatteryLevel.Unknown;
                // Example: Charging with 40 percent gives Charging with LevelFromPercent(40).
                // Charged with no percentage is reported as High at 100. NoBattery becomes Wired
                // and drops the percentage.
                battery = state switch
                {
                    PowerStateOnBattery => new ControllerBattery(ControllerPowerState.OnBattery, level, percent),
                    PowerStateNoBattery => new ControllerBattery(ControllerPowerState.Wired, ControllerBatteryLevel.Unknown),
                    PowerStateCharging => new ControllerBattery(ControllerPowerState.Charging, level, percent),
                    PowerStateCharged => new ControllerBattery(ControllerPowerState.Charged, ControllerBatteryLevel.High, percent ?? 100),
                    _ => new ControllerBattery(ControllerPowerState.Unknown, level, percent)
                };
                // An error state (-1) still falls to the default arm and fills an Unknown battery,
                // but the method reports false.
                return state != PowerStateError;
            }
            catch (Exception ex) when (ex is SEHException or EntryPointNotFoundException)
            {
                _logger.Error("SDL3 battery read failed.", ex);
                return false;
            }
        }
    }

    public IReadOnlyList<ControllerBackendStatus> GetBackendStatuses()
    {
        ThrowIfDisposed();
        // Always a single SDL3 entry; the device count takes the lock through
        // GetConnectedControllers.
        return
        [
            new ControllerBackendStatus("SDL3", _backendState, _backendMessage, GetConnectedControllers().Count)
        ];
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Marking disposal first makes ThrowIfDisposed callers fail and TrySetRumble return false
        // while teardown proceeds.
        _disposed = true;
        // The timer is stopped before the lock is taken, so the periodic scans end before the
        // native calls below.
        _scanTimer.Dispose();
        lock (_syncRoot)
        {
            if (_native is { } native)
            {
                // Gamepads are closed, SDL is quit, and only then is the library freed, because
                // every delegate points into the loaded library.
                foreach (var device in _devices.Values)
                {
                    native.CloseGamepad(device.Handle);
                }

                // Initialized is true only after SDL_Init succeeded, so Quit is never called on an
                // SDL that failed to start.
                if (native.Initialized)
                {
                    native.Quit();
                }

                native.Unload();
            }

            _devices.Clear();
            _native = null;
        }
    }

    private bool TryInitializeNative()
    {
        try
        {
            var runtime = Sdl3RuntimeProbe.Probe();
            if (!runtime.IsAvailable)
            {
                // An Incompatible runtime is reported as Error; every other unavailable state is
                // reported as Unavailable.
                var unavailableState = runtime.State == Sdl3RuntimeState.Incompatible
                    ? ControllerBackendState.Error
                    : ControllerBackendState.Unavailable;
                SetBackendStatus(unavailableState, runtime.Message);
                _logger.Information(runtime.Message);
                return false;
            }

            // The probe reported the runtime as available, so LoadPath is expected to be set here.
            var native = SdlNative.Load(runtime.LoadPath!);
            // The hint is set before Init so that SDL keeps delivering controller input while the
            // app window lacks focus. It is skipped when SDL_SetHint is not exported.
            native.SetHint?.Invoke("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");
            if (!native.Init(SdlInitGamepad))
            {
                // When Init fails, the library is freed and _native stays null, so every later
                // read returns false.
                native.Unload();
                SetBackendStatus(
                    ControllerBackendState.Unavailable,
                    "SDL3.dll was found but gamepad initialization failed.");
                _logger.Information("SDL3.dll was found but SDL gamepad initialization failed; continuing with XInput.");
                return false;
            }

            native.Initialized = true;
            _native = native;
            SetBackendStatus(ControllerBackendState.Ready, "SDL3.dll is loaded and ready.");
            return true;
        }
        catch (DllNotFoundException)
        {
            SetBackendStatus(ControllerBackendState.Unavailable, "SDL3.dll was not found next to the app.");
            _logger.Information("SDL3 native runtime could not be loaded; continuing with XInput only.");
            return false;
        }
        catch (Exception ex) when (ex is BadImageFormatException or EntryPointNotFoundException)
        {
            SetBackendStatus(ControllerBackendState.Error, "The SDL3 runtime is incompatible with this app.");
            _logger.Error("SDL3 native runtime is incompatible; continuing with XInput.", ex);
            return false;
        }
    }

    private bool ShouldSkip(SdlNative native, uint instanceId, out string reason)
    {
        // The reason stays empty when the device is kept.
        reason = string.Empty;
        // Xbox 360 and Xbox One pads are read through XInput.
        if (native.GetGamepadTypeForId?.Invoke(instanceId) is GamepadTypeXbox360 or GamepadTypeXboxOne)
        {
            reason = "Xbox pad, read through XInput";
            return true;
        }

        // Only suppress the app's own emulated controller. A different physical
        // device with the same vendor/product may still be exposed by SDL, and
        // suppression by VID/PID alone would exclude it permanently.
        if (_virtualFilter is { } filter
            && !filter.PresentBefore.Contains(instanceId)
            && native.GetGamepadVendorForId?.Invoke(instanceId) == filter.VendorId
            && native.GetGamepadProductForId?.Invoke(instanceId) == filter.ProductId)
        {
            reason = "the app's own virtual controller";
            return true;
        }

        return false;
    }

    private void SetBackendStatus(ControllerBackendState state, string message)
    {
        // Repeating the same state and message raises no event, so listeners see only real
        // changes. The event fires on the calling thread.
        if (_backendState == state && string.Equals(_backendMessage, message, StringComparison.Ordinal))
        {
            return;
        }

        _backendState = state;
        _backendMessage = message;
        BackendStatusChanged?.Invoke(this, EventArgs.Empty);
    }

    private static Guid SdlControllerId(uint instanceId)
    {
        // SDL generates device GUIDs from VID/PID and bus metadata. The joystick
        // instance id is the runtime key that actually distinguishes multiple
        // controllers of the same model.
        return Guid.Parse($"7EA74B70-0200-4000-A000-{instanceId:D12}");
    }

    /// <summary>
    /// Dividing by 32767 maps 32767 to 1 and 16384 to about 0.5. Dividing -32768 would give
    /// slightly below -1, so it is pinned to -1.
    /// </summary>
    private static float NormalizeAxis(short value) =>
        Math.Clamp(value <= short.MinValue ? -1f : value / (float)short.MaxValue, -1f, 1f);

    /// <summary>
    /// SDL triggers run from 0 to 32767; any negative value clamps to 0.
    /// </summary>
    private static float NormalizeTrigger(short value) =>
        Math.Clamp(value / (float)short.MaxValue, 0f, 1f);

    /// <summary>
    /// Reads a NUL-terminated UTF-8 string owned by the native side, returning null for a null
    /// pointer or an empty string.
    /// </summary>
    private static string? ReadUtf8(nint value)
    {
        if (value == IntPtr.Zero)
        {
            return null;
        }

        var bytes = new List<byte>();
        // At most 1024 bytes are read, so a longer string is cut there, and a cut inside a
        // multi-byte character decodes as a replacement character.
        for (var offset = 0; offset < 1024; offset++)
        {
            var next = Marshal.ReadByte(value, offset);
            if (next == 0)
            {
                break;
            }

            bytes.Add(next);
        }
        return bytes.Count == 0 ? null : System.Text.Encoding.UTF8.GetString(bytes.ToArray());
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// Returns the enabled sensor type, the value TryGetState expects in GyroSensor, or null when
    /// the optional sensor exports are missing or no sensor can be enabled.
    /// </summary>
    private int? EnableGyro(SdlNative native, nint handle)
    {
        if (native.HasSensor is null || native.SetSensorEnabled is null)
        {
            return null;
        }

        // Try the combined gyro first, then the right and left sensors.
        int[] candidates = [SensorGyro, SensorGyroRight, SensorGyroLeft];
        foreach (var sensor in candidates)
        {
            try
            {
                // A sensor is chosen only if the pad has it and enabling it succeeds; otherwise
                // the next candidate is tried.
                if (!native.HasSensor(handle, sensor) || !native.SetSensorEnabled(handle, sensor, true))
                {
                    continue;
                }

                return sensor;
            }
            catch (Exception ex) when (ex is SEHException or EntryPointNotFoundException)
            {
                // A native failure gives up at once instead of trying the remaining sensors.
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// PresentBefore holds the instance ids that were open or skipped when the filter was set; only
    /// devices absent from it can be suppressed as the virtual controller.
    /// </summary>
    private sealed record VirtualDeviceFilter(ushort VendorId, ushort ProductId, HashSet<uint> PresentBefore);

    private sealed partial record SdlDevice(
        Guid Id,
        nint Handle,
        uint InstanceId,
        string Name,
        int Slot,
        int? GyroSensor)
    {
        /// <summary>Scratch buffer for SDL_GetGamepadSensorData (pitch, yaw, roll).</summary>
        public float[] GyroBuffer { get; } = new float[3];

        /// <summary>
        /// VendorId, ProductId and DevicePath sit outside the positional list and default to zero
        /// or null unless set with an init.
        /// </summary>
        public ushort VendorId { get; init; }

        public ushort ProductId { get; init; }

        public string? DevicePath { get; init; }
    }

    /// <summary>
    /// Owns the loaded library handle and the delegates bound to its exports; the delegates are
    /// valid only until Unload.
    /// </summary>
    private sealed class SdlNative
    {
        private SdlNative(nint libraryHandle)
        {
            LibraryHandle = libraryHandle;
            // Required exports throw EntryPointNotFoundException when missing, which makes Load
            // fail.
            Init = GetDelegate<InitDelegate>("SDL_Init");
            Quit = GetDelegate<QuitDelegate>("SDL_Quit");
            PumpEvents = GetDelegate<PumpEventsDelegate>("SDL_PumpEvents");
            GetGamepads = GetDelegate<GetGamepadsDelegate>("SDL_GetGamepads");
            Free = GetDelegate<FreeDelegate>("SDL_free");
            OpenGamepad = GetDelegate<OpenGamepadDelegate>("SDL_OpenGamepad");
            CloseGamepad = GetDelegate<CloseGamepadDelegate>("SDL_CloseGamepad");
            GetGamepadName = GetDelegate<GetGamepadNameDelegate>("SDL_GetGamepadName");
            GetButton = GetDelegate<GetButtonDelegate>("SDL_GetGamepadButton");
            GetAxis = GetDelegate<GetAxisDelegate>("SDL_GetGamepadAxis");
            // These optional exports become null when missing, and each caller checks for null
            // before use.
            GetPowerInfo = TryGetDelegate<GetPowerInfoDelegate>("SDL_GetGamepadPowerInfo");
            Rumble = TryGetDelegate<RumbleDelegate>("SDL_RumbleGamepad");
            SetHint = TryGetDelegate<SetHintDelegate>("SDL_SetHint");
            GetGamepadTypeForId = TryGetDelegate<GetTypeForIdDelegate>("SDL_GetGamepadTypeForID");
            GetGamepadVendorForId = TryGetDelegate<GetIdForIdDelegate>("SDL_GetGamepadVendorForID");
            GetGamepadProductForId = TryGetDelegate<GetIdForIdDelegate>("SDL_GetGamepadProductForID");
            GetGamepadPathForId = TryGetDelegate<GetPathForIdDelegate>("SDL_GetGamepadPathForID");
            HasSensor = TryGetDelegate<HasSensorDelegate>("SDL_GamepadHasSensor");
            SetSensorEnabled = TryGetDelegate<SetSensorEnabledDelegate>("SDL_SetGamepadSensorEnabled");
            GetSensorData = TryGetDelegate<GetSensorDataDelegate>("SDL_GetGamepadSensorData");
        }

        public nint LibraryHandle { get; }
        /// <summary>
        /// Set by TryInitializeNative only after Init returns true; Dispose reads it to decide
        /// whether to call Quit.
        /// </summary>
        public bool Initialized { get; set; }
        public InitDelegate Init { get; }
        public QuitDelegate Quit { get; }
        public PumpEventsDelegate PumpEvents { get; }
        public GetGamepadsDelegate GetGamepads { get; }
        public FreeDelegate Free { get; }
        public OpenGamepadDelegate OpenGamepad { get; }
        public CloseGamepadDelegate CloseGamepad { get; }
        public GetGamepadNameDelegate GetGamepadName { get; }
        public GetButtonDelegate GetButton { get; }
        public GetAxisDelegate GetAxis { get; }
        public GetPowerInfoDelegate? GetPowerInfo { get; }
        public RumbleDelegate? Rumble { get; }
        public SetHintDelegate? SetHint { get; }
        public GetTypeForIdDelegate? GetGamepadTypeForId { get; }
        public GetIdForIdDelegate? GetGamepadVendorForId { get; }
        public GetIdForIdDelegate? GetGamepadProductForId { get; }
        public GetPathForIdDelegate? GetGamepadPathForId { get; }
        public HasSensorDelegate? HasSensor { get; }
        public SetSensorEnabledDelegate? SetSensorEnabled { get; }
        public GetSensorDataDelegate? GetSensorData { get; }

        public static SdlNative Load(string libraryPath)
        {
            var libraryHandle = NativeLibrary.Load(libraryPath);
            try
            {
                // If a required export is missing, the constructor throws and the handle is freed
                // before rethrowing, so the library is not left loaded.
                return new SdlNative(libraryHandle);
            }
            catch
            {
                NativeLibrary.Free(libraryHandle);
                throw;
            }
        }

        /// <summary>
        /// Frees the library, so no delegate from this instance may be called afterwards.
        /// </summary>
        public void Unload()
        {
            if (LibraryHandle != IntPtr.Zero)
            {
                NativeLibrary.Free(LibraryHandle);
            }
        }

        private T GetDelegate<T>(string name) where T : Delegate
        {
            var export = NativeLibrary.GetExport(LibraryHandle, name);
            return Marshal.GetDelegateForFunctionPointer<T>(export);
        }

        private T? TryGetDelegate<T>(string name) where T : Delegate
        {
            return NativeLibrary.TryGetExport(LibraryHandle, name, out var export)
                ? Marshal.GetDelegateForFunctionPointer<T>(export)
                : null;
        }

        /// <summary>
        /// SDL3 returns a one-byte C bool, so the return value is marshaled as I1 and not as a
        /// four-byte Win32 BOOL.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public delegate bool InitDelegate(uint flags);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void QuitDelegate();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void PumpEventsDelegate();

        /// <summary>
        /// Returns an SDL-allocated array of instance ids with its length in count; the memory is
        /// released through Free.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate nint GetGamepadsDelegate(out int count);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void FreeDelegate(nint memory);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate nint OpenGamepadDelegate(uint instanceId);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CloseGamepadDelegate(nint gamepad);

        /// <summary>
        /// The returned string belongs to SDL and is read with ReadUtf8, never freed here.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate nint GetGamepadNameDelegate(nint gamepad);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public delegate bool GetButtonDelegate(nint gamepad, int button);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate short GetAxisDelegate(nint gamepad, int axis);

        /// <summary>
        /// The return value is one of the PowerState constants, and percent is -1 when SDL does not
        /// know the charge.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int GetPowerInfoDelegate(nint gamepad, out int percent);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public delegate bool RumbleDelegate(nint gamepad, ushort lowFrequency, ushort highFrequency, uint durationMilliseconds);

        /// <summary>
        /// Both strings are marshaled as UTF-8, which SDL expects for hint names and values.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public delegate bool SetHintDelegate(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int GetTypeForIdDelegate(uint instanceId);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate ushort GetIdForIdDelegate(uint instanceId);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate nint GetPathForIdDelegate(uint instanceId);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public delegate bool HasSensorDelegate(nint gamepad, int sensorType);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public delegate bool SetSensorEnabledDelegate(nint gamepad, int sensorType, [MarshalAs(UnmanagedType.I1)] bool enabled);

        /// <summary>
        /// The [Out] array is copied back after the call; TryGetState passes the three-slot buffer
        /// and its length as count.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public delegate bool GetSensorDataDelegate(nint gamepad, int sensorType, [Out] float[] data, int count);
    }
}
