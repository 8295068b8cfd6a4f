/*
 * Shows the connected controllers, the backend statuses and the battery of the selected
 * controller. The provider is checked for the optional status and battery interfaces, and any that
 * it lacks leave those parts empty. Device and backend events are moved onto the dispatcher and
 * rebuild their collections. A threading timer reads the battery on a pool thread and posts the
 * result back. Across rebuilds the selection is kept by Id, and otherwise falls back to the first
 * device.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using ControllerMapper.Core.Mvvm;
using ControllerMapper.Input;
using ControllerMapper.Localization;

namespace ControllerMapper.UI.ViewModels;

/// <summary>
/// Tracks the selected controller's battery on a fixed poll (see BatteryPollInterval).
/// </summary>
public sealed class ControllerViewModel : ObservableObject, IDisposable
{
    private readonly IControllerProvider _controllerProvider;
    private readonly IControllerBackendStatusProvider? _backendStatusProvider;
    private readonly IControllerBatteryProvider? _batteryProvider;
    /// <summary>
    /// Created only when the provider supports battery readings; otherwise it stays null.
    /// </summary>
    private readonly Timer? _batteryTimer;
    private ControllerDevice? _selectedController;
    private ControllerBattery? _selectedBattery;
    /// <summary>
    /// True while Controllers is being cleared and refilled, so a null selection written during
    /// that window, such as one pushed by a bound selector, is ignored.
    /// </summary>
    private bool _isRebuilding;
    private bool _disposed;

    public ObservableCollection<ControllerDevice> Controllers { get; } = [];

    public ObservableCollection<ControllerBackendStatus> BackendStatuses { get; } = [];

    public ControllerViewModel(IControllerProvider controllerProvider)
    {
        _controllerProvider = controllerProvider;
        // The `as` casts give null when the provider does not implement the interface, which turns
        // that feature off.
        _backendStatusProvider = controllerProvider as IControllerBackendStatusProvider;
        _batteryProvider = controllerProvider as IControllerBatteryProvider;
        _controllerProvider.DevicesChanged += OnDevicesChanged;

        if (_backendStatusProvider is not null)
        {
            _backendStatusProvider.BackendStatusChanged += OnBackendStatusChanged;
        }

        // Runs before the timer is created, so the first poll already sees the initial selection.
        RefreshControllers();

        if (_batteryProvider is not null)
        {
            // A due time of zero fires the first poll at once on a pool thread, and it then
            // repeats every BatteryPollInterval.
            _batteryTimer = new Timer(
                _ => PollBattery(),
                state: null,
                dueTime: TimeSpan.Zero,
                period: BatteryPollInterval);
        }
    }

    public ControllerBattery? SelectedBattery
    {
        get => _selectedBattery;
        private set => SetProperty(ref _selectedBattery, value);
    }

    /// <summary>
    /// For example, statuses "A" Ready and "B" Off are joined as "A Ready  ·  B Off".
    /// </summary>
    public string BackendSummary => BackendStatuses.Count == 0
        ? Localizer.T("Devices.BackendUnavailable")
        : string.Join("  ·  ", BackendStatuses.Select(static status => $"{status.Name} {status.StateDisplayName}"));

    public ControllerDevice? SelectedController
    {
        get => _selectedController;
        set
        {
            // Only null is ignored during a rebuild; a real device assigned then still takes
            // effect.
            if (_isRebuilding && value is null)
            {
                return;
            }

            if (SetProperty(ref _selectedController, value))
            {
                OnPropertyChanged(nameof(HasSelectedController));
                OnPropertyChanged(nameof(SelectedControllerTitle));
                OnPropertyChanged(nameof(SelectedControllerSubtitle));
                OnPropertyChanged(nameof(ConnectedControllerCount));
                // Clears the previous device's reading and restarts the timer at zero, so the new
                // controller's battery is read at once rather than up to 5 s later.
                SelectedBattery = null;
                _batteryTimer?.Change(TimeSpan.Zero, BatteryPollInterval);
                SelectedControllerChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public bool HasSelectedController => SelectedController is not null;

    public string SelectedControllerTitle => SelectedController?.Name ?? Localizer.T("Devices.NoneSelected");

    public string SelectedControllerSubtitle => SelectedController?.TypeDisplayName ?? Localizer.T("Devices.ConnectHint");

    protected internal override void RefreshAfterLanguageChange()
    {
        // Re-reads the statuses and raises BackendSummary, whose fallback text comes from
        // Localizer.
        RefreshBackendStatuses();
        base.RefreshAfterLanguageChange();
    }

    /// <summary>Number of currently connected devices.</summary>
    public int ConnectedControllerCount => Controllers.Count;

    public event EventHandler? SelectedControllerChanged;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // A timer callback that is already running can still finish after this, which is why
        // PollBattery checks _disposed again.
        _batteryTimer?.Dispose();
        _controllerProvider.DevicesChanged -= OnDevicesChanged;

        if (_backendStatusProvider is not null)
        {
            _backendStatusProvider.BackendStatusChanged -= OnBackendStatusChanged;
        }
    }

    private void OnDevicesChanged(object? sender, ControllerDevicesChangedEventArgs e)
    {
        RunOnUiThread(RefreshControllers);
    }

    private void RefreshControllers()
    {
        // Stops refreshes that were queued on the dispatcher before disposal from running
        // afterwards.
        if (_disposed)
        {
            return;
        }

        var selectedId = SelectedController?.Id;
        var connected = _controllerProvider.GetConnectedControllers();

        // The list is rebuilt only when the devices differ under ControllerDevice's equality, so
        // an unchanged list causes no collection events.
        if (!Controllers.SequenceEqual(connected))
        {
            _isRebuilding = true;
            try
            {
                Controllers.Clear();
                foreach (var device in connected)
                {
                    Controllers.Add(device);
                }
            }
            finally
            {
                _isRebuilding = false;
            }
        }

        RefreshBackendStatuses();
        // Keeps the prior selection by Id, otherwise picks the first device, or null when none are
        // connected. For example, with Id 2 selected and devices 1 and 3 connected, device 1 is
        // selected.
        SelectedController = connected.FirstOrDefault(device => device.Id == selectedId) ?? connected.FirstOrDefault();
        // Raised again here because the selection may be unchanged while the count has changed, in
        // which case the setter raises nothing.
        OnPropertyChanged(nameof(ConnectedControllerCount));
    }

    private void PollBattery()
    {
        // Taken before the guard so the reading stays tied to this controller through the later
        // identity check.
        var controller = _selectedController;
        if (_disposed || _batteryProvider is null)
        {
            return;
        }

        // A read that races with disposal is dropped. The ReferenceEquals re-check just before
        // assignment keeps a slow/cross-thread read from briefly showing a previously selected
        // controller's battery.
        ControllerBattery? reading = null;
        try
        {
            // With no selection or a failed read, reading stays null, which clears
            // SelectedBattery.
            if (controller is not null && _batteryProvider.TryGetBattery(controller.Id, out var battery))
            {
                reading = battery;
            }
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        // SelectedBattery is set on the UI thread because it is bound by the view.
        RunOnUiThread(() =>
        {
            if (!_disposed && ReferenceEquals(controller, _selectedController))
            {
                SelectedBattery = reading;
            }
        });
    }

    private void OnBackendStatusChanged(object? sender, EventArgs e)
    {
        RunOnUiThread(RefreshBackendStatuses);
    }

    private void RefreshBackendStatuses()
    {
        // Cleared and refilled on every change, so the list always matches the provider's latest
        // statuses.
        BackendStatuses.Clear();

        if (_backendStatusProvider is not null)
        {
            foreach (var status in _backendStatusProvider.GetBackendStatuses())
            {
                BackendStatuses.Add(status);
            }
        }

        OnPropertyChanged(nameof(BackendSummary));
    }

    private static void RunOnUiThread(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;

        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        _ = dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// As a static field it is set before any instance constructor runs, so the constructor can use
    /// it for the timer period.
    /// </summary>
    private static readonly TimeSpan BatteryPollInterval = TimeSpan.FromSeconds(5);
}
