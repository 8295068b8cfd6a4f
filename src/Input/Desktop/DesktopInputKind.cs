namespace ControllerMapper.Input.Desktop;

/// <summary>
/// What a desktop input is: a keyboard key, a mouse button or one notch of the wheel.
/// </summary>
public enum DesktopInputKind
{
    Key,
    MouseButton,
    MouseWheelUp,
    MouseWheelDown,
}
