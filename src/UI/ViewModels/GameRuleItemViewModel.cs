/*
 * Wraps one game-to-profile rule for a list row, holding its process name and profile choice and
 * passing user edits of the profile back through the setProfile callback, keyed by the rule's Id.
 */
using System;

using ControllerMapper.Core.Mvvm;
using ControllerMapper.FiveM;

namespace ControllerMapper.UI.ViewModels;

public sealed class GameRuleItemViewModel : ObservableObject
{
    private readonly Action<Guid, string> _setProfile;
    private string _profileName;
    private bool _isFocused;
    private bool _isProfileMissing;

    public GameRuleItemViewModel(GameProfileRule rule, Action<Guid, string> setProfile)
    {
        _setProfile = setProfile;
        Id = rule.Id;
        ProcessName = rule.ProcessName;
        _profileName = rule.ProfileName;
    }

    public Guid Id { get; }
    public string ProcessName { get; }
    public string DisplayName => AutoActivationTarget.DisplayName(ProcessName);
    /// <summary>
    /// A process name of "game" gives "game.exe".
    /// </summary>
    public string ExecutableName => ProcessName + ".exe";

    public string ProfileName
    {
        get => _profileName;
        set
        {
            // Blank values and the current name are ignored; the comparison is ordinal, so a
            // change only in letter case still counts as new.
            if (string.IsNullOrWhiteSpace(value) || string.Equals(_profileName, value, StringComparison.Ordinal))
                return;
            _profileName = value;
            OnPropertyChanged();
            // The callback runs after the notification, and only for edits made through this
            // setter.
            _setProfile(Id, value);
        }
    }

    public bool IsFocused
    {
        get => _isFocused;
        set => SetProperty(ref _isFocused, value);
    }

    public bool IsProfileMissing
    {
        get => _isProfileMissing;
        set => SetProperty(ref _isProfileMissing, value);
    }

    public void Update(GameProfileRule rule, bool isFocused, bool isProfileMissing)
    {
        // Writes the field directly and never calls the callback, so syncing from the stored rule
        // is not echoed back as an edit.
        if (!string.Equals(_profileName, rule.ProfileName, StringComparison.Ordinal))
        {
            _profileName = rule.ProfileName;
            OnPropertyChanged(nameof(ProfileName));
        }
        IsFocused = isFocused;
        IsProfileMissing = isProfileMissing;
    }
}
