/*
 * Reads and writes the HidHide driver's blacklist, whitelist and active flag through Win32
 * CreateFile and DeviceIoControl. Each operation opens a fresh handle, makes one or two control
 * calls, and disposes the handle before returning, so nothing is kept between calls. List reads
 * first ask for the needed size, then fill a buffer of that size and decode it with MultiString.
 * List writes encode with MultiString and send the bytes as input. Failures raise Win32Exception
 * with the last Win32 error, except Availability, which returns a status instead.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ControllerMapper.Input.HidHide;

/// <summary>
/// Direct access to the HidHide control device.
/// </summary>
public sealed class HidHideDriver : IHidHideControl
{
    private const string ControlDevice = @"\\.\HidHide";
    private const uint GetWhitelistCode = 2147573760; // 0x80016000
    private const uint SetWhitelistCode = 2147573764; // 0x80016004
    private const uint GetBlacklistCode = 2147573768; // 0x80016008
    private const uint SetBlacklistCode = 2147573772; // 0x8001600C
    private const uint GetActiveCode = 2147573776;    // 0x80016010
    private const uint SetActiveCode = 2147573780;    // 0x80016014

    public HidHideAvailability Availability
    {
        get
        {
            using var device = Open();
            if (!device.IsInvalid)
            {
                return HidHideAvailability.Ready;
            }

            // The last error must be read straight after Open; any code other than 5 is reported
            // as NotInstalled.
            return Marshal.GetLastWin32Error() == 5 // ERROR_ACCESS_DENIED
                ? HidHideAvailability.AccessDenied
                : HidHideAvailability.NotInstalled;
        }
    }

    public IReadOnlyList<string> GetBlacklist() => GetList(GetBlacklistCode);

    public void SetBlacklist(IEnumerable<string> deviceInstancePaths)
        => SetList(SetBlacklistCode, deviceInstancePaths);

    public IReadOnlyList<string> GetWhitelist() => GetList(GetWhitelistCode);

    public void SetWhitelist(IEnumerable<string> applicationPaths)
        => SetList(SetWhitelistCode, applicationPaths);

    public bool GetActive()
    {
        using var device = OpenOrThrow();
        var output = new byte[1];
        // The driver fills one byte, and any nonzero value means active.
        Check(DeviceIoControl(device, GetActiveCode, null, 0, output, 1, out _, IntPtr.Zero));
        return output[0] != 0;
    }

    public void SetActive(bool active)
    {
        using var device = OpenOrThrow();
        var input = new[] { (byte)(active ? 1 : 0) };
        Check(DeviceIoControl(device, SetActiveCode, input, 1, null, 0, out _, IntPtr.Zero));
    }

    private IReadOnlyList<string> GetList(uint code)
    {
        using var device = OpenOrThrow();

        // A null output buffer is intentional: the driver responds with the required length.
        DeviceIoControl(device, code, null, 0, null, 0, out var required, IntPtr.Zero);
        if (required == 0)
        {
            return Array.Empty<string>();
        }

        var buffer = new byte[required];
        Check(DeviceIoControl(device, code, null, 0, buffer, required, out var returned, IntPtr.Zero));
        // The byte count the driver returned, not the buffer size, limits decoding; Decode also
        // clamps to the buffer and rounds down to whole characters, so 7 bytes decode as 6.
        return MultiString.Decode(buffer, (int)returned);
    }

    private void SetList(uint code, IEnumerable<string> values)
    {
        using var device = OpenOrThrow();
        // Null or empty entries are dropped, and an empty sequence still sends two bytes, one
        // terminating null character.
        var buffer = MultiString.Encode(values);
        Check(DeviceIoControl(device, code, buffer, (uint)buffer.Length, null, 0, out _, IntPtr.Zero));
    }

    private static SafeFileHandle Open() => CreateFile(
        ControlDevice,
        0x80000000, // GENERIC_READ
        0x3,        // share read/write
        IntPtr.Zero,
        3,          // OPEN_EXISTING
        0,
        IntPtr.Zero);

    private static SafeFileHandle OpenOrThrow()
    {
        var handle = Open();
        if (handle.IsInvalid)
        {
            // The error is captured before Dispose so the exception reports the CreateFile
            // failure.
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw new Win32Exception(error);
        }

        return handle;
    }

    private static void Check(bool ok)
    {
        // Called directly after each DeviceIoControl so the last error still belongs to that call.
        if (!ok)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(
        string name,
        uint access,
        uint share,
        IntPtr security,
        uint creation,
        uint flags,
        IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(
        SafeFileHandle device,
        uint code,
        byte[]? input,
        uint inputSize,
        byte[]? output,
        uint outputSize,
        out uint returned,
        IntPtr overlapped);
}
