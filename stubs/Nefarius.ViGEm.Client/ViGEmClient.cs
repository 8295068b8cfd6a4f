// Stand-in for the ViGEm client library (Nefarius.ViGEm.Client) and the ViGEmBus driver: it holds
// only the members ViGEmVirtualController calls and behaves as an installed bus, kept in memory.

using Nefarius.ViGEm.Client.Exceptions;
using Nefarius.ViGEm.Client.Targets;

namespace Nefarius.ViGEm.Client;

/// <summary>A connection to the bus; creates the virtual pads.</summary>
public sealed class ViGEmClient : IDisposable
{
    /// <summary>Throws VigemBusNotFoundException when the bus is not installed.</summary>
    public ViGEmClient()
    {
        if (!ViGEmBus.IsInstalled)
        {
            throw new VigemBusNotFoundException();
        }
    }

    public IXbox360Controller CreateXbox360Controller() => new Xbox360Controller();

    public IDualShock4Controller CreateDualShock4Controller() => new DualShock4Controller();

    public void Dispose()
    {
    }
}

/// <summary>A virtual pad that can be unplugged.</summary>
public interface IVirtualGamepad
{
    void Disconnect();
}

/// <summary>The bus: whether it is installed and which pads are plugged in.</summary>
internal static class ViGEmBus
{
    private static readonly List<VirtualTarget> PluggedTargets = [];

    internal static bool IsInstalled { get; set; } = true;

    internal static VirtualTarget[] Plugged
    {
        get
        {
            lock (PluggedTargets)
            {
                return [.. PluggedTargets];
            }
        }
    }

    /// <summary>Plugs a pad in; an Xbox 360 pad gets the lowest free XInput slot.</summary>
    internal static int? Plug(VirtualTarget target)
    {
        lock (PluggedTargets)
        {
            PluggedTargets.Add(target);
            if (target is not Xbox360Controller)
            {
                return null;
            }

            int slot = 0;
            while (PluggedTargets.Any(t => t.Slot == slot))
            {
                slot++;
            }

            return slot;
        }
    }

    internal static void Unplug(VirtualTarget target)
    {
        lock (PluggedTargets)
        {
            PluggedTargets.Remove(target);
        }
    }
}

/// <summary>A pad on the bus: plugs in and out and keeps its last submitted report by control name.</summary>
internal abstract class VirtualTarget : IVirtualGamepad
{
    private readonly object _syncRoot = new();
    private readonly Dictionary<string, int> _pending = [];
    private Dictionary<string, int> _report = [];

    internal bool IsConnected { get; private set; }

    internal int? Slot { get; private set; }

    /// <summary>The last report taken by the bus.</summary>
    internal IReadOnlyDictionary<string, int> Report
    {
        get
        {
            lock (_syncRoot)
            {
                return _report;
            }
        }
    }

    public bool AutoSubmitReport { get; set; } = true;

    public void Connect()
    {
        Slot = ViGEmBus.Plug(this);
        IsConnected = true;
    }

    public void Disconnect()
    {
        RequirePlugged();
        ViGEmBus.Unplug(this);
        IsConnected = false;
        Slot = null;
    }

    public void SubmitReport()
    {
        RequirePlugged();
        lock (_syncRoot)
        {
            _report = new Dictionary<string, int>(_pending);
        }
    }

    protected void Set(string control, int value)
    {
        lock (_syncRoot)
        {
            _pending[control] = value;
        }

        if (AutoSubmitReport && IsConnected)
        {
            SubmitReport();
        }
    }

    private void RequirePlugged()
    {
        if (!IsConnected)
        {
            throw new VigemTargetNotPluggedInException();
        }
    }
}
