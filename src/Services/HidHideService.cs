using System.ComponentModel;
using System.IO;
using System.Text.Json;

using ControllerMapper.Input.HidHide;

namespace ControllerMapper.Services;

/// <summary>
/// What the device-hiding panel shows: the driver's availability first, then the switch and the
/// chosen devices.
/// </summary>
public enum HidHideStatus
{
    NotInstalled,
    NeedsAdmin,
    Standby,
    Hiding,
    Error,
    Off
}

/// <summary>
/// Hides the chosen controllers from other programs through HidHide while this app stays
/// whitelisted, so it can still read them. The switch and the choice are kept in
/// %LocalAppData%\NebulaControllerMapper\hidhide.json; the coordinator's record of its own changes
/// sits beside it, and Dispose takes the hiding back.
/// </summary>
public sealed class HidHideService : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly IHidHideControl _driver;
    private readonly HidHideCoordinator _coordinator;
    private readonly Func<IEnumerable<string>> _attachedDevices;
    private readonly string _settingsPath;
    private List<string> _devices = [];

    public HidHideService(
        IHidHideControl? driver = null,
        string? folder = null,
        Func<IEnumerable<string>>? attachedDevices = null,
        string? applicationPath = null)
    {
        folder ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NebulaControllerMapper");
        _driver = driver ?? new HidHideDriver();
        _settingsPath = Path.Combine(folder, "hidhide.json");
        _attachedDevices = attachedDevices ?? (() => GameDeviceCatalog.Enumerate().Select(device => device.InstancePath));
        // HidHide matches whitelisted programs by their NT image path.
        _coordinator = new HidHideCoordinator(
            _driver,
            Path.Combine(folder, "hidhide-state.json"),
            applicationPath ?? HidHideCoordinator.ToNtPath(Environment.ProcessPath!));
        Load();
    }

    public event EventHandler? StatusChanged;

    public HidHideStatus Status { get; private set; } = HidHideStatus.Off;

    /// <summary>
    /// The chosen device instance paths, attached or not.
    /// </summary>
    public IReadOnlyList<string> Devices => _devices;

    public string? ErrorMessage { get; private set; }

    public bool Enabled { get; private set; }

    public void SetEnabled(bool enabled)
    {
        Enabled = enabled;
        Update(Save);
    }

    public void SetDevices(IEnumerable<string> instancePaths)
    {
        _devices = instancePaths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        Update(Save);
    }

    /// <summary>
    /// Reads the driver again and hides the saved devices that are attached now; with hiding
    /// switched off it takes back whatever an earlier run left applied.
    /// </summary>
    public void Reconcile() => Update(null);

    /// <summary>
    /// Takes the hiding back so no pad stays hidden once the app is gone; the saved switch and
    /// choice bring it back on the next start.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _coordinator.Undo();
        }
        catch (Exception exception) when (IsDriverFailure(exception))
        {
            // The state file stays, and the next start's Reconcile takes it back.
        }
    }

    private void Update(Action? change)
    {
        HidHideStatus status;
        string? error = null;
        try
        {
            change?.Invoke();
            status = _driver.Availability switch
            {
                HidHideAvailability.NotInstalled => HidHideStatus.NotInstalled,
                HidHideAvailability.AccessDenied => HidHideStatus.NeedsAdmin,
                _ => Apply()
            };
        }
        catch (Exception exception) when (IsDriverFailure(exception))
        {
            status = HidHideStatus.Error;
            error = exception.Message;
        }

        if (status == Status && error == ErrorMessage)
            return;
        Status = status;
        ErrorMessage = error;
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// An empty set is undone rather than applied, since Apply would still switch HidHide on and
    /// whitelist the app.
    /// </summary>
    private HidHideStatus Apply()
    {
        var attached = Enabled
            ? new HashSet<string>(_attachedDevices(), StringComparer.OrdinalIgnoreCase)
            : [];
        var present = _devices.Where(attached.Contains).ToList();
        if (present.Count == 0)
        {
            _coordinator.Undo();
            return Enabled ? HidHideStatus.Standby : HidHideStatus.Off;
        }

        _coordinator.Apply(present);
        return HidHideStatus.Hiding;
    }

    private void Load()
    {
        if (!File.Exists(_settingsPath))
            return;
        try
        {
            var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(_settingsPath));
            Enabled = settings?.Enabled ?? false;
            _devices = settings?.Devices?.ToList() ?? [];
        }
        catch (JsonException)
        {
            // An unreadable file starts with hiding off; the next change writes it anew.
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        File.WriteAllText(_settingsPath, JsonSerializer.Serialize(new Settings(Enabled, _devices.ToArray()), JsonOptions));
    }

    private static bool IsDriverFailure(Exception exception)
        => exception is Win32Exception or IOException or UnauthorizedAccessException or JsonException;

    private sealed record Settings(bool Enabled, string[]? Devices);
}
