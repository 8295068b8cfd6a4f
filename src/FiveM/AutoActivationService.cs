using System.IO;
using System.Text.Json;

using ControllerMapper.Localization;
using ControllerMapper.Mapping;
using ControllerMapper.Profiles;
using ControllerMapper.Services.Logging;

namespace ControllerMapper.FiveM;

/// <summary>
/// Applies the game rules to the process in the foreground: while switching is on, a focused
/// listed game gets its profile activated, and with <see cref="DisableMapperOutsideGames"/> the
/// mapper is turned off outside the listed games and back on inside them. <see cref="Start"/>
/// begins watching the foreground window; the rules and both switches are kept in
/// auto-activation.json, by default under %LocalAppData%\NebulaControllerMapper\.
/// </summary>
public sealed class AutoActivationService : IAutoActivationService, IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly IProfileManager _profileManager;
    private readonly IInputMapper _inputMapper;
    private readonly IAppLogger _logger;
    private readonly string _settingsPath;
    private readonly object _gate = new();
    private GameProfileRule[] _rules = [];
    private bool _isEnabled;
    private bool _disableMapperOutsideGames;
    private string? _foregroundProcessName;
    private GameProfileRule? _activeRule;
    // The rule whose profile was last activated, so a profile is activated once per visit and a
    // profile chosen by hand while the game has the focus is left alone.
    private GameProfileRule? _appliedRule;
    // Set while the mapper is off because of this service; only then is it turned back on.
    private bool _mapperTurnedOff;
    private string? _failure;
    private ForegroundProcessWatcher? _watcher;

    public AutoActivationService(IProfileManager profileManager, IInputMapper inputMapper, IAppLogger logger, string? storageFolder = null)
    {
        _profileManager = profileManager;
        _inputMapper = inputMapper;
        _logger = logger;
        _settingsPath = Path.Combine(
            storageFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NebulaControllerMapper"),
            "auto-activation.json");
        Load();
    }

    public event EventHandler? StateChanged;

    public bool IsEnabled
    {
        get
        {
            lock (_gate)
            {
                return _isEnabled;
            }
        }
    }

    public bool DisableMapperOutsideGames
    {
        get
        {
            lock (_gate)
            {
                return _disableMapperOutsideGames;
            }
        }
    }

    public GameProfileRule? ActiveRule
    {
        get
        {
            lock (_gate)
            {
                return _activeRule;
            }
        }
    }

    public IReadOnlyList<GameProfileRule> Rules
    {
        get
        {
            lock (_gate)
            {
                return _rules;
            }
        }
    }

    public string? ForegroundProcessName
    {
        get
        {
            lock (_gate)
            {
                return _foregroundProcessName;
            }
        }
    }

    public string StatusMessage
    {
        get
        {
            lock (_gate)
            {
                return !_isEnabled ? Localizer.T("Auto.Status.Off")
                    : _failure is not null ? _failure
                    : _activeRule is { } rule ? Localizer.F("Auto.Status.Active", AutoActivationTarget.DisplayName(rule.ProcessName), rule.ProfileName)
                    : _rules.Length == 0 ? Localizer.T("Auto.Status.NoRules")
                    : Localizer.T(_mapperTurnedOff ? "Auto.Status.MapperOff" : "Auto.Status.Waiting");
            }
        }
    }

    /// <summary>Starts watching the foreground window; call it on the UI thread, so that the rules are applied there.</summary>
    public void Start()
    {
        _watcher ??= new ForegroundProcessWatcher(UpdateForeground);
    }

    public void SetEnabled(bool enabled)
    {
        Change(() => _isEnabled = enabled);
    }

    public void SetDisableMapperOutsideGames(bool disable)
    {
        Change(() => _disableMapperOutsideGames = disable);
    }

    public GameProfileRule AddRule(string processNameOrPath, string profileName)
    {
        var processName = ProcessNameOf(processNameOrPath);
        if (processName.Length == 0)
        {
            throw new ArgumentException(Localizer.T("Auto.Error.NoGame"));
        }

        if (string.IsNullOrWhiteSpace(profileName))
        {
            throw new ArgumentException(Localizer.T("Auto.Error.NoProfile"));
        }

        GameProfileRule rule = null!;
        Change(() =>
        {
            // One rule per process: a game that is listed already gets the new profile.
            var index = Array.FindIndex(_rules, existing => string.Equals(existing.ProcessName, processName, StringComparison.OrdinalIgnoreCase));
            rule = index >= 0 ? _rules[index] with { ProfileName = profileName } : new GameProfileRule(Guid.NewGuid(), processName, profileName);
            _rules = index >= 0 ? _rules.Select((existing, i) => i == index ? rule : existing).ToArray() : [.. _rules, rule];
        });
        return rule;
    }

    public void RemoveRule(Guid id)
    {
        Change(() => _rules = _rules.Where(rule => rule.Id != id).ToArray());
    }

    public void SetRuleProfile(Guid id, string profileName)
    {
        if (string.IsNullOrWhiteSpace(profileName))
        {
            throw new ArgumentException(Localizer.T("Auto.Error.NoProfile"));
        }

        Change(() =>
        {
            if (!_rules.Any(rule => rule.Id == id))
            {
                throw new InvalidOperationException(Localizer.T("Auto.Error.NoRule"));
            }

            _rules = _rules.Select(rule => rule.Id == id ? rule with { ProfileName = profileName } : rule).ToArray();
        });
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _watcher = null;
    }

    /// <summary>The watcher's report: the process, without its extension, that now owns the foreground window.</summary>
    internal void UpdateForeground(string processName)
    {
        lock (_gate)
        {
            _foregroundProcessName = processName;
        }

        Apply();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Changes the state and saves it; when the change is refused or the file cannot be written,
    /// the old state is put back and the exception goes to the caller. The rules are then applied
    /// to the focused process again.
    /// </summary>
    private void Change(Action change)
    {
        lock (_gate)
        {
            var (rules, isEnabled, disable) = (_rules, _isEnabled, _disableMapperOutsideGames);
            try
            {
                change();
                Save();
            }
            catch
            {
                (_rules, _isEnabled, _disableMapperOutsideGames) = (rules, isEnabled, disable);
                throw;
            }
        }

        Apply();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Apply()
    {
        string? profileToActivate = null;
        bool? mapperEnabled = null;
        lock (_gate)
        {
            var processName = _foregroundProcessName;
            _activeRule = processName is null
                ? null
                : _rules.FirstOrDefault(rule => string.Equals(rule.ProcessName, processName, StringComparison.OrdinalIgnoreCase));

            if (!_isEnabled || _activeRule is null)
            {
                _appliedRule = null;
                _failure = null;
            }
            else if (_activeRule != _appliedRule)
            {
                _appliedRule = _activeRule;
                profileToActivate = _activeRule.ProfileName;
            }

            // Nothing is decided before the first look at the foreground window. Switching either
            // setting off gives back a mapper that this service turned off.
            var keepOutsideGamesOff = _isEnabled && _disableMapperOutsideGames;
            if (keepOutsideGamesOff && processName is not null && _activeRule is null && _inputMapper.IsEnabled)
            {
                mapperEnabled = false;
                _mapperTurnedOff = true;
            }
            else if (_mapperTurnedOff && (!keepOutsideGamesOff || _activeRule is not null))
            {
                mapperEnabled = true;
                _mapperTurnedOff = false;
            }
        }

        if (profileToActivate is not null)
        {
            ActivateProfile(profileToActivate);
        }

        if (mapperEnabled is { } enabled)
        {
            _inputMapper.SetEnabled(enabled);
        }
    }

    private void ActivateProfile(string profileName)
    {
        // Profiles are matched without regard to case, like the Settings page does.
        var name = _profileManager.GetProfiles()
            .Select(profile => profile.Name)
            .FirstOrDefault(existing => string.Equals(existing, profileName, StringComparison.OrdinalIgnoreCase))
            ?? profileName;
        string? failure = null;
        try
        {
            if (!string.Equals(_profileManager.ActiveProfileName, name, StringComparison.Ordinal))
            {
                _profileManager.ActivateProfile(name);
            }
        }
        catch (Exception exception)
        {
            _logger.Error($"Automatic switch to the profile '{name}' failed.", exception);
            failure = Localizer.F("Auto.Status.Failed", name, exception.Message);
        }

        lock (_gate)
        {
            _failure = failure;
        }
    }

    /// <summary>"C:\Games\Game.exe", "Game.exe" and "Game" all give "Game".</summary>
    private static string ProcessNameOf(string processNameOrPath)
    {
        var name = processNameOrPath.Trim().Trim('"');
        name = name[(name.LastIndexOfAny(['\\', '/']) + 1)..];
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4].Trim() : name;
    }

    private void Load()
    {
        try
        {
            if (File.Exists(_settingsPath))
            {
                var settings = JsonSerializer.Deserialize<AutoActivationSettings>(File.ReadAllText(_settingsPath), JsonOptions);
                _isEnabled = settings?.IsEnabled ?? false;
                _disableMapperOutsideGames = settings?.DisableMapperOutsideGames ?? false;
                _rules = settings?.Rules ?? [];
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable file leaves switching off with no rules, and the next change writes a
            // new one.
            _logger.Error("The game rules could not be read.", exception);
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        // Written to a temporary file first, so a failed write leaves the old file whole.
        var temporaryPath = $"{_settingsPath}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(new AutoActivationSettings(_isEnabled, _disableMapperOutsideGames, _rules), JsonOptions));
        File.Move(temporaryPath, _settingsPath, overwrite: true);
    }

    private sealed record AutoActivationSettings(bool IsEnabled, bool DisableMapperOutsideGames, GameProfileRule[]? Rules);
}
