/*
 * Immutable record for a game input device, identified by instance path and vendor/product ids.
 */
namespace ControllerMapper.Input.HidHide;

public sealed record GameDevice(string InstancePath, string Name, ushort VendorId, ushort ProductId, bool IsVirtual)
{
    /// <summary>
    /// Four uppercase hex digits each, e.g. 0x45E and 0x28E give "045E:028E".
    /// </summary>
    public string VidPid => $"{VendorId:X4}:{ProductId:X4}";
}
