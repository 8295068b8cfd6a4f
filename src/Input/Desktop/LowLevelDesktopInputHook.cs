using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Input;
using ControllerMapper.Services.Logging;
using MouseButton = ControllerMapper.Mouse.MouseButton;

namespace ControllerMapper.Input.Desktop;

/// <summary>
/// The low-level keyboard and mouse hooks (WH_KEYBOARD_LL, WH_MOUSE_LL), installed on a thread of
/// their own that pumps messages, as Windows calls them there. Injected events, such as this app's
/// own SendInput output, pass by unreported, so an output never rebinds itself.
/// </summary>
public sealed class LowLevelDesktopInputHook : IDesktopInputHook, IDisposable
{
    private const int KeyboardLowLevelHook = 13;
    private const int MouseLowLevelHook = 14;
    private const int WmQuit = 0x0012;
    private const int WmKeyDown = 0x0100;
    private const int WmKeyUp = 0x0101;
    private const int WmSysKeyDown = 0x0104;
    private const int WmSysKeyUp = 0x0105;
    private const int WmMouseMove = 0x0200;
    private const int WmLeftButtonDown = 0x0201;
    private const int WmLeftButtonUp = 0x0202;
    private const int WmRightButtonDown = 0x0204;
    private const int WmRightButtonUp = 0x0205;
    private const int WmMiddleButtonDown = 0x0207;
    private const int WmMiddleButtonUp = 0x0208;
    private const int WmMouseWheel = 0x020A;
    private const int WmXButtonDown = 0x020B;
    private const int WmXButtonUp = 0x020C;
    /// <summary>Posted to the hook thread to install or remove hooks as last configured.</summary>
    private const int WmReconfigure = 0x8001;
    /// <summary>
    /// The injected bit is 0x10 for keyboard events but 0x01 for mouse events.
    /// </summary>
    private const uint KeyboardInjectedFlag = 0x10;
    private const uint MouseInjectedFlag = 0x01;
    /// <summary>
    /// PM_NOREMOVE: the peek only creates the queue and takes no message.
    /// </summary>
    private const uint NoRemove = 0;

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hookId, HookProc proc, nint module, uint threadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out NativeMessage message, nint window, uint filterMin, uint filterMax);

    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out NativeMessage message, nint window, uint filterMin, uint filterMax, uint remove);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostThreadMessage(uint threadId, int message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint point);

    [DllImport("user32.dll", EntryPoint = "ClipCursor")]
    private static extern bool ClipCursorTo(in NativeRect rect);

    [DllImport("user32.dll", EntryPoint = "ClipCursor")]
    private static extern bool ClipCursorFree(nint rect);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? moduleName);

    private readonly IAppLogger _logger;
    /// <summary>
    /// Guards the wanted hooks, the cursor lock, thread start and disposal.
    /// </summary>
    private readonly object _syncRoot = new();
    // Kept in fields so the delegates Windows calls are never collected.
    private readonly HookProc _keyboardProc;
    private readonly HookProc _mouseProc;
    /// <summary>
    /// Set once the hook thread has its id and message queue; Configure waits on it before posting.
    /// </summary>
    private readonly ManualResetEventSlim _ready = new(false);
    private Thread? _thread;
    private uint _threadId;
    private bool _wantKeyboard;
    private bool _wantMouse;
    private nint _keyboardHook;
    private nint _mouseHook;
    /// <summary>
    /// Read on the hook thread without the lock, hence volatile.
    /// </summary>
    private volatile Func<DesktopInput, bool, bool>? _handler;
    private volatile bool _lockCursor;
    private NativeRect _lockRect;
    private bool _disposed;

    public LowLevelDesktopInputHook(IAppLogger logger)
    {
        _logger = logger;
        _keyboardProc = KeyboardProc;
        _mouseProc = MouseProc;
    }

    public Func<DesktopInput, bool, bool>? Handler
    {
        get => _handler;
        set => _handler = value;
    }

    /// <summary>
    /// Clips the cursor to the one pixel it is on. The mouse hook renews the clip on every move, as
    /// other windows may free it.
    /// </summary>
    public bool LockCursor
    {
        get => _lockCursor;
        set
        {
            lock (_syncRoot)
            {
                if (_lockCursor == value)
                {
                    return;
                }

                if (value && GetCursorPos(out var point))
                {
                    // Right and Bottom are exclusive, so a cursor at (200, 150) is clipped to the
                    // single pixel 200..201 by 150..151.
                    _lockRect = new NativeRect { Left = point.X, Top = point.Y, Right = point.X + 1, Bottom = point.Y + 1 };
                    ClipCursorTo(_lockRect);
                }
                else
                {
                    ClipCursorFree(0);
                }

                // Written after _lockRect, so the mouse hook, which reads both without the lock,
                // sees the new rectangle once the flag is true.
                _lockCursor = value;
            }
        }
    }

    public void Configure(bool keyboard, bool mouse)
    {
        lock (_syncRoot)
        {
            // Unchanged wishes return early, so repeated calls post nothing.
            if (_disposed || (_wantKeyboard == keyboard && _wantMouse == mouse))
            {
                return;
            }

            _wantKeyboard = keyboard;
            _wantMouse = mouse;
            if (_thread is null)
            {
                // Removing hooks before any were installed starts no thread.
                if (!keyboard && !mouse)
                {
                    return;
                }

                // A background thread, so a running hook thread does not keep the process alive.
                _thread = new Thread(Run)
                {
                    IsBackground = true,
                    Name = "Desktop input hook"
                };
                _thread.Start();
                // Waits until Run has set _threadId and created its queue; a post before that
                // could find no queue.
                _ready.Wait();
            }

            // The thread reads the wishes under the lock when this arrives, so several posts
            // before it runs all apply the latest state.
            PostThreadMessage(_threadId, WmReconfigure, 0, 0);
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
            // Cleared first so hook callbacks that start after this call no handler.
            _handler = null;
            if (_lockCursor)
            {
                _lockCursor = false;
                ClipCursorFree(0);
            }

            if (_thread is null)
            {
                return;
            }

            // Makes GetMessage return 0 and end the loop. The post happens inside the lock and the
            // join after it, because ApplyHooks takes _syncRoot and a join under the lock could
            // deadlock.
            PostThreadMessage(_threadId, WmQuit, 0, 0);
        }

        // The hook thread removes its hooks as its message loop ends.
        _thread.Join();
        _ready.Dispose();
    }

    private void Run()
    {
        // Configure reads this only after _ready is set, which orders the write before the read.
        _threadId = GetCurrentThreadId();
        // Peeking creates this thread's message queue, so posts to it can no longer be lost.
        PeekMessage(out _, 0, 0, 0, NoRemove);
        _ready.Set();
        // GetMessage returns 0 on WM_QUIT and -1 on error; both end the loop. Hook callbacks run
        // on this thread while it waits here.
        while (GetMessage(out var message, 0, 0, 0) > 0)
        {
            // Thread messages have no window; the check keeps out a window message with the same
            // number.
            if (message.Window == 0 && message.Message == WmReconfigure)
            {
                ApplyHooks();
            }
        }

        // Removed on the thread that installed them, once the loop has ended.
        RemoveHook(ref _keyboardHook);
        RemoveHook(ref _mouseHook);
    }

    /// <summary>Runs on the hook thread, which owns the hook handles.</summary>
    private void ApplyHooks()
    {
        bool keyboard;
        bool mouse;
        lock (_syncRoot)
        {
            keyboard = _wantKeyboard;
            mouse = _wantMouse;
        }

        ApplyHook(keyboard, KeyboardLowLevelHook, _keyboardProc, ref _keyboardHook, "keyboard");
        ApplyHook(mouse, MouseLowLevelHook, _mouseProc, ref _mouseHook, "mouse");
    }

    private void ApplyHook(bool wanted, int hookId, HookProc proc, ref nint hook, string what)
    {
        if (!wanted)
        {
            RemoveHook(ref hook);
            return;
        }

        if (hook != 0)
        {
            return;
        }

        // Thread id 0 hooks the whole desktop; low-level hooks take the module handle of this
        // process and need no DLL.
        hook = SetWindowsHookEx(hookId, proc, GetModuleHandle(null), 0);
        if (hook == 0)
        {
            // The handle stays 0, so any later WmReconfigure that still wants this hook tries
            // again.
            _logger.Error($"Installing the low-level {what} hook failed.", new Win32Exception(Marshal.GetLastWin32Error()));
        }
    }

    private static void RemoveHook(ref nint hook)
    {
        if (hook != 0)
        {
            UnhookWindowsHookEx(hook);
            hook = 0;
        }
    }

    private nint KeyboardProc(int code, nint wParam, nint lParam)
    {
        // A negative code must go straight to CallNextHookEx. The handler is read once, so
        // clearing it concurrently cannot null it mid-call.
        if (code >= 0 && _handler is { } handler)
        {
            var data = Marshal.PtrToStructure<KeyboardHookData>(lParam);
            var message = (int)wParam;
            var isDown = message is WmKeyDown or WmSysKeyDown;
            if ((data.Flags & KeyboardInjectedFlag) == 0 && (isDown || message is WmKeyUp or WmSysKeyUp))
            {
                // Key.None is not a valid key input, so it is passed on unreported.
                var key = KeyInterop.KeyFromVirtualKey((int)data.VirtualKey);
                if (key != Key.None && handler(DesktopInput.ForKey(key), isDown))
                {
                    // A nonzero result keeps the event from every later hook and window.
                    return 1;
                }
            }
        }

        // Windows ignores the first argument, so 0 serves.
        return CallNextHookEx(0, code, wParam, lParam);
    }

    private nint MouseProc(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            var data = Marshal.PtrToStructure<MouseHookData>(lParam);
            var message = (int)wParam;
            if ((data.Flags & MouseInjectedFlag) == 0)
            {
                // Moves are never reported or swallowed; they only renew the clip while the cursor
                // is locked.
                if (message == WmMouseMove)
                {
                    if (_lockCursor)
                    {
                        ClipCursorTo(_lockRect);
                    }
                }
                else if (_handler is { } handler
                    && ToDesktopInput(message, data.MouseData) is { } input
                    && handler(input.Input, input.IsDown))
                {
                    return 1;
                }
            }
        }

        return CallNextHookEx(0, code, wParam, lParam);
    }

    /// <summary>
    /// A wheel notch is reported as a press, as it has no release. Other messages, such as the
    /// horizontal wheel, give null.
    /// </summary>
    private static (DesktopInput Input, bool IsDown)? ToDesktopInput(int message, uint mouseData)
    {
        // The high word carries the X button number or the signed wheel delta.
        var highWord = (short)(mouseData >> 16);
        // Only 2 gives XButton2; any other value, including 1, gives XButton1.
        var xButton = highWord == 2 ? MouseButton.XButton2 : MouseButton.XButton1;
        return message switch
        {
            WmLeftButtonDown => (DesktopInput.ForMouse(MouseButton.Left), true),
            WmLeftButtonUp => (DesktopInput.ForMouse(MouseButton.Left), false),
            WmRightButtonDown => (DesktopInput.ForMouse(MouseButton.Right), true),
            WmRightButtonUp => (DesktopInput.ForMouse(MouseButton.Right), false),
            WmMiddleButtonDown => (DesktopInput.ForMouse(MouseButton.Middle), true),
            WmMiddleButtonUp => (DesktopInput.ForMouse(MouseButton.Middle), false),
            WmXButtonDown => (DesktopInput.ForMouse(xButton), true),
            WmXButtonUp => (DesktopInput.ForMouse(xButton), false),
            WmMouseWheel => (new DesktopInput(highWord > 0 ? DesktopInputKind.MouseWheelUp : DesktopInputKind.MouseWheelDown, Key.None, MouseButton.Left), true),
            _ => null
        };
    }

    /// <summary>
    /// Field order and sizes follow KBDLLHOOKSTRUCT, as PtrToStructure copies in declaration order.
    /// </summary>
    private struct KeyboardHookData
    {
        public uint VirtualKey;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    /// <summary>
    /// Field order and sizes follow MSLLHOOKSTRUCT.
    /// </summary>
    private struct MouseHookData
    {
        public NativePoint Point;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Field order and sizes follow the Win32 MSG structure that GetMessage fills.
    /// </summary>
    private struct NativeMessage
    {
        public nint Window;
        public uint Message;
        public nuint WParam;
        public nint LParam;
        public uint Time;
        public NativePoint Point;
    }
}
