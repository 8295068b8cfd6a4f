using System;

namespace ControllerMapper.Input;

/// <summary>
/// As a positional record, two devices are equal only when every member matches, including
/// VendorId, ProductId and DevicePath.
/// </summary>
public sealed record ControllerDevice(
    Guid Id,
    string Name,
    ControllerKind Kind,
    ControllerConnectionState ConnectionState,
    int Slot,
    bool HasGyro = false,
    /// <summary>
    /// Информация для детектора PS4 DualShock 4 feature report filter.
    /// Для XInput и backend'ов, где SDL не отдаёт VID/PID, остаётся 0.
    /// </summary>
    ushort VendorId = 0,
    /// <summary>
    /// Информация для детектора PS4 DualShock 4 feature report filter.
    /// Для XInput и backend'ов, где SDL не отдаёт VID/PID, остаётся 0.
    /// </summary>
    ushort ProductId = 0,
    /// <summary>
    /// Путь устройства для детектора PS4 controller'а.
    /// По умолчанию null.
    /// </summary>
    string? DevicePath = null)
{
    /// <summary>
    /// Any kind other than XInput or SdlGamepad falls back to the Unknown text. The text is looked
    /// up again on every read.
    /// </summary>
    public string TypeDisplayName => Kind switch
    {
        ControllerKind.XInput => Localization.Localizer.T("Device.Kind.XInput"),
        ControllerKind.SdlGamepad => Localization.Localizer.T("Device.Kind.Sdl"),
        _ => Localization.Localizer.T("Device.Kind.Unknown"),
    };

    /// <summary>
    /// Every state other than Connected is shown as Disconnected.
    /// </summary>
    public string StatusDisplayName => ConnectionState == ControllerConnectionState.Connected
        ? Localization.Localizer.T("Status.Connected")
        : Localization.Localizer.T("Status.Disconnected");
}
