using System.ComponentModel;
using System.IO;

using ControllerMapper.Input.HidHide;
using ControllerMapper.Services;

namespace ControllerMapper.Tests.HidHide;

public sealed class HidHideServiceTests : IDisposable
{
    private const string App = @"\Device\HarddiskVolume3\Nebula\ControllerMapper.exe";
    private const string Pad = @"HID\VID_045E&PID_0B13\7&1A2B3C4D&0&0000";
    private const string OtherPad = @"HID\VID_054C&PID_09CC\7&55AA&0&0000";

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "cm-hidhide-" + Guid.NewGuid().ToString("N"));
    private readonly RecordingControl _driver = new();
    private List<string> _attached = [Pad, OtherPad];

    public void Dispose()
    {
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void SwitchingOnHidesTheChosenAttachedDevicesAndWhitelistsTheApp()
    {
        _driver.Blacklist = [@"USB\VID_1234&PID_5678\1"];
        _driver.Whitelist = [@"\Device\HarddiskVolume3\Tools\other.exe"];
        HidHideService service = NewService();
        int changes = 0;
        service.StatusChanged += (_, _) => changes++;

        // The lower-case copy collapses into the first spelling. A chosen device that is not
        // attached stays in the choice but is never hidden.
        service.SetDevices([Pad, Pad.ToLowerInvariant(), @"HID\UNPLUGGED"]);
        Assert.Equal(HidHideStatus.Off, service.Status);
        Assert.False(_driver.Active);

        service.SetEnabled(true);

        Assert.Equal(HidHideStatus.Hiding, service.Status);
        // SetDevices while Off raised nothing; only the switch to Hiding counts.
        Assert.Equal(1, changes);
        Assert.Equal([Pad, @"HID\UNPLUGGED"], service.Devices);
        // Entries already in the driver stay first, and the service's entries are appended after
        // them.
        Assert.Equal([@"USB\VID_1234&PID_5678\1", Pad], _driver.Blacklist);
        Assert.Equal([@"\Device\HarddiskVolume3\Tools\other.exe", App], _driver.Whitelist);
        Assert.True(_driver.Active);
    }

    [Fact]
    public void SwitchingOffRestoresTheListsAndTheEarlierActiveFlag()
    {
        // The user had hidden OtherPad and whitelisted the app before; those entries are theirs.
        _driver.Blacklist = [OtherPad];
        _driver.Whitelist = [App];
        HidHideService service = NewService();
        service.SetDevices([Pad, OtherPad]);
        service.SetEnabled(true);
        // OtherPad was already hidden, so it is not added a second time.
        Assert.Equal([OtherPad, Pad], _driver.Blacklist);

        service.SetEnabled(false);

        Assert.Equal(HidHideStatus.Off, service.Status);
        // Only what the service added is taken out. The user's OtherPad and App entries stay, and
        // Active goes back to its earlier false.
        Assert.Equal([OtherPad], _driver.Blacklist);
        Assert.Equal([App], _driver.Whitelist);
        Assert.False(_driver.Active);
    }

    [Fact]
    public void ChoosingNoDeviceOrNoAttachedDeviceIsStandbyAndHidesNothing()
    {
        HidHideService service = NewService();
        service.SetEnabled(true);
        // Enabled with no chosen device is Standby.
        Assert.Equal(HidHideStatus.Standby, service.Status);

        _attached = [];
        service.SetDevices([Pad]);

        Assert.Equal(HidHideStatus.Standby, service.Status);
        // With nothing to hide, not even the whitelist is written and the driver stays inactive.
        Assert.Empty(_driver.Blacklist);
        Assert.Empty(_driver.Whitelist);
        Assert.False(_driver.Active);
    }

    [Theory]
    [InlineData(HidHideAvailability.NotInstalled, HidHideStatus.NotInstalled)]
    [InlineData(HidHideAvailability.AccessDenied, HidHideStatus.NeedsAdmin)]
    public void AnUnavailableDriverIsReportedAndLeftAlone(HidHideAvailability availability, HidHideStatus expected)
    {
        _driver.Availability = availability;
        HidHideService service = NewService();

        service.SetDevices([Pad]);
        service.SetEnabled(true);

        Assert.Equal(expected, service.Status);
        Assert.Empty(_driver.Blacklist);
        Assert.False(_driver.Active);
    }

    [Fact]
    public void ADriverErrorIsReportedAndWhatWasChangedBeforeItIsTakenBack()
    {
        HidHideService service = NewService();
        service.SetDevices([Pad]);
        _driver.Failure = new Win32Exception(31, "A device attached to the system is not functioning.");

        service.SetEnabled(true);

        Assert.Equal(HidHideStatus.Error, service.Status);
        Assert.Equal("A device attached to the system is not functioning.", service.ErrorMessage);
        // The lists were written before SetActive threw, so Pad stays hidden until Dispose takes
        // it back. ErrorMessage is the exception's own message.
        Assert.Equal([Pad], _driver.Blacklist);

        _driver.Failure = null;
        service.Dispose();

        Assert.Empty(_driver.Blacklist);
        Assert.Empty(_driver.Whitelist);
        Assert.False(_driver.Active);
    }

    [Fact]
    public void ExitTakesTheHidingBackAndTheNextStartRestoresTheChoice()
    {
        HidHideService first = NewService();
        first.SetDevices([Pad]);
        first.SetEnabled(true);

        // Dispose undoes the hiding in the driver but keeps the switch and the choice in the
        // folder.
        first.Dispose();
        Assert.Empty(_driver.Blacklist);
        Assert.False(_driver.Active);

        HidHideService second = NewService();
        Assert.True(second.Enabled);
        Assert.Equal([Pad], second.Devices);
        // The new service loads Enabled and Devices from the folder but changes the driver only on
        // Reconcile.
        second.Reconcile();

        Assert.Equal(HidHideStatus.Hiding, second.Status);
        Assert.Equal([Pad], _driver.Blacklist);
        Assert.True(_driver.Active);
    }

    [Fact]
    public void ReconcileTakesBackHidingLeftByACrashWhenThePadIsGone()
    {
        // Active was already true before the crash, so clean-up must leave it true. The crashed
        // service is never disposed, so its entries stay in the driver.
        _driver.Active = true;
        HidHideService crashed = NewService();
        crashed.SetDevices([Pad]);
        crashed.SetEnabled(true);

        _attached = [];
        HidHideService next = NewService();
        next.Reconcile();

        Assert.Equal(HidHideStatus.Standby, next.Status);
        Assert.Empty(_driver.Blacklist);
        Assert.Empty(_driver.Whitelist);
        Assert.True(_driver.Active);
    }

    /// <summary>
    /// _attached is read through the delegate on each call, so reassigning it changes what the
    /// service sees.
    /// </summary>
    private HidHideService NewService() => new(_driver, _folder, () => _attached, App);

    /// <summary>Keeps the driver's lists and flag in memory; SetActive throws a set Failure, after the lists were written.</summary>
    private sealed class RecordingControl : IHidHideControl
    {
        public HidHideAvailability Availability { get; set; } = HidHideAvailability.Ready;
        public List<string> Blacklist { get; set; } = [];
        public List<string> Whitelist { get; set; } = [];
        public bool Active { get; set; }
        public Exception? Failure { get; set; }

        public IReadOnlyList<string> GetBlacklist() => Blacklist.ToList();

        public void SetBlacklist(IEnumerable<string> deviceInstancePaths) => Blacklist = deviceInstancePaths.ToList();

        public IReadOnlyList<string> GetWhitelist() => Whitelist.ToList();

        public void SetWhitelist(IEnumerable<string> applicationPaths) => Whitelist = applicationPaths.ToList();

        public bool GetActive() => Active;

        public void SetActive(bool active) => Active = Failure is null ? active : throw Failure;
    }
}
