using System.Windows.Input;

namespace ControllerMapper.Keyboard;

/// <summary>
/// Sends key presses to the system. Each press pairs with one release; a key that is not held
/// sends no release.
/// </summary>
public interface IKeyboardOutput
{
    void KeyDown(Key key);

    void KeyUp(Key key);

    /// <summary>Releases every key this output still holds.</summary>
    void ReleaseAll();
}
