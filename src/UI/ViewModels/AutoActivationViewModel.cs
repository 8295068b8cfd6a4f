/*
 * Connects the auto-activation, global hotkey, tray and profile services to the settings screen.
 * The constructor subscribes to each service's change event and Dispose removes those
 * subscriptions. The handlers move work onto the WPF dispatcher before they refresh anything. Most
 * edits go through RunServiceAction, which calls the service, then RefreshState, and shows any
 * exception in StatusMessage so it does not reach the bindings. RefreshState matches GameRules to
 * the service's current rule list by Id, so existing row view models are kept and updated rather
 * than recreated.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using ControllerMapper.Core.Mvvm;
using ControllerMapper.FiveM;
using ControllerMapper.Hotkeys;
using ControllerMapper.Localization;
using ControllerMapper.Profiles;
using ControllerMapper.Tray;

namespace ControllerMapper.UI.ViewModels;

public sealed class AutoActivationViewModel : ObservableObject, IDisposable
{
    private readonly IAutoActivationService _autoActivationService;
    private readonly IGlobalHotkeyService _globalHotkeyService;
    private readonly ITrayService _trayService;
    private readonly IProfileManager _profileManager;
    private bool _disposed;
    private string _newGameName = string.Empty;
    private string _newGameProfileName = string.Empty;
    private string _focusedWindowDisplay = string.Empty;
    private string _activeGameDisplay = string.Empty;
    private string _statusMessage = string.Empty;

    public ObservableCollection<ProfileInfo> Profiles { get; } = new();

    public ObservableCollection<GameRuleItemViewModel> GameRules { get; } = new();

    public AutoActivationViewModel(
        IAutoActivationService autoActivationService,
        IGlobalHotkeyService globalHotkeyService,
        ITrayService trayService,
        IProfileManager profileManager)
    {
        _autoActivationService = autoActivationService;
        _globalHotkeyService = globalHotkeyService;
        _trayService = trayService;
        _profileManager = profileManager;
        // These handlers keep this object reachable from the services until Dispose removes them.
        _autoActivationService.StateChanged += OnAutoActivationStateChanged;
        _globalHotkeyService.StateChanged += OnGlobalHotkeyStateChanged;
        _trayService.StateChanged += OnTrayStateChanged;
        _profileManager.ProfilesChanged += OnProfilesChanged;
        AddGameCommand = new RelayCommand(AddGameByName);
        // Any parameter other than a GameRuleItemViewModel is ignored. After a removal,
        // RunServiceAction calls RefreshState, which drops the matching row.
        RemoveGameCommand = new RelayCommand(parameter => RunServiceAction(() =>
        {
            if (parameter is GameRuleItemViewModel rule)
            {
                _autoActivationService.RemoveRule(rule.Id);
            }
        }));

        // Fills Profiles and the profile selection first, then builds the rows and displays, so
        // the view has data at its first binding.
        RefreshProfiles();
        RefreshState();
    }

    public bool HasNoGames => GameRules.Count == 0;

    public bool IsAutoActivationEnabled
    {
        get => _autoActivationService.IsEnabled;
        // Nothing is stored here: the getter reads the service, and RefreshState raises the change
        // notification once the call succeeds.
        set => RunServiceAction(() => _autoActivationService.SetEnabled(value));
    }

    public bool DisableMapperOutsideGames
    {
        get => _autoActivationService.DisableMapperOutsideGames;
        set => RunServiceAction(() => _autoActivationService.SetDisableMapperOutsideGames(value));
    }

    public string NewGameName
    {
        get => _newGameName;
        set => SetProperty(ref _newGameName, value);
    }

    public string NewGameProfileName
    {
        get => _newGameProfileName;
        set => SetProperty(ref _newGameProfileName, value);
    }

    public RelayCommand AddGameCommand { get; }

    public RelayCommand RemoveGameCommand { get; }

    public string FocusedWindowDisplay
    {
        get => _focusedWindowDisplay;
        private set => SetProperty(ref _focusedWindowDisplay, value);
    }

    public string ActiveGameDisplay
    {
        get => _activeGameDisplay;
        private set => SetProperty(ref _activeGameDisplay, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public bool IsGlobalHotkeyEnabled
    {
        get => _globalHotkeyService.IsEnabled;
        set
        {
            // Unlike the rule edits, this does not go through RunServiceAction, so a toggle does
            // not rebuild the game rules. On failure only StatusMessage changes.
            try
            {
                _globalHotkeyService.SetEnabled(value);
                OnPropertyChanged(nameof(IsGlobalHotkeyEnabled));
                OnPropertyChanged(nameof(GlobalHotkeyStatusMessage));
            }
            catch (Exception exception)
            {
                StatusMessage = exception.Message;
            }
        }
    }

    public string GlobalHotkeyDisplay => _globalHotkeyService.HotkeyDisplayName;

    public string GlobalHotkeyStatusMessage => _globalHotkeyService.StatusMessage;

    public bool IsMinimizeToTrayEnabled
    {
        get => _trayService.IsEnabled;
        set
        {
            try
            {
                _trayService.SetEnabled(value);
                OnPropertyChanged(nameof(IsMinimizeToTrayEnabled));
                OnPropertyChanged(nameof(TrayStatusMessage));
            }
            catch (Exception exception)
            {
                StatusMessage = exception.Message;
            }
        }
    }

    public string TrayStatusMessage => _trayService.StatusMessage;

    protected internal override void RefreshAfterLanguageChange()
    {
        // RefreshState rebuilds ActiveGameDisplay from Localizer text, so the display follows the
        // new language.
        RefreshState();
        base.RefreshAfterLanguageChange();
    }

    public void Dispose()
    {
        // Repeated calls do nothing, so each handler is detached only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _autoActivationService.StateChanged -= OnAutoActivationStateChanged;
        _globalHotkeyService.StateChanged -= OnGlobalHotkeyStateChanged;
        _trayService.StateChanged -= OnTrayStateChanged;
        _profileManager.ProfilesChanged -= OnProfilesChanged;
    }

    public void AddGameFromExecutable(string executablePath)
    {
        // The path is passed to AddRule unchanged and gets the same profile choice as a name-based
        // add. NewGameName is left as it is.
        AddGame(executablePath);
    }

    public void CaptureGlobalHotkey(Key key)
    {
        // These two keys carry no usable key press, so they never replace the current hotkey.
        if (key == Key.None || key == Key.DeadCharProcessed)
        {
            return;
        }

        try
        {
            _globalHotkeyService.SetHotkey(key);
            RefreshHotkeyState();
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
    }

    private void AddGameByName()
    {
        // The input is cleared only on success, so text that was rejected stays in place to be
        // edited.
        if (AddGame(NewGameName))
        {
            NewGameName = string.Empty;
        }
    }

    private bool AddGame(string processNameOrPath)
    {
        // A blank selection falls back to the active profile. For example, an empty
        // NewGameProfileName with "Default" active binds the rule to "Default".
        var profileName = string.IsNullOrWhiteSpace(NewGameProfileName)
            ? _profileManager.ActiveProfileName
            : NewGameProfileName;

        return RunServiceAction(() => _autoActivationService.AddRule(processNameOrPath, profileName));
    }

    /// <summary>
    /// Returns false if either the action or the refresh that follows it throws. The exception
    /// message then replaces StatusMessage.
    /// </summary>
    private bool RunServiceAction(Action action)
    {
        try
        {
            action();
            RefreshState();
            return true;
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
            return false;
        }
    }

    private void OnAutoActivationStateChanged(object? sender, EventArgs e)
    {
        // Service events may be raised off the UI thread, and ObservableCollection changes must
        // happen on the dispatcher's thread.
        RunOnUiThread(RefreshState);
    }

    private void OnGlobalHotkeyStateChanged(object? sender, EventArgs e)
    {
        RunOnUiThread(RefreshHotkeyState);
    }

    private void OnTrayStateChanged(object? sender, EventArgs e)
    {
        RunOnUiThread(RefreshTrayState);
    }

    private void OnProfilesChanged(object? sender, EventArgs e)
    {
        RunOnUiThread(() =>
        {
            // Both refreshes run in one dispatched call, so the profile list and the
            // missing-profile flags reflect the same change.
            RefreshProfiles();
            RefreshState();
        });
    }

    private void RefreshState()
    {
        // The set compares names case-insensitively, so a rule naming "default" is not flagged
        // missing when a profile "Default" exists.
        var profileNames = _profileManager.GetProfiles().Select(profile => profile.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var activeRule = _autoActivationService.ActiveRule;
        var snapshot = _autoActivationService.Rules;

        // The loop walks backwards so that RemoveAt never shifts an index that has not been
        // visited yet.
        for (var index = GameRules.Count - 1; index >= 0; index--)
        {
            if (snapshot.All(rule => rule.Id != GameRules[index].Id))
            {
                GameRules.RemoveAt(index);
            }
        }

        foreach (var rule in snapshot)
        {
            // Existing rows keep their positions and objects. Rules not seen before are added to
            // the end in snapshot order.
            var item = GameRules.FirstOrDefault(existing => existing.Id == rule.Id);

            if (item is null)
            {
                // The row's profile-change callback also goes through RunServiceAction, so a
                // failed change appears in StatusMessage and a successful one triggers a refresh.
                item = new GameRuleItemViewModel(rule, (id, profile) => RunServiceAction(() => _autoActivationService.SetRuleProfile(id, profile)));
                GameRules.Add(item);
            }

            // The second argument marks the rule that is currently active. The third flags a rule
            // whose profile name is not among the existing profiles.
            item.Update(rule, activeRule?.Id == rule.Id, !profileNames.Contains(rule.ProfileName));
        }

        var processName = _autoActivationService.ForegroundProcessName;
        // A blank name shows "—". Otherwise ".exe" is appended, so "notepad" is shown as
        // "notepad.exe".
        FocusedWindowDisplay = string.IsNullOrWhiteSpace(processName) ? "—" : processName + ".exe";

        // Checked in this order: disabled shows Off, then no matching rule shows NoGameFocused,
        // and otherwise the rule's display name is shown in upper case.
        ActiveGameDisplay = !_autoActivationService.IsEnabled
            ? Localizer.T("Settings.Off")
            : activeRule is null
                ? Localizer.T("Settings.NoGameFocused")
                : AutoActivationTarget.DisplayName(activeRule.ProcessName).ToUpperInvariant();

        // This overwrites any earlier exception message with the service's own status after each
        // successful refresh.
        StatusMessage = _autoActivationService.StatusMessage;
        // These properties read straight from the service, so only an explicit notification makes
        // the bindings read them again.
        OnPropertyChanged(nameof(IsAutoActivationEnabled));
        OnPropertyChanged(nameof(DisableMapperOutsideGames));
        OnPropertyChanged(nameof(HasNoGames));
        RefreshHotkeyState();
    }

    private void RefreshProfiles()
    {
        // The list is rebuilt in full, so any deleted or renamed profile disappears from it.
        Profiles.Clear();

        foreach (var profile in _profileManager.GetProfiles())
        {
            Profiles.Add(profile);
        }

        // The selection resets to the active profile when it is blank or no longer matches any
        // profile, compared case-insensitively. This happens, for example, after the selected
        // profile is deleted.
        if (string.IsNullOrWhiteSpace(NewGameProfileName) ||
            Profiles.All(profile => !string.Equals(profile.Name, NewGameProfileName, StringComparison.OrdinalIgnoreCase)))
        {
            NewGameProfileName = _profileManager.ActiveProfileName;
        }
    }

    private void RefreshHotkeyState()
    {
        OnPropertyChanged(nameof(IsGlobalHotkeyEnabled));
        OnPropertyChanged(nameof(GlobalHotkeyDisplay));
        OnPropertyChanged(nameof(GlobalHotkeyStatusMessage));
    }

    private void RefreshTrayState()
    {
        OnPropertyChanged(nameof(IsMinimizeToTrayEnabled));
        OnPropertyChanged(nameof(TrayStatusMessage));
    }

    private static void RunOnUiThread(Action action)
    {
        // With no current Application, for example outside a running WPF app, the action runs
        // inline.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;

        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        // BeginInvoke only queues the action, so the event handler returns before the refresh
        // runs. The returned operation is discarded.
        _ = dispatcher.BeginInvoke(action);
    }
}
