namespace ControllerMapper.Mouse;

/// <summary>
/// The mouse buttons the app can press or watch. Kept apart from
/// System.Windows.Input.MouseButton, which files alias this one against.
/// </summary>
public enum MouseButton
{
    Left,
    Right,
    Middle,
    XButton1,
    XButton2,
}
