using ControllerMapper.Services.Logging;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace ControllerMapper.Mouse;

public sealed class SendInputMouseOutput : IMouseOutput
{
    private readonly IAppLogger _logger;

    public SendInputMouseOutput(IAppLogger logger)
    {
        _logger = logger;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint inputCount, NativeInput[] inputs, int size);

    private readonly object _syncRoot = new();
    private readonly HashSet<MouseButton> _pressedButtons = new();

    public void ButtonDown(MouseButton button)
    {
        lock (_syncRoot)
        {
            // A repeated press of a held button sends nothing, so each press pairs with exactly one
            // release.
            if (!_pressedButtons.Add(button))
                return;

            var (flags, data) = ButtonFlags(button, up: false);
            if (!Send(flags, data, 0, 0, $"mouse button {button} down"))
            {
                // A press SendInput refused is not tracked, so no release follows it.
                _pressedButtons.Remove(button);
            }
        }
    }

    public void ButtonUp(MouseButton button)
    {
        lock (_syncRoot)
        {
            // Buttons that were never tracked as pressed produce no release event.
            if (!_pressedButtons.Remove(button))
                return;

            var (flags, data) = ButtonFlags(button, up: true);
            Send(flags, data, 0, 0, $"mouse button {button} up");
        }
    }

    public void Wheel(int delta)
    {
        if (delta == 0)
            return;

        lock (_syncRoot)
        {
            // The wheel has no held state: one event per call, never released.
            Send(NativeInput.MouseEventWheel, unchecked((uint)delta), 0, 0, "mouse wheel");
        }
    }

    public void MoveRelative(int dx, int dy)
    {
        if (dx == 0 && dy == 0)
            return;

        lock (_syncRoot)
        {
            Send(NativeInput.MouseEventMove, 0, dx, dy, "mouse move");
        }
    }

    public void ReleaseAll()
    {
        lock (_syncRoot)
        {
            // Iterates over a copy, and the set is cleared even if some releases fail.
            foreach (var button in _pressedButtons.ToArray())
            {
                var (flags, data) = ButtonFlags(button, up: true);
                Send(flags, data, 0, 0, $"mouse button {button} up");
            }

            _pressedButtons.Clear();
        }
    }

    /// <summary>
    /// X buttons share one flag pair and tell themselves apart in the data field.
    /// </summary>
    private static (uint Flags, uint Data) ButtonFlags(MouseButton button, bool up) => button switch
    {
        MouseButton.Right => (up ? NativeInput.MouseEventRightUp : NativeInput.MouseEventRightDown, 0u),
        MouseButton.Middle => (up ? NativeInput.MouseEventMiddleUp : NativeInput.MouseEventMiddleDown, 0u),
        MouseButton.XButton1 => (up ? NativeInput.MouseEventXUp : NativeInput.MouseEventXDown, NativeInput.XButton1Data),
        MouseButton.XButton2 => (up ? NativeInput.MouseEventXUp : NativeInput.MouseEventXDown, NativeInput.XButton2Data),
        _ => (up ? NativeInput.MouseEventLeftUp : NativeInput.MouseEventLeftDown, 0u)
    };

    private bool Send(uint flags, uint data, int dx, int dy, string what)
    {
        var input = new NativeInput
        {
            Type = NativeInput.InputMouse,
            Mouse = new MouseInput
            {
                DeltaX = dx,
                DeltaY = dy,
                MouseData = data,
                Flags = flags
            }
        };

        var inputs = new[] { input };
        var sent = SendInput(1, inputs, Marshal.SizeOf<NativeInput>());
        if (sent == 1)
            return true;

        _logger.Error($"SendInput failed while sending {what}.", new Win32Exception(Marshal.GetLastWin32Error()));
        return false;
    }

    /// <summary>
    /// The mouse member is the largest of the native INPUT union, so Marshal.SizeOf matches the
    /// native INPUT size without the keyboard and hardware members.
    /// </summary>
    private struct NativeInput
    {
        public uint Type;
        public MouseInput Mouse;

        internal const uint InputMouse = 0;
        internal const uint MouseEventMove = 0x0001;
        internal const uint MouseEventLeftDown = 0x0002;
        internal const uint MouseEventLeftUp = 0x0004;
        internal const uint MouseEventRightDown = 0x0008;
        internal const uint MouseEventRightUp = 0x0010;
        internal const uint MouseEventMiddleDown = 0x0020;
        internal const uint MouseEventMiddleUp = 0x0040;
        internal const uint MouseEventXDown = 0x0080;
        internal const uint MouseEventXUp = 0x0100;
        internal const uint MouseEventWheel = 0x0800;
        internal const uint XButton1Data = 0x0001;
        internal const uint XButton2Data = 0x0002;
    }

    private struct MouseInput
    {
        public int DeltaX;
        public int DeltaY;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }
}
