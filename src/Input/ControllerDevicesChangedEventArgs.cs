/*
 * Event data that hands subscribers a read-only list of controller devices.
 */
using System.Collections.Generic;

namespace ControllerMapper.Input;

public sealed class ControllerDevicesChangedEventArgs : System.EventArgs
{
    public ControllerDevicesChangedEventArgs(IReadOnlyList<ControllerDevice> devices)
    {
        // The list is stored as given, and null is not rejected.
        Devices = devices;
    }

    public IReadOnlyList<ControllerDevice> Devices { get; }
}
