namespace ControllerMapper.Mouse;

/// <summary>
/// Sends mouse buttons, wheel notches and relative motion to the system. Each button press pairs
/// with one release.
/// </summary>
public interface IMouseOutput
{
    void ButtonDown(MouseButton button);

    void ButtonUp(MouseButton button);

    /// <summary>Turns the wheel once; 120 is one notch away from the user, negative toward.</summary>
    void Wheel(int delta);

    /// <summary>Moves the cursor by relative pixels; y grows downward.</summary>
    void MoveRelative(int dx, int dy);

    /// <summary>Releases every button this output still holds.</summary>
    void ReleaseAll();
}
