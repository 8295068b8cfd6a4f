namespace ControllerMapper.Mapping;

/// <summary>
/// An app action an output can trigger, reported through <see cref="IInputMapper.ShortcutTriggered"/>.
/// </summary>
public enum MapperShortcut
{
    NextProfile,
    PreviousProfile,
    ToggleCrosshair,
}
