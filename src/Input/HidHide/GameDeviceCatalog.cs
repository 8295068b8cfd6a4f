/*
 * Lists the present Windows devices that look like game controllers by reading SetupAPI registry
 * properties, and gives each one an instance ID, a display name, USB vendor and product IDs, and
 * whether it sits under a virtual-controller bus. Enumerate drives the walk and calls the property
 * helpers for each device, ParseVidPid for the IDs and IsVirtual, which climbs the device tree
 * through cfgmgr32. InstancePathFromDevicePath turns a device interface path into the same
 * instance-ID form, so callers can match the two.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ControllerMapper.Input.HidHide;

public static class GameDeviceCatalog
{
    /// <summary>
    /// Flags for SetupDiGetClassDevs: only devices currently present, across every setup class,
    /// since no class GUID is passed.
    /// </summary>
    private const uint DigcfPresent = 0x0000_0002;
    private const uint DigcfAllClasses = 0x0000_0004;
    /// <summary>
    /// SPDRP property codes are read per device through SetupDiGetDeviceRegistryProperty, while
    /// CmDrpHardwareId is the cfgmgr32 code for the same hardware-ID list on a devnode.
    /// </summary>
    private const uint SpdrpDeviceDesc = 0x0000_0000;
    private const uint SpdrpHardwareId = 0x0000_0001;
    private const uint SpdrpCompatibleIds = 0x0000_0002;
    private const uint SpdrpClass = 0x0000_0007;
    private const uint SpdrpFriendlyName = 0x0000_000C;
    private const uint CmDrpHardwareId = 0x0000_0002;

    /// <summary>
    /// Mirrors SP_DEVINFO_DATA, and Size must hold the struct's own marshalled size before the
    /// first enumeration call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DevInfoData
    {
        public uint Size;
        public Guid ClassGuid;
        public uint DevInst;
        public nint Reserved;
    }

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
    private static extern nint SetupDiGetClassDevs(nint classGuid, string? enumerator, nint parent, uint flags);

    [DllImport("setupapi.dll")]
    private static extern bool SetupDiEnumDeviceInfo(nint set, uint index, ref DevInfoData info);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceInstanceId(nint set, ref DevInfoData info, StringBuilder id, int size, out int required);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceRegistryProperty(nint set, ref DevInfoData info, uint property, out uint type, byte[]? buffer, uint size, out uint required);

    [DllImport("setupapi.dll")]
    private static extern bool SetupDiDestroyDeviceInfoList(nint set);

    [DllImport("cfgmgr32.dll")]
    private static extern uint CM_Get_Parent(out uint parent, uint devInst, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern uint CM_Get_DevNode_Registry_Property(uint devInst, uint property, out uint type, byte[]? buffer, ref uint length, uint flags);

    public static IReadOnlyList<GameDevice> Enumerate()
    {
        var devices = new List<GameDevice>();
        // A null class GUID with DigcfAllClasses returns every present device; -1 is the
        // invalid-handle value, in which case the empty list is returned.
        var set = SetupDiGetClassDevs(0, null, 0, DigcfPresent | DigcfAllClasses);
        if (set == -1) return devices;
        try
        {
            var info = new DevInfoData { Size = (uint)Marshal.SizeOf<DevInfoData>() };
            // Enumeration ends when SetupDiEnumDeviceInfo returns false past the last index, and
            // the same info struct is refilled on each pass.
            for (uint index = 0; SetupDiEnumDeviceInfo(set, index, ref info); index++)
            {
                var deviceClass = Property(set, ref info, SpdrpClass);
                var hardwareIds = MultiProperty(set, ref info, SpdrpHardwareId);
                // A device is kept either as an Xbox-style USB composite function, judged by setup
                // class, or as a HID device whose hardware or compatible IDs include the
                // game-controller collection ID.
                var usbFunction = deviceClass is "XnaComposite" or "XboxComposite";
                var game = deviceClass == "HIDClass" && hardwareIds.Concat(MultiProperty(set, ref info, SpdrpCompatibleIds)).Any(id => id.Equals("HID_DEVICE_SYSTEM_GAME", StringComparison.OrdinalIgnoreCase));
                if (!usbFunction && !game) continue;
                // Devices whose instance ID cannot be read are skipped, since that ID is the key
                // callers use.
                var instance = InstanceId(set, ref info);
                if (instance is null) continue;
                var (vid, pid) = ParseVidPid(instance, hardwareIds);
                // The name falls back from friendly name to device description to the instance ID,
                // so it is never null.
                var name = Property(set, ref info, SpdrpFriendlyName) ?? Property(set, ref info, SpdrpDeviceDesc) ?? instance;
                devices.Add(new(instance, name, vid, pid, IsVirtual(info.DevInst)));
            }
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
        return devices;
    }

    /// <summary>
    /// Example: \\?\hid#vid_1234&amp;pid_abcd#7&amp;1a&amp;0&amp;0000#{…} loses the \\?\ prefix and
    /// the interface GUID suffix, then becomes HID\VID_1234&amp;PID_ABCD\7&amp;1A&amp;0&amp;0000.
    /// Empty input, or input without the \\?\ prefix, gives null.
    /// </summary>
    public static string? InstancePathFromDevicePath(string? devicePath)
    {
        if (string.IsNullOrEmpty(devicePath) || !devicePath.StartsWith(@"\\?\", StringComparison.Ordinal)) return null;
        var instance = devicePath[4..];
        var guid = instance.LastIndexOf("#{", StringComparison.Ordinal);
        if (guid > 0) instance = instance[..guid];
        return instance.Replace('#', '\\').ToUpperInvariant();
    }

    /// <summary>
    /// The instance ID is tried before the hardware IDs, and the first string holding VID_ and PID_
    /// each followed by four hex digits wins. Example: HID\VID_1234&amp;PID_ABCD yields (0x1234,
    /// 0xABCD), that is (4660, 43981). If no string parses, the result is (0, 0).
    /// </summary>
    public static (ushort Vid, ushort Pid) ParseVidPid(string instance, IEnumerable<string> hardwareIds)
    {
        foreach (var id in hardwareIds.Prepend(instance))
        {
            var upper = id.ToUpperInvariant();
            var vid = upper.IndexOf("VID_", StringComparison.Ordinal);
            var pid = upper.IndexOf("PID_", StringComparison.Ordinal);
            // The +8 bounds ensure that four characters follow each four-character marker before
            // the slices are taken.
            if (vid >= 0 && pid >= 0 && vid + 8 <= upper.Length && pid + 8 <= upper.Length
                && ushort.TryParse(upper.AsSpan(vid + 4, 4), System.Globalization.NumberStyles.HexNumber, null, out var parsedVid)
                && ushort.TryParse(upper.AsSpan(pid + 4, 4), System.Globalization.NumberStyles.HexNumber, null, out var parsedPid))
                return (parsedVid, parsedPid);
        }
        return (0, 0);
    }

    /// <summary>
    /// Walks at most six ancestors up the device tree and stops early when CM_Get_Parent fails at
    /// the root. The device counts as virtual if any ancestor's hardware ID mentions ViGEmBus or
    /// HidHide; its own IDs are not checked.
    /// </summary>
    private static bool IsVirtual(uint devInst)
    {
        var current = devInst;
        for (var depth = 0; depth < 6 && CM_Get_Parent(out var parent, current, 0) == 0; depth++)
        {
            if (DevNodeHardwareIds(parent).Any(id => id.Contains("ViGEmBus", StringComparison.OrdinalIgnoreCase) || id.Contains("HidHide", StringComparison.OrdinalIgnoreCase)))
                return true;
            current = parent;
        }
        return false;
    }

    private static string[] DevNodeHardwareIds(uint devInst)
    {
        uint length = 0;
        // The first call, with a null buffer, only asks for the byte length, and a zero length
        // yields an empty array.
        _ = CM_Get_DevNode_Registry_Property(devInst, CmDrpHardwareId, out _, null, ref length, 0);
        if (length == 0) return [];
        var buffer = new byte[length];
        if (CM_Get_DevNode_Registry_Property(devInst, CmDrpHardwareId, out _, buffer, ref length, 0) != 0) return [];
        // The property is a list of UTF-16 strings separated and ended by nulls, so splitting on
        // '\0' and dropping empties gives the entries.
        return Encoding.Unicode.GetString(buffer, 0, (int)length).Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    private static string? InstanceId(nint set, ref DevInfoData info)
    {
        // The buffer is fixed at 512 characters; a longer ID makes the call fail, and the device
        // is then treated as having no ID.
        var buffer = new StringBuilder(512);
        return SetupDiGetDeviceInstanceId(set, ref info, buffer, buffer.Capacity, out _) ? buffer.ToString() : null;
    }

    private static string? Property(nint set, ref DevInfoData info, uint property)
    {
        var values = MultiProperty(set, ref info, property);
        // For single-string properties the split gives one element, so the first is taken, or null
        // when the property is absent.
        return values.Length == 0 ? null : values[0];
    }

    private static string[] MultiProperty(nint set, ref DevInfoData info, uint property)
    {
        // This size query passes a null buffer only to learn the needed byte count in required.
        SetupDiGetDeviceRegistryProperty(set, ref info, property, out _, null, 0, out var required);
        if (required == 0) return [];
        var buffer = new byte[required];
        if (!SetupDiGetDeviceRegistryProperty(set, ref info, property, out _, buffer, required, out _)) return [];
        return Encoding.Unicode.GetString(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }
}
