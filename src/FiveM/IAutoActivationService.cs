namespace ControllerMapper.FiveM;

/// <summary>
/// Switches to a game's profile while that game has the focus and, when asked, keeps the mapper
/// off outside the listed games. Failed calls throw exceptions whose messages can be shown.
/// </summary>
public interface IAutoActivationService
{
    /// <summary>Raised after any change of the settings, the rules or the focused process; it may come from any thread.</summary>
    event EventHandler? StateChanged;

    bool IsEnabled { get; }

    bool DisableMapperOutsideGames { get; }

    /// <summary>The rule that matches the process in the foreground, or null.</summary>
    GameProfileRule? ActiveRule { get; }

    IReadOnlyList<GameProfileRule> Rules { get; }

    /// <summary>The process that owns the foreground window, without its extension, or null before the first look.</summary>
    string? ForegroundProcessName { get; }

    string StatusMessage { get; }

    void SetEnabled(bool enabled);

    void SetDisableMapperOutsideGames(bool disable);

    /// <summary>
    /// Takes a bare process name or the full path of an executable and keeps the process name
    /// without its extension; a process that already has a rule gets the new profile instead.
    /// </summary>
    GameProfileRule AddRule(string processNameOrPath, string profileName);

    void RemoveRule(Guid id);

    void SetRuleProfile(Guid id, string profileName);
}
