/*
 * Holds the mappings a starter profile put into the editor, with flags for whether it covered
 * buttons, sticks and triggers; CategoriesDisplay turns those flags into one localized label.
 */
using ControllerMapper.Input;
using ControllerMapper.Localization;
using ControllerMapper.Mapping;

namespace ControllerMapper.UI.ViewModels;

/// <summary>
/// Immutable snapshot of the editor state produced by a starter profile.
/// </summary>
public sealed record ProfileStarterApplicationSnapshot(
    string RecipeName,
    DateTime CreatedAt,
    IReadOnlyDictionary<ControllerButtons, MappingOutput> ButtonMappings,
    StickKeyboardMapping LeftStickMapping,
    StickMouseMapping RightStickMapping,
    TriggerMapping LeftTriggerMapping,
    TriggerMapping RightTriggerMapping,
    bool IncludesButtons,
    bool IncludesSticks,
    bool IncludesTriggers)
{
    public string CategoriesDisplay
    {
        get
        {
            // Names keep the fixed order buttons, sticks, triggers, so sticks plus triggers yields
            // their two names joined by a comma, and no set flag yields an empty string.
            var categories = new List<string>();
            if (IncludesButtons)
                categories.Add(Localizer.T("Vm.Starter.Cat.Buttons"));
            if (IncludesSticks)
                categories.Add(Localizer.T("Vm.Starter.Cat.Sticks"));
            if (IncludesTriggers)
                categories.Add(Localizer.T("Vm.Starter.Cat.Triggers"));
            return string.Join(", ", categories);
        }
    }
}
