using ControllerMapper.Services.Logging;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Input;

namespace ControllerMapper.Keyboard;

public sealed class SendInputKeyboardOutput : IKeyboardOutput
{
    private readonly IAppLogger _logger;

    public SendInputKeyboardOutput(IAppLogger logger)
    {
        _logger = logger;
    }

    private const uint MapVirtualKeyVirtualKeyToScanCodeEx = 4;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint inputCount, NativeInput[] inputs, int size);

    [DllImport("user32.dll", EntryPoint = "MapVirtualKeyW")]
    private static extern uint MapVirtualKey(uint code, uint mapType);

    private readonly object _syncRoot = new();
    private readonly HashSet<Key> _pressedKeys = new();

    public void KeyDown(Key key)
    {
        if (key == Key.None)
            return;

        lock (_syncRoot)
        {
            // A repeated press of a held key sends nothing, so each press pairs with exactly one
            // release.
            if (!_pressedKeys.Add(key))
                return;

            if (!SendKey(key, keyUp: false))
            {
                // If SendInput fails, the key is not tracked, so no release is sent for a press
                // that never happened.
                _pressedKeys.Remove(key);
            }
        }
    }

    public void KeyUp(Key key)
    {
        if (key == Key.None)
            return;

        lock (_syncRoot)
        {
            // Keys that were never tracked as pressed produce no release event.
            if (!_pressedKeys.Remove(key))
                return;

            SendKey(key, keyUp: true);
        }
    }

    public void ReleaseAll()
    {
        lock (_syncRoot)
        {
            // Iterates over a copy, and the set is cleared even if some releases fail.
            foreach (var key in _pressedKeys.ToArray())
            {
                SendKey(key, keyUp: true);
            }

            _pressedKeys.Clear();
        }
    }

    private bool SendKey(Key key, bool keyUp)
    {
        var virtualKey = (ushort)KeyInterop.VirtualKeyFromKey(key);
        var scanCode = MapVirtualKey(virtualKey, MapVirtualKeyVirtualKeyToScanCodeEx);
        var keyboardInput = CreateKeyboardInput(virtualKey, scanCode, keyUp);
        var input = new NativeInput
        {
            Type = NativeInput.InputKeyboard,
            Data = new NativeInputUnion { Keyboard = keyboardInput }
        };

        var inputs = new[] { input };
        var sent = SendInput(1, inputs, Marshal.SizeOf<NativeInput>());
        if (sent == 1)
            return true;

        _logger.Error($"SendInput failed while sending keyboard key {key}.", new Win32Exception(Marshal.GetLastWin32Error()));
        return false;
    }

    private static KeyboardInput CreateKeyboardInput(ushort virtualKey, uint scanCode, bool keyUp)
    {
        var flags = keyUp ? NativeInput.KeyEventKeyUp : 0u;

        // Scan codes with an E1 prefix, or none at all, fall back to sending the virtual key.
        if (scanCode != 0 && (scanCode >> 8) != 0xE1)
        {
            flags |= NativeInput.KeyEventScanCode;
            // An E0 prefix marks an extended key; only the low byte goes into ScanCode and the
            // prefix becomes the extended flag.
            if ((scanCode >> 8) == 0xE0)
            {
                flags |= NativeInput.KeyEventExtendedKey;
            }

            return new KeyboardInput
            {
                ScanCode = (ushort)(scanCode & 0xFF),
                Flags = flags
            };
        }

        return new KeyboardInput
        {
            VirtualKey = virtualKey,
            Flags = flags
        };
    }

    /// <summary>
    /// The mouse member sizes the union as the OS expects, so Marshal.SizeOf matches the native
    /// INPUT size.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct NativeInputUnion
    {
        [FieldOffset(0)]
        public KeyboardInput Keyboard;

        [FieldOffset(0)]
        public MouseInput Mouse;
    }

    private struct NativeInput
    {
        public uint Type;
        public NativeInputUnion Data;

        internal const uint InputKeyboard = 1;
        internal const uint KeyEventExtendedKey = 0x0001;
        internal const uint KeyEventKeyUp = 0x0002;
        internal const uint KeyEventScanCode = 0x0008;
    }

    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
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
