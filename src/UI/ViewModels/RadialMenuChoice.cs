namespace ControllerMapper.UI.ViewModels;

/// <summary>
/// Represents a choice that can be selected in the radial menu.
/// </summary>
public sealed record RadialMenuChoice(Guid Id, string Name);
