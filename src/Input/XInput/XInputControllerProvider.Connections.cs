namespace ControllerMapper.Input.XInput;

public sealed partial class XInputControllerProvider : IControllerReader
{
    /// <summary>
    /// Probes the four slots and records which hold a pad; hidden slots count as not connected.
    /// Slots that were being released are shown again from this scan on. With
    /// <paramref name="notify"/>, a change of the connected set raises DevicesChanged; Start's
    /// first scan passes false and stays silent.
    /// </summary>
    private void ScanConnections(bool notify)
    {
        if (_disposed)
        {
            return;
        }

        int[] releasing;
        lock (_syncRoot)
        {
            releasing = [.. _releasingSlots];
        }

        var present = new bool[ControllerCount];
        try
        {
            for (var slot = 0; slot < ControllerCount; slot++)
            {
                present[slot] = ReadState((uint)slot, out _) == XInputNative.Success;
            }
        }
        catch (DllNotFoundException)
        {
            if (_backendState != ControllerBackendState.Unavailable)
            {
                _logger.Information("xinput1_4.dll was not found; XInput controllers cannot be read.");
            }

            SetBackendStatus(ControllerBackendState.Unavailable, "xinput1_4.dll was not found.");
            return;
        }
        catch (EntryPointNotFoundException)
        {
            SetBackendStatus(ControllerBackendState.Error, "xinput1_4.dll does not provide XInputGetState.");
            return;
        }

        IReadOnlyList<ControllerDevice>? changedDevices = null;
        lock (_syncRoot)
        {
            _releasingSlots.ExceptWith(releasing);
            var changed = false;
            for (var slot = 0; slot < ControllerCount; slot++)
            {
                var connected = present[slot] && !IsHiddenLocked(slot);
                changed |= _connected[slot] != connected;
                _connected[slot] = connected;
            }

            if (changed && notify && !_disposed)
            {
                changedDevices = GetConnectedControllers();
            }
        }

        SetBackendStatus(ControllerBackendState.Ready, "XInput is ready.");
        if (changedDevices is not null)
        {
            DevicesChanged?.Invoke(this, new ControllerDevicesChangedEventArgs(changedDevices));
        }
    }
}
