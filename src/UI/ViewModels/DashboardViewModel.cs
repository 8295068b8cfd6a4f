/*
 * Backs a dashboard view with the selected controller's name and status, the connected-controller
 * count, the mapper's enabled state and the active profile name. It listens to four sources:
 * selected-controller changes, the controller collection, the mapper's EnabledChanged and the
 * profile manager's ActiveProfileChanged. Dispose detaches those same four handlers. Controller
 * events call Refresh, which stores name and status and raises the count properties. Mapper and
 * profile events raise notifications for computed properties instead, moving to the UI dispatcher
 * when they arrive from another thread.
 */
using System;
using System.Collections.Specialized;

using ControllerMapper.Core.Mvvm;
using ControllerMapper.Localization;
using ControllerMapper.Mapping;
using ControllerMapper.Profiles;

namespace ControllerMapper.UI.ViewModels;

public sealed class DashboardViewModel : ObservableObject, IDisposable
{
    private readonly ControllerViewModel _controllers;
    private readonly IInputMapper _mapper;
    private readonly IProfileManager _profileManager;
    /// <summary>
    /// These texts are resolved once at construction; Refresh replaces them, including after a
    /// language change.
    /// </summary>
    private string _controllerName = Localizer.T("Home.NoController");
    private string _controllerStatus = Localizer.T("Status.Disconnected");
    private bool _disposed;

    public DashboardViewModel(ControllerViewModel controllers,
        IInputMapper mapper,
        IProfileManager profileManager,
        ControllerVisualizerViewModel visualizer)
    {
        _controllers = controllers;
        _mapper = mapper;
        _profileManager = profileManager;
        Visualizer = visualizer;
        _controllers.SelectedControllerChanged += OnControllerChanged;
        _controllers.Controllers.CollectionChanged += OnControllersCollectionChanged;
        _mapper.EnabledChanged += OnMapperEnabledChanged;
        _profileManager.ActiveProfileChanged += OnActiveProfileChanged;
        // Runs once here so the stored name and status match the current selection rather than the
        // defaults.
        Refresh();
    }

    public string ControllerName
    {
        get => _controllerName;
        // Stored rather than computed, so these change only when Refresh assigns them.
        private set => SetProperty(ref _controllerName, value);
    }

    public string ControllerStatus
    {
        get => _controllerStatus;
        private set => SetProperty(ref _controllerStatus, value);
    }

    public bool IsMapperEnabled => _mapper.IsEnabled;
    public string MapperStatus => Localizer.T(_mapper.IsEnabled ? "Home.Mapper.Active" : "Home.Mapper.Disabled");
    public string MapperDetail => Localizer.T(_mapper.IsEnabled ? "Home.Mapper.ActiveDetail" : "Home.Mapper.DisabledDetail");
    public string ActiveProfile => _profileManager.ActiveProfileName;
    public int ControllerCount => _controllers.ConnectedControllerCount;
    public string ControllerCountDisplay => Localizer.F("Home.ControllersConnected", ControllerCount);

    public ControllerVisualizerViewModel Visualizer { get; }

    public ControllerViewModel Devices => _controllers;

    /// <summary>
    /// Refresh runs before the base call so the stored name and fallback texts, which were
    /// localized when stored, are re-read in the new language.
    /// </summary>
    protected internal override void RefreshAfterLanguageChange()
    {
        Refresh();
        base.RefreshAfterLanguageChange();
    }

    public void Dispose()
    {
        // Only detaches handlers; the injected Visualizer is not disposed here.
        if (_disposed) return;
        _disposed = true;
        _controllers.SelectedControllerChanged -= OnControllerChanged;
        _controllers.Controllers.CollectionChanged -= OnControllersCollectionChanged;
        _mapper.EnabledChanged -= OnMapperEnabledChanged;
        _profileManager.ActiveProfileChanged -= OnActiveProfileChanged;
    }

    private void OnControllerChanged(object? sender, EventArgs e) => Refresh();

    private void OnControllersCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Refresh();

    private void OnMapperEnabledChanged(object? sender, EventArgs e)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Raises directly when there is no application dispatcher or the caller is already on its
        // thread; otherwise BeginInvoke queues the same notifications without waiting.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            OnPropertyChanged(nameof(MapperStatus));
            OnPropertyChanged(nameof(IsMapperEnabled));
            OnPropertyChanged(nameof(MapperDetail));
            return;
        }

        dispatcher.BeginInvoke(() =>
        {
            OnPropertyChanged(nameof(MapperStatus));
            OnPropertyChanged(nameof(IsMapperEnabled));
            OnPropertyChanged(nameof(MapperDetail));
        });
    }

    private void OnActiveProfileChanged(object? sender, EventArgs e)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            OnPropertyChanged(nameof(ActiveProfile));
            return;
        }

        // Queued asynchronously, so ActiveProfile is re-read after this handler has returned.
        dispatcher.BeginInvoke(() => OnPropertyChanged(nameof(ActiveProfile)));
    }

    private void Refresh()
    {
        ControllerName = _controllers.SelectedController?.Name ?? Localizer.T("Home.NoController");
        ControllerStatus = _controllers.SelectedController?.StatusDisplayName ?? Localizer.T("Status.Disconnected");
        // ControllerCount and its display text are computed, so they are raised explicitly on
        // every refresh.
        OnPropertyChanged(nameof(ControllerCount));
        OnPropertyChanged(nameof(ControllerCountDisplay));
    }
}
