/*
 * Presents license state from LicenseService and runs activate, deactivate and recheck through
 * commands, along with opening the pricing and manage pages. Nearly every displayed property is
 * computed from the service's current Status, so Refresh signals that all properties changed
 * instead of tracking each one. Service and mapper events are queued onto the UI dispatcher before
 * refreshing. RunAsync sets IsBusy around each service call, which disables the three service
 * commands until the call finishes. ProNotice separately lists the Pro features the current
 * mappings use while Pro is locked.
 */
using ControllerMapper.Core.Mvvm;
using ControllerMapper.Licensing;
using ControllerMapper.Localization;
using ControllerMapper.Mapping;

namespace ControllerMapper.UI.ViewModels;

public sealed class LicenseViewModel : ObservableObject
{
    private readonly LicenseService _service;
    private readonly IInputMapper _mapper;
    private bool _isBusy;
    private string? _proNotice;
    private string _keyInput = string.Empty;

    public LicenseViewModel(LicenseService service, IInputMapper mapper)
    {
        _service = service;
        _mapper = mapper;

        // Activate needs a key with at least one non-whitespace character; the KeyInput setter
        // re-evaluates this as the user types.
        ActivateCommand = new RelayCommand(async () => await RunAsync(() => _service.ActivateAsync(KeyInput)),
            () => !IsBusy && KeyInput.Trim().Length > 0);
        DeactivateCommand = new RelayCommand(async () => await RunAsync(() => _service.DeactivateAsync()),
            () => !IsBusy && HasKey);
        RecheckCommand = new RelayCommand(async () => await RunAsync(() => _service.RefreshAsync()),
            () => !IsBusy && HasKey);
        GetProCommand = new RelayCommand(() => Open(_service.Config.PricingUrl));
        ManageCommand = new RelayCommand(() => Open(_service.Config.ManageUrl));

        // BeginInvoke queues the refresh onto the UI thread even when the event fires elsewhere.
        // If Application.Current is null, the handler does nothing.
        _service.Changed += (_, _) =>
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(Refresh));
        _mapper.MappingsChanged += (_, _) =>
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(RefreshNotice));
        _mapper.ProUnlockedChanged += (_, _) =>
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(RefreshNotice));
        // Unlike the handlers above, this one calls Refresh directly without going through the
        // dispatcher.
        Localizer.LanguageChanged += (_, _) => Refresh();

        // Computes the notice up front so it is correct before any mapper event fires.
        RefreshNotice();
    }

    public RelayCommand ActivateCommand { get; }

    public RelayCommand DeactivateCommand { get; }

    public RelayCommand RecheckCommand { get; }

    public RelayCommand GetProCommand { get; }

    public RelayCommand ManageCommand { get; }

    private LicenseStatus Status => _service.Status;

    /// <summary>Licensing is enabled in this build.</summary>
    public bool IsConfigured => Status.State != LicenseState.NotConfigured;

    public bool IsPro => Status.IsPro;

    public bool HasKey => Status.MaskedKey != null;

    public bool ShowGetPro => IsConfigured && !IsPro;

    /// <summary>
    /// The key box shows whenever no key is stored, or a key is stored but Pro is not active. For
    /// example, HasKey true with IsPro false shows it, while HasKey true with IsPro true hides it.
    /// </summary>
    public bool ShowKeyEntry => IsConfigured && (!HasKey || !IsPro);

    public string Title => Localizer.T(IsPro ? "License.Title.Pro" : "License.Title.Free");

    /// <summary>
    /// The offline state inserts the grace end as a local short date, or an empty string when none
    /// is set. Any state not listed falls through to the ended text.
    /// </summary>
    public string StatusText => Status.State switch
    {
        LicenseState.NotConfigured => Localizer.T("License.State.NotConfigured"),
        LicenseState.Free => Localizer.T("License.State.Free"),
        LicenseState.Checking => Localizer.T("License.State.Checking"),
        LicenseState.Active => Localizer.T("License.State.Active"),
        LicenseState.ActiveOffline => Localizer.F("License.State.Offline",
            Status.GraceEndsAt?.ToLocalTime().ToString("d") ?? string.Empty),
        _ => Localizer.T("License.State.Ended"),
    };

    /// <summary>Plan, e-mail and masked key, dot-joined. Null until a key has been entered.</summary>
    public string? Detail => HasKey
        ? string.Join("  ·  ", new[] { Status.PlanName, Status.Email, Status.MaskedKey }
            .Where(part => !string.IsNullOrEmpty(part)))
        : null;

    /// <summary>
    /// Unreachable is hidden while ActiveOffline because StatusText already reports the offline
    /// state. Any other problem maps to a resource key built from the enum member's name.
    /// </summary>
    public string? ProblemText => Status.Problem switch
    {
        LicenseProblem.None => null,
        LicenseProblem.Unreachable when Status.State == LicenseState.ActiveOffline => null,
        var problem => Localizer.T($"License.Problem.{problem}"),
    };

    public bool HasProblem => ProblemText != null;

    public string KeyInput
    {
        get => _keyInput;
        set
        {
            if (SetProperty(ref _keyInput, value))
            {
                ActivateCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                ActivateCommand.RaiseCanExecuteChanged();
                DeactivateCommand.RaiseCanExecuteChanged();
                RecheckCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>The note shown while Pro is locked and mappings use Pro features.</summary>
    public string? ProNotice
    {
        get => _proNotice;
        private set
        {
            if (SetProperty(ref _proNotice, value))
            {
                OnPropertyChanged(nameof(HasProNotice));
            }
        }
    }

    public bool HasProNotice => ProNotice != null;

    /// <summary>
    /// ConfigureAwait(true) resumes on the captured context, so the property setters afterwards run
    /// on the UI thread. The finally block clears IsBusy and refreshes even when the action throws,
    /// and the exception still propagates to the caller.
    /// </summary>
    private async Task RunAsync(Func<Task<LicenseStatus>> action)
    {
        IsBusy = true;
        try
        {
            await action().ConfigureAwait(true);
            if (IsPro)
            {
                // Never leave the key sitting in the box once it has been accepted.
                KeyInput = string.Empty;
            }
        }
        finally
        {
            IsBusy = false;
            Refresh();
        }
    }

    private void Refresh()
    {
        // An empty property name tells WPF bindings that every property changed. Command
        // CanExecute is not covered by that notification, so it is raised separately.
        OnPropertyChanged(string.Empty);
        DeactivateCommand.RaiseCanExecuteChanged();
        RecheckCommand.RaiseCanExecuteChanged();
        RefreshNotice();
    }

    private void RefreshNotice()
    {
        // When Pro is unlocked the list is empty and the notice clears. Otherwise the localized
        // names of the used features are joined with ", " and inserted into the Pro.Notice text.
        IReadOnlyList<ProFeature> used = _mapper.ProUnlocked ? [] : ProFeatures.UsedBy(_mapper);
        ProNotice = used.Count == 0
            ? null
            : Localizer.F("Pro.Notice",
                string.Join(", ", used.Select(feature => Localizer.T($"Pro.Feature.{feature}"))));
    }

    private static void Open(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the operating system's default handler. Only the
            // two caught exception types are swallowed; any other exception propagates.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No handler for http(s) registered — nothing to do from here.
        }
    }
}
