using System.ComponentModel;
using System.Runtime.InteropServices;
using ControllerMapper.Services.Logging;

namespace ControllerMapper.Mouse;

/// <summary>
/// Raw Input for the mouse (RegisterRawInputDevices, WM_INPUT), received in the background by a
/// message-only window on a thread of its own. Relative motion is summed until TakeDelta. Motion
/// without a device, which is what SendInput produces, is left out, so the app's own cursor output
/// never feeds back into it.
/// </summary>
public sealed class RawMouseInput : IRawMouseInput, IDisposable
{
    /// <summary>
    /// This is WM_INPUT. The two codes below sit in the WM_APP range and are private to this
    /// window.
    /// </summary>
    private const int WmInput = 0x00FF;
    /// <summary>Posted to the window to register or remove the mouse as last configured.</summary>
    private const int WmReconfigure = 0x8001;
    /// <summary>Posted to the window to remove the mouse, destroy the window and end the thread.</summary>
    private const int WmStop = 0x8002;
    /// <summary>
    /// RID_INPUT copies the header together with the device data.
    /// </summary>
    private const uint RawInputData = 0x10000003;
    private const uint RawInputTypeMouse = 0;
    /// <summary>
    /// MOUSE_MOVE_ABSOLUTE means LastX and LastY hold a position rather than a delta, so summing
    /// them would be meaningless.
    /// </summary>
    private const ushort MouseMoveAbsolute = 0x0001;
    private const ushort GenericDesktopPage = 0x01;
    private const ushort MouseUsage = 0x02;
    private const uint RegisterInputSink = 0x00000100;
    private const uint RegisterRemove = 0x00000001;
    /// <summary>
    /// HWND_MESSAGE makes the window one that is never shown and receives only messages.
    /// </summary>
    private static readonly nint MessageOnlyParent = -3;

    private delegate nint WindowProc(nint window, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(NativeRawInputDevice[] devices, uint count, uint size);

    [DllImport("user32.dll")]
    private static extern uint GetRawInputData(nint rawInput, uint command, out NativeRawInput data, ref uint size, uint headerSize);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClassEx(in NativeWindowClass windowClass);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowEx(uint exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint window);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool UnregisterClass(string className, nint instance);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint DefWindowProc(nint window, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out NativeMessage message, nint window, uint filterMin, uint filterMax);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint DispatchMessage(in NativeMessage message);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostMessage(nint window, int message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern void PostQuitMessage(int exitCode);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? moduleName);

    private readonly IAppLogger _logger;
    private readonly object _syncRoot = new();
    // Kept in a field so the delegate Windows calls is never collected.
    private readonly WindowProc _windowProc;
    // Each instance registers its own class, whose window procedure is this instance's delegate.
    private readonly string _windowClassName = "NebulaControllerMapper.RawMouse." + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Configure waits on this until Run has created the window or given up.
    /// </summary>
    private readonly ManualResetEventSlim _ready = new(false);
    private Thread? _thread;
    private nint _window;
    private bool _enabled;
    /// <summary>
    /// Read and written only on the window thread, inside Register.
    /// </summary>
    private bool _registered;
    private bool _disposed;
    /// <summary>
    /// Summed on the window thread and taken by TakeDelta on another, hence _syncRoot.
    /// </summary>
    private int _deltaX;
    private int _deltaY;

    public RawMouseInput(IAppLogger logger)
    {
        _logger = logger;
        _windowProc = OnWindowMessage;
    }

    public (int X, int Y) TakeDelta()
    {
        lock (_syncRoot)
        {
            var delta = (_deltaX, _deltaY);
            _deltaX = 0;
            _deltaY = 0;
            return delta;
        }
    }

    public void Configure(bool enabled)
    {
        lock (_syncRoot)
        {
            if (_disposed || _enabled == enabled)
            {
                return;
            }

            _enabled = enabled;
            // A change starts from zero, so motion from before it is never reported after it.
            _deltaX = 0;
            _deltaY = 0;
            // The thread starts on the first enable and lives until Dispose; disabling later only
            // removes the registration.
            if (_thread is null)
            {
                if (!enabled)
                {
                    return;
                }

                _thread = new Thread(Run)
                {
                    IsBackground = true,
                    Name = "Raw mouse input"
                };
                _thread.Start();
                // This waits while holding the lock, so Run must set _ready before taking
                // _syncRoot, or this never returns.
                _ready.Wait();
            }

            // _window stays 0 when creation failed, and then nothing is registered. Registration
            // is posted because it runs on the thread that owns the window.
            if (_window != 0)
            {
                PostMessage(_window, WmReconfigure, 0, 0);
            }
        }
    }

    public void Dispose()
    {
        lock (_syncRoot)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _enabled = false;
            if (_thread is null)
            {
                return;
            }

            if (_window != 0)
            {
                PostMessage(_window, WmStop, 0, 0);
            }
        }

        // Joined outside the lock, because queued messages handled before WmStop take _syncRoot
        // and joining under it could deadlock.
        _thread.Join();
        _ready.Dispose();
    }

    private void Run()
    {
        var instance = GetModuleHandle(null);
        var windowClass = new NativeWindowClass
        {
            Size = (uint)Marshal.SizeOf<NativeWindowClass>(),
            WindowProc = Marshal.GetFunctionPointerForDelegate(_windowProc),
            Instance = instance,
            ClassName = _windowClassName
        };
        RegisterClassEx(windowClass);
        _window = CreateWindowEx(0, _windowClassName, string.Empty, 0, 0, 0, 0, 0, MessageOnlyParent, 0, instance, 0);
        if (_window == 0)
        {
            _logger.Error("Creating the raw mouse input window failed.", new Win32Exception(Marshal.GetLastWin32Error()));
            // Set on failure too, so Configure is not left waiting.
            _ready.Set();
            return;
        }

        _ready.Set();
        // GetMessage returns 0 for the WM_QUIT that WmStop posts and -1 on error; both end the
        // loop.
        while (GetMessage(out var message, 0, 0, 0) > 0)
        {
            DispatchMessage(message);
        }

        UnregisterClass(_windowClassName, instance);
    }

    private nint OnWindowMessage(nint window, uint message, nint wParam, nint lParam)
    {
        switch (message)
        {
            case WmInput:
                ReadInput(lParam);
                // DefWindowProc frees the input, as WM_INPUT requires.
                break;
            case WmReconfigure:
                // Reads the current _enabled rather than a value carried in the message, so
                // several queued requests settle on the latest setting.
                bool enabled;
                lock (_syncRoot)
                {
                    enabled = _enabled;
                }

                Register(window, enabled);
                return 0;
            case WmStop:
                // The registration targets this window, so it is removed before the window is
                // destroyed.
                Register(window, false);
                DestroyWindow(window);
                PostQuitMessage(0);
                return 0;
        }

        return DefWindowProc(window, message, wParam, lParam);
    }

    /// <summary>
    /// The input sink flag keeps motion coming while another window has the focus, as in a game.
    /// </summary>
    private void Register(nint window, bool enabled)
    {
        if (_registered == enabled)
        {
            return;
        }

        // Removal must name no target window, while the sink flag needs one.
        var device = new NativeRawInputDevice
        {
            UsagePage = GenericDesktopPage,
            Usage = MouseUsage,
            Flags = enabled ? RegisterInputSink : RegisterRemove,
            Target = enabled ? window : 0
        };
        if (RegisterRawInputDevices(new[] { device }, 1, (uint)Marshal.SizeOf<NativeRawInputDevice>()))
        {
            // Changed only on success, so after a failure the next request tries again.
            _registered = enabled;
            return;
        }

        _logger.Error($"RegisterRawInputDevices failed while {(enabled ? "adding" : "removing")} the mouse.", new Win32Exception(Marshal.GetLastWin32Error()));
    }

    private void ReadInput(nint rawInput)
    {
        var size = (uint)Marshal.SizeOf<NativeRawInput>();
        // uint.MaxValue is the failure return, and the buffer fits the mouse form only.
        if (GetRawInputData(rawInput, RawInputData, out var data, ref size, (uint)Marshal.SizeOf<NativeRawInputHeader>()) == uint.MaxValue
            || data.Header.Type != RawInputTypeMouse
            || data.Header.Device == 0
            || (data.Mouse.Flags & MouseMoveAbsolute) != 0)
        {
            return;
        }

        lock (_syncRoot)
        {
            // Messages already queued when reading stopped are dropped.
            if (_enabled)
            {
                _deltaX += data.Mouse.LastX;
                _deltaY += data.Mouse.LastY;
            }
        }
    }

    private struct NativeRawInputDevice
    {
        public ushort UsagePage;
        public ushort Usage;
        public uint Flags;
        public nint Target;
    }

    private struct NativeRawInputHeader
    {
        public uint Type;
        public uint Size;
        public nint Device;
        public nint WParam;
    }

    private struct NativeRawMouse
    {
        /// <summary>
        /// Default sequential layout pads two bytes after Flags, putting Buttons at offset 4 as in
        /// RAWMOUSE.
        /// </summary>
        public ushort Flags;
        public uint Buttons;
        public uint RawButtons;
        public int LastX;
        public int LastY;
        public uint ExtraInformation;
    }

    /// <summary>The mouse member of the RAWINPUT union; only the mouse is registered.</summary>
    private struct NativeRawInput
    {
        public NativeRawInputHeader Header;
        public NativeRawMouse Mouse;
    }

    /// <summary>
    /// Unicode makes the class name strings marshal as wide characters, matching the Unicode
    /// imports.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeWindowClass
    {
        public uint Size;
        public uint Style;
        public nint WindowProc;
        public int ClassExtra;
        public int WindowExtra;
        public nint Instance;
        public nint Icon;
        public nint Cursor;
        public nint Background;
        public string? MenuName;
        public string ClassName;
        public nint SmallIcon;
    }

    private struct NativeMessage
    {
        public nint Window;
        public uint Message;
        public nuint WParam;
        public nint LParam;
        public uint Time;
        public int X;
        public int Y;
    }
}
