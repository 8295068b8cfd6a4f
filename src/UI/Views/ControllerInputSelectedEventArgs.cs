using ControllerMapper.Input;

namespace ControllerMapper.UI.Views;

/// <summary>
/// The input whose part was clicked on the controller diagram.
/// </summary>
public sealed class ControllerInputSelectedEventArgs(ControllerButtons input) : EventArgs
{
    public ControllerButtons Input { get; } = input;
}
