namespace ControllerMapper.Mapping;

/// <summary>
/// What one macro step does. Taps and clicks are pressed and released 30 ms apart.
/// </summary>
public enum MacroStepKind
{
    KeyTap,
    KeyDown,
    KeyUp,
    MouseClick,
    MouseDown,
    MouseUp,
    WheelUp,
    WheelDown,
    Wait,
}
