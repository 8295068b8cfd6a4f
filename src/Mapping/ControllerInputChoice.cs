using ControllerMapper.Input;
using ControllerMapper.Localization;

namespace ControllerMapper.Mapping;

/// <summary>
/// One entry in a controller button picker.
/// </summary>
public sealed record ControllerInputChoice(ControllerButtons Button) : ILocalizedItem
{
    /// <summary>
    /// Resolved on every read, so the one shared instance follows the current language.
    /// </summary>
    string ILocalizedItem.DisplayText => ControllerInputCatalog.DisplayName(Button);
}
