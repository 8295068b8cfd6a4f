using ControllerMapper.Input;
using ControllerMapper.Localization;
using ControllerMapper.Mapping;

namespace ControllerMapper.UI.ViewModels;

/// <summary>
/// One entry of a combo side picker: a controller button, or <see cref="ControllerButtons.None"/>
/// for a keyboard or mouse input captured on the PC.
/// </summary>
public sealed record ComboSideChoice(ControllerButtons Button) : ILocalizedItem
{
    /// <summary>
    /// Looked up on every read, so it follows the current language.
    /// </summary>
    string ILocalizedItem.DisplayText => Button == ControllerButtons.None
        ? Localizer.T("Combo.Side.Desktop")
        : ControllerInputCatalog.DisplayName(Button);
}
