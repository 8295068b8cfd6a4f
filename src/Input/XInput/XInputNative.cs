using System.Runtime.InteropServices;

namespace ControllerMapper.Input.XInput;

/// <summary>
/// The xinput1_4.dll calls and structures the XInput reader uses. GetStateEx (ordinal 100) also
/// reports the Guide button, and GetCapabilitiesEx (ordinal 108) the USB vendor and product ids;
/// both throw <see cref="EntryPointNotFoundException"/> where the ordinal is absent.
/// </summary>
internal static class XInputNative
{
    private const string Library = "xinput1_4.dll";

    /// <summary>ERROR_SUCCESS.</summary>
    public const uint Success = 0;

    [Flags]
    public enum XInputButtons : ushort
    {
        DPadUp = 0x0001,
        DPadDown = 0x0002,
        DPadLeft = 0x0004,
        DPadRight = 0x0008,
        Start = 0x0010,
        Back = 0x0020,
        LeftThumb = 0x0040,
        RightThumb = 0x0080,
        LeftShoulder = 0x0100,
        RightShoulder = 0x0200,
        Guide = 0x0400,
        A = 0x1000,
        B = 0x2000,
        X = 0x4000,
        Y = 0x8000,
    }

    public enum BatteryDeviceType : byte
    {
        Gamepad = 0,
    }

    public enum BatteryType : byte
    {
        Disconnected = 0,
        Wired = 1,
        Alkaline = 2,
        NiMH = 3,
    }

    public enum BatteryLevel : byte
    {
        Empty = 0,
        Low = 1,
        Medium = 2,
        Full = 3,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct XInputGamepad
    {
        public ushort Buttons;
        public byte LeftTrigger;
        public byte RightTrigger;
        public short ThumbLX;
        public short ThumbLY;
        public short ThumbRX;
        public short ThumbRY;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct XInputState
    {
        public uint PacketNumber;
        public XInputGamepad Gamepad;

        /// <summary>GetStateEx writes four bytes more than XINPUT_STATE; GetState leaves them alone.</summary>
        public uint Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct XInputVibration
    {
        public ushort LeftMotorSpeed;
        public ushort RightMotorSpeed;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct XInputBatteryInformation
    {
        public byte BatteryType;
        public byte BatteryLevel;
    }

    [DllImport(Library, EntryPoint = "XInputGetState")]
    public static extern uint GetState(uint userIndex, out XInputState state);

    [DllImport(Library, EntryPoint = "#100")]
    public static extern uint GetStateEx(uint userIndex, out XInputState state);

    [DllImport(Library, EntryPoint = "XInputSetState")]
    public static extern uint SetState(uint userIndex, ref XInputVibration vibration);

    [DllImport(Library, EntryPoint = "XInputGetBatteryInformation")]
    public static extern uint GetBatteryInformation(uint userIndex, byte devType, out XInputBatteryInformation batteryInformation);

    /// <summary>
    /// Fills a 32-byte XINPUT_CAPABILITIES_EX; the vendor id is the u16 at offset 20 and the
    /// product id the u16 at offset 22. Reserved must be 1 and flags 0.
    /// </summary>
    [DllImport(Library, EntryPoint = "#108")]
    public static extern uint GetCapabilitiesEx(uint reserved, uint userIndex, uint flags, [Out] byte[] capabilities);
}
