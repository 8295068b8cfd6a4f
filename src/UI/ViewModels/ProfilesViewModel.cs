/*
 * A WPF view model that mirrors the profile manager's profiles into Profiles and narrows them into
 * FilteredProfiles by the search text. It also tracks the selected profile and the auto-activation
 * rules that name it. Commands wrap each manager call in RunOperation, which refreshes the lists
 * on success and shows any exception message as status text. Manager and auto-activation events
 * may arrive off the UI thread, so they are routed through RunOnUiThread before any rebuild.
 * Events are subscribed in the constructor and detached only by Dispose.
 */
using System.Collections.ObjectModel;
using System.Windows;
using ControllerMapper.Core.Mvvm;
using ControllerMapper.Localization;
using ControllerMapper.FiveM;
using ControllerMapper.Profiles;

namespace ControllerMapper.UI.ViewModels;

public sealed class ProfilesViewModel : ObservableObject, IDisposable
{
    private readonly IProfileManager _profileManager;
    private readonly IAutoActivationService _autoActivationService;
    private ProfileInfo? _selectedProfile;
    private bool _disposed;
    private string _profileName = Localizer.T("Profiles.DefaultName");
    private string _profileSearchText = string.Empty;
    private string _activeProfileName = string.Empty;
    /// <summary>
    /// Holds either a localization key with its format arguments, or raw text when Key is null.
    /// StatusMessage renders it each time it is read.
    /// </summary>
    private (string? Key, object[] Args, string Raw) _status =
        ("Profiles.AutoSaveNote", Array.Empty<object>(), string.Empty);

    public ObservableCollection<ProfileInfo> Profiles { get; } = new();

    public ObservableCollection<ProfileInfo> FilteredProfiles { get; } = new();

    public ObservableCollection<GameProfileRule> LinkedGames { get; } = new();

    public ProfilesViewModel(IProfileManager profileManager, IAutoActivationService autoActivationService)
    {
        _profileManager = profileManager;
        _autoActivationService = autoActivationService;
        _profileManager.ProfilesChanged += OnProfilesChanged;
        _profileManager.ActiveProfileChanged += OnActiveProfileChanged;
        _autoActivationService.StateChanged += OnAutoActivationStateChanged;

        // The parameter is expected to be the bound rule. Any other value removes nothing, but
        // RunOperation still refreshes the profiles.
        UnlinkGameCommand = new RelayCommand(parameter => RunOperation(() =>
        {
            if (parameter is GameProfileRule rule)
            {
                _autoActivationService.RemoveRule(rule.Id);
                SetStatus("Profiles.Unlinked", AutoActivationTarget.DisplayName(rule.ProcessName));
            }
        }));

        // Fills the lists and picks a selection at once. This must come after both services are
        // assigned, because setting SelectedProfile calls RefreshLinkedGames, which reads
        // _autoActivationService.
        RefreshProfiles();

        CreateProfileCommand = new RelayCommand(CreateProfile);
        DuplicateProfileCommand = new RelayCommand(DuplicateSelectedProfile);
        RenameProfileCommand = new RelayCommand(RenameSelectedProfile);
        ActivateProfileCommand = new RelayCommand(ActivateSelectedProfile);
        DeleteProfileCommand = new RelayCommand(DeleteSelectedProfile);
        ImportProfileCommand = new RelayCommand(ImportProfile);
        ExportProfileCommand = new RelayCommand(ExportSelectedProfile);
        ClearSearchCommand = new RelayCommand(() => ProfileSearchText = string.Empty);
    }

    public ProfileInfo? SelectedProfile
    {
        get => _selectedProfile;
        set
        {
            // SetProperty reports true only when the value changes, so the dependent properties
            // and the linked-games list are rebuilt only on a real selection change.
            if (SetProperty(ref _selectedProfile, value))
            {
                OnPropertyChanged(nameof(HasSelectedProfile));
                OnPropertyChanged(nameof(SelectedProfileTitle));
                RefreshLinkedGames();
            }
        }
    }

    public string ProfileName
    {
        get => _profileName;
        set => SetProperty(ref _profileName, value);
    }

    public string ProfileSearchText
    {
        get => _profileSearchText;
        set
        {
            if (SetProperty(ref _profileSearchText, value))
            {
                RefreshFilteredProfiles();
            }
        }
    }

    public string ProfileCountSummary
    {
        get
        {
            // The counts differ only while a search hides some profiles. For example, 5 profiles
            // with 2 matches gives "Showing" with 2 and 5. When every profile matches, the plain
            // count is shown instead.
            if (Profiles.Count != FilteredProfiles.Count)
            {
                return Localizer.F("Profiles.Showing", FilteredProfiles.Count, Profiles.Count);
            }

            return Profiles.Count == 1
                ? Localizer.T("Profiles.CountOne")
                : Localizer.F("Profiles.CountMany", Profiles.Count);
        }
    }

    public string ActiveProfileName
    {
        get => _activeProfileName;
        private set => SetProperty(ref _activeProfileName, value);
    }

    public string StatusMessage
    {
        get => _status.Key is { } key ? Localizer.F(key, _status.Args) : _status.Raw;
    }

    private void SetStatus(string key, params object[] args)
    {
        _status = (key, args, string.Empty);
        OnPropertyChanged(nameof(StatusMessage));
    }

    private void SetStatusText(string text)
    {
        _status = (null, Array.Empty<object>(), text);
        OnPropertyChanged(nameof(StatusMessage));
    }

    public bool HasSelectedProfile => SelectedProfile is not null;

    public string SelectedProfileTitle => SelectedProfile?.Name ?? Localizer.T("Profiles.SelectOne");

    public bool HasNoLinkedGames => LinkedGames.Count == 0;

    public bool IsGameSwitchingEnabled => _autoActivationService.IsEnabled;

    public RelayCommand UnlinkGameCommand { get; }

    /// <summary>
    /// Needs a selected profile; otherwise RequireSelectedProfile throws and the message becomes
    /// the status. Linking a game also turns game switching on if it was off, so the new rule takes
    /// effect.
    /// </summary>
    public void LinkGameToSelectedProfile(string executablePath)
    {
        RunOperation(() =>
        {
            var profile = RequireSelectedProfile();
            var rule = _autoActivationService.AddRule(executablePath, profile.Name);
            if (!_autoActivationService.IsEnabled)
            {
                _autoActivationService.SetEnabled(true);
            }

            SetStatus("Profiles.Linked", AutoActivationTarget.DisplayName(rule.ProcessName), profile.Name);
        });
    }

    public RelayCommand CreateProfileCommand { get; }

    public RelayCommand DuplicateProfileCommand { get; }

    public RelayCommand RenameProfileCommand { get; }

    public RelayCommand ActivateProfileCommand { get; }

    public RelayCommand DeleteProfileCommand { get; }

    public RelayCommand ImportProfileCommand { get; }

    public RelayCommand ExportProfileCommand { get; }

    public RelayCommand ClearSearchCommand { get; }

    /// <summary>
    /// Repeated calls do nothing after the first. Detaching the three handlers stops the services
    /// from calling back into this instance.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _profileManager.ProfilesChanged -= OnProfilesChanged;
        _profileManager.ActiveProfileChanged -= OnActiveProfileChanged;
        _autoActivationService.StateChanged -= OnAutoActivationStateChanged;
    }

    private void OnAutoActivationStateChanged(object? sender, EventArgs e)
    {
        RunOnUiThread(RefreshLinkedGames);
    }

    /// <summary>
    /// Collects the rules whose profile name matches the selection, ignoring case. With no
    /// selection the list becomes empty.
    /// </summary>
    private void RefreshLinkedGames()
    {
        var selectedName = SelectedProfile?.Name;
        var rules = selectedName is null
            ? []
            : _autoActivationService.Rules
                .Where(rule => string.Equals(rule.ProfileName, selectedName, StringComparison.OrdinalIgnoreCase))
                .ToArray();

        // When the rules are unchanged, the collection is left as it is to avoid a needless
        // rebuild. IsGameSwitchingEnabled is still raised, because a StateChanged event may only
        // have toggled the enabled flag.
        if (LinkedGames.SequenceEqual(rules))
        {
            OnPropertyChanged(nameof(IsGameSwitchingEnabled));
            return;
        }

        LinkedGames.Clear();
        foreach (var rule in rules)
        {
            LinkedGames.Add(rule);
        }

        OnPropertyChanged(nameof(HasNoLinkedGames));
        OnPropertyChanged(nameof(IsGameSwitchingEnabled));
    }

    private void CreateProfile()
    {
        RunOperation(() =>
        {
            _profileManager.CreateProfile(ProfileName);
            // The status uses the manager's active profile name after the call rather than the
            // typed ProfileName, so it shows whatever name the manager settled on.
            SetStatus("Profiles.Created", _profileManager.ActiveProfileName);
        });
    }

    private void DuplicateSelectedProfile()
    {
        RunOperation(() =>
        {
            var selected = RequireSelectedProfile();
            _profileManager.DuplicateProfile(selected.Name, ProfileName);
            SetStatus("Profiles.Duplicated", _profileManager.ActiveProfileName);
        });
    }

    private void RenameSelectedProfile()
    {
        RunOperation(() =>
        {
            var selected = RequireSelectedProfile();
            _profileManager.RenameProfile(selected.Name, ProfileName);
            SetStatus("Profiles.Renamed");
        });
    }

    private void ActivateSelectedProfile()
    {
        RunOperation(() =>
        {
            var selected = RequireSelectedProfile();
            _profileManager.ActivateProfile(selected.Name);
            SetStatus("Profiles.Activated", selected.Name);
        });
    }

    private void DeleteSelectedProfile()
    {
        RunOperation(() =>
        {
            var selected = RequireSelectedProfile();
            // If the user declines, the lambda returns early. RunOperation still calls
            // RefreshProfiles, but the status is left unchanged.
            var answer = MessageBox.Show(
                Localizer.F("Profiles.DeleteConfirm", selected.Name),
                Localizer.T("Profiles.DeleteTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            _profileManager.DeleteProfile(selected.Name);
            SetStatus("Profiles.Deleted");
        });
    }

    private void ImportProfile()
    {
        // The file dialog runs outside RunOperation, so cancelling it leaves the lists and the
        // status untouched.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Localizer.T("Profiles.ImportTitle"),
            Filter = Localizer.T("Profiles.ImportFilter"),
            CheckFileExists = true
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        RunOperation(() =>
        {
            _profileManager.ImportProfile(dialog.FileName);
            SetStatus("Profiles.Imported", _profileManager.ActiveProfileName);
        });
    }

    private void ExportSelectedProfile()
    {
        // Checks the selection here instead of calling RequireSelectedProfile, so the prompt is
        // shown before any Save dialog opens. The suggested file name is the profile name plus
        // ".json".
        var selected = SelectedProfile;
        if (selected is null)
        {
            SetStatus("Profiles.SelectFirst");
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = Localizer.T("Profiles.ExportTitle"),
            Filter = Localizer.T("Profiles.ExportFilter"),
            FileName = selected.Name + ".json",
            AddExtension = true,
            DefaultExt = ".json"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        RunOperation(() =>
        {
            _profileManager.ExportProfile(selected.Name, dialog.FileName);
            SetStatus("Profiles.Exported", selected.Name);
        });
    }

    private ProfileInfo RequireSelectedProfile()
    {
        // The exception message is localized because RunOperation shows it to the user verbatim as
        // status text.
        return SelectedProfile ?? throw new InvalidOperationException(Localizer.T("Profiles.SelectFirst"));
    }

    /// <summary>
    /// RefreshProfiles runs only if the action succeeds. Any exception, including one thrown by the
    /// refresh itself, is caught and its message becomes the status.
    /// </summary>
    private void RunOperation(Action action)
    {
        try
        {
            action();
            RefreshProfiles();
        }
        catch (Exception ex)
        {
            SetStatusText(ex.Message);
        }
    }

    private void OnProfilesChanged(object? sender, EventArgs e)
    {
        RunOnUiThread(RefreshProfiles);
    }

    private void OnActiveProfileChanged(object? sender, EventArgs e)
    {
        RunOnUiThread(RefreshProfiles);
    }

    /// <summary>
    /// Rebuilds everything from the manager. Selection falls back to the active profile, then to
    /// the first profile, then to null when the list is empty. For example, with A and an active B,
    /// this selects B and sets ProfileName to "B". The ProfileName text box is therefore
    /// overwritten after every refresh.
    /// </summary>
    private void RefreshProfiles()
    {
        var profiles = _profileManager.GetProfiles();
        Profiles.Clear();
        foreach (var profile in profiles)
        {
            Profiles.Add(profile);
        }

        // The filter is rebuilt before the selection is reassigned, so FilteredProfiles already
        // reflects the new list when selection handlers run.
        RefreshFilteredProfiles();

        ActiveProfileName = _profileManager.ActiveProfileName;
        SelectedProfile = Profiles.FirstOrDefault(profile => profile.IsActive) ?? Profiles.FirstOrDefault();
        ProfileName = SelectedProfile?.Name ?? Localizer.T("Profiles.DefaultName");
    }

    private void RefreshFilteredProfiles()
    {
        // A search that is empty or only whitespace shows every profile. Otherwise the match is a
        // culture-aware, case-insensitive substring test on the name, so "ra" matches "Racing".
        var search = ProfileSearchText.Trim();
        var filtered = string.IsNullOrWhiteSpace(search)
            ? Profiles
            : Profiles.Where(profile => profile.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase));
        FilteredProfiles.Clear();
        foreach (var profile in filtered)
        {
            FilteredProfiles.Add(profile);
        }

        // The summary depends on both counts, so it is raised after every filter rebuild,
        // including rebuilds triggered by RefreshProfiles.
        OnPropertyChanged(nameof(ProfileCountSummary));
    }

    /// <summary>
    /// Runs the action inline when there is no WPF application or when the caller is already on the
    /// dispatcher thread. Otherwise it queues the action with BeginInvoke and returns without
    /// waiting, so the refresh happens later.
    /// </summary>
    private static void RunOnUiThread(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.BeginInvoke(action);
    }
}
