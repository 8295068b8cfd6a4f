/*
 * Key choices and left-stick presets for display; a preset localizes its name and checks whether a
 * stick mapping holds exactly its values.
 */
using System.Windows.Input;
using ControllerMapper.Localization;
using ControllerMapper.Mapping;

namespace ControllerMapper.UI.ViewModels;

public sealed record KeyChoice(Key Key, string DisplayName)
{
    public override string ToString() => DisplayName;
}

public sealed record LeftStickPreset(
    string Name,
    string Description,
    float Deadzone,
    Key UpKey,
    Key DownKey,
    Key LeftKey,
    Key RightKey) : ILocalizedItem
{
    string ILocalizedItem.DisplayText => DisplayName;
    /// <summary>
    /// Spaces are stripped to form the lookup key, so "Slow Walk" looks up "Preset.SlowWalk".
    /// </summary>
    public string DisplayName => Localizer.T("Preset." + Name.Replace(" ", string.Empty));

    /// <summary>
    /// The deadzone uses exact float equality, so a nearly equal value does not match.
    /// </summary>
    public bool Matches(StickKeyboardMapping mapping) =>
        Deadzone == mapping.Deadzone &&
        UpKey == mapping.UpKey &&
        DownKey == mapping.DownKey &&
        LeftKey == mapping.LeftKey &&
        RightKey == mapping.RightKey;
}
