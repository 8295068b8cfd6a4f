using ControllerMapper.Localization;

namespace ControllerMapper.UI.ViewModels;

/// <summary>
/// Recommended stick presets for a game, with a localized name and description.
/// </summary>
public sealed record GameRecommendation(
    string Key,
    string LeftStickPresetName,
    string RightStickPresetName) : ILocalizedItem
{
    /// <summary>
    /// The interface display text is the localized name.
    /// </summary>
    string ILocalizedItem.DisplayText => Name;
    /// <summary>
    /// Looked up on every read; not stored, so record equality ignores it.
    /// </summary>
    public string Name => Localizer.T("Rec." + Key + ".Name");
    public string Description => Localizer.T("Rec." + Key + ".Desc");
}
