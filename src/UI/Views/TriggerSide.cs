namespace ControllerMapper.UI.Views;

/// <summary>
/// Which triggers a flag set names; the visualizer's selected and assigned triggers are OR-ed
/// together from these.
/// </summary>
[Flags]
public enum TriggerSide
{
    None = 0,
    Left = 1,
    Right = 2,
}
