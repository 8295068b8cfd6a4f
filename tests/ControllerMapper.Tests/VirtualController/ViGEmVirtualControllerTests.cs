using System.Diagnostics;
using System.Windows.Input;

using ControllerMapper.Input;
using ControllerMapper.Keyboard;
using ControllerMapper.Mapping;
using ControllerMapper.Mouse;
using ControllerMapper.Services.Logging;
using ControllerMapper.VirtualController;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.DualShock4;

namespace ControllerMapper.Tests.VirtualController;

/// <summary>The virtual pad against the stand-in bus, which is shared, so these tests run one at a time.</summary>
[Collection(ViGEmBusCollection.Name)]
public sealed class ViGEmVirtualControllerTests
{
    [Fact]
    public void Xbox360ConnectsWithItsSlotTakesReportsAndPassesRumbleBack()
    {
        using ViGEmVirtualController pad = new(new NullLogger());
        List<VirtualControllerState> seen = [];
        // StatusChanged can be raised off the test thread, so the list is locked.
        pad.StatusChanged += (_, _) => { lock (seen) seen.Add(pad.Status.State); };

        pad.Configure(VirtualControllerType.Xbox360);
        WaitUntil(() => { lock (seen) return seen.Contains(VirtualControllerState.Connected); });

        Assert.Equal(new VirtualControllerStatus(VirtualControllerState.Connected, VirtualControllerType.Xbox360, 0), pad.Status);
        // Connecting is reported before Connected.
        lock (seen) Assert.Equal([VirtualControllerState.Connecting, VirtualControllerState.Connected], seen);

        // The arguments are the buttons, then LX, LY, RX, RY, LT and RT. Menu is expected to
        // arrive as Start.
        pad.Submit(new VirtualPadState(ControllerButtons.A | ControllerButtons.Menu, 1f, -1f, 0f, 0f, 0f, 1f));
        Xbox360Controller target = Assert.Single(ViGEmBus.Plugged.OfType<Xbox360Controller>());
        Assert.Equal(1, target.Report["A"]);
        Assert.Equal(1, target.Report["Start"]);
        Assert.Equal(0, target.Report["B"]);
        Assert.Equal(short.MaxValue, target.Report["LeftThumbX"]);
        // Stick scaling is symmetric: -1 gives -32767, not short.MinValue.
        Assert.Equal(-short.MaxValue, target.Report["LeftThumbY"]);
        Assert.Equal(255, target.Report["RightTrigger"]);

        VirtualRumbleEventArgs? rumble = null;
        pad.RumbleReceived += (_, e) => rumble = e;
        // Motor bytes are divided by 255: 255 gives 1, and 51 gives 0.2.
        target.RaiseFeedback(255, 51);
        Assert.Equal(1f, rumble!.LowFrequency);
        // 51/255 is not exactly 0.2 as a float, so three decimals are compared.
        Assert.Equal(0.2f, rumble.HighFrequency, 3);
    }

    [Fact]
    public void SwitchingToOffUnplugsOnlyAfterTheGrace()
    {
        using ViGEmVirtualController pad = new(new NullLogger());
        pad.Configure(VirtualControllerType.Xbox360);
        WaitUntil(() => pad.Status.State == VirtualControllerState.Connected);
        Xbox360Controller target = Assert.Single(ViGEmBus.Plugged.OfType<Xbox360Controller>());

        // Asked back within the grace, the same pad stays plugged in.
        pad.Configure(VirtualControllerType.Off);
        // 300 ms stays inside the grace, so the pad is never unplugged.
        Thread.Sleep(300);
        pad.Configure(VirtualControllerType.Xbox360);
        Thread.Sleep(300);
        Assert.Same(target, Assert.Single(ViGEmBus.Plugged));

        Stopwatch timer = Stopwatch.StartNew();
        pad.Configure(VirtualControllerType.Off);
        WaitUntil(() => ViGEmBus.Plugged.Length == 0);

        // Unplugging waits at least 1.4 s after the second Off.
        Assert.True(timer.Elapsed >= TimeSpan.FromSeconds(1.4), $"unplugged after {timer.Elapsed}");
        Assert.False(target.IsConnected);
        WaitUntil(() => pad.Status == VirtualControllerStatus.Initial);
    }

    [Fact]
    public void DualShock4ReportTurnsTheDPadAndFlipsTheSticks()
    {
        using ViGEmVirtualController pad = new(new NullLogger());
        pad.Configure(VirtualControllerType.DualShock4);
        WaitUntil(() => pad.Status.State == VirtualControllerState.Connected);
        // A DualShock 4 gets no XInput slot.
        Assert.Null(pad.Status.XInputSlot);

        pad.Submit(new VirtualPadState(ControllerButtons.DPadUp | ControllerButtons.DPadLeft | ControllerButtons.DPadDown | ControllerButtons.Guide, 0f, 1f, 0f, -1f, 0.02f, 0.5f));
        IReadOnlyDictionary<string, int> report = Assert.Single(ViGEmBus.Plugged.OfType<DualShock4Controller>()).Report;

        // Up and down cancel, leaving left.
        Assert.Equal((int)DualShock4DPadDirection.West, report["DPad"]);
        Assert.Equal(1, report["Ps"]);
        Assert.Equal(0, report["LeftThumbY"]);
        Assert.Equal(255, report["RightThumbY"]);
        Assert.Equal(128, report["LeftThumbX"]);
        // An LT of 0.02 leaves the trigger button off, while an RT of 0.5 sets it.
        Assert.Equal(0, report["TriggerLeft"]);
        Assert.Equal(1, report["TriggerRight"]);
        // 0.5 × 255 = 127.5, which rounds to 128.
        Assert.Equal(128, report["RightTrigger"]);
    }

    [Fact]
    public void AMissingBusSetsTheErrorWithItsMessage()
    {
        // The flag is global, which is why this collection runs serially and the finally block
        // restores it.
        ViGEmBus.IsInstalled = false;
        try
        {
            using ViGEmVirtualController pad = new(new NullLogger());
            List<VirtualControllerState> seen = [];
            pad.StatusChanged += (_, _) => { lock (seen) seen.Add(pad.Status.State); };
            pad.Configure(VirtualControllerType.Xbox360);
            WaitUntil(() => pad.Status is { State: VirtualControllerState.Error, Type: VirtualControllerType.Xbox360 });

            // No retry loop starts.
            lock (seen) Assert.DoesNotContain(VirtualControllerState.Connecting, seen);
            Assert.False(string.IsNullOrEmpty(pad.Status.ErrorMessage));
            Assert.Empty(ViGEmBus.Plugged);

            // Nothing reaches a pad that is not there.
            pad.Submit(VirtualPadState.Neutral);
        }
        finally
        {
            ViGEmBus.IsInstalled = true;
        }
    }

    [Fact]
    public void TheReadersSkipTheOwnPadOnlyWhilePlugged()
    {
        using ViGEmVirtualController pad = new(new NullLogger());
        List<int?> ignoredSlots = [];
        // Each SDL filter call records how many pads were plugged at that moment, to prove the
        // order.
        List<(ushort? Vendor, ushort? Product, int PluggedThen)> sdlFilters = [];
        using VirtualPadReadbackFilter filter = new(
            pad,
            slot => { lock (ignoredSlots) ignoredSlots.Add(slot); },
            (vendor, product) => { lock (sdlFilters) sdlFilters.Add((vendor, product, ViGEmBus.Plugged.Length)); });

        pad.Configure(VirtualControllerType.Xbox360);
        WaitUntil(() => pad.Status.State == VirtualControllerState.Connected);
        // An Xbox 360 pad is hidden by its XInput slot, so no SDL vendor filter is set.
        lock (ignoredSlots) Assert.Equal(0, ignoredSlots[^1]);
        lock (sdlFilters) Assert.All(sdlFilters, f => Assert.Null(f.Vendor));

        pad.Configure(VirtualControllerType.DualShock4);
        WaitUntil(() => pad.Status is { State: VirtualControllerState.Connected, Type: VirtualControllerType.DualShock4 });
        // A DualShock 4 clears the slot filter and is hidden by vendor and product instead.
        lock (ignoredSlots) Assert.Null(ignoredSlots[^1]);
        lock (sdlFilters)
        {
            // Set before the pad was plugged in: SDL skips only a device that appears after it.
            var first = sdlFilters.First(f => f.Vendor is not null);
            Assert.Equal(((ushort?)0x054C, (ushort?)0x05C4, 0), first);
            Assert.Equal((ushort?)0x054C, sdlFilters[^1].Vendor);
        }

        pad.Configure(VirtualControllerType.Off);
        WaitUntil(() => pad.Status == VirtualControllerStatus.Initial);
        // Off clears both filters.
        lock (sdlFilters) Assert.Equal((null, null), (sdlFilters[^1].Vendor, sdlFilters[^1].Product));
        lock (ignoredSlots) Assert.Null(ignoredSlots[^1]);
    }

    [Fact]
    public void TheMapperWithAPadOutputDrivesThePadAndGetsItsRumble()
    {
        FakeSource source = new();
        using ViGEmVirtualController pad = new(new NullLogger());
        using ControllerInputMapper mapper = source.MapperFor(pad);
        // Only A is remapped; Y and LT are expected to pass through to the pad unchanged.
        mapper.SetMapping(ControllerButtons.A, MappingOutput.ForPadButton(ControllerButtons.B));
        mapper.SetVirtualControllerType(VirtualControllerType.Xbox360);
        source.State = ControllerSnapshot.Empty with { Buttons = ControllerButtons.A | ControllerButtons.Y, LeftTrigger = 1f };

        // The mapper updates the pad on its own schedule, so the test polls until B shows.
        WaitUntil(() => ViGEmBus.Plugged.OfType<Xbox360Controller>().SingleOrDefault()?.Report.GetValueOrDefault("B") == 1);
        Xbox360Controller target = ViGEmBus.Plugged.OfType<Xbox360Controller>().Single();
        Assert.Equal(0, target.Report["A"]);
        Assert.Equal(1, target.Report["Y"]);
        Assert.Equal(255, target.Report["LeftTrigger"]);

        target.RaiseFeedback(255, 0);
        // Rumble from the virtual pad goes back to the physical pad that is driving it.
        Assert.Equal((FakeSource.Id, 1f, 0f), source.Rumble);
    }

    /// <summary>
    /// Polls every 10 ms and fails after 5 s.
    /// </summary>
    internal static void WaitUntil(Func<bool> condition)
    {
        Stopwatch timer = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(timer.Elapsed < TimeSpan.FromSeconds(5), "timed out");
            Thread.Sleep(10);
        }
    }

    /// <summary>One physical pad fed by the test, with a keyboard and mouse that do nothing.</summary>
    internal sealed class FakeSource : IControllerProvider, IControllerRumbleProvider, IKeyboardOutput, IMouseOutput
    {
        public static readonly Guid Id = Guid.NewGuid();

        private readonly object _gate = new();
        private ControllerSnapshot _state = ControllerSnapshot.Empty;

        public (Guid, float, float)? Rumble;

        public ControllerSnapshot State
        {
            get { lock (_gate) return _state; }
            set { lock (_gate) _state = value; }
        }

        public event EventHandler<ControllerDevicesChangedEventArgs>? DevicesChanged { add { } remove { } }

        /// <summary>A mapper reading this pad, switched on, joined to the given virtual pad.</summary>
        public ControllerInputMapper MapperFor(IVirtualController pad)
        {
            ControllerInputMapper mapper = new(this, this, this, new NullLogger(), pad);
            mapper.SetController(Id);
            mapper.SetEnabled(true);
            return mapper;
        }

        public IReadOnlyList<ControllerDevice> GetConnectedControllers() => [];

        public bool TryGetState(Guid controllerId, out ControllerSnapshot snapshot)
        {
            // Always reports the pad as present, with the latest State the test set.
            snapshot = State;
            return true;
        }

        public bool TrySetRumble(Guid controllerId, float lowFrequency, float highFrequency)
        {
            Rumble = (controllerId, lowFrequency, highFrequency);
            return true;
        }

        public void KeyDown(Key key)
        {
        }

        public void KeyUp(Key key)
        {
        }

        public void ButtonDown(Mouse.MouseButton button)
        {
        }

        public void ButtonUp(Mouse.MouseButton button)
        {
        }

        public void Wheel(int delta)
        {
        }

        public void MoveRelative(int dx, int dy)
        {
        }

        public void ReleaseAll()
        {
        }
    }

    internal sealed class NullLogger : IAppLogger
    {
        public void Information(string message)
        {
        }

        public void Error(string message, Exception exception)
        {
        }
    }
}

/// <summary>
/// All tests in this collection share the bus's static state, so they must not run in parallel.
/// </summary>
[CollectionDefinition(Name)]
public sealed class ViGEmBusCollection
{
    public const string Name = "ViGEm bus stand-in";
}
