/*
 * Lets the user pick which physical game devices HidHideService should hide, and shows the
 * service's state. HidHideViewModel builds one HidHideDeviceItem per non-virtual device, and each
 * item's checkbox calls back into OnDeviceChecked, which sends the full set of checked instance
 * paths to the service. The _loading flag suppresses those callbacks while the list is rebuilt or
 * Suggest checks items in bulk, so a bulk change reaches the service at most once. Status
 * properties are computed from the service and refreshed together by RaiseStatus, whether the
 * change comes from the service, a language change or the user.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;

using ControllerMapper.Core.Mvvm;
using ControllerMapper.Input;
using ControllerMapper.Input.HidHide;
using ControllerMapper.Localization;
using ControllerMapper.Services;

namespace ControllerMapper.UI.ViewModels;

/// <summary>
/// Changing IsChecked through the setter invokes the changed callback, while SetCheckedSilently
/// updates and notifies without it.
/// </summary>
public sealed class HidHideDeviceItem(GameDevice device, bool isChecked, Action changed) : ObservableObject
{
    public GameDevice Device { get; } = device;
    public string Name => Device.Name;
    public string Detail => Device.VidPid + " · " + Device.InstancePath;

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            if (SetProperty(ref _isChecked, value))
                changed();
        }
    }

    /// <summary>
    /// Seeded from the constructor argument, so creating an item never invokes changed.
    /// </summary>
    private bool _isChecked = isChecked;

    internal void SetCheckedSilently(bool value) => SetProperty(ref _isChecked, value);
}

public sealed class HidHideViewModel : ObservableObject
{
    public const string DownloadUrl = "https://github.com/nefarius/HidHide/releases";

    private readonly HidHideService _service;
    private readonly Func<ControllerDevice?> _selectedController;
    private bool _loading;

    public ObservableCollection<HidHideDeviceItem> Devices { get; } = [];

    public HidHideViewModel(HidHideService service, Func<ControllerDevice?> selectedController)
    {
        _service = service;
        _selectedController = selectedController;
        // Status changes are queued onto the UI dispatcher; when Application.Current is null the
        // notification is skipped.
        _service.StatusChanged += (_, _) =>
            Application.Current?.Dispatcher.BeginInvoke(RaiseStatus);

        RefreshCommand = new RelayCommand(Refresh);
        SuggestCommand = new RelayCommand(Suggest);
        OpenDownloadCommand = new RelayCommand(() =>
            Process.Start(new ProcessStartInfo(DownloadUrl) { UseShellExecute = true }));

        // Fills Devices from the service's saved selection before the view first reads it.
        Refresh();
        Localizer.LanguageChanged += (_, _) => RaiseStatus();
    }

    /// <summary>
    /// Error, Standby, Hiding and every other status count as installed; only NotInstalled and
    /// NeedsAdmin do not.
    /// </summary>
    public bool IsInstalled => _service.Status is not (HidHideStatus.NotInstalled or HidHideStatus.NeedsAdmin);
    public bool IsNotInstalled => _service.Status == HidHideStatus.NotInstalled;
    public bool NeedsAdmin => _service.Status == HidHideStatus.NeedsAdmin;
    public bool HasNoDevices => Devices.Count == 0;

    /// <summary>
    /// Standby with no selected devices asks the user to pick one, Hiding shows how many devices
    /// are selected, and any status not listed falls back to the Off text.
    /// </summary>
    public string StatusText => _service.Status switch
    {
        HidHideStatus.NotInstalled => Localizer.T("HidHide.Status.NotInstalled"),
        HidHideStatus.NeedsAdmin => Localizer.T("HidHide.Status.NeedsAdmin"),
        HidHideStatus.Standby => Localizer.T(_service.Devices.Count == 0 ? "HidHide.Status.PickDevice" : "HidHide.Status.Standby"),
        HidHideStatus.Hiding => Localizer.F("HidHide.Status.Hiding", _service.Devices.Count),
        HidHideStatus.Error => Localizer.F("HidHide.Status.Error", _service.ErrorMessage ?? string.Empty),
        _ => Localizer.T("HidHide.Status.Off")
    };

    public bool IsHiding => _service.Status == HidHideStatus.Hiding;

    public bool Enabled
    {
        get => _service.Enabled;
        set
        {
            // Unchanged values are ignored. Turning on with an empty selection runs Suggest after
            // SetEnabled, so matching devices are checked and sent to the service at once.
            if (value == _service.Enabled)
                return;
            _service.SetEnabled(value);
            if (value && _service.Devices.Count == 0)
                Suggest();
            RaiseStatus();
        }
    }

    public RelayCommand RefreshCommand { get; }
    public RelayCommand SuggestCommand { get; }
    public RelayCommand OpenDownloadCommand { get; }

    public void Refresh()
    {
        // The flag is cleared in the finally block even if enumeration throws.
        _loading = true;
        try
        {
            // The service's selection is captured before the list is cleared and matched
            // case-insensitively, so checked states survive the rebuild.
            var selected = new HashSet<string>(_service.Devices, StringComparer.OrdinalIgnoreCase);
            Devices.Clear();
            // Virtual devices are never listed, so they cannot be checked here.
            foreach (var device in GameDeviceCatalog.Enumerate().Where(device => !device.IsVirtual))
                Devices.Add(new HidHideDeviceItem(device, selected.Contains(device.InstancePath), OnDeviceChecked));
        }
        finally { _loading = false; }

        _service.Reconcile();
        // HasNoDevices is computed from the collection, which does not notify it, so it is raised
        // here.
        OnPropertyChanged(nameof(HasNoDevices));
        RaiseStatus();
    }

    /// <summary>
    /// Preselects every device that matches the selected controller by VID/PID
    /// or by instance path.
    /// </summary>
    private void Suggest()
    {
        var controller = _selectedController();
        if (controller is null)
            return;

        var instancePath = GameDeviceCatalog.InstancePathFromDevicePath(controller.DevicePath);
        _loading = true;
        try
        {
            foreach (var item in Devices)
            {
                // VID/PID matching is skipped when the controller's VendorId is 0; then an item is
                // checked only by an instance-path match, and only when one can be derived.
                bool byVidPid = controller.VendorId != 0
                    && item.Device.VendorId == controller.VendorId
                    && item.Device.ProductId == controller.ProductId;
                bool byInstance = instancePath is not null
                    && item.Device.InstancePath.Equals(instancePath, StringComparison.OrdinalIgnoreCase);
                // Items are only checked, never unchecked, so earlier selections stay.
                if (byVidPid || byInstance)
                    item.SetCheckedSilently(true);
            }
        }
        finally { _loading = false; }

        // One call after the loop sends the whole checked set to the service and raises status.
        OnDeviceChecked();
    }

    private void OnDeviceChecked()
    {
        // Skipped during bulk updates.
        if (_loading)
            return;

        // The service receives the complete checked set each time, not just the item that changed.
        _service.SetDevices(Devices.Where(item => item.IsChecked).Select(item => item.Device.InstancePath));
        RaiseStatus();
    }

    private void RaiseStatus()
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(IsInstalled));
        OnPropertyChanged(nameof(IsNotInstalled));
        OnPropertyChanged(nameof(NeedsAdmin));
        OnPropertyChanged(nameof(IsHiding));
        // Enabled is raised too, so the toggle reflects the service's value after it changes.
        OnPropertyChanged(nameof(Enabled));
    }
}
