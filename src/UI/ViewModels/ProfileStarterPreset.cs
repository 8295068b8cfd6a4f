/*
 * Describes a profile starter recipe: stick preset names, per-button outputs and both trigger
 * mappings, plus UI-only state and display text that resolves localized strings for built-in
 * recipes.
 */
using ControllerMapper.Input;
using ControllerMapper.Mapping;

namespace ControllerMapper.UI.ViewModels;

public sealed record ProfileStarterPreset(
    string Name,
    string Description,
    string LeftStickPresetName,
    string RightStickPresetName,
    IReadOnlyDictionary<ControllerButtons, MappingOutput> ButtonMappings,
    TriggerMapping LeftTriggerMapping,
    TriggerMapping RightTriggerMapping) : ControllerMapper.Localization.ILocalizedItem
{
    public const string CustomCategory = "Custom";
    string ControllerMapper.Localization.ILocalizedItem.DisplayText => DisplayName;
    /// <summary>
    /// Defaults to the Custom category when neither an initializer nor the JSON supplies one.
    /// </summary>
    public string Category { get; init; } = CustomCategory;
    /// <summary>
    /// The JsonIgnore properties below are left out of serialized output, so a saved preset keeps
    /// only its mappings, name, description and category.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsFavorite { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public DateTime? LastUsedAt { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsBuiltIn { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public string? BuiltInKey { get; init; }
    /// <summary>
    /// A built-in preset with key X shows Localizer text for Recipe.X.Name; others, including
    /// built-ins with a null key, show the stored Name.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayName => IsBuiltIn && BuiltInKey != null
        ? ControllerMapper.Localization.Localizer.T($"Recipe.{BuiltInKey}.Name")
        : Name;
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayDescription => IsBuiltIn && BuiltInKey != null
        ? ControllerMapper.Localization.Localizer.T($"Recipe.{BuiltInKey}.Desc")
        : Description;
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayCategory => RecipeCategoryText.Display(Category);
}
