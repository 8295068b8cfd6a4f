/*
 * Shell view model that builds each page view model once and switches between them through
 * CurrentPage. The pages share one controller selection and one visualizer. Navigate notifies the
 * outgoing and incoming pages through INavigationAware and raises the label and the Is*Selected
 * flags, which compare pages by reference. Events for controller selection, the mapper's enabled
 * state and the active profile become property-change notifications for the header bindings. A
 * selection change also passes the new controller id to the mapper, and Dispose tears down the
 * pages and removes those handlers once.
 */
namespace ControllerMapper.UI.ViewModels;

using System.Collections.Generic;
using Core.Mvvm;
using Core.Navigation;
using Input;
using Localization;
using Mapping;
using Profiles;
using VirtualController;

public sealed class MainWindowViewModel : ObservableObject, IDisposable
{
    private readonly DashboardViewModel _dashboard;
    private readonly ControllerVisualizerViewModel _visualizer;
    private readonly ControllerViewModel _controller;
    private readonly InputTesterViewModel _inputTester;
    private readonly MappingsViewModel _mappings;
    private readonly ProfilesViewModel _profiles;
    private readonly AutoActivationViewModel _settings;
    private readonly IInputMapper _inputMapper;
    private readonly IProfileManager _profileManager;
    private ObservableObject _currentPage;
    private bool _disposed;

    /// <summary>
    /// The three optional services may be null: a missing virtual controller is passed on to
    /// VirtualPad as null, and a missing hiding service or license service leaves _mappings.HidHide
    /// or License unset, so bindings must tolerate null there.
    /// </summary>
    public MainWindowViewModel(
        IControllerProvider controllerProvider,
        IInputMapper inputMapper,
        IProfileManager profileManager,
        FiveM.IAutoActivationService autoActivationService,
        Hotkeys.IGlobalHotkeyService globalHotkeyService,
        Tray.ITrayService trayService,
        IVirtualController? virtualController = null,
        Services.HidHideService? hidHide = null,
        Licensing.LicenseService? license = null)
    {
        _inputMapper = inputMapper;
        _profileManager = profileManager;

        // Created first: the mapping workspace uses it.
        VirtualPad = new VirtualControllerViewModel(inputMapper, virtualController);

        // _controller must exist before the visualizer, dashboard, tester and mappings page are
        // built, because they all receive it or the visualizer that wraps it.
        _controller = new ControllerViewModel(controllerProvider);
        _visualizer = new ControllerVisualizerViewModel(controllerProvider, _controller);
        _dashboard = new DashboardViewModel(_controller, inputMapper, profileManager, _visualizer);
        _inputTester = new InputTesterViewModel(controllerProvider, _controller, _visualizer);
        _mappings = new MappingsViewModel(inputMapper, _visualizer, VirtualPad);
        // Never map the assigned open/close key away.
        _mappings.SetProtectedKeySource(() => globalHotkeyService.Hotkey);
        if (hidHide is not null)
        {
            // The lambda reads the selection at call time, so it follows later device changes
            // without being rebuilt.
            _mappings.HidHide = new HidHideViewModel(hidHide, () => _controller.SelectedController);
        }
        if (license is not null)
        {
            License = new LicenseViewModel(license, inputMapper);
        }

        _profiles = new ProfilesViewModel(profileManager, autoActivationService);
        _settings = new AutoActivationViewModel(
            autoActivationService, globalHotkeyService, trayService, profileManager);

        // Subscribed only after every page exists; Dispose removes these same three handlers.
        _controller.SelectedControllerChanged += OnSelectedControllerChanged;
        inputMapper.EnabledChanged += OnStatusChanged;
        profileManager.ActiveProfileChanged += OnStatusChanged;
        // Pushes the selection present at construction to the mapper; with no device selected the
        // id is null.
        inputMapper.SetController(_controller.SelectedController?.Id);

        // Set on the field directly, so no change notification is raised and the dashboard gets no
        // OnNavigatedTo call for this first page.
        _currentPage = _dashboard;

        ShowDashboardCommand = new RelayCommand(() => Navigate(_dashboard));
        ShowControllerCommand = new RelayCommand(() => Navigate(_controller));
        ShowMappingsCommand = new RelayCommand(() => Navigate(_mappings));
        ShowProfilesCommand = new RelayCommand(() => Navigate(_profiles));
        ShowInputTesterCommand = new RelayCommand(() => Navigate(_inputTester));
        ShowSettingsCommand = new RelayCommand(() => Navigate(_settings));
    }

    public ObservableObject CurrentPage
    {
        get => _currentPage;
        private set => SetProperty(ref _currentPage, value);
    }

    /// <summary>
    /// Derived from the page's runtime type and not tracked automatically, which is why Navigate
    /// raises it by hand; any page outside the six cases gets the fixed fallback title.
    /// </summary>
    public string CurrentPageLabel => CurrentPage switch
    {
        DashboardViewModel => Localizer.T("Shell.Tab.Home"),
        ControllerViewModel => Localizer.T("Shell.Tab.Devices"),
        MappingsViewModel => Localizer.T("Shell.Tab.Mapping"),
        ProfilesViewModel => Localizer.T("Shell.Tab.Profiles"),
        InputTesterViewModel => Localizer.T("Shell.Tab.Tester"),
        AutoActivationViewModel => Localizer.T("Shell.Tab.Settings"),
        _ => "Nebula Controller Mapper",
    };

    /// <summary>The license state and activation.</summary>
    public LicenseViewModel? License { get; }

    public IReadOnlyList<LanguageOption> Languages => Localizer.Languages;

    public LanguageOption? SelectedLanguage
    {
        get => Localizer.CurrentOption;
        set
        {
            // A null selection is ignored and the current language stays; no change notification
            // is raised here.
            if (value is not null)
            {
                Localizer.SetLanguage(value.Code);
            }
        }
    }

    public string ActiveProfileName => _profileManager.ActiveProfileName;

    public IReadOnlyList<ProfileInfo> AvailableProfiles => _profiles.Profiles;

    public ProfileInfo? SelectedQuickProfile
    {
        // Returns the first profile flagged active, or null if none is.
        get => _profiles.Profiles.FirstOrDefault(p => p.IsActive);
        set
        {
            // Null and the already active name (compared ordinally) are ignored; the header
            // refreshes when ActiveProfileChanged reaches OnStatusChanged.
            if (value is not null && !string.Equals(value.Name, _profileManager.ActiveProfileName, StringComparison.Ordinal))
            {
                _profileManager.ActivateProfile(value.Name);
            }
        }
    }

    public string MapperStatus => Localizer.T(_inputMapper.IsEnabled
        ? "Status.MapperOn"
        : "Status.MapperOff");

    public bool IsMapperEnabled
    {
        get => _inputMapper.IsEnabled;
        // Raises nothing itself; the notification comes back through EnabledChanged and
        // OnStatusChanged.
        set => _inputMapper.SetEnabled(value);
    }

    public string SelectedControllerName => _controller.SelectedController?.Name ?? Localizer.T("Shell.NoController");

    public string SelectedControllerStatus => _controller.SelectedController?.StatusDisplayName ?? Localizer.T("Status.Disconnected");

    public IReadOnlyList<ControllerDevice> AvailableControllers => _controller.Controllers;

    public ControllerViewModel Devices => _controller;

    /// <summary>The shared virtual pad.</summary>
    public VirtualControllerViewModel VirtualPad { get; }

    public ControllerDevice? SelectedController
    {
        get => _controller.SelectedController;
        // Writes through to the shared selection; the mapper is updated in
        // OnSelectedControllerChanged, not here.
        set => _controller.SelectedController = value;
    }

    /// <summary>
    /// Reference checks against the fields, so they stay correct only while CurrentPage holds these
    /// exact instances.
    /// </summary>
    public bool IsDashboardSelected => ReferenceEquals(CurrentPage, _dashboard);
    public bool IsControllerSelected => ReferenceEquals(CurrentPage, _controller);
    public bool IsMappingsSelected => ReferenceEquals(CurrentPage, _mappings);
    public bool IsProfilesSelected => ReferenceEquals(CurrentPage, _profiles);
    public bool IsInputTesterSelected => ReferenceEquals(CurrentPage, _inputTester);
    public bool IsSettingsSelected => ReferenceEquals(CurrentPage, _settings);

    public RelayCommand ShowDashboardCommand { get; }
    public RelayCommand ShowControllerCommand { get; }
    public RelayCommand ShowMappingsCommand { get; }
    public RelayCommand ShowProfilesCommand { get; }
    public RelayCommand ShowInputTesterCommand { get; }
    public RelayCommand ShowSettingsCommand { get; }

    public void Dispose()
    {
        // A second call returns here, so no page is disposed twice.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _inputTester.Dispose();
        _mappings.Dispose();
        VirtualPad.Dispose();
        _profiles.Dispose();
        _settings.Dispose();
        _dashboard.Dispose();
        _controller.Dispose();
        _visualizer.Dispose();
        _controller.SelectedControllerChanged -= OnSelectedControllerChanged;
        _inputMapper.EnabledChanged -= OnStatusChanged;
        _profileManager.ActiveProfileChanged -= OnStatusChanged;
    }

    private void Navigate(ObservableObject destination)
    {
        // Choosing the current page does nothing, so OnNavigatedFrom and OnNavigatedTo never fire
        // for a page that stays shown.
        if (ReferenceEquals(CurrentPage, destination))
        {
            return;
        }

        (CurrentPage as INavigationAware)?.OnNavigatedFrom();
        CurrentPage = destination;
        (CurrentPage as INavigationAware)?.OnNavigatedTo();
        // These are computed properties with no backing field, so each must be raised after every
        // page switch.
        OnPropertyChanged(nameof(CurrentPageLabel));
        OnPropertyChanged(nameof(IsDashboardSelected));
        OnPropertyChanged(nameof(IsControllerSelected));
        OnPropertyChanged(nameof(IsMappingsSelected));
        OnPropertyChanged(nameof(IsProfilesSelected));
        OnPropertyChanged(nameof(IsInputTesterSelected));
        OnPropertyChanged(nameof(IsSettingsSelected));
    }

    /// <summary>
    /// Shared by the mapper's enabled event and the profile event, so either one refreshes all five
    /// status properties.
    /// </summary>
    private void OnStatusChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(MapperStatus));
        OnPropertyChanged(nameof(IsMapperEnabled));
        OnPropertyChanged(nameof(ActiveProfileName));
        OnPropertyChanged(nameof(AvailableProfiles));
        OnPropertyChanged(nameof(SelectedQuickProfile));
    }

    private void OnSelectedControllerChanged(object? sender, EventArgs e)
    {
        // Keeps the mapper on the selected device; clearing the selection passes a null id.
        _inputMapper.SetController(_controller.SelectedController?.Id);
        OnPropertyChanged(nameof(SelectedControllerName));
        OnPropertyChanged(nameof(SelectedControllerStatus));
        OnPropertyChanged(nameof(AvailableControllers));
        OnPropertyChanged(nameof(SelectedController));
    }
}
