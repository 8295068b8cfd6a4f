/*
 * Records hold one or many starter profile presets with a format version, plus a sort option whose
 * label is looked up through the localizer.
 */
using ControllerMapper.Localization;

namespace ControllerMapper.UI.ViewModels;

public sealed record ProfileStarterRecipeDocument(int FormatVersion, ProfileStarterPreset Profile);

public sealed record ProfileStarterRecipeCollectionDocument(
    int FormatVersion,
    IReadOnlyList<ProfileStarterPreset> Profiles);

public sealed record ProfileStarterSortOption(ProfileStarterSortMode Mode) : ILocalizedItem
{
    /// <summary>
    /// The key embeds the mode's enum name, so renaming a ProfileStarterSortMode member changes
    /// which localized text is found.
    /// </summary>
    public string Name => Localizer.T($"Recipe.Sort.{Mode}");
    string ILocalizedItem.DisplayText => Name;
}
