using ControllerMapper.Input;
using ControllerMapper.Input.Sdl3;
using ControllerMapper.Input.XInput;
using ControllerMapper.Localization;
using ControllerMapper.Services.Logging;

namespace ControllerMapper.Tests.Input;

public sealed class CompositeControllerProviderTests
{
    [Fact]
    public void AsTheStartBuildsItBothBackendsReportUnavailableWithoutTheirLibraries()
    {
        // No xinput1_4.dll and no SDL3.dll on this machine: the app must carry on with no pad.
        RecordingLogger logger = new();
        CompositeControllerProvider provider = new(new XInputControllerProvider(logger), new Sdl3ControllerProvider(logger));
        int statusChanges = 0;
        provider.BackendStatusChanged += (_, _) => statusChanges++;

        provider.Start();

        IReadOnlyList<ControllerBackendStatus> statuses = provider.GetBackendStatuses();
        // Statuses come in the order the readers were passed to the constructor.
        Assert.Equal(["XInput", "SDL3"], statuses.Select(status => status.Name));
        Assert.All(statuses, status => Assert.Equal(ControllerBackendState.Unavailable, status.State));
        Assert.All(statuses, status => Assert.Equal(Localizer.T("Backend.State.Unavailable"), status.StateDisplayName));
        // Each backend raises one status change when it finds its library missing, and the
        // composite forwards both.
        Assert.Equal(2, statusChanges);
        Assert.Empty(provider.GetConnectedControllers());
        Assert.False(provider.TryGetState(Guid.NewGuid(), out ControllerSnapshot snapshot));
        // A miss hands out ControllerSnapshot.Empty as the out value.
        Assert.Equal(ControllerSnapshot.Empty, snapshot);
        Assert.False(provider.TryGetBattery(Guid.NewGuid(), out _));
        Assert.False(provider.TrySetRumble(Guid.NewGuid(), 1f, 1f));
        // A missing library is not logged as an error.
        Assert.Empty(logger.Errors);

        provider.Dispose();
        // After Dispose, TrySetRumble still answers false while TryGetBattery throws; the two
        // calls behave differently.
        Assert.False(provider.TrySetRumble(Guid.NewGuid(), 0f, 0f));
        Assert.Throws<ObjectDisposedException>(() => provider.TryGetBattery(Guid.NewGuid(), out _));
    }

    [Fact]
    public void EveryBackendStateHasAText()
    {
        Assert.All(Enum.GetValues<ControllerBackendState>(), state =>
            Assert.NotEqual($"Backend.State.{state}", new ControllerBackendStatus("X", state, null, 0).StateDisplayName));
    }

    [Fact]
    public void RoutesStateBatteryAndRumbleToTheReaderThatOwnsTheId()
    {
        FakeReader first = new("First", Guid.NewGuid(), 0.25f);
        FakeReader second = new("Second", Guid.NewGuid(), 0.75f);
        CompositeControllerProvider provider = new(first, second);

        // The second reader is asked first, so routing goes by id, not by reader order.
        Assert.True(provider.TryGetState(second.Id, out ControllerSnapshot snapshot));
        Assert.Equal(0.75f, snapshot.LeftStickX);
        Assert.True(provider.TryGetState(first.Id, out snapshot));
        Assert.Equal(0.25f, snapshot.LeftStickX);

        Assert.True(provider.TryGetBattery(second.Id, out ControllerBattery battery));
        // The fake reports stick × 100 as the percentage, so 0.75 gives 75.
        Assert.Equal(new ControllerBattery(ControllerPowerState.OnBattery, ControllerBatteryLevel.High, 75), battery);

        Assert.True(provider.TrySetRumble(second.Id, 0.5f, 0.1f));
        Assert.Empty(first.Rumbles);
        Assert.Equal([(0.5f, 0.1f)], second.Rumbles);
        // An id that no reader owns gives false.
        Assert.False(provider.TrySetRumble(Guid.NewGuid(), 1f, 1f));
    }

    [Fact]
    public void StartsListsReportsAndDisposesBothReaders()
    {
        FakeReader first = new("First", Guid.NewGuid(), 0f);
        FakeReader second = new("Second", Guid.NewGuid(), 0f);
        CompositeControllerProvider provider = new(first, second);
        List<IReadOnlyList<ControllerDevice>> raised = [];
        int statusChanges = 0;
        provider.DevicesChanged += (sender, e) =>
        {
            Assert.Same(provider, sender);
            raised.Add(e.Devices);
        };
        provider.BackendStatusChanged += (_, _) => statusChanges++;

        provider.Start();
        second.RaiseChanges();

        Assert.True(first.Started && second.Started);
        Assert.Equal([first.Id, second.Id], provider.GetConnectedControllers().Select(device => device.Id));
        Assert.Equal(["First", "Second"], provider.GetBackendStatuses().Select(status => status.Name));
        // Start raised no DevicesChanged. The single event, raised by the second reader, carries
        // the devices of both readers.
        Assert.Equal([first.Id, second.Id], Assert.Single(raised).Select(device => device.Id));
        Assert.Equal(1, statusChanges);

        provider.Dispose();
        Assert.True(first.Disposed && second.Disposed);
        // A reader that finishes a scan after the app closed raises nothing.
        second.RaiseChanges();
        Assert.Single(raised);
    }

    private sealed class RecordingLogger : IAppLogger
    {
        public List<string> Errors { get; } = [];

        public void Information(string message)
        {
        }

        public void Error(string message, Exception exception) => Errors.Add(message);
    }

    private sealed class FakeReader(string name, Guid id, float stick) : IControllerReader
    {
        public Guid Id { get; } = id;

        public bool Started { get; private set; }

        public bool Disposed { get; private set; }

        public List<(float Low, float High)> Rumbles { get; } = [];

        public event EventHandler<ControllerDevicesChangedEventArgs>? DevicesChanged;

        public event EventHandler? BackendStatusChanged;

        public void RaiseChanges()
        {
            DevicesChanged?.Invoke(this, new ControllerDevicesChangedEventArgs(GetConnectedControllers()));
            BackendStatusChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Start() => Started = true;

        public IReadOnlyList<ControllerDevice> GetConnectedControllers()
        {
            ObjectDisposedException.ThrowIf(Disposed, this);
            return [new ControllerDevice(Id, name, ControllerKind.SdlGamepad, ControllerConnectionState.Connected, 0)];
        }

        public IReadOnlyList<ControllerBackendStatus> GetBackendStatuses() =>
            [new ControllerBackendStatus(name, ControllerBackendState.Ready, null, 1)];

        public bool TryGetState(Guid controllerId, out ControllerSnapshot snapshot)
        {
            // Only LeftStickX differs from Empty, which tells the test which reader answered.
            snapshot = controllerId == Id ? ControllerSnapshot.Empty with { LeftStickX = stick } : ControllerSnapshot.Empty;
            return controllerId == Id;
        }

        public bool TryGetBattery(Guid controllerId, out ControllerBattery battery)
        {
            battery = new ControllerBattery(ControllerPowerState.OnBattery, ControllerBatteryLevel.High, (int)(stick * 100));
            return controllerId == Id;
        }

        public bool TrySetRumble(Guid controllerId, float lowFrequency, float highFrequency)
        {
            if (controllerId != Id)
            {
                return false;
            }

            Rumbles.Add((lowFrequency, highFrequency));
            return true;
        }

        public void Dispose() => Disposed = true;
    }
}
