using System.Runtime.InteropServices;

namespace ControllerMapper.Input.Sdl3;

public sealed partial class Sdl3ControllerProvider : IControllerReader
{
    /// <summary>
    /// Opens the gamepads SDL lists that are not open or skipped yet and closes those that are gone.
    /// With <paramref name="notify"/>, a change of the set raises DevicesChanged after the lock is
    /// released; Start's first scan is silent.
    /// </summary>
    private void ScanDevices(bool notify)
    {
        ControllerDevice[]? changedDevices = null;
        lock (_syncRoot)
        {
            if (_disposed || _native is not { } native)
            {
                return;
            }

            try
            {
                // Pumping lets SDL notice pads that were plugged in or removed since the last scan.
                native.PumpEvents();
                var instanceIds = ReadGamepadIds(native);
                var changed = false;

                foreach (var device in _devices.Values.Where(device => !instanceIds.Contains(device.InstanceId)).ToArray())
                {
                    native.CloseGamepad(device.Handle);
                    _devices.Remove(device.Id);
                    changed = true;
                    _logger.Information($"SDL3 controller disconnected: {device.Name}.");
                }

                // A skipped pad that is unplugged is examined again when it comes back.
                _skippedIds.IntersectWith(instanceIds);

                for (var slot = 0; slot < instanceIds.Count; slot++)
                {
                    var instanceId = instanceIds[slot];
                    var id = SdlControllerId(instanceId);
                    if (_devices.ContainsKey(id) || _skippedIds.Contains(instanceId))
                    {
                        continue;
                    }

                    if (ShouldSkip(native, instanceId, out var reason))
                    {
                        _skippedIds.Add(instanceId);
                        _logger.Information($"SDL3 controller {instanceId} skipped: {reason}.");
                        continue;
                    }

                    // A pad that fails to open is tried again on the next scan.
                    var handle = native.OpenGamepad(instanceId);
                    if (handle == IntPtr.Zero)
                    {
                        continue;
                    }

                    var name = ReadUtf8(native.GetGamepadName(handle)) ?? $"SDL Controller {slot + 1}";
                    _devices[id] = new SdlDevice(id, handle, instanceId, name, slot, EnableGyro(native, handle))
                    {
                        VendorId = native.GetGamepadVendorForId?.Invoke(instanceId) ?? 0,
                        ProductId = native.GetGamepadProductForId?.Invoke(instanceId) ?? 0,
                        DevicePath = native.GetGamepadPathForId is { } getPath ? ReadUtf8(getPath(instanceId)) : null
                    };
                    changed = true;
                    _logger.Information($"SDL3 controller connected: {name}.");
                }

                if (notify && changed)
                {
                    changedDevices = _devices.Values.Select(device => device.ToControllerDevice()).ToArray();
                }
            }
            catch (Exception ex) when (ex is SEHException or EntryPointNotFoundException)
            {
                _logger.Error("SDL3 controller scan failed.", ex);
                return;
            }
        }

        if (changedDevices is not null)
        {
            DevicesChanged?.Invoke(this, new ControllerDevicesChangedEventArgs(changedDevices));
        }
    }

    /// <summary>
    /// SDL_GetGamepads returns an SDL-allocated array of instance ids that the caller frees.
    /// </summary>
    private static List<uint> ReadGamepadIds(SdlNative native)
    {
        var pointer = native.GetGamepads(out var count);
        var instanceIds = new List<uint>(Math.Max(count, 0));
        if (pointer == IntPtr.Zero)
        {
            return instanceIds;
        }

        try
        {
            for (var index = 0; index < count; index++)
            {
                instanceIds.Add((uint)Marshal.ReadInt32(pointer, index * sizeof(uint)));
            }
        }
        finally
        {
            native.Free(pointer);
        }

        return instanceIds;
    }

    private sealed partial record SdlDevice
    {
        public ControllerDevice ToControllerDevice() => new(
            Id,
            Name,
            ControllerKind.SdlGamepad,
            ControllerConnectionState.Connected,
            Slot,
            HasGyro: GyroSensor is not null,
            VendorId,
            ProductId,
            DevicePath);
    }
}
